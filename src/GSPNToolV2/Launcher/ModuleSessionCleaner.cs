/*
 * Stages a module in its own folder under a session root and returns a PreparedModule that keeps a
 * lock file open while the module is in use. The module is either one executable streamed from a
 * Stream, checked against a length and a SHA-256, or a zip held in memory, unpacked within limits
 * on entry count, total size and paths. Each session folder is named by a fresh GUID in "N" form,
 * and its lock file is created before any module data is written. Cleanup deletes a folder only
 * when that lock can be opened exclusively, so live sessions survive CleanupStaleSessions. If
 * staging fails, the lock is closed and the partial folder is removed before the exception is
 * rethrown.
 */
namespace GSPNToolV2.Launcher;

using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

internal static class ModuleSessionCleaner
{
    /// <summary>
    /// Resolved again on each access, under the per-user local application data folder.
    /// </summary>
    private static string DefaultSessionRoot => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "JalnoDor", "ModuleSessions");
    /// <summary>
    /// Order matters: FindModuleExecutableEntry tries these names in this sequence.
    /// </summary>
    private static readonly string[] ModuleExecutableNames = new[] { "JalnoDorVer2.exe", "JalnoDor.exe" };
    private const string PreparedExecutableName = "JalnoDor.exe";
    private const int MaximumEntries = 3000;
    /// <summary>
    /// 1 GiB, which is 1,073,741,824 bytes. It caps a single prepared executable and also the
    /// summed uncompressed size of all entries in an archive.
    /// </summary>
    private const long MaximumExtractedBytes = 1024L * 1024 * 1024;
    /// <summary>
    /// Every session folder holds this lock file. Cleanup treats being able to open it exclusively
    /// as proof that no session owns the folder.
    /// </summary>
    private const string ActiveLeaseFileName = ".launcher-session.lock";

    internal static PreparedModule Extract(byte[] zipBytes) => Extract(zipBytes, DefaultSessionRoot);

    internal static PreparedModule PrepareExecutable(
        Stream source,
        long expectedLength,
        string expectedSha256,
        IProgress<int>? progress,
        System.Threading.CancellationToken cancellationToken) =>
        PrepareExecutable(source, expectedLength, expectedSha256, progress, cancellationToken, DefaultSessionRoot);

    /// <summary>
    /// Copies source into a new session folder, hashing as it goes. It returns only if exactly
    /// expectedLength bytes arrive and their SHA-256 equals expectedSha256, which is 64 hex digits
    /// in either case. Progress reports whole percents, each value once, and ends with 100.
    /// </summary>
    internal static PreparedModule PrepareExecutable(
        Stream source,
        long expectedLength,
        string expectedSha256,
        IProgress<int>? progress,
        System.Threading.CancellationToken cancellationToken,
        string sessionRoot)
    {
        ArgumentNullException.ThrowIfNull(source);
        // Arguments are checked before any folder exists, so bad input leaves nothing on disk. A
        // positive length also keeps the percent division below from dividing by zero.
        if (expectedLength <= 0 || expectedLength > MaximumExtractedBytes ||
            expectedSha256.Length != 64 ||
            !expectedSha256.All(char.IsAsciiHexDigit))
            throw new InvalidDataException("Thông tin module cục bộ không hợp lệ.");

        var root = PrepareRoot(sessionRoot);
        var directory = Path.Combine(root, Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(directory);
        // Refuses a new folder that resolves to a junction or symlink before anything is written
        // into it.
        RejectReparsePoint(directory);
        PreparedModule? prepared = null;
        FileStream? lease = null;
        try
        {
            // CreateNew with FileShare.None marks the folder as in use before the executable
            // exists, so Cleanup running at the same time skips this folder.
            lease = new FileStream(
                Path.Combine(directory, ActiveLeaseFileName),
                FileMode.CreateNew,
                FileAccess.ReadWrite,
                FileShare.None,
                bufferSize: 1,
                FileOptions.WriteThrough);
            var executable = Path.Combine(directory, PreparedExecutableName);
            using var output = new FileStream(
                executable, FileMode.CreateNew, FileAccess.Write, FileShare.None,
                bufferSize: 131072, FileOptions.WriteThrough);
            using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
            var buffer = new byte[131072];
            long total = 0;
            var lastPercent = -1;
            while (true)
            {
                cancellationToken.ThrowIfCancellationRequested();
                var read = source.Read(buffer, 0, buffer.Length);
                if (read == 0) break;
                // Fails as soon as the stream yields more than promised, so an oversized source
                // never puts more than expectedLength bytes on disk.
                total = checked(total + read);
                if (total > expectedLength || total > MaximumExtractedBytes)
                    throw new InvalidDataException("Module cục bộ vượt dung lượng đã xác minh.");
                output.Write(buffer, 0, read);
                hash.AppendData(buffer, 0, read);
                // Example: 50,000 of 200,000 bytes gives 25. The earlier check keeps total at or
                // below expectedLength, so Min only guards the bound.
                var percent = (int)Math.Min(100, total * 100 / expectedLength);
                if (percent != lastPercent)
                {
                    lastPercent = percent;
                    progress?.Report(percent);
                }
            }
            output.Flush(flushToDisk: true);
            if (total != expectedLength)
                throw new InvalidDataException("Module cục bộ chưa đầy đủ.");
            // ToHexString yields uppercase, so the expected value is upper-cased to compare byte
            // for byte. FixedTimeEquals takes the same time wherever the bytes first differ.
            var actualHash = Convert.ToHexString(hash.GetHashAndReset());
            var actual = Encoding.ASCII.GetBytes(actualHash);
            var expected = Encoding.ASCII.GetBytes(expectedSha256.ToUpperInvariant());
            try
            {
                if (!CryptographicOperations.FixedTimeEquals(actual, expected))
                    throw new InvalidDataException("Module cục bộ sai mã kiểm tra.");
            }
            finally
            {
                CryptographicOperations.ZeroMemory(actual);
                CryptographicOperations.ZeroMemory(expected);
                CryptographicOperations.ZeroMemory(buffer);
            }
            progress?.Report(100);
            prepared = new PreparedModule(directory, executable, lease);
            // Clearing the local hands the lock to the returned PreparedModule, whose Dispose
            // closes it, so the catch block no longer touches it.
            lease = null;
            return prepared;
        }
        catch
        {
            // The lock is closed first; otherwise Cleanup could not open it exclusively and would
            // keep the folder.
            lease?.Dispose();
            Cleanup(directory, root);
            throw;
        }
    }

    /// <summary>
    /// Unpacks an in-memory zip into a new session folder and returns the path of the executable
    /// chosen by FindModuleExecutableEntry. The executable is located before any entry is written,
    /// so an archive that lacks it leaves no files behind.
    /// </summary>
    internal static PreparedModule Extract(byte[] zipBytes, string sessionRoot)
    {
        ArgumentNullException.ThrowIfNull(zipBytes);
        if (zipBytes.Length == 0) throw new InvalidDataException("Module rỗng.");

        var root = PrepareRoot(sessionRoot);
        var directory = Path.Combine(root, Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(directory);
        RejectReparsePoint(directory);

        // The trailing separator makes the prefix test match only paths inside the folder, so a
        // sibling name that merely starts with the GUID fails.
        var rootPrefix = Path.GetFullPath(directory) + Path.DirectorySeparatorChar;
        long total = 0;
        var entryCount = 0;
        PreparedModule? prepared = null;
        FileStream? lease = null;
        try
        {
            lease = new FileStream(
                Path.Combine(directory, ActiveLeaseFileName),
                FileMode.CreateNew,
                FileAccess.ReadWrite,
                FileShare.None,
                bufferSize: 1,
                FileOptions.WriteThrough);
            using var memory = new MemoryStream(zipBytes, writable: false);
            using var archive = new ZipArchive(memory, ZipArchiveMode.Read, leaveOpen: false);
            if (archive.Entries.Count == 0) throw new InvalidDataException("Module rỗng.");
            var executableEntry = FindModuleExecutableEntry(archive);
            if (executableEntry == null) throw new InvalidDataException("Module thiếu tệp khởi chạy.");
            foreach (var item in archive.Entries)
            {
                if (++entryCount > MaximumEntries)
                    throw new InvalidDataException("Module có quá nhiều tệp.");
                if (item.Length < 0)
                    throw new InvalidDataException("Module có kích thước tệp không hợp lệ.");
                // Sizes come from the entry headers and are summed before any decompression.
                // CopyExact later requires the real data to match each header.
                total = checked(total + item.Length);
                if (total > MaximumExtractedBytes)
                    throw new InvalidDataException("Module vượt giới hạn dung lượng.");
                var relative = item.FullName.Replace('/', Path.DirectorySeparatorChar);
                // Rooted, empty or NUL-containing names are refused here. Segments such as ".."
                // are caught next, by resolving the full path and testing the prefix.
                if (relative.Length == 0 || relative.IndexOf('\0') >= 0 || Path.IsPathRooted(relative))
                    throw new InvalidDataException("Module chứa đường dẫn không an toàn.");
                var destination = Path.GetFullPath(Path.Combine(directory, relative));
                if (!destination.StartsWith(rootPrefix, StringComparison.OrdinalIgnoreCase))
                    throw new InvalidDataException("Module chứa đường dẫn không an toàn.");
                // An empty Name means the entry's FullName ends with a separator, so it is a
                // directory entry and has no data to copy.
                if (item.Name.Length == 0)
                {
                    Directory.CreateDirectory(destination);
                    RejectReparsePoint(destination);
                    continue;
                }
                var parent = Path.GetDirectoryName(destination)!;
                Directory.CreateDirectory(parent);
                // Checks each folder from parent up to the session folder, so no folder on the way
                // to the file is a reparse point.
                EnsurePathChainHasNoReparsePoint(directory, parent);
                using var entry = item.Open();
                // CreateNew makes a duplicate entry name fail instead of overwriting the first
                // copy.
                using var output = new FileStream(destination, FileMode.CreateNew, FileAccess.Write, FileShare.None, 64 * 1024, FileOptions.WriteThrough);
                CopyExact(entry, output, item.Length);
                output.Flush(flushToDisk: true);
            }

            var executable = Path.Combine(directory,
                executableEntry.Replace('/', Path.DirectorySeparatorChar));
            // The existence check confirms that the chosen entry was actually written as a file.
            if (!File.Exists(executable)) throw new InvalidDataException("Module thiếu tệp khởi chạy.");
            prepared = new PreparedModule(directory, executable, lease);
            lease = null;
            return prepared;
        }
        catch
        {
            lease?.Dispose();
            Cleanup(directory, root);
            throw;
        }
    }

    internal static void CleanupStaleSessions() => CleanupStaleSessions(DefaultSessionRoot);

    /// <summary>
    /// Tries to remove every direct subfolder of the root. If the root is unusable, it silently
    /// does nothing, and Cleanup swallows errors folder by folder.
    /// </summary>
    internal static void CleanupStaleSessions(string sessionRoot)
    {
        string root;
        try { root = PrepareRoot(sessionRoot); }
        catch { return; }
        foreach (var directory in Directory.EnumerateDirectories(root))
            Cleanup(directory, root);
    }

    internal static void Cleanup(string directory) => Cleanup(directory, DefaultSessionRoot);

    /// <summary>
    /// Best-effort delete that never throws. It acts only on a direct child of sessionRoot whose
    /// name parses as a GUID in "N" form, 32 hex digits; any other path is left untouched.
    /// </summary>
    internal static void Cleanup(string directory, string sessionRoot)
    {
        try
        {
            var root = Path.GetFullPath(sessionRoot);
            var path = Path.GetFullPath(directory);
            if (!Guid.TryParseExact(Path.GetFileName(path), "N", out _) ||
                !string.Equals(Path.GetDirectoryName(path), root, StringComparison.OrdinalIgnoreCase) ||
                !Directory.Exists(path))
                return;
            RejectReparsePoint(root);
            // A folder that is itself a reparse point is removed non-recursively, which drops the
            // link without following it into its target.
            if ((File.GetAttributes(path) & FileAttributes.ReparsePoint) != 0)
            {
                Directory.Delete(path, recursive: false);
                return;
            }
            var lease = Path.Combine(path, ActiveLeaseFileName);
            try
            {
                // Taking the lock exclusively proves that no live session holds it. An IOException
                // means the folder is in use, or has no lock yet because it is still being
                // prepared, and must be kept.
                using var _ = new FileStream(lease, FileMode.Open, FileAccess.ReadWrite, FileShare.None, bufferSize: 1, FileOptions.WriteThrough);
            }
            catch (IOException)
            {
                return;
            }
            // Makes up to four delete attempts, sleeping 120, 240 and 360 ms between them. The
            // filter lets the fourth failure reach the outer catch, which discards it.
            for (var attempt = 0; attempt < 4; attempt++)
            {
                try
                {
                    Directory.Delete(path, recursive: true);
                    break;
                }
                catch when (attempt < 3)
                {
                    System.Threading.Thread.Sleep(120 * (attempt + 1));
                }
            }
        }
        catch
        {
        }
    }

    /// <summary>
    /// Resolves sessionRoot to a full path, creates it if missing and refuses a root that is a
    /// reparse point. Blank input throws.
    /// </summary>
    private static string PrepareRoot(string sessionRoot)
    {
        if (string.IsNullOrWhiteSpace(sessionRoot))
            throw new InvalidDataException("Thư mục module không hợp lệ.");
        var root = Path.GetFullPath(sessionRoot);
        Directory.CreateDirectory(root);
        RejectReparsePoint(root);
        return root;
    }

    /// <summary>
    /// Walks from destination up through its parents, checking each one, until it reaches
    /// baseDirectory. If the path grows shorter than the base without matching it, destination lay
    /// outside the base and the call throws.
    /// </summary>
    private static void EnsurePathChainHasNoReparsePoint(string baseDirectory, string destination)
    {
        var current = Path.GetFullPath(destination);
        var root = Path.GetFullPath(baseDirectory);
        while (current.Length >= root.Length)
        {
            RejectReparsePoint(current);
            if (string.Equals(current, root, StringComparison.OrdinalIgnoreCase)) return;
            current = Path.GetDirectoryName(current) ?? throw new InvalidDataException("Module chứa đường dẫn không an toàn.");
        }
        throw new InvalidDataException("Module chứa đường dẫn không an toàn.");
    }

    private static void RejectReparsePoint(string path)
    {
        if ((File.GetAttributes(path) & FileAttributes.ReparsePoint) != 0)
            throw new InvalidDataException("Thư mục module không an toàn.");
    }

    /// <summary>
    /// Requires exactly expectedLength bytes from the decompressed stream. It fails early if the
    /// data runs past the header size or the global cap, and fails at the end if the data runs
    /// short.
    /// </summary>
    private static void CopyExact(Stream input, Stream output, long expectedLength)
    {
        var buffer = new byte[64 * 1024];
        long copied = 0;
        while (true)
        {
            var read = input.Read(buffer, 0, buffer.Length);
            if (read == 0) break;
            copied = checked(copied + read);
            if (copied > expectedLength || copied > MaximumExtractedBytes)
                throw new InvalidDataException("Module có dữ liệu giải nén không hợp lệ.");
            output.Write(buffer, 0, read);
        }
        if (copied != expectedLength)
            throw new InvalidDataException("Module có kích thước tệp không khớp.");
    }

    private static string? FindModuleExecutableEntry(ZipArchive archive)
    {
        // Candidate names are tried in list order, so "JalnoDorVer2.exe" wins over
        // "JalnoDor.exe" wherever they appear in the archive.
        foreach (var candidate in ModuleExecutableNames)
        {
            foreach (var entry in archive.Entries)
            {
                if (EntryMatchesModuleExecutable(entry.FullName, candidate))
                    return entry.FullName.Replace('\\', '/');
            }
        }
        return null;
    }

    private static bool EntryMatchesModuleExecutable(string entryPath, string executableName)
    {
        var normalized = entryPath.Replace('\\', '/');
        // The name matches only as a whole path segment, so "xJalnoDor.exe" is not a match.
        return string.Equals(normalized, executableName, StringComparison.OrdinalIgnoreCase)
            || normalized.EndsWith("/" + executableName, StringComparison.OrdinalIgnoreCase);
    }
}

/// <summary>
/// While this object is not disposed, its open lock stops Cleanup from opening the lock file, so
/// the folder stays in place.
/// </summary>
internal sealed class PreparedModule : IDisposable
{
    internal string Directory { get; }
    internal string Executable { get; }
    private FileStream? activeLease;

    internal PreparedModule(string directory, string executable, FileStream lease)
    {
        Directory = directory;
        Executable = executable;
        activeLease = lease;
    }

    /// <summary>
    /// Interlocked.Exchange means only the first call gets the stream and closes it, even across
    /// threads. Disposing releases the lock but does not delete the folder.
    /// </summary>
    public void Dispose() =>
        System.Threading.Interlocked.Exchange(ref activeLease, null)?.Dispose();
}
