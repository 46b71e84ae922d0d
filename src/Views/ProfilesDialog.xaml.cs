using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using BetterAutoBackup.Models;
using BetterAutoBackup.Services;

namespace BetterAutoBackup.Views;

/// <summary>
/// Browse profiles, apply one to this machine, or register what is already
/// here as a profile for the next machine.
/// </summary>
public partial class ProfilesDialog : Window
{
	private readonly BackupConfig _config;
	private readonly ObservableCollection<BackupProfile> _profiles = new();
	private readonly HashSet<string> _matchingIds = new(StringComparer.OrdinalIgnoreCase);

	/// <summary>Set when the user applied or registered something, so MainWindow
	/// knows to put it on screen. The settings themselves are not saved from in here.</summary>
	public bool Applied { get; private set; }

	public ProfilesDialog(BackupConfig config)
	{
		_config = config;
		InitializeComponent();
		LoadProfiles();
	}

	private void LoadProfiles()
	{
		// Keep the selection rather than throwing it away, so coming back from
		// registering a profile (which saves to disk first) does not reset this.
		var previousId = (lstProfiles.SelectedItem as BackupProfile)?.Id ?? _config.ActiveProfileId;

		// The catalog is reloaded every time, so profiles saved or deleted from this dialog show
		// up straight away.
		ProfileCatalog.Shared.Reload();

		_profiles.Clear();
		_matchingIds.Clear();
		// Profiles matching any source folder go in one shared set. An id that matches several
		// folders is counted once, and ids are compared without regard to case.
		foreach (var source in _config.SourceDirectories)
		{
			foreach (var match in ProfileCatalog.Shared.DetectFor(source))
				_matchingIds.Add(match.Id);
		}

		// The source folder's candidates first, the rest alphabetised after.
		foreach (var profile in ProfileCatalog.Shared.All
			.OrderByDescending(p => _matchingIds.Contains(p.Id))
			.ThenBy(p => p.Name, StringComparer.CurrentCultureIgnoreCase))
		{
			_profiles.Add(profile);
		}

		lstProfiles.ItemsSource = _profiles;
		lstProfiles.SelectedItem = _profiles.FirstOrDefault(p =>
			string.Equals(p.Id, previousId, StringComparison.OrdinalIgnoreCase))
			?? _profiles.FirstOrDefault();
	}

	private void LstProfiles_SelectionChanged(object sender, SelectionChangedEventArgs e)
	{
		var profile = lstProfiles.SelectedItem as BackupProfile;
		bool hasSelection = profile != null;
		btnApply.IsEnabled = hasSelection;
		btnCopyJson.IsEnabled = hasSelection;
		// Delete is offered only for profiles saved on this computer; BtnDelete_Click repeats the
		// same Origin check, so both guards have to change together.
		btnDelete.IsEnabled = hasSelection && profile!.Origin == ProfileOrigin.Local;

		if (profile == null)
		{
			txtName.Text = "Select a profile";
			txtVendor.Text = txtDescription.Text = "";
			lstDetails.ItemsSource = null;
			txtDetailsHeader.Visibility = Visibility.Collapsed;
			notesBox.Visibility = Visibility.Collapsed;
			matchBadge.Visibility = Visibility.Collapsed;
			return;
		}

		txtName.Text = profile.Name;
		txtVendor.Text = string.IsNullOrWhiteSpace(profile.Vendor)
			? profile.OriginLabel : profile.Vendor + " · " + profile.OriginLabel;
		txtDescription.Text = profile.Description;

		bool isApplied = string.Equals(profile.Id, _config.ActiveProfileId, StringComparison.OrdinalIgnoreCase);
		bool matches = _matchingIds.Contains(profile.Id);
		// The badge is also shown when the profile is applied without matching, because it holds
		// the Stop using button.
		matchBadge.Visibility = matches || isApplied ? Visibility.Visible : Visibility.Collapsed;
		txtMatch.Text = matches
			? (isApplied ? "Currently applied, and it matches your source folder." : "This matches your source folder.")
			: "Currently applied.";
		btnStopUsing.Visibility = isApplied ? Visibility.Visible : Visibility.Collapsed;

		lstDetails.ItemsSource = Describe(profile);
		txtDetailsHeader.Visibility = Visibility.Visible;

		notesBox.Visibility = string.IsNullOrWhiteSpace(profile.Notes) ? Visibility.Collapsed : Visibility.Visible;
		txtNotes.Text = profile.Notes;
	}

