/*
 * Carries one snapshot of backup progress: file and byte counts, elapsed time, phase and the file
 * being copied. It also derives a transfer rate and a remaining-time estimate from those values.
 */
namespace BetterAutoBackup.Services;

public class BackupProgressEventArgs : EventArgs
{
    public int TotalFiles { get; init; }

    public int ProcessedFiles { get; init; }

    public int CopiedFiles { get; init; }

    public int SkippedFiles { get; init; }

    public int ErrorFiles { get; init; }

    public long TotalBytes { get; init; }

    public long CopiedBytes { get; init; }

    public TimeSpan Elapsed { get; init; }

    /// <summary>
    /// The rate stays zero until more than half a second has passed and some bytes were copied,
    /// which avoids dividing by a tiny elapsed time.
    /// </summary>
    public double BytesPerSecond =>
        Elapsed.TotalSeconds > 0.5 && CopiedBytes > 0 ? CopiedBytes / Elapsed.TotalSeconds : 0d;

    public TimeSpan? Remaining
    {
        get
        {
            double rate = BytesPerSecond;
            // The estimate is null while there is no rate or nothing remains; for example, 300 MB
            // left at 10 MB/s gives 30 seconds.
            if (rate <= 0d || TotalBytes <= CopiedBytes) return null;
            return TimeSpan.FromSeconds((TotalBytes - CopiedBytes) / rate);
        }
    }

    public BackupPhase Phase { get; init; } = BackupPhase.Copying;

    public string CurrentFile { get; init; } = string.Empty;

    public string CurrentDestination { get; init; } = string.Empty;
}
