namespace GSPNToolV2.Launcher;

/// <summary>
/// What the elevated module host needs to start the module: read from the flags that
/// MainWindow.StartModuleElevated writes, values exactly as written.
/// </summary>
internal sealed record LauncherStartSettings(
    string Executable,
    string WorkingDirectory,
    string Token,
    string MachineId,
    string LoginEmail,
    string ParentWindow,
    string CommandSecret)
{
    /// <summary>
    /// The module is the second positional of "module-host &lt;exe&gt; secure-run", else the file
    /// argument. Null unless that executable exists and the token is not blank.
    /// </summary>
    internal static LauncherStartSettings? Parse(string[] args)
    {
        var positional = StartupFileInterpreter.CleanArguments(args);
        var executable = positional.Count >= 3
            && string.Equals(positional[0], "module-host", StringComparison.OrdinalIgnoreCase)
            && string.Equals(positional[2], "secure-run", StringComparison.OrdinalIgnoreCase)
                ? positional[1]
                : StartupFileInterpreter.Clean(args.FirstOrDefault(LauncherStartArguments.IsFileArgument));
        var token = Value(args, LauncherStartArguments.LauncherTokenPrefix);
        if (executable.Length == 0 || !File.Exists(executable) || string.IsNullOrWhiteSpace(token))
        {
            return null;
        }

        var fullPath = Path.GetFullPath(executable);
        return new LauncherStartSettings(
            fullPath,
            Path.GetDirectoryName(fullPath)!,
            token,
            Value(args, LauncherStartArguments.MachineIdPrefix),
            Value(args, LauncherStartArguments.LoginEmailPrefix),
            Value(args, LauncherStartArguments.ParentWindowPrefix),
            Value(args, LauncherStartArguments.CommandSecretPrefix));
    }

    private static string Value(string[] args, string prefix)
    {
        var arg = args.FirstOrDefault(candidate => candidate.StartsWith(prefix, StringComparison.OrdinalIgnoreCase));
        return arg is null ? string.Empty : arg[prefix.Length..];
    }
}
