/*
 * Accepts a manifest only if it names the expected signature scheme, matches the given tool slug
 * and machine id, and carries a valid RSA PKCS#1 v1.5 SHA-256 signature over CanonicalText under
 * the embedded public key. Every failure returns false instead of throwing, including bad base64
 * or key errors.
 */
using System.Security.Cryptography;
using System.Text;

namespace JalnoDor.Core.Auth;

public static class FeatureLicenseManifestVerifier
{
    private const string PublicKeyXml =
        "<RSAKeyValue><Modulus>"
        + "uA0Eheb1CdLXOqHPlFWCkjmOFxRWBTOPSbMQh1uJ2tjz3ToEQ47q/OHqDEiLcYfxezKTcQbpAKEM"
        + "8CtMB5F+YA8m63BIFuDGk7DZIwcTWDD2uqGSR56gqG23pZaJn6F9K31xzvnPbXLrFUEu8ifd7XaAW"
        + "lcbPEfkrUGyhoc0xdaqpLCoLfgikDI2BsBwinEzl6uHkjyH5p2TkRlR/YX0zh9UzSS1SoQ5dyTi1a"
        + "r0SKNc/3yDvNEYRLq0D+MxZ0FKbE37CPkt09YlTWOzljLZuO/UlhZvTnJ0kaA4r+kok/89oh/g+hO"
        + "p6T4uppn16E70Qzj51s7Ju37vxrHhnZgu3Q=="
        + "</Modulus><Exponent>AQAB</Exponent></RSAKeyValue>";

    public static bool Verify(FeatureLicenseManifest? manifest, string expectedToolSlug, string expectedMachineId)
    {
        if (manifest is null) return false;
        // The cheap field checks run before any cryptography. The slug compares case-sensitively,
        // while the machine id ignores case.
        if (!string.Equals(manifest.SignatureAlgorithm, "RSA-SHA256-V2", StringComparison.Ordinal)
            || string.IsNullOrWhiteSpace(manifest.Signature))
            return false;

        if (!string.Equals(manifest.ToolSlug, expectedToolSlug, StringComparison.Ordinal)
            || !string.Equals(manifest.MachineId, expectedMachineId, StringComparison.OrdinalIgnoreCase))
            return false;

        try
        {
            var payload = Encoding.UTF8.GetBytes(manifest.CanonicalText());
            var sig = Convert.FromBase64String(manifest.Signature);
            try
            {
                using var rsa = RSA.Create();
                rsa.FromXmlString(PublicKeyXml);
                return rsa.VerifyData(payload, sig, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
            }
            finally
            {
                // Both buffers are wiped whether verification returned or threw, before the outer
                // catch turns any exception into false.
                CryptographicOperations.ZeroMemory(payload);
                CryptographicOperations.ZeroMemory(sig);
            }
        }
        catch
        {
            return false;
        }
    }
}
