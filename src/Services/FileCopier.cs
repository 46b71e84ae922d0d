namespace BetterAutoBackup.Services;

/// <summary>
/// Copies one file at a time, from parallel tasks. A file another program has open still copies
/// when it shares it; a file it locks is retried a few times, within an allowance for this copier.
/// </summary>
public class FileCopier
{
    private const int RetriesPerFile = 3;
    private const int RetryDelayMs = 500;
    private const int RetryAllowance = 30;

    // Goes below zero once a lock was refused a retry.
    private int _retriesLeft = RetryAllowance;
    private int _recoveredCount;

    /// <summary>
    /// Files that copied only after a retry.
    /// </summary>
    public int RecoveredCount => Volatile.Read(ref _recoveredCount);

    public bool RetryBudgetExhausted => Volatile.Read(ref _retriesLeft) < 0;

    public CopyResult Copy(string source, string destination)
    {
        for (int attempt = 0; ; attempt++)
        {
            var strategy = attempt == 0 ? CopyStrategy.Direct : CopyStrategy.Retried;
            try
            {
                // Local time, as the engine compares it with FileInfo.LastWriteTime next run.
                var modified = File.GetLastWriteTime(source);
                long bytes;
                using (var input = new FileStream(source, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
                using (var output = new FileStream(destination, FileMode.Create, FileAccess.Write))
                {
                    input.CopyTo(output);
                    bytes = output.Length;
                }
                File.SetLastWriteTime(destination, modified);
                if (attempt > 0) Interlocked.Increment(ref _recoveredCount);
                return new CopyResult(CopyOutcome.Copied, strategy, bytes, modified, null);
            }
            catch (IOException ex) when (IsLock(ex))
            {
                if (attempt >= RetriesPerFile || Interlocked.Decrement(ref _retriesLeft) < 0)
                    return new CopyResult(CopyOutcome.Locked, strategy, 0, default, ex.Message);
                Thread.Sleep(RetryDelayMs);
            }
            catch (Exception ex)
            {
                return new CopyResult(CopyOutcome.Failed, strategy, 0, default, ex.Message);
            }
        }
    }

    // Windows' sharing (32) and lock (33) violations, and how .NET reports the same elsewhere (11).
    private static bool IsLock(IOException ex) => (ex.HResult & 0xFFFF) is 32 or 33 or 11;
}
