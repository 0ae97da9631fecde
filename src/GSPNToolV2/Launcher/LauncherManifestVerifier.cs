/*
 * Checks a launcher manifest's RSA signature over its canonical text using an embedded public key,
 * and reports any failure as false.
 */
using System;
using System.Security.Cryptography;
using System.Text;

namespace GSPNToolV2.Launcher;

internal static class LauncherManifestVerifier
{
    private const string PublicKeyXml = "<RSAKeyValue><Modulus>uA0Eheb1CdLXOqHPlFWCkjmOFxRWBTOPSbMQh1uJ2tjz3ToEQ47q/OHqDEiLcYfxezKTcQbpAKEM8CtMB5F+YA8m63BIFuDGk7DZIwcTWDD2uqGSR56gqG23pZaJn6F9K31xzvnPbXLrFUEu8ifd7XaAWlcbPEfkrUGyhoc0xdaqpLCoLfgikDI2BsBwinEzl6uHkjyH5p2TkRlR/YX0zh9UzSS1SoQ5dyTi1ar0SKNc/3yDvNEYRLq0D+MxZ0FKbE37CPkt09YlTWOzljLZuO/UlhZvTnJ0kaA4r+kok/89oh/g+hOp6T4uppn16E70Qzj51s7Ju37vxrHhnZgu3Q==</Modulus><Exponent>AQAB</Exponent></RSAKeyValue>";

    internal static bool Verify(LauncherManifest manifest)
    {
        // Only the exact, case-sensitive label RSA-SHA256-V2 is accepted, and an empty or
        // whitespace signature fails before any crypto runs.
        if (!string.Equals(manifest.SignatureAlgorithm, "RSA-SHA256-V2", StringComparison.Ordinal) ||
            string.IsNullOrWhiteSpace(manifest.Signature))
        {
            return false;
        }

        try
        {
            var data = Encoding.UTF8.GetBytes(manifest.CanonicalText());
            // Malformed base64 throws here, and the outer catch turns that into false.
            var signature = Convert.FromBase64String(manifest.Signature);
            try
            {
                using var rsa = RSA.Create();
                rsa.FromXmlString(PublicKeyXml);
                // Uses a SHA-256 hash with PKCS#1 v1.5 padding, so the signer must use the same
                // scheme.
                return rsa.VerifyData(data, signature, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
            }
            finally
            {
                // Wipes the local byte copies whether verification succeeds or throws.
                CryptographicOperations.ZeroMemory(data);
                CryptographicOperations.ZeroMemory(signature);
            }
        }
        catch
        {
            return false;
        }
    }
}
