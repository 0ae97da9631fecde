/*
 * Holds a license manifest read from JSON and builds the exact text whose RSA signature
 * FeatureLicenseManifestVerifier checks. TryParse maps snake_case JSON properties onto init-only
 * properties. Missing or wrongly typed fields fall back to defaults, and only pins that are 64
 * characters after normalization are kept. Any change to field order, separators or pin sorting in
 * CanonicalText changes the signed bytes, so existing signatures stop verifying.
 */
using System.Linq;
using System.Text.Json;

namespace JalnoDor.Core.Auth;

/// <summary>
/// Manifeste signé par le serveur (RSA 2048, SHA-256). Le champ <see cref="MachineId"/> doit venir
/// de la machine d’exécution — jamais d’un fichier modifiable en local.
/// </summary>
public sealed class FeatureLicenseManifest
{
    public string Version { get; init; } = "1";
    public string ToolSlug { get; init; } = string.Empty;
    public int UserId { get; init; }
    public string MachineId { get; init; } = string.Empty;
    public string Email { get; init; } = string.Empty;
    public string ExpiresAt { get; init; } = string.Empty;
    public string IssuedAt { get; init; } = string.Empty;
    public IReadOnlyList<string> LeafPins { get; init; } = Array.Empty<string>();
    public IReadOnlyList<string> IntermediatePins { get; init; } = Array.Empty<string>();
    public string SignatureAlgorithm { get; init; } = string.Empty;
    public string Signature { get; init; } = string.Empty;

    internal string CanonicalText()
    {
        // Pins are sorted so the text does not depend on their order in the JSON; for example
        // ["b…","a…"] becomes "a…,b…". ReadPinArray has already lowercased them, so ignoring case
        // changes nothing here.
        var leaf = string.Join(",", LeafPins.OrderBy(pin => pin, StringComparer.OrdinalIgnoreCase));
        var intermediate = string.Join(",", IntermediatePins.OrderBy(pin => pin, StringComparer.OrdinalIgnoreCase));
        // The ten fields are joined by '\n', and Signature itself is left out. UserId is formatted
        // with the invariant culture so its digits are identical on every locale.
        return string.Join('\n',
            Version,
            ToolSlug,
            UserId.ToString(System.Globalization.CultureInfo.InvariantCulture),
            MachineId,
            Email,
            ExpiresAt,
            IssuedAt,
            leaf,
            intermediate,
            SignatureAlgorithm);
    }

    /// <summary>
    /// Returns null only when root is not a JSON object. Any other missing field yields a default
    /// rather than a failure, so a parsed manifest still has to go through the verifier.
    /// </summary>
    public static FeatureLicenseManifest? TryParse(JsonElement root)
    {
        if (root.ValueKind != JsonValueKind.Object) return null;
        var pins = ReadPinArray(root, "leaf_pins");
        var intermediate = ReadPinArray(root, "intermediate_pins");
        // A numeric user_id wins. sub is used only when user_id is absent or not an Int32, and 0
        // is used when neither is present.
        int userId;
        if (root.TryGetProperty("user_id", out var ue) && ue.TryGetInt32(out var parsedUserId))
            userId = parsedUserId;
        else if (root.TryGetProperty("sub", out var se) && se.TryGetInt32(out var sid))
            userId = sid;
        else
            userId = 0;

        return new FeatureLicenseManifest
        {
            Version = ReadString(root, "version", "1"),
            ToolSlug = ReadString(root, "tool_slug", ""),
            UserId = userId,
            MachineId = ReadString(root, "machine_id", ""),
            Email = ReadString(root, "email", ""),
            ExpiresAt = ReadString(root, "expires_at", ""),
            IssuedAt = ReadString(root, "issued_at", ""),
            LeafPins = pins,
            IntermediatePins = intermediate,
            SignatureAlgorithm = ReadString(root, "manifest_signature_alg", ""),
            Signature = ReadString(root, "manifest_signature", "")
        };
    }

    static List<string> ReadPinArray(JsonElement root, string name)
    {
        var list = new List<string>();
        // A missing or non-array property gives an empty list rather than null, so CanonicalText
        // still gets an empty slot.
        if (!root.TryGetProperty(name, out var el) || el.ValueKind != JsonValueKind.Array) return list;
        foreach (var item in el.EnumerateArray())
        {
            if (item.ValueKind != JsonValueKind.String) continue;
            var pin = NormalizePin(item.GetString() ?? string.Empty);
            // Entries of any other length are dropped one by one without rejecting the rest; for
            // example "  ABC " normalizes to "abc", length 3, and is skipped.
            if (pin.Length == 64) list.Add(pin);
        }
        return list;
    }

    static string ReadString(JsonElement root, string name, string fallback = "")
    {
        // Non-string values such as numbers or null also use the fallback; for example "version":
        // 2 reads as "1".
        return root.TryGetProperty(name, out var el) && el.ValueKind == JsonValueKind.String
            ? el.GetString() ?? fallback
            : fallback;
    }

    /// <summary>
    /// A null input becomes an empty string, so callers never get null back.
    /// </summary>
    internal static string NormalizePin(string raw)
    {
        return (raw ?? string.Empty).Trim().ToLowerInvariant();
    }

}
