/*
 * Persists the signed-in session as JSON encrypted with Windows DPAPI for the current user: token,
 * profile fields, credit balance and an optional license manifest. Save writes snake_case names
 * that Load and FeatureLicenseManifest.TryParse read back, via a temp file moved into place. Load
 * falls back to the legacy token-only file only when the user data file is absent. When the user
 * data file cannot be decrypted or parsed, Load deletes it, so a corrupt file means no session.
 */
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using JalnoDor.Core.Auth;

namespace JalnoDor.Core.Storage;

/// <summary>
/// Immutable snapshot of one session. SavedAtUtc defaults to construction time, but Load replaces
/// it with the stored saved_at value.
/// </summary>
public sealed class UserSessionSnapshot
{
    public string Token { get; init; } = string.Empty;
    public string Email { get; init; } = string.Empty;
    public string DisplayName { get; init; } = string.Empty;
    /// <summary>Pièces restantes au moment du login ; -1 si non renseigné (ancien user.dat).</summary>
    public int CreditBalance { get; init; } = -1;
    public DateTime SavedAtUtc { get; init; } = DateTime.UtcNow;
    /// <summary>
    /// Load only parses this; no signature check happens in this store.
    /// </summary>
    public FeatureLicenseManifest? FeatureManifest { get; init; }
}

public sealed class UserDatStore
{
    /// <summary>
    /// Protect and Unprotect must receive the same bytes. Changing them makes existing files
    /// undecryptable, and Load then deletes them.
    /// </summary>
    private static byte[] Entropy()
    {
        return Encoding.UTF8.GetBytes("JalnoDor|UserDat|CurrentUser|v1");
    }

    public UserSessionSnapshot? Load()
    {
        try
        {
            AppDataPaths.EnsureRoot();
            // The legacy path is tried only when the file is absent; a present but broken file
            // reaches the catch below and is deleted.
            if (!File.Exists(AppDataPaths.UserDatPath))
                return TryMigrateLegacySession();

            var encrypted = File.ReadAllBytes(AppDataPaths.UserDatPath);
            // Unprotect throws for a different Windows user or altered bytes, which sends control
            // to the catch.
            var plain = ProtectedData.Unprotect(encrypted, Entropy(), DataProtectionScope.CurrentUser);
            try
            {
                using var doc = JsonDocument.Parse(plain);
                var root = doc.RootElement;
                FeatureLicenseManifest? manifest = null;
                // A missing property leaves the manifest null; a non-object value also gives null
                // through TryParse.
                if (root.TryGetProperty("feature_manifest", out var mEl))
                    manifest = FeatureLicenseManifest.TryParse(mEl);

                return new UserSessionSnapshot
                {
                    Token = ReadString(root, "token"),
                    Email = ReadString(root, "email"),
                    DisplayName = ReadString(root, "display_name"),
                    CreditBalance = ReadInt(root, "credit_balance", -1),
                    FeatureManifest = manifest,
                    SavedAtUtc = ReadUtc(root, "saved_at")
                };
            }
            finally
            {
                // Both buffers are wiped after parsing, even when parsing throws.
                CryptographicOperations.ZeroMemory(plain);
                CryptographicOperations.ZeroMemory(encrypted);
            }
        }
        catch
        {
            // Any failure here, whether unreadable, undecryptable or malformed, removes the file
            // and reports no saved session.
            TryDelete();
            return null;
        }
    }

