/*
 * Static, stateless helpers for a page that lists conversation logs found on another machine and
 * imports them. It holds the page text, formats session rows (title, folder, message count, age,
 * excerpt, spoken label), merges paged results by Id and filters them by a query. It also turns a
 * raw host name into display text, maps scan failures to help messages, and condenses tool-use
 * lines in previews. Nothing is cached, and callers pass in the current time, so the same inputs
 * always give the same text.
 */
using System.Text.RegularExpressions;
using Taltedex.Core.Gateways;
using Taltedex.Core.Net;

namespace Taltedex.Core.BotPages;

public static partial class ForeignWords
{
    public const string PageTitle = "Import Sessions";
    public const string Subtitle = "Bring a conversation into Taltedex and pick up where you left off.";

    public static string EmptyText =>
        "Claude Code and Codex sessions on the computer running Taltedex will appear here.";
    public const string EmptyTitle = "No Conversations Found";

    public const string Scanning = "Finding Conversations…";
    public const string ScanErrorTitle = "Couldn’t Find Sessions";
    public const string ScanHelpText =
        "Check your connection to Taltedex, then try again. An older Taltedex may need an update.";
    public const string NoMatchesTitle = "No Matching Conversations";
    public const string NoMatchesText = "Try another title or folder, or load more sessions.";
    public const string Skipped = "Some logs were empty, unreadable, or too large to preview.";
    public const string LoadMore = "Load More Sessions";
    public const string SearchPrompt = "Search Loaded Sessions";

    public static string ImportsInto(string bot) => $"Imports into {bot}.";
    public static string MoreFailed(string reason) => $"Couldn’t load more. {reason}";
    /// <summary>
    /// Only exactly 1 takes the singular, so 0 reads "0 sessions loaded."
    /// </summary>
    public static string LoadedCount(int n) =>
        n == 1 ? "1 session loaded." : $"{n} sessions loaded.";
    public static string Count(int n) => n == 1 ? "1 session." : $"{n} sessions.";

    public const string PreviewLimit =
        "Preview shortened for readability. The complete conversation is imported.";
    public const string CopyNotice =
        "Copies conversation text. Source files stay unchanged. " +
        "Tool output and reasoning are not carried over.";
    public const string AlreadyHere =
        "This conversation is already in Taltedex. Open your existing copy to continue.";
    public const string PreviewErrorTitle = "Preview Unavailable";
    public const string PreviewErrorText =
        "The source may have moved or changed. Refresh the list and try again.";
    public const string ImportErrorTitle = "Couldn’t Import This Conversation";
    public const string EmptyPreview = "This conversation has no messages to preview.";
    public const string OpeningPreview = "Opening Preview…";
    public const string Import = "Import";
    public const string Importing = "Importing…";
    public const string OpenInTaltedex = "Open in Taltedex";
    public const string ImportInto = "Import Into";
    public const string Source = "Source";
    public const string ReadOnly = "This gateway is read-only, so nothing can be imported from here.";

    /// <summary>
    /// Any key other than the two known ones or empty is lower-cased and then title-cased with the
    /// invariant culture, so "OTHER" becomes "Other".
    /// </summary>
    public static string SourceName(string source) => source switch
    {
        "claude" => "Claude Code",
        "codex" => "Codex",
        "" => "Another App",
        _ => System.Globalization.CultureInfo.InvariantCulture.TextInfo
            .ToTitleCase(source.ToLowerInvariant()),
    };

    /// <summary>
    /// Adds a newly fetched page to the rows already loaded, keyed by Id, and keeps their order.
    /// For example, loaded A,B plus page B',C gives A,B',C: a known Id is replaced in place and a
    /// new one is appended.
    /// </summary>
    public static IReadOnlyList<ForeignSession> Merge(
        IReadOnlyList<ForeignSession> loaded,
        IReadOnlyList<ForeignSession> page)
    {
        var seen = new HashSet<string>();
        // seen.Add returns false for a repeated Id, so a later duplicate in loaded is dropped.
        // This has to happen before ToDictionary, which throws on a duplicate key.
        var rows = loaded.Where(r => seen.Add(r.Id)).ToList();
        var slots = rows.Select((r, i) => (r.Id, i)).ToDictionary(x => x.Id, x => x.i);
        foreach (var fresh in page)
        {
            if (slots.TryGetValue(fresh.Id, out int at))
                rows[at] = fresh;
            else
            {
                // The slot is recorded before the add, so a repeated Id later in the same page
                // overwrites this row instead of adding a second copy.
                slots[fresh.Id] = rows.Count;
                rows.Add(fresh);
            }
        }
        return rows;
    }

