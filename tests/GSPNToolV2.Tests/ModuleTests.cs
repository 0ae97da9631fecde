/*
 * Tests the module delivery path: refusing a download for an unverifiable session token,
 * decrypting CLP4 payloads and removing their watermark, extracting module archives, hash and
 * length checks on a streamed executable, and cleanup of stale session folders. Clp4 builds each
 * payload inside the test with a fresh RSA key, so decryption is checked without a server.
 */
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using GSPNToolV2.Launcher;
using GSPNToolV2.Launcher.Services;
using Xunit;

namespace GSPNToolV2.Tests;

public class ModuleTests
{
    [Fact]
    public async Task Download_refuses_a_token_that_does_not_verify()
    {
        var client = new LauncherApiClient(new MachineIdentityProvider());

        // "a.b.c" cannot verify, so the download throws with the invalid-session message.
        var error = await Assert.ThrowsAsync<InvalidOperationException>(
            () => client.DownloadModuleAsync("a.b.c", null, CancellationToken.None));
        Assert.Equal("Phiên đăng nhập không hợp lệ.", error.Message);
    }

    private static readonly byte[] Module = Encoding.ASCII.GetBytes("MZ module bytes, with CLWM1 inside them");

    /// <summary>Builds a CLP4 blob the way the server does, with its own RSA-3072 key wrap.</summary>
    private static (byte[] Blob, LauncherManifest Manifest) Clp4(string wrapTag = "CLKW1", bool watermark = true)
    {
        // The RSA-OAEP-SHA256 wrap holds the tag, the 32-byte AES key and the 32-byte MAC key. The
        // blob is "CLP4", a 16-byte IV, the AES-CBC ciphertext, and then an HMAC-SHA256 over
        // everything before it.
        var aesKey = RandomNumberGenerator.GetBytes(32);
        var macKey = RandomNumberGenerator.GetBytes(32);
        var rsa = RSA.Create(3072);
        var wrapped = rsa.Encrypt(Encoding.ASCII.GetBytes(wrapTag).Concat(aesKey).Concat(macKey).ToArray(), RSAEncryptionPadding.OaepSHA256);
        var token = Encoding.ASCII.GetBytes("session-ticket-0");
        // The watermark after the module is CLWM1, the token length as 8 hex digits (00000010 for
        // this 16-byte token), the token, 32 random bytes, and a closing CLWM1.
        var plain = watermark
            ? Module.Concat(Encoding.ASCII.GetBytes("CLWM1" + token.Length.ToString("X8"))).Concat(token)
                .Concat(RandomNumberGenerator.GetBytes(32)).Concat(Encoding.ASCII.GetBytes("CLWM1")).ToArray()
            : Module;
        using var aes = Aes.Create();
        aes.Key = aesKey;
        var iv = RandomNumberGenerator.GetBytes(16);
        var signed = Encoding.ASCII.GetBytes("CLP4").Concat(iv).Concat(aes.EncryptCbc(plain, iv)).ToArray();
        var manifest = new LauncherManifest
        {
            PayloadCrypto = "CLP4-SESSION-AES-CBC-HMACSHA256-RSAOAEP256",
            PayloadKeyWrapAlgorithm = "RSA-OAEP-SHA256-3072",
            PayloadKeyWrap = Convert.ToBase64String(wrapped),
            UnwrapKey = rsa
        };
        // The MAC covers the header, IV and ciphertext, so a changed byte anywhere in them fails
        // authentication.
        return (signed.Concat(HMACSHA256.HashData(macKey, signed)).ToArray(), manifest);
    }

    [Fact]
    public void Decrypt_gives_the_module_without_its_watermark()
    {
        var (blob, manifest) = Clp4();
        // The manifest is disposable and holds the RSA key in UnwrapKey.
        using (manifest)
        {
            Assert.Equal(Module, ModulePayloadCrypto.Decrypt(blob, manifest));
        }
    }

    [Fact]
    public void Decrypt_refuses_a_flipped_mac_a_wrong_key_wrap_and_a_missing_watermark()
    {
        var (blob, manifest) = Clp4();
        // Flipping the last bit alters the MAC itself, so authentication fails.
        blob[^1] ^= 1;
        Assert.Equal("Không xác thực được gói module.", Assert.Throws<InvalidOperationException>(() => ModulePayloadCrypto.Decrypt(blob, manifest)).Message);

        (blob, manifest) = Clp4(wrapTag: "CLKW2");
        // A wrap tag other than CLKW1 gives the session key error.
        Assert.Equal("Khóa module theo phiên không hợp lệ.", Assert.Throws<InvalidOperationException>(() => ModulePayloadCrypto.Decrypt(blob, manifest)).Message);

        (blob, manifest) = Clp4(watermark: false);
        // A payload with no trailing watermark is refused with the missing-watermark message.
        Assert.Equal("Module thiếu dấu phiên máy chủ.", Assert.Throws<InvalidOperationException>(() => ModulePayloadCrypto.Decrypt(blob, manifest)).Message);
    }

