/*
 * Decides whether to accept a TLS server certificate. The platform's own validation must report no
 * errors, and the SHA-256 of the SubjectPublicKeyInfo of the leaf or of any certificate in the
 * built chain must equal one of the pinned digests. The hex pins are decoded once into byte arrays
 * and compared in fixed time.
 */
namespace GSPNToolV2.Launcher;

using System;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Net.Security;

internal static class TlsPinning
{
    private static readonly string[] PinnedSubjectPublicKeyInfoSha256 = new[]
    {
        "b3fb5d00e994cddf2cc9a4eea9f806bc5727e83cc0e4299bf956f2d524fe5376",
        "9847e5653e5e9e847516e5cb818606aa7544a19be67fd7366d506988e8d84347"
    };

    /// <summary>
    /// Decoded once when the type initializes. Each 64-digit string becomes 32 bytes, the length of
    /// SHA256.HashData output.
    /// </summary>
    private static readonly byte[][] PinnedSubjectPublicKeyInfoBytes = BuildPins();

    private static byte[][] BuildPins()
    {
        var pins = new byte[PinnedSubjectPublicKeyInfoSha256.Length][];
        for (var i = 0; i < PinnedSubjectPublicKeyInfoSha256.Length; i++)
            pins[i] = Convert.FromHexString(PinnedSubjectPublicKeyInfoSha256[i]);
        return pins;
    }

    /// <summary>
    /// Any policy error rejects the certificate outright, so pinning can only narrow normal
    /// validation, never widen it. Because chain elements are checked after the leaf, pinning an
    /// intermediate or root key also works.
    /// </summary>
    internal static bool ValidateServerCertificate(
        object? sender,
        X509Certificate? certificate,
        X509Chain? chain,
        SslPolicyErrors sslPolicyErrors)
    {
        if (sslPolicyErrors != SslPolicyErrors.None)
            return false;
        if (MatchesPin(certificate))
            return true;
        if (chain is not null)
        {
            foreach (var element in chain.ChainElements)
            {
                if (MatchesPin(element.Certificate))
                    return true;
            }
        }
        return false;
    }

    private static bool MatchesPin(X509Certificate? certificate)
    {
        if (certificate is null)
            return false;
        if (certificate is X509Certificate2 certificate2)
            return MatchesPublicKeyPin(certificate2);
        // A plain X509Certificate is copied into an X509Certificate2 to reach PublicKey, and the
        // copy is disposed.
        using var converted = new X509Certificate2(certificate);
        return MatchesPublicKeyPin(converted);
    }

    private static bool MatchesPublicKeyPin(X509Certificate2 certificate)
    {
        byte[] publicKey;
        try
        {
            // Hashing the encoded SubjectPublicKeyInfo pins the key itself, so a reissued
            // certificate with the same key still matches. A key that cannot be exported counts as
            // no match.
            publicKey = certificate.PublicKey.ExportSubjectPublicKeyInfo();
        }
        catch (CryptographicException)
        {
            return false;
        }
        catch (ArgumentException)
        {
            return false;
        }
        var actual = SHA256.HashData(publicKey);
        try
        {
            foreach (var expected in PinnedSubjectPublicKeyInfoBytes)
            {
                if (CryptographicOperations.FixedTimeEquals(expected, actual))
                    return true;
            }
            return false;
        }
        finally
        {
            CryptographicOperations.ZeroMemory(actual);
        }
    }

    /// <summary>
    /// Reports how many pins were decoded, two with the list above.
    /// </summary>
    internal static int PinCount => PinnedSubjectPublicKeyInfoBytes.Length;
}
