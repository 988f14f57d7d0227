using System.Globalization;
using System.Text.RegularExpressions;
using Taltedex.Core.Model;

namespace Taltedex.Core.Transcripts;

/// <summary>
/// Current is the index of the current match among all matches in that message, or null when it
/// lies elsewhere.
/// </summary>
public sealed record ChatFindHighlight(string Query, int? Current);

/// <summary>
/// Case- and diacritic-insensitive text search over the drawn text of chat messages.
/// </summary>
public static class ChatFind
{
    private static readonly CompareInfo Compare = CultureInfo.InvariantCulture.CompareInfo;
    private const CompareOptions Options = CompareOptions.IgnoreCase | CompareOptions.IgnoreNonSpace;

    private static readonly Regex MediaToken = new(
        @"[`""']?MEDIA:\s*(?:`[^`\n]+`|""[^""\n]+""|'[^'\n]+'|[^\s`""]+)[`""']?", RegexOptions.IgnoreCase);

    private static readonly Regex Fence = new(@"^\s*(```|~~~)");
    private static readonly Regex ListMarker = new(@"^(\s*)[-*+]\s+(\[[ xX]\]\s+)?");
    private static readonly Regex Heading = new(@"^\s*#{1,6}\s+");
    private static readonly Regex Quote = new(@"^\s*>\s?");
    private static readonly Regex Image = new(@"!\[([^\]]*)\]\([^)]*\)");
    private static readonly Regex Link = new(@"\[([^\]]+)\]\(([^)\s]+)[^)]*\)");
    private static readonly Regex Strong = new(@"(\*\*|__)(?=\S)(.+?)(?<=\S)\1");
    private static readonly Regex StarEm = new(@"(?<![\w*])\*(?=\S)([^*\n]+?)(?<=\S)\*(?![\w*])");
    private static readonly Regex UnderscoreEm = new(@"(?<![\w])_(?=\S)([^_\n]+?)(?<=\S)_(?![\w])");
    private static readonly Regex Strike = new(@"~~(?=\S)(.+?)(?<=\S)~~");
    private static readonly Regex InlineCode = new(@"`([^`\n]+)`");

    public static IReadOnlyList<ChatFindUnit> Units(IEnumerable<ChatMessage> messages)
    {
        var units = new List<ChatFindUnit>();
        foreach (var message in messages)
        {
            switch (message.Role)
            {
                case Role.User:
                    var raw = string.Join("\n", message.Parts.OfType<TextPart>().Select(p => p.Text));
                    var rest = VoiceMemoRest(raw);
                    if (rest != null)
                    {
                        // A voice memo makes only the text after it searchable, under row b1. An
                        // empty rest adds no unit at all.
                        if (rest.Length > 0) units.Add(new ChatFindUnit($"{message.Id}|b1", message.Id, rest));
                    }
                    else if (raw.Trim().Length > 0) units.Add(new ChatFindUnit($"{message.Id}|b0", message.Id, raw));
                    break;
                case Role.Assistant:
                    // Row ids use the index in Parts, not a count of text parts, so non-text parts
                    // leave gaps such as b0, b2. DrawnPlace parses this number back out.
                    for (var i = 0; i < message.Parts.Count; i++)
                        if (message.Parts[i] is TextPart text && !ReasoningTags.IsBlank(text.Text))
                            units.Add(new ChatFindUnit($"{message.Id}|b{i}", message.Id, DrawnText(text.Text)));
                    break;
            }
        }
        return units;
    }

    /// The text a bubble draws from one run of markdown: reasoning removed, the MEDIA delivery
    /// directive (and the wrapper it leaves behind — a stray quote, a code span's backtick)
    /// cut out, the rest reduced to its readable text.
    public static string DrawnText(string markdown)
    {
        var text = ReasoningTags.Strip(markdown, streaming: false);
        if (text.Contains("MEDIA:", StringComparison.Ordinal))
        {
            // Cut token and wrapper only from the lines that hold the token.
            var kept = new List<string>();
            foreach (var line in text.Split('\n'))
                if (!line.Contains("MEDIA:", StringComparison.Ordinal)) kept.Add(line);
                else
                {
                    // The pattern also takes one quote or backtick on either side, so no stray
                    // wrapper is left. A line left empty is dropped rather than kept blank.
                    var left = MediaToken.Replace(line, "").Trim();
                    if (left.Length > 0) kept.Add(left);
                }
            text = string.Join("\n", kept);
        }
        return ReadableText(text);
    }

