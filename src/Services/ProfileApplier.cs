using System.Text.Json;
using BetterAutoBackup.Models;

namespace BetterAutoBackup.Services;

/// <summary>
/// Puts a profile's settings into a config, takes them out again, and captures a config as a
/// profile. Every change made is one line of the result's Changes.
/// </summary>
public static class ProfileApplier
{
    public static ProfileApplyResult Apply(BackupProfile profile, BackupConfig config)
    {
        var result = new ProfileApplyResult();

        AddMissing(config.ExcludedDirectories, profile.ExcludedDirectories, "Excludes the folder ", result);
        AddMissing(config.AlwaysCopyPatterns, profile.AlwaysCopyPatterns, "Always re-copies ", result);
        AddMissing(config.SkipIfLockedPatterns, profile.SkipIfLockedPatterns, "May skip when locked: ", result);

        if (!profile.Selection.IsEmpty)
        {
            if (!SameSelection(profile.Selection, config.Selection))
            {
                config.Selection = Copy<SelectionRules>(profile.Selection);
                result.Changes.Add("Sets \"selected files only\" to the profile's rules");
            }
            SetDestinations(config, !profile.SelectedFilesByDefault, result);
        }

        foreach (var action in profile.PostBackupActions)
        {
            var added = Copy<PostBackupAction>(action);
            var files = FilePaths(action, config);
            added.FilePath = files.FirstOrDefault(File.Exists) ?? files.FirstOrDefault() ?? string.Empty;
            if (config.PostBackupActions.Any(a => SameTarget(a, added))) continue;

            config.PostBackupActions.Add(added);
            result.Changes.Add($"Adds the post-backup action \"{added.Name}\"");
            if (added.ActionType == PostBackupActionType.WriteIni && !File.Exists(added.FilePath))
                result.Warnings.Add($"\"{added.Name}\" writes to {added.FilePath}, which was not found. Check the path in Settings.");
        }

        if (profile.SuggestedSources.Count > 0)
        {
            var resolved = ResolveSuggestedSources(profile, userProfile: "");
            if (!config.SourceDirectories.Any(s => resolved.Contains(s, StringComparer.OrdinalIgnoreCase)))
            {
                result.SuggestedSources.AddRange(resolved);
                result.Warnings.Add("This profile expects the source folder to be " +
                    string.Join(" or ", resolved.Count > 0 ? resolved : profile.SuggestedSources) + ".");
            }
        }

        // Naming the active profile is not a change, so applying twice changes nothing.
        config.ActiveProfileId = profile.Id;
        config.ActiveProfileName = profile.Name;
        return result;
    }

    /// <summary>
    /// Takes out what Apply put in and is still unchanged; what the user added or changed stays.
    /// </summary>
    public static ProfileApplyResult Remove(BackupProfile profile, BackupConfig config)
    {
        var result = new ProfileApplyResult();

        RemovePresent(config.ExcludedDirectories, profile.ExcludedDirectories, "Stops excluding the folder ", result);
        RemovePresent(config.AlwaysCopyPatterns, profile.AlwaysCopyPatterns, "Stops always re-copying ", result);
        RemovePresent(config.SkipIfLockedPatterns, profile.SkipIfLockedPatterns, "No longer skips when locked: ", result);

        if (!profile.Selection.IsEmpty && SameSelection(profile.Selection, config.Selection))
        {
            config.Selection = new SelectionRules();
            result.Changes.Add("Clears the \"selected files only\" rules");
            SetDestinations(config, fullBackup: true, result);
        }

        foreach (var action in profile.PostBackupActions)
        {
            var files = FilePaths(action, config);
            foreach (var added in config.PostBackupActions.Where(a => Unchanged(a, action, files)).ToList())
            {
                config.PostBackupActions.Remove(added);
                result.Changes.Add($"Removes the post-backup action \"{added.Name}\"");
            }
        }

        config.ActiveProfileId = string.Empty;
        config.ActiveProfileName = string.Empty;
        return result;
    }

