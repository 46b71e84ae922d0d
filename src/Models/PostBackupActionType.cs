namespace BetterAutoBackup.Models;

/// <summary>
/// Type of post-backup action to execute
/// </summary>
public enum PostBackupActionType
{
    /// <summary>
    /// Write value to an INI file
    /// </summary>
    WriteIni,

    /// <summary>
    /// Run a program with arguments
    /// </summary>
    RunProgram
}
