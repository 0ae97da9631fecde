/*
 * Downloads, verifies and installs a new launcher executable, handing off through two extra
 * processes. TryDownloadAndApplyAsync checks the config's hash and size, downloads the image into
 * memory, verifies it, writes it under local application data, then starts that copy with
 * --apply-launcher-update, the running launcher's path and its process id. In that copy,
 * TryHandleApplyUpdate copies itself over the old launcher path, stopping the old process if the
 * file stays locked. It then restarts the replaced launcher with --cleanup-update pointing at the
 * downloaded copy. The restarted launcher calls QueueCleanup, which waits for the helper to exit
 * and deletes that copy.
 */
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Net;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace GSPNToolV2.Launcher;

internal static class LauncherSelfUpdater
{
    /// <summary>
    /// Marks a process started as the update helper; StartLauncherUpdateWorker writes it and
    /// TryHandleApplyUpdate looks for it.
    /// </summary>
    private const string ApplyUpdateArgument = "--apply-launcher-update";
    /// <summary>
    /// 256 MiB (268,435,456 bytes), the cap for both the configured size and the bytes actually
    /// received.
    /// </summary>
    private const long MaximumLauncherBytes = 256L * 1024L * 1024L;

    /// <summary>
    /// Returns false only when the helper argument is absent; once it is present the result is true
    /// whether the copy succeeded, was abandoned or threw, so the caller can tell this run was the
    /// helper.
    /// </summary>
    internal static bool TryHandleApplyUpdate(string[] args)
    {
        if (!HasArgument(args, ApplyUpdateArgument))
        {
            return false;
        }

        try
        {
            string sourcePath = Path.GetFullPath(ReadArgumentValue(args, ApplyUpdateArgument));
            string parentText = ReadArgumentValue(args, "--update-parent");
            // A missing, non-numeric or non-positive parent id abandons the update before anything
            // is touched.
            if (!int.TryParse(parentText, NumberStyles.Integer, CultureInfo.InvariantCulture, out int parentProcessId)
                || parentProcessId <= 0)
            {
                return true;
            }

            // The overwrite target must be an .exe whose file name contains "Launcher", which
            // limits what the copy below may replace.
            if (!sourcePath.EndsWith(".exe", StringComparison.OrdinalIgnoreCase)
                || !Path.GetFileName(sourcePath).Contains("Launcher", StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }

            Process? parentProcess = null;
            try
            {
                // If the parent is still running, its executable must be the target path, or the
                // update is abandoned; if the lookup throws, for example because the parent
                // already exited, the copy goes ahead with no process to stop.
                parentProcess = Process.GetProcessById(parentProcessId);
                string candidateFile = Path.GetFullPath(parentProcess.MainModule?.FileName ?? string.Empty);
                if (!string.Equals(candidateFile, sourcePath, StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
            }
            catch
            {
                parentProcess = null;
            }

            // The source is this helper's own executable, which is the downloaded copy.
            string newFile = Path.GetFullPath(
                Environment.ProcessPath ?? AppContext.BaseDirectory);
            bool copied = false;
            // Up to 80 tries 250 ms apart, about 20 seconds; only the two exceptions for a locked
            // or denied file are retried, and any other exception reaches the outer catch and
            // abandons the update.
            for (int attempt = 0; attempt < 80; attempt++)
            {
                if (copied)
                {
                    break;
                }

                try
                {
                    File.Copy(newFile, sourcePath, overwrite: true);
                    copied = true;
                }
                catch (IOException)
                {
                    // On the ninth failure, about two seconds in, the parent is asked to close and
                    // then killed; this happens once, because the attempt number matches only
                    // then.
                    if (attempt == 8)
                    {
                        TryStopProcess(parentProcess);
                    }

                    Thread.Sleep(250);
                }
                catch (UnauthorizedAccessException)
                {
                    if (attempt == 8)
                    {
                        TryStopProcess(parentProcess);
                    }

                    Thread.Sleep(250);
                }
            }

            // After 80 failures the old launcher is left as it was and nothing is restarted.
            if (!copied)
            {
                return true;
            }

            // SafeVersionText drops every character other than letters, digits, '.', '_' and '-'
            // before the version goes onto the command line.
            string updatedVersion = SafeVersionText(ReadArgumentValue(args, "--update-version"));
            // The restarted launcher receives the version to announce, the path of the downloaded
            // copy to delete and this helper's id to wait for; QueueCleanup and
            // ReadUpdatedVersionMessage read these.
            ProcessStartInfo startInfo = new()
            {
                FileName = sourcePath,
                WorkingDirectory = Path.GetDirectoryName(sourcePath) ?? sourcePath,
                Arguments = "--updated-version "
                    + QuoteCommandLineArgument(updatedVersion)
                    + " --cleanup-update "
                    + QuoteCommandLineArgument(newFile)
                    + " --cleanup-parent "
                    + Environment.ProcessId.ToString(CultureInfo.InvariantCulture),
                UseShellExecute = false,
                CreateNoWindow = true,
                WindowStyle = ProcessWindowStyle.Hidden
            };
            Process.Start(startInfo);
        }
        catch
        {
        }

        // Every failure is swallowed, so a failed update leaves the caller with the same true
        // result.
        return true;
    }

    /// <summary>
    /// Does nothing unless --cleanup-update is present; an unparsable parent id stays 0, which
    /// skips the wait. The work runs on the thread pool, so the caller returns at once.
    /// </summary>
    internal static void QueueCleanup(string[] args)
    {
        string cleanupPath = ReadArgumentValue(args, "--cleanup-update");
        if (cleanupPath.Length == 0)
        {
            return;
        }

        int.TryParse(
            ReadArgumentValue(args, "--cleanup-parent"),
            NumberStyles.Integer,
            CultureInfo.InvariantCulture,
            out int parentProcessId);

        ThreadPool.QueueUserWorkItem(_ =>
        {
            try
            {
                string normalized = Path.GetFullPath(cleanupPath);
                // A separator is appended to the root so a sibling folder sharing its prefix does
                // not pass; with root "C:\Data" the check uses "C:\Data\", and
                // "C:\DataOther\x.exe" is refused.
                string safeRoot = Path.GetFullPath(
                    Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData))
                    .TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar)
                    + Path.DirectorySeparatorChar;
                if (!normalized.StartsWith(safeRoot, StringComparison.OrdinalIgnoreCase)
                    || !normalized.EndsWith(".exe", StringComparison.OrdinalIgnoreCase))
                {
                    return;
                }

                if (parentProcessId > 0)
                {
                    try
                    {
                        // Waits at most 10 seconds for the helper to exit, since its executable is
                        // the file being deleted.
                        Process.GetProcessById(parentProcessId).WaitForExit(10_000);
                    }
                    catch
                    {
                        // parent đã thoát
                    }
                }

                // Up to 40 tries 250 ms apart, about 10 seconds, stopping as soon as the file is
                // gone.
                for (int attempt = 0; attempt < 40; attempt++)
                {
                    if (!File.Exists(normalized))
                    {
                        break;
                    }

                    try
                    {
                        File.Delete(normalized);
                    }
                    catch
                    {
                        // process vẫn còn giữ file
                    }

                    if (File.Exists(normalized))
                    {
                        Thread.Sleep(250);
                    }
                }
            }
            catch
            {
                // cleanup không nên chặn app chạy
            }
        });
    }

    /// <summary>
    /// Hashes the running executable and returns uppercase hex, or an empty string when the path is
    /// missing or reading fails; NeedsLauncherRefresh treats that empty result as no usable local
    /// hash.
    /// </summary>
    internal static string ComputeLocalLauncherSha256()
    {
        string? path = Environment.ProcessPath;
        if (string.IsNullOrWhiteSpace(path) || !File.Exists(path))
        {
            return string.Empty;
        }

        try
        {
            using FileStream stream = new(
                path,
                FileMode.Open,
                FileAccess.Read,
                FileShare.ReadWrite | FileShare.Delete);

            // The share flags let the file be read while the running process holds it open.
            byte[] hash = SHA256.HashData(stream);
            return Convert.ToHexString(hash).ToUpperInvariant();
        }
        catch
        {
            return string.Empty;
        }
    }

    /// <summary>
    /// Every failed check throws InvalidOperationException and no path returns false, so a normal
    /// return is always true after the helper has been started.
    /// </summary>
    internal static async Task<bool> TryDownloadAndApplyAsync(
        LauncherPublicConfig config,
        IProgress<int> progress,
        CancellationToken cancellationToken)
    {
        string launcherPath = Environment.ProcessPath
                              ?? throw new InvalidOperationException("Không đọc được đường dẫn launcher.");
        launcherPath = Path.GetFullPath(launcherPath);

        if (!File.Exists(launcherPath))
        {
            throw new InvalidOperationException("Không tìm thấy file launcher.");
        }

        // The hash and size are checked before any download, so a broken config costs no network
        // traffic.
        if (!IsSha256Hex(config.Sha256))
        {
            throw new InvalidOperationException("Cấu hình cập nhật thiếu mã kiểm tra SHA-256.");
        }

        if (config.SizeBytes <= 0 || config.SizeBytes > MaximumLauncherBytes)
        {
            throw new InvalidOperationException("Cấu hình cập nhật thiếu kích thước hợp lệ.");
        }

        byte[] launcherBytes = await DownloadLauncherAsync(config, progress, cancellationToken);
        try
        {
            // FixedHexEquals uppercases both sides, so the config may give the hash in lowercase.
            string downloadedHash = Convert.ToHexString(SHA256.HashData(launcherBytes));
            if (!FixedHexEquals(downloadedHash, config.Sha256))
            {
                throw new InvalidOperationException("Launcher mới sai mã kiểm tra.");
            }

            if (launcherBytes.LongLength != config.SizeBytes)
            {
                throw new InvalidOperationException("Launcher mới sai kích thước.");
            }

            // Checks for the MZ and PE signatures as a last guard before the bytes are saved as an
            // .exe.
            if (!IsPortableExecutable(launcherBytes))
            {
                throw new InvalidOperationException("File tải về không phải tệp thực thi Windows hợp lệ.");
            }

            // This folder sits under local application data, which is the only root QueueCleanup
            // will delete from.
            string launcherDir = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "JalnoDor",
                "launcher-update");
            Directory.CreateDirectory(launcherDir);

            string safeVersion = SafeFilePart(config.Version);
            // SafeFilePart keeps the version from adding path separators or "..". An empty version
            // becomes "latest", for example "JalnoDor_Launcher_latest.exe".
            string tempPath = Path.Combine(
                launcherDir,
                "JalnoDor_Launcher_" + safeVersion + ".exe");

            // A file of the same version name is overwritten.
            await File.WriteAllBytesAsync(tempPath, launcherBytes, cancellationToken);

            // The helper retries its copy and stops this process after about two seconds of
            // locked-file failures, so the caller has that long to exit on its own.
            StartLauncherUpdateWorker(tempPath, launcherPath, Environment.ProcessId, config.Version);
            return true;
        }
        finally
        {
            // The downloaded image is zeroed whether it was saved or rejected.
            CryptographicOperations.ZeroMemory(launcherBytes);
        }
    }

