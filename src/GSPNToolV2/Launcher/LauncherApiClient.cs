/*
 * Talks to one fixed HTTPS server to sign a user in, confirm this machine's license and fetch an
 * encrypted module. Login posts the credentials and checks the returned session token locally
 * against the machine id and tool slug. It then activates and checks the license, verifying both
 * the license assertion and a signed feature manifest; silent login reuses a saved token and runs
 * only the check step. A download verifies the token again and creates a fresh RSA 3072 key whose
 * public half travels with the manifest request. The payload is then validated, streamed within
 * size bounds, hash-compared in fixed time and decrypted. Every request is resolved against the
 * server's origin with redirects and caching off, JSON replies are capped at 256 KiB, and failures
 * become InvalidOperationException carrying at most 240 characters of server text.
 */
using System.Buffers;
using System.Net;
using System.Net.Cache;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using GSPNToolV2.Launcher.Services;
using JalnoRio.Security;
using JalnoDor.Core.Auth;
using JalnoDor.Core.Storage;

namespace GSPNToolV2.Launcher;

/// <summary>
/// Handles launcher authentication and verified encrypted payload delivery.
/// </summary>
internal sealed class LauncherApiClient
{
    /// <summary>
    /// Base for every relative path; ServerOrigin, built from it, is the origin that every resolved
    /// request URL must match in scheme, host and port.
    /// </summary>
    internal const string ServerUrl = "https://tool-server.example";
    /// <summary>
    /// Sent as tool_slug at login, while the session claim is checked against ModuleToolSlug
    /// through IsExpectedToolClaim, so both constants must stay equal for a login to verify.
    /// </summary>
    internal const string AuthenticationToolSlug = "telnevan";
    internal const string ModuleToolSlug = "telnevan";
    internal const string LoginPath = "/api/gspn/login";
    /// <summary>
    /// Sent as client and app version at login and as both version headers, and a manifest is
    /// accepted only when its module and launcher versions equal this string exactly.
    /// </summary>
    internal const string LauncherVersion = "2026.09.08-420";
    internal const string ClientUserAgent = "JalnoDor.Launcher/3.2.2";
    internal const string DisplayVersion = "3.2.2";

    private static readonly Uri ServerOrigin = new(ServerUrl, UriKind.Absolute);

    /// <summary>
    /// Applies to JSON requests as both the connect timeout and the read/write timeout; payload
    /// downloads use the longer limit below.
    /// </summary>
    private const int RequestTimeoutMilliseconds = 30_000;
    private const int PayloadTimeoutMilliseconds = 120_000;
    /// <summary>
    /// Upper bound for any JSON reply body, checked against the declared length and again while
    /// copying: 256 * 1024 = 262,144 bytes.
    /// </summary>
    private const int MaximumJsonBytes = 256 * 1024;
    /// <summary>
    /// Hard cap on the encrypted payload (536,870,912 bytes), enforced both in ValidateManifest and
    /// while streaming the download.
    /// </summary>
    private const long MaximumPayloadBytes = 512L * 1024L * 1024L;
    private readonly MachineIdentityProvider identity;
    internal string MachineId => identity.MachineId;

    /// <summary>Creates a client bound to the current machine.</summary>
    internal LauncherApiClient(MachineIdentityProvider identity)
    {
        // A null provider fails here, so MachineId can be read later without checks.
        this.identity = identity ?? throw new ArgumentNullException(nameof(identity));
    }

    /// <summary>Loads the public launcher update contract without requiring a machine/session.</summary>
    internal static async Task<LauncherPublicConfig> FetchPublicConfigAsync(CancellationToken cancellationToken)
    {
        using JsonDocument document = await GetPublicJsonAsync("/api/site/public-config", cancellationToken);
        // GetProperty throws KeyNotFoundException when "launcher" is absent, and this method does
        // not catch it, so the caller sees that exception.
        JsonElement root = document.RootElement;
        JsonElement launcher = root.GetProperty("launcher");
        // Missing string fields become empty and a missing or non-integer size becomes 0; the hash
        // is upper-cased so it compares directly with the upper-case output of
        // Convert.ToHexString.
        return new LauncherPublicConfig(
            ReadString(launcher, "version"),
            ReadString(launcher, "download_url"),
            ReadString(launcher, "filename"),
            launcher.TryGetProperty("size_bytes", out JsonElement size) && size.TryGetInt64(out long sizeBytes) ? sizeBytes : 0,
            ReadString(launcher, "sha256").ToUpperInvariant());
    }


    /// <summary>
    /// Resolves the launcher download URL only after proving it belongs to the pinned server.
    /// </summary>
    internal static Uri ResolvePublicUrl(string path)
    {
        // Null or blank input is refused before any Uri is built.
        if (string.IsNullOrWhiteSpace(path))
        {
            throw new InvalidOperationException("Đường dẫn tải không hợp lệ.");
        }

        // An absolute string is used as given; anything else is resolved against ServerOrigin, so
        // "/files/a.exe" becomes that path on the server. An absolute URL to another host is
        // accepted here but fails the check below.
        Uri resolved = Uri.TryCreate(path, UriKind.Absolute, out Uri? absolute)
            ? absolute
            : new Uri(ServerOrigin, path);
        if (!string.Equals(resolved.Scheme, Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase)
            || !string.Equals(resolved.Host, ServerOrigin.Host, StringComparison.OrdinalIgnoreCase)
            || resolved.Port != ServerOrigin.Port
            || resolved.UserInfo.Length != 0)
        {
            throw new InvalidOperationException("Đường dẫn tải không hợp lệ.");
        }

        return resolved;
    }

