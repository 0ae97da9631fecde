/*
 * Appends timestamped, level-tagged lines to the session log and copies ERROR lines into a
 * separate error log. Writes through one instance are serialized by its own lock. I/O failures are
 * swallowed.
 */
using System.IO;

namespace JalnoDor.Core.Logging;

public sealed class SessionLogWriter
{
    private readonly object gate = new();

    public void Info(string message) => Write("INFO", message);
    public void Warn(string message) => Write("WARN", message);
    public void Error(string message) => Write("ERROR", message);

    private void Write(string level, string message)
    {
        // Each line is a round-trip UTC timestamp, then the level in brackets, then the trimmed
        // message; a null message is logged as empty.
        var line = $"{DateTime.UtcNow:O} [{level}] {(message ?? string.Empty).Trim()}";
        lock (gate)
        {
            try
            {
                AppDataPaths.EnsureRoot();
                File.AppendAllText(AppDataPaths.SessionLogPath, line + Environment.NewLine);
                if (level == "ERROR")
                {
                    File.AppendAllText(AppDataPaths.ErrorLogPath, line + Environment.NewLine);
                }
            }
            catch
            {
                // Logging must never break the app
            }
        }
    }
}
