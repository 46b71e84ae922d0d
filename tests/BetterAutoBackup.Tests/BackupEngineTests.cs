using System.Text.Json;
using BetterAutoBackup.Models;
using BetterAutoBackup.Services;

namespace BetterAutoBackup.Tests;

/// <summary>
/// End-to-end runs of BackupEngine in a temporary folder. The checks cover the engine's events, the
/// copied files and the records under AppPaths.
/// </summary>
public class BackupEngineTests : TempFolder
{
    private readonly List<BackupLogEntry> _log = new();

    /// <summary>
    /// Fills the first destination slots of the default config, which has five. A sixth path would
    /// be out of range.
    /// </summary>
    private BackupConfig Config(string source, params string[] destinations)
    {
        var config = new BackupConfig { SourceDirectories = { source } };
        for (int i = 0; i < destinations.Length; i++)
            config.Destinations[i].Path = destinations[i];
        return config;
    }

    private async Task<(BackupEngine Engine, bool Success)> Run(BackupConfig config, Action<BackupEngine, BackupLogEntry>? onLog = null)
    {
        var engine = new BackupEngine(config);
        // Stays null unless BackupCompleted fires, so a run that ends without raising it fails the
        // assert below.
        bool? completed = null;
        engine.LogGenerated += (_, entry) =>
        {
            // Locked because the engine logs from parallel copies.
            lock (_log) _log.Add(entry);
            onLog?.Invoke(engine, entry);
        };
        engine.BackupCompleted += (_, ok) => completed = ok;
        await engine.RunBackupAsync();
        Assert.NotNull(completed);
        return (engine, completed!.Value);
    }

    /// <summary>
    /// Returns the paths from "Copied: " lines with forward slashes, sorted ordinally. Uppercase
    /// sorts before lowercase, so "RxImages/..." comes before "a.BTR".
    /// </summary>
    private List<string> Copied() => _log.Where(e => e.Message.StartsWith("Copied: "))
        .Select(e => e.Message["Copied: ".Length..].Replace('\\', '/')).Order(StringComparer.Ordinal).ToList();

    [Fact]
    public async Task FullRun_MirrorsIntoEveryDestinationAndTheWeekdayFolder_AndRecordsTheRun()
    {
        var source = Dir("src/Shop");
        Write("src/Shop/a.txt");
        Write("src/Shop/sub/b.txt");
        Write("src/Shop/sub/bin/c.txt");
        Write("src/Shop/bin/d.txt");
        var config = Config(source, Path.Combine(Root, "d1"), Path.Combine(Root, "d2"));
        config.ExternalDriveDestination.Path = Path.Combine(Root, "ext");
        config.ExcludedDirectories.Add("bin");

        var (engine, success) = await Run(config);

        Assert.True(success);
        // The external drive gets a folder named for today's weekday in capitals, such as MONDAY.
        var day = DateTime.Now.DayOfWeek.ToString().ToUpperInvariant();
        foreach (var copy in new[] { "d1/Shop", "d2/Shop", $"ext/{day}/Shop" })
        {
            var files = Directory.GetFiles(Path.Combine(Root, copy), "*", SearchOption.AllDirectories)
                .Select(f => Path.GetRelativePath(Path.Combine(Root, copy), f).Replace('\\', '/')).Order();
            // bin is excluded at any depth: both bin/d.txt and sub/bin/c.txt stay out.
            Assert.Equal(["a.txt", "sub/b.txt"], files);
        }
        // The copy keeps the source's last-write time.
        Assert.Equal(File.GetLastWriteTime(Path.Combine(source, "a.txt")), File.GetLastWriteTime(Path.Combine(Root, "d1/Shop/a.txt")));

        Assert.Contains("Result: SUCCESS", File.ReadAllText(AppPaths.ResultsLogPath));
        var status = JsonSerializer.Deserialize<RunStatus>(File.ReadAllText(AppPaths.StatusPath))!;
        Assert.True(status.Success);
        // Two files into each of three copies gives 6.
        Assert.Equal(6, status.CopiedFiles);
        Assert.Equal(6, engine.LastStatus!.CopiedFiles);
        var runLog = File.ReadAllText(Path.Combine(AppPaths.LogsDir, $"backup-{DateTime.Now:yyyyMMdd}.log"));
        Assert.Contains("[Success] Backup completed successfully!", runLog);
    }

