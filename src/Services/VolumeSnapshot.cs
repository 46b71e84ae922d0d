using System.Management;

namespace BetterAutoBackup.Services;

/// <summary>
/// One client-accessible shadow copy per local volume of the sources, made through WMI, so files
/// are read from a frozen copy rather than live. Needs Windows and an elevated process.
/// </summary>
public sealed class VolumeSnapshot : IDisposable
{
    // Volume root, such as "C:\", to the shadow copy's ID and device object.
    private readonly Dictionary<string, (string Id, string Device)> _copies = new(StringComparer.OrdinalIgnoreCase);

    public IEnumerable<string> SnapshottedVolumes => _copies.Keys;

    /// <summary>
    /// Null, with the reason in note, when no shadow copy could be made; whatever was made is
    /// released then.
    /// </summary>
    public static VolumeSnapshot? TryCreate(IEnumerable<string> sources, out string note)
    {
        if (!OperatingSystem.IsWindows())
        {
            note = "shadow copies need Windows";
            return null;
        }

        var snapshot = new VolumeSnapshot();
        try
        {
            var volumes = sources
                .Where(Directory.Exists)
                .Select(s => Path.GetPathRoot(Path.GetFullPath(s))!)
                // A network share (\\server\share) has no shadow copy of ours; it is read live.
                .Where(root => !root.StartsWith(@"\\") && new DriveInfo(root).DriveType == DriveType.Fixed)
                .Distinct(StringComparer.OrdinalIgnoreCase);

            foreach (var volume in volumes)
            {
                using var shadowCopy = new ManagementClass("Win32_ShadowCopy");
                using var input = shadowCopy.GetMethodParameters("Create");
                input["Volume"] = volume;
                input["Context"] = "ClientAccessible";
                using var output = shadowCopy.InvokeMethod("Create", input, null);
                var code = Convert.ToUInt32(output["ReturnValue"]);
                if (code != 0)
                    throw new InvalidOperationException($"Win32_ShadowCopy.Create returned {code} for {volume}");

                var id = (string)output["ShadowID"];
                using var created = new ManagementObject($"Win32_ShadowCopy.ID='{id}'");
                created.Get();
                snapshot._copies[volume] = (id, (string)created["DeviceObject"]);
            }

            if (snapshot._copies.Count == 0)
            {
                note = "no source is on a local volume";
                return null;
            }
            note = string.Empty;
            return snapshot;
        }
        catch (Exception ex)
        {
            snapshot.Dispose();
            note = ex.Message;
            return null;
        }
    }

    /// <summary>
    /// C:\x\y becomes the shadow copy's device object plus \x\y; null for a path on a volume
    /// without a copy.
    /// </summary>
    public string? MapPath(string path)
    {
        var full = Path.GetFullPath(path);
        var root = Path.GetPathRoot(full);
        if (string.IsNullOrEmpty(root) || !_copies.TryGetValue(root, out var copy)) return null;
        return copy.Device.TrimEnd('\\') + "\\" + full[root.Length..];
    }

    /// <summary>
    /// Deletes the shadow copies, which reclaims their space.
    /// </summary>
    public void Dispose()
    {
        foreach (var (id, _) in _copies.Values)
        {
            try
            {
                using var copy = new ManagementObject($"Win32_ShadowCopy.ID='{id}'");
                copy.Delete();
            }
            catch
            {
                // Windows deletes an orphaned client-accessible copy only by hand, but a failed
                // delete must not fail the backup.
            }
        }
        _copies.Clear();
    }
}
