using System;
using System.Collections.Generic;
using System.Linq;

namespace Taltedex.Core.BotPages;

/// <summary>"Search Apps"-style local filtering shared by the Agent, Cron and Apps lists
/// — mirrors <c>macos/Taltedex/Chat/HistorySearch.swift</c>.</summary>
public static class ListSearch
{
    /// <summary>Wording verbatim from Apple's Mail/Notes no-results title; sentence case, no
    /// etymology.</summary>
    public const string MissText = "Check the spelling, or try another word.";
    /// <summary>Verbatim the stock macOS sidebar / Settings sidebar / Notes search field
    /// placeholder.</summary>
    public const string Placeholder = "Search";

    /// <summary>
    /// Case-insensitive substring match: a row is kept when any of its words contains the trimmed
    /// query. Row order is kept, and the result is always a new list.
    /// </summary>
    public static IReadOnlyList<T> Filter<T>(
        IEnumerable<T> rows,
        string query,
        Func<T, IEnumerable<string>> words)
    {
        var needle = query.Trim().ToLowerInvariant();
        // `query` being nonblank is what the caller gates on (see `IsSearching`) — an
        // all-whitespace query deliberately shows the full list again (same as an empty one),
        // so treat it the same as an empty query here.
        if (needle.Length == 0) return rows.ToList();
        // A null word counts as empty, and since the needle is non-empty here, it never matches.
        return rows.Where(r => words(r).Any(w => (w ?? "").ToLowerInvariant().Contains(needle))).ToList();
    }

    /// "Search here" mode only while the query has real characters — a blank/whitespace one
    /// keeps the full list (no "type to search" prompt before the first key).
    public static bool IsSearching(string query) => query.Trim().Length > 0;

    /// <summary>
    /// Trims only the shown text, so "  bot " reads No Results for “bot”.
    /// </summary>
    public static string MissTitle(string words) => "No Results for “" + words.Trim() + "”";
}