    [Fact]
    public async Task NextRun_CopiesOnlyChangedAndAlwaysCopyFiles_AndForgetsFilesGoneFromTheSource()
    {
        var source = Dir("src/Shop");
        Write("src/Shop/keep.txt");
        Write("src/Shop/change.txt");
        Write("src/Shop/index.db");
        var gone = Write("src/Shop/gone.txt");
        // Kept so the file can be recreated later with the same date.
        var goneTime = File.GetLastWriteTime(gone);
        // A second source into the same destination must keep its own manifest.
        var office = Dir("src/Office");
        Write("src/Office/memo.txt");
        Write("src/Office/plan.txt");
        var config = Config(source, Path.Combine(Root, "d1"));
        config.SourceDirectories.Add(office);
        config.AlwaysCopyPatterns.Add("*.db");

        Assert.True((await Run(config)).Success);
        Assert.Equal(["change.txt", "gone.txt", "index.db", "keep.txt", "memo.txt", "plan.txt"], Copied());

        _log.Clear();
        File.WriteAllText(Path.Combine(source, "change.txt"), "changed");
        File.WriteAllText(Path.Combine(office, "plan.txt"), "changed");
        File.Delete(gone);
        Assert.True((await Run(config)).Success);
        // keep.txt and memo.txt are unchanged and skipped. index.db matches *.db and is copied on
        // every run.
        Assert.Equal(["change.txt", "index.db", "plan.txt"], Copied());

        // The same file, size and date as before: copied again only because the manifest forgot it.
        _log.Clear();
        Write("src/Shop/gone.txt");
        File.SetLastWriteTime(gone, goneTime);
        Assert.True((await Run(config)).Success);
        Assert.Equal(["gone.txt", "index.db"], Copied());
    }

    [Fact]
    public async Task SelectedFilesOnly_CopiesWhatTheRulesPick_AndRulesMatchingNothingFailTheDestination()
    {
        var source = Dir("src/Shop");
        foreach (var file in new[] { "a.BTR", "b.txt", "sub/c.BTR", "RxImages/x/img.png", "deep/er/notes.xlsx", "other/y.txt" })
            Write("src/Shop/" + file);
        var config = Config(source, Path.Combine(Root, "d1"));
        config.Destinations[0].FullBackup = false;
        config.Selection = new SelectionRules { TopLevelPatterns = { "*.BTR" }, Folders = { "RxImages" }, RecursivePatterns = { "*.xlsx" } };

        Assert.True((await Run(config)).Success);
        // b.txt and other/y.txt match no rule. *.BTR applies only at the top, so sub/c.BTR is left
        // out. RxImages takes its whole tree, and *.xlsx matches at any depth.
        Assert.Equal(["RxImages/x/img.png", "a.BTR", "deep/er/notes.xlsx"], Copied());

        config.Selection = new SelectionRules { TopLevelPatterns = { "*.none" } };
        var (engine, success) = await Run(config);
        // A selection that picks nothing fails its destination, and with it the run.
        Assert.False(success);
        Assert.Contains(engine.LastStatus!.Failures, f => f.StartsWith("Destination 1 failed"));
    }

    [Fact]
    public async Task LockedFile_FailsTheRun_UnlessASkipIfLockedPatternNamesIt()
    {
        var source = Dir("src/Shop");
        Write("src/Shop/ok.txt");
        var held = Write("src/Shop/open.db");
        var config = Config(source, Path.Combine(Root, "d1"));

        // FileShare.None keeps open.db unreadable for both runs inside this block.
        using (new FileStream(held, FileMode.Open, FileAccess.ReadWrite, FileShare.None))
        {
            var (engine, success) = await Run(config);
            Assert.False(success);
            var uncopied = Assert.Single(engine.UncopiedFiles);
            Assert.Equal("open.db", uncopied.RelativePath);
            Assert.False(uncopied.Tolerated);
            Assert.Equal(1, engine.LastStatus!.FailedFiles);
            Assert.Contains("[FAILED] open.db", File.ReadAllText(AppPaths.ResultsLogPath));

            config.SkipIfLockedPatterns.Add("*.db");
            (engine, success) = await Run(config);
            Assert.True(success);
            // The tolerated skip is still counted in SkippedLockedFiles, but the run succeeds.
            Assert.Equal(1, engine.ToleratedSkipCount);
            Assert.Equal(1, engine.LastStatus!.SkippedLockedFiles);
        }
    }

    [Fact]
    public async Task PostBackupActions_WriteTheIniValue_RunTheProgram_AndObeyTheirTrigger()
    {
        var source = Dir("src/Shop");
        Write("src/Shop/a.txt");
        var ini = Path.Combine(Root, "app.ini");
        var config = Config(source, Path.Combine(Root, "d1"));
        config.PostBackupActions.Add(new PostBackupAction
        {
            Name = "stamp", ActionType = PostBackupActionType.WriteIni, Trigger = ActionTrigger.OnSuccess,
            FilePath = ini, Section = "Backup", Key = "Last", Value = "{result} {SourceDir} {DATE}",
        });
        config.PostBackupActions.Add(new PostBackupAction
        {
            Name = "alarm", ActionType = PostBackupActionType.WriteIni, Trigger = ActionTrigger.OnFailure,
            FilePath = ini, Section = "Backup", Key = "Failed", Value = "yes",
        });
        config.PostBackupActions.Add(new PostBackupAction
        {
            Name = "tool", ActionType = PostBackupActionType.RunProgram, Program = "dotnet", Arguments = "--version",
        });

        Assert.True((await Run(config)).Success);

        var text = File.ReadAllText(ini);
        // Lower-case {result} and upper-case {DATE} both expand. {DATE} becomes yyyy-MM-dd.
        Assert.Contains($"Last=Success {source} {DateTime.Now:yyyy-MM-dd}", text);
        // The OnFailure action did not run after a successful run.
        Assert.DoesNotContain("Failed=", text);
        // The RunProgram action, given no Trigger, still ran after this successful run.
        Assert.Contains(_log, e => e.Message == "[tool] 'dotnet' exited with code 0");
    }

