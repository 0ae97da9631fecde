/*
 * Describes a public launcher download: version, URL, filename, byte size and SHA-256.
 */
using System.Net.Http;
using System.Text.Json;

namespace GSPNToolV2.Launcher;

internal sealed record LauncherPublicConfig(
    string Version,
    string DownloadUrl,
    string Filename,
    long SizeBytes,
    string Sha256);
