using System;
using System.Diagnostics;
using System.Windows;

namespace GSPNToolV2.Launcher;

/// <summary>
/// Elevated module-host start: runs the module pipeline instead of the launcher window.
/// </summary>
public partial class App : Application
{
    /// <summary>
    /// Returns false unless the arguments mark the module host; otherwise starts the module, or
    /// shuts down with exit code 1 when the settings are unusable, and returns true.
    /// </summary>
    private bool TryStartModuleHost(StartupEventArgs e)
    {
        if (!IsElevatedSession(e.Args))
        {
            return false;
        }

        Launcher.MainWindow.KillStaleModules();
        var settings = LauncherStartSettings.Parse(e.Args);
        if (settings is null)
        {
            Shutdown(1);
            return true;
        }

        Process? module = null;
        try
        {
            module = ModulePipelineService.StartElevated(settings);
            module.EnableRaisingEvents = true;
            module.Exited += (_, _) => Dispatcher.Invoke(Shutdown);
            return true;
        }
        finally
        {
            LauncherExecutablePermissions.Disable(Environment.ProcessPath);
        }
    }

    /// <summary>True only for the UAC-relaunched module host (explicit flags), never the logged-in launcher.</summary>
    private static bool IsElevatedSession(string[] args)
    {
        var positional = StartupFileInterpreter.CleanArguments(args);
        if (positional.Count >= 3 &&
            string.Equals(positional[0], "module-host", StringComparison.OrdinalIgnoreCase) &&
            string.Equals(positional[2], "secure-run", StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        foreach (var arg in args)
        {
            if (arg.StartsWith(LauncherStartArguments.LauncherMarkerPrefix, StringComparison.OrdinalIgnoreCase) &&
                string.Equals(arg[LauncherStartArguments.LauncherMarkerPrefix.Length..], "1", StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }

            if (arg.StartsWith(LauncherStartArguments.GotaManifestPrefix, StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }

            if (LauncherStartArguments.IsFileArgument(arg))
            {
                return true;
            }
        }

        return false;
    }
}