    /// <summary>
    /// The profile's suggested source folders that exist here, each once, with {userprofile} (this
    /// user's profile folder when the argument is empty), {drives} and %VARIABLES% expanded.
    /// </summary>
    public static List<string> ResolveSuggestedSources(BackupProfile profile, string userProfile)
    {
        var home = string.IsNullOrEmpty(userProfile)
            ? Environment.GetFolderPath(Environment.SpecialFolder.UserProfile)
            : userProfile;
        var expanded = profile.SuggestedSources.Select(s =>
            Environment.ExpandEnvironmentVariables(s.Replace("{userprofile}", home, StringComparison.OrdinalIgnoreCase)));
        return ExpandToken(expanded, "{drives}", ReadyDrives())
            .Where(Directory.Exists)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    /// <summary>
    /// File markers for up to three files directly in the folder: programs first, then INI files,
    /// then the rest, each by name.
    /// </summary>
    public static ProfileDetection SuggestDetection(string sourceDir)
    {
        var detection = new ProfileDetection();
        if (string.IsNullOrWhiteSpace(sourceDir) || !Directory.Exists(sourceDir)) return detection;

        foreach (var name in Directory.EnumerateFiles(sourceDir)
                     .Select(f => Path.GetFileName(f))
                     .OrderBy(n => Path.GetExtension(n).ToLowerInvariant() switch { ".exe" => 0, ".ini" => 1, _ => 2 })
                     .ThenBy(n => n, StringComparer.OrdinalIgnoreCase)
                     .Take(3))
        {
            detection.AnyOf.Add(new ProfileMarker { File = name });
        }
        return detection;
    }

    /// <summary>
    /// A profile on this computer holding the config's settings, its paths as written.
    /// </summary>
    public static BackupProfile CaptureFrom(BackupConfig config, string id, string name, string vendor,
        string description, ProfileDetection detection) => new()
    {
        Id = id,
        Name = name,
        Vendor = vendor,
        Description = description,
        Origin = ProfileOrigin.Local,
        Detection = detection,
        SuggestedSources = config.SourceDirectories.ToList(),
        ExcludedDirectories = config.ExcludedDirectories.ToList(),
        AlwaysCopyPatterns = config.AlwaysCopyPatterns.ToList(),
        SkipIfLockedPatterns = config.SkipIfLockedPatterns.ToList(),
        Selection = Copy<SelectionRules>(config.Selection),
        PostBackupActions = config.PostBackupActions.Select(Copy<ProfileAction>).ToList(),
    };

    private static void AddMissing(List<string> target, List<string> values, string change, ProfileApplyResult result)
    {
        foreach (var value in values.Where(v => !target.Contains(v, StringComparer.OrdinalIgnoreCase)))
        {
            target.Add(value);
            result.Changes.Add(change + value);
        }
    }

    private static void RemovePresent(List<string> target, List<string> values, string change, ProfileApplyResult result)
    {
        foreach (var value in values)
        {
            if (target.RemoveAll(t => string.Equals(t, value, StringComparison.OrdinalIgnoreCase)) > 0)
                result.Changes.Add(change + value);
        }
    }

    // Every enabled destination, the external drive among them.
    private static void SetDestinations(BackupConfig config, bool fullBackup, ProfileApplyResult result)
    {
        foreach (var dest in config.Destinations.Append(config.ExternalDriveDestination)
                     .Where(d => d.Enabled && d.FullBackup != fullBackup))
        {
            dest.FullBackup = fullBackup;
            result.Changes.Add($"{dest.Path} now copies {(fullBackup ? "everything" : "selected files only")}");
        }
    }

    private static bool SameSelection(SelectionRules a, SelectionRules b) =>
        a.TopLevelPatterns.SequenceEqual(b.TopLevelPatterns, StringComparer.OrdinalIgnoreCase) &&
        a.Folders.SequenceEqual(b.Folders, StringComparer.OrdinalIgnoreCase) &&
        a.RecursivePatterns.SequenceEqual(b.RecursivePatterns, StringComparer.OrdinalIgnoreCase);

    // An INI action is the same when it writes the same key of the same file; a program action
    // when it runs the same program with the same arguments.
    private static bool SameTarget(PostBackupAction a, PostBackupAction b) =>
        a.ActionType == b.ActionType && (a.ActionType == PostBackupActionType.WriteIni
            ? Same(a.FilePath, b.FilePath) && Same(a.Section, b.Section) && Same(a.Key, b.Key)
            : Same(a.Program, b.Program) && Same(a.Arguments, b.Arguments));

    // The profile's action as Apply put it in: the file any of its known places, the rest as is.
    private static bool Unchanged(PostBackupAction a, ProfileAction template, List<string> files) =>
        a.ActionType == template.ActionType && a.Trigger == template.Trigger && a.Name == template.Name &&
        (a.ActionType != PostBackupActionType.WriteIni || files.Contains(a.FilePath, StringComparer.OrdinalIgnoreCase)) &&
        a.Section == template.Section && a.Key == template.Key && a.Value == template.Value &&
        a.Program == template.Program && a.Arguments == template.Arguments;

    private static bool Same(string a, string b) => string.Equals(a, b, StringComparison.OrdinalIgnoreCase);

    // The known places of an action's INI file, {source} and {drives} expanded, in order.
    private static List<string> FilePaths(ProfileAction action, BackupConfig config)
    {
        var candidates = action.FilePathCandidates.Count > 0 ? action.FilePathCandidates : [action.FilePath];
        return ExpandToken(ExpandToken(candidates, "{source}", config.SourceDirectories), "{drives}", ReadyDrives())
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    private static IEnumerable<string> ExpandToken(IEnumerable<string> paths, string token, IEnumerable<string> values) =>
        paths.SelectMany(p => p.Contains(token, StringComparison.OrdinalIgnoreCase)
            ? values.Select(v => p.Replace(token, v, StringComparison.OrdinalIgnoreCase))
            : [p]);

    private static IEnumerable<string> ReadyDrives() =>
        DriveInfo.GetDrives().Where(d => d.IsReady).Select(d => d.RootDirectory.FullName.TrimEnd('\\', '/'));

    private static T Copy<T>(object value) =>
        JsonSerializer.Deserialize<T>(JsonSerializer.Serialize(value))!;
}
