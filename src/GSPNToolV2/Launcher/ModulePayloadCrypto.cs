/*
 * Decrypts a session module blob shaped as "CLP4", a 16-byte IV, a ciphertext and a 32-byte HMAC.
 * The manifest's wrapped key is unwrapped with RSA-OAEP-SHA256 into "CLKW1" plus a 32-byte AES key
 * and a 32-byte MAC key. The HMAC over everything before the tag is checked before any decryption.
 * The AES-CBC plaintext then has its trailing watermark removed. Every intermediate buffer is
 * zeroed on exit, including on failure.
 */
using System.Globalization;
using System.Security.Cryptography;
using System.Text;

namespace GSPNToolV2.Launcher;

/// <summary>Giải mã gói module theo phiên, có Encrypt-then-MAC và xác thực trước khi rời RAM launcher.</summary>
internal static class ModulePayloadCrypto
{
    private static readonly byte[] WatermarkMagic = Encoding.ASCII.GetBytes("CLWM1");

    internal static byte[] Decrypt(byte[] blob, LauncherManifest manifest)
    {
        // 68 is the smallest possible blob: 4 magic + 16 IV + one 16-byte block + 32 MAC. Both
        // algorithm names must match exactly.
        if (blob.Length < 68
            || !blob.AsSpan(0, 4).SequenceEqual("CLP4"u8)
            || !string.Equals(
                manifest.PayloadCrypto,
                "CLP4-SESSION-AES-CBC-HMACSHA256-RSAOAEP256",
                StringComparison.Ordinal)
            || !string.Equals(
                manifest.PayloadKeyWrapAlgorithm,
                "RSA-OAEP-SHA256-3072",
                StringComparison.Ordinal)
            || manifest.UnwrapKey is null
            || manifest.PayloadKeyWrap.Length == 0)
        {
            throw new InvalidOperationException("Gói module không đúng chế độ bảo mật.");
        }

        // Starting every buffer empty lets the finally block zero whichever ones were filled
        // before a failure.
        byte[] wrappedKey = [];
        byte[] keyPayload = [];
        byte[] aesKey = [];
        byte[] macKey = [];
        byte[] iv = [];
        byte[] cipher = [];
        byte[] expectedMac = [];
        byte[] signedBytes = [];

        try
        {
            wrappedKey = Convert.FromBase64String(manifest.PayloadKeyWrap);
            keyPayload = manifest.UnwrapKey.Decrypt(wrappedKey, RSAEncryptionPadding.OaepSHA256);
            iv = blob.AsSpan(4, 16).ToArray();
            // The ciphertext is the total length minus 52 (4 + 16 + 32); a 100-byte blob gives 48
            // bytes starting at offset 20.
            cipher = blob.AsSpan(20, blob.Length - 52).ToArray();
            expectedMac = blob.AsSpan(blob.Length - 32, 32).ToArray();
            signedBytes = blob.AsSpan(0, blob.Length - 32).ToArray();

            // CBC needs whole 16-byte blocks.
            if (cipher.Length == 0 || cipher.Length % 16 != 0)
            {
                throw new InvalidOperationException("Gói module có kích thước không hợp lệ.");
            }

            // The unwrapped key must be exactly 69 bytes: the 5-byte tag and two 32-byte keys.
            if (keyPayload.Length != 5 + 32 + 32
                || !keyPayload.AsSpan(0, 5).SequenceEqual("CLKW1"u8))
            {
                throw new InvalidOperationException("Khóa module theo phiên không hợp lệ.");
            }

            aesKey = keyPayload.AsSpan(5, 32).ToArray();
            macKey = keyPayload.AsSpan(5 + 32, 32).ToArray();
            // The MAC covers the magic and IV as well as the ciphertext, so none of them can
            // change unnoticed.
            byte[] actualMac = HMACSHA256.HashData(macKey, signedBytes);
            try
            {
                if (!CryptographicOperations.FixedTimeEquals(actualMac, expectedMac))
                {
                    throw new InvalidOperationException("Không xác thực được gói module.");
                }
            }
            finally
            {
                CryptographicOperations.ZeroMemory(actualMac);
            }

            using Aes aes = Aes.Create();
            aes.Mode = CipherMode.CBC;
            aes.Padding = PaddingMode.PKCS7;
            aes.Key = aesKey;
            aes.IV = iv;
            using ICryptoTransform decryptor = aes.CreateDecryptor();
            // Bad padding throws here, after the MAC has already matched.
            byte[] watermarked = decryptor.TransformFinalBlock(cipher, 0, cipher.Length);
            try
            {
                return StripServerWatermark(watermarked);
            }
            finally
            {
                CryptographicOperations.ZeroMemory(watermarked);
            }
        }
        finally
        {
            CryptographicOperations.ZeroMemory(wrappedKey);
            CryptographicOperations.ZeroMemory(keyPayload);
            CryptographicOperations.ZeroMemory(aesKey);
            CryptographicOperations.ZeroMemory(macKey);
            CryptographicOperations.ZeroMemory(iv);
            CryptographicOperations.ZeroMemory(cipher);
            CryptographicOperations.ZeroMemory(expectedMac);
            CryptographicOperations.ZeroMemory(signedBytes);
        }
    }

    /// <summary>
    /// The plaintext must end with the marker; an opening marker earlier, followed by an
    /// 8-hex-digit length, a token of that length and 32 more bytes, must lead exactly to that
    /// final marker. Everything before the opening marker is returned.
    /// </summary>
    private static byte[] StripServerWatermark(byte[] watermarked)
    {
        int trailingMarkerStart = watermarked.Length - WatermarkMagic.Length;
        if (trailingMarkerStart <= 0
            || !watermarked.AsSpan(trailingMarkerStart, WatermarkMagic.Length).SequenceEqual(WatermarkMagic))
        {
            throw new InvalidOperationException("Module thiếu dấu phiên máy chủ.");
        }

        // Candidates are tried from the end backwards, since the module bytes may contain the
        // marker themselves.
        int searchEnd = trailingMarkerStart - 1;
        while (searchEnd > 0)
        {
            int markerIndex = LastIndexOf(watermarked, WatermarkMagic, searchEnd);
            // A marker at index 0 would leave an empty module, so it ends the search.
            if (markerIndex <= 0)
            {
                break;
            }

            int lengthStart = markerIndex + WatermarkMagic.Length;
            if (lengthStart + 8 <= trailingMarkerStart
                && int.TryParse(
                       Encoding.ASCII.GetString(watermarked, lengthStart, 8),
                       NumberStyles.AllowHexSpecifier,
                       CultureInfo.InvariantCulture,
                       out int tokenLength)
                && tokenLength > 0)
            {
                // For example, an opening marker at 1000 gives lengthStart 1005; length "00000010"
                // is 16, so 1005 + 8 + 16 + 32 = 1061 must be where the final marker starts, and
                // the first 1000 bytes are returned.
                long expected = lengthStart + 8L + tokenLength + 32L;
                if (expected == trailingMarkerStart)
                {
                    return watermarked.AsSpan(0, markerIndex).ToArray();
                }
            }

            searchEnd = markerIndex - 1;
        }

        throw new InvalidOperationException("Dấu phiên module không hợp lệ.");
    }

    /// <summary>
    /// Scans backwards from start, clamped so the value fits, and returns -1 when there is no
    /// match.
    /// </summary>
    private static int LastIndexOf(byte[] source, byte[] value, int start)
    {
        for (int i = Math.Min(start, source.Length - value.Length); i >= 0; i--)
        {
            if (source.AsSpan(i, value.Length).SequenceEqual(value))
            {
                return i;
            }
        }

        return -1;
    }
}
