using System;
using System.Collections.Generic;
using System.IO.Enumeration;

namespace BetterAutoBackup.Services;

/// <summary>
/// Wildcard matching used by exclusion filters.
///   *      any run of characters (including path separators)
///   ?      exactly one character
///
/// Backslashes are normalized to '/', and matching is case-insensitive because
/// the targets are Windows paths. Empty input or a matching failure returns false.
/// </summary>
public static class Glob
{
    /// <summary>
    /// Matches a value against a single pattern.
    /// </summary>
    public static bool Matches(string pattern, string name)
    {
        // Whitespace-only patterns never match, which also keeps a blank exclusion line from
        // excluding everything.
        if (string.IsNullOrWhiteSpace(pattern) || string.IsNullOrEmpty(name))
        {
            return false;
        }

        try
        {
            return FileSystemName.MatchesSimpleExpression(Normalize(pattern.Trim()), Normalize(name), ignoreCase: true);
        }
        catch (Exception)
        {
            return false;
        }
    }

    private static string Normalize(string value) => value.Replace('\\', '/');

    /// <summary>
    /// True when the value matches any pattern in the list (OR semantics).
    /// </summary>
    public static bool MatchesAny(IEnumerable<string> patterns, string name)
    {
        if (patterns == null)
        {
            return false;
        }

        foreach (string pattern in patterns)
        {
            if (Matches(pattern, name))
            {
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Matches against either the filename or the full relative path, depending on the
    /// pattern's form. A pattern containing '/' or '\' is matched against the relative path;
    /// otherwise only the filename is considered.
    /// </summary>
    public static bool MatchesNameOrPath(IEnumerable<string> patterns, string fileName, string relativePath)
    {
        if (patterns == null) return false;
        foreach (var raw in patterns)
        {
            if (string.IsNullOrWhiteSpace(raw)) continue;
            var pattern = raw.Trim();
            var target = pattern.Contains('\\') || pattern.Contains('/') ? relativePath : fileName;
            if (Matches(pattern, target)) return true;
        }
        return false;
    }
}
