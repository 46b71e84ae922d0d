using BetterAutoBackup.Services;

// AppPaths and ProfileCatalog.Shared are process-wide, so the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace BetterAutoBackup.Tests;

/// <summary>
/// A temporary folder of a test's own, holding its data folder ("data") and whatever it makes.
/// </summary>
public abstract class TempFolder : IDisposable
{
    protected readonly string Root = Path.Combine(Path.GetTempPath(), "bab-" + Guid.NewGuid().ToString("N"));

    protected TempFolder()
    {
        AppPaths.UseTestDataDir(Path.Combine(Root, "data"));
    }

    /// <summary>
    /// Writes a file under Root, making its folders, and returns its full path.
    /// </summary>
    protected string Write(string relativePath, string text = "x")
    {
        var path = Path.Combine(Root, relativePath);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, text);
        return path;
    }

    protected string Dir(string relativePath) => Directory.CreateDirectory(Path.Combine(Root, relativePath)).FullName;

    public void Dispose()
    {
        try { Directory.Delete(Root, recursive: true); } catch (IOException) { }
    }
}
