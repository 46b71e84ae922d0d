using System.Text.Json;

namespace BetterAutoBackup.Services;

/// <summary>
/// The outcome of the last run, kept in the status file for the window to show.
/// </summary>
public class RunStatus
{
    public DateTime CompletedAt { get; set; }

    public bool Success { get; set; }

    public bool Cancelled { get; set; }

    public string ProfileName { get; set; } = string.Empty;

    public int CopiedFiles { get; set; }

    public long CopiedBytes { get; set; }

    public int FailedFiles { get; set; }

    public int SkippedLockedFiles { get; set; }

    public double DurationSeconds { get; set; }

    public bool ShadowCopyUsed { get; set; }

    public List<string> Failures { get; set; } = new();

    /// <summary>
    /// The parts of this run's record that could not be written, or empty.
    /// </summary>
    public string RecordingIssue { get; set; } = string.Empty;

    public string RecordingDetail { get; set; } = string.Empty;

    /// <summary>
    /// Writes the status file; returns null, or why it could not be written.
    /// </summary>
    public string? Save()
    {
        try
        {
            File.WriteAllText(AppPaths.StatusPath, JsonSerializer.Serialize(this, new JsonSerializerOptions { WriteIndented = true }));
            return null;
        }
        catch (Exception ex)
        {
            return ex.Message;
        }
    }
}
