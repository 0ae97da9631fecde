/*
 * Immutable server status text, online flag and ping time, which may be null.
 */
namespace GSPNToolV2.Core.Models;

public sealed record ServerState(
    string Status,
    bool IsOnline,
    int? PingMilliseconds);
