/*
 * Keeps the device's ECDSA signing keys in CNG and their DeviceKeyIdentity records in a JSON list.
 * A key starts as a "pending" record from CreatePending, gets its server key id in BindPendingKey,
 * and becomes "active" through ReconcileServerConfirmed, which checks the server's
 * DeviceKeyServerRecord list. Each proof method first raises and saves the key's counter through
 * TakeNextCounter, then builds canonical bytes from the key and a DeviceChallenge and signs them.
 * Every public method loads the whole list, changes records in memory and saves the whole list
 * back, so a change made between a caller's Load and Save by another writer is overwritten.
 */
using System.Diagnostics.CodeAnalysis;
using System.Security.Cryptography;
using System.Text.Json;
using JalnoDor.Core;

namespace JalnoRio.Security;

/// <summary>
/// Local key identity. String fields start empty rather than null, so readers need no null checks
/// unless a caller assigns null.
/// </summary>
internal sealed class DeviceKeyIdentity
{
    /// <summary>
    /// Set in CreatePending to a Guid in "N" form (32 hex digits, no hyphens); KeyName builds the
    /// CNG key name from it, and Require and RevokeAndDelete look records up by it.
    /// </summary>
    public string LocalId = "";
    /// <summary>
    /// Stays empty until BindPendingKey, and Matches never pairs a record whose KeyId is empty.
    /// </summary>
    public string KeyId = "";
    public string PublicKeySpki = "";
    public string Fingerprint = "";
    public long UserId;
    /// <summary>
    /// Chooses the CNG provider through ProviderName; only "tpm-attested" and "cng-nonexportable"
    /// are accepted, so any other value makes signing and deletion throw.
    /// </summary>
    public string Assurance = "";
    /// <summary>
    /// The last counter handed out: TakeNextCounter raises it by one, and ReconcileServerConfirmed
    /// may raise it to the server's LastCounter.
    /// </summary>
    public long Counter;
    public long PendingExpiresAt;
    public string Audience = "";
    public string MachineKey = "";
    public string ToolSlug = "";
    /// <summary>
    /// This file sets "pending", "active", "revoked" and "rotated"; only "active" is looked for by
    /// TryFindActive.
    /// </summary>
    public string Status = "";
}

/// <summary>
/// Challenge issued by the server. CreatedAt and ExpiresAt are plain longs, and nothing here checks
/// their order.
/// </summary>
internal sealed class DeviceChallenge
{
    public string ChallengeId = "";
    public string ChallengeHash = "";
    /// <summary>
    /// Copied into each signed proof as ChallengeToken, while ChallengeId and ChallengeHash also go
    /// into the canonical bytes.
    /// </summary>
    public string Token = "";
    public long UserId;
    public string Purpose = "";
    public string KeyId = "";
    public string Audience = "";
    public string MachineKey = "";
    public string ToolSlug = "";
    public string SessionId = "";
    public long CreatedAt;
    public long ExpiresAt;
}

/// <summary>
/// The server's view of a registered key. LastCounter sits beside the local Counter in
/// DeviceKeyIdentity, and no code here compares the two.
/// </summary>
internal sealed class DeviceKeyServerRecord
{
    public string KeyId = "";
    public string Fingerprint = "";
    public string Assurance = "";
    /// <summary>
    /// Read only in ReconcileServerConfirmed, where it sets a floor for the local counter.
    /// </summary>
    public long LastCounter;
    public string Audience = "";
    public string MachineKey = "";
    public string ToolSlug = "";
    public string Status = "";
}

/// <summary>
/// The device's signing keys: persisted, non-exportable ECDSA P-256 keys in CNG, one per identity,
/// and their records in one JSON file under the app-data root. Records are read afresh on every
/// call, because the transport holds a cross-process mutex per binding around its calls.
/// </summary>
internal static class DeviceKeyStore
{
    private const string SoftwareProvider = "Microsoft Software Key Storage Provider";
    private const string PlatformProvider = "Microsoft Platform Crypto Provider";
    /// <summary>
    /// IncludeFields is needed because the record classes use public fields, which System.Text.Json
    /// skips by default, so without it every record would be written and read as empty.
    /// </summary>
    private static readonly JsonSerializerOptions RecordJson = new() { IncludeFields = true };

