using System.Text.Json;
using BetterAutoBackup.Models;

namespace BetterAutoBackup.Services;

/// <summary>
/// Reads and writes the settings file.
/// </summary>
public static class ConfigService
{
    private static readonly JsonSerializerOptions Options = new() { WriteIndented = true };

    /// <summary>
    /// A missing or unreadable file gives the default settings.
    /// </summary>
    public static BackupConfig Load()
    {
        try
        {
            return Padded(JsonSerializer.Deserialize<BackupConfig>(File.ReadAllText(AppPaths.ConfigPath), Options) ?? new BackupConfig());
        }
        catch (Exception)
        {
            return new BackupConfig();
        }
    }

    public static void Save(BackupConfig config) =>
        File.WriteAllText(AppPaths.ConfigPath, JsonSerializer.Serialize(config, Options));

    /// <summary>
    /// A deep copy, by a JSON round trip.
    /// </summary>
    public static BackupConfig Clone(BackupConfig config) =>
        Padded(JsonSerializer.Deserialize<BackupConfig>(JsonSerializer.Serialize(config, Options), Options)!);

    // Settings writes Destinations[0] to [4] directly.
    private static BackupConfig Padded(BackupConfig config)
    {
        while (config.Destinations.Count < 5)
            config.Destinations.Add(new BackupDestination());
        return config;
    }
}