	/// <summary>
	/// Plain-English description of what the selected profile carries, so the
	/// apply prompt is not the first place the user finds out about exclusions.
	/// </summary>
	private static List<string> Describe(BackupProfile p)
	{
		var lines = new List<string>();

		if (p.SuggestedSources.Count > 0)
		{
			// An empty userProfile is passed here and again in BtnStopUsing_Click, so whatever the
			// folders resolve to is the same in both places.
			var existing = ProfileApplier.ResolveSuggestedSources(p, userProfile: "");
			if (existing.Count > 0)
				lines.Add("• Point the source folder at: " + string.Join("  or  ", existing.Take(4)) +
					(existing.Count > 4 ? $"  (+{existing.Count - 4} more)" : ""));
		}

		if (p.ExcludedDirectories.Count > 0)
			lines.Add("• Excludes these folders: " + string.Join(", ", p.ExcludedDirectories));

		if (!p.Selection.IsEmpty)
		{
			var parts = new List<string>();
			if (p.Selection.TopLevelPatterns.Count > 0)
				parts.Add(string.Join(", ", p.Selection.TopLevelPatterns) + " in the source folder");
			if (p.Selection.Folders.Count > 0)
				parts.Add("everything in " + string.Join(", ", p.Selection.Folders));
			if (p.Selection.RecursivePatterns.Count > 0)
				parts.Add(string.Join(", ", p.Selection.RecursivePatterns) + " anywhere below the source");

			lines.Add("• \"Selected files only\" means: " + string.Join("; ", parts));
			// This line appears only when the profile has a selection, because without one
			// "selected files only" would have nothing to pick.
			lines.Add(p.SelectedFilesByDefault
				? "• Destinations are set to copy selected files only"
				: "• Destinations are set to copy everything");
		}
		else
		{
			lines.Add("• Destinations copy everything under the source, minus the exclusions");
		}

		if (p.AlwaysCopyPatterns.Count > 0)
			lines.Add("• Always re-copies " + string.Join(", ", p.AlwaysCopyPatterns) +
				" (these can change without their size or date changing)");

		if (p.SkipIfLockedPatterns.Count > 0)
			lines.Add("• May skip " + string.Join(", ", p.SkipIfLockedPatterns) +
				" when another program has them locked, without failing the backup");

		foreach (var a in p.PostBackupActions)
		{
			// Any action type other than WriteIni is described as running a program. TrimEnd
			// removes the trailing space left when Arguments is empty.
			lines.Add(a.ActionType == PostBackupActionType.WriteIni
				? $"• After a {Trigger(a.Trigger)} backup, writes [{a.Section}] {a.Key}={a.Value} to {Where(a)}"
				: $"• After a {Trigger(a.Trigger)} backup, runs {a.Program} {a.Arguments}".TrimEnd());
		}

		// An empty list would leave a bare "What this profile does" heading, so a line is always
		// added.
		if (lines.Count == 0)
			lines.Add("• This profile carries no settings, it only names the kind of system.");

		return lines;
	}

	private static string Trigger(ActionTrigger t) => t switch
	{
		ActionTrigger.OnSuccess => "successful",
		ActionTrigger.OnFailure => "failed",
		_ => "finished",
	};

	private static string Where(ProfileAction a) =>
		a.FilePathCandidates.Count > 0
			? a.FilePathCandidates[0] + (a.FilePathCandidates.Count > 1
				? $" (or {a.FilePathCandidates.Count - 1} other known location(s))" : "")
			: a.FilePath;

