/*
 * Reports whether this process has the launcher marker variable set to exactly "1"; null, any
 * other text, or padded or differently cased values count as not launched.
 */
namespace GSPNToolV2.Launcher.Services;

internal static class LauncherSessionGate
{
    internal const string EnvironmentVariableName = "TELNEVAN_LAUNCHER_SESSION";

    internal static bool HasLauncherMarker(string? value)
    {
        return string.Equals(value, "1", StringComparison.Ordinal);
    }

    internal static bool IsLaunchedFromLauncher()
    {
        return HasLauncherMarker(Environment.GetEnvironmentVariable(EnvironmentVariableName));
    }
}
