using System.Text;
using System.Windows;
using BetterAutoBackup.Models;
using BetterAutoBackup.Services;

namespace BetterAutoBackup.Views;

/// <summary>
/// Captures the current setup as a profile under a name, together with an optional
/// vendor, description, notes and the clues used to recognise a matching source
/// folder. The capture itself is done by ProfileApplier.CaptureFrom.
/// </summary>
public partial class ProfileEditorDialog : Window
{
    private readonly BackupConfig _config;

    /// <summary>The profile that was built, or null if the dialog was cancelled.</summary>
    public BackupProfile? Profile { get; private set; }

    public ProfileEditorDialog(BackupConfig config)
    {
        _config = config;
        InitializeComponent();

        // Suggest a name that says what happened - "Basement (copy)" reads better than
        // a blank box.
        txtName.Text = string.IsNullOrWhiteSpace(config.ActiveProfileName) ? "" : $"{config.ActiveProfileName} (copy)";
        // Clues are suggested only from the first source folder; with none, an empty path is
        // passed.
        txtMarkers.Text = FormatMarkers(ProfileApplier.SuggestDetection(config.SourceDirectories.FirstOrDefault() ?? ""));
        lstSummary.ItemsSource = SummariseCurrentSetup();

        Loaded += (_, _) =>
        {
            // The name is what separates one setup from another, so one silently
            // left as "(copy)" is the mistake worth making hard to ignore.
            txtName.Focus();
            // Selecting all lets typing replace the suggested "(copy)" name at once.
            txtName.SelectAll();
        };
    }

    /// <summary>
    /// What capture is about to serialise, in the user's words rather than the config's.
    /// </summary>
    private List<string> SummariseCurrentSetup()
    {
        var lines = new List<string>();

        lines.Add(_config.ExcludedDirectories.Count > 0
            ? "• Excluded folders: " + string.Join(", ", _config.ExcludedDirectories)
            : "• No excluded folders");

        if (!_config.Selection.IsEmpty)
        {
            var parts = new List<string>();
            if (_config.Selection.TopLevelPatterns.Count > 0)
                parts.Add(string.Join(", ", _config.Selection.TopLevelPatterns) + " in the source folder");
            if (_config.Selection.Folders.Count > 0)
                parts.Add("everything in " + string.Join(", ", _config.Selection.Folders));
            if (_config.Selection.RecursivePatterns.Count > 0)
                parts.Add(string.Join(", ", _config.Selection.RecursivePatterns) + " anywhere below the source");

            lines.Add("• \"Selected files only\" means: " + string.Join("; ", parts));
        }
        else
        {
            lines.Add("• No partial mode (destinations copy everything)");
        }

        if (_config.AlwaysCopyPatterns.Count > 0)
            lines.Add("• Always re-copied: " + string.Join(", ", _config.AlwaysCopyPatterns));
        if (_config.SkipIfLockedPatterns.Count > 0)
            lines.Add("• May be skipped when locked: " + string.Join(", ", _config.SkipIfLockedPatterns));

        foreach (var action in _config.PostBackupActions)
            lines.Add(action.ActionType == PostBackupActionType.WriteIni
                ? $"• Post-backup: write [{action.Section}] {action.Key}={action.Value} to {action.FilePath}"
                : $"• Post-backup: run {action.Program} {action.Arguments}".TrimEnd());

        lines.Add("");
        lines.Add("Paths are saved as written. Replace a fixed path with {source} to make it follow the source folder, or {drives} to search every drive.");
        return lines;
    }

    // -----------------------------------------------------------------------
    // Detection clue text <-> ProfileDetection
    // -----------------------------------------------------------------------

    /// <summary>
    /// One clue per line, prefixed "file:" for a file, "dir:" for a folder and
    /// "glob:" for a pattern.
    /// </summary>
    private static string FormatMarkers(ProfileDetection detection)
    {
        var sb = new StringBuilder();
        foreach (var marker in detection.AnyOf)
        {
            if (!string.IsNullOrWhiteSpace(marker.File)) sb.AppendLine("file:" + marker.File);
            else if (!string.IsNullOrWhiteSpace(marker.Directory)) sb.AppendLine("dir:" + marker.Directory);
            else if (!string.IsNullOrWhiteSpace(marker.Glob)) sb.AppendLine("glob:" + marker.Glob);
        }
        // TrimEnd removes the last line break so the box does not open with an empty line.
        return sb.ToString().TrimEnd();
    }

