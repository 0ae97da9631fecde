/*
 * Tests the device-proof layer that signs authenticated requests. It covers refusing a session
 * token that does not verify, deriving the audience from the server origin, the single accepted
 * spelling of a request target, the challenge hash, low-s signature encoding, and how the local
 * device-key store reconciles with the server's key list. The helpers build challenges, local keys
 * and server records that share audience, machine key, tool slug and user, so each test varies
 * only the fields it studies.
 */
using System.Net;
using System.Text.Json;
using GSPNToolV2.Launcher;
using GSPNToolV2.Launcher.Services;
using JalnoDor.Core;
using JalnoRio.Security;
using Xunit;

namespace GSPNToolV2.Tests;

public class DeviceProofTests
{
    [Fact]
    public void Authenticated_request_with_a_session_that_does_not_verify_is_refused()
    {
        var request = WebRequest.CreateHttp(LauncherApiClient.ServerUrl + "/api/licenses/check");
        request.Method = "POST";

        // "a.b.c" has the three-part shape of a signed token but cannot verify, so
        // PrepareAuthenticatedRequest throws with the error code as its message.
        var error = Assert.Throws<DeviceProofException>(() => DeviceProofTransport.PrepareAuthenticatedRequest(
            request, LauncherApiClient.ServerUrl, "a.b.c", new MachineIdentityProvider().MachineId,
            LauncherApiClient.ModuleToolSlug, new byte[] { 0x7b, 0x7d }, "application/json", 1000));
        Assert.Equal("device-proof-session-invalid", error.Message);
    }

    [Fact]
    public void Audience_is_production_for_the_launcher_server_local_for_loopback_and_refused_elsewhere()
    {
        // The launcher's own server maps to the fixed production audience for the tool slug.
        Assert.Equal("telnevan.production", DeviceProofTransport.DeriveAudience(LauncherApiClient.ServerUrl, "telnevan"));
        var local = DeviceProofTransport.DeriveAudience("http://127.0.0.1:5080", "telnevan");
        // A loopback origin gives a local audience ending in 16 lowercase hex digits. Those digits
        // depend on the origin, so ports 5080 and 5081 give different audiences.
        Assert.Matches("^telnevan\\.local-[0-9a-f]{16}$", local);
        Assert.NotEqual(local, DeviceProofTransport.DeriveAudience("http://127.0.0.1:5081", "telnevan"));
        // Any origin that is neither the launcher server nor loopback is refused with the origin
        // code.
        Assert.Equal("device-proof-origin-not-allowed",
            Assert.Throws<DeviceProofException>(() => DeviceProofTransport.DeriveAudience("https://tools-portal.example", "telnevan")).Message);
        Assert.Equal("ab", DeviceProofProtocol.NormalizeAudience("ab"));
    }

    /// <summary>
    /// A doubled slash after '?' and uppercase percent escapes are accepted. Dot segments,
    /// percent-encoded dots, lowercase escapes, a leading '//' and empty path segments are refused.
    /// </summary>
    [Theory]
    [InlineData("/api/tools/x?ticket=a//b", true)]
    [InlineData("/api/%7Bx%7D", true)]
    [InlineData("/api/./x", false)]
    [InlineData("/api/%2E%2E/x", false)]
    [InlineData("/api/%7bx", false)]
    [InlineData("//host/x", false)]
    [InlineData("/api//x", false)]
    public void Request_target_has_one_spelling(string target, bool accepted)
    {
        var error = Record.Exception(() => DeviceProofProtocol.NormalizeRequestTarget(target));
        Assert.Equal(accepted, error is null);
    }

    /// <summary>
    /// Builds an id from a prefix plus 16 identical bytes in Base64Url, so a different fill byte
    /// gives a different id of the same length.
    /// </summary>
    private static string Id(string prefix, byte fill) => prefix + DeviceProofProtocol.EncodeBase64Url(Enumerable.Repeat(fill, 16).ToArray());

    private static DeviceChallenge Challenge() => new()
    {
        Token = DeviceProofProtocol.EncodeBase64Url(new byte[32]),
        ChallengeId = Id("dc_", 1),
        Purpose = "request",
        KeyId = Id("dk_", 2),
        UserId = 7,
        MachineKey = "ABCD1234",
        ToolSlug = "telnevan",
        SessionId = new string('a', 32)
    };

    [Fact]
    public void Challenge_hash_changes_with_every_field()
    {
        // The baseline hash is 64 lowercase hex digits, a 32-byte digest. Each variant changes
        // exactly one field, so a field left out of the hash would make its variant match the
        // baseline.
        var baseline = DeviceProofProtocol.ComputeChallengeHash(Challenge());
        var variants = new Action<DeviceChallenge>[]
        {
            c => c.Token = DeviceProofProtocol.EncodeBase64Url(Enumerable.Repeat((byte)9, 32).ToArray()),
            c => c.ChallengeId = Id("dc_", 3),
            c => c.Purpose = "enroll",
            c => c.KeyId = Id("dk_", 4),
            c => c.UserId = 8,
            c => c.MachineKey = "ABCD1235",
            c => c.ToolSlug = "other",
            c => c.SessionId = new string('b', 32),
        };

        Assert.Matches("^[0-9a-f]{64}$", baseline);
        foreach (var change in variants)
        {
            var challenge = Challenge();
            change(challenge);
            Assert.NotEqual(baseline, DeviceProofProtocol.ComputeChallengeHash(challenge));
        }
    }

