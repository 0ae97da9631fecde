/*
 * Keeps a single trimmed session token in a DPAPI-protected file under
 * LocalApplicationData\JalnoDor. It follows the same temp-file-then-move save as the credential
 * store. Load returns an empty string when there is no file, and also on any failure after
 * deleting the file, so callers treat empty as "no session".
 */
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace GSPNToolV2.Launcher.Services;

// Stores the server session token encrypted with DPAPI (CurrentUser scope
// plus an app-specific entropy so that other DPAPI consumers cannot read
// the payload).
internal sealed class SecureSessionStore
{
    private readonly string sessionPath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "JalnoDor", "session.bin");

    public string Load()
    {
        try
        {
            if (!File.Exists(sessionPath)) return string.Empty;
            byte[] encrypted = File.ReadAllBytes(sessionPath);
            byte[] decrypted = ProtectedData.Unprotect(encrypted, Entropy(), DataProtectionScope.CurrentUser);
            // The token is trimmed again on load; both buffers are zeroed after decoding.
            try { return Encoding.UTF8.GetString(decrypted).Trim(); }
            finally
            {
                CryptographicOperations.ZeroMemory(decrypted);
                CryptographicOperations.ZeroMemory(encrypted);
            }
        }
        catch
        {
            Delete();
            return string.Empty;
        }
    }

    public void Save(string token)
    {
        string normalized = (token ?? string.Empty).Trim();
        // Empty or whitespace-only tokens are rejected, since an empty string means "no session"
        // to Load.
        if (normalized.Length == 0) throw new ArgumentException("Session token is empty.", nameof(token));

        Directory.CreateDirectory(Path.GetDirectoryName(sessionPath)!);
        byte[] raw = Encoding.UTF8.GetBytes(normalized);
        byte[] encrypted = ProtectedData.Protect(raw, Entropy(), DataProtectionScope.CurrentUser);
        string tempPath = sessionPath + ".tmp";
        try
        {
            File.WriteAllBytes(tempPath, encrypted);
            // Replaces the existing file only after the full encrypted blob has been written.
            File.Move(tempPath, sessionPath, overwrite: true);
        }
        finally
        {
            CryptographicOperations.ZeroMemory(raw);
            CryptographicOperations.ZeroMemory(encrypted);
            try { if (File.Exists(tempPath)) File.Delete(tempPath); } catch { }
        }
    }

    public void Delete()
    {
        try { if (File.Exists(sessionPath)) File.Delete(sessionPath); } catch { }
    }

    /// <summary>
    /// Differs from the credential store's entropy, so one store's blob won't decrypt in the other.
    /// </summary>
    private static byte[] Entropy()
    {
        return Encoding.UTF8.GetBytes("JalnoDor|Session|CurrentUser|v1");
    }
}