    /// Markdown reduced line by line to the text it shows: fences dropped, table rows as
    /// tab-separated cells, list markers as bullets, emphasis, links and code spans unwrapped.
    public static string ReadableText(string markdown)
    {
        var inFence = false;
        var lines = new List<string>();
        foreach (var (line, kind, cells) in Taltedex.Core.Voice.SpeechText.TableLines(markdown))
        {
            // Fence lines are never kept. Lines inside a fence are kept as they are, without
            // markdown reduction, and an unclosed fence runs to the end.
            if (Fence.IsMatch(line)) inFence = !inFence;
            else if (inFence) lines.Add(line);
            else if (kind != Taltedex.Core.Voice.SpeechText.TableLineKind.Delimiter)
            {
                var readable = kind == Taltedex.Core.Voice.SpeechText.TableLineKind.Plain
                    ? line
                    : string.Join("\t", cells.Select(c => Taltedex.Core.Voice.SpeechText.ReplaceTableEscapes(c, "|")));
                // $1 keeps the list's indentation before the bullet.
                readable = ListMarker.Replace(readable, "$1• ");
                readable = Heading.Replace(readable, "");
                readable = Quote.Replace(readable, "");
                // Image must run before Link, since an image holds link syntax; with Link first,
                // "![alt](u)" would leave "!alt" instead of "alt".
                readable = Image.Replace(readable, "$1");
                readable = Link.Replace(readable, "$1");
                // Strong runs before the single-marker forms so double markers are taken as one
                // pair.
                readable = Strong.Replace(readable, "$2");
                readable = StarEm.Replace(readable, "$1");
                readable = UnderscoreEm.Replace(readable, "$1");
                readable = Strike.Replace(readable, "$1");
                readable = InlineCode.Replace(readable, "$1");
                lines.Add(readable);
            }
        }
        return string.Join("\n", lines);
    }

    public static string Normalized(string query) => query.Trim();

    public static IReadOnlyList<ChatFindRange> Ranges(string query, string text)
    {
        query = Normalized(query);
        if (query.Length == 0 || text.Length == 0) return Array.Empty<ChatFindRange>();
        // && binds tighter than ||, so the tone path runs when the query holds a tone, or when the
        // text does and the query is not made only of characters these options ignore.
        if (ChatFindEmojiModifiers.ContainsTone(query.AsSpan())
            || ChatFindEmojiModifiers.ContainsTone(text.AsSpan()) && Compare.Compare(query, "", Options) != 0)
            return ChatFindEmojiModifiers.Ranges(query, text, Compare, Options);
        var ranges = new List<ChatFindRange>();
        var at = 0;
        while (at < text.Length)
        {
            // The match length in the text can differ from the query's length, because ignoring
            // non-spacing marks lets a composed and a decomposed accent match. Ranges therefore
            // record the returned length.
            var index = Compare.IndexOf(text.AsSpan(at), query.AsSpan(), CompareOptions.IgnoreCase | CompareOptions.IgnoreNonSpace, out var length);
            if (index < 0) break;
            ranges.Add(new ChatFindRange(at + index, length));
            // Step past the match, by at least one character so a zero-length match still makes progress.
            at = at + index + Math.Max(1, length);
        }
        return ranges;
    }

    /// <summary>Every occurrence in the transcript, in reading order, grouped by row.</summary>
    public static IReadOnlyList<ChatFindMatch> Matches(string query, IEnumerable<ChatMessage> messages)
        => Matches(query, Units(messages));

    /// Over units already built by Units.
    public static IReadOnlyList<ChatFindMatch> Matches(string query, IReadOnlyList<ChatFindUnit> units)
    {
        var matches = new List<ChatFindMatch>();
        // A query that is empty after trimming yields no matches. CountText then shows nothing.
        if (Normalized(query).Length == 0) return matches;
        foreach (var unit in units)
        {
            var count = Ranges(query, unit.Text).Count;
            for (var i = 0; i < count; i++) matches.Add(new ChatFindMatch(unit.RowId, unit.MessageId, i));
        }
        return matches;
    }

    /// <summary>
    /// Where that match sits among the drawn rows of its bubble, and how many occurrences of the
    /// query come before it there. A run that follows an earlier drawn part belongs to that
    /// part's row; otherwise the match keeps its own row and occurrence.
    /// </summary>
    public static (string Row, int Occurrence) DrawnPlace(ChatFindMatch match, IReadOnlyList<int>? bubbleParts, IReadOnlyList<ChatFindUnit> units, string query)
    {
        var prefix = match.MessageId + "|b";
        if (match.RowId.StartsWith(prefix, StringComparison.Ordinal)
            && int.TryParse(match.RowId[prefix.Length..], out var part))
        {
            // The latest drawn part at or before this one, or -1. Example: parts [0, 3] and a
            // match in b5 with occurrence 1, where b3 and b4 hold 2 and 1 matches, gives row b3
            // and occurrence 4.
            var at = bubbleParts?.LastOrDefault(p => p <= part, -1) ?? -1;
            // When the match's own part is drawn (at == part), it keeps its row and occurrence.
            if (at >= 0 && at < part)
            {
                var occurrence = 0;
                foreach (var unit in units)
                    if (unit.MessageId == match.MessageId && unit.RowId.StartsWith(prefix, StringComparison.Ordinal)
                        && int.TryParse(unit.RowId[prefix.Length..], out var u) && u >= at && u < part)
                        occurrence += Ranges(query, unit.Text).Count;
                return ($"{prefix}{at}", occurrence + match.Occurrence);
            }
        }
        return (match.RowId, match.Occurrence);
    }

