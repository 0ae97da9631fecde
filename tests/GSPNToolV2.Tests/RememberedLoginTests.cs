/*
 * Tests the stores behind remembered login: the auto-login flag file, corrupt credential and
 * session files, and silent login with no saved session. The preference and session files live
 * under AppDataPaths.RootDirectory, so the tests create that folder before writing to them
 * directly.
 */
using GSPNToolV2.Launcher;
using GSPNToolV2.Launcher.Services;
using JalnoDor.Core;
using JalnoDor.Core.Storage;
using Xunit;

namespace GSPNToolV2.Tests;

public class RememberedLoginTests
{
    private static string PreferencesPath => Path.Combine(AppDataPaths.RootDirectory, "launcher-preferences.txt");

    [Fact]
    public void Auto_login_choice_survives_a_restart()
    {
        // A new store instance is used for every call, so the value must come from the file rather
        // than from memory.
        new LauncherPreferencesStore().SaveAutoLogin(true);
        Assert.True(new LauncherPreferencesStore().LoadAutoLogin());

        new LauncherPreferencesStore().SaveAutoLogin(false);
        Assert.False(new LauncherPreferencesStore().LoadAutoLogin());
    }

    /// <summary>
    /// Surrounding whitespace is ignored, but only the exact lowercase words "yes" and "true"
    /// count. "True" and "YES" read as false.
    /// </summary>
    [Theory]
    [InlineData(" yes \n", true)]
    [InlineData("true", true)]
    [InlineData("True", false)]
    [InlineData("YES", false)]
    public void Auto_login_file_is_read_case_sensitively(string content, bool expected)
    {
        Directory.CreateDirectory(AppDataPaths.RootDirectory);
        File.WriteAllText(PreferencesPath, content);

        Assert.Equal(expected, new LauncherPreferencesStore().LoadAutoLogin());
    }

    [Fact]
    public void Corrupt_credential_and_session_files_are_deleted_and_read_as_nothing()
    {
        var credentials = Path.Combine(TestAppData.NewFolder(), "credentials.bin");
        File.WriteAllBytes(credentials, new byte[] { 1, 2, 3, 4 });
        var session = Path.Combine(AppDataPaths.RootDirectory, "session.bin");
        Directory.CreateDirectory(AppDataPaths.RootDirectory);
        File.WriteAllBytes(session, new byte[] { 1, 2, 3, 4 });

        // Unreadable bytes make Load delete the file and return nothing: null for credentials and
        // an empty string for the session.
        Assert.Null(new SecureLoginCredentialStore(credentials).Load());
        Assert.False(File.Exists(credentials));
        Assert.Equal(string.Empty, new SecureSessionStore().Load());
        Assert.False(File.Exists(session));
    }

    [Fact]
    public async Task Silent_login_without_a_saved_session_says_so()
    {
        // Deleting the user data first ensures no saved session exists, so silent login fails with
        // the no-saved-session message.
        new UserDatStore().Delete();
        var client = new LauncherApiClient(new MachineIdentityProvider());

        var result = await client.TrySilentLoginFromUserDatAsync(CancellationToken.None);

        Assert.False(result.Success);
        Assert.Equal("Không có phiên lưu.", result.Message);
    }
}
