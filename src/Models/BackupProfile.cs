using System.Text.Json.Serialization;

namespace BetterAutoBackup.Models;

/// <summary>
/// A recipe for backing up one kind of system: its exclusions, selection rules, patterns and
/// post-backup actions, and the clues that recognise its source folder. In paths, {source} stands
/// for each source folder and {drives} for each ready drive's root.
/// </summary>
public class BackupProfile
{
    public string Id { get; set; } = string.Empty;

    public string Name { get; set; } = string.Empty;

    public string Vendor { get; set; } = string.Empty;

    public string Description { get; set; } = string.Empty;

    public string Notes { get; set; } = string.Empty;

    /// <summary>
    /// Where this profile was loaded from; not part of the profile itself.
    /// </summary>
    [JsonIgnore]
    public ProfileOrigin Origin { get; set; }

    [JsonIgnore]
    public string OriginLabel => Origin switch
    {
        ProfileOrigin.Local => "On this computer",
        ProfileOrigin.Feed => "From the profile feed",
        _ => "Built in",
    };

    public ProfileDetection Detection { get; set; } = new();

    /// <summary>
    /// Source folders the profile is written for; {userprofile}, {drives} and %VARIABLES% expand.
    /// </summary>
    public List<string> SuggestedSources { get; set; } = new();

    public List<string> ExcludedDirectories { get; set; } = new();

    public List<string> AlwaysCopyPatterns { get; set; } = new();

    public List<string> SkipIfLockedPatterns { get; set; } = new();

    public SelectionRules Selection { get; set; } = new();

    /// <summary>
    /// Whether applying the profile sets the destinations to copy selected files only.
    /// </summary>
    public bool SelectedFilesByDefault { get; set; }

    public List<ProfileAction> PostBackupActions { get; set; } = new();
}

/// <summary>
/// A post-backup action carried by a profile.
/// </summary>
public class ProfileAction : PostBackupAction
{
    /// <summary>
    /// Known places of the INI file, tried in order.
    /// </summary>
    public List<string> FilePathCandidates { get; set; } = new();
}

/// <summary>
/// A profile matches a source folder when any of its markers holds there.
/// </summary>
public class ProfileDetection
{
    public List<ProfileMarker> AnyOf { get; set; } = new();
}

/// <summary>
/// One clue, with one of its three kinds set: a file or a folder directly in the source folder, or
/// a pattern that a file there matches.
/// </summary>
public class ProfileMarker
{
    public string? File { get; set; }

    public string? Directory { get; set; }

    public string? Glob { get; set; }
}
