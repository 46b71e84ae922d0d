/*
 * Checks that a config survives saving, loading and cloning with every field intact, and that
 * loading falls back to defaults when the config file is absent or is not JSON. Each test gets its
 * own data folder from TempFolder, so no earlier file is read.
 */
using System.Text.Json;
using BetterAutoBackup.Models;
using BetterAutoBackup.Services;

namespace BetterAutoBackup.Tests;

public class ConfigServiceTests : TempFolder
{
    [Fact]
    public void SaveLoadAndClone_KeepEveryField_WithFiveDestinations()
    {
        // Nearly every field holds a non-default value, but only one destination is given, so the
        // checks cover both field fidelity and the list coming back with five.
        var config = new BackupConfig
        {
            SourceDirectories = { @"C:\Shop" },
            Destinations = [new BackupDestination { Path = @"D:\Backup", FullBackup = false }],
            ExternalDriveDestination = { Path = @"E:\", FullBackup = false },
            ExcludedDirectories = { "bin" },
            Selection = new SelectionRules { TopLevelPatterns = { "*.BTR" }, Folders = { "RxImages" }, RecursivePatterns = { "*.xlsx" } },
            AlwaysCopyPatterns = { "*.db" },
            SkipIfLockedPatterns = { "*.lck" },
            PostBackupActions = { new PostBackupAction { Name = "n", ActionType = PostBackupActionType.RunProgram, Trigger = ActionTrigger.OnFailure, Program = "p", Arguments = "a" } },
            MaxParallelCopies = 7, BackupEnabled = true, BackupHour = 22, PrintResultAfterBackup = true, AutoUpdate = true,
            ProfileFeedUrl = "http://127.0.0.1/feed", ActiveProfileId = "id", ActiveProfileName = "name",
        };

        ConfigService.Save(config);
        var loaded = ConfigService.Load();
        var clone = ConfigService.Clone(config);

        Assert.Equal(5, loaded.Destinations.Count);
        Assert.Equal(5, clone.Destinations.Count);
        // One given plus four default destinations makes five, so the serialized JSON of the
        // original can then be compared whole against the loaded copy and the clone.
        config.Destinations.AddRange(Enumerable.Range(0, 4).Select(_ => new BackupDestination()));
        Assert.Equal(JsonSerializer.Serialize(config), JsonSerializer.Serialize(loaded));
        Assert.Equal(JsonSerializer.Serialize(config), JsonSerializer.Serialize(clone));
        // The original keeping its single folder shows that the clone has its own Selection lists.
        clone.Selection.Folders.Add("more");
        Assert.Single(config.Selection.Folders);
    }

    [Fact]
    public void Load_GivesTheDefaults_WhenTheFileIsMissingOrUnreadable()
    {
        Assert.Equal(5, ConfigService.Load().Destinations.Count);

        File.WriteAllText(AppPaths.ConfigPath, "{ not json");
        var config = ConfigService.Load();
        Assert.Equal(5, config.Destinations.Count);
        Assert.Equal(4, config.MaxParallelCopies);
    }
}
