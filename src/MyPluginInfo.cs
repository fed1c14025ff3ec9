namespace JPOGStegosaurus;

/// <summary>
/// The plug-in's identity, as BepInEx.PluginInfoProps would generate it from the project.
/// </summary>
internal static class MyPluginInfo
{
    public const string PLUGIN_GUID = "JPOGStegosaurus";
    public const string PLUGIN_NAME = "JPOGStegosaurus";
    public const string PLUGIN_VERSION = "1.0.0";
}
