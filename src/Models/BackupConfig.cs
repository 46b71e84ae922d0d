namespace BetterAutoBackup.Models;

/// <summary>
/// Everything the user sets in Settings; saved as JSON by ConfigService.
/// </summary>
public class BackupConfig
{
    public List<string> SourceDirectories { get; set; } = new();

    /// <summary>
    /// Always five slots; a slot is in use once its path is filled in.
    /// </summary>
    public List<BackupDestination> Destinations { get; set; } =
        Enumerable.Range(0, 5).Select(_ => new BackupDestination()).ToList();

    /// <summary>
    /// Each run copies into this drive's folder for the day of the week.
    /// </summary>
    public BackupDestination ExternalDriveDestination { get; set; } = new() { IsExternalDrive = true };

    /// <summary>
    /// Folder names that are never copied, at any depth.
    /// </summary>
    public List<string> ExcludedDirectories { get; set; } = new();

    /// <summary>
    /// What "selected files only" destinations copy.
    /// </summary>
    public SelectionRules Selection { get; set; } = new();

    /// <summary>
    /// Files copied on every run, even when their size and date are unchanged.
    /// </summary>
    public List<string> AlwaysCopyPatterns { get; set; } = new();

    /// <summary>
    /// Files that may be skipped, without failing the run, while another program locks them.
    /// </summary>
    public List<string> SkipIfLockedPatterns { get; set; } = new();

    public List<PostBackupAction> PostBackupActions { get; set; } = new();

    /// <summary>
    /// Copies in flight at once; must be 1 or more.
    /// </summary>
    public int MaxParallelCopies { get; set; } = 4;

    /// <summary>
    /// Whether the daily backup runs.
    /// </summary>
    public bool BackupEnabled { get; set; }

    /// <summary>
    /// Hour of the day, 0 to 23, from which the daily backup runs.
    /// </summary>
    public int BackupHour { get; set; }

    public bool PrintResultAfterBackup { get; set; }

    public bool AutoUpdate { get; set; }

    public string ProfileFeedUrl { get; set; } = string.Empty;

    public string ActiveProfileId { get; set; } = string.Empty;

    public string ActiveProfileName { get; set; } = string.Empty;
}
