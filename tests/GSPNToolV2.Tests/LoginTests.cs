/*
 * Tests the launcher client's login input check, its check that download URLs stay on the pinned
 * origin, and its TLS certificate pin check.
 */
using System.Net.Security;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using GSPNToolV2.Launcher;
using GSPNToolV2.Launcher.Services;
using Xunit;

namespace GSPNToolV2.Tests;

public class LoginTests
{
    [Fact]
    public async Task Login_without_password_asks_for_credentials_and_gives_no_token()
    {
        var client = new LauncherApiClient(new MachineIdentityProvider());

        // A blank password gives a failed result with the credentials prompt and an empty token
        // rather than null.
        var result = await client.LoginAndAuthorizeAsync("user@example.com", "", CancellationToken.None);

        Assert.False(result.Success);
        Assert.Equal("Nhập email và mật khẩu để đăng nhập.", result.Message);
        Assert.Equal(string.Empty, result.Token);
    }

    /// <summary>
    /// Each row changes one part of the origin: another host, plain http, a non-default port, user
    /// info in the URL, or a blank string. Every row is refused with the same message.
    /// </summary>
    [Theory]
    [InlineData("https://other.example/launcher.exe")]
    [InlineData("http://tool-server.example/launcher.exe")]
    [InlineData("https://tool-server.example:8443/launcher.exe")]
    [InlineData("https://user:pw@tool-server.example/launcher.exe")]
    [InlineData(" ")]
    public void ResolvePublicUrl_refuses_anything_off_the_pinned_origin(string url)
    {
        var error = Assert.Throws<InvalidOperationException>(() => LauncherApiClient.ResolvePublicUrl(url));
        Assert.Equal("Đường dẫn tải không hợp lệ.", error.Message);
    }

    [Fact]
    public void TlsPinning_refuses_an_unpinned_certificate_and_any_policy_error()
    {
        // A freshly made self-signed certificate cannot match any pin. The callback refuses it
        // even with no policy errors, and also with chain or name errors.
        using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var request = new CertificateRequest("CN=tool-server.example", key, HashAlgorithmName.SHA256);
        using var certificate = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddDays(1));

        Assert.False(TlsPinning.ValidateServerCertificate(null, certificate, null, SslPolicyErrors.None));
        Assert.False(TlsPinning.ValidateServerCertificate(null, certificate, null, SslPolicyErrors.RemoteCertificateChainErrors));
        Assert.False(TlsPinning.ValidateServerCertificate(null, certificate, null, SslPolicyErrors.RemoteCertificateNameMismatch));
    }
}