    /// <summary>
    /// Built on each access, so it follows whatever AppDataPaths.RootDirectory returns at that
    /// moment.
    /// </summary>
    private static string RecordsPath => Path.Combine(AppDataPaths.RootDirectory, "device-keys.json");

    public static bool TryFindActive(string audience, string machineKey, string toolSlug, long userId, [NotNullWhen(true)] out DeviceKeyIdentity? identity)
    {
        // Find returns the first match in file order, so if two active records share a binding,
        // the earlier one wins.
        identity = Load().Find(record => IsBinding(record, audience, machineKey, toolSlug, userId) && record.Status == "active");
        return identity != null;
    }

    public static bool TryFindLocalKey(string audience, string machineKey, string toolSlug, long userId, string keyId, string fingerprint, [NotNullWhen(true)] out DeviceKeyIdentity? identity)
    {
        // The fingerprint is compared with FixedTimeEquals, while the key id uses ordinary
        // equality.
        identity = Load().Find(record => IsBinding(record, audience, machineKey, toolSlug, userId)
            && record.KeyId == keyId && DeviceProofProtocol.FixedTimeEquals(record.Fingerprint, fingerprint));
        return identity != null;
    }

    /// <summary>
    /// Creates a new pending identity with a fresh key: in the platform (TPM) provider where the
    /// machine has one and it is preferred, else in the software provider.
    /// </summary>
    public static DeviceKeyIdentity CreatePending(string audience, string machineKey, string toolSlug, long userId, bool preferPlatformProvider)
    {
        var identity = new DeviceKeyIdentity
        {
            LocalId = Guid.NewGuid().ToString("N"),
            UserId = userId,
            Audience = DeviceProofProtocol.NormalizeAudience(audience),
            MachineKey = DeviceProofProtocol.NormalizeMachineKey(machineKey),
            ToolSlug = DeviceProofProtocol.NormalizeToolSlug(toolSlug),
            Status = "pending"
        };
        // Declared outside the try so the finally block can reach it whether or not Export ran.
        byte[]? publicBlob = null;
        try
        {
            CngKey? key = null;
            if (preferPlatformProvider)
            {
                // Assurance is set before CreateKey because ProviderName reads it to pick the
                // provider; a CryptographicException from the platform provider leaves key null
                // and falls through to software.
                identity.Assurance = "tpm-attested";
                try { key = CreateKey(identity); }
                catch (CryptographicException) { }
            }
            if (key == null)
            {
                // Overwrites "tpm-attested" so the saved record names the provider that actually
                // holds the key.
                identity.Assurance = "cng-nonexportable";
                key = CreateKey(identity);
            }
            // Only the handle is disposed; the persisted key stays in the provider under KeyName.
            using (key)
                publicBlob = key.Export(CngKeyBlobFormat.EccPublicBlob);
            identity.PublicKeySpki = DeviceProofProtocol.PublicBlobToSpki(publicBlob);
            identity.Fingerprint = DeviceProofProtocol.Fingerprint(identity.PublicKeySpki);
        }
        catch (DeviceProofException) { throw; }
        catch (Exception ex) { throw new DeviceProofException("device-proof-key-create-failed", ex); }
        finally { DeviceProofProtocol.Clear(publicBlob); }

        // The key already exists at this point, so if saving fails it is deleted again; errors
        // from that delete are swallowed so the save error is the one rethrown.
        var records = Load();
        records.Add(identity);
        try { Save(records); }
        catch
        {
            try { DeleteKey(identity); } catch { }
            throw;
        }
        return identity;
    }

