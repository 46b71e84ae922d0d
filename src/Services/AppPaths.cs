using System.IO;

namespace BetterAutoBackup.Services;

/// <summary>
/// Where BetterAutoBackup keeps its files.
///
/// The folder is <c>%ProgramData%\BetterAutoBackup</c> when it is writable, otherwise the
/// per-user local application data folder, and as a last resort the temp folder.
/// </summary>
public static class AppPaths
{
    /// <summary>Test-only override.</summary>
    private static string? _testOverride;

    /// <summary>
    /// A test directory, once set, wins over the resolved folder.
    /// </summary>
    public static string DataDir => _testOverride ?? Resolved;

    internal static void UseTestDataDir(string dir)
    {
        Directory.CreateDirectory(dir);
        _testOverride = dir;
    }

    public static string ConfigPath => Path.Combine(DataDir, "BetterAutoBackup.json");

    public static string ResultsLogPath => Path.Combine(DataDir, "BackupResults.log");

    public static string StatusPath => Path.Combine(DataDir, "last-status.json");

    public static string LastRunPath => Path.Combine(DataDir, "last-run.txt");

    /// <summary>
    /// The subfolder is created on every access, so callers can write into it at once.
    /// </summary>
    public static string ManifestsDir => EnsureSub("manifests");

    public static string LogsDir => EnsureSub("logs");

    /// <summary>Resolved once per process.</summary>
    private static readonly string Resolved = ResolveDataDir();

    /// <summary>
    /// This runs during type initialization, so the candidate folders are probed even when a test
    /// override is used later.
    /// </summary>
    private static string ResolveDataDir()
    {
        // Shared location first; fall back to the per-user profile only when the
        // shared one is not writable for this account.
        string[] candidates =
        {
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                "BetterAutoBackup"),
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "BetterAutoBackup")
        };

        // The first candidate that passes a create, write and delete probe wins. CreateDirectory
        // alone succeeds on an existing folder this account may not be able to write to.
        foreach (string dir in candidates)
        {
            try
            {
                Directory.CreateDirectory(dir);
                string probe = Path.Combine(dir, ".write-test");
                File.WriteAllText(probe, string.Empty);
                File.Delete(probe);
                return dir;
            }
            catch
            {
                // Not writable here, try the next candidate.
            }
        }

        // Last resort. Better than throwing before the window can even open.
        string tempFallback = Path.Combine(Path.GetTempPath(), "BetterAutoBackup");
        // The temp folder is used without a write probe.
        Directory.CreateDirectory(tempFallback);
        return tempFallback;
    }

    private static string EnsureSub(string name)
    {
        string dir = Path.Combine(DataDir, name);
        Directory.CreateDirectory(dir);
        return dir;
    }

    /// <summary>
    /// Appends a crash report to a dated file in the logs folder.
    /// </summary>
    public static void WriteCrashLog(string source, Exception? ex)
    {
        // Every failure is swallowed, so logging a crash never throws from inside a crash handler.
        try
        {
            // There is one file per local day, and reports from the same day are appended to it.
            string path = Path.Combine(LogsDir, $"crash-{DateTime.Now:yyyyMMdd}.log");
            File.AppendAllText(path,
                $"=== {DateTime.Now:yyyy-MM-dd HH:mm:ss}, {source} ==={Environment.NewLine}" +
                $"{ex}{Environment.NewLine}{Environment.NewLine}");
        }
        catch
        {
            // Nothing useful remains to report it to.
        }
    }
}
