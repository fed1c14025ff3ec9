using BepInEx.Configuration;

namespace JPOGStegosaurus.Configuration;

/// <summary>
/// The settings in the plug-in's config file. They are read when the plug-in loads and handed to
/// StegoIrritationHelper.Configure by each stegosaurus.
/// </summary>
public class PluginConfig(ConfigFile cfg)
{
    public readonly ConfigEntry<float> IrritationMax = cfg.Bind("Irritation", "Max", 100f);
    public readonly ConfigEntry<float> IrritationIncreaseAmount = cfg.Bind("Irritation", "IncreaseAmount", 20f);
    public readonly ConfigEntry<float> IrritationIncreaseInterval = cfg.Bind("Irritation", "IncreaseInterval", 1f);
    public readonly ConfigEntry<float> IrritationDecreaseAmount = cfg.Bind("Irritation", "DecreaseAmount", 5f);
    public readonly ConfigEntry<float> IrritationDecreaseInterval = cfg.Bind("Irritation", "DecreaseInterval", 1f);
}