    public static DeviceKeyIdentity BindPendingKey(string localId, string serverKeyId, long pendingExpiresAt)
    {
        var records = Load();
        var identity = Require(records, localId);
        // Only a pending record may be bound; binding it again before activation overwrites KeyId
        // and PendingExpiresAt.
        if (identity.Status != "pending")
            throw new DeviceProofException("device-proof-local-key-invalid");
        identity.KeyId = DeviceProofProtocol.NormalizeKeyId(serverKeyId);
        identity.PendingExpiresAt = pendingExpiresAt;
        Save(records);
        return identity;
    }

    /// <summary>
    /// The server's one active key of the binding becomes the local active key, its counter raised
    /// to at least the server's; local keys the server lists as revoked or rotated take that status.
    /// </summary>
    public static DeviceKeyIdentity ReconcileServerConfirmed(string audience, string machineKey, string toolSlug, long userId, List<DeviceKeyServerRecord> serverKeys)
    {
        // Server records are filtered by audience, machine key and tool slug only; user ids are
        // matched only on the local side through IsBinding.
        var binding = serverKeys.FindAll(server => server.Audience == audience && server.MachineKey == machineKey && server.ToolSlug == toolSlug);
        var serverActive = binding.FindAll(server => server.Status == "active");
        // Zero or two or more active server keys throw before anything local is loaded or changed.
        if (serverActive.Count != 1)
            throw new DeviceProofException("device-proof-server-state-invalid");

        var records = Load();
        // Matches needs a non-empty KeyId and an equal fingerprint, so a record not yet bound
        // through BindPendingKey can never be chosen here.
        var active = records.Find(record => IsBinding(record, audience, machineKey, toolSlug, userId) && Matches(record, serverActive[0]))
            ?? throw new DeviceProofException("device-proof-local-key-missing");
        active.Status = "active";
        // For example, local 7 with server 12 becomes 12, while local 15 with server 12 stays 15.
        active.Counter = Math.Max(active.Counter, serverActive[0].LastCounter);
        foreach (var record in records)
        {
            // Other records of the binding change only when the server lists them as revoked or
            // rotated; any without such an entry keep their status.
            if (record == active || !IsBinding(record, audience, machineKey, toolSlug, userId))
                continue;
            var retired = binding.Find(server => (server.Status == "revoked" || server.Status == "rotated") && Matches(record, server));
            if (retired != null)
                record.Status = retired.Status;
        }
        Save(records);
        return active;
    }

    public static void RevokeAndDelete(string localId)
    {
        var records = Load();
        var identity = records.Find(record => record.LocalId == localId);
        // An unknown localId is a no-op.
        if (identity == null)
            return;
        // The key is deleted before the record is removed, so if deletion throws, the record is
        // kept and the call can be repeated.
        DeleteKey(identity);
        records.Remove(identity);
        Save(records);
    }

    public static SignedDeviceProof CreateRequestProof(string localId, DeviceChallenge challenge, long userId, string sessionId,
        string method, string requestTarget, string contentType, byte[] rawBody)
    {
        // The counter is taken and saved first; if signing later fails, that number is never used.
        var key = TakeNextCounter(localId, out var counter);
        var timestamp = DeviceProofProtocol.ChallengeProofTimestamp(challenge);
        var nonce = DeviceProofProtocol.GenerateNonce();
        // The request line, content type and raw body go into the signed bytes, and CanonicalBytes
        // returns exactly what was signed.
        var canonical = DeviceProofProtocol.CanonicalRequest(key.Audience, key.KeyId, challenge.ChallengeId, challenge.ChallengeHash, userId,
            key.MachineKey, key.ToolSlug, sessionId, method, requestTarget, contentType, rawBody, timestamp, counter, nonce);
        return new SignedDeviceProof
        {
            ProtocolVersion = DeviceProofProtocol.RequestProtocolVersion,
            KeyId = key.KeyId,
            ChallengeId = challenge.ChallengeId,
            ChallengeToken = challenge.Token,
            ChallengeHash = challenge.ChallengeHash,
            Timestamp = timestamp,
            Counter = counter,
            Nonce = nonce,
            Signature = Sign(key, canonical),
            CanonicalBytes = canonical
        };
    }