    /// <summary>
    /// Reads the whole body into memory, reporting a percentage each time it changes, and returns
    /// only when exactly the expected length has arrived.
    /// </summary>
    private static async Task<byte[]> DownloadLauncherAsync(
        LauncherPublicConfig config,
        IProgress<int> progress,
        CancellationToken cancellationToken)
    {
        Uri url = LauncherApiClient.ResolvePublicUrl(config.DownloadUrl);
        HttpWebRequest request = WebRequest.CreateHttp(url);
        request.Method = "GET";
        request.Timeout = 600_000;
        request.ReadWriteTimeout = 600_000;
        // Redirects are not followed, so any answer other than 200 ends in an exception.
        request.AllowAutoRedirect = false;
        request.CachePolicy = new System.Net.Cache.RequestCachePolicy(System.Net.Cache.RequestCacheLevel.NoCacheNoStore);
        request.UserAgent = LauncherApiClient.ClientUserAgent;
        request.ServerCertificateValidationCallback = TlsPinning.ValidateServerCertificate;

        WebResponse webResponse;
        try
        {
            webResponse = await request.GetResponseAsync().WaitAsync(cancellationToken);
        }
        catch (WebException exception)
        {
            // An error status arrives here with its response, which holds the connection until it
            // is disposed.
            exception.Response?.Dispose();
            throw;
        }
        using HttpWebResponse response = (HttpWebResponse)webResponse;
        if (response.StatusCode != HttpStatusCode.OK)
        {
            throw new InvalidOperationException("Không tải được launcher mới.");
        }

        // From TryDownloadAndApplyAsync, SizeBytes is always positive here, so the server's
        // Content-Length is used only for a config without a size.
        long expectedLength = config.SizeBytes > 0 ? config.SizeBytes : response.ContentLength;

        if (expectedLength <= 0 || expectedLength > MaximumLauncherBytes)
        {
            throw new InvalidOperationException("Launcher mới có kích thước không hợp lệ.");
        }

        using Stream source = response.GetResponseStream()
                              ?? throw new InvalidOperationException("Máy chủ không trả launcher.");
        using MemoryStream destination = new((int)Math.Min(expectedLength, int.MaxValue));
        byte[] buffer = new byte[128 * 1024];
        long received = 0;
        int lastPercent = -1;

        while (true)
        {
            cancellationToken.ThrowIfCancellationRequested();
            int read = await source.ReadAsync(buffer, cancellationToken);
            if (read == 0)
            {
                break;
            }

            // Checked addition throws on overflow; the body is cut off as soon as it passes the
            // expected length or the cap.
            received = checked(received + read);
            if (received > expectedLength || received > MaximumLauncherBytes)
            {
                throw new InvalidOperationException("Launcher mới vượt dung lượng.");
            }

            destination.Write(buffer, 0, read);
            // For example, 3,000,000 of 12,000,000 bytes gives 25; the report goes out only when
            // this number changes.
            int percent = (int)Math.Min(100, received * 100 / expectedLength);
            if (percent != lastPercent)
            {
                lastPercent = percent;
                progress?.Report(percent);
            }
        }

        // A body that ends early is rejected rather than returned short.
        if (received != expectedLength)
        {
            throw new InvalidOperationException("Launcher mới chưa tải đầy đủ.");
        }

        progress?.Report(100);
        return destination.ToArray();
    }

