/*
 * Builds and checks the byte strings that a device signs to prove possession of a P-256 ECDSA key,
 * plus the key, signature and identifier formats around them. Each input field is passed through a
 * strict normalizer that either returns the accepted form or throws a DeviceProofException, so
 * callers never embed unchecked text. A challenge is bound to its fields by a framed SHA-256 hash,
 * and that hash plus the validated fields are laid out one per line as ASCII for enrollment,
 * rotation or per-request signatures. Keys travel as base64url SPKI and are converted to CNG ECC
 * public blobs for import. Signatures travel as 64-byte r||s with low S.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;

namespace JalnoRio.Security;

internal static class DeviceProofProtocol
{
    /// <summary>
    /// Each version string is the first line of its canonical text, so the three signed message
    /// kinds never produce the same bytes.
    /// </summary>
    public const string RequestProtocolVersion = "ST-DEVICE-PROOF-V1";
    public const string EnrollmentProtocolVersion = "ST-DEVICE-KEY-ENROLLMENT-V1";
    public const string RotationProtocolVersion = "ST-DEVICE-KEY-ROTATION-V1";
    public const string ChallengeHashDomain = "JalnoRio/device-challenge/v1";
    /// <summary>
    /// CounterRotationThreshold sits 1,000,000 below MaxCounter.
    /// </summary>
    public const long MaxCounter = long.MaxValue;
    public const long CounterRotationThreshold = long.MaxValue - 1000000L;
    /// <summary>
    /// 8 MiB, or 8,388,608 bytes, is the largest raw body CanonicalRequest will hash.
    /// </summary>
    public const int MaxRequestBodyBytes = 8 * 1024 * 1024;

    /// <summary>
    /// Big-endian 32-byte constant used as the exclusive upper bound for both signature scalars and
    /// as the minuend when flipping a high S value.
    /// </summary>
    private static readonly byte[] P256Order = new byte[]
    {
        0xff,0xff,0xff,0xff,0x00,0x00,0x00,0x00,0xff,0xff,0xff,0xff,0xff,0xff,0xff,0xff,
        0xbc,0xe6,0xfa,0xad,0xa7,0x17,0x9e,0x84,0xf3,0xb9,0xca,0xc2,0xfc,0x63,0x25,0x51,
    };

    /// <summary>
    /// Big-endian threshold: an S above this is replaced by P256Order minus S when signing, and
    /// rejected when verifying.
    /// </summary>
    private static readonly byte[] P256HalfOrder = new byte[]
    {
        0x7f,0xff,0xff,0xff,0x80,0x00,0x00,0x00,0x7f,0xff,0xff,0xff,0xff,0xff,0xff,0xff,
        0xde,0x73,0x7d,0x56,0xd3,0x8b,0xcf,0x42,0x79,0xdc,0xe5,0x61,0x7e,0x31,0x92,0xa8,
    };

    /// <summary>
    /// 27-byte DER header placed before the 64-byte X||Y point, so every accepted SPKI is exactly
    /// 91 bytes and must start with these bytes.
    /// </summary>
    private static readonly byte[] P256SpkiPrefix = new byte[]
    {
        0x30,0x59,0x30,0x13,0x06,0x07,0x2a,0x86,0x48,0xce,0x3d,0x02,0x01,0x06,0x08,0x2a,
        0x86,0x48,0xce,0x3d,0x03,0x01,0x07,0x03,0x42,0x00,0x04,
    };

    /// <summary>
    /// Ordinal set, so matches are exact and case-sensitive, and any parameter suffix such as a
    /// charset is rejected.
    /// </summary>
    private static readonly HashSet<string> AllowedContentTypes = new HashSet<string>(StringComparer.Ordinal)
    {
        "application/json",
        "application/octet-stream",
        "application/x-www-form-urlencoded",
        "text/plain",
    };

    /// <summary>
    /// Accepts 4 to 200 raw characters, drops the separators '.', '_', ':' and '-', and uppercases
    /// ASCII letters and digits. For example, "ab-12.cd" becomes "AB12CD". Any other character
    /// throws, and the result must still be 4 to 128 characters long.
    /// </summary>
    public static string NormalizeMachineKey(string? value)
    {
        if (value == null || value.Length < 4 || value.Length > 200)
        {
            throw Invalid("machine_id");
        }

        var normalized = new StringBuilder(value.Length);
        foreach (var ch in value)
        {
            if ((ch >= 'a' && ch <= 'z') || (ch >= 'A' && ch <= 'Z') || (ch >= '0' && ch <= '9'))
            {
                normalized.Append(char.ToUpperInvariant(ch));
            }
            else if (ch is '.' or '_' or ':' or '-')
            {
                continue;
            }
            else
            {
                throw Invalid("machine_id");
            }
        }
        // The check is repeated after stripping because a raw value that is mostly separators can
        // fall below four characters.
        if (normalized.Length < 4 || normalized.Length > 128) throw Invalid("machine_id");
        return normalized.ToString();
    }

    /// <summary>
    /// Returns the value unchanged if it is 1 to 32 characters of lowercase letters and digits,
    /// with '-' or '_' allowed anywhere except first. For example, "my-tool" passes and "-tool" or
    /// "Tool" throw.
    /// </summary>
    public static string NormalizeToolSlug(string? value)
    {
        if (string.IsNullOrEmpty(value) || value.Length > 32) throw Invalid("tool_slug");
        for (var index = 0; index < value.Length; index++)
        {
            var ch = value[index];
            var letter = ch >= 'a' && ch <= 'z';
            var allowed = letter || ch is >= '0' and <= '9' || ((ch == '-' || ch == '_') && index > 0);
            if (!allowed) throw Invalid("tool_slug");
        }
        return value;
    }

    /// <summary>
    /// Lowercase letters, digits, '.' and '-' only, up to 128 characters, starting and ending with
    /// a letter or digit and with no empty label. For example, "api.example" passes, while "api..x"
    /// and ".api" throw.
    /// </summary>
    public static string NormalizeAudience(string? value)
    {
        if (string.IsNullOrEmpty(value) || value.Length > 128) throw Invalid("audience");
        if (value.Contains("..")) throw Invalid("audience");
        for (var index = 0; index < value.Length; index++)
        {
            var ch = value[index];
            var allowed = (ch >= 'a' && ch <= 'z') || (ch >= '0' && ch <= '9') || ch is '.' or '-';
            if (!allowed) throw Invalid("audience");
            if ((index == 0 || index == value.Length - 1) && !((ch >= 'a' && ch <= 'z') || (ch >= '0' && ch <= '9')))
            {
                throw Invalid("audience");
            }
        }
        return value;
    }

    /// <summary>
    /// Key ids are "dk_" followed by 22 base64url characters that decode canonically to 16 bytes.
    /// </summary>
    public static string NormalizeKeyId(string? value) => NormalizePrefixedId(value, "dk_", "key_id");

    public static string NormalizeChallengeId(string? value) => NormalizePrefixedId(value, "dc_", "challenge_id");

    /// <summary>
    /// Takes either 32 lowercase hex digits or a lowercase dashed 36-character UUID and returns the
    /// 32-digit form, so both spellings of one id compare and sign the same way.
    /// </summary>
    public static string NormalizeSessionId(string? value)
    {
        // Comparing with the lowercased copy rejects any uppercase letter before the format
        // checks.
        if (string.IsNullOrEmpty(value) || !string.Equals(value, value.ToLowerInvariant(), StringComparison.Ordinal))
        {
            throw Invalid("session_id");
        }
        if (value.Length == 32)
        {
            RequireLowerHex(value, "session_id");
            return value;
        }
        if (value.Length != 36 || value[8] != '-' || value[13] != '-' || value[18] != '-' || value[23] != '-')
        {
            throw Invalid("session_id");
        }
        var stripped = value.Replace("-", "");
        RequireLowerHex(stripped, "session_id");
        // Index 14 is the UUID version digit, which must be 1 to 5. Index 19 is the variant digit,
        // which must be 8, 9, a or b.
        if (value[14] < '1' || value[14] > '5') throw Invalid("session_id");
        var variant = value[19];
        if (variant != '8' && variant != '9' && variant != 'a' && variant != 'b') throw Invalid("session_id");
        return stripped;
    }

    /// <summary>
    /// Returns the target unchanged when it is an origin-form path with an optional query of at
    /// most 2048 characters. It must start with a single '/', have no empty path segment, contain
    /// only RFC 3986 path and query characters, and use uppercase percent escapes that encode
    /// nothing that could be written literally. No path segment may decode to a dot segment.
    /// </summary>
    public static string NormalizeRequestTarget(string? value)
    {
        if (string.IsNullOrEmpty(value) || value.Length > 2048) throw Invalid("request_target");
        // A leading "//" would read as an authority rather than a path.
        if (value[0] != '/' || (value.Length > 1 && value[1] == '/')) throw Invalid("request_target");
        var separator = value.IndexOf('?');
        var path = separator < 0 ? value : value.Substring(0, separator);
        if (path.Contains("//")) throw Invalid("request_target");

        for (var index = 0; index < value.Length; index++)
        {
            var ch = value[index];
            if (ch is < '!' or > '~' || ch == '\\' || ch == '#') throw Invalid("request_target");
            if (!IsRequestTargetCharacter(ch)) throw Invalid("request_target");
            if (ch != '%') continue;

            // The two hex digits must exist and be uppercase, so "%2f" and a trailing "%2" both
            // throw.
            if (index + 2 >= value.Length || !IsUpperHex(value[index + 1]) || !IsUpperHex(value[index + 2]))
            {
                throw Invalid("request_target");
            }
            var encoded = (HexValue(value[index + 1]) << 4) | HexValue(value[index + 2]);
            // Encoded control bytes, space, DEL, non-ASCII, '/', '\', '%' and unreserved
            // characters are all refused. This leaves one spelling for each target, so "%41" for
            // "A" and "%2F" for a slash are rejected.
            if (encoded <= 0x20 || encoded == 0x7f || encoded >= 0x80 || encoded == 0x2f || encoded == 0x5c || encoded == 0x25 ||
                IsUriUnreserved((byte)encoded))
            {
                throw Invalid("request_target");
            }
            index += 2;
        }

        // The leading '/' yields an empty first segment, which passes the dot check.
        var segments = path.Split('/');
        foreach (var segment in segments)
        {
            // PercentDecodeAscii relies on the loop above having already checked that every '%'
            // has two uppercase hex digits.
            var decoded = PercentDecodeAscii(segment);
            if (decoded == "." || decoded == "..") throw Invalid("request_target");
        }
        return value;
    }

    /// <summary>
    /// Validates every field first, then hashes the domain string, a single zero byte, and each
    /// field as a 4-byte big-endian length followed by its ASCII bytes, returning lowercase hex.
    /// The framing keeps adjacent fields from running together, so "ab" then "c" hashes differently
    /// from "a" then "bc".
    /// </summary>
    public static string ComputeChallengeHash(DeviceChallenge challenge)
    {
        if (challenge == null) throw Invalid("challenge");
        byte[]? token = null;
        SHA256? digest = null;
        try
        {
            // The token must decode to exactly 32 bytes. It is zeroed in the finally block even
            // when a later normalizer throws.
            token = DecodeBase64Url(challenge.Token, "challenge_token", 32, 32);
            var challengeId = NormalizeChallengeId(challenge.ChallengeId);
            var purpose = NormalizePurpose(challenge.Purpose);
            var keyId = NormalizeKeyId(challenge.KeyId);
            var userId = RequirePositive(challenge.UserId, "user_id");
            var machineKey = NormalizeMachineKey(challenge.MachineKey);
            var toolSlug = NormalizeToolSlug(challenge.ToolSlug);
            var sessionId = NormalizeSessionId(challenge.SessionId);
            digest = SHA256.Create();
            var domain = Encoding.ASCII.GetBytes(ChallengeHashDomain);
            digest.TransformBlock(domain, 0, domain.Length, null, 0);
            var zero = new byte[] { 0 };
            digest.TransformBlock(zero, 0, zero.Length, null, 0);
            TransformFramed(digest, token);
            TransformFramed(digest, Encoding.ASCII.GetBytes(challengeId));
            TransformFramed(digest, Encoding.ASCII.GetBytes(purpose));
            TransformFramed(digest, Encoding.ASCII.GetBytes(keyId));
            // The user id is hashed as invariant-culture decimal text, not as binary.
            TransformFramed(digest, Encoding.ASCII.GetBytes(userId.ToString(CultureInfo.InvariantCulture)));
            TransformFramed(digest, Encoding.ASCII.GetBytes(machineKey));
            TransformFramed(digest, Encoding.ASCII.GetBytes(toolSlug));
            TransformFramed(digest, Encoding.ASCII.GetBytes(sessionId));
            digest.TransformFinalBlock(new byte[0], 0, 0);
            return Hex(digest.Hash!);
        }
        finally
        {
            Clear(token);
            digest?.Dispose();
        }
    }

    /// <summary>
    /// Produces the ASCII text signed for an ordinary request: the version line, then one
    /// "name:value" line per field, each ending in '\n'. Any invalid field throws before bytes are
    /// returned.
    /// </summary>
    public static byte[] CanonicalRequest(
        string audience,
        string keyId,
        string challengeId,
        string challengeHash,
        long userId,
        string machineId,
        string toolSlug,
        string sessionId,
        string method,
        string requestTarget,
        string contentType,
        byte[] rawBody,
        long timestamp,
        long counter,
        string nonce)
    {
        if (rawBody == null || rawBody.Length > MaxRequestBodyBytes) throw Invalid("body");
        // Method and content type are checked before the body is hashed, so those failures skip
        // hashing up to 8 MiB.
        var normalizedMethod = NormalizeMethod(method);
        var normalizedContentType = NormalizeContentType(contentType);
        // Only the body's lowercase SHA-256 hex is signed, never the body itself, and the content
        // encoding is fixed at identity.
        var bodyHash = Sha256Hex(rawBody);
        var text =
            RequestProtocolVersion + "\n" +
            "audience:" + NormalizeAudience(audience) + "\n" +
            "key-id:" + NormalizeKeyId(keyId) + "\n" +
            "challenge-id:" + NormalizeChallengeId(challengeId) + "\n" +
            "challenge-sha256:" + NormalizeDigest(challengeHash, "challenge_hash") + "\n" +
            "user-id:" + RequirePositive(userId, "user_id").ToString(CultureInfo.InvariantCulture) + "\n" +
            "machine-key:" + NormalizeMachineKey(machineId) + "\n" +
            "tool-slug:" + NormalizeToolSlug(toolSlug) + "\n" +
            "session-id:" + NormalizeSessionId(sessionId) + "\n" +
            "method:" + normalizedMethod + "\n" +
            "request-target:" + NormalizeRequestTarget(requestTarget) + "\n" +
            "content-type:" + normalizedContentType + "\n" +
            "content-encoding:identity\n" +
            "body-sha256:" + bodyHash + "\n" +
            "timestamp:" + RequirePositive(timestamp, "timestamp").ToString(CultureInfo.InvariantCulture) + "\n" +
            "counter:" + RequirePositive(counter, "counter").ToString(CultureInfo.InvariantCulture) + "\n" +
            "nonce:" + NormalizeNonce(nonce) + "\n";
        return Encoding.ASCII.GetBytes(text);
    }

    /// <summary>
    /// Same line layout as CanonicalRequest under the enrollment version, with the new key's
    /// fingerprint added and no method, target or body lines.
    /// </summary>
    public static byte[] CanonicalEnrollment(
        string audience,
        string keyId,
        string fingerprint,
        string challengeId,
        string challengeHash,
        long userId,
        string machineId,
        string toolSlug,
        string sessionId,
        long timestamp,
        long counter,
        string nonce)
    {
        var text =
            EnrollmentProtocolVersion + "\n" +
            "audience:" + NormalizeAudience(audience) + "\n" +
            "key-id:" + NormalizeKeyId(keyId) + "\n" +
            "key-fingerprint:" + NormalizeFingerprint(fingerprint) + "\n" +
            "challenge-id:" + NormalizeChallengeId(challengeId) + "\n" +
            "challenge-sha256:" + NormalizeDigest(challengeHash, "challenge_hash") + "\n" +
            "user-id:" + RequirePositive(userId, "user_id").ToString(CultureInfo.InvariantCulture) + "\n" +
            "machine-key:" + NormalizeMachineKey(machineId) + "\n" +
            "tool-slug:" + NormalizeToolSlug(toolSlug) + "\n" +
            "session-id:" + NormalizeSessionId(sessionId) + "\n" +
            "timestamp:" + RequirePositive(timestamp, "timestamp").ToString(CultureInfo.InvariantCulture) + "\n" +
            "counter:" + RequirePositive(counter, "counter").ToString(CultureInfo.InvariantCulture) + "\n" +
            "nonce:" + NormalizeNonce(nonce) + "\n";
        return Encoding.ASCII.GetBytes(text);
    }

    /// <summary>
    /// Rotation text names both the old and the new key id and carries the new key's fingerprint,
    /// so one signature ties the two keys together under one challenge.
    /// </summary>
    public static byte[] CanonicalRotation(
        string audience,
        string oldKeyId,
        string newKeyId,
        string newFingerprint,
        string challengeId,
        string challengeHash,
        long userId,
        string machineId,
        string toolSlug,
        string sessionId,
        long timestamp,
        long counter,
        string nonce)
    {
        var text =
            RotationProtocolVersion + "\n" +
            "audience:" + NormalizeAudience(audience) + "\n" +
            "old-key-id:" + NormalizeKeyId(oldKeyId) + "\n" +
            "new-key-id:" + NormalizeKeyId(newKeyId) + "\n" +
            "new-fingerprint:" + NormalizeFingerprint(newFingerprint) + "\n" +
            "challenge-id:" + NormalizeChallengeId(challengeId) + "\n" +
            "challenge-sha256:" + NormalizeDigest(challengeHash, "challenge_hash") + "\n" +
            "user-id:" + RequirePositive(userId, "user_id").ToString(CultureInfo.InvariantCulture) + "\n" +
            "machine-key:" + NormalizeMachineKey(machineId) + "\n" +
            "tool-slug:" + NormalizeToolSlug(toolSlug) + "\n" +
            "session-id:" + NormalizeSessionId(sessionId) + "\n" +
            "timestamp:" + RequirePositive(timestamp, "timestamp").ToString(CultureInfo.InvariantCulture) + "\n" +
            "counter:" + RequirePositive(counter, "counter").ToString(CultureInfo.InvariantCulture) + "\n" +
            "nonce:" + NormalizeNonce(nonce) + "\n";
        return Encoding.ASCII.GetBytes(text);
    }

    /// <summary>
    /// Reads a 72-byte CNG ECC public blob, which is a 4-byte little-endian magic, a 4-byte key
    /// length that must be 32, and then the 64-byte X||Y point. It puts the point after
    /// P256SpkiPrefix and returns the 91-byte DER as base64url.
    /// </summary>
    public static string PublicBlobToSpki(byte[] publicBlob)
    {
        if (publicBlob == null || publicBlob.Length != 72) throw Invalid("public_key");
        var magic = ReadUInt32LittleEndian(publicBlob, 0);
        var length = ReadUInt32LittleEndian(publicBlob, 4);
        if (magic != 0x3153_4345u || length != 32u) throw Invalid("public_key");
        var der = new byte[P256SpkiPrefix.Length + 64];
        Buffer.BlockCopy(P256SpkiPrefix, 0, der, 0, P256SpkiPrefix.Length);
        Buffer.BlockCopy(publicBlob, 8, der, P256SpkiPrefix.Length, 64);
        try
        {
            return EncodeBase64Url(der);
        }
        finally
        {
            Clear(der);
        }
    }

    /// <summary>
    /// Decodes a 91-byte SPKI and round-trips it through CNG import to confirm a 256-bit ECDSA
    /// P-256 key. It returns "P256-SHA256:" followed by the uppercase SHA-256 of the DER bytes,
    /// which is the form NormalizeFingerprint accepts.
    /// </summary>
    public static string Fingerprint(string publicKeySpki)
    {
        byte[]? der = null;
        byte[]? blob = null;
        try
        {
            der = DecodeBase64Url(publicKeySpki, "public_key_spki", 91, 91);
            blob = SpkiToPublicBlob(der);
            using var key = CngKey.Import(blob, CngKeyBlobFormat.EccPublicBlob);
            if (key.KeySize != 256 || !string.Equals(key.Algorithm.Algorithm, CngAlgorithm.ECDsaP256.Algorithm, StringComparison.Ordinal))
            {
                throw Invalid("public_key_spki");
            }
            // The hash is taken over the DER bytes, not the base64url text, and is uppercased here
            // because Sha256Hex returns lowercase.
            return "P256-SHA256:" + Sha256Hex(der).ToUpperInvariant();
        }
        finally
        {
            Clear(der);
            Clear(blob);
        }
    }

    /// <summary>
    /// Converts a signature, either 64-byte r||s or DER, to 64-byte r||s with S folded into the low
    /// half, then base64url-encodes it. Signatures made here therefore pass the low-S check in
    /// VerifySignature.
    /// </summary>
    public static string NormalizeSignatureForWire(byte[] signature)
    {
        byte[]? raw = null;
        try
        {
            raw = ParseSignature(signature);
            ValidateScalar(raw, 0, false);
            ValidateScalar(raw, 32, false);
            var s = new byte[32];
            Buffer.BlockCopy(raw, 32, s, 0, 32);
            try
            {
                // When S exceeds half the order, n − S is swapped in. The pair (r, n − S) verifies
                // under the same key and message.
                if (CompareBigEndian(s, P256HalfOrder) > 0)
                {
                    var lowS = SubtractBigEndian(P256Order, s);
                    try
                    {
                        Buffer.BlockCopy(lowS, 0, raw, 32, 32);
                    }
                    finally
                    {
                        Clear(lowS);
                    }
                }
            }
            finally
            {
                Clear(s);
            }
            return EncodeBase64Url(raw);
        }
        finally
        {
            Clear(raw);
        }
    }

    /// <summary>
    /// Accepts only a 64-byte raw signature with r in range and a low S, and a 91-byte P-256 SPKI,
    /// then checks the signature over SHA-256 of the canonical bytes. A CryptographicException from
    /// import or verification becomes false instead of an exception.
    /// </summary>
    public static bool VerifySignature(string publicKeySpki, byte[] canonicalBytes, string signature)
    {
        if (canonicalBytes == null || canonicalBytes.Length == 0) throw Invalid("canonical");
        byte[]? raw = null;
        byte[]? der = null;
        byte[]? blob = null;
        try
        {
            raw = DecodeBase64Url(signature, "signature", 64, 64);
            ValidateScalar(raw, 0, false);
            ValidateScalar(raw, 32, true);
            der = DecodeBase64Url(publicKeySpki, "public_key_spki", 91, 91);
            blob = SpkiToPublicBlob(der);
            using var key = CngKey.Import(blob, CngKeyBlobFormat.EccPublicBlob);
            using var ecdsa = new ECDsaCng(key);
            return ecdsa.VerifyData(canonicalBytes, raw, HashAlgorithmName.SHA256);
        }
        catch (CryptographicException)
        {
            return false;
        }
        finally
        {
            Clear(raw);
            Clear(der);
            Clear(blob);
        }
    }

    /// <summary>
    /// 16 random bytes encode to a 22-character base64url nonce, inside the 16 to 32 byte range
    /// NormalizeNonce accepts.
    /// </summary>
    public static string GenerateNonce()
    {
        var nonce = new byte[16];
        try
        {
            using var random = RandomNumberGenerator.Create();
            random.GetBytes(nonce);
            return EncodeBase64Url(nonce);
        }
        finally
        {
            Clear(nonce);
        }
    }

    public static string Sha256Hex(byte[]? value)
    {
        if (value == null) throw Invalid("hash_input");
        using var digest = SHA256.Create();
        var hash = digest.ComputeHash(value);
        try
        {
            return Hex(hash);
        }
        finally
        {
            Clear(hash);
        }
    }

    /// <summary>
    /// The cast truncates fractional seconds, and checked makes an out-of-range result throw
    /// instead of wrapping.
    /// </summary>
    public static long UnixTimeSeconds()
        => checked((long)(DateTime.UtcNow - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalSeconds);

    /// <summary>
    /// Returns the midpoint of the challenge's lifetime, which must be 1 to 120 seconds. For
    /// example, created 1000 and expires 1090 gives a lifetime of 90, so the result is 1045.
    /// </summary>
    public static long ChallengeProofTimestamp(DeviceChallenge challenge)
    {
        if (challenge == null) throw Invalid("challenge");
        var createdAt = RequirePositive(challenge.CreatedAt, "challenge_created_at");
        var expiresAt = RequirePositive(challenge.ExpiresAt, "challenge_expires_at");
        var lifetime = checked(expiresAt - createdAt);
        if (lifetime <= 0 || lifetime > 120) throw Invalid("challenge");
        return checked(createdAt + lifetime / 2);
    }

    /// <summary>
    /// Throws unless the challenge matches the expected purpose, key, user, machine, audience, tool
    /// and session, and its time window holds at now. It then recomputes the challenge hash from
    /// the fields and requires it to equal the stored hash.
    /// </summary>
    public static void ValidateChallenge(
        DeviceChallenge challenge,
        string purpose,
        DeviceKeyIdentity key,
        long userId,
        string sessionId,
        long now)
    {
        if (challenge == null || key == null) throw Invalid("challenge");
        var expectedPurpose = NormalizePurpose(purpose);
        // Purpose is compared raw against the normalized expectation, so only an exact lowercase
        // match passes.
        if (!string.Equals(challenge.Purpose, expectedPurpose, StringComparison.Ordinal)) throw Invalid("challenge");
        if (!string.Equals(NormalizeKeyId(challenge.KeyId), NormalizeKeyId(key.KeyId), StringComparison.Ordinal)) throw Invalid("challenge");
        if (RequirePositive(challenge.UserId, "user_id") != RequirePositive(userId, "user_id")) throw Invalid("challenge");
        if (!string.Equals(NormalizeMachineKey(challenge.MachineKey), NormalizeMachineKey(key.MachineKey), StringComparison.Ordinal) ||
            !string.Equals(NormalizeAudience(challenge.Audience), NormalizeAudience(key.Audience), StringComparison.Ordinal) ||
            !string.Equals(NormalizeToolSlug(challenge.ToolSlug), NormalizeToolSlug(key.ToolSlug), StringComparison.Ordinal) ||
            !string.Equals(NormalizeSessionId(challenge.SessionId), NormalizeSessionId(sessionId), StringComparison.Ordinal))
        {
            throw Invalid("challenge");
        }
        RequirePositive(challenge.CreatedAt, "challenge_created_at");
        RequirePositive(challenge.ExpiresAt, "challenge_expires_at");
        // The lifetime must be 1 to 120 seconds, creation may be at most 30 seconds ahead of now
        // to allow for clock skew, and now equal to ExpiresAt already counts as expired.
        if (challenge.ExpiresAt <= challenge.CreatedAt ||
            challenge.ExpiresAt - challenge.CreatedAt > 120 ||
            challenge.CreatedAt > now + 30 ||
            now >= challenge.ExpiresAt)
        {
            throw Invalid("challenge");
        }
        // ComputeChallengeHash emits lowercase hex and NormalizeDigest accepts only lowercase, so
        // matching values compare byte for byte.
        if (!FixedTimeEquals(ComputeChallengeHash(challenge), NormalizeDigest(challenge.ChallengeHash, "challenge_hash")))
        {
            throw Invalid("challenge");
        }
    }

    /// <summary>
    /// Opens the named persisted CNG key, requires it to be a non-exportable P-256 signing key
    /// whose public half equals expectedSpki, signs, and returns the low-S base64url signature. Any
    /// failure other than a DeviceProofException is wrapped as "device-proof-signing-failed" with
    /// the cause attached.
    /// </summary>
    internal static string SignWithPersistedKey(string keyName, string providerName, string expectedSpki, byte[] canonicalBytes)
    {
        if (string.IsNullOrEmpty(keyName) || string.IsNullOrEmpty(providerName) || canonicalBytes == null || canonicalBytes.Length == 0)
        {
            throw Invalid("device_key");
        }
        byte[]? signature = null;
        try
        {
            using (var key = CngKey.Open(keyName, new CngProvider(providerName), CngKeyOpenOptions.None))
            {
                ValidateSigningKey(key, expectedSpki);
                using var ecdsa = new ECDsaCng(key);
                // ECDsaCng.SignData returns fixed 64-byte r||s, which ParseSignature copies as is.
                signature = ecdsa.SignData(canonicalBytes, HashAlgorithmName.SHA256);
            }
            return NormalizeSignatureForWire(signature);
        }
        catch (DeviceProofException)
        {
            throw;
        }
        catch (Exception ex)
        {
            throw new DeviceProofException("device-proof-signing-failed", ex);
        }
        finally
        {
            Clear(signature);
        }
    }

    /// <summary>
    /// Requires a 256-bit ECDSA P-256 key whose usage is exactly Signing and whose export policy is
    /// None. Its exported public blob, turned into SPKI, must equal expectedSpki.
    /// </summary>
    internal static void ValidateSigningKey(CngKey key, string expectedSpki)
    {
        if (key == null || key.KeySize != 256 ||
            !string.Equals(key.Algorithm.Algorithm, CngAlgorithm.ECDsaP256.Algorithm, StringComparison.Ordinal) ||
            key.KeyUsage != CngKeyUsages.Signing ||
            key.ExportPolicy != CngExportPolicies.None)
        {
            throw Invalid("device_key");
        }
        byte[]? publicBlob = null;
        try
        {
            publicBlob = key.Export(CngKeyBlobFormat.EccPublicBlob);
            if (!FixedTimeEquals(PublicBlobToSpki(publicBlob), expectedSpki)) throw Invalid("device_key");
        }
        finally
        {
            Clear(publicBlob);
        }
    }

    /// <summary>
    /// Accepts only "P256-SHA256:" followed by exactly 64 uppercase hex digits, which is the form
    /// Fingerprint produces.
    /// </summary>
    internal static string NormalizeFingerprint(string? value)
    {
        if (string.IsNullOrEmpty(value) || value.Length != "P256-SHA256:".Length + 64 ||
            !value.StartsWith("P256-SHA256:", StringComparison.Ordinal))
        {
            throw Invalid("fingerprint");
        }
        var suffix = value.Substring("P256-SHA256:".Length);
        foreach (var ch in suffix)
        {
            if (!((ch >= '0' && ch <= '9') || (ch >= 'A' && ch <= 'F'))) throw Invalid("fingerprint");
        }
        return value;
    }

    /// <summary>
    /// Standard base64 with padding removed and '+' and '/' mapped to '-' and '_'.
    /// </summary>
    internal static string EncodeBase64Url(byte[]? value)
    {
        if (value == null) throw Invalid("base64url");
        return Convert.ToBase64String(value).TrimEnd('=').Replace('+', '-').Replace('/', '_');
    }

    /// <summary>
    /// Accepts only unpadded base64url of at most 4096 characters and returns the bytes if their
    /// count is within the given bounds. Re-encoding the result and comparing it with the input
    /// rejects encodings whose unused trailing bits are set.
    /// </summary>
    internal static byte[] DecodeBase64Url(string? value, string field, int minimumBytes, int maximumBytes)
    {
        if (string.IsNullOrEmpty(value) || value.Length > 4096 || value.Contains("=")) throw Invalid(field);
        foreach (var ch in value)
        {
            var allowed = (ch >= 'A' && ch <= 'Z') || (ch >= 'a' && ch <= 'z') || (ch >= '0' && ch <= '9') || ch is '-' or '_';
            if (!allowed) throw Invalid(field);
        }
        var padded = value.Replace('-', '+').Replace('_', '/');
        // Restores padding from the length. For example, a 22-character string has remainder 2 and
        // gets "==". A remainder of 1 can never come from real data.
        var remainder = padded.Length % 4;
        if (remainder == 1) throw Invalid(field);
        if (remainder > 0) padded = padded.PadRight(padded.Length + 4 - remainder, '=');
        byte[] decoded;
        try
        {
            decoded = Convert.FromBase64String(padded);
        }
        catch (FormatException ex)
        {
            throw new DeviceProofException("device-proof-invalid-" + field, ex);
        }
        if (decoded.Length < minimumBytes || decoded.Length > maximumBytes || !string.Equals(EncodeBase64Url(decoded), value, StringComparison.Ordinal))
        {
            Clear(decoded);
            throw Invalid(field);
        }
        return decoded;
    }

    /// <summary>
    /// Null is treated as empty. Unequal lengths return at once, and equal lengths are compared
    /// over every byte without an early exit.
    /// </summary>
    internal static bool FixedTimeEquals(string? left, string? right)
    {
        var leftBytes = Encoding.ASCII.GetBytes(left ?? "");
        var rightBytes = Encoding.ASCII.GetBytes(right ?? "");
        try
        {
            if (leftBytes.Length != rightBytes.Length) return false;
            var diff = 0;
            for (var index = 0; index < leftBytes.Length; index++) diff |= leftBytes[index] ^ rightBytes[index];
            return diff == 0;
        }
        finally
        {
            Clear(leftBytes);
            Clear(rightBytes);
        }
    }

    /// <summary>
    /// Zeroes the contents in place. Callers use it in finally blocks so keys, signatures and
    /// hashes do not stay in memory.
    /// </summary>
    internal static void Clear(byte[]? value)
    {
        if (value != null) Array.Clear(value, 0, value.Length);
    }

    private static DeviceProofException Invalid(string field) => new DeviceProofException("device-proof-invalid-" + field);

    /// <summary>
    /// The prefix plus 22 characters is the exact length of 16 bytes in unpadded base64url. The
    /// decoded bytes are only checked and then zeroed.
    /// </summary>
    private static string NormalizePrefixedId(string? value, string prefix, string field)
    {
        if (string.IsNullOrEmpty(value) || value.Length != prefix.Length + 22 || !value.StartsWith(prefix, StringComparison.Ordinal))
        {
            throw Invalid(field);
        }
        Clear(DecodeBase64Url(value.Substring(prefix.Length), field, 16, 16));
        return value;
    }

    private static string NormalizePurpose(string? value)
    {
        if (value != "enroll" && value != "request" && value != "rotate") throw Invalid("purpose");
        return value;
    }

    /// <summary>
    /// 3 to 12 uppercase ASCII letters. For example, "GET" passes and "get" throws.
    /// </summary>
    private static string NormalizeMethod(string? value)
    {
        if (string.IsNullOrEmpty(value) || value.Length < 3 || value.Length > 12) throw Invalid("method");
        for (var index = 0; index < value.Length; index++)
        {
            if (value[index] < 'A' || value[index] > 'Z') throw Invalid("method");
        }
        return value;
    }

    private static string NormalizeContentType(string? value)
    {
        if (!AllowedContentTypes.Contains(value ?? "")) throw Invalid("content_type");
        return value!;
    }

    private static string NormalizeNonce(string? value)
    {
        Clear(DecodeBase64Url(value, "nonce", 16, 32));
        return value!;
    }

    /// <summary>
    /// Exactly 64 lowercase hex digits, the length of a SHA-256 hex digest.
    /// </summary>
    private static string NormalizeDigest(string? value, string field)
    {
        if (string.IsNullOrEmpty(value) || value.Length != 64) throw Invalid(field);
        RequireLowerHex(value, field);
        return value;
    }

    /// <summary>
    /// Zero and negative values throw. Ids, timestamps and counters all start at 1.
    /// </summary>
    private static long RequirePositive(long value, string field)
    {
        if (value <= 0) throw Invalid(field);
        return value;
    }

    private static void RequireLowerHex(string value, string field)
    {
        foreach (var ch in value)
        {
            if (!((ch >= '0' && ch <= '9') || (ch >= 'a' && ch <= 'f'))) throw Invalid(field);
        }
    }

    /// <summary>
    /// Letters, digits and the RFC 3986 unreserved, sub-delimiter, ':', '@', '/' and '?'
    /// characters, plus '%' so escapes reach the escape check.
    /// </summary>
    private static bool IsRequestTargetCharacter(char c)
    {
        if ((c >= 'A' && c <= 'Z') || (c >= 'a' && c <= 'z') || (c >= '0' && c <= '9')) return true;
        return c is '-' or '.' or '_' or '~' or '!' or '$' or '&' or '\'' or '(' or ')' or '*' or '+' or ',' or ';' or '=' or ':' or '@' or '/' or '?' or '%';
    }

    private static bool IsUpperHex(char c) => (c >= '0' && c <= '9') || (c >= 'A' && c <= 'F');

    /// <summary>
    /// Assumes an uppercase hex digit that was already checked. For example, 'A' gives 10 and '7'
    /// gives 7.
    /// </summary>
    private static int HexValue(char c) => c > '9' ? (c - 'A' + 10) : (c - '0');

    private static bool IsUriUnreserved(byte value)
    {
        return (value >= 'A' && value <= 'Z') || (value >= 'a' && value <= 'z') || (value >= '0' && value <= '9') ||
            value == '-' || value == '.' || value == '_' || value == '~';
    }

    /// <summary>
    /// Performs no bounds or hex checks of its own, so it may only see segments that
    /// NormalizeRequestTarget has already validated.
    /// </summary>
    private static string PercentDecodeAscii(string value)
    {
        var result = new StringBuilder(value.Length);
        for (var index = 0; index < value.Length; index++)
        {
            if (value[index] == '%')
            {
                result.Append((char)((HexValue(value[index + 1]) << 4) | HexValue(value[index + 2])));
                index += 2;
            }
            else
            {
                result.Append(value[index]);
            }
        }
        return result.ToString();
    }

    /// <summary>
    /// Writes the field length as 4 big-endian bytes and then the field. A 6-byte field is preceded
    /// by 00 00 00 06. Fields over 1 MiB throw.
    /// </summary>
    private static void TransformFramed(HashAlgorithm digest, byte[] field)
    {
        if (field == null || field.Length > 1024 * 1024) throw Invalid("challenge");
        var length = new byte[]
        {
            (byte)((field.Length >> 24) & 0xff),
            (byte)((field.Length >> 16) & 0xff),
            (byte)((field.Length >> 8) & 0xff),
            (byte)(field.Length & 0xff),
        };
        digest.TransformBlock(length, 0, length.Length, null, 0);
        digest.TransformBlock(field, 0, field.Length, null, 0);
    }

    /// <summary>
    /// Inverse of PublicBlobToSpki: it checks the 27-byte prefix and rebuilds the 72-byte blob
    /// header in front of the 64-byte point.
    /// </summary>
    private static byte[] SpkiToPublicBlob(byte[] der)
    {
        if (der == null || der.Length != P256SpkiPrefix.Length + 64) throw Invalid("public_key_spki");
        for (var index = 0; index < P256SpkiPrefix.Length; index++)
        {
            if (der[index] != P256SpkiPrefix[index]) throw Invalid("public_key_spki");
        }
        var blob = new byte[72];
        WriteUInt32LittleEndian(blob, 0, 0x3153_4345u);
        WriteUInt32LittleEndian(blob, 4, 32u);
        Buffer.BlockCopy(der, P256SpkiPrefix.Length, blob, 8, 64);
        return blob;
    }

    /// <summary>
    /// A 64-byte input is taken as raw r||s. Anything else must be a DER SEQUENCE of two INTEGERs
    /// between 8 and 72 bytes. 8 is the smallest SEQUENCE header plus two 1-byte integers, and 72
    /// is 2 + 2×(2+33). Each integer is right-aligned into its 32-byte half.
    /// </summary>
    private static byte[] ParseSignature(byte[]? signature)
    {
        if (signature == null) throw Invalid("signature");
        if (signature.Length == 64)
        {
            var raw = new byte[64];
            Buffer.BlockCopy(signature, 0, raw, 0, raw.Length);
            return raw;
        }
        if (signature.Length < 8 || signature.Length > 72) throw Invalid("signature");
        var offset = 0;
        if (signature[offset++] != 0x30) throw Invalid("signature");
        // The SEQUENCE length must cover exactly the rest of the input.
        if (ReadDerLength(signature, ref offset) != signature.Length - offset) throw Invalid("signature");
        var r = ReadDerInteger(signature, ref offset);
        var s = ReadDerInteger(signature, ref offset);
        if (offset != signature.Length)
        {
            Clear(r);
            Clear(s);
            throw Invalid("signature");
        }
        var raw64 = new byte[64];
        Buffer.BlockCopy(r, 0, raw64, 32 - r.Length, r.Length);
        Buffer.BlockCopy(s, 0, raw64, 64 - s.Length, s.Length);
        Clear(r);
        Clear(s);
        return raw64;
    }

    /// <summary>
    /// Only short-form lengths below 128 are accepted, which is enough for a signature of at most
    /// 72 bytes.
    /// </summary>
    private static int ReadDerLength(byte[] value, ref int offset)
    {
        if (offset >= value.Length) throw Invalid("signature");
        var first = value[offset++];
        if ((first & 0x80) != 0) throw Invalid("signature");
        return first;
    }

    /// <summary>
    /// Reads a minimally encoded non-negative INTEGER of at most 32 significant bytes. A 33rd byte
    /// is allowed only as the leading zero that keeps the sign bit clear, and it is stripped.
    /// </summary>
    private static byte[] ReadDerInteger(byte[] value, ref int offset)
    {
        if (offset + 2 > value.Length || value[offset++] != 0x02) throw Invalid("signature");
        var length = ReadDerLength(value, ref offset);
        if (length <= 0 || length > 33 || offset + length > value.Length) throw Invalid("signature");
        // A set high bit would make the value negative.
        if ((value[offset] & 0x80) != 0) throw Invalid("signature");
        // A leading zero is allowed only when the next byte's high bit is set. Otherwise the
        // encoding is not minimal.
        if (length > 1 && value[offset] == 0 && (value[offset + 1] & 0x80) == 0) throw Invalid("signature");
        var start = offset;
        if (length == 33)
        {
            if (value[offset] != 0) throw Invalid("signature");
            start++;
            length--;
        }
        var result = new byte[length];
        Buffer.BlockCopy(value, start, result, 0, length);
        // When the leading zero was stripped, length is one short, so the offset advances by
        // length + 1 to pass the whole encoded integer.
        offset += start == offset ? length : (length + 1);
        return result;
    }

    /// <summary>
    /// The 32-byte big-endian scalar at offset must be nonzero and below P256Order. With
    /// requireLowS it must also not exceed P256HalfOrder.
    /// </summary>
    private static void ValidateScalar(byte[] signature, int offset, bool requireLowS)
    {
        var scalar = new byte[32];
        Buffer.BlockCopy(signature, offset, scalar, 0, scalar.Length);
        try
        {
            var zero = true;
            foreach (var value in scalar) zero &= value == 0;
            if (zero || CompareBigEndian(scalar, P256Order) >= 0) throw Invalid("signature");
            if (requireLowS && CompareBigEndian(scalar, P256HalfOrder) > 0) throw Invalid("signature");
        }
        finally
        {
            Clear(scalar);
        }
    }

    /// <summary>
    /// For equal-length big-endian arrays, the first differing byte decides the numeric order.
    /// </summary>
    private static int CompareBigEndian(byte[] left, byte[] right)
    {
        if (left.Length != right.Length) throw Invalid("scalar");
        for (var index = 0; index < left.Length; index++)
        {
            if (left[index] < right[index]) return -1;
            if (left[index] > right[index]) return 1;
        }
        return 0;
    }

    /// <summary>
    /// Subtracts from the last byte backward with a borrow and requires left to be at least right.
    /// For example, 01 00 − 00 01 gives FF with a borrow at index 1, then 00 at index 0, so the
    /// result is 00 FF.
    /// </summary>
    private static byte[] SubtractBigEndian(byte[] left, byte[] right)
    {
        if (left.Length != right.Length || CompareBigEndian(left, right) < 0) throw Invalid("scalar");
        var result = new byte[left.Length];
        var borrow = 0;
        for (var index = left.Length - 1; index >= 0; index--)
        {
            var value = left[index] - right[index] - borrow;
            if (value < 0)
            {
                value += 256;
                borrow = 1;
            }
            else
            {
                borrow = 0;
            }
            result[index] = (byte)value;
        }
        if (borrow != 0)
        {
            Clear(result);
            throw Invalid("scalar");
        }
        return result;
    }

    /// <summary>
    /// The lowest byte comes first. For example, bytes 78 56 34 12 read as 0x12345678.
    /// </summary>
    private static uint ReadUInt32LittleEndian(byte[] value, int offset)
    {
        return (uint)value[offset] | ((uint)value[offset + 1] << 8) | ((uint)value[offset + 2] << 16) | ((uint)value[offset + 3] << 24);
    }

    private static void WriteUInt32LittleEndian(byte[] value, int offset, uint number)
    {
        value[offset] = (byte)(number & 0xff);
        value[offset + 1] = (byte)((number >> 8) & 0xff);
        value[offset + 2] = (byte)((number >> 16) & 0xff);
        value[offset + 3] = (byte)((number >> 24) & 0xff);
    }

    /// <summary>
    /// Two digits per byte, lowercase by default. For example, 0x0a becomes "0a".
    /// </summary>
    private static string Hex(byte[] value, bool upper = false)
    {
        var builder = new StringBuilder(value.Length * 2);
        var format = upper ? "X2" : "x2";
        for (var index = 0; index < value.Length; index++)
        {
            builder.Append(value[index].ToString(format, CultureInfo.InvariantCulture));
        }
        return builder.ToString();
    }
}
