namespace BetterAutoBackup.Models;

/// <summary>
/// Where a profile came from
/// </summary>
public enum ProfileOrigin
{
    /// <summary>
    /// Built into BetterAutoBackup
    /// </summary>
    BuiltIn,

    /// <summary>
    /// user-created profile stored in appdata local folder on disk
    /// </summary>
    Local,

    /// <summary>
    /// Downloaded from Profile Feed
    /// </summary>
    Feed
}
