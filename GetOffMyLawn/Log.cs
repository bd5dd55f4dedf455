/*
 * Sends messages to the BepInEx log source given to Init, does nothing before Init, and drops Info
 * messages unless the verbose logging setting is bound and on.
 */
using BepInEx.Logging;

namespace GetOffMyLawn;

internal static class Log
{
    private static ManualLogSource? _source;

    public static void Init(ManualLogSource source) => _source = source;

    public static void Info(string message)
    {
        if (GomlConfig.VerboseLogging is null || !GomlConfig.VerboseLogging.Value)
        {
            return;
        }

        _source?.LogInfo(message);
    }

    public static void Always(string message) => _source?.LogMessage(message);
    public static void Warn(string message) => _source?.LogWarning(message);
    public static void Error(string message) => _source?.LogError(message);
}
