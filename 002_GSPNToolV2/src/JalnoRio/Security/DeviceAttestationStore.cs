namespace JalnoRio.Security;

/// <summary>
/// Local key identity. String fields start empty rather than null, so readers need no null checks
/// unless a caller assigns null.
/// </summary>
internal sealed class DeviceKeyIdentity
{
    public string LocalId = "";
    public string KeyId = "";
    public string PublicKeySpki = "";
    public string Fingerprint = "";
    public long UserId;
    public string Assurance = "";
    public long Counter;
    public long PendingExpiresAt;
    public string Audience = "";
    public string MachineKey = "";
    public string ToolSlug = "";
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
    public long LastCounter;
    public string Audience = "";
    public string MachineKey = "";
    public string ToolSlug = "";
    public string Status = "";
}
