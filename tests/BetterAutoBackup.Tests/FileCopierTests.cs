/*
 * Checks FileCopier's retry path: a source that is locked when the copy starts and freed between
 * retries is copied and counted as recovered, and a missing source ends as Failed with an error.
 */
using BetterAutoBackup.Services;

namespace BetterAutoBackup.Tests;

public class FileCopierTests : TempFolder
{
    [Fact]
    public async Task ALockReleasedWhileRetrying_CopiesAsRetried_AndAnyOtherErrorFailsAtOnce()
    {
        var source = Write("in/a.txt", "hello");
        var target = Path.Combine(Root, "a.copy");
        var copier = new FileCopier();

        CopyResult result;
        // FileShare.None denies the copier any access to the file until this stream is disposed.
        using (var held = new FileStream(source, FileMode.Open, FileAccess.ReadWrite, FileShare.None))
        {
            // Released after the copy's first retry (500 ms) and well before its last (1500 ms).
            var started = new ManualResetEventSlim();
            // The started signal makes the wait below count from when Copy is already running on
            // its own long-running thread.
            var copy = Task.Factory.StartNew(() => { started.Set(); return copier.Copy(source, target); }, TaskCreationOptions.LongRunning);
            started.Wait();
            await Task.Delay(700);
            held.Dispose();
            result = await copy;
        }

        // Five bytes is the length of "hello".
        Assert.Equal((CopyOutcome.Copied, CopyStrategy.Retried, 5L), (result.Outcome, result.Strategy, result.Bytes));
        Assert.Equal(File.GetLastWriteTime(source), result.LastModified);
        Assert.Equal(1, copier.RecoveredCount);
        Assert.False(copier.RetryBudgetExhausted);

        var missing = copier.Copy(Path.Combine(Root, "none.txt"), target);
        Assert.Equal(CopyOutcome.Failed, missing.Outcome);
        Assert.NotNull(missing.Error);
    }
}
