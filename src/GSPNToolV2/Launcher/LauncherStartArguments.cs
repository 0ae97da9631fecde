namespace GSPNToolV2.Launcher;

/// <summary>
/// Flags of the elevated module-host start, spelled as MainWindow.StartModuleElevated writes them.
/// </summary>
internal static class LauncherStartArguments
{
    internal const string LauncherMarkerPrefix = "--launcher-marker=";
    internal const string GotaManifestPrefix = "--gota-manifest=";
    internal const string LauncherTokenPrefix = "--launcher-token=";
    internal const string MachineIdPrefix = "--machine-id=";
    internal const string LoginEmailPrefix = "--login-email=";
    internal const string ParentWindowPrefix = "--parent-hwnd=";
    internal const string CommandSecretPrefix = "--command-secret=";

    /// <summary>
    /// True when the argument names an existing .exe to start as the module. A launcher's own
    /// executable, whose name holds "Launcher" like the self-update copy passed with
    /// --cleanup-update, is never the module.
    /// </summary>
    internal static bool IsFileArgument(string arg)
    {
        var path = StartupFileInterpreter.Clean(arg);
        return path.Length > 0
            && !path.StartsWith("--", StringComparison.Ordinal)
            && path.EndsWith(".exe", StringComparison.OrdinalIgnoreCase)
            && !Path.GetFileName(path).Contains("Launcher", StringComparison.OrdinalIgnoreCase)
            && File.Exists(path);
    }
}
