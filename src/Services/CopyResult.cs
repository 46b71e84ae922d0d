/*
 * Immutable value describing one copy's outcome, strategy, size, timestamp and error.
 */
namespace BetterAutoBackup.Services;

public readonly record struct CopyResult(
    CopyOutcome Outcome,
    CopyStrategy Strategy,
    long Bytes,
    DateTime LastModified,
    string? Error)
{
    /// <summary>
    /// Only the Copied outcome counts as success.
    /// </summary>
    public bool Ok => Outcome == CopyOutcome.Copied;
}
