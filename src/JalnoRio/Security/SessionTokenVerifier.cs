/*
 * Verifies three-part dotted tokens signed with ES256 and binds them to a machine; VerifySession
 * and VerifyLicenseAssertion differ only in the typ header they demand. Verify decodes the
 * base64url header and payload and checks alg, typ and kid against SecurityBuildInfo. It then
 * verifies the 64-byte signature with the embedded public key, and only after that validates the
 * claims and compares a hash of the caller's machine id in fixed time. Any failure, including an
 * exception, yields false with null claims. The Signed* classes below are plain data holders.
 */
using System;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace JalnoRio.Security;

/// <summary>
/// Built only after a token passes every check in Verify; Audience is copied as found and is not
/// validated.
/// </summary>
internal sealed class SessionTokenClaims
{
    internal int UserId { get; init; }
    internal string Tool { get; init; } = string.Empty;
    internal string SessionId { get; init; } = string.Empty;
    internal string Audience { get; init; } = string.Empty;
}

internal static class SessionTokenVerifier
{
    internal static bool VerifySession(string token, string machineId, out SessionTokenClaims claims)
    {
        return Verify(token, "ST-SESSION", machineId, out claims);
    }

    internal static bool VerifyLicenseAssertion(string token, string machineId, out SessionTokenClaims claims)
    {
        return Verify(token, "ST-LICENSE", machineId, out claims);
    }

    /// <summary>
    /// Anything other than exactly three dot-separated parts fails at once, including null or empty
    /// input, which splits into a single part.
    /// </summary>
    private static bool Verify(string token, string expectedType, string machineId, out SessionTokenClaims claims)
    {
        claims = null;
        var parts = (token ?? string.Empty).Split('.');
        if (parts.Length != 3)
        {
            return false;
        }

        // Buffers start empty rather than null so the finally block can zero them whichever step
        // throws.
        byte[] header = Array.Empty<byte>();
        byte[] payload = Array.Empty<byte>();
        byte[] signingInput = Array.Empty<byte>();
        byte[] signature = Array.Empty<byte>();
        byte[] key = Array.Empty<byte>();

        try
        {
            header = FromBase64Url(parts[0]);
            payload = FromBase64Url(parts[1]);
            // Depth limits bound the parsing of untrusted JSON before the signature is checked;
            // too deep a document throws and falls to the catch.
            using var headerDoc = JsonDocument.Parse(header, new JsonDocumentOptions { MaxDepth = 8 });
            using var payloadDoc = JsonDocument.Parse(payload, new JsonDocumentOptions { MaxDepth = 16 });
            var headerRoot = headerDoc.RootElement;
            var claimsRoot = payloadDoc.RootElement;
            if (headerRoot.ValueKind != JsonValueKind.Object || claimsRoot.ValueKind != JsonValueKind.Object)
            {
                return false;
            }

            if (!string.Equals(Text(headerRoot, "alg"), "ES256", StringComparison.Ordinal)
                || !string.Equals(Text(headerRoot, "typ"), expectedType, StringComparison.Ordinal)
                || !string.Equals(Text(headerRoot, "kid"), SecurityBuildInfo.SessionSigningKeyId, StringComparison.Ordinal)
                || string.IsNullOrWhiteSpace(SecurityBuildInfo.SessionEccPublicBlobBase64))
            {
                return false;
            }

            // An ES256 signature is the 32-byte r and 32-byte s concatenated, the fixed-field
            // layout VerifyData expects by default, so any other length, such as a DER encoding,
            // is rejected here.
            signature = FromBase64Url(parts[2]);
            if (signature.Length != 64)
            {
                return false;
            }

            key = Convert.FromBase64String(SecurityBuildInfo.SessionEccPublicBlobBase64);
            // The signed bytes are the header and payload exactly as encoded in the token, joined
            // by a dot, not the decoded JSON.
            signingInput = Encoding.ASCII.GetBytes(parts[0] + "." + parts[1]);
            using var cngKey = CngKey.Import(key, CngKeyBlobFormat.EccPublicBlob);
            using var ecdsa = new ECDsaCng(cngKey);
            if (!ecdsa.VerifyData(signingInput, signature, HashAlgorithmName.SHA256))
            {
                return false;
            }

            // Missing or malformed claims come back as 0 or an empty string, and every check below
            // rejects those values.
            long issuedAt = Number(claimsRoot, "iat");
            long expiresAt = Number(claimsRoot, "exp");
            string sessionId = Text(claimsRoot, "jti");
            string expectedMachine = MachineIdHash(machineId);
            // Uppercased because MachineIdHash returns uppercase hex, so a token carrying
            // lowercase hex still matches.
            string tokenMachine = Text(claimsRoot, "mid_hash").ToUpperInvariant();
            // The checked cast makes a sub above int.MaxValue throw, and the catch turns that into
            // false instead of letting it wrap to a wrong id.
            int userId = checked((int)Number(claimsRoot, "sub"));
            string tool = Text(claimsRoot, "tool");
            // Expiry is compared only with issued-at: iat 100 with exp 100 fails, while exp 101
            // passes. Both hashes must be 64 hex characters, the length of SHA-256, so a machine
            // id with no letters or digits, which hashes to empty, always fails.
            if (issuedAt <= 0
                || expiresAt <= issuedAt
                || sessionId.Length < 16 || sessionId.Length > 96
                || userId <= 0
                || tool.Length < 1 || tool.Length > 80
                || expectedMachine.Length != 64
                || tokenMachine.Length != 64
                || !FixedEquals(expectedMachine, tokenMachine))
            {
                return false;
            }

            claims = new SessionTokenClaims { UserId = userId, Tool = tool, SessionId = sessionId, Audience = Text(claimsRoot, "aud") };
            return true;
        }
        catch
        {
            // Errors from decoding, parsing, key import, verification or the checked cast all end
            // here as a plain failure.
            claims = null;
            return false;
        }
        finally
        {
            // Runs on every exit; zeroing an array that is still empty does nothing.
            CryptographicOperations.ZeroMemory(header);
            CryptographicOperations.ZeroMemory(payload);
            CryptographicOperations.ZeroMemory(signingInput);
            CryptographicOperations.ZeroMemory(signature);
            CryptographicOperations.ZeroMemory(key);
        }
    }