    [Fact]
    public void Signatures_go_on_the_wire_with_low_s()
    {
        // Builds r and s as two 32-byte big-endian halves: r is 5 and s is order minus one, which
        // is above half the order. Low-s normalization replaces s with order minus s, which is 1,
        // and leaves r alone. The wire form therefore ends in 31 zero bytes followed by 1.
        var order = Convert.FromHexString("FFFFFFFF00000000FFFFFFFFFFFFFFFFBCE6FAADA7179E84F3B9CAC2FC632551");
        var highS = new byte[64];
        highS[31] = 5;
        order.CopyTo(highS, 32);
        highS[63] -= 1;

        // Giving 64 as both the minimum and maximum length also checks that the wire signature
        // keeps its fixed size.
        var wire = DeviceProofProtocol.DecodeBase64Url(DeviceProofProtocol.NormalizeSignatureForWire(highS), "signature", 64, 64);

        Assert.Equal(5, wire[31]);
        Assert.Equal(new byte[31], wire[32..63]);
        Assert.Equal(1, wire[63]);
    }

    private static string Fingerprint(char digit) => "P256-SHA256:" + new string(digit, 64);

    private static DeviceKeyIdentity Local(string localId, byte keyFill, char fingerprint, string status, long counter) => new()
    {
        LocalId = localId,
        KeyId = Id("dk_", keyFill),
        Fingerprint = Fingerprint(fingerprint),
        UserId = 7,
        Assurance = "cng-nonexportable",
        Counter = counter,
        Audience = "telnevan.production",
        MachineKey = "ABCD1234",
        ToolSlug = "telnevan",
        Status = status
    };

    private static DeviceKeyServerRecord Server(byte keyFill, char fingerprint, string status, long lastCounter) => new()
    {
        KeyId = Id("dk_", keyFill),
        Fingerprint = Fingerprint(fingerprint),
        Assurance = "cng-nonexportable",
        LastCounter = lastCounter,
        Audience = "telnevan.production",
        MachineKey = "ABCD1234",
        ToolSlug = "telnevan",
        Status = status
    };

    [Fact]
    public void Key_store_takes_the_server_confirmed_key_as_active_and_retires_the_others()
    {
        Directory.CreateDirectory(AppDataPaths.RootDirectory);
        // Seeds the local store file directly: "new" is pending with counter 1, "old" is active
        // with counter 50, and "other" is active with fingerprint C.
        File.WriteAllText(Path.Combine(AppDataPaths.RootDirectory, "device-keys.json"), JsonSerializer.Serialize(
            new List<DeviceKeyIdentity> { Local("new", 1, 'A', "pending", 1), Local("old", 2, 'B', "active", 50), Local("other", 3, 'C', "active", 3) },
            new JsonSerializerOptions { IncludeFields = true }));
        // The server lists key 1 as active at counter 9 and key 2 as rotated. Key 3 is revoked
        // with fingerprint D, unlike the local C.
        var serverKeys = new List<DeviceKeyServerRecord> { Server(1, 'A', "active", 9), Server(2, 'B', "rotated", 50), Server(3, 'D', "revoked", 3) };

        var active = DeviceKeyStore.ReconcileServerConfirmed("telnevan.production", "ABCD1234", "telnevan", 7, serverKeys);

        // The confirmed key 1 becomes the active local key and takes the server's counter of 9 in
        // place of its own 1.
        Assert.Equal(("new", "active", 9L), (active.LocalId, active.Status, active.Counter));
        Assert.True(DeviceKeyStore.TryFindLocalKey("telnevan.production", "ABCD1234", "telnevan", 7, Id("dk_", 2), Fingerprint('B'), out var old));
        Assert.Equal("rotated", old.Status);
        Assert.True(DeviceKeyStore.TryFindLocalKey("telnevan.production", "ABCD1234", "telnevan", 7, Id("dk_", 3), Fingerprint('C'), out var other));
        // Key 3's local fingerprint C differs from the server's D, and its local status stays
        // active.
        Assert.Equal("active", other.Status);
        Assert.True(DeviceKeyStore.TryFindActive("telnevan.production", "ABCD1234", "telnevan", 7, out var found));
        Assert.Equal("new", found.LocalId);
        // Lookups are scoped by user id, and user 8 has no key.
        Assert.False(DeviceKeyStore.TryFindActive("telnevan.production", "ABCD1234", "telnevan", 8, out _));

        // Reconciliation throws when the server's key 1 is revoked, and also when its fingerprint
        // no longer matches the local key.
        serverKeys[0].Status = "revoked";
        Assert.Throws<DeviceProofException>(() => DeviceKeyStore.ReconcileServerConfirmed("telnevan.production", "ABCD1234", "telnevan", 7, serverKeys));
        serverKeys[0].Status = "active";
        serverKeys[0].Fingerprint = Fingerprint('E');
        Assert.Throws<DeviceProofException>(() => DeviceKeyStore.ReconcileServerConfirmed("telnevan.production", "ABCD1234", "telnevan", 7, serverKeys));
    }
}
