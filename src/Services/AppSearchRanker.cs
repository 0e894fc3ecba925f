/*
 * Scores app names against a search query and orders candidates by that score. Score applies
 * tiered rules in turn: exact name, name prefix, word prefix, acronym, then substring, then
 * keyword matches, then an in-order character fallback. It returns 0 when nothing matches. Rank
 * calls Score for each item, drops the zero scores and sorts the rest. Normalize, Tokenize,
 * Initials and IsSubsequence are the building blocks Score relies on.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace SydaFen.Services;

/// <summary>Search helpers for the app search window and launcher.</summary>
public static class AppSearchRanker
{
    /// <summary>
    /// Word boundaries for Tokenize, used for both names and keywords.
    /// </summary>
    private static readonly char[] Separators = { ' ', '-', '_', '.', ',', '+', '/', '\\', ':', '(', ')', '[', ']', '\'', '"', '&', '@', '\t' };

    /// <summary>
    /// Null becomes empty, and lowercasing here is what makes the ordinal comparisons below
    /// case-insensitive.
    /// </summary>
    public static string Normalize(string? s) => (s ?? string.Empty).Trim().ToLowerInvariant();

    /// <summary>
    /// Higher score = better match. Exact name hits rank highest.
    /// Zero means "does not match".
    /// </summary>
    public static int Score(string displayName, string? keywords, string query)
    {
        var q = Normalize(query);
        // An empty or whitespace-only query matches nothing.
        if (q.Length == 0)
        {
            return 0;
        }

        var name = Normalize(displayName);
        var best = 0;

        if (name.Length > 0)
        {
            if (name == q)
            {
                best = 1000;
            }
            else if (name.StartsWith(q, StringComparison.Ordinal))
            {
                // The length penalty ranks shorter names higher within a tier, so "fi" on
                // "firefox" gives 900 - 7 = 893. The cap of 80 keeps this tier at 820 or more,
                // above the word-prefix tier.
                best = 900 - Math.Min(80, name.Length);
            }
            else
            {
                var tokens = Tokenize(name);
                if (tokens.Any(t => t.StartsWith(q, StringComparison.Ordinal)))
                {
                    best = 780 - Math.Min(60, name.Length);
                }
                else
                {
                    // Builds an acronym from the first letter of each word, so "visual studio
                    // code" gives "vsc" and the query "vs" scores 720. Single-word names are
                    // skipped by the length check.
                    var acronym = Initials(tokens);
                    if (acronym.Length > 1 && acronym.StartsWith(q, StringComparison.Ordinal))
                    {
                        best = 720;
                    }
                    else if (name.Contains(q, StringComparison.Ordinal))
                    {
                        best = 620 - Math.Min(60, name.Length);
                    }
                }
            }
        }

        // Keywords are only checked when the name gave nothing, so any name hit outranks every
        // keyword hit.
        if (best == 0)
        {
            var k = Normalize(keywords);
            if (k.Length > 0)
            {
                var tokens = Tokenize(k);
                if (tokens.Any(t => t == q))
                {
                    best = 560;
                }
                else if (tokens.Any(t => t.StartsWith(q, StringComparison.Ordinal)))
                {
                    best = 480;
                }
                else if (k.Contains(q, StringComparison.Ordinal))
                {
                    best = 380;
                }
            }
        }

        // Last resort: the query's characters must appear in order in the name, so "ntpd" matches
        // "notepad". One-character queries are excluded.
        if (best == 0 && q.Length >= 2 && name.Length > 0 && IsSubsequence(q, name))
        {
            best = 200;
        }

        return best;
    }

    /// <summary>Sort candidates by <see cref="Score"/> descending; ties break by shorter name, then case-insensitive name.</summary>
    public static List<T> Rank<T>(IEnumerable<T> items, string query, Func<T, string> nameOf, Func<T, string?>? keywordsOf = null, int limit = 200)
    {
        // With an empty query the items come back unscored and in input order. A limit of zero or
        // less still allows one item.
        if (Normalize(query).Length == 0)
        {
            return items.Take(Math.Max(1, limit)).ToList();
        }

        var scored = new List<(T Item, int Score, string Name)>();
        foreach (var it in items)
        {
            // A null name is treated as empty, so such an item can match only through its
            // keywords.
            var name = nameOf(it) ?? string.Empty;
            var keywords = keywordsOf?.Invoke(it);
            var s = Score(name, keywords, query);
            if (s > 0)
            {
                scored.Add((it, s, name));
            }
        }

        // Equal scores put the shorter name first, then sort by name ignoring case in the current
        // culture.
        return scored
            .OrderByDescending(t => t.Score)
            .ThenBy(t => t.Name.Length)
            .ThenBy(t => t.Name, StringComparer.CurrentCultureIgnoreCase)
            .Take(Math.Max(1, limit))
            .Select(t => t.Item)
            .ToList();
    }

    public static List<string> Tokenize(string s) =>
        s.Split(Separators, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).ToList();

    public static string Initials(IEnumerable<string> tokens) =>
        new(tokens.Where(t => t.Length > 0).Select(t => t[0]).ToArray());

    public static bool IsSubsequence(string q, string text)
    {
        // Greedy scan where qi counts how many query characters have been found so far. An empty
        // query returns true.
        var qi = 0;
        foreach (var ch in text)
        {
            if (qi < q.Length && ch == q[qi])
            {
                qi++;
            }

            if (qi >= q.Length)
            {
                return true;
            }
        }

        return qi >= q.Length;
    }
}
