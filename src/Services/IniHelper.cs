using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace BetterAutoBackup.Services;

/// <summary>
/// Writes a single key/value pair to an INI-style file in-place (or creates
/// the file/section if needed).
///
/// The file is updated through a sibling temp file and atomically replaced so
/// a crash or power loss cannot leave a half-written file. The original encoding
/// (UTF-8, UTF-16, or UTF-8 with BOM) is preserved.
/// </summary>
public static class IniHelper
{
    public static void WriteValue(string filePath, string section, string key, string value)
    {
        if (!File.Exists(filePath))
        {
            var content = new StringBuilder();
            content.AppendLine($"[{section}]");
            content.AppendLine($"{key}={value}");
            // Splitting on NewLine leaves a trailing empty element, so the new file ends with one
            // extra blank line.
            AtomicWrite(filePath, content.ToString().Split(Environment.NewLine, StringSplitOptions.None), new UTF8Encoding(false));
            return;
        }

        var encoding = DetectEncoding(filePath);
        // ReadAllLines drops the original line endings; the rewrite uses Environment.NewLine
        // throughout.
        var lines = File.ReadAllLines(filePath, encoding).ToList();

        // Track the section header and the key's position within it.
        int sectionStart = -1;      // line index of [section] header
        int keyIndex = -1;          // line to replace, if the key exists
        int nextSectionStart = -1;  // line index of the next [header]

        for (int i = 0; i < lines.Count; i++)
        {
            string trimmed = lines[i].Trim();
            if (trimmed.Equals($"[{section}]", StringComparison.OrdinalIgnoreCase))
            {
                sectionStart = i;
                continue;
            }
            // Only headers after our section stop the scan, so a header earlier in the file is
            // ignored.
            if (sectionStart >= 0 && trimmed.StartsWith('[') && trimmed.EndsWith(']'))
            {
                nextSectionStart = i;
                break;
            }
            // The first matching key in the section wins; later duplicates stay untouched.
            if (sectionStart >= 0 && keyIndex < 0)
            {
                int equalsAt = trimmed.IndexOf('=');
                // equalsAt > 0 skips lines starting with '=', which have no key name.
                if (equalsAt > 0 && trimmed[..equalsAt].Trim().Equals(key, StringComparison.OrdinalIgnoreCase))
                {
                    keyIndex = i;
                }
            }
        }

        if (sectionStart < 0)
        {
            // Section missing entirely — append at end.
            lines.Add(string.Empty);
            lines.Add($"[{section}]");
            lines.Add($"{key}={value}");
        }
        else if (keyIndex >= 0)
        {
            lines[keyIndex] = $"{key}={value}";
        }
        else
        {
            // Insert before the next section header, or directly after this section's header.
            int insertAt = nextSectionStart >= 0 ? nextSectionStart : sectionStart + 1;
            lines.Insert(insertAt, $"{key}={value}");
        }

        AtomicWrite(filePath, lines, encoding);
    }

    /// <summary>
    /// Writes to a sibling temp file and swap it over the original in one step,
    /// so a crash or power loss can't leave the file truncated.
    /// </summary>
    private static void AtomicWrite(string path, IEnumerable<string> lines, Encoding encoding)
    {
        string directory = Path.GetDirectoryName(Path.GetFullPath(path));
        Directory.CreateDirectory(directory);
        // The temp file sits in the same directory so File.Replace and Move stay on one volume.
        string tempPath = Path.Combine(directory, Path.GetFileName(path) + ".tmp");

        try
        {
            File.WriteAllLines(tempPath, lines, encoding);

            if (File.Exists(path))
            {
                // File.Replace keeps the previous content as a .bak next to the file, overwriting
                // any older one.
                File.Replace(tempPath, path, path + ".bak", ignoreMetadataErrors: true);
            }
            else
            {
                File.Move(tempPath, path);
            }
        }
        finally
        {
            // Only left over when a step failed; after a successful replace or move it no longer
            // exists.
            if (File.Exists(tempPath))
            {
                try { File.Delete(tempPath); } catch { }
            }
        }
    }

    /// <summary>
    /// Sniffs the BOM to pick the file's encoding.
    /// Falls back to UTF-8 (no BOM) when nothing is detected.
    /// </summary>
    private static Encoding DetectEncoding(string path)
    {
        try
        {
            var bom = new byte[3];
            using var stream = File.OpenRead(path);
            // A single Read may return fewer than 3 bytes, so each check tests the count it needs.
            int read = stream.Read(bom, 0, 3);
            if (read >= 3 && bom[0] == 0xEF && bom[1] == 0xBB && bom[2] == 0xBF)
            {
                return new UTF8Encoding(encoderShouldEmitUTF8Identifier: true);
            }
            // Checked after the 3-byte UTF-8 test since the 2-byte prefixes never overlap with it.
            if (read >= 2 && bom[0] == 0xFF && bom[1] == 0xFE)
            {
                return new UnicodeEncoding(bigEndian: false, byteOrderMark: true);
            }
            if (read >= 2 && bom[0] == 0xFE && bom[1] == 0xFF)
            {
                return new UnicodeEncoding(bigEndian: true, byteOrderMark: true);
            }
        }
        catch
        {
            // Fall through to UTF-8 no BOM.
        }

        return new UTF8Encoding(encoderShouldEmitUTF8Identifier: false);
    }
}
