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
        using (var held = new FileStream(source, FileMode.Open, FileAccess.ReadWrite, FileShare.None))
        {
            var copy = Task.Run(() => copier.Copy(source, target));
            await Task.Delay(200);
            held.Dispose();
            result = await copy;
        }

        Assert.Equal((CopyOutcome.Copied, CopyStrategy.Retried, 5L), (result.Outcome, result.Strategy, result.Bytes));
        Assert.Equal(File.GetLastWriteTime(source), result.LastModified);
        Assert.Equal(1, copier.RecoveredCount);
        Assert.False(copier.RetryBudgetExhausted);

        var missing = copier.Copy(Path.Combine(Root, "none.txt"), target);
        Assert.Equal(CopyOutcome.Failed, missing.Outcome);
        Assert.NotNull(missing.Error);
    }
}