	private void BtnApply_Click(object sender, RoutedEventArgs e)
	{
		if (lstProfiles.SelectedItem is not BackupProfile profile) return;

		var result = ProfileApplier.Apply(profile, _config);
		// Applied is set before the prompts because the config has already changed by this point,
		// even if the user declines the suggested folder.
		Applied = true;

		// This must run before the message is built, because it can add to Changes and remove from
		// Warnings.
		OfferSuggestedSource(profile, result);

		string message = result.AnyChanges
			? "Applied \"" + profile.Name + "\":\n\n  • " + string.Join("\n  • ", result.Changes)
			: "\"" + profile.Name + "\" is already fully applied, nothing changed.";

		if (result.Warnings.Count > 0)
			message += "\n\nWorth checking:\n\n  • " + string.Join("\n\n  • ", result.Warnings);

		message += "\n\nNothing is saved until you click Save in Settings.";

		MessageBox.Show(this, message, profile.Name, MessageBoxButton.OK, MessageBoxImage.Information);

		// The Applied indicator for the selected profile depends on _config, which Apply() just changed.
		LstProfiles_SelectionChanged(lstProfiles, null);
	}

	/// <summary>
	/// A profile may name the source folder it is written for, and that folder
	/// may already be on this disk. Offer it, rather than leaving the user to
	/// find it: a profile whose folders never match produces an empty backup,
	/// and one whose selection walks to the wrong place picks out nothing at all.
	/// </summary>
	private void OfferSuggestedSource(BackupProfile profile, ProfileApplyResult result)
	{
		// Only the first suggested folder that exists on this disk is offered. If none exists,
		// nothing is asked and any warning about the expected source folder stays in the result.
		string? found = result.SuggestedSources.FirstOrDefault(System.IO.Directory.Exists);
		if (found == null)
			return;

		string consequence = profile.SelectedFilesByDefault
			? "None of your source folders is there, so this profile would match nothing and the backup would fail."
			: "None of your source folders is there, so this profile's exclusions were written for a different kind of folder.";

		var choice = MessageBox.Show(this,
			$"\"{profile.Name}\" is written for this folder:\n\n    {found}\n\n" +
			(_config.SourceDirectories.Count == 0
				? "No source folder is set yet. Add this one?"
				: consequence +
				  "\n\nAdd it to the source folders? Your existing ones are kept."),
			profile.Name, MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.Yes);

		if (choice != MessageBoxResult.Yes) return;

		// Adding is case-insensitive, so answering Yes twice, or picking a folder that is already
		// listed in different case, never produces a duplicate entry.
		if (!_config.SourceDirectories.Contains(found, StringComparer.OrdinalIgnoreCase))
			_config.SourceDirectories.Add(found);

		result.Changes.Add("Added " + found + " as a source folder");
		// The folder is now among the source folders, so the Apply message drops the warning that
		// said it was missing. This text match must stay in step with the wording of that warning.
		result.Warnings.RemoveAll(w => w.Contains("expects the source folder to be"));
	}

