using Microsoft.Win32;

namespace GSPNToolV2.Launcher;

internal static class LauncherExecutablePermissions
{
    private const string CompatibilityLayersKey = @"Software\Microsoft\Windows NT\CurrentVersion\AppCompatFlags\Layers";

    /// <summary>
    /// Removes the executable's run-as-administrator compatibility value, so its next normal start
    /// is not elevated. Nothing happens for a blank path, a missing value, or where there is no
    /// registry.
    /// </summary>
    internal static void Disable(string? path)
    {
        if (string.IsNullOrWhiteSpace(path) || !OperatingSystem.IsWindows())
        {
            return;
        }

        using var layers = Registry.CurrentUser.OpenSubKey(CompatibilityLayersKey, writable: true);
        layers?.DeleteValue(path, throwOnMissingValue: false);
    }
}
