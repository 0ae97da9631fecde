/*
 * Holds the signed launcher manifest that describes a payload and a launcher download, and builds
 * the exact text its signature covers. LauncherManifestVerifier checks Signature against
 * CanonicalText, so verification must run before Dispose, because Dispose blanks two fields that
 * are part of that text.
 */
using System.Globalization;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json;
using System.Windows;
using Path = System.IO.Path;

namespace GSPNToolV2.Launcher;

internal sealed class LauncherManifest : IDisposable
{
    internal string ToolSlug { get; init; } = "";
    internal string Version { get; init; } = "";
    internal string PayloadUrl { get; init; } = "";
    internal string PayloadFilename { get; init; } = "";
    internal long PayloadSize { get; init; }
    internal string PayloadSha256 { get; init; } = "";
    internal string PayloadCrypto { get; init; } = "";
    internal string PayloadKey { get; init; } = "";
    internal string PayloadHmacKey { get; init; } = "";
    internal string PayloadKeyWrapAlgorithm { get; init; } = "";
    /// <summary>
    /// Unlike most fields, this has a setter so Dispose can blank it; PayloadTicket is the same.
    /// </summary>
    internal string PayloadKeyWrap { get; set; } = "";
    internal string PayloadTicket { get; set; } = "";
    internal string PayloadExpiresAt { get; init; } = "";
    internal string MachineId { get; init; } = "";
    internal string LauncherVersion { get; init; } = "";
    internal string LauncherUrl { get; init; } = "";
    internal string LauncherFilename { get; init; } = "";
    internal long LauncherSize { get; init; }
    internal string LauncherSha256 { get; init; } = "";
    /// <summary>
    /// The manifest owns this key: Dispose disposes it and sets it to null.
    /// </summary>
    internal RSA? UnwrapKey { get; set; }
    internal string SignatureAlgorithm { get; init; } = "";
    internal string Signature { get; init; } = "";

    public void Dispose()
    {
        // Clear sensitive fields on disposal as a safety net.
        PayloadKeyWrap = "";
        PayloadTicket = "";
        UnwrapKey?.Dispose();
        UnwrapKey = null;
    }

    /// <summary>
    /// Joins 20 fields with newlines in a fixed order, leaving out Signature and UnwrapKey, and
    /// writes sizes in invariant culture so the bytes are the same on every locale. Reordering,
    /// adding or reformatting any field changes the signed text, and existing signatures then fail
    /// to verify.
    /// </summary>
    internal string CanonicalText() => string.Join('\n',
        ToolSlug,
        Version,
        PayloadUrl,
        PayloadFilename,
        PayloadSize.ToString(CultureInfo.InvariantCulture),
        PayloadSha256,
        PayloadCrypto,
        PayloadKey,
        PayloadHmacKey,
        PayloadKeyWrapAlgorithm,
        PayloadKeyWrap,
        PayloadTicket,
        PayloadExpiresAt,
        MachineId,
        LauncherVersion,
        LauncherUrl,
        LauncherFilename,
        LauncherSize.ToString(CultureInfo.InvariantCulture),
        LauncherSha256,
        SignatureAlgorithm);

}
