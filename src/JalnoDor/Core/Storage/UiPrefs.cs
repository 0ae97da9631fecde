/*
 * Loads and saves UI preferences as indented JSON under the app data folder. Load never throws: a
 * missing, unreadable or invalid file gives default preferences. Save, by contrast, lets I/O
 * errors reach the caller.
 */
using System.IO;
using System.Text.Json;

namespace JalnoDor.Core.Storage;

public sealed class UiPrefs
{
    public bool RememberEmail { get; set; }

    public string LastSelectedModuleId { get; set; } = string.Empty;

    public string RememberedEmail { get; set; } = string.Empty;
}

public sealed class UiPrefsStore
{
    public UiPrefs Load()
    {
        try
        {
            if (!File.Exists(AppDataPaths.UiPrefsPath)) return new UiPrefs();
            var json = File.ReadAllText(AppDataPaths.UiPrefsPath);
            // A file containing the JSON literal null deserializes to null, hence the second
            // fallback.
            return JsonSerializer.Deserialize<UiPrefs>(json) ?? new UiPrefs();
        }
        catch
        {
            return new UiPrefs();
        }
    }

    public void Save(UiPrefs prefs)
    {
        ArgumentNullException.ThrowIfNull(prefs);
        AppDataPaths.EnsureRoot();
        var json = JsonSerializer.Serialize(prefs, new JsonSerializerOptions { WriteIndented = true });
        File.WriteAllText(AppDataPaths.UiPrefsPath, json);
    }
}