    /// <summary>
    /// Starts the downloaded copy with the arguments TryHandleApplyUpdate reads, quoted so paths
    /// with spaces survive.
    /// </summary>
    private static void StartLauncherUpdateWorker(
        string newPath,
        string currentPath,
        int processId,
        string launcherVersion)
    {
        ProcessStartInfo psi = new()
        {
            FileName = newPath,
            WorkingDirectory = Path.GetDirectoryName(newPath) ?? newPath,
            Arguments = "--apply-launcher-update "
                        + QuoteCommandLineArgument(currentPath)
                        + " --update-parent " + processId.ToString(CultureInfo.InvariantCulture)
                        + " --update-version " + QuoteCommandLineArgument(launcherVersion),
            CreateNoWindow = true,
            UseShellExecute = false,
            WindowStyle = ProcessWindowStyle.Hidden
        };

        Process.Start(psi);
    }

    /// <summary>
    /// Tries a graceful close first, waits 1.5 seconds, then kills; a null process means the parent
    /// was not found.
    /// </summary>
    private static void TryStopProcess(Process? process)
    {
        if (process is null)
        {
            return;
        }

        try
        {
            if (!process.HasExited)
            {
                process.CloseMainWindow();
                if (!process.WaitForExit(1_500))
                {
                    process.Kill();
                }
            }
        }
        catch
        {
            // best effort, attempt file replacement next
        }
    }