    /// <summary>
    /// Builds a zip in memory with one text entry per name. leaveOpen keeps the stream usable after
    /// the archive is disposed, which writes its central directory.
    /// </summary>
    private static byte[] Zip(params string[] names)
    {
        using var memory = new MemoryStream();
        using (var archive = new ZipArchive(memory, ZipArchiveMode.Create, leaveOpen: true))
        {
            foreach (var name in names)
            {
                using var writer = new StreamWriter(archive.CreateEntry(name).Open());
                writer.Write("content of " + name);
            }
        }
        return memory.ToArray();
    }

    [Fact]
    public void Extract_prefers_the_ver2_executable()
    {
        var root = TestAppData.NewFolder();

        // The archive holds both JalnoDor.exe and bin/JalnoDorVer2.exe. Extract picks the Ver2
        // file even though it is in a subfolder, and keeps the folder layout for the other files.
        using var module = ModuleSessionCleaner.Extract(Zip("JalnoDor.exe", "bin/JalnoDorVer2.exe", "data/readme.txt"), root);

        Assert.Equal(Path.Combine(module.Directory, "bin", "JalnoDorVer2.exe"), module.Executable);
        Assert.True(File.Exists(Path.Combine(module.Directory, "data", "readme.txt")));
    }

    /// <summary>
    /// The rows are an entry that escapes the root with "..", the same name twice, and an archive
    /// with no executable. Each must throw, leave the root empty, and write nothing beside it.
    /// </summary>
    [Theory]
    [InlineData("JalnoDor.exe", "../escaped.txt")]
    [InlineData("JalnoDor.exe", "JalnoDor.exe")]
    [InlineData("readme.txt")]
    public void Extract_refuses_unsafe_archives_and_leaves_nothing_behind(params string[] names)
    {
        var root = TestAppData.NewFolder();

        var error = Record.Exception(() => ModuleSessionCleaner.Extract(Zip(names), root));

        Assert.True(error is InvalidDataException or IOException, error?.ToString());
        Assert.Empty(Directory.EnumerateFileSystemEntries(root));
        Assert.False(File.Exists(Path.Combine(Path.GetDirectoryName(root)!, "escaped.txt")));
    }

    [Fact]
    public void PrepareExecutable_refuses_a_wrong_hash_or_a_short_stream()
    {
        var root = TestAppData.NewFolder();
        var hash = Convert.ToHexString(SHA256.HashData(Module));

        // A hash of 64 'A's cannot match. A declared length one byte longer than the stream leaves
        // it short. Both throw their own message and leave nothing in the root.
        var wrongHash = Assert.Throws<InvalidDataException>(() => ModuleSessionCleaner.PrepareExecutable(
            new MemoryStream(Module), Module.Length, new string('A', 64), null, CancellationToken.None, root));
        var shortStream = Assert.Throws<InvalidDataException>(() => ModuleSessionCleaner.PrepareExecutable(
            new MemoryStream(Module), Module.Length + 1, hash, null, CancellationToken.None, root));

        Assert.Equal("Module cục bộ sai mã kiểm tra.", wrongHash.Message);
        Assert.Equal("Module cục bộ chưa đầy đủ.", shortStream.Message);
        Assert.Empty(Directory.EnumerateFileSystemEntries(root));
    }

    [Fact]
    public void Stale_cleanup_keeps_a_leased_session_and_deletes_a_released_one()
    {
        var root = TestAppData.NewFolder();
        var hash = Convert.ToHexString(SHA256.HashData(Module));
        // The hash check ignores case: both the lowercase hex and the uppercase hex from
        // ToHexString are accepted.
        var leased = ModuleSessionCleaner.PrepareExecutable(new MemoryStream(Module), Module.Length, hash.ToLowerInvariant(), null, CancellationToken.None, root);
        var released = ModuleSessionCleaner.PrepareExecutable(new MemoryStream(Module), Module.Length, hash, null, CancellationToken.None, root);
        // Disposing releases the session's lease, while the undisposed result keeps its lease.
        released.Dispose();

        // Cleanup deletes only released session folders. Once the leased one is disposed, the next
        // cleanup removes it too.
        ModuleSessionCleaner.CleanupStaleSessions(root);

        Assert.Equal(Module, File.ReadAllBytes(leased.Executable));
        Assert.False(Directory.Exists(released.Directory));
        leased.Dispose();
        ModuleSessionCleaner.CleanupStaleSessions(root);
        Assert.False(Directory.Exists(leased.Directory));
    }
}