	/// <summary>
	/// Take this profile off this computer. Only shown for the one that is
	/// applied, so there is never a question of what it removes.
	/// </summary>
	private void BtnStopUsing_Click(object sender, RoutedEventArgs e)
	{
		if (lstProfiles.SelectedItem is not BackupProfile profile) return;
		// The button is shown only for the applied profile, but the click is checked again here so
		// it can never remove a profile that is not the active one.
		if (!string.Equals(profile.Id, _config.ActiveProfileId, StringComparison.OrdinalIgnoreCase))
			return;

		// Try it on a copy first, to tell the user what will actually change.
		var preview = ProfileApplier.Remove(profile, ConfigService.Clone(_config));

		string message = preview.AnyChanges
			? "Stop using \"" + profile.Name + "\" on this computer?\n\nThis will:\n\n  • " +
			  string.Join("\n  • ", preview.Changes) +
			  "\n\nAnything you added yourself stays, and so does anything you have changed by hand since applying the profile."
			: "\"" + profile.Name + "\" will stop being named as this computer's profile.\n\nNone of its settings are still in place, so nothing else changes.";

		string? sourceStays = ProfileApplier.ResolveSuggestedSources(profile, userProfile: "")
			.FirstOrDefault(s => _config.SourceDirectories.Contains(s, StringComparer.OrdinalIgnoreCase));
		if (sourceStays != null)
			message += "\n\n" + sourceStays + " stays as a source folder. Remove it in Settings if you no longer want it backed up.";

		var confirm = MessageBox.Show(this,
			message + "\n\nNothing is saved until you click Save in Settings.",
			"Stop using this profile", MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.No);
		if (confirm != MessageBoxResult.Yes) return;

		ProfileApplier.Remove(profile, _config);
		Applied = true;

		// The detail pane depends on _config, which Remove() has just changed.
		LstProfiles_SelectionChanged(lstProfiles, null);
	}

	private void BtnRegister_Click(object sender, RoutedEventArgs e)
	{
		// Seed the editor from the settings already on screen, so the user is
		// editing their real setup rather than a blank recipe. The seed is not
		// saved: it only becomes a profile when they click Save there.
		var editor = new ProfileEditorDialog(_config) { Owner = this };
		if (editor.ShowDialog() != true || editor.Profile == null) return;

		try
		{
			ProfileCatalog.Shared.SaveLocal(editor.Profile);
			// Registering also marks the new profile as this computer's active one. LoadProfiles
			// runs after that, so the new id becomes the selection.
			_config.ActiveProfileId = editor.Profile.Id;
			_config.ActiveProfileName = editor.Profile.Name;
			Applied = true;
			LoadProfiles();

			MessageBox.Show(this,
				"Saved \"" + editor.Profile.Name + "\" as a profile on this computer.\n\n" +
				"Use \"Copy as JSON\" to paste it into a shared profiles.json if you want other machines to pick it up automatically.",
				"Profile saved", MessageBoxButton.OK, MessageBoxImage.Information);
		}
		catch (Exception ex)
		{
			MessageBox.Show(this, "Could not save the profile:\n\n" + ex.Message,
				"Better AutoBackup", MessageBoxButton.OK, MessageBoxImage.Warning);
		}
	}

	private void BtnDelete_Click(object sender, RoutedEventArgs e)
	{
		if (lstProfiles.SelectedItem is not BackupProfile profile) return;
		if (profile.Origin != ProfileOrigin.Local) return;

		var confirm = MessageBox.Show(this,
			"Delete the profile \"" + profile.Name + "\" from this computer?\n\n" +
			"Settings it already applied stay exactly as they are; only the saved recipe goes.",
			"Delete profile", MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.No);
		if (confirm != MessageBoxResult.Yes) return;

		ProfileCatalog.Shared.DeleteLocal(profile.Id);
		LoadProfiles();
	}

	private void BtnCopyJson_Click(object sender, RoutedEventArgs e)
	{
		if (lstProfiles.SelectedItem is not BackupProfile profile) return;

		try
		{
			System.Windows.Clipboard.SetText(ProfileCatalog.ToJson(profile));
			MessageBox.Show(this, "Copied. Paste it into the \"profiles\" array of your shared profiles.json.",
				"Copied to clipboard", MessageBoxButton.OK, MessageBoxImage.Information);
		}
		catch
		{
			MessageBox.Show(this, "Another program is holding the clipboard. Try again in a moment.",
				"Better AutoBackup", MessageBoxButton.OK, MessageBoxImage.Warning);
		}
	}

	private void BtnClose_Click(object sender, RoutedEventArgs e)
	{
		// This returns true only if something was applied, removed or registered, so MainWindow
		// refreshes only when _config changed.
		DialogResult = Applied;
		Close();
	}
}
