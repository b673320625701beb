/*
 * Constant plugin identifier, display name and version string, usable at compile time.
 */
namespace DrawableWhiteboard;
public static class MyPluginInfo
{
    public const string PLUGIN_GUID = "DrawableWhiteboard";
    public const string PLUGIN_NAME = "DrawableWhiteboard";
    public const string PLUGIN_VERSION = "1.0.0";
}