    public static SignedDeviceEnrollment CreateEnrollmentProof(string localId, DeviceChallenge challenge, long userId, string sessionId)
    {
        var key = TakeNextCounter(localId, out var counter);
        var timestamp = DeviceProofProtocol.ChallengeProofTimestamp(challenge);
        var nonce = DeviceProofProtocol.GenerateNonce();
        // Unlike a request proof, the canonical bytes include the key's fingerprint, and the SPKI
        // travels beside them, signed by that same key.
        var canonical = DeviceProofProtocol.CanonicalEnrollment(key.Audience, key.KeyId, key.Fingerprint, challenge.ChallengeId, challenge.ChallengeHash,
            userId, key.MachineKey, key.ToolSlug, sessionId, timestamp, counter, nonce);
        return new SignedDeviceEnrollment
        {
            ProtocolVersion = DeviceProofProtocol.EnrollmentProtocolVersion,
            LocalId = key.LocalId,
            KeyId = key.KeyId,
            PublicKeySpki = key.PublicKeySpki,
            Fingerprint = key.Fingerprint,
            Assurance = key.Assurance,
            ChallengeId = challenge.ChallengeId,
            ChallengeToken = challenge.Token,
            ChallengeHash = challenge.ChallengeHash,
            Timestamp = timestamp,
            Counter = counter,
            Nonce = nonce,
            Signature = Sign(key, canonical),
            CanonicalBytes = canonical
        };
    }

    /// <summary>
    /// The old key takes its next counter; both keys sign the same canonical bytes.
    /// </summary>
    public static SignedDeviceRotation CreateRotationProof(string oldLocalId, string newLocalId, DeviceChallenge challenge, long userId, string sessionId)
    {
        // The new key is looked up before the old key's counter is taken, so a missing new key
        // throws without using a counter; the new key's own counter is left unchanged.
        var newKey = Require(Load(), newLocalId);
        var oldKey = TakeNextCounter(oldLocalId, out var counter);
        var timestamp = DeviceProofProtocol.ChallengeProofTimestamp(challenge);
        var nonce = DeviceProofProtocol.GenerateNonce();
        var canonical = DeviceProofProtocol.CanonicalRotation(oldKey.Audience, oldKey.KeyId, newKey.KeyId, newKey.Fingerprint, challenge.ChallengeId,
            challenge.ChallengeHash, userId, oldKey.MachineKey, oldKey.ToolSlug, sessionId, timestamp, counter, nonce);
        return new SignedDeviceRotation
        {
            ProtocolVersion = DeviceProofProtocol.RotationProtocolVersion,
            OldKeyId = oldKey.KeyId,
            NewKeyId = newKey.KeyId,
            NewPublicKeySpki = newKey.PublicKeySpki,
            NewFingerprint = newKey.Fingerprint,
            ChallengeId = challenge.ChallengeId,
            ChallengeToken = challenge.Token,
            ChallengeHash = challenge.ChallengeHash,
            Timestamp = timestamp,
            Counter = counter,
            Nonce = nonce,
            OldKeySignature = Sign(oldKey, canonical),
            NewKeySignature = Sign(newKey, canonical),
            CanonicalBytes = canonical
        };
    }

    /// <summary>
    /// The counter is saved before any proof is signed with it, so no counter is used twice.
    /// </summary>
    private static DeviceKeyIdentity TakeNextCounter(string localId, out long counter)
    {
        var records = Load();
        var key = Require(records, localId);
        // With MaxCounter at 100, for example, a stored 99 yields 100, and the next call throws.
        if (key.Counter >= DeviceProofProtocol.MaxCounter)
            throw new DeviceProofException("device-proof-counter-exhausted");
        counter = key.Counter + 1;
        key.Counter = counter;
        Save(records);
        return key;
    }