    /// <summary>
    /// Accepts exactly 64 hex digits in either case.
    /// </summary>
    private static bool IsSha256Hex(string value)
    {
        if (string.IsNullOrEmpty(value) || value.Length != 64)
        {
            return false;
        }

        foreach (char c in value)
        {
            if (!char.IsAsciiHexDigit(c))
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// Checks the "MZ" start, reads the PE header offset stored at byte 60, and requires "PE"
    /// followed by two zero bytes there; with an offset of 128, bytes 128 to 131 must match and the
    /// image must hold at least 132 bytes.
    /// </summary>
    private static bool IsPortableExecutable(byte[] image)
    {
        if (image.Length < 64 || image[0] != 'M' || image[1] != 'Z')
        {
            return false;
        }

        int peOffset = BitConverter.ToInt32(image, 60);
        if (peOffset < 0 || peOffset + 4 > image.Length)
        {
            return false;
        }

        return image[peOffset] == 'P'
               && image[peOffset + 1] == 'E'
               && image[peOffset + 2] == 0
               && image[peOffset + 3] == 0;
    }

    /// <summary>
    /// Both strings are uppercased so case does not matter; FixedTimeEquals returns false for
    /// different lengths and otherwise takes the same time wherever the first mismatch is.
    /// </summary>
    private static bool FixedHexEquals(string left, string right)
    {
        byte[] leftBytes = Encoding.ASCII.GetBytes(left.ToUpperInvariant());
        byte[] rightBytes = Encoding.ASCII.GetBytes(right.ToUpperInvariant());
        try
        {
            return CryptographicOperations.FixedTimeEquals(leftBytes, rightBytes);
        }
        finally
        {
            CryptographicOperations.ZeroMemory(leftBytes);
            CryptographicOperations.ZeroMemory(rightBytes);
        }
    }

    /// <summary>
    /// Index 0 is never examined; a match is the exact name or "name=" at the start, ignoring case.
    /// </summary>
    private static bool HasArgument(string[] args, string name)
    {
        for (int i = 1; i < args.Length; i++)
        {
            string value = args[i] ?? string.Empty;
            if (string.Equals(value, name, StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }

            if (value.StartsWith(name + "=", StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// A bare name takes the following element as its value; a bare name in last place is passed
    /// over and the search goes on. Returns an empty string when nothing matches.
    /// </summary>
    private static string ReadArgumentValue(string[] args, string name)
    {
        for (int i = 1; i < args.Length; i++)
        {
            string value = args[i] ?? string.Empty;
            if (string.Equals(value, name, StringComparison.OrdinalIgnoreCase)
                && i + 1 < args.Length)
            {
                return args[i + 1] ?? string.Empty;
            }

            if (value.StartsWith(name + "=", StringComparison.OrdinalIgnoreCase))
            {
                return value[(name.Length + 1)..];
            }
        }

        return string.Empty;
    }

    /// <summary>
    /// Quotes one argument so the standard Windows command-line split gives it back unchanged; for
    /// example C:\My Dir\ becomes "C:\My Dir\\" and a"b becomes "a\"b".
    /// </summary>
    private static string QuoteCommandLineArgument(string? value)
    {
        value ??= string.Empty;

        if (value.Length == 0)
        {
            return "\"\"";
        }

        // Values without whitespace or quotes are passed through bare.
        if (!System.Text.RegularExpressions.Regex.IsMatch(value, "[\\s\"]"))
        {
            return value;
        }

        StringBuilder output = new();
        output.Append('"');
        int slashCount = 0;

        foreach (char c in value)
        {
            if (c == '\\')
            {
                slashCount++;
                continue;
            }

            if (c == '"')
            {
                // Backslashes before a quote are doubled and one more escapes the quote itself.
                output.Append('\\', slashCount * 2 + 1);
                output.Append('"');
                slashCount = 0;
                continue;
            }

            if (slashCount > 0)
            {
                output.Append('\\', slashCount);
                slashCount = 0;
            }

            output.Append(c);
        }

        if (slashCount > 0)
        {
            // Trailing backslashes are doubled so they do not escape the closing quote.
            output.Append('\\', slashCount * 2);
        }

        output.Append('"');
        return output.ToString();
    }

    /// <summary>
    /// Each run of other characters becomes one underscore, and outer underscores are trimmed;
    /// "1.2/3" becomes "1.2_3".
    /// </summary>
    private static string SafeFilePart(string? text)
    {
        string safe = System.Text.RegularExpressions.Regex.Replace(text ?? string.Empty, @"[^0-9A-Za-z._-]+", "_");
        safe = safe.Trim('_');
        return safe.Length == 0 ? "latest" : safe;
    }

    /// <summary>
    /// Unlike SafeFilePart, disallowed characters are removed rather than replaced, so "v 1.2 beta"
    /// becomes "v1.2beta", and an empty result stays empty.
    /// </summary>
    private static string SafeVersionText(string? text)
    {
        return System.Text.RegularExpressions.Regex.Replace(text ?? string.Empty, @"[^0-9A-Za-z._-]+", string.Empty).Trim();
    }
}
