/*
 * Saves, clears and loads the signed-in session across three stores: the user.dat snapshot, the
 * verified feature manifest and the secure token store.
 */
using JalnoDor.Core.Logging;
using JalnoDor.Core.Storage;
using GSPNToolV2.Launcher.Services;

namespace GSPNToolV2.Launcher;

internal static class LauncherSessionPersistence
{
    private static readonly SessionLogWriter Log = new();

    /// <summary>
    /// Writes in a fixed order: snapshot, manifest (only when present), then token; an exception
    /// from an earlier store leaves the later ones unwritten.
    /// </summary>
    internal static void SaveSuccessfulLogin(LauncherLoginResult login)
    {
        ArgumentNullException.ThrowIfNull(login);
        new UserDatStore().Save(new UserSessionSnapshot
        {
            Token = login.Token,
            Email = login.Email,
            DisplayName = login.DisplayName,
            CreditBalance = login.CreditBalance,
            FeatureManifest = login.FeatureManifest
        });

        if (login.FeatureManifest is not null)
        {
            ManifestFloorStore.WriteVerified(login.FeatureManifest);
        }

        new SecureSessionStore().Save(login.Token);

        Log.Info("Đăng nhập thành công — user.dat đã lưu.");
    }

    /// <summary>
    /// Removes all three stores.
    /// </summary>
    internal static void Clear()
    {
        new UserDatStore().Delete();
        ManifestFloorStore.Delete();
        new SecureSessionStore().Delete();
        Log.Warn("Phiên đã xóa.");
    }

    /// <summary>
    /// Reads only the user.dat snapshot; the other two stores are not consulted here.
    /// </summary>
    internal static UserSessionSnapshot LoadSavedSession()
    {
        return new UserDatStore().Load();
    }
}
