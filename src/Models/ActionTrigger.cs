namespace BetterAutoBackup.Models;

/// <summary>
/// When a POST_BACKUP_ACTION fires
/// </summary>
public enum ActionTrigger
{
    /// <summary>
    /// Run after backup regardless of outcome
    /// </summary>
    Always,

    /// <summary>
    /// Run only if backup completed without failures
    /// </summary>
    OnSuccess,

    /// <summary>
    /// Run only if backup had failures
    /// </summary>
    OnFailure
}
