using GSPNToolV2.Launcher;
using Xunit;

namespace GSPNToolV2.Tests;

public class SelfUpdateTests
{
    [Fact]
    public void Apply_update_is_only_handled_with_its_flag()
    {
        Assert.False(LauncherSelfUpdater.TryHandleApplyUpdate(new[] { "launcher.exe", "--updated-version", "1.0" }));
    }

    [Theory]
    [InlineData("Other.exe", "--update-parent", "4242")]
    [InlineData("JalnoDor.Launcher.txt", "--update-parent", "4242")]
    [InlineData("JalnoDor.Launcher.exe", "--update-version", "1.0")]
    [InlineData("JalnoDor.Launcher.exe", "--update-parent", "0")]
    public void Apply_update_touches_no_file_for_a_bad_target_or_parent(string targetName, string flag, string value)
    {
        var target = Path.Combine(TestAppData.NewFolder(), targetName);
        File.WriteAllText(target, "original");

        Assert.True(LauncherSelfUpdater.TryHandleApplyUpdate(new[] { "worker.exe", "--apply-launcher-update", target, flag, value }));
        Assert.Equal("original", File.ReadAllText(target));
    }

    [Fact]
    public async Task Cleanup_deletes_the_update_copy_under_local_app_data_only()
    {
        var localAppData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        var copy = Path.Combine(localAppData, "JalnoDor", "launcher-update", "JalnoDor_Launcher_1.0.exe");
        Directory.CreateDirectory(Path.GetDirectoryName(copy)!);
        File.WriteAllText(copy, "copy");
        var outside = Path.Combine(TestAppData.NewFolder(), "JalnoDor_Launcher_1.0.exe");
        File.WriteAllText(outside, "copy");
        var notExe = Path.Combine(localAppData, "notes.txt");
        File.WriteAllText(notExe, "keep");

        LauncherSelfUpdater.QueueCleanup(new[] { "launcher.exe", "--cleanup-update", outside });
        LauncherSelfUpdater.QueueCleanup(new[] { "launcher.exe", "--cleanup-update", notExe });
        LauncherSelfUpdater.QueueCleanup(new[] { "launcher.exe", "--updated-version", "1.0", "--cleanup-update", copy });
        for (var i = 0; i < 100 && File.Exists(copy); i++)
        {
            await Task.Delay(50);
        }
        await Task.Delay(300);

        Assert.False(File.Exists(copy));
        Assert.True(File.Exists(outside));
        Assert.True(File.Exists(notExe));
    }

    [Theory]
    [InlineData("", 1000L, "Cấu hình cập nhật thiếu mã kiểm tra SHA-256.")]
    [InlineData("XYZ", 1000L, "Cấu hình cập nhật thiếu mã kiểm tra SHA-256.")]
    [InlineData("AAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAA", 0L, "Cấu hình cập nhật thiếu kích thước hợp lệ.")]
    [InlineData("AAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAA", 300L * 1024 * 1024, "Cấu hình cập nhật thiếu kích thước hợp lệ.")]
    public async Task Download_is_refused_before_any_request_without_a_valid_hash_and_size(string sha, long size, string message)
    {
        var config = new LauncherPublicConfig("2026.10.01-500", "/download/launcher.exe", "JalnoDor.Launcher.exe", size, sha);

        var error = await Assert.ThrowsAsync<InvalidOperationException>(
            () => LauncherSelfUpdater.TryDownloadAndApplyAsync(config, new Progress<int>(), CancellationToken.None));
        Assert.Equal(message, error.Message);
    }
}