    private static string Sign(DeviceKeyIdentity key, byte[] canonical)
        => DeviceProofProtocol.SignWithPersistedKey(KeyName(key), ProviderName(key), key.PublicKeySpki, canonical);

    private static CngKey CreateKey(DeviceKeyIdentity identity)
    {
        // ExportPolicy None keeps the private key from being exported, and KeyUsage limits it to
        // signing.
        return CngKey.Create(CngAlgorithm.ECDsaP256, KeyName(identity), new CngKeyCreationParameters
        {
            Provider = new CngProvider(ProviderName(identity)),
            ExportPolicy = CngExportPolicies.None,
            KeyUsage = CngKeyUsages.Signing
        });
    }

    private static void DeleteKey(DeviceKeyIdentity identity)
    {
        try
        {
            // ProviderName throws a DeviceProofException for an unknown assurance, and the first
            // catch rethrows it unwrapped.
            var provider = new CngProvider(ProviderName(identity));
            // A key that is already gone counts as deleted.
            if (!CngKey.Exists(KeyName(identity), provider))
                return;
            using var key = CngKey.Open(KeyName(identity), provider);
            key.Delete();
        }
        catch (DeviceProofException) { throw; }
        catch (Exception ex) { throw new DeviceProofException("device-proof-key-delete-failed", ex); }
    }

    private static string KeyName(DeviceKeyIdentity identity) => "JalnoRio.DeviceKey." + identity.LocalId;

    private static string ProviderName(DeviceKeyIdentity identity) => identity.Assurance switch
    {
        "tpm-attested" => PlatformProvider,
        "cng-nonexportable" => SoftwareProvider,
        _ => throw new DeviceProofException("device-proof-local-key-invalid")
    };

    /// <summary>
    /// All four parts must match with ordinal string equality, so the same key id under another
    /// tool slug or user is a different binding.
    /// </summary>
    private static bool IsBinding(DeviceKeyIdentity record, string audience, string machineKey, string toolSlug, long userId)
        => record.Audience == audience && record.MachineKey == machineKey && record.ToolSlug == toolSlug && record.UserId == userId;

    private static bool Matches(DeviceKeyIdentity record, DeviceKeyServerRecord server)
        => record.KeyId.Length > 0 && record.KeyId == server.KeyId && DeviceProofProtocol.FixedTimeEquals(record.Fingerprint, server.Fingerprint);

    private static DeviceKeyIdentity Require(List<DeviceKeyIdentity> records, string localId)
        => records.Find(record => record.LocalId == localId) ?? throw new DeviceProofException("device-proof-local-key-missing");

    private static List<DeviceKeyIdentity> Load()
    {
        try
        {
            // A missing file means no keys, and a file holding JSON null also gives an empty list;
            // unreadable or malformed content is wrapped as key-store-invalid.
            if (!File.Exists(RecordsPath))
                return new List<DeviceKeyIdentity>();
            return JsonSerializer.Deserialize<List<DeviceKeyIdentity>>(File.ReadAllBytes(RecordsPath), RecordJson) ?? new List<DeviceKeyIdentity>();
        }
        catch (Exception ex) { throw new DeviceProofException("device-proof-key-store-invalid", ex); }
    }

    /// <summary>
    /// Written to a temp file and moved over the records, so a reader sees the old or the new file.
    /// </summary>
    private static void Save(List<DeviceKeyIdentity> records)
    {
        try
        {
            Directory.CreateDirectory(AppDataPaths.RootDirectory);
            // The temp name is fixed, so each save reuses and replaces the same temp file.
            var tempPath = RecordsPath + ".tmp";
            File.WriteAllBytes(tempPath, JsonSerializer.SerializeToUtf8Bytes(records, RecordJson));
            // Moving with overwrite replaces the records file in one step.
            File.Move(tempPath, RecordsPath, overwrite: true);
        }
        catch (Exception ex) { throw new DeviceProofException("device-proof-key-store-write-failed", ex); }
    }
}
