/*
 * Derives a stable per-machine ID from the 64-bit registry MachineGuid, falling back to machine
 * name, domain and OS version text when that value can't be read or is blank. The source is
 * prefixed, hashed with SHA-256, and only the first 12 bytes are kept as hex.
 */
using Microsoft.Win32;
using System.Security.Cryptography;
using System.Text;

namespace GSPNToolV2.Launcher.Services;

// Builds an opaque, non-reversible identity from a Windows install GUID.
internal sealed class MachineIdentityProvider
{
    /// <summary>
    /// Computed once when the instance is built; each new instance reads the registry again.
    /// </summary>
    public string MachineId { get; } = BuildMachineId();

    private static string BuildMachineId()
    {
        string source = string.Empty;
        try
        {
            using RegistryKey hklm = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
            using RegistryKey? cryptography = hklm.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography");
            source = cryptography?.GetValue("MachineGuid")?.ToString() ?? string.Empty;
        }
        catch
        {
            // Fall through to environment fallback below.
        }

        if (string.IsNullOrWhiteSpace(source))
        {
            // Fallback IDs change if the machine is renamed or the OS version string changes.
            source = $"{Environment.MachineName}|{Environment.UserDomainName}|{Environment.OSVersion.VersionString}";
        }

        byte[] hash = SHA256.HashData(Encoding.UTF8.GetBytes($"SSCT-MACHINE|{source}"));
        StringBuilder builder = new();
        for (int i = 0; i < 12; i++)
        {
            // A dash goes before bytes 2, 4, 6, 8 and 10, giving six groups of four hex digits,
            // e.g. "AABB-CCDD-EEFF-0011-2233-4455".
            if (i > 0 && i % 2 == 0) builder.Append('-');
            builder.Append(hash[i].ToString("X2"));
        }
        CryptographicOperations.ZeroMemory(hash);
        return builder.ToString();
    }
}
