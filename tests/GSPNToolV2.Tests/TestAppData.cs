using System.Runtime.CompilerServices;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace GSPNToolV2.Tests;

/// <summary>
/// Points local app data (XDG_DATA_HOME on Linux) at a fresh temporary folder for the whole run.
/// </summary>
internal static class TestAppData
{
    internal static readonly string Root = Path.Combine(Path.GetTempPath(), "gspn-tests-" + Guid.NewGuid().ToString("N"));

    [ModuleInitializer]
    internal static void Init()
    {
        Directory.CreateDirectory(Root);
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Root);
    }

    internal static string NewFolder()
    {
        var path = Path.Combine(Path.GetTempPath(), "gspn-case-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(path);
        return path;
    }
}
