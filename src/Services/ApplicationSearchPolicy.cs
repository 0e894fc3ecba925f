/*
 * Filters and matches application search results. IsExecutable accepts .exe, .lnk and .appref-ms
 * files except those whose names start with an installer, uninstaller, updater or crash-helper
 * prefix. SkipDirectory names folders to leave out of a scan. Matches and EverythingQuery split
 * the query on whitespace in the same way.
 */
using System.IO;

namespace SydaFen.Services;

internal static class ApplicationSearchPolicy
{
    internal static bool IsExecutable(string path)
    {
        string extension = Path.GetExtension(path);
        if (!extension.Equals(".exe", StringComparison.OrdinalIgnoreCase) &&
            !extension.Equals(".lnk", StringComparison.OrdinalIgnoreCase) &&
            !extension.Equals(".appref-ms", StringComparison.OrdinalIgnoreCase)) return false;
        string name = Path.GetFileNameWithoutExtension(path);
        // These are prefix tests, so a file named "updater" is excluded too.
        return !new[] { "unins", "uninstall", "setup", "crashhandler", "crashreport", "update", "notification_helper" }
            .Any(prefix => name.StartsWith(prefix, StringComparison.OrdinalIgnoreCase));
    }
    internal static bool SkipDirectory(string name) => new[] { "Windows", "$Recycle.Bin", "System Volume Information", "node_modules", ".git", ".vs", "Cache", "Caches", "Temp", "tmp" }
        .Contains(name, StringComparer.OrdinalIgnoreCase);
    internal static bool Matches(string name, string path, string query)
    {
        // A blank query has no terms and matches nothing.
        var terms = query.Split(Array.Empty<char>(), StringSplitOptions.RemoveEmptyEntries);
        return terms.Length > 0 && terms.All(term => name.Contains(term, StringComparison.OrdinalIgnoreCase) ||
            path.Contains(term, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Quotes are stripped from each term so that it stays a single quoted phrase; "foo bar"
    /// becomes ext:exe;lnk;appref-ms "foo" "bar".
    /// </summary>
    internal static string EverythingQuery(string query)
        => "ext:exe;lnk;appref-ms " + string.Join(" ", query.Split(Array.Empty<char>(), StringSplitOptions.RemoveEmptyEntries)
            .Select(token => "\"" + token.Replace("\"", string.Empty) + "\""));
}
