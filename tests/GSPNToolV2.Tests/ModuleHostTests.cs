/*
 * Tests the elevated module-host start: reading LauncherStartSettings from the host flags, telling
 * the module executable apart from a launcher copy, and starting the module with its environment
 * and argument. Files are written into fresh folders from TestAppData.NewFolder, so the
 * File.Exists checks in parsing find them.
 */
using GSPNToolV2.Launcher;
using Xunit;

namespace GSPNToolV2.Tests;

public class ModuleHostTests
{
    /// <summary>The flags MainWindow.StartModuleElevated writes, after "module-host &lt;exe&gt; secure-run".</summary>
    private static string[] HostArguments(string executable, string token) => new[]
    {
        "module-host", executable, "secure-run", "--launcher-marker=1", "--launcher-token=" + token,
        "--machine-id=ABCD-1234-EF00", "--login-email=user@example.com", "--parent-hwnd=0x1A2B", "--command-secret=s3cret"
    };

    [Fact]
    public void Settings_are_read_from_the_host_flags_and_need_a_token()
    {
        var executable = Path.Combine(TestAppData.NewFolder(), "JalnoDorVer2.exe");
        File.WriteAllText(executable, "module");

        var settings = LauncherStartSettings.Parse(HostArguments(executable, "token-1"));

        // Record equality compares all seven values. The path is already full, so GetFullPath
        // leaves it unchanged.
        Assert.Equal(new LauncherStartSettings(executable, Path.GetDirectoryName(executable)!, "token-1", "ABCD-1234-EF00",
            "user@example.com", "0x1A2B", "s3cret"), settings);
        // A blank token, or an executable that does not exist, makes Parse return null.
        Assert.Null(LauncherStartSettings.Parse(HostArguments(executable, " ")));
        Assert.Null(LauncherStartSettings.Parse(HostArguments(executable + ".missing.exe", "token-1")));
    }

    [Fact]
    public void A_launcher_copy_is_never_taken_for_the_module()
    {
        var folder = TestAppData.NewFolder();
        var module = Path.Combine(folder, "JalnoDor.exe");
        var updateCopy = Path.Combine(folder, "JalnoDor_Launcher_2026.10.01-500.exe");
        File.WriteAllText(module, "module");
        File.WriteAllText(updateCopy, "launcher");

        // Surrounding quotes are stripped before the checks. The update copy fails because its
        // file name holds "Launcher", and the missing file fails File.Exists.
        Assert.True(LauncherStartArguments.IsFileArgument("\"" + module + "\""));
        Assert.False(LauncherStartArguments.IsFileArgument(updateCopy));
        Assert.False(LauncherStartArguments.IsFileArgument(module + ".missing.exe"));
    }

    [Fact]
    public void Module_starts_in_its_folder_with_the_session_environment()
    {
        var folder = TestAppData.NewFolder();
        var executable = Path.Combine(folder, "JalnoDorVer2.exe");
        // The module is a shell script that writes its environment and arguments into its working
        // directory. It needs a Unix-like system, where setting the execute bit lets it run.
        File.WriteAllText(executable, "#!/bin/sh\nenv > recorded-env.txt\necho \"$@\" > recorded-args.txt\n");
        File.SetUnixFileMode(executable, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        var settings = LauncherStartSettings.Parse(HostArguments(executable, "token-1"))!;

        using var module = ModulePipelineService.StartElevated(settings);
        Assert.True(module.WaitForExit(10_000));

        // Only TELNEVAN_ and GSPN_ lines are kept and sorted ordinally, so variables inherited
        // from the test process do not affect the comparison.
        var environment = File.ReadAllLines(Path.Combine(folder, "recorded-env.txt"))
            .Where(line => line.StartsWith("TELNEVAN_", StringComparison.Ordinal) || line.StartsWith("GSPN_", StringComparison.Ordinal))
            .Order(StringComparer.Ordinal);
        Assert.Equal(new[]
        {
            "GSPN_LAUNCHER_SESSION=1",
            "TELNEVAN_APP_SECRET=s3cret",
            "TELNEVAN_LAUNCHER_SESSION=1",
            "TELNEVAN_LOGIN_EMAIL=user@example.com",
            "TELNEVAN_MACHINE_ID=ABCD-1234-EF00",
            "TELNEVAN_SESSION_TOKEN=token-1",
        }, environment);
        // The parent window flag is the only argument passed on to the module.
        Assert.Equal("--parent-hwnd=0x1A2B", File.ReadAllText(Path.Combine(folder, "recorded-args.txt")).Trim());
    }
}
