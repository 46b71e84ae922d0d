using System.Text.Json.Serialization;

namespace BetterAutoBackup.Models;

public class BackupDestination
{
    public string Path { get; set; } = string.Empty;

    /// <summary>
    /// True copies everything; false copies only what the selection rules pick.
    /// </summary>
    public bool FullBackup { get; set; } = true;

    public bool IsExternalDrive { get; set; }

    /// <summary>
    /// A destination is in use once its path is filled in.
    /// </summary>
    [JsonIgnore]
    public bool Enabled => !string.IsNullOrWhiteSpace(Path);
}
