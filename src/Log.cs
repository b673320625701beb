/*
 * Thin wrappers that send messages to the plugin's log source. Debug alone is filtered by a config
 * switch, and every other level always writes.
 */
namespace DrawableWhiteboard
{
    internal static class Log
    {
        internal static void Debug(string message)
        {
            // Reads a config entry, so this throws if called before ConfigManager.Bind.
            if (ConfigManager.DebugLogsEnabled.Value)
            {
                Plugin.Mls.LogDebug(message);
            }
        }
        internal static void Info(string message)
        {
            Plugin.Mls.LogInfo(message);
        }
        internal static void Warn(string message)
        {
            Plugin.Mls.LogWarning(message);
        }
        internal static void Error(string message)
        {
            Plugin.Mls.LogError(message);
        }
        internal static void Fatal(string message)
        {
            Plugin.Mls.LogFatal(message);
        }
    }
}
