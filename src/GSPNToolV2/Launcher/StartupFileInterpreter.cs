namespace GSPNToolV2.Launcher;

internal static class StartupFileInterpreter
{
    /// <summary>
    /// The positional arguments (not "--" flags), trimmed of spaces and surrounding quotes, with
    /// empty ones dropped.
    /// </summary>
    internal static List<string> CleanArguments(string[] args)
    {
        return args.Select(Clean)
            .Where(arg => arg.Length > 0 && !arg.StartsWith("--", StringComparison.Ordinal))
            .ToList();
    }

    internal static string Clean(string? arg) => (arg ?? string.Empty).Trim().Trim('"').Trim();
}