    /// <summary>
    /// Unauthenticated GET, used only for the public config, so it sends no token or device proof.
    /// </summary>
    private static async Task<JsonDocument> GetPublicJsonAsync(string path, CancellationToken cancellationToken)
    {
        HttpWebRequest request = CreatePublicRequest(path, "GET");
        try
        {
            using HttpWebResponse response = (HttpWebResponse)await request.GetResponseAsync().WaitAsync(cancellationToken);
            // A response that arrives without a WebException but is not exactly 200, such as a 3xx
            // left unfollowed, is still refused.
            if (response.StatusCode != HttpStatusCode.OK)
            {
                throw new InvalidOperationException("Không đọc được cấu hình máy chủ.");
            }

            return ReadJsonResponse(response);
        }
        catch (WebException exception) when (exception.Status == WebExceptionStatus.RequestCanceled && cancellationToken.IsCancellationRequested)
        {
            throw new OperationCanceledException(cancellationToken);
        }
        catch (WebException exception)
        {
            throw BuildServerException(exception);
        }
    }

    /// <summary>
    /// Same transport settings as CreateRequest, but without the machine-id and version headers, so
    /// public calls carry no device data.
    /// </summary>
    private static HttpWebRequest CreatePublicRequest(string path, string method)
    {
        HttpWebRequest request = WebRequest.CreateHttp(ResolvePublicUrl(path));
        request.Method = method;
        request.Timeout = RequestTimeoutMilliseconds;
        request.ReadWriteTimeout = RequestTimeoutMilliseconds;
        // With redirects off, a reply cannot move the client to a location that ResolvePublicUrl
        // never checked.
        request.AllowAutoRedirect = false;
        request.CachePolicy = new RequestCachePolicy(RequestCacheLevel.NoCacheNoStore);
        request.UserAgent = ClientUserAgent;
        request.Headers["X-AlbeRel-Client"] = ClientUserAgent;
        // Certificate acceptance is decided by TlsPinning instead of the default validation alone.
        request.ServerCertificateValidationCallback = TlsPinning.ValidateServerCertificate;
        return request;
    }

    /// <summary>Authenticates and obtains a launcher/module machine-bound session.</summary>
    internal async Task<LauncherLoginResult> LoginAndAuthorizeAsync(
        string email,
        string password,
        CancellationToken cancellationToken)
    {
        // A null email is treated as empty and surrounding spaces are removed; the password is
        // sent exactly as given.
        string cleanEmail = (email ?? string.Empty).Trim();
        // Blank input returns a failure without any network call. Every failure result in this
        // class uses an empty token, -1 credits, a null manifest and an empty secret.
        if (cleanEmail.Length == 0 || string.IsNullOrEmpty(password))
        {
            return new LauncherLoginResult(false, "Nhập email và mật khẩu để đăng nhập.", string.Empty, "", "", -1, null, "");
        }

        try
        {
            // The anonymous object is serialized with these property names as written, so the
            // server receives hw_id from MachineId and the same LauncherVersion value twice.
            var credentials = new
            {
                email = cleanEmail,
                password,
                hw_id = MachineId,
                tool_slug = AuthenticationToolSlug,
                client_version = LauncherVersion,
                app_version = LauncherVersion,
                platform = "desktop",
            };
            using JsonDocument login = await PostJsonAsync(LoginPath, credentials, string.Empty, cancellationToken);
            // ReadBool is true only for a JSON true, so an account needing MFA stops here before
            // any token is read.
            if (ReadBool(login.RootElement, "mfa_required"))
            {
                return new LauncherLoginResult(false, "Tài khoản đang bật MFA. Hãy xác minh MFA trên trang quản trị trước khi dùng launcher.", string.Empty, "", "", -1, null, "");
            }

            // The token is trimmed, and a missing one throws; the catch below turns that into a
            // user message.
            string token = ReadRequiredString(login.RootElement, "token", "Máy chủ không trả phiên đăng nhập.");
            // The token is checked locally: its signature must verify for this MachineId, claims
            // must be present, and the tool claim must equal ModuleToolSlug exactly.
            if (!SessionTokenVerifier.VerifySession(token, MachineId, out SessionTokenClaims? claims)
                || claims is null || !IsExpectedToolClaim(claims.Tool))
            {
                return new LauncherLoginResult(false, "Không xác minh được chữ ký phiên đăng nhập.", string.Empty, "", "", -1, null, "");
            }

            // Activation must come before the check. Its reply is parsed and discarded, so only
            // success matters, and an error status or non-JSON reply still throws.
            var activation = new { tool_slug = ModuleToolSlug, machine_id = MachineId };
            using (await PostJsonAsync("/api/licenses/activate", activation, token, cancellationToken)) { }
            var check = new { tool_slug = ModuleToolSlug, machine_id = MachineId };
            using JsonDocument licenseDocument = await PostJsonAsync("/api/licenses/check", check, token, cancellationToken);
            // Throws on any missing permission or failed assertion; the general catch below
            // reports it.
            VerifyLicense(licenseDocument.RootElement);
            // The manifest from the login reply is preferred, and the license-check reply is used
            // only when the login reply lacks one.
            FeatureLicenseManifest featureManifest = RequireVerifiedFeatureManifest(login.RootElement, licenseDocument.RootElement);
            // Optional: absent or non-string values give an empty secret rather than a failure.
            string commandSecret = ReadString(licenseDocument.RootElement, "command_secret");

            // Fallbacks used when the login reply has no user object: the typed email, an empty
            // display name and -1 credits.
            string resolvedEmail = cleanEmail;
            string displayName = string.Empty;
            int credits = -1;
            if (login.RootElement.TryGetProperty("user", out JsonElement user) && user.ValueKind == JsonValueKind.Object)
            {
                string value = ReadString(user, "email");
                if (value.Length > 0)
                {
                    resolvedEmail = value;
                }
                displayName = ReadString(user, "display_name");
                // Credits stay -1 when the balance is missing or does not fit an Int32.
                if (user.TryGetProperty("credit_balance", out JsonElement creditsElement) && creditsElement.TryGetInt32(out int parsedCredits))
                {
                    credits = parsedCredits;
                }
            }

            return new LauncherLoginResult(true, "Đăng nhập thành công.", token, resolvedEmail, displayName, credits, featureManifest, commandSecret);
        }
        catch (OperationCanceledException)
        {
            // Cancellation gets its own message so it is not reported as a server error.
            return new LauncherLoginResult(false, "Đã hủy thao tác.", string.Empty, "", "", -1, null, "");
        }
        catch (Exception exception)
        {
            // PublicError trims the message, replaces device-proof failures with a generic text
            // and limits length to 240 characters.
            return new LauncherLoginResult(false, PublicError(exception), string.Empty, "", "", -1, null, "");
        }
    }

