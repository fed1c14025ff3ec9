/*
 * Entry point for the BepInEx plugin. On Awake it publishes the base logger and a config wrapper
 * through static members that the helper classes read, then logs that loading finished.
 */
using BepInEx;
using BepInEx.Logging;
using JPOGStegosaurus.Configuration;
using UnityEngine;

namespace JPOGStegosaurus
{
    [BepInPlugin(MyPluginInfo.PLUGIN_GUID, MyPluginInfo.PLUGIN_NAME, MyPluginInfo.PLUGIN_VERSION)]
    [BepInDependency("com.github.teamxiaolan.dawnlib", BepInDependency.DependencyFlags.HardDependency)]
    public class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// Null until Awake runs, and the helpers' debug logging depends on it.
        /// </summary>
        internal static new ManualLogSource Logger = null!;
        internal static PluginConfig BoundConfig { get; private set; } = null!;

        private void Awake()
        {
            Logger = base.Logger;

            //Plugin configs
            BoundConfig = new PluginConfig(base.Config);

            //Plugin startup logic
            Logger.LogInfo($"Plugin {MyPluginInfo.PLUGIN_GUID} is loaded!");
        }
    }
}
