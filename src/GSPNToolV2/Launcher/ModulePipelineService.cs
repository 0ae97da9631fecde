/*
 * Starts the module executable as a child of this already elevated host. The parent window flag is
 * its only possible argument, and the session values travel as environment variables. The
 * executable and working directory come from LauncherStartSettings.Parse, so they are already full
 * paths.
 */
using System.Diagnostics;

namespace GSPNToolV2.Launcher;

internal static class ModulePipelineService
{
    /// <summary>
    /// Starts the module in its folder with the session environment that the launcher window sets.
    /// This process is already elevated, so the module inherits it.
    /// </summary>
    internal static Process StartElevated(LauncherStartSettings settings)
    {
        var startInfo = new ProcessStartInfo
        {
            FileName = settings.Executable,
            WorkingDirectory = settings.WorkingDirectory,
            Arguments = settings.ParentWindow.Length > 0 ? LauncherStartArguments.ParentWindowPrefix + settings.ParentWindow : string.Empty,
            UseShellExecute = false
        };
        // The token, the machine id and both marker names are always set, even when the machine id
        // is empty. The two marker names carry the same value.
        startInfo.Environment[LauncherSessionEnvironment.SessionTokenEnvironmentVariable] = settings.Token;
        startInfo.Environment[LauncherSessionEnvironment.MachineIdEnvironmentVariable] = settings.MachineId;
        startInfo.Environment[LauncherSessionEnvironment.LauncherSessionMarkerVariable] = LauncherSessionEnvironment.LauncherSessionMarkerValue;
        startInfo.Environment[LauncherSessionEnvironment.LegacyLauncherSessionMarkerVariable] = LauncherSessionEnvironment.LauncherSessionMarkerValue;
        if (settings.LoginEmail.Length > 0)
        {
            startInfo.Environment[LauncherSessionEnvironment.LoginEmailEnvironmentVariable] = settings.LoginEmail;
        }
        // A blank secret is left out entirely. A non-blank one is trimmed, while the other values
        // pass exactly as parsed.
        if (!string.IsNullOrWhiteSpace(settings.CommandSecret))
        {
            startInfo.Environment[LauncherSessionEnvironment.CommandSecretEnvironmentVariable] = settings.CommandSecret.Trim();
        }

        // A null result from Process.Start becomes an exception, so callers always get a process
        // or a throw.
        return Process.Start(startInfo) ?? throw new InvalidOperationException("Không khởi chạy được client.");
    }
}
