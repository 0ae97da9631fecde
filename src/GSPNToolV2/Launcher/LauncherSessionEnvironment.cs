/*
 * Names of the environment variables that carry a session token, machine ID, command secret and
 * login email, plus the launcher-session marker (current and legacy names) and the value that sets
 * it.
 */
using GSPNToolV2.Launcher.Services;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text.Json;
using System.Windows;

namespace GSPNToolV2.Launcher;

internal static class LauncherSessionEnvironment
{
    internal const string SessionTokenEnvironmentVariable = "TELNEVAN_SESSION_TOKEN";
    internal const string MachineIdEnvironmentVariable = "TELNEVAN_MACHINE_ID";
    internal const string CommandSecretEnvironmentVariable = "TELNEVAN_APP_SECRET";
    internal const string LoginEmailEnvironmentVariable = "TELNEVAN_LOGIN_EMAIL";
    /// <summary>
    /// LauncherSessionGate checks this same name against "1", so its constant and this pair must
    /// change together.
    /// </summary>
    internal const string LauncherSessionMarkerVariable = "TELNEVAN_LAUNCHER_SESSION";
    internal const string LegacyLauncherSessionMarkerVariable = "GSPN_LAUNCHER_SESSION";
    internal const string LauncherSessionMarkerValue = "1";
}
