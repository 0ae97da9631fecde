/*
 * Builds each per-user data path under one folder in local application data; EnsureRoot creates
 * the folders these files live in.
 */
namespace JalnoDor.Core;

public static class AppDataPaths
{
    public const string AppFolderName = "JalnoDor";

    /// <summary>
    /// Recomputed on each access, and every path below is derived from it.
    /// </summary>
    public static string RootDirectory =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), AppFolderName);

    public static string UserDatPath => Path.Combine(RootDirectory, "user.dat");
    public static string UiPrefsPath => Path.Combine(RootDirectory, "ui_prefs.json");
    public static string ManifestFloorPath => Path.Combine(RootDirectory, "manifest.floor");
    public static string SessionLogPath => Path.Combine(RootDirectory, "logs", "session.log");
    public static string ErrorLogPath => Path.Combine(RootDirectory, "logs", "error.log");
    public static string ModulesDirectory => Path.Combine(RootDirectory, "modules");

    /// <summary>
    /// Creating an existing directory does nothing, so this can run before every write; logs and
    /// modules are the only subfolders it makes.
    /// </summary>
    public static void EnsureRoot()
    {
        Directory.CreateDirectory(RootDirectory);
        Directory.CreateDirectory(Path.Combine(RootDirectory, "logs"));
        Directory.CreateDirectory(ModulesDirectory);
    }
}
