/*
 * Exercises profile handling: the catalog merging built-in, feed and local profiles and spotting a
 * profile from the files in a source folder; ProfileApplier putting a profile's settings into a
 * config and taking them back out; and capturing a config as a saved local profile. The catalog is
 * one shared instance, so the constructor clears its feed URL before each test.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
using BetterAutoBackup.Models;
using BetterAutoBackup.Services;

namespace BetterAutoBackup.Tests;

public class ProfileTests : TempFolder
{
    private static readonly ProfileCatalog Catalog = ProfileCatalog.Shared;

    public ProfileTests() => Catalog.FeedUrl = string.Empty;

    // Serves one feed text on 127.0.0.1 until disposed.
    private static HttpListener ServeFeed(string json, out string url)
    {
        // Port 0 makes the system pick a free port; the probe is stopped so that the HttpListener
        // can bind that port.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        url = $"http://127.0.0.1:{((IPEndPoint)probe.LocalEndpoint).Port}/profiles.json";
        probe.Stop();
        var listener = new HttpListener { Prefixes = { url[..(url.LastIndexOf('/') + 1)] } };
        listener.Start();
        _ = Task.Run(async () =>
        {
            while (listener.IsListening)
            {
                var context = await listener.GetContextAsync();
                var body = Encoding.UTF8.GetBytes(json);
                await context.Response.OutputStream.WriteAsync(body);
                context.Response.Close();
            }
        });
        return listener;
    }

    [Fact]
    public void Catalog_ReadsBuiltInFeedAndLocalProfiles_KeepsTheFeed_AndDetectsByFileFolderAndGlob()
    {
        Write("data/profiles/mine.json", """{ "id": "mine", "name": "Mine", "detection": { "anyOf": [ { "file": "mine.exe" } ] } }""");
        // This file is not JSON; the expected names below leave it out, so Reload skips it rather
        // than failing.
        Write("data/profiles/broken.json", "{ nope");
        // The feed repeats the local id "mine" and carries BTR-RXIMAGES. The expected list shows
        // the local file winning over the feed, and no built-in entry alongside "Feed BTR".
        const string feed = """
            { "profiles": [
              { "id": "shared", "name": "Shared" },
              { "id": "mine", "name": "Feed version of mine" },
              { "id": "BTR-RXIMAGES", "name": "Feed BTR" } ] }
            """;
        // Disposing the listener right after Reload leaves the feed unreachable for the next
        // Reload.
        using (ServeFeed(feed, out var url))
        {
            Catalog.FeedUrl = url;
            Catalog.Reload();
        }
        Assert.Equal(["Feed BTR/From the profile feed", "Mine/On this computer", "Shared/From the profile feed"],
            Catalog.All.Select(p => $"{p.Name}/{p.OriginLabel}").Order());

        // The feed is down: its last good copy is read instead.
        Catalog.Reload();
        Assert.Contains(Catalog.All, p => p.Id == "shared" && p.Origin == ProfileOrigin.Feed);

        // Without a feed URL a built-in profile is back, and the test expects exactly one.
        Catalog.FeedUrl = string.Empty;
        Catalog.Reload();
        var builtIn = Assert.Single(Catalog.All, p => p.Origin == ProfileOrigin.BuiltIn);
        // Detection clues: a DATA.BTR file and an RxImages folder for the built-in profile, and
        // mine.exe for the local one; mine.txt matches none of them.
        Write("btr/DATA.BTR");
        Dir("images/RxImages");
        Write("app/mine.exe");
        Write("none/mine.txt");
        Assert.Equal([builtIn], Catalog.DetectFor(Path.Combine(Root, "btr")));
        Assert.Equal([builtIn], Catalog.DetectFor(Path.Combine(Root, "images")));
        // The first source matches nothing, so the local profile is found through the second.
        Assert.Equal("mine", Catalog.DetectForAny([Path.Combine(Root, "none"), Path.Combine(Root, "app")])!.Id);
        Assert.Empty(Catalog.DetectFor(Path.Combine(Root, "none")));
        Assert.Null(Catalog.DetectForAny([Path.Combine(Root, "missing")]));
    }

    /// <summary>
    /// The expected source differs from the real one so that Apply raises the mismatch warning, and
    /// "CACHE" differs only in case from the config's own "cache".
    /// </summary>
    private static BackupProfile Profile(string expectedSource) => new()
    {
        Id = "shop", Name = "Shop",
        SuggestedSources = { expectedSource },
        ExcludedDirectories = { "Logs", "CACHE" },
        AlwaysCopyPatterns = { "*.idx" },
        SkipIfLockedPatterns = { "*.lck" },
        Selection = new SelectionRules { TopLevelPatterns = { "*.dat" } },
        SelectedFilesByDefault = true,
        PostBackupActions =
        {
            new ProfileAction
            {
                // The first candidate path does not exist, so app.ini is expected. The "lost"
                // action names a missing file, which is kept but warned about.
                Name = "stamp", ActionType = PostBackupActionType.WriteIni, Section = "Backup", Key = "Last", Value = "{Date}",
                FilePathCandidates = { "{source}/missing.ini", "{source}/app.ini" },
            },
            new ProfileAction { Name = "notify", ActionType = PostBackupActionType.RunProgram, Program = "notify.exe", Arguments = "{Result}" },
            new ProfileAction { Name = "lost", ActionType = PostBackupActionType.WriteIni, Section = "S", Key = "K", FilePath = "{source}/lost.ini" },
        },
    };

    [Fact]
    public void ApplyThenRemove_ChangesOnlyWhatTheProfileOwns_AndASecondApplyChangesNothing()
    {
        var source = Dir("shop");
        var ini = Write("shop/app.ini");
        var expected = Dir("expected");
        // The config already excludes "cache", so the profile's "CACHE" is not added again,
        // leaving cache and Logs.
        var config = new BackupConfig { SourceDirectories = { source }, ExcludedDirectories = { "cache" } };
        config.Destinations[0].Path = Path.Combine(Root, "d1");
        // Destination 1 is full by the user's choice and stays full after Apply; destination 0
        // turns incremental on Apply and returns to full on Remove.
        config.Destinations[1].FullBackup = true;
        var profile = Profile(expected);

        var result = ProfileApplier.Apply(profile, config);

        Assert.Equal(["cache", "Logs"], config.ExcludedDirectories);
        Assert.Equal(["*.idx"], config.AlwaysCopyPatterns);
        Assert.Equal(["*.lck"], config.SkipIfLockedPatterns);
        Assert.Equal(["*.dat"], config.Selection.TopLevelPatterns);
        Assert.False(config.Destinations[0].FullBackup);
        Assert.True(config.Destinations[1].FullBackup);
        Assert.Equal([ini, "notify.exe", Path.Combine(source, "lost.ini")],
            config.PostBackupActions.Select(a => a.ActionType == PostBackupActionType.WriteIni ? a.FilePath.Replace('/', Path.DirectorySeparatorChar) : a.Program));
        Assert.Equal(8, result.Changes.Count);
        Assert.Equal([expected], result.SuggestedSources);
        Assert.Contains(result.Warnings, w => w.StartsWith("This profile expects the source folder to be " + expected));
        Assert.Contains(result.Warnings, w => w.Contains("lost.ini, which was not found"));
        Assert.Equal(("shop", "Shop"), (config.ActiveProfileId, config.ActiveProfileName));

        // A second Apply finds everything already in place and reports no changes.
        Assert.Empty(ProfileApplier.Apply(profile, config).Changes);

        // The user's own edits after applying stay when the profile is removed.
        config.PostBackupActions[0].Value = "mine";
        config.ExcludedDirectories.Add("own");

        // Remove keeps the user's "own" exclusion and the stamp action whose value was edited,
        // drops the untouched actions, and clears the active profile.
        result = ProfileApplier.Remove(profile, config);

        Assert.Equal(["own"], config.ExcludedDirectories);
        Assert.Empty(config.AlwaysCopyPatterns);
        Assert.Empty(config.SkipIfLockedPatterns);
        Assert.True(config.Selection.IsEmpty);
        Assert.True(config.Destinations[0].FullBackup);
        Assert.Equal("mine", Assert.Single(config.PostBackupActions).Value);
        Assert.Equal(("", ""), (config.ActiveProfileId, config.ActiveProfileName));
        Assert.Equal(8, result.Changes.Count);
    }

    [Fact]
    public void RegisterAProfile_SuggestsClues_CapturesTheSetup_SavesListsAndDeletesIt()
    {
        var source = Dir("shop");
        foreach (var file in new[] { "z.txt", "c.dat", "b.ini", "a.exe" }) Write("shop/" + file);
        Assert.Empty(ProfileApplier.SuggestDetection("").AnyOf);
        var detection = ProfileApplier.SuggestDetection(source);
        // Of the four files, z.txt is not offered as a clue, and the rest come back sorted by
        // name.
        Assert.Equal(["a.exe", "b.ini", "c.dat"], detection.AnyOf.Select(m => m.File));

        var config = new BackupConfig
        {
            SourceDirectories = { source }, ExcludedDirectories = { "tmp" },
            Selection = new SelectionRules { Folders = { "RxImages" } },
            PostBackupActions = { new PostBackupAction { Name = "stamp", ActionType = PostBackupActionType.WriteIni, FilePath = "{source}/app.ini" } },
        };
        var profile = ProfileApplier.CaptureFrom(config, "my-shop", "My shop", "Vendor", "Desc", detection);
        Catalog.SaveLocal(profile);
        Assert.Contains("\"actionType\": \"WriteIni\"", ProfileCatalog.ToJson(profile));

        Catalog.Reload();
        var saved = Assert.Single(Catalog.All, p => p.Id == "my-shop");
        Assert.Equal(ProfileOrigin.Local, saved.Origin);
        // Equal JSON after saving and reloading shows that the saved file keeps every field, with
        // the {source} placeholder left unexpanded.
        Assert.Equal(ProfileCatalog.ToJson(profile), ProfileCatalog.ToJson(saved));
        Assert.Equal([source], saved.SuggestedSources);
        Assert.Equal("{source}/app.ini", saved.PostBackupActions[0].FilePath);
        Assert.Contains(saved, Catalog.DetectFor(source));

        Catalog.DeleteLocal("my-shop");
        Catalog.Reload();
        Assert.DoesNotContain(Catalog.All, p => p.Id == "my-shop");
    }
}
