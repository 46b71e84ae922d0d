using System.Text.Json.Serialization;

namespace BetterAutoBackup.Models;

/// <summary>
/// What a "selected files only" destination copies.
/// </summary>
public class SelectionRules
{
    /// <summary>
    /// File patterns matched only directly in the source folder.
    /// </summary>
    public List<string> TopLevelPatterns { get; set; } = new();

    /// <summary>
    /// Folders of the source folder copied whole.
    /// </summary>
    public List<string> Folders { get; set; } = new();

    /// <summary>
    /// File name patterns matched anywhere below the source folder.
    /// </summary>
    public List<string> RecursivePatterns { get; set; } = new();

    [JsonIgnore]
    public bool IsEmpty => TopLevelPatterns.Count == 0 && Folders.Count == 0 && RecursivePatterns.Count == 0;
}
