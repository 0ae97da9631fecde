using System;
using System.Diagnostics;
using System.Windows;

namespace GSPNToolV2.Launcher;

/// <summary>
/// Application entry. Shows <see cref="MainWindow"/> for a normal start; an elevated
/// module-host start runs the module pipeline instead.
/// </summary>
public partial class App : Application
{
    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);

        var updatedVersion = GetArgumentValue(e.Args, "--updated-version=");
        if (!string.IsNullOrWhiteSpace(updatedVersion))
        {
            var updatedWindow = new MainWindow(updatedVersion);
            Current.MainWindow = updatedWindow;
            updatedWindow.Show();
            return;
        }
        if (IsElevatedSession(e.Args))
        {
            MainWindow.KillStaleModules();
            var settings = LauncherStartSettings.Parse(e.Args);
            if (settings is null)
            {
                Shutdown(1);
                return;
            }

            Process? module = null;
            try
            {
                module = ModulePipelineService.StartElevated(settings);
                module.EnableRaisingEvents = true;
                module.Exited += (_, _) => Dispatcher.Invoke(Shutdown);
                return;
            }
            finally
            {
                LauncherExecutablePermissions.Disable(Environment.ProcessPath);
            }
        }

        var window = new MainWindow();
        Current.MainWindow = window;
        window.Show();
    }

    private static string? GetArgumentValue(string[] args, string prefix)
    {
        foreach (var arg in args)
        {
            if (arg.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
            {
                var value = arg[prefix.Length..].Trim();
                return value.Length == 0 ? null : value;
            }
        }
        return null;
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
