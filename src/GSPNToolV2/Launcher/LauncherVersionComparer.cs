/*
 * Decides whether the launcher should be replaced, using version numbers and file hashes. Versions
 * compare as tuples of their first four digit runs, so "2.10" is newer than "2.9". A refresh needs
 * a well-formed server hash and a server version not older than the local one. It is then
 * triggered by a newer version or, at equal versions, by a valid local hash that differs.
 */
using System.Text.RegularExpressions;

namespace GSPNToolV2.Launcher;

internal static class LauncherVersionComparer
{
    /// <summary>
    /// An empty server version never offers an update; an empty current version always does.
    /// </summary>
    internal static bool IsUpdateAvailable(string? currentVersion, string? serverVersion)
    {
        string current = (currentVersion ?? string.Empty).Trim();
        string server = (serverVersion ?? string.Empty).Trim();

        if (server.Length == 0)
        {
            return false;
        }

        if (current.Length == 0)
        {
            return true;
        }

        (int, int, int, int) cur = ParseVersionTuple(current);
        (int, int, int, int) srv = ParseVersionTuple(server);
        return cur.CompareTo(srv) < 0;
    }

    internal static bool NeedsLauncherRefresh(
        string? currentVersion,
        string? serverVersion,
        string? localSha256,
        string? serverSha256)
    {
        // Without a well-formed server hash no refresh is offered, since the download could not be
        // verified.
        if (string.IsNullOrEmpty(serverSha256)
            || serverSha256!.Length != 64
            || !serverSha256.All(char.IsAsciiHexDigit))
        {
            return false;
        }

        // Also false when the server version is empty, because IsOlderVersion treats an empty
        // candidate as older.
        if (IsOlderVersion(serverVersion, currentVersion))
        {
            return false;
        }

        // A matching local hash means the file is already the server's build, whatever the version
        // numbers say.
        if (localSha256 is not null
            && localSha256.Length == 64
            && localSha256.All(char.IsAsciiHexDigit)
            && string.Equals(localSha256, serverSha256, StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        if (IsUpdateAvailable(currentVersion, serverVersion))
        {
            return true;
        }

        // Equal versions with a different valid hash still refresh; an empty local hash, as
        // returned when hashing failed, does not.
        return localSha256 is not null
            && localSha256.Length == 64
            && localSha256.All(char.IsAsciiHexDigit)
            && !string.Equals(localSha256, serverSha256, StringComparison.OrdinalIgnoreCase);
    }

    private static bool IsOlderVersion(string? candidate, string? reference)
    {
        string left = (candidate ?? string.Empty).Trim();
        string right = (reference ?? string.Empty).Trim();
        if (left.Length == 0)
        {
            return true;
        }

        if (right.Length == 0)
        {
            return false;
        }

        return ParseVersionTuple(left).CompareTo(ParseVersionTuple(right)) < 0;
    }

    /// <summary>
    /// Takes digit runs in order, so "v1.2.3-beta4" gives (1, 2, 3, 4); a run too big for int
    /// becomes 0, runs past the fourth are ignored and missing ones are 0.
    /// </summary>
    private static (int, int, int, int) ParseVersionTuple(string value)
    {
        List<int> parts = [];
        foreach (Match match in Regex.Matches(value, @"\d+"))
        {
            if (int.TryParse(match.Value, out int part))
            {
                parts.Add(part);
                continue;
            }
            parts.Add(0);
        }

        while (parts.Count < 4)
        {
            parts.Add(0);
        }

        return (parts[0], parts[1], parts[2], parts[3]);
    }
}
