/*
 * One log line from the engine, stamped with local time when created.
 */
namespace BetterAutoBackup.Models;

public class BackupLogEntry
{
    public LogLevel Level { get; set; }

    public string Message { get; set; } = string.Empty;

    public DateTime Time { get; set; } = DateTime.Now;
}
