/*
 * Holds three string lists of changes, warnings and suggested sources gathered while applying a
 * profile.
 */
using System.Collections.Generic;

namespace BetterAutoBackup.Services;

public sealed class ProfileApplyResult
{
    public List<string> Changes { get; } = new();

    public List<string> Warnings { get; } = new();

    public List<string> SuggestedSources { get; } = new();

    /// <summary>
    /// Only Changes counts here, so warnings or suggestions alone leave this false.
    /// </summary>
    public bool AnyChanges => Changes.Count > 0;
}
