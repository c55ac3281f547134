/*
 * Compile-time constants giving the plugin's identifier, display name and version string.
 */
namespace SleeperAlert;

internal static class MyPluginInfo
{
    public const string PLUGIN_GUID = "com.gtfo.sleeperalert";
    public const string PLUGIN_NAME = "SleeperAlert";
    public const string PLUGIN_VERSION = "1.5.2";
}
