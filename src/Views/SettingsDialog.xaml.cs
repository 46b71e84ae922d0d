/*
 * Edits a clone of the backup configuration in a modal window. The constructor clones the given
 * config, and LoadFromConfig copies its values into controls and observable collections. The user
 * edits those, and CollectInto writes every value back onto a BackupConfig. Save writes into
 * Config and closes with a true result, but only when no enabled partial destination is left
 * without selection rules; Cancel closes with false. The profiles button works on a further clone
 * and reloads the form only when that dialog reports the profile was applied.
 */
using System.Collections.ObjectModel;
using System.IO;
using System.Text.Json;
using System.Windows;
using BetterAutoBackup.Models;
using BetterAutoBackup.Services;
using Microsoft.Win32;

namespace BetterAutoBackup.Views;

public partial class SettingsDialog : Window
{
    /// <summary>
    /// This object can be replaced entirely when a profile is applied, so callers should read
    /// Config after the dialog closes rather than keep the object they passed in.
    /// </summary>
    public BackupConfig Config { get; private set; }

    /// <summary>
    /// This always holds exactly five entries, one for each fixed destination slot. CollectInto
    /// writes Destinations 0 to 4 from it, so the target needs at least five destinations.
    /// </summary>
    private readonly ObservableCollection<DestinationViewModel> _destViewModels = new();
    private readonly ObservableCollection<string> _sourceDirectories = new();
    private readonly ObservableCollection<PostBackupAction> _actions = new();
    private readonly ObservableCollection<string> _excludedDirectories = new();

    public SettingsDialog(BackupConfig config)
    {
        Config = ConfigService.Clone(config);
        InitializeComponent();
        LoadFromConfig();
    }

    /// <summary>
    /// This can run again after a profile is applied, so every collection is cleared first, and the
    /// hour and thread lists are filled only while they are empty.
    /// </summary>
    private void LoadFromConfig()
    {
        _sourceDirectories.Clear();
        foreach (string dir in Config.SourceDirectories)
            _sourceDirectories.Add(dir);
        lstSources.ItemsSource = _sourceDirectories;

        chkEnabled.IsChecked = Config.BackupEnabled;

        if (cboHour.Items.Count == 0)
        {
            for (int h = 0; h < 24; h++)
                cboHour.Items.Add(DateTime.Today.AddHours(h).ToString("h:mm tt"));
        }
        // The list index equals the hour of the day: index 0 is midnight and index 13 is the 1 PM
        // entry.
        cboHour.SelectedIndex = Config.BackupHour;

        if (cboThreads.Items.Count == 0)
        {
            for (int t = 1; t <= 16; t++)
                cboThreads.Items.Add(t);
        }
        // The lists offer 1 to 16 threads, so the index is the count minus one; a setting of 4
        // selects index 3.
        cboThreads.SelectedIndex = Config.MaxParallelCopies - 1;

        chkPrintResult.IsChecked = Config.PrintResultAfterBackup;
        chkAutoUpdate.IsChecked = Config.AutoUpdate;
        txtProfileFeed.Text = Config.ProfileFeedUrl;

        _destViewModels.Clear();
        // Slots the config lacks get an empty BackupDestination, so the list always shows five
        // rows.
        for (int i = 0; i < 5; i++)
        {
            BackupDestination d = i < Config.Destinations.Count ? Config.Destinations[i] : new BackupDestination();
            _destViewModels.Add(new DestinationViewModel { Index = i, Path = d.Path, FullBackup = d.FullBackup });
        }
        destList.ItemsSource = _destViewModels;

        txtExternalPath.Text = Config.ExternalDriveDestination.Path;
        // Index 0 means Everything (a full backup) and index 1 means selected only; CollectInto
        // maps the index back the same way.
        cboExtMode.SelectedIndex = Config.ExternalDriveDestination.FullBackup ? 0 : 1;

        _excludedDirectories.Clear();
        foreach (string dir in Config.ExcludedDirectories)
            _excludedDirectories.Add(dir);
        lstExclusions.ItemsSource = _excludedDirectories;

        txtSelTopLevel.Text = Lines(Config.Selection.TopLevelPatterns);
        txtSelFolders.Text = Lines(Config.Selection.Folders);
        txtSelRecursive.Text = Lines(Config.Selection.RecursivePatterns);
        txtAlwaysCopy.Text = Lines(Config.AlwaysCopyPatterns);
        txtSkipLocked.Text = Lines(Config.SkipIfLockedPatterns);

        _actions.Clear();
        // Actions are cloned so that edits in the list leave Config's own action objects alone
        // until CollectInto replaces the list.
        foreach (PostBackupAction a in Config.PostBackupActions)
            _actions.Add(CloneAction(a));
        lstActions.ItemsSource = _actions;

        RefreshProfileDisplay();
        RefreshSelectionAvailability();
    }

