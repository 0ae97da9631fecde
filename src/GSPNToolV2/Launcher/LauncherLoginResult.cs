/*
 * Holds a launcher login outcome: a success flag, message and token, plus optional account
 * details, feature manifest and command secret.
 */
using System.IO;
using System.Net.Http;
using System.Net.Http.Json;
using System.Net.Security;
using System.Text.Json;
using System.Security.Cryptography;
using System.Windows;
using System.Windows.Shapes;
using System.Windows.Controls;
using System.Windows.Interop;
using GSPNToolV2.Core;
using JalnoDor.Core.Auth;
using Path = System.IO.Path;

namespace GSPNToolV2.Launcher;

/// <summary>
/// Only the first three values are required; an unset CreditBalance is -1.
/// </summary>
internal sealed record LauncherLoginResult(
    bool Success,
    string Message,
    string Token,
    string Email = "",
    string DisplayName = "",
    int CreditBalance = -1,
    FeatureLicenseManifest? FeatureManifest = null,
    string CommandSecret = "");
