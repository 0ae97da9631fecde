/*
 * Keeps one email and password pair in a DPAPI-protected file. The plaintext is two little-endian
 * Int32 lengths followed by the UTF-8 email bytes and then the password bytes. Save builds and
 * encrypts that layout, writes it to a temp file and moves it into place. Load reverses this and
 * checks the layout; on any failure it deletes the file and returns null. Byte buffers are zeroed
 * in finally blocks on both paths.
 */
using System.Buffers.Binary;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace GSPNToolV2.Launcher.Services;

internal sealed record RememberedLogin(string Email, string Password);

// Stores the remembered login encrypted with DPAPI (CurrentUser scope plus an
// app-specific entropy). The blob cannot be decrypted by another Windows account.
internal sealed class SecureLoginCredentialStore
{
    /// <summary>
    /// Two Int32 length fields, 8 bytes in total.
    /// </summary>
    private const int HeaderSize = sizeof(int) + sizeof(int);
    /// <summary>
    /// Both limits are enforced on save and again on load.
    /// </summary>
    private const int MaximumEmailBytes = 512;
    private const int MaximumPasswordBytes = 4096;

    private readonly string credentialPath;

    public SecureLoginCredentialStore()
        : this(Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "JalnoDor",
            "credentials.bin"))
    {
    }

    /// <summary>
    /// Lets a caller choose the file; the parameterless constructor uses
    /// LocalApplicationData\JalnoDor\credentials.bin.
    /// </summary>
    internal SecureLoginCredentialStore(string credentialPath)
    {
        this.credentialPath = credentialPath;
    }

    public RememberedLogin? Load()
    {
        byte[] encrypted = Array.Empty<byte>();
        byte[] decrypted = Array.Empty<byte>();
        try
        {
            // A missing file returns null without calling Delete.
            if (!File.Exists(credentialPath)) return null;

            encrypted = File.ReadAllBytes(credentialPath);
            // This throws for a blob from another Windows user or with different entropy; the
            // catch below then deletes the file.
            decrypted = ProtectedData.Unprotect(encrypted, Entropy(), DataProtectionScope.CurrentUser);
            if (decrypted.Length < HeaderSize) throw new InvalidDataException("Credential payload is incomplete.");

            int emailBytes = BinaryPrimitives.ReadInt32LittleEndian(decrypted.AsSpan(0, sizeof(int)));
            int passwordBytes = BinaryPrimitives.ReadInt32LittleEndian(decrypted.AsSpan(sizeof(int), sizeof(int)));
            // Example: a 16-byte email and a 10-byte password require exactly 8 + 16 + 10 = 34
            // decrypted bytes; extra or missing bytes reject the payload.
            if (emailBytes <= 0 || emailBytes > MaximumEmailBytes ||
                passwordBytes <= 0 || passwordBytes > MaximumPasswordBytes ||
                HeaderSize + emailBytes + passwordBytes != decrypted.Length)
            {
                throw new InvalidDataException("Credential payload is invalid.");
            }

            // The email is trimmed on load as well as on save; the password is kept exactly as
            // stored.
            string email = Encoding.UTF8.GetString(decrypted, HeaderSize, emailBytes).Trim();
            string password = Encoding.UTF8.GetString(decrypted, HeaderSize + emailBytes, passwordBytes);
            if (email.Length == 0 || password.Length == 0)
                throw new InvalidDataException("Credential payload is empty.");

            return new RememberedLogin(email, password);
        }
        catch
        {
            // Any failure, including an unreadable file, removes the stored blob so it is not
            // retried on the next Load; Delete ignores its own errors.
            Delete();
            return null;
        }
        finally
        {
            // Both arrays start empty, so zeroing is harmless when Load returns early. The
            // returned strings themselves are not cleared.
            CryptographicOperations.ZeroMemory(decrypted);
            CryptographicOperations.ZeroMemory(encrypted);
        }
    }

    public void Save(string email, string password)
    {
        // A null email is treated as empty and rejected.
        string normalizedEmail = (email ?? string.Empty).Trim();
        if (normalizedEmail.Length == 0 || string.IsNullOrEmpty(password))
            throw new ArgumentException("Email and password are required.");

        byte[] emailBytes = Encoding.UTF8.GetBytes(normalizedEmail);
        byte[] passwordBytes = Encoding.UTF8.GetBytes(password);
        byte[] payload = Array.Empty<byte>();
        byte[] encrypted = Array.Empty<byte>();
        string tempPath = credentialPath + ".tmp";

        try
        {
            // Checked inside the try so the finally still zeroes both encoded arrays; e.g. a
            // 600-byte email is rejected.
            if (emailBytes.Length > MaximumEmailBytes || passwordBytes.Length > MaximumPasswordBytes)
                throw new ArgumentException("Credential value is too long.");

            payload = new byte[HeaderSize + emailBytes.Length + passwordBytes.Length];
            BinaryPrimitives.WriteInt32LittleEndian(payload.AsSpan(0, sizeof(int)), emailBytes.Length);
            BinaryPrimitives.WriteInt32LittleEndian(payload.AsSpan(sizeof(int), sizeof(int)), passwordBytes.Length);
            emailBytes.CopyTo(payload, HeaderSize);
            passwordBytes.CopyTo(payload, HeaderSize + emailBytes.Length);

            encrypted = ProtectedData.Protect(payload, Entropy(), DataProtectionScope.CurrentUser);
            Directory.CreateDirectory(Path.GetDirectoryName(credentialPath)!);
            // Writing to a temp file and then moving it over the target leaves the previous file
            // untouched if the write fails.
            File.WriteAllBytes(tempPath, encrypted);
            File.Move(tempPath, credentialPath, overwrite: true);
        }
        finally
        {
            CryptographicOperations.ZeroMemory(emailBytes);
            CryptographicOperations.ZeroMemory(passwordBytes);
            CryptographicOperations.ZeroMemory(payload);
            CryptographicOperations.ZeroMemory(encrypted);
            // Removes a leftover temp file when the move did not happen; errors here are ignored.
            try { if (File.Exists(tempPath)) File.Delete(tempPath); } catch { }
        }
    }

    public void Delete()
    {
        try { if (File.Exists(credentialPath)) File.Delete(credentialPath); } catch { }
    }

    /// <summary>
    /// Save and Load must use the same entropy; changing this text makes existing files
    /// undecryptable, and Load would then delete them.
    /// </summary>
    private static byte[] Entropy()
    {
        return Encoding.UTF8.GetBytes("JalnoDor|LoginCredential|CurrentUser|v1");
    }
}