    /// <summary>
    /// Silent auto-login from the saved session token.
    /// Verifies the token is bound to this machine, then
    /// re-checks the license on the server.
    /// </summary>
    internal async Task<LauncherLoginResult> TrySilentLoginFromUserDatAsync(CancellationToken cancellationToken)
    {
        UserSessionSnapshot? saved = LauncherSessionPersistence.LoadSavedSession();
        // No saved session, or an empty token, fails without touching the network or the saved
        // file.
        if (saved is null || saved.Token.Length == 0)
        {
            return new LauncherLoginResult(false, "Không có phiên lưu.", string.Empty, "", "", -1, null, "");
        }

        string token = saved.Token.Trim();
        // The saved token is verified locally before any request, using the same rules as an
        // interactive login.
        if (!SessionTokenVerifier.VerifySession(token, MachineId, out SessionTokenClaims? claims)
            || claims is null || !IsExpectedToolClaim(claims.Tool))
        {
            // Token expired, HW-ID changed, or signature invalid — discard it.
            LauncherSessionPersistence.Clear();
            return new LauncherLoginResult(false, "Phiên lưu không hợp lệ.", string.Empty, "", "", -1, null, "");
        }

        // Only the license check is repeated; no activation call is made on silent login.
        try
        {
            var check = new { tool_slug = ModuleToolSlug, machine_id = MachineId };
            using JsonDocument licenseDocument = await PostJsonAsync("/api/licenses/check", check, token, cancellationToken);
            VerifyLicense(licenseDocument.RootElement);
            // A default JsonElement has ValueKind Undefined, so RequireVerifiedFeatureManifest
            // skips the login side and takes the manifest from the license reply only.
            FeatureLicenseManifest featureManifest = RequireVerifiedFeatureManifest(default, licenseDocument.RootElement);
            string commandSecret = ReadString(licenseDocument.RootElement, "command_secret");
            string resolvedEmail = saved.Email;
            string displayName = saved.DisplayName;
            // Saved values are the fallback; a credit balance or email in the license reply
            // overrides them.
            int credits = saved.CreditBalance;
            if (licenseDocument.RootElement.TryGetProperty("credit_balance", out JsonElement creditsEl)
                && creditsEl.TryGetInt32(out int parsed))
            {
                credits = parsed;
            }

            if (licenseDocument.RootElement.TryGetProperty("email", out JsonElement emailEl)
                && emailEl.ValueKind == JsonValueKind.String)
            {
                string? value = emailEl.GetString();
                // Only a non-empty string email replaces the saved one; null or "" keep
                // saved.Email.
                if (value is { Length: > 0 })
                {
                    resolvedEmail = value;
                }
            }

            return new LauncherLoginResult(true, "Đăng nhập tự động từ user.dat.", token, resolvedEmail, displayName, credits, featureManifest, commandSecret);
        }
        catch (OperationCanceledException)
        {
            return new LauncherLoginResult(false, "Đã hủy thao tác.", string.Empty, "", "", -1, null, "");
        }
        catch (Exception exception)
        {
            // Any non-cancellation failure, including an unreachable server, clears the saved
            // session, so the next start needs an interactive login.
            LauncherSessionPersistence.Clear();
            return new LauncherLoginResult(false, PublicError(exception), string.Empty, "", "", -1, null, "");
        }
    }