    private void RefreshProfileDisplay()
    {
        txtActiveProfile.Text = string.IsNullOrWhiteSpace(Config.ActiveProfileName)
            ? "None, using the settings on this computer only"
            : Config.ActiveProfileName;

        // The hint names a detected profile only when it differs from the active one, comparing
        // ids while ignoring case.
        BackupProfile? suggestion = ProfileCatalog.Shared.DetectForAny(_sourceDirectories);
        txtProfileHint.Text = suggestion is not null &&
            !string.Equals(suggestion.Id, Config.ActiveProfileId, StringComparison.OrdinalIgnoreCase)
            ? $"Your source folder looks like \"{suggestion.Name}\". Choose or register… to apply it."
            : "A profile fills in the exclusions, the selection rules and the post-backup actions for a known kind of system.";
    }

    /// <summary>
    /// Partial copies are offered only when at least one rule box has a line. With none, every slot
    /// and the external drive are forced back to a full backup.
    /// </summary>
    private void RefreshSelectionAvailability()
    {
        bool hasRules = ParseLines(txtSelTopLevel.Text).Count > 0 ||
            ParseLines(txtSelFolders.Text).Count > 0 ||
            ParseLines(txtSelRecursive.Text).Count > 0;
        foreach (DestinationViewModel vm in _destViewModels)
        {
            vm.CanSelectPartial = hasRules;
            if (!hasRules) vm.FullBackup = true;
        }
        cboExtMode.IsEnabled = hasRules;
        if (!hasRules) cboExtMode.SelectedIndex = 0;
    }

    private void BtnAddSource_Click(object sender, RoutedEventArgs e)
    {
        string? dir = BrowseForFolder(string.Empty);
        // Duplicate sources are found with a case-sensitive comparison, unlike exclusions.
        if (dir != null && !_sourceDirectories.Contains(dir))
        {
            _sourceDirectories.Add(dir);
            RefreshProfileDisplay();
        }
    }

    private void BtnRemoveSource_Click(object sender, RoutedEventArgs e)
    {
        if (lstSources.SelectedItem is string selected)
        {
            _sourceDirectories.Remove(selected);
            RefreshProfileDisplay();
        }
    }

    private void BtnProfiles_Click(object sender, RoutedEventArgs e)
    {
        // The profiles dialog gets a clone that carries the unsaved edits from the form. If the
        // dialog is closed without applying, Config and the form stay as they were.
        var working = ConfigService.Clone(Config);
        CollectInto(working);
        var dlg = new ProfilesDialog(working) { Owner = this };
        dlg.ShowDialog();
        if (!dlg.Applied) return;
        Config = working;
        LoadFromConfig();
    }

    private void BtnAddExclusion_Click(object sender, RoutedEventArgs e) => AddExclusion();

    private void TxtExclusionEntry_KeyDown(object sender, System.Windows.Input.KeyEventArgs e)
    {
        if (e.Key != System.Windows.Input.Key.Return) return;
        AddExclusion();
        e.Handled = true;
    }

    private void AddExclusion()
    {
        string path = txtExclusionEntry.Text.Trim();
        if (path.Length == 0) return;
        // Exclusions are compared while ignoring case, so two paths that differ only in letter
        // case count as one entry.
        if (!_excludedDirectories.Contains(path, StringComparer.OrdinalIgnoreCase))
            _excludedDirectories.Add(path);
        txtExclusionEntry.Clear();
    }

    private void BtnRemoveExclusion_Click(object sender, RoutedEventArgs e)
    {
        if (lstExclusions.SelectedItem is string selected)
            _excludedDirectories.Remove(selected);
    }

    private void BtnBrowseDest_Click(object sender, RoutedEventArgs e)
    {
        // Each browse button carries its slot index, 0 to 4, in Tag; a button whose Tag is not an
        // int does nothing.
        if (sender is System.Windows.Controls.Button { Tag: int index })
        {
            DestinationViewModel vm = _destViewModels[index];
            string? dir = BrowseForFolder(vm.Path);
            if (dir != null) vm.Path = dir;
        }
    }

    private void BtnBrowseExternal_Click(object sender, RoutedEventArgs e)
    {
        string? dir = BrowseForFolder(txtExternalPath.Text);
        if (dir != null) txtExternalPath.Text = dir;
    }

    private void BtnAddAction_Click(object sender, RoutedEventArgs e)
    {
        var dlg = new ActionEditorDialog(null) { Owner = this };
        if (dlg.ShowDialog() == true) _actions.Add(dlg.Action);
    }

    private void BtnEditAction_Click(object sender, RoutedEventArgs e) => EditSelectedAction();

    private void LstActions_MouseDoubleClick(object sender, System.Windows.Input.MouseButtonEventArgs e) => EditSelectedAction();

    private void EditSelectedAction()
    {
        if (lstActions.SelectedItem is not PostBackupAction selected) return;
        // The index is taken before the editor opens, so the result replaces the same position.
        // The editor works on a clone, so cancelling leaves the original action unchanged.
        int index = _actions.IndexOf(selected);
        var dlg = new ActionEditorDialog(CloneAction(selected)) { Owner = this };
        if (dlg.ShowDialog() == true) _actions[index] = dlg.Action;
    }

