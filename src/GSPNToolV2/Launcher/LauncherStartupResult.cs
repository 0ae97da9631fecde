/*
 * Carries the startup check's outcome: whether an update is restarting, plus an optional version
 * message.
 */
namespace GSPNToolV2.Launcher;

internal sealed class LauncherStartupResult
{
    internal bool UpdatedAndRestarting { get; init; }

    internal string? UpdatedVersionMessage { get; init; }
}
