/*
 * Saves a verified license manifest as indented JSON in the floor file, reads it back through
 * FeatureLicenseManifest.TryParse, and deletes it. Load and Delete swallow failures, so a missing
 * or malformed file reads as null.
 */
using System.Text.Json;
using JalnoDor.Core.Auth;

namespace JalnoDor.Core.Storage;

public static class ManifestFloorStore
{
    public static void WriteVerified(FeatureLicenseManifest manifest)
    {
        ArgumentNullException.ThrowIfNull(manifest);
        AppDataPaths.EnsureRoot();
        // Writes only the listed fields, under the names FeatureLicenseManifest.TryParse reads, so
        // a field added to the manifest is not persisted until added here.
        var payload = JsonSerializer.Serialize(new
        {
            version = manifest.Version,
            tool_slug = manifest.ToolSlug,
            user_id = manifest.UserId,
            machine_id = manifest.MachineId,
            email = manifest.Email,
            expires_at = manifest.ExpiresAt,
            issued_at = manifest.IssuedAt,
            leaf_pins = manifest.LeafPins,
            intermediate_pins = manifest.IntermediatePins,
            manifest_signature_alg = manifest.SignatureAlgorithm,
            manifest_signature = manifest.Signature,
        }, new JsonSerializerOptions { WriteIndented = true });

        // Writing to a .tmp sibling and then moving it over the target means an interrupted write
        // leaves the previous floor file in place.
        var tempPath = AppDataPaths.ManifestFloorPath + ".tmp";
        File.WriteAllText(tempPath, payload);
        File.Move(tempPath, AppDataPaths.ManifestFloorPath, overwrite: true);
    }

    public static FeatureLicenseManifest? Load()
    {
        try
        {
            // A missing file gives null, and the catch maps read or JSON parse errors to null too;
            // TryParse's own result passes through unchanged.
            if (!File.Exists(AppDataPaths.ManifestFloorPath)) return null;
            using var doc = JsonDocument.Parse(File.ReadAllText(AppDataPaths.ManifestFloorPath));
            return FeatureLicenseManifest.TryParse(doc.RootElement);
        }
        catch
        {
            return null;
        }
    }

    public static void Delete()
    {
        try
        {
            // Any error during deletion is ignored and the file stays.
            if (File.Exists(AppDataPaths.ManifestFloorPath)) File.Delete(AppDataPaths.ManifestFloorPath);
        }
        catch
        {
        }
    }
}