    private FeatureLicenseManifest RequireVerifiedFeatureManifest(JsonElement loginRoot, JsonElement licenseRoot)
    {
        FeatureLicenseManifest? manifest = null;
        // The ValueKind test is needed because TryGetProperty throws InvalidOperationException on
        // a default element, which silent login passes.
        if (loginRoot.ValueKind == JsonValueKind.Object && loginRoot.TryGetProperty("feature_manifest", out JsonElement loginManifest))
        {
            manifest = FeatureLicenseManifest.TryParse(loginManifest);
        }
        // The license reply is consulted only when the login reply gave no parsable manifest.
        if (manifest is null && licenseRoot.ValueKind == JsonValueKind.Object && licenseRoot.TryGetProperty("feature_manifest", out JsonElement checkManifest))
        {
            manifest = FeatureLicenseManifest.TryParse(checkManifest);
        }

        if (manifest is null)
        {
            throw new InvalidOperationException("Máy chủ không trả manifest feature đã ký.");
        }
        // The manifest must verify for this tool slug and this machine id; an unsigned or foreign
        // manifest stops the login.
        if (!FeatureLicenseManifestVerifier.Verify(manifest, ModuleToolSlug, MachineId))
        {
            throw new InvalidOperationException("Không xác minh được chữ ký manifest feature.");
        }
        return manifest;
    }

    /// <summary>Downloads, verifies and decrypts the signed module payload.</summary>
    internal async Task<byte[]> DownloadModuleAsync(
        string token,
        IProgress<int>? progress,
        CancellationToken cancellationToken)
    {
        // The token may come from a saved session or another caller, so it is verified again
        // before any download.
        if (!SessionTokenVerifier.VerifySession(token, MachineId, out SessionTokenClaims? claims)
            || claims is null || !IsExpectedToolClaim(claims.Tool))
        {
            throw new InvalidOperationException("Phiên đăng nhập không hợp lệ.");
        }

        using LauncherManifest manifest = await LoadManifestAsync(token, cancellationToken);
        // The encrypted bytes are fetched only after LoadManifestAsync has validated the manifest,
        // so the URL and expected size are trusted values.
        byte[] encrypted = await DownloadPayloadAsync(manifest, token, progress, cancellationToken);
        try
        {
            // The hash is taken over the ciphertext before decrypting, then compared in constant
            // time with the manifest digest, ignoring letter case.
            string actualHash = Convert.ToHexString(SHA256.HashData(encrypted));
            if (!FixedHexEquals(actualHash, manifest.PayloadSha256))
            {
                throw new InvalidOperationException("Hash gói module không khớp manifest đã ký.");
            }

            // Decryption uses the manifest, which now owns the RSA key created in
            // LoadManifestAsync.
            return ModulePayloadCrypto.Decrypt(encrypted, manifest);
        }
        finally
        {
            // The downloaded ciphertext is wiped whether the hash check or the decryption succeeds
            // or throws.
            CryptographicOperations.ZeroMemory(encrypted);
        }
    }

    private async Task<LauncherManifest> LoadManifestAsync(string token, CancellationToken cancellationToken)
    {
        // A new key pair is made for every manifest request, so a wrapped key is usable only with
        // this run's private key.
        RSA? unwrapKey = RSA.Create();
        unwrapKey.KeySize = 3072;
        // Some providers may not honor the size setter, so the size is read back and anything but
        // 3072 bits is refused.
        if (unwrapKey.KeySize != 3072)
        {
            unwrapKey.Dispose();
            throw new InvalidOperationException("Không tạo được khóa phiên RSA 3072-bit.");
        }

        try
        {
            // Passing false exports only the public parameters; base64 of the UTF-8 XML keeps the
            // value header-safe.
            string unwrapPublicKey = unwrapKey.ToXmlString(false);
            string unwrapPublicKeyHeader = Convert.ToBase64String(Encoding.UTF8.GetBytes(unwrapPublicKey));
            using JsonDocument document = await GetJsonAsync(
                "/api/tools/telnevan/update/manifest",
                token,
                unwrapPublicKeyHeader,
                cancellationToken);
            LauncherManifest manifest = ParseManifest(document.RootElement);
            // Ownership moves to the manifest, and clearing the local stops the finally block from
            // disposing a key the manifest still needs.
            manifest.UnwrapKey = unwrapKey;
            unwrapKey = null;
            try
            {
                // If validation fails, the manifest and its key are disposed before rethrowing, so
                // no key leaks on a rejected manifest.
                ValidateManifest(manifest);
                return manifest;
            }
            catch
            {
                manifest.Dispose();
                throw;
            }
        }
        finally
        {
            // Disposes the key only when the request or parsing threw before ownership moved.
            unwrapKey?.Dispose();
        }
    }