    /// <summary>The match's index among all matches in its message.</summary>
    public static int MessageOccurrence(ChatFindMatch match, IReadOnlyList<ChatFindUnit> units, string query)
    {
        var before = 0;
        foreach (var unit in units)
        {
            if (unit.MessageId != match.MessageId) continue;
            // Units are in message order, so only rows before the match's row are counted.
            // Example: 3 earlier matches and occurrence 1 give 4.
            if (unit.RowId == match.RowId) break;
            before += Ranges(query, unit.Text).Count;
        }
        return before + match.Occurrence;
    }

    /// <summary>The one-based position of the current match and the total.</summary>
    public static string CountText(int? current, int total, string query, bool hasOlder = false)
        => Normalized(query).Length == 0
            ? ""
            : total <= 0
                ? (hasOlder ? "No Results Yet" : "No Results")
                : $"{(current ?? 0) + 1} of {total}";

    /// The same match after results are rebuilt; otherwise the last one.
    public static int? KeepCurrent(ChatFindMatch? previous, IReadOnlyList<ChatFindMatch> matches)
    {
        if (matches.Count == 0) return null;
        if (previous != null)
        {
            // The previous match is found again by ==. When none compares equal, the last match,
            // which is latest in reading order, becomes current.
            for (var i = 0; i < matches.Count; i++) if (matches[i] == previous) return i;
        }
        return matches.Count - 1;
    }

    public static int? Step(int? current, int count, bool forward)
    {
        if (count <= 0) return null;
        // With nothing current, forward starts at the first match and backward at the last.
        if (current == null) return forward ? 0 : count - 1;
        // Wraps at both ends. Example: count 5, current 0, backward gives 4.
        return forward ? (current.Value + 1) % count : (current.Value - 1 + count) % count;
    }

    /// What follows a voice memo in the text; null when the text is no voice memo.
    public static string? VoiceMemoRest(string text)
        => Voice.VoiceMemo.Parse(text) is { } memo
            ? memo.Rest
            : null;
}

public sealed class ChatFindModel
{
    public string Query { get; private set; } = "";
    public IReadOnlyList<ChatFindMatch> Matches { get; private set; } = Array.Empty<ChatFindMatch>();
    public int? Current { get; private set; }
    public bool IsActive { get; private set; }
    public bool HasOlder { get; private set; }

    public void Open() => IsActive = true;
    public void Close()
    {
        IsActive = false;
        Query = "";
        Matches = Array.Empty<ChatFindMatch>();
        Current = null;
        _units = Array.Empty<ChatFindUnit>();
    }

    /// Returns true when the caller should navigate to the current match: always, unless a live
    /// refresh (keepCurrent) had a previous match to keep.
    public bool Search(string query, IEnumerable<ChatMessage> messages, bool keepCurrent, bool hasOlder = false)
    {
        Query = query;
        HasOlder = hasOlder;
        // One unit scan per search.
        _units = ChatFind.Units(messages);
        // Read before Matches is replaced, so the match being kept comes from the old results.
        var previous = Current is int c && c < Matches.Count ? Matches[c] : null;
        Matches = ChatFind.Matches(query, _units);
        Current = ChatFind.KeepCurrent(keepCurrent ? previous : null, Matches);
        return !keepCurrent || previous == null;
    }

    public bool CanStep => IsActive && Matches.Count > 0;

    public void Step(bool forward)
    {
        if (Matches.Count == 0) return;
        Current = ChatFind.Step(Current, Matches.Count, forward);
    }

    public ChatFindMatch? CurrentMatch => Current is int c && c < Matches.Count ? Matches[c] : null;

    public string CountText => ChatFind.CountText(Current, Matches.Count, Query, HasOlder);

    /// Highlight state for a message: the query and, when the current match is in it, its index there.
    public ChatFindHighlight? Highlight(string messageId)
    {
        if (!IsActive || ChatFind.Normalized(Query).Length == 0 || Matches.Count == 0) return null;
        // This uses the units from the same search that built Matches, so occurrence counts line
        // up.
        var current = CurrentMatch is { } m && m.MessageId == messageId
            ? ChatFind.MessageOccurrence(m, _units, Query)
            : (int?)null;
        return new ChatFindHighlight(Query, current);
    }

    /// Built once per search.
    private IReadOnlyList<ChatFindUnit> _units = Array.Empty<ChatFindUnit>();
}
