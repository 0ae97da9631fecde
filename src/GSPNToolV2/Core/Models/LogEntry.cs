/*
 * Immutable log record pairing a timestamp with a level string and message.
 */
namespace GSPNToolV2.Core.Models;

public sealed record LogEntry(DateTime Timestamp, string Level, string Message);