    private void BtnRemoveAction_Click(object sender, RoutedEventArgs e)
    {
        if (lstActions.SelectedItem is PostBackupAction selected)
            _actions.Remove(selected);
    }

    /// <summary>
    /// Shared by Save, which writes onto Config, and by the profiles button, which writes onto a
    /// working clone.
    /// </summary>
    private void CollectInto(BackupConfig target)
    {
        target.SourceDirectories = _sourceDirectories.ToList();
        target.BackupEnabled = chkEnabled.IsChecked == true;
        // When no hour is selected, the hour falls back to midnight.
        target.BackupHour = cboHour.SelectedIndex >= 0 ? cboHour.SelectedIndex : 0;
        target.MaxParallelCopies = cboThreads.SelectedIndex + 1;
        target.PrintResultAfterBackup = chkPrintResult.IsChecked == true;
        target.AutoUpdate = chkAutoUpdate.IsChecked == true;
        target.ProfileFeedUrl = txtProfileFeed.Text.Trim();

        for (int i = 0; i < 5; i++)
        {
            target.Destinations[i].Path = _destViewModels[i].Path.Trim();
            target.Destinations[i].FullBackup = _destViewModels[i].FullBackup;
        }
        target.ExternalDriveDestination.Path = txtExternalPath.Text.Trim();
        target.ExternalDriveDestination.FullBackup = cboExtMode.SelectedIndex == 0;
        // The external slot is always marked as an external drive, whatever value was loaded.
        target.ExternalDriveDestination.IsExternalDrive = true;

        target.ExcludedDirectories = _excludedDirectories.ToList();
        target.PostBackupActions = _actions.ToList();
        target.Selection = new SelectionRules
        {
            TopLevelPatterns = ParseLines(txtSelTopLevel.Text),
            Folders = ParseLines(txtSelFolders.Text),
            RecursivePatterns = ParseLines(txtSelRecursive.Text)
        };
        target.AlwaysCopyPatterns = ParseLines(txtAlwaysCopy.Text);
        target.SkipIfLockedPatterns = ParseLines(txtSkipLocked.Text);
    }

    private void BtnSave_Click(object sender, RoutedEventArgs e)
    {
        CollectInto(Config);

        // Rejects an enabled destination set to selected only when every rule list is empty,
        // because it would copy nothing. CollectInto has already run, so Config holds the form
        // values even when the save is refused and the dialog stays open.
        if (Config.Selection.IsEmpty &&
            (Config.Destinations.Any(d => d.Enabled && !d.FullBackup) ||
             (Config.ExternalDriveDestination.Enabled && !Config.ExternalDriveDestination.FullBackup)))
        {
            MessageBox.Show(this,
                "A destination is set to \"Selected only\" but there are no selection rules, so it would copy nothing.\n\nAdd rules on the What to copy tab, or set the destination to \"Everything\".",
                "Better AutoBackup", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        DialogResult = true;
        Close();
    }

    private void BtnCancel_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
        Close();
    }

    protected override void OnContentRendered(EventArgs e)
    {
        base.OnContentRendered(e);
        // The rule boxes are hooked here, after LoadFromConfig has set their text, so the first
        // load does not trigger these handlers. Later edits re-run the availability check.
        txtSelTopLevel.TextChanged += (_, _) => RefreshSelectionAvailability();
        txtSelFolders.TextChanged += (_, _) => RefreshSelectionAvailability();
        txtSelRecursive.TextChanged += (_, _) => RefreshSelectionAvailability();
    }

    private static string Lines(IEnumerable<string> values) => string.Join(Environment.NewLine, values);

    /// <summary>
    /// Splits on line feeds and trims each line, which also strips the carriage return of Windows
    /// line endings. Blank lines are dropped, and duplicates are dropped while ignoring case, so
    /// the lines "a", "A", "" and " b" become a and b.
    /// </summary>
    private static List<string> ParseLines(string text) => (text ?? string.Empty)
        .Split('\n')
        .Select(l => l.Trim())
        .Where(l => l.Length > 0)
        .Distinct(StringComparer.OrdinalIgnoreCase)
        .ToList();

    private static string? BrowseForFolder(string currentPath)
    {
        var dlg = new OpenFolderDialog { Title = "Select Folder" };
        // The picker starts in the current path only when that path names an existing folder. A
        // null result means the user cancelled.
        if (!string.IsNullOrWhiteSpace(currentPath) && Directory.Exists(currentPath))
            dlg.InitialDirectory = currentPath;
        return dlg.ShowDialog() == true ? dlg.FolderName : null;
    }

    /// <summary>
    /// A deep copy made by a JSON round trip, so only the properties that get serialized are
    /// carried over.
    /// </summary>
    private static PostBackupAction CloneAction(PostBackupAction source) =>
        JsonSerializer.Deserialize<PostBackupAction>(JsonSerializer.Serialize(source))!;
}
