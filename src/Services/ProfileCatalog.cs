using System.Net.Http;
using System.Text.Json;
using System.Text.Json.Serialization;
using BetterAutoBackup.Models;

namespace BetterAutoBackup.Services;

/// <summary>
/// The profiles on offer: the built-in ones, then the feed's, then this computer's own, a later
/// one replacing an earlier one with the same id.
/// </summary>
public class ProfileCatalog
{
    public static ProfileCatalog Shared { get; } = new();

    private const string BuiltInResource = "BetterAutoBackup.Profiles.profiles.json";

    private static readonly JsonSerializerOptions Json = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        PropertyNameCaseInsensitive = true,
        WriteIndented = true,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        Converters = { new JsonStringEnumConverter() },
    };

    private List<BackupProfile>? _all;

    /// <summary>
    /// Where shared profiles are fetched from; blank for none.
    /// </summary>
    public string FeedUrl { get; set; } = string.Empty;

    /// <summary>
    /// Loaded on first use; Reload reads them again.
    /// </summary>
    public IReadOnlyList<BackupProfile> All
    {
        get
        {
            if (_all == null) Reload();
            return _all!;
        }
    }

    private static string LocalDir => Path.Combine(AppPaths.DataDir, "profiles");

    // The feed's last good text, read when the feed cannot be reached.
    private static string FeedCopyPath => Path.Combine(AppPaths.DataDir, "profile-feed.json");

    public void Reload()
    {
        var byId = new Dictionary<string, BackupProfile>(StringComparer.OrdinalIgnoreCase);
        void Add(IEnumerable<BackupProfile> profiles, ProfileOrigin origin)
        {
            foreach (var profile in profiles.Where(p => !string.IsNullOrWhiteSpace(p.Id)))
            {
                profile.Origin = origin;
                byId[profile.Id] = profile;
            }
        }

        using (var stream = typeof(ProfileCatalog).Assembly.GetManifestResourceStream(BuiltInResource)!)
            Add(JsonSerializer.Deserialize<ProfileList>(stream, Json)!.Profiles, ProfileOrigin.BuiltIn);

        Add(ReadFeed(), ProfileOrigin.Feed);

        if (Directory.Exists(LocalDir))
        {
            foreach (var file in Directory.EnumerateFiles(LocalDir, "*.json"))
            {
                try { Add([JsonSerializer.Deserialize<BackupProfile>(File.ReadAllText(file), Json)!], ProfileOrigin.Local); }
                catch (JsonException) { }   // a file that does not parse is skipped
            }
        }

        _all = byId.Values.ToList();
    }

    private List<BackupProfile> ReadFeed()
    {
        if (string.IsNullOrWhiteSpace(FeedUrl)) return [];
        try
        {
            using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(5) };
            var text = http.GetStringAsync(FeedUrl).GetAwaiter().GetResult();
            var profiles = Parse(text);
            File.WriteAllText(FeedCopyPath, text);
            return profiles;
        }
        catch (Exception)
        {
            try { return File.Exists(FeedCopyPath) ? Parse(File.ReadAllText(FeedCopyPath)) : []; }
            catch (Exception) { return []; }
        }
    }

    private static List<BackupProfile> Parse(string text) =>
        JsonSerializer.Deserialize<ProfileList>(text, Json)?.Profiles ?? [];

    /// <summary>
    /// The profiles any of whose markers holds in that folder.
    /// </summary>
    public List<BackupProfile> DetectFor(string sourceDir)
    {
        if (string.IsNullOrWhiteSpace(sourceDir) || !Directory.Exists(sourceDir)) return [];
        return All.Where(p => p.Detection.AnyOf.Any(m => Holds(m, sourceDir))).ToList();
    }

    public BackupProfile? DetectForAny(IEnumerable<string> sourceDirs) =>
        sourceDirs.SelectMany(DetectFor).FirstOrDefault();

    private static bool Holds(ProfileMarker marker, string dir)
    {
        if (!string.IsNullOrWhiteSpace(marker.File)) return File.Exists(Path.Combine(dir, marker.File));
        if (!string.IsNullOrWhiteSpace(marker.Directory)) return Directory.Exists(Path.Combine(dir, marker.Directory));
        return !string.IsNullOrWhiteSpace(marker.Glob) &&
            Directory.EnumerateFiles(dir).Any(f => Glob.Matches(marker.Glob, Path.GetFileName(f)));
    }

    public void SaveLocal(BackupProfile profile)
    {
        Directory.CreateDirectory(LocalDir);
        File.WriteAllText(Path.Combine(LocalDir, profile.Id + ".json"), ToJson(profile));
        profile.Origin = ProfileOrigin.Local;
    }

    public void DeleteLocal(string id) => File.Delete(Path.Combine(LocalDir, id + ".json"));

    /// <summary>
    /// The profile as it stands in a profiles.json's "profiles" array.
    /// </summary>
    public static string ToJson(BackupProfile profile) => JsonSerializer.Serialize(profile, Json);

    private sealed class ProfileList
    {
        public List<BackupProfile> Profiles { get; set; } = new();
    }
}
