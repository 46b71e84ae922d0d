namespace BetterAutoBackup.Models;

/// <summary>
/// Something done after a backup: an INI value written, or a program run.
/// </summary>
public class PostBackupAction
{
    public string Name { get; set; } = string.Empty;

    public bool Enabled { get; set; } = true;

    public PostBackupActionType ActionType { get; set; }

    public ActionTrigger Trigger { get; set; }

    public string FilePath { get; set; } = string.Empty;

    public string Section { get; set; } = string.Empty;

    public string Key { get; set; } = string.Empty;

    public string Value { get; set; } = string.Empty;

    public string Program { get; set; } = string.Empty;

    public string Arguments { get; set; } = string.Empty;

    /// <summary>
    /// Replaces {SourceDir}, {Date} (yyyy-MM-dd), {Time} (HH:mm) and {Result} (Success or Failed),
    /// in any case. Null gives an empty string.
    /// </summary>
    public static string ResolveVariables(string? text, string sourceDir, bool success)
    {
        if (text == null) return string.Empty;
        var now = DateTime.Now;
        return text
            .Replace("{SourceDir}", sourceDir, StringComparison.OrdinalIgnoreCase)
            .Replace("{Date}", now.ToString("yyyy-MM-dd"), StringComparison.OrdinalIgnoreCase)
            .Replace("{Time}", now.ToString("HH:mm"), StringComparison.OrdinalIgnoreCase)
            .Replace("{Result}", success ? "Success" : "Failed", StringComparison.OrdinalIgnoreCase);
    }
}