    /// <summary>
    /// Uppercases the machine id and keeps only ASCII letters and digits, so "ab-12 cd" and
    /// "AB12CD" hash the same. The result is uppercase hex SHA-256 of a fixed prefix plus that
    /// text, or empty when nothing survives.
    /// </summary>
    private static string MachineIdHash(string machineId)
    {
        var stable = new StringBuilder();
        var source = (machineId ?? string.Empty).ToUpperInvariant();
        foreach (char ch in source)
        {
            if (char.IsAsciiLetterOrDigit(ch))
            {
                stable.Append(ch);
            }
        }

        if (stable.Length == 0)
        {
            return string.Empty;
        }

        var material = Encoding.UTF8.GetBytes("JALNORIO-MACHINE-V1|" + stable.ToString());
        try
        {
            return Convert.ToHexString(SHA256.HashData(material));
        }
        finally
        {
            CryptographicOperations.ZeroMemory(material);
        }
    }

    private static byte[] FromBase64Url(string value)
    {
        // Maps base64url to standard base64 and restores padding: a remainder of 2 gets "==" and 3
        // gets "=", so a 6-character segment becomes 8. A remainder of 1 can't come from whole
        // bytes, so it throws.
        string normalized = (value ?? string.Empty).Replace('-', '+').Replace('_', '/');
        string padded = (normalized.Length % 4) switch
        {
            0 => normalized,
            2 => normalized + "==",
            3 => normalized + "=",
            _ => throw new FormatException("Base64URL không hợp lệ.")
        };
        return Convert.FromBase64String(padded);
    }

    /// <summary>
    /// Returns empty for a missing or non-string property, so callers can compare and measure the
    /// result without null checks.
    /// </summary>
    private static string Text(JsonElement root, string property)
    {
        return root.TryGetProperty(property, out var value) && value.ValueKind == JsonValueKind.String ? value.GetString() ?? string.Empty : string.Empty;
    }

