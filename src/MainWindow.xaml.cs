/*
 * Runs the main window: it loads the saved settings, builds a backup engine from them, and starts
 * that engine from the Backup button or from a one-minute timer that allows one run per day. The
 * engine's log and progress events are passed to the UI thread and shown in the log list and
 * progress bar. Saving new settings replaces the engine, so Pause, Cancel and the status line act
 * on the engine built from the current settings.
 */
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Threading;
using BetterAutoBackup.Models;
using BetterAutoBackup.Services;
using BetterAutoBackup.Views;

namespace BetterAutoBackup;

public partial class MainWindow : Window
{
    private readonly ObservableCollection<string> _log = new();
    private readonly DispatcherTimer _scheduleTimer = new() { Interval = TimeSpan.FromMinutes(1) };
    private BackupConfig _config;
    private BackupEngine _engine;

    public MainWindow()
    {
        InitializeComponent();
        lstLog.ItemsSource = _log;
        _config = ConfigService.Load();
        // Set here and again after each settings save, so the shared catalog fetches from the
        // configured feed.
        ProfileCatalog.Shared.FeedUrl = _config.ProfileFeedUrl;
        _engine = CreateEngine();
        _scheduleTimer.Tick += ScheduleTimer_Tick;
        _scheduleTimer.Start();
    }

    /// <summary>
    /// Called at startup and after each settings save; the previous engine is dropped, not reused.
    /// </summary>
    private BackupEngine CreateEngine()
    {
        var engine = new BackupEngine(_config);
        // The engine raises these from worker threads.
        engine.LogGenerated += (_, entry) => Dispatcher.InvokeAsync(() => _log.Add($"{entry.Time:HH:mm:ss}  {entry.Message}"));
        engine.ProgressChanged += (_, args) => Dispatcher.InvokeAsync(() => ShowProgress(args));
        return engine;
    }

    private async void BtnBackup_Click(object sender, RoutedEventArgs e) => await RunBackupAsync();

    private async Task RunBackupAsync()
    {
        // Keeps a click and a timer tick from starting a second run over one already going.
        if (_engine.IsRunning) return;
        SetRunning(true);
        // Off the UI thread: scanning and comparing run synchronously inside the engine.
        await Task.Run(_engine.RunBackupAsync);
        // Once the engine returns, the buttons are restored and the run's summary is shown.
        SetRunning(false);
        ShowLastStatus();
    }

    private void SetRunning(bool running)
    {
        if (running) logo.StartBackupAnimation();
        else logo.StopBackupAnimation();
        btnBackup.IsEnabled = btnSettings.IsEnabled = !running;
        btnPause.IsEnabled = btnCancel.IsEnabled = running;
        // Without this, a run that ended while paused would leave the label reading Resume.
        btnPause.Content = "Pause";
    }

    private void BtnPause_Click(object sender, RoutedEventArgs e)
    {
        if (_engine.IsPaused) _engine.Resume();
        else _engine.Pause();
        // The label is read back from the engine, so it shows the state the engine actually took.
        btnPause.Content = _engine.IsPaused ? "Resume" : "Pause";
    }

    private void BtnCancel_Click(object sender, RoutedEventArgs e) => _engine.Cancel();

    private void BtnSettings_Click(object sender, RoutedEventArgs e)
    {
        if (_engine.IsRunning) return;
        // No scheduled run starts while the settings are being edited.
        _scheduleTimer.Stop();
        try
        {
            var dlg = new SettingsDialog(_config) { Owner = this };
            if (dlg.ShowDialog() != true) return;
            _config = dlg.Config;
            ConfigService.Save(_config);
            ProfileCatalog.Shared.FeedUrl = _config.ProfileFeedUrl;
            // A fresh engine so later runs use the settings just saved.
            _engine = CreateEngine();
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, "Could not save the settings:\n\n" + ex.Message,
                "Better AutoBackup", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
        finally
        {
            _scheduleTimer.Start();
        }
    }

    private void ShowProgress(BackupProgressEventArgs p)
    {
        // At least 1, so a run reporting 0 files still gives the bar a range: Maximum 1, Value 0.
        progress.Maximum = Math.Max(1, p.TotalFiles);
        progress.Value = p.ProcessedFiles;
        var text = $"{p.Phase}: {p.ProcessedFiles:N0} of {p.TotalFiles:N0} files";
        // Bytes per second to MB: 5242880 gives 5.0 MB/s.
        if (p.BytesPerSecond > 0) text += $", {p.BytesPerSecond / 1048576:N1} MB/s";
        if (p.Remaining is TimeSpan left) text += $", about {left:hh\\:mm\\:ss} left";
        txtProgress.Text = text;
    }

    private void ShowLastStatus()
    {
        // Nothing is shown until a run has finished and left a status.
        if (_engine.LastStatus is not RunStatus s) return;
        // Cancelled is checked first, so a cancelled run reads as cancelled whatever Success
        // holds.
        var outcome = s.Cancelled ? "was cancelled" : s.Success ? "succeeded" : "had failures";
        txtStatus.Text = $"The backup at {s.CompletedAt:g} {outcome}: {s.CopiedFiles:N0} file(s) copied, " +
            $"{s.FailedFiles:N0} failed, {s.SkippedLockedFiles:N0} skipped while locked." +
            (string.IsNullOrEmpty(s.RecordingIssue) ? "" : $" Not recorded: {s.RecordingIssue}.");
    }

    // The daily run: once a day, from BackupHour on, the date kept in the last-run file.
    private async void ScheduleTimer_Tick(object? sender, EventArgs e)
    {
        // The same text form is written to the last-run file, so the check below compares plain
        // strings.
        var today = DateTime.Today.ToString("yyyy-MM-dd");
        // With BackupHour 22, ticks before 22:00 return here and the first tick after starts the
        // day's run.
        if (!_config.BackupEnabled || DateTime.Now.Hour < _config.BackupHour || _engine.IsRunning) return;
        if (File.Exists(AppPaths.LastRunPath) && File.ReadAllText(AppPaths.LastRunPath).Trim() == today) return;
        // Written before the run starts, so a failed or cancelled run still counts for today and
        // later ticks skip.
        File.WriteAllText(AppPaths.LastRunPath, today);
        await RunBackupAsync();
    }
}