    public void Save(UserSessionSnapshot snapshot)
    {
        ArgumentNullException.ThrowIfNull(snapshot);
        // A whitespace-only token is rejected, and the token is stored trimmed.
        var token = (snapshot.Token ?? string.Empty).Trim();
        if (token.Length == 0)
            throw new ArgumentException("Token is empty.", nameof(snapshot));

        AppDataPaths.EnsureRoot();
        var obj = new
        {
            token,
            email = snapshot.Email ?? string.Empty,
            display_name = snapshot.DisplayName ?? string.Empty,
            credit_balance = snapshot.CreditBalance,
            saved_at = DateTime.UtcNow.ToString("O"),
            feature_manifest = snapshot.FeatureManifest is null
                ? null
                : new
                {
                    version = snapshot.FeatureManifest.Version,
                    tool_slug = snapshot.FeatureManifest.ToolSlug,
                    user_id = snapshot.FeatureManifest.UserId,
                    machine_id = snapshot.FeatureManifest.MachineId,
                    email = snapshot.FeatureManifest.Email,
                    expires_at = snapshot.FeatureManifest.ExpiresAt,
                    issued_at = snapshot.FeatureManifest.IssuedAt,
                    leaf_pins = snapshot.FeatureManifest.LeafPins,
                    intermediate_pins = snapshot.FeatureManifest.IntermediatePins,
                    manifest_signature_alg = snapshot.FeatureManifest.SignatureAlgorithm,
                    manifest_signature = snapshot.FeatureManifest.Signature
                }
        };
        var jsonBytes = Encoding.UTF8.GetBytes(JsonSerializer.Serialize(obj));
        var encrypted = ProtectedData.Protect(jsonBytes, Entropy(), DataProtectionScope.CurrentUser);
        // Writing a temp file and then moving it over the target keeps the old file intact if the
        // write fails partway.
        var tmp = AppDataPaths.UserDatPath + ".tmp";
        try
        {
            File.WriteAllBytes(tmp, encrypted);
            File.Move(tmp, AppDataPaths.UserDatPath, overwrite: true);
        }
        finally
        {
            CryptographicOperations.ZeroMemory(jsonBytes);
            CryptographicOperations.ZeroMemory(encrypted);
            // After a successful move the temp file is gone; this only clears a leftover from a
            // failed write or move, and any error is ignored.
            try { if (File.Exists(tmp)) File.Delete(tmp); } catch { /* ignore */ }
        }
    }

    /// <summary>
    /// Removes the saved session; errors are swallowed, so a locked file stays in place without an
    /// exception.
    /// </summary>
    public void Delete()
    {
        TryDelete();
    }

    private static void TryDelete()
    {
        try
        {
            if (File.Exists(AppDataPaths.UserDatPath))
                File.Delete(AppDataPaths.UserDatPath);
        }
        catch
        {
            /* ignore */
        }
    }

    /// <summary>Lit l’ancien <c>session.bin</c> (jeton seul) si <c>user.dat</c> absent — migration douce.</summary>
    private static UserSessionSnapshot? TryMigrateLegacySession()
    {
        // The legacy file sits in the same root and holds only the raw token, protected with its
        // own entropy. The migrated snapshot therefore has empty profile fields and CreditBalance
        // -1. Nothing is written back and the legacy file is not deleted here.
        var legacy = Path.Combine(AppDataPaths.RootDirectory, "session.bin");
        if (!File.Exists(legacy)) return null;
        try
        {
            var enc = File.ReadAllBytes(legacy);
            var raw = ProtectedData.Unprotect(enc, Encoding.UTF8.GetBytes("JalnoDor|Session|CurrentUser|v1"), DataProtectionScope.CurrentUser);
            try
            {
                var token = Encoding.UTF8.GetString(raw).Trim();
                // A blank token counts as no session.
                if (token.Length == 0) return null;
                return new UserSessionSnapshot { Token = token };
            }
            finally
            {
                CryptographicOperations.ZeroMemory(raw);
                CryptographicOperations.ZeroMemory(enc);
            }
        }
        catch
        {
            return null;
        }
    }

    private static string ReadString(JsonElement root, string name)
    {
        return root.TryGetProperty(name, out var el) && el.ValueKind == JsonValueKind.String
            ? el.GetString() ?? string.Empty
            : string.Empty;
    }

    private static int ReadInt(JsonElement root, string name, int fallback)
    {
        // Files saved without credit_balance read as the fallback, -1 when called from Load.
        if (!root.TryGetProperty(name, out var el)) return fallback;
        return el.TryGetInt32(out var v) ? v : fallback;
    }

    private static DateTime ReadUtc(JsonElement root, string name)
    {
        var s = ReadString(root, name);
        // RoundtripKind keeps the UTC kind of an "O" string ending in Z; an empty or unparsable
        // value becomes the current UTC time.
        return DateTime.TryParse(s, null, System.Globalization.DateTimeStyles.RoundtripKind, out var d)
            ? d
            : DateTime.UtcNow;
    }
}
