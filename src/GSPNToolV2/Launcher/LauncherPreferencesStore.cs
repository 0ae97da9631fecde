/*
 * Stores a single auto-login flag as a text file under the user's local application data folder.
 */
using System.IO;

namespace GSPNToolV2.Launcher;

internal sealed class LauncherPreferencesStore
{
    private readonly string preferencePath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "JalnoDor",
        "launcher-preferences.txt");

    internal bool LoadAutoLogin()
    {
        try
        {
            if (!File.Exists(preferencePath))
            {
                return false;
            }

            var value = File.ReadAllText(preferencePath).Trim();
            // Matches trimmed text case-sensitively, so "True" or "YES" read as false, as does a
            // missing or unreadable file.
            return value is "1" or "true" or "yes";
        }
        catch
        {
            return false;
        }
    }

    internal void SaveAutoLogin(bool enabled)
    {
        // Creates the folder first; unlike loading, write errors reach the caller.
        Directory.CreateDirectory(Path.GetDirectoryName(preferencePath)!);
        File.WriteAllText(preferencePath, enabled ? "1" : "0");
    }
}