    private void VerifyLicense(JsonElement root)
    {
        // Checked in order: allowed must be JSON true, tool_slug must match case-sensitively and
        // machine_id case-insensitively. A missing tool_slug or machine_id throws its own message
        // before the general one.
        if (!ReadBool(root, "allowed")
            || !string.Equals(ReadRequiredString(root, "tool_slug", "Máy chủ trả sai quyền tool."), ModuleToolSlug, StringComparison.Ordinal)
            || !string.Equals(ReadRequiredString(root, "machine_id", "Máy chủ trả sai HW ID."), MachineId, StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidOperationException("Tài khoản hoặc HW ID chưa được cấp quyền.");
        }

        // The signed assertion must verify for this machine and carry the expected tool claim; the
        // plain fields above alone are not enough.
        string assertion = ReadRequiredString(root, "license_assertion", "Máy chủ không trả xác nhận bản quyền.");
        if (!SessionTokenVerifier.VerifyLicenseAssertion(assertion, MachineId, out SessionTokenClaims? claims)
            || claims is null || !IsExpectedToolClaim(claims.Tool))
        {
            throw new InvalidOperationException("Không xác minh được chữ ký bản quyền.");
        }
    }

    /// <summary>
    /// Missing or mistyped fields become empty strings or 0 rather than throwing; ValidateManifest
    /// decides whether they are acceptable.
    /// </summary>
    private static LauncherManifest ParseManifest(JsonElement root)
    {
        return new LauncherManifest
        {
            ToolSlug = ReadString(root, "tool_slug"),
            Version = ReadString(root, "version"),
            PayloadUrl = ReadString(root, "payload_url"),
            PayloadFilename = ReadString(root, "payload_filename"),
            PayloadSize = ReadInt64(root, "payload_size"),
            PayloadSha256 = ReadString(root, "payload_sha256"),
            PayloadCrypto = ReadString(root, "payload_crypto"),
            PayloadKey = ReadString(root, "payload_key"),
            PayloadHmacKey = ReadString(root, "payload_hmac_key"),
            PayloadKeyWrapAlgorithm = ReadString(root, "payload_key_wrap_alg"),
            PayloadKeyWrap = ReadString(root, "payload_key_wrap"),
            PayloadTicket = ReadString(root, "payload_ticket"),
            PayloadExpiresAt = ReadString(root, "payload_expires_at"),
            MachineId = ReadString(root, "machine_id"),
            LauncherVersion = ReadString(root, "launcher_version"),
            LauncherUrl = ReadString(root, "launcher_url"),
            LauncherFilename = ReadString(root, "launcher_filename"),
            LauncherSize = ReadInt64(root, "launcher_size"),
            LauncherSha256 = ReadString(root, "launcher_sha256"),
            SignatureAlgorithm = ReadString(root, "manifest_signature_alg"),
            Signature = ReadString(root, "manifest_signature"),
        };
    }

    private void ValidateManifest(LauncherManifest manifest)
    {
        // The signature is checked first, so every later field test runs only on server-signed
        // data.
        if (!LauncherManifestVerifier.Verify(manifest))
        {
            throw new InvalidOperationException("Không xác thực được chữ ký manifest module.");
        }
        // The manifest must name this tool and this machine, and the payload filename must be 1 to
        // 160 characters with no directory separator.
        if (!string.Equals(manifest.ToolSlug, ModuleToolSlug, StringComparison.Ordinal)
            || !string.Equals(manifest.MachineId, MachineId, StringComparison.OrdinalIgnoreCase)
            || manifest.Version.Length is < 1 or > 80
            || manifest.PayloadFilename.Length is < 1 or > 160
            || manifest.PayloadFilename.IndexOfAny([Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar]) >= 0)
        {
            throw new InvalidOperationException("Manifest module không đúng tài khoản hoặc thiết bị.");
        }

        // Both the module version and the manifest's launcher version must equal LauncherVersion;
        // any difference asks the user to update the launcher.
        if (!IsCompatibleManifestVersion(manifest.Version, manifest.LauncherVersion, LauncherVersion))
        {
            throw new InvalidOperationException(
                "Máy chủ đang trả module cũ hoặc không đồng bộ (yêu cầu "
                + LauncherVersion + "). Hãy tải launcher mới rồi thử lại.");
        }

        // Only the exact session crypto mode and key-wrap algorithm are accepted, and plain
        // payload or HMAC keys must be empty, so keys arrive only in wrapped form.
        if (!string.Equals(manifest.PayloadCrypto, "CLP4-SESSION-AES-CBC-HMACSHA256-RSAOAEP256", StringComparison.Ordinal)
            || !string.Equals(manifest.PayloadKeyWrapAlgorithm, "RSA-OAEP-SHA256-3072", StringComparison.Ordinal)
            || manifest.PayloadKey.Length != 0
            || manifest.PayloadHmacKey.Length != 0)
        {
            throw new InvalidOperationException("Manifest chưa dùng chế độ bảo mật CLP4 bắt buộc.");
        }
        // Bounds: payload 68 bytes to MaximumPayloadBytes, a 64-character hex digest, a ticket of
        // 32 to 160 characters and wrapped-key text of 400 to 1024 characters. A missing
        // payload_size reads as 0 and fails here.
        if (manifest.PayloadSize is < 68 or > MaximumPayloadBytes
            || !IsHexDigest(manifest.PayloadSha256)
            || manifest.PayloadTicket.Length is < 32 or > 160
            || manifest.PayloadKeyWrap.Length is < 400 or > 1024)
        {
            throw new InvalidOperationException("Thông tin gói module trong manifest không hợp lệ.");
        }

        byte[] wrappedKey;
        try { wrappedKey = Convert.FromBase64String(manifest.PayloadKeyWrap); }
        catch (FormatException exception) { throw new InvalidOperationException("Khóa phiên module không hợp lệ.", exception); }
        try
        {
            // An RSA-OAEP ciphertext is as long as the modulus, so a 3072-bit key gives 3072 / 8 =
            // 384 bytes; the decoded copy is used only for this length check and is then wiped.
            if (wrappedKey.Length != 384)
            {
                throw new InvalidOperationException("Khóa phiên module không hợp lệ.");
            }
        }
        finally
        {
            CryptographicOperations.ZeroMemory(wrappedKey);
        }

        // The payload URL must be exactly the ticket path, e.g. ticket T gives
        // "/api/tools/telnevan/update/payload?ticket=T"; an absolute URL or extra parameters fail
        // the ordinal comparison.
        string expectedTicketUrl = "/api/tools/telnevan/update/payload?ticket=" + manifest.PayloadTicket;
        if (!string.Equals(manifest.PayloadUrl, expectedTicketUrl, StringComparison.Ordinal))
        {
            throw new InvalidOperationException("URL tải module không khớp ticket đã ký.");
        }

        // The expiry must parse with the invariant culture, read as UTC when no offset is given;
        // the parsed value itself is not kept.
        if (!DateTimeOffset.TryParse(
            manifest.PayloadExpiresAt,
            System.Globalization.CultureInfo.InvariantCulture,
            System.Globalization.DateTimeStyles.AdjustToUniversal | System.Globalization.DateTimeStyles.AssumeUniversal,
            out _))
        {
            throw new InvalidOperationException("Phiên tải module không hợp lệ.");
        }
    }

    private Task<JsonDocument> PostJsonAsync(
        string path,
        object payload,
        string token,
        CancellationToken cancellationToken)
    {
        // The serialized body can hold the plain password during login, which is why it is passed
        // on to be wiped after sending.
        byte[] body = JsonSerializer.SerializeToUtf8Bytes(payload);
        return SendJsonWithBodyCleanupAsync(path, body, token, cancellationToken);
    }

    private async Task<JsonDocument> SendJsonWithBodyCleanupAsync(
        string path,
        byte[] body,
        string token,
        CancellationToken cancellationToken)
    {
        try
        {
            // HttpWebRequest is used synchronously, so the send runs on the thread pool. A token
            // already cancelled means the lambda never starts.
            return await Task.Run(
                () => SendJson(path, "POST", body, token, string.Empty, cancellationToken),
                cancellationToken);
        }
        finally
        {
            // Runs whether the send succeeds, fails or is cancelled, so the credential bytes do
            // not outlive the request.
            CryptographicOperations.ZeroMemory(body);
        }
    }

    private Task<JsonDocument> GetJsonAsync(
        string path,
        string token,
        string payloadPublicKey,
        CancellationToken cancellationToken)
    {
        // GET sends an empty body; the public key, when given, goes in a request header.
        return Task.Run(
            () => SendJson(path, "GET", Array.Empty<byte>(), token, payloadPublicKey, cancellationToken),
            cancellationToken);
    }

    private JsonDocument SendJson(
        string path,
        string method,
        byte[] body,
        string token,
        string payloadPublicKey,
        CancellationToken cancellationToken)
    {
        HttpWebRequest request = CreateRequest(path, method, RequestTimeoutMilliseconds);
        request.Accept = "application/json";
        // Only the manifest request passes a key, so other calls carry no key header.
        if (payloadPublicKey.Length > 0)
        {
            request.Headers["X-AlbeRel-Payload-Public-Key"] = payloadPublicKey;
        }
        using CancellationTokenRegistration registration = cancellationToken.Register(request.Abort);
        // Cancelling aborts the blocking request, which surfaces as a canceled WebException and is
        // mapped to OperationCanceledException below.
        DeviceProofRequestLease? proofLease = null;
        try
        {
            // Requests without a token, i.e. login, skip device proof. Otherwise the proof is
            // prepared from the exact body and content type about to be sent, and its lease lives
            // until the finally block.
            if (token.Length > 0)
            {
                proofLease = DeviceProofTransport.PrepareAuthenticatedRequest(
                    request,
                    ServerUrl,
                    token,
                    MachineId,
                    ModuleToolSlug,
                    body,
                    method == "POST" ? "application/json" : "application/octet-stream",
                    RequestTimeoutMilliseconds);
            }
            // Only POST writes a body, with its length set before the request stream is opened.
            if (method == "POST")
            {
                request.ContentType = "application/json";
                request.ContentLength = body.Length;
                using Stream stream = request.GetRequestStream();
                stream.Write(body, 0, body.Length);
            }

            using var response = (HttpWebResponse)request.GetResponse();
            return ReadJsonResponse(response);
        }
        catch (WebException exception) when (exception.Status == WebExceptionStatus.RequestCanceled && cancellationToken.IsCancellationRequested)
        {
            throw new OperationCanceledException(cancellationToken);
        }
        catch (WebException exception)
        {
            throw BuildServerException(exception);
        }
        finally
        {
            proofLease?.Dispose();
        }
    }

    private Task<byte[]> DownloadPayloadAsync(
        LauncherManifest manifest,
        string token,
        IProgress<int>? progress,
        CancellationToken cancellationToken)
    {
        // Runs the blocking download on the thread pool; the same token also aborts the request
        // through its registration.
        return Task.Run(
            () => DownloadPayload(manifest, token, progress, cancellationToken),
            cancellationToken);
    }

    private byte[] DownloadPayload(
        LauncherManifest manifest,
        string token,
        IProgress<int>? progress,
        CancellationToken cancellationToken)
    {
        // The URL was validated against the signed ticket, and CreateRequest still checks that it
        // resolves to the server origin.
        HttpWebRequest request = CreateRequest(manifest.PayloadUrl, "GET", PayloadTimeoutMilliseconds);
        using CancellationTokenRegistration registration = cancellationToken.Register(request.Abort);
        DeviceProofRequestLease? proofLease = null;
        try
        {
            proofLease = DeviceProofTransport.PrepareAuthenticatedRequest(
                request,
                ServerUrl,
                token,
                MachineId,
                ModuleToolSlug,
                Array.Empty<byte>(),
                "application/octet-stream",
                PayloadTimeoutMilliseconds);
            using var response = (HttpWebResponse)request.GetResponse();
            // ContentLength is -1 when the server gives none, so only a declared length is checked
            // here; the read loop enforces the real size.
            if (response.ContentLength >= 0 && response.ContentLength != manifest.PayloadSize)
            {
                throw new InvalidOperationException("Dung lượng module không khớp manifest đã ký.");
            }

            using Stream source = response.GetResponseStream()
                ?? throw new InvalidOperationException("Máy chủ không trả dữ liệu module.");
            // Capacity is preset to the expected size; validation already capped that size at 512
            // MiB, so the checked cast cannot overflow.
            using var output = new MemoryStream(checked((int)Math.Min(manifest.PayloadSize, int.MaxValue)));
            byte[] buffer = new byte[64 * 1024];
            long total = 0;
            int lastPercent = -1;
            while (true)
            {
                // Read blocks, so cancellation is checked once per 64 KiB chunk as well as through
                // the abort registration.
                cancellationToken.ThrowIfCancellationRequested();
                int read = source.Read(buffer, 0, buffer.Length);
                if (read == 0)
                {
                    break;
                }

                total = checked(total + read);
                // The download stops as soon as it passes the manifest size or the global cap, so
                // a longer stream cannot grow memory past either limit.
                if (total > manifest.PayloadSize || total > MaximumPayloadBytes)
                {
                    throw new InvalidOperationException("Gói module vượt dung lượng manifest.");
                }

                output.Write(buffer, 0, read);
                // For example, 32 MiB read of a 128 MiB payload gives 3,355,443,200 / 134,217,728
                // = 25; the size is at least 68, so there is no division by zero. Reporting only
                // on change means at most 101 updates.
                int percent = (int)Math.Min(100, (total * 100) / manifest.PayloadSize);
                if (percent != lastPercent)
                {
                    lastPercent = percent;
                    progress?.Report(percent);
                }
            }
            // A stream that ends early is refused even when no length header was sent.
            if (total != manifest.PayloadSize)
            {
                throw new InvalidOperationException("Gói module tải chưa đầy đủ.");
            }
            // A final 100 is always reported, even when the loop already reported it.
            progress?.Report(100);
            return output.ToArray();
        }
        catch (WebException exception) when (exception.Status == WebExceptionStatus.RequestCanceled && cancellationToken.IsCancellationRequested)
        {
            throw new OperationCanceledException(cancellationToken);
        }
        catch (WebException exception)
        {
            throw BuildServerException(exception);
        }
        finally
        {
            proofLease?.Dispose();
        }
    }

    /// <summary>
    /// Used for all session requests and the payload: origin-checked URL, no redirects or cache,
    /// the given timeout, and headers carrying the machine id and version.
    /// </summary>
    private HttpWebRequest CreateRequest(string path, string method, int timeoutMilliseconds)
    {
        Uri uri = ResolveSameOrigin(path);
        HttpWebRequest request = WebRequest.CreateHttp(uri);
        request.Method = method;
        request.Timeout = timeoutMilliseconds;
        request.ReadWriteTimeout = timeoutMilliseconds;
        request.AllowAutoRedirect = false;
        request.CachePolicy = new RequestCachePolicy(RequestCacheLevel.NoCacheNoStore);
        request.UserAgent = ClientUserAgent;
        request.Headers["X-AlbeRel-Machine-Id"] = MachineId;
        request.Headers["X-AlbeRel-Launcher-Version"] = LauncherVersion;
        // The module version header uses the same LauncherVersion value, matching the check in
        // IsCompatibleManifestVersion.
        request.Headers["X-AlbeRel-Module-Version"] = LauncherVersion;
        request.Headers["X-AlbeRel-Client"] = ClientUserAgent;
        request.ServerCertificateValidationCallback = TlsPinning.ValidateServerCertificate;
        return request;
    }

    /// <summary>
    /// Case-sensitive comparison, so a claim differing only in case is rejected.
    /// </summary>
    internal static bool IsExpectedToolClaim(string toolSlug)
    {
        return string.Equals(toolSlug, ModuleToolSlug, StringComparison.Ordinal);
    }

    internal static bool IsCompatibleManifestVersion(
        string moduleVersion,
        string manifestLauncherVersion,
        string expectedVersion)
    {
        // A blank expected version always fails, so two empty manifest fields can never match an
        // empty expectation.
        return !string.IsNullOrWhiteSpace(expectedVersion)
            && string.Equals(moduleVersion, expectedVersion, StringComparison.Ordinal)
            && string.Equals(manifestLauncherVersion, expectedVersion, StringComparison.Ordinal);
    }

    /// <summary>
    /// Same origin rule as ResolvePublicUrl, with its own message, applied to paths and URLs taken
    /// from server data.
    /// </summary>
    private static Uri ResolveSameOrigin(string path)
    {
        if (string.IsNullOrWhiteSpace(path))
        {
            throw new InvalidOperationException("Đường dẫn máy chủ không hợp lệ.");
        }

        Uri resolved = Uri.TryCreate(path, UriKind.Absolute, out Uri? absolute)
            ? absolute
            : new Uri(ServerOrigin, path);
        if (!string.Equals(resolved.Scheme, Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase)
            || !string.Equals(resolved.Host, ServerOrigin.Host, StringComparison.OrdinalIgnoreCase)
            || resolved.Port != ServerOrigin.Port
            || resolved.UserInfo.Length != 0)
        {
            throw new InvalidOperationException("Máy chủ trả đường dẫn khác origin được phép.");
        }
        return resolved;
    }

    private static JsonDocument ReadJsonResponse(HttpWebResponse response)
    {
        // Only the media type before any parameter counts, e.g. "application/json; charset=utf-8"
        // becomes "application/json".
        string contentType = (response.ContentType ?? string.Empty).Split(';')[0].Trim();
        if (!string.Equals(contentType, "application/json", StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidOperationException("Phản hồi máy chủ không phải JSON.");
        }
        // A declared oversize reply is refused before reading; an unknown length (-1) passes here
        // and CopyBounded limits the real bytes.
        if (response.ContentLength > MaximumJsonBytes)
        {
            throw new InvalidOperationException("Phản hồi máy chủ vượt giới hạn.");
        }

        using Stream source = response.GetResponseStream()
            ?? throw new InvalidOperationException("Máy chủ không trả phản hồi.");
        using var buffer = new MemoryStream();
        CopyBounded(source, buffer, MaximumJsonBytes);
        buffer.Position = 0;
        // Depth is capped at 32 levels on top of the byte cap, so deeply nested replies fail to
        // parse.
        return JsonDocument.Parse(buffer, new JsonDocumentOptions { MaxDepth = 32 });
    }

    private static Exception BuildServerException(WebException exception)
    {
        // No HTTP response, for example DNS, TLS or timeout failures, yields a generic connection
        // message.
        if (exception.Response is not HttpWebResponse response)
        {
            return new InvalidOperationException("Không kết nối được máy chủ.", exception);
        }

        using (response)
        {
            try
            {
                using JsonDocument document = ReadJsonResponse(response);
                string error = ReadString(document.RootElement, "error").Trim();
                if (error.Length > 0)
                {
                    // Only a non-empty "error" string is passed on, cut to 240 characters, with
                    // the WebException kept as inner exception.
                    return new InvalidOperationException(error.Length <= 240 ? error : error[..240], exception);
                }
            }
            catch
            {
                // Keep the HTTP stack failure below.
            }
        }
        return new InvalidOperationException("Máy chủ từ chối yêu cầu.", exception);
    }

    private static void CopyBounded(Stream source, Stream destination, int maximumBytes)
    {
        byte[] buffer = new byte[32 * 1024];
        int total = 0;
        while (true)
        {
            int read = source.Read(buffer, 0, buffer.Length);
            if (read == 0)
            {
                break;
            }

            total = checked(total + read);
            // The limit is tested before writing, so the destination never receives more than
            // maximumBytes bytes.
            if (total > maximumBytes)
            {
                throw new InvalidOperationException("Phản hồi máy chủ vượt giới hạn.");
            }
            destination.Write(buffer, 0, read);
        }
    }

    private static bool IsHexDigest(string value)
    {
        // Exactly 64 ASCII hex digits, the hex form of a 32-byte SHA-256 digest, in either case.
        return value.Length == 64 && value.All(char.IsAsciiHexDigit);
    }

    private static bool FixedHexEquals(string left, string right)
    {
        // Both sides are upper-cased so case does not matter; inputs of different lengths compare
        // as unequal.
        byte[] leftBytes = Encoding.ASCII.GetBytes(left.ToUpperInvariant());
        byte[] rightBytes = Encoding.ASCII.GetBytes(right.ToUpperInvariant());
        try
        {
            return CryptographicOperations.FixedTimeEquals(leftBytes, rightBytes);
        }
        finally
        {
            CryptographicOperations.ZeroMemory(leftBytes);
            CryptographicOperations.ZeroMemory(rightBytes);
        }
    }

    private static string ReadRequiredString(JsonElement root, string property, string error)
    {
        string value = ReadString(root, property).Trim();
        // The value is trimmed, and empty or whitespace-only input throws the caller's message.
        return value.Length == 0 ? throw new InvalidOperationException(error) : value;
    }

    private static string ReadString(JsonElement root, string property)
    {
        // A missing property or a non-string value, such as a number, yields an empty string.
        return root.TryGetProperty(property, out JsonElement element) && element.ValueKind == JsonValueKind.String
            ? element.GetString() ?? string.Empty
            : string.Empty;
    }

    private static long ReadInt64(JsonElement root, string property)
    {
        // A missing property, or a value that is not an integer fitting Int64, yields 0.
        return root.TryGetProperty(property, out JsonElement element) && element.TryGetInt64(out long value)
            ? value
            : 0;
    }

    private static bool ReadBool(JsonElement root, string property)
    {
        // Only a JSON true counts; the string "true" or the number 1 read as false.
        return root.TryGetProperty(property, out JsonElement element)
            && element.ValueKind == JsonValueKind.True;
    }

    private static string PublicError(Exception exception)
    {
        string message = exception.Message.Trim();
        // Empty messages and any mention of device-proof are replaced by a generic
        // device-verification message, so proof details never reach the user.
        if (message.Length == 0 || message.Contains("device-proof", StringComparison.OrdinalIgnoreCase))
        {
            return "Không xác thực được thiết bị với máy chủ. Hãy kiểm tra Internet rồi thử lại.";
        }
        return message.Length <= 240 ? message : message[..240];
    }
}