    [Fact]
    public async Task CancelDuringARun_EndsItCancelledNotSuccessful()
    {
        var source = Dir("src/Shop");
        for (int i = 0; i < 20; i++) Write($"src/Shop/f{i:00}.txt");
        var config = Config(source, Path.Combine(Root, "d1"));
        // One copy at a time, so the cancel from the first "Copied: " line stops the run before
        // all 20 files.
        config.MaxParallelCopies = 1;

        var (engine, success) = await Run(config, (e, entry) =>
        {
            if (entry.Message.StartsWith("Copied: ")) e.Cancel();
        });

        Assert.False(success);
        Assert.True(engine.LastStatus!.Cancelled);
        Assert.True(engine.LastStatus.CopiedFiles < 20);
        Assert.Contains("Result: FAILED", File.ReadAllText(AppPaths.ResultsLogPath));

        // A cancel while the loop waits for a slot still waits for the copy in flight, which then
        // lands, counted and recorded, so the next run copies only the other file.
        var locked = Dir("src/Locked");
        // Both files are held so the single slot stays busy retrying until the delayed cancel
        // releases them.
        var held = new[] { Write("src/Locked/a.db"), Write("src/Locked/b.db") }
            .Select(f => new FileStream(f, FileMode.Open, FileAccess.ReadWrite, FileShare.None)).ToList();
        config = Config(locked, Path.Combine(Root, "d2"));
        config.MaxParallelCopies = 1;
        (engine, success) = await Run(config, (e, entry) =>
        {
            // Cancels a second after scanning, off the log handler's thread, while a copy is in
            // flight. Releasing the locks then lets that copy finish.
            if (entry.Message.StartsWith("Scanned ")) _ = Task.Delay(1000).ContinueWith(_ =>
            {
                e.Cancel();
                held.ForEach(h => h.Dispose());
            });
        });
        Assert.False(success);
        Assert.Equal((true, 1), (engine.LastStatus!.Cancelled, engine.LastStatus.CopiedFiles));
        Assert.Equal(1, (await Run(config)).Engine.LastStatus!.CopiedFiles);
    }

    [Fact]
    public async Task ARunIsRefused_ForADestinationInsideItsSource_AMissingSource_OrNoDestination()
    {
        var source = Dir("src/Shop");
        Write("src/Shop/a.txt");
        var missing = Path.Combine(Root, "src/Missing");

        var (engine, success) = await Run(Config(source, Path.Combine(source, "backup")));
        Assert.False(success);
        // The run is refused before anything is written, so no backup folder appears inside the
        // source.
        Assert.False(Directory.Exists(Path.Combine(source, "backup")));
        Assert.Equal(0, engine.LastStatus!.CopiedFiles);

        var config = Config(missing, Path.Combine(Root, "d1"));
        config.SourceDirectories.Add(source);
        (engine, success) = await Run(config);
        Assert.False(success);
        // A missing source fails the run, but the other source is still copied.
        Assert.Equal([$"Source not accessible: {missing}"], engine.LastStatus!.Failures);
        Assert.True(File.Exists(Path.Combine(Root, "d1/Shop/a.txt")));

        (engine, success) = await Run(Config(source));
        Assert.False(success);
        Assert.Equal(["No backup destinations configured"], engine.LastStatus!.Failures);
    }

    [Fact]
    public async Task ARecordThatCannotBeWritten_IsReportedWithoutFailingTheBackup()
    {
        var source = Dir("src/Shop");
        Write("src/Shop/a.txt");
        // A folder where a file should be makes both writes fail.
        Directory.CreateDirectory(AppPaths.StatusPath);
        Directory.CreateDirectory(AppPaths.ResultsLogPath);

        var (engine, success) = await Run(Config(source, Path.Combine(Root, "d1")));

        Assert.True(success);
        // Lists the results log first, then the status, separated by a comma.
        Assert.Equal("BackupResults.log, the last-run status", engine.LastStatus!.RecordingIssue);
        Assert.Contains(_log, e => e.Level == LogLevel.Warning && e.Message.Contains("could not be fully recorded"));
    }
}
