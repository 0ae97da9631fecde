/*
 * Runs the startup update check behind the splash window. It fetches the public config, hashes the
 * running launcher, and asks LauncherVersionComparer whether a refresh is needed. If so, it
 * downloads through LauncherSelfUpdater with progress shown on the splash. A successful hand-off
 * returns UpdatedAndRestarting. Any failure other than cancellation is shown as a status line and
 * startup continues. ReadUpdatedVersionMessage reads the version that the update helper passes to
 * the restarted launcher.
 */
using GSPNToolV2.Launcher.Services;

namespace GSPNToolV2.Launcher;

internal static class LauncherStartupService
{
    internal static async Task<LauncherStartupResult> RunAsync(SplashWindow splash, CancellationToken cancellationToken)
    {
        splash.SetStatus("Đang kiểm tra cập nhật...");
        // Both pauses observe the token, so cancelling during them also throws.
        await Task.Delay(900, cancellationToken);

        try
        {
            LauncherPublicConfig config = await LauncherApiClient.FetchPublicConfigAsync(cancellationToken);
            string localSha = LauncherSelfUpdater.ComputeLocalLauncherSha256();

            if (LauncherVersionComparer.NeedsLauncherRefresh(
                    LauncherApiClient.LauncherVersion,
                    config.Version,
                    localSha,
                    config.Sha256))
            {
                splash.SetStatus("Phát hiện bản mới " + config.Version + ". Đang tải...");

                // Progress<T> runs the callback on the synchronization context captured when it is
                // created.
                Progress<int> progress = new(percent => splash.SetProgress(percent));

                bool downloaded = await LauncherSelfUpdater.TryDownloadAndApplyAsync(
                    config,
                    progress,
                    cancellationToken);

                if (downloaded)
                {
                    return new LauncherStartupResult { UpdatedAndRestarting = true };
                }
            }
            else
            {
                splash.SetStatus("Đã là phiên bản mới nhất.");
            }
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch
        {
            splash.SetStatus("Không kiểm tra được cập nhật. Tiếp tục...");
        }

        await Task.Delay(700, cancellationToken);
        return new LauncherStartupResult();
    }

    /// <summary>
    /// Parses the same two forms as LauncherSelfUpdater, but returns null rather than empty when
    /// the flag is absent or is the last argument.
    /// </summary>
    internal static string? ReadUpdatedVersionMessage(string[] args)
    {
        for (int i = 1; i < args.Length; i++)
        {
            string arg = args[i] ?? string.Empty;
            if (string.Equals(arg, "--updated-version", StringComparison.OrdinalIgnoreCase) && i + 1 < args.Length)
            {
                return args[i + 1];
            }

            if (arg.StartsWith("--updated-version=", StringComparison.OrdinalIgnoreCase))
            {
                return arg["--updated-version=".Length..];
            }
        }

        return null;
    }
}