    /// <summary>
    /// A null separator array splits on every whitespace character, and empty entries are removed,
    /// so "a \n\t b " becomes "a b".
    /// </summary>
    public static string OneLine(string text) =>
        string.Join(" ", text.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries));

    public static string Title(ForeignSession s)
    {
        var line = OneLine(s.Title);
        if (line.Length > 0) return line;
        // Used only when the collapsed title is empty; the label, if there is one, gives a title
        // such as "X Conversation".
        return s.Label.Length == 0 ? "Untitled Conversation" : $"{s.Label} Conversation";
    }

    public static string Messages(int count) =>
        count == 1 ? "1 message" : $"{count} messages";

    public static string Detail(ForeignSession s, DateTimeOffset now)
    {
        var parts = new List<string>();
        // Takes the last non-empty slash-separated segment, so "/home/u/proj/" gives "proj". A
        // null Cwd, or one made only of slashes, gives null and the folder is left out.
        var folder = s.Cwd?.Split('/', StringSplitOptions.RemoveEmptyEntries).LastOrDefault();
        if (folder is not null) parts.Add(folder);
        parts.Add(Messages(s.TurnCount));
        if (s.Modified is { } date) parts.Add(Relative(date, now));
        return string.Join(" · ", parts);
    }

    /// <summary>
    /// Thresholds are in seconds, with a 30-day month and a 365-day year, and division truncates.
    /// For example, 5400 s gives "1 hour ago". A future date gives a negative span and returns
    /// "just now".
    /// </summary>
    public static string Relative(DateTimeOffset date, DateTimeOffset now)
    {
        string Unit(long n, string one) => n == 1 ? $"1 {one} ago" : $"{n} {one}s ago";
        double s = (now - date).TotalSeconds;
        if (s < 60) return "just now";
        if (s < 3600) return Unit((long)(s / 60), "minute");
        if (s < 86400) return Unit((long)(s / 3600), "hour");
        if (s < 604800) return Unit((long)(s / 86400), "day");
        // Weeks run from 1 to 4 here. For example, 29 days is 2,505,600 s, and 2,505,600 / 604,800
        // truncates to 4.
        if (s < 2_592_000) return Unit((long)(s / 604800), "week");
        if (s < 31_536_000) return Unit((long)(s / 2_592_000), "month");
        return Unit((long)(s / 31_536_000), "year");
    }

    public static string? Excerpt(ForeignSession s)
    {
        var text = OneLine(s.Excerpt);
        // Returns null rather than an empty string when there is no text, and keeps at most the
        // first 400 characters after the whitespace is collapsed.
        return text.Length == 0 ? null : text[..Math.Min(400, text.Length)];
    }

    public static string Spoken(ForeignSession s, DateTimeOffset now) =>
        string.Join(", ", new[] { Title(s), s.Label, Detail(s, now) }
            .Where(x => x.Length > 0));

    public static IReadOnlyList<ForeignSession> Filter(
        IReadOnlyList<ForeignSession> rows, string query)
    {
        // A query that is blank after trimming returns the same list instance. Otherwise the match
        // is a case-insensitive substring search over title, folder and excerpt joined by spaces.
        var needle = query.Trim().ToLowerInvariant();
        if (needle.Length == 0) return rows;
        var matches = new List<ForeignSession>();
        foreach (var r in rows)
        {
            var hay = $"{r.Title} {r.Cwd ?? ""} {r.Excerpt}".ToLowerInvariant();
            if (hay.Contains(needle)) matches.Add(r);
        }
        return matches;
    }

    /// <summary>
    /// Checks only digit counts, so four dot-separated groups of 1–3 digits match whatever their
    /// values.
    /// </summary>
    [GeneratedRegex(@"^\d{1,3}(\.\d{1,3}){3}$")]
    private static partial Regex Ip();
    /// <summary>
    /// The lazy group captures the owner prefix before the "s-" that comes ahead of one of the
    /// listed model words at the start of the name.
    /// </summary>
    [GeneratedRegex(@"^(.+?)s-(Mac-mini|Mac-Studio|Mac-Pro|MacBook|iMac|Mac)\b",
        RegexOptions.IgnoreCase)]
    private static partial Regex Possessive();

    /// <summary>
    /// Null becomes empty, and only the first matching local suffix is removed. For example,
    /// "build-box.lan" gives "build-box" and then "build box".
    /// </summary>
    public static string FriendlyHost(string host)
    {
        var name = (host ?? "").Trim();
        foreach (var suffix in new[] { ".local", ".lan", ".home", ".localdomain" })
        {
            if (name.EndsWith(suffix, StringComparison.OrdinalIgnoreCase))
            {
                name = name[..^suffix.Length];
                break;
            }
        }
        if (name.Length == 0 || Ip().IsMatch(name)) return name;
        var display = name;
        // A name that contains whitespace is treated as display text and keeps its dots.
        if (name.Contains('.') && !name.Any(char.IsWhiteSpace))
            display = name.Split('.')[0];
        // Puts a typographic apostrophe before the owner's final s. Hyphens then become spaces.
        display = Possessive().Replace(display, m => m.Groups[1].Value + "’s-" + m.Groups[2].Value);
        return string.Join(" ", display.Split('-', StringSplitOptions.RemoveEmptyEntries)).Trim();
    }

    public static string ReadingFrom(string host)
    {
        var friendly = FriendlyHost(host);
        return $"Reading from {(friendly.Length == 0 ? "the computer running Taltedex" : friendly)}";
    }

    /// <summary>
    /// Turns an exception into a phrase that the string overload recognizes, so both overloads
    /// share one set of messages. The order matters: a missing route is checked first, then
    /// 401/403, slow answers, the offline code, and finally the reason text.
    /// </summary>
    public static string ScanHelp(Exception e)
    {
        if (PagesRest.IsMissingRoute(e))
            return "Not available on this Taltedex. Updating Taltedex may add it.";
        // The status is passed as invariant digits so the \b(?:401|403)\b pattern below matches
        // it.
        if (PagesRest.Status(e) is 401 or 403)
            return ScanHelp(PagesRest.Status(e)!.Value.ToString(
                System.Globalization.CultureInfo.InvariantCulture));
        if (PagesRest.IsSlowAnswer(e))
            return ScanHelp("timed out");
        if (e is GatewayException { Code: "offline" })
            return ScanHelp("could not connect");
        return ScanHelp(PagesRest.Reason(e));
    }

    /// <summary>
    /// Patterns are tested in order (sign-in, 404, timeout, connection), and the first match wins.
    /// A message with both "401" and "timeout" therefore gets the sign-in text.
    /// </summary>
    public static string ScanHelp(string message)
    {
        bool Has(string pattern) =>
            Regex.IsMatch(message, pattern, RegexOptions.IgnoreCase);
        if (Has(@"\b(?:401|403)\b|authentication expired|rejected|sign in again"))
            return "Your sign-in to Taltedex has expired or was rejected. " +
                   "Sign in again, then try again.";
        if (Has(@"\b404\b"))
            return "This Taltedex doesn’t offer importing sessions yet. " +
                   $"Update Taltedex on {HostWord.UpdateTarget} to use it.";
        if (Has(@"timed? ?out|timeout|took too long|\b(?:408|504)\b"))
            return "Reading the Claude Code and Codex logs on the computer " +
                   "running Taltedex took too long. Try again in a moment.";
        if (Has(@"offline|could not connect|couldn’t connect|can’t reach|" +
                @"connection was lost|not connected|network|failed to fetch|load failed"))
            return "IxdaZo can’t reach the computer running Taltedex. " +
                   "Check the connection, then try again.";
        var line = OneLine(message);
        // Unmatched text is appended only when it collapses to 1–160 characters. Otherwise the
        // plain ScanHelpText is returned.
        return line.Length is > 0 and <= 160
            ? $"Check your connection to Taltedex, then try again. An older Taltedex may need an update. ({line})"
            : ScanHelpText;
    }

    /// <summary>
    /// Matches a whole trimmed line that is a bracketed tool marker and captures the tool name.
    /// </summary>
    [GeneratedRegex(@"^\[ran tool: ([^\]]*)\]$")]
    private static partial Regex ToolLine();

    /// <summary>
    /// Collapses each run of tool-marker lines into one "Used …" line, counting each distinct name
    /// in first-seen order. For example, markers Read, Read, a blank line, Edit, then "done" give
    /// "Used Read (2×) and Edit" followed by "done".
    /// </summary>
    public static string PreviewText(string text)
    {
        var output = new List<string>();
        var run = new List<(string Tool, int Count)>();

        void Flush()
        {
            if (run.Count == 0) return;
            var names = run.Select(r => r.Count > 1 ? $"{r.Tool} ({r.Count}×)" : r.Tool)
                           .ToList();
            output.Add($"Used {JoinList(names)}");
            run.Clear();
        }

        foreach (var raw in text.Split('\n'))
        {
            var line = raw.Trim();
            var tool = ToolLine().Match(line);
            if (tool.Success)
            {
                var name = tool.Groups[1].Value.Trim();
                var at = run.FindIndex(r => r.Tool == name);
                if (at >= 0) run[at] = (name, run[at].Count + 1);
                else run.Add((name, 1));
                continue;
            }
            // A blank line inside a run is dropped so the run continues. A blank line with no run
            // pending is kept.
            if (line.Length == 0 && run.Count > 0) continue;
            Flush();
            // Non-marker lines are copied untrimmed, so their original indentation survives.
            output.Add(raw);
        }
        // Emits a run that reaches the end of the text.
        Flush();
        return string.Join("\n", output);
    }

    /// <summary>
    /// Three or more items get a serial comma, so A,B,C gives "A, B, and C".
    /// </summary>
    public static string JoinList(IReadOnlyList<string> items) => items.Count switch
    {
        0 => "",
        1 => items[0],
        2 => $"{items[0]} and {items[1]}",
        _ => $"{string.Join(", ", items.Take(items.Count - 1))}, and {items[^1]}",
    };

    /// <summary>
    /// User turns always read "You". Other turns use the label, or "Assistant" when the label is
    /// empty.
    /// </summary>
    public static string Speaker(ForeignTurn t, string label) =>
        t.IsUser ? "You" : (label.Length == 0 ? "Assistant" : label);
}