    /// <summary>
    /// Accepts an integer JSON number or a string holding one, so "1700" gives 1700; fractions,
    /// out-of-range values and other kinds give 0.
    /// </summary>
    private static long Number(JsonElement root, string property)
    {
        if (!root.TryGetProperty(property, out var value))
        {
            return 0;
        }

        if (value.ValueKind == JsonValueKind.Number && value.TryGetInt64(out var number))
        {
            return number;
        }

        return value.ValueKind == JsonValueKind.String && long.TryParse(value.GetString(), NumberStyles.Integer, CultureInfo.InvariantCulture, out number)
            ? number
            : 0;
    }

    /// <summary>
    /// Takes the same time wherever the strings first differ; FixedTimeEquals returns false at once
    /// when the lengths differ.
    /// </summary>
    private static bool FixedEquals(string left, string right)
    {
        var a = Encoding.ASCII.GetBytes(left ?? string.Empty);
        var b = Encoding.ASCII.GetBytes(right ?? string.Empty);
        try
        {
            return CryptographicOperations.FixedTimeEquals(a, b);
        }
        finally
        {
            CryptographicOperations.ZeroMemory(a);
            CryptographicOperations.ZeroMemory(b);
        }
    }
}

/// <summary>
/// Data holder for a device enrollment that pairs a public key with challenge fields; strings
/// default to empty and CanonicalBytes to an empty array, never null.
/// </summary>
internal sealed class SignedDeviceEnrollment
{
    public string ProtocolVersion = "";
    public string LocalId = "";
    public string KeyId = "";
    public string PublicKeySpki = "";
    public string Fingerprint = "";
    public string Assurance = "";
    public string ChallengeId = "";
    public string ChallengeToken = "";
    public string ChallengeHash = "";
    public long Timestamp;
    public long Counter;
    public string Nonce = "";
    public string Signature = "";
    public byte[] CanonicalBytes = Array.Empty<byte>();
}

internal sealed class SignedDeviceProof
{
    public string ProtocolVersion = "";
    public string KeyId = "";
    public string ChallengeId = "";
    public string ChallengeToken = "";
    public string ChallengeHash = "";
    public long Timestamp;
    public long Counter;
    public string Nonce = "";
    public string Signature = "";
    public byte[] CanonicalBytes = Array.Empty<byte>();

    /// <summary>
    /// Maps each field to its own header under a case-insensitive key comparer, formatting the
    /// numbers in invariant culture; CanonicalBytes is not sent.
    /// </summary>
    public System.Collections.Generic.Dictionary<string, string> ToHeaders()
    {
        return new System.Collections.Generic.Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            ["X-ST-Device-Proof-Version"] = ProtocolVersion,
            ["X-ST-Device-Key-Id"] = KeyId,
            ["X-ST-Device-Challenge-Id"] = ChallengeId,
            ["X-ST-Device-Challenge-Token"] = ChallengeToken,
            ["X-ST-Device-Challenge-Sha256"] = ChallengeHash,
            ["X-ST-Device-Timestamp"] = Timestamp.ToString(CultureInfo.InvariantCulture),
            ["X-ST-Device-Counter"] = Counter.ToString(CultureInfo.InvariantCulture),
            ["X-ST-Device-Nonce"] = Nonce,
            ["X-ST-Device-Signature"] = Signature
        };
    }
}

/// <summary>
/// Data holder for a key change with separate old and new signature fields; defaults follow the
/// other device classes.
/// </summary>
internal sealed class SignedDeviceRotation
{
    public string ProtocolVersion = "";
    public string OldKeyId = "";
    public string NewKeyId = "";
    public string NewPublicKeySpki = "";
    public string NewFingerprint = "";
    public string ChallengeId = "";
    public string ChallengeToken = "";
    public string ChallengeHash = "";
    public long Timestamp;
    public long Counter;
    public string Nonce = "";
    public string OldKeySignature = "";
    public string NewKeySignature = "";
    public byte[] CanonicalBytes = Array.Empty<byte>();
}
