/*
 * Turns rule path templates into concrete directories in two stages. Expand replaces each %TOKEN%
 * with a known folder, asking the TokenOverride hook before the built-in table, and returns null
 * if any token cannot be resolved, so callers never receive a half-expanded path. ExpandWildcards
 * then walks the expanded path one segment at a time from its literal prefix, lists subdirectories
 * for segments holding '*' or '?', and returns the distinct existing full paths. Reparse
 * directories are excluded at every step.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

namespace SydaFen.Services.Maintenance.Clean;

public static class PathTokens
{
    /// <summary>
    /// A token is letters, digits or underscores between percent signs; any other text passes
    /// through unchanged.
    /// </summary>
    private static readonly Regex TokenPattern = new(@"%([A-Za-z0-9_]+)%", RegexOptions.Compiled);

    // Override hook consulted before the built-in tokens; null unless set.
    internal static Func<string, string?>? TokenOverride;

    /// <summary>Expands %TOKEN% placeholders. Returns null if any token is unknown.</summary>
    public static string? Expand(string template)
    {
        if (string.IsNullOrWhiteSpace(template)) return null;
        bool unknown = false;
        var result = TokenPattern.Replace(
            template,
            match =>
            {
                // Upper-casing makes token names case-insensitive, so %temp% and %Temp% both
                // resolve as TEMP.
                var name = match.Groups[1].Value.ToUpperInvariant();
                var value = ResolveToken(name);
                if (value == null)
                {
                    unknown = true;
                    // Replacement carries on through the remaining matches, but the whole result
                    // is discarded.
                    return match.Value;
                }
                // Trimming the trailing separator stops "%TEMP%\Foo" from producing a doubled
                // backslash when the folder value ends in one.
                return value.TrimEnd('\\', '/');
            });
        return unknown ? null : result;
    }

    private static string? ResolveToken(string token)
    {
        // The override wins over the built-in tokens.
        if (TokenOverride is { } hook)
        {
            var hooked = hook(token);
            if (hooked != null) return hooked;
        }

        return token switch
        {
            "LOCALAPPDATA" => GetSpecial(Environment.SpecialFolder.LocalApplicationData),
            "APPDATA" => GetSpecial(Environment.SpecialFolder.ApplicationData),
            "USERPROFILE" => GetSpecial(Environment.SpecialFolder.UserProfile),
            "TEMP" => Path.GetTempPath().TrimEnd('\\', '/'),
            "WINDIR" => GetSpecial(Environment.SpecialFolder.Windows),
            "PROGRAMDATA" => GetSpecial(Environment.SpecialFolder.CommonApplicationData),
            "PROGRAMFILES" => GetSpecial(Environment.SpecialFolder.ProgramFiles),
            "PROGRAMFILESX86" => GetSpecial(Environment.SpecialFolder.ProgramFilesX86),
            // SpecialFolder has no LocalLow member; derive it from the user profile.
            "LOCALLOW" => CombineIfValid(GetSpecial(Environment.SpecialFolder.UserProfile), "AppData", "LocalLow"),
            "DOCUMENTS" => GetSpecial(Environment.SpecialFolder.MyDocuments),
            _ => null
        };
    }

    private static string? GetSpecial(Environment.SpecialFolder folder)
    {
        var path = Environment.GetFolderPath(folder);
        // GetFolderPath returns an empty string for an unavailable folder; mapping that to null
        // makes the token count as unknown instead of expanding to a relative path.
        return string.IsNullOrWhiteSpace(path) ? null : path;
    }

    private static string? CombineIfValid(string? root, params string[] parts)
    {
        // Without a profile path, LOCALLOW stays unresolved rather than becoming the relative path
        // "AppData\LocalLow".
        if (string.IsNullOrWhiteSpace(root)) return null;
        var all = new string[parts.Length + 1];
        all[0] = root;
        Array.Copy(parts, 0, all, 1, parts.Length);
        return Path.Combine(all);
    }

    /// <summary>
    /// Resolves a %TOKEN%-expanded path into concrete root directories.
    /// No '*' or '?' → the path itself if it exists. Otherwise a literal-prefix +
    /// enumerate descent: literal dir segments, Windows-style '*'/'?' wildcard
    /// segments, silent skip of unreadable dirs, reparse directories never expanded.
    /// </summary>
    public static IReadOnlyList<string> ExpandWildcards(string expanded)
    {
        if (string.IsNullOrWhiteSpace(expanded)) return Array.Empty<string>();

        var path = expanded.Replace('/', '\\');

        // A path without wildcards needs only one existence and reparse check.
        if (!path.Contains('*') && !path.Contains('?'))
        {
            return (Directory.Exists(path) && !IsReparsePoint(path))
                ? new[] { Path.GetFullPath(path) }
                : Array.Empty<string>();
        }

        var segments = path.Split('\\', StringSplitOptions.RemoveEmptyEntries);
        if (segments.Length == 0) return Array.Empty<string>();

        // Literal prefix: UNC server\share, drive root, or UNC-less absolute.
        List<string> current;
        int start;
        if (path.StartsWith(@"\\", StringComparison.Ordinal))
        {
            // UNC paths need both server and share as the fixed prefix, so "\\server" alone yields
            // nothing.
            if (segments.Length < 2) return Array.Empty<string>();
            current = new List<string> { @"\\" + segments[0] + @"\" + segments[1] };
            start = 2;
        }
        else if (segments[0].Length == 2 && segments[0][1] == ':')
        {
            current = new List<string> { segments[0] + "\\" };
            start = 1;
        }
        else if (path.StartsWith(@"\", StringComparison.Ordinal))
        {
            // A rooted path without a drive starts at the current drive's root, and every segment
            // is walked.
            current = new List<string> { @"\" };
            start = 0;
        }
        else
        {
            // For a relative path, the first segment is taken literally as the starting directory.
            current = new List<string> { segments[0] };
            start = 1;
        }

        // For example, "C:\Users\*\AppData" starts at "C:\", keeps "C:\Users", expands "*" to
        // every non-reparse subfolder, and then keeps only those that contain AppData.
        for (int i = start; i < segments.Length; i++)
        {
            var seg = segments[i];
            var next = new List<string>();
            bool wildSeg = seg.Contains('*') || seg.Contains('?');
            foreach (var dir in current)
            {
                if (!Directory.Exists(dir)) continue;
                if (!wildSeg)
                {
                    var literal = Path.Combine(dir, seg);
                    if (Directory.Exists(literal) && !IsReparsePoint(literal)) next.Add(literal);
                    continue;
                }
                try
                {
                    var pattern = seg == "*" ? "*" : seg;
                    foreach (var sub in Directory.EnumerateDirectories(dir, pattern))
                    {
                        if (!IsReparsePoint(sub)) next.Add(sub);
                    }
                }
                catch { /* skip unreadable dirs, keep the rest */ }
            }
            current = next;
            // The walk stops early once no candidate survives a segment.
            if (current.Count == 0) break;
        }

        // The final existence check drops directories that vanished during the walk; Distinct
        // removes paths reached twice or differing only in case.
        return current
            .Where(Directory.Exists)
            .Select(Path.GetFullPath)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToArray();
    }

    private static bool IsReparsePoint(string path)
    {
        // If the attributes cannot be read, the path counts as a reparse point and is excluded.
        try { return (File.GetAttributes(path) & FileAttributes.ReparsePoint) != 0; }
        catch { return true; } // fail closed
    }
}
