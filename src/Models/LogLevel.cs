namespace BetterAutoBackup.Models;

/// <summary>
/// Severity level for log entries
/// </summary>
public enum LogLevel
{
    /// <summary>
    /// Success and Skipped are separate from Info so their entries can be told apart.
    /// </summary>
    Info,
    Success,
    Warning,
    Error,
    Skipped
}