    private static ProfileDetection ParseMarkers(string text)
    {
        var detection = new ProfileDetection();
        // Splitting on '\n' alone leaves '\r' from Windows line endings; Trim removes it.
        foreach (var raw in text.Split('\n'))
        {
            var line = raw.Trim();
            if (line.Length == 0) continue;

            // A bare word with no wildcard is taken as a file, and one with a
            // wildcard as a pattern.
            var separator = line.IndexOf(':');
            // A colon must be at index 2 or later to count as a prefix, so a drive letter like
            // "C:\data" is read as a value, not a kind named "c".
            var kind = separator > 1 ? line[..separator].Trim().ToLowerInvariant() : "";
            // A line with an unknown prefix keeps only the text after the colon, and that text is
            // then classified by its wildcards.
            var value = (separator > 1 ? line[(separator + 1)..] : line).Trim();
            // A prefix with nothing after it, such as "dir:", is skipped.
            if (value.Length == 0) continue;

            detection.AnyOf.Add(kind switch
            {
                "dir" or "directory" or "folder" => new ProfileMarker { Directory = value },
                "glob" or "pattern" => new ProfileMarker { Glob = value },
                _ when !value.Contains('*') && !value.Contains('?') => new ProfileMarker { File = value },
                _ => new ProfileMarker { Glob = value },
            });
        }
        return detection;
    }

    // -----------------------------------------------------------------------
    // Buttons
    // -----------------------------------------------------------------------

    private void BtnSave_Click(object sender, RoutedEventArgs e)
    {
        var name = txtName.Text.Trim();
        if (name.Length == 0)
        {
            MessageBox.Show(this, "Give the profile a name.", "Better AutoBackup",
                MessageBoxButton.OK, MessageBoxImage.Warning);
            txtName.Focus();
            return;
        }

        var detection = ParseMarkers(txtMarkers.Text);
        // The question defaults to Yes, so Enter saves without clues; any other answer returns to
        // the clue box.
        if (detection.AnyOf.Count == 0 &&
            MessageBox.Show(this,
                "No detection clues, so this profile will never be suggested automatically. You can still apply it by hand.\n\nSave it anyway?",
                "Better AutoBackup", MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.Yes) != MessageBoxResult.Yes)
        {
            txtMarkers.Focus();
            return;
        }

        // The id comes from the name, so two names that differ only in punctuation or case give
        // the same id.
        var profile = ProfileApplier.CaptureFrom(_config, Slug(name), name,
            txtVendor.Text.Trim(), txtDescription.Text.Trim(), detection);

        profile.Notes = txtNotes.Text.Trim();
        // Set after capture, so it replaces anything CaptureFrom put there.
        profile.SelectedFilesByDefault = AnyDestinationIsSelective();

        Profile = profile;
        DialogResult = true;
        Close();
    }

    /// <summary>
    /// Whether any enabled destination, including the external drive, copies only
    /// the selected files rather than everything.
    /// </summary>
    private bool AnyDestinationIsSelective()
    {
        return _config.Destinations.Any(d => d.Enabled && !d.FullBackup)
            || (_config.ExternalDriveDestination.Enabled && !_config.ExternalDriveDestination.FullBackup);
    }

    /// <summary>The name as a filesystem-safe id, falling back to a timestamp.</summary>
    private static string Slug(string name)
    {
        // Each run of characters that are not letters or digits becomes one hyphen: "Main Office
        // #2" gives "main-office-2".
        var sb = new StringBuilder();
        foreach (var ch in name.ToLowerInvariant())
        {
            if (char.IsLetterOrDigit(ch)) sb.Append(ch);
            else if (sb.Length > 0 && sb[^1] != '-') sb.Append('-');
        }

        // Trim removes a hyphen at the end; none can be at the start, since a hyphen is only added
        // after a letter or digit.
        var slug = sb.ToString().Trim('-');
        // A name with no letters or digits gets a timestamp id, so two saves in the same second
        // get the same id.
        return slug.Length > 0 ? slug : "profile-" + DateTime.Now.ToString("yyyyMMddHHmmss");
    }

    private void BtnCancel_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
        Close();
    }
}
