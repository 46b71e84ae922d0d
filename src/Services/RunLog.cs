using BetterAutoBackup.Models;

namespace BetterAutoBackup.Services;

/// <summary>
/// The dated run log: every engine log line, appended to one file a day in the logs folder.
/// </summary>
public static class RunLog
{
    // The engine logs from parallel copies.
    private static readonly object Gate = new();

    /// <summary>
    /// Null after a write that worked; why the last write failed otherwise.
    /// </summary>
    public static string? LastError { get; private set; }

    public static void Write(LogLevel level, string message)
    {
        lock (Gate)
        {
            try
            {
                var now = DateTime.Now;
                File.AppendAllText(Path.Combine(AppPaths.LogsDir, $"backup-{now:yyyyMMdd}.log"),
                    $"{now:HH:mm:ss} [{level}] {message}{Environment.NewLine}");
                LastError = null;
            }
            catch (Exception ex)
            {
                LastError = ex.Message;
            }
        }
    }
}
