using Taltedex.Core.Bots;
using Taltedex.Core.Voice;

namespace Taltedex.Core.Groups;

/// <summary>
/// The WORDING for a group chat's rows and activity pane — every sentence a person reads in one place so a row reads the same wherever it's seen.
/// PROVIDES: the two-line row logic; the message preview; the activity-pane lines + symbols; the spoken row summary.
/// DEPENDS ON: GroupMessage, GroupActivityEvent, GroupKeys, RosterPreview.StripMarkdown, VoiceMemo.
/// </summary>
public static class GroupRowWords
{
    public enum Tone { Secondary, Tint, Orange }
    public sealed record Line(string Text, Tone Tone);
    public sealed record ActivityLine(string Text, string Symbol, bool Red = false);

    /// <summary>The participant count — one place, so the word never forks.</summary>
    public static string Bots(int count)
        => $"{count} {(count == 1 ? "bot" : "bots")}";

    /// <summary>Live presence, kept short — rows truncate long lines.</summary>
    public static string Replying(IReadOnlyList<string> names)
        => names.Count switch
        {
            0 => "Replying…",
            1 => names[0] + " is replying…",
            2 => names[0] + " and " + names[1] + " are replying…",
            _ => $"{names[0]}, {names[1]} and {names.Count - 2} more are replying…",
        };

    /// <summary>Paused participants, numbered or named.</summary>
    public static string Paused(IReadOnlyList<string> names)
        => names.Count == 1 ? names[0] + " is paused" : $"{names.Count} bots paused";

    /// <summary>
    /// Unlike Members, this never shortens to a count; every name is listed however long.
    /// </summary>
    public static string MembersOrNone(IReadOnlyList<string> names)
        => names.Count == 0 ? "No bots yet" : string.Join(", ", names);

    /// <summary>
    /// A chat's members worded for a row — the count instead of names past
    /// 32 characters.
    /// </summary>
    public static string Members(IReadOnlyList<string> names)
    {
        // Counting is done on the joined text, so names are kept only while the whole line,
        // separators included, fits.
        var joined = string.Join(", ", names);
        // An empty list, or a single empty name, both join to "" and read as no members.
        if (joined.Length == 0) return "No bots yet";
        // The limit is measured with GroupKeys.Characters, not string length. Any join over 32
        // collapses to the count, e.g. four names falls back to "4 bots".
        return GroupKeys.Characters(joined) <= 32 ? joined : Bots(names.Count);
    }

    /// <summary>One message's preview — "You" for the user's own line, else the sender's label or name, then the flattened text capped at 160 characters.</summary>
    public static string Preview(GroupMessage entry, IReadOnlyDictionary<string, string> labels)
    {
        // The user's own lines always read "You"; labels only rename other senders.
        var who = entry.From.Kind == GroupAuthorKind.User
            ? "You"
            : labels.GetValueOrDefault(entry.From.Name) ?? entry.From.Name;
        // A voice memo previews as its transcript line; anything that doesn't parse as one
        // previews as raw text.
        var text = VoiceMemoLine(entry.Text) ?? entry.Text;
        // Splitting on a null separator splits on any whitespace, so newlines and runs of spaces
        // collapse to single spaces.
        var flat = string.Join(" ", RosterPreview.StripMarkdown(text)
            .Split(null as char[], StringSplitOptions.RemoveEmptyEntries));
        var body = GroupKeys.Prefix(flat, 160);
        // A message that flattens to nothing shows "…" so the row never ends on a bare colon.
        return who + ": " + (body.Length == 0 ? "…" : body);
    }

    /// <summary>THE SECOND LINE — waiting on you beats replying, replying beats the half-available count, then the preview or the participant count.</summary>
    public static Line SecondLine(
        bool waitingOnUser, IReadOnlyList<string> replying, int available, int driven,
        bool offline, GroupMessage? last, IReadOnlyDictionary<string, string> labels, int memberCount)
    {
        if (waitingOnUser) return new Line("Waiting for your reply", Tone.Orange);
        if (replying.Count > 0) return new Line(Replying(replying), Tone.Tint);
        // Shown only when some bots are driven and not all are reachable; offline always reports
        // 0, e.g. "0 of 3 available".
        if (driven > 0 && (offline || available < driven))
            return new Line($"{(offline ? 0 : available)} of {driven} available", Tone.Orange);
        if (last != null) return new Line(Preview(last, labels), Tone.Secondary);
        return new Line(Bots(memberCount), Tone.Secondary);
    }

    /// <summary>One activity event's sentence + SF Symbol.</summary>
    public static ActivityLine Activity(GroupActivityEvent e, string name) => e.Kind switch
    {
        GroupActivityKind.Queued => new ActivityLine("You sent a message", "bubble.left"),
        GroupActivityKind.Working => new ActivityLine(name + " is working…", "arrow.triangle.2.circlepath"),
        GroupActivityKind.Replied => new ActivityLine(name + " replied", "checkmark"),
        GroupActivityKind.Passed => new ActivityLine(name + " passed", "circle"),
        GroupActivityKind.TimedOut => new ActivityLine(name + " took too long", "clock", true),
        GroupActivityKind.Failed => (e.Detail ?? "").Trim() == "no-slot"
            ? new ActivityLine(name + " couldn't start — too many bots running", "exclamationmark.circle", true)
            : new ActivityLine((e.Detail ?? "").Trim().Length == 0 ? name + " hit an error" : name + " hit an error — " + (e.Detail ?? "").Trim(), "exclamationmark.circle", true),
        GroupActivityKind.Cancelled => new ActivityLine("Turn interrupted by a newer message", "xmark"),
        GroupActivityKind.Settled => new ActivityLine("Turn settled", "checkmark.circle"),
        GroupActivityKind.Capped => new ActivityLine("Turn stopped at the round/message cap", "forward.end"),
        GroupActivityKind.Delivered => new ActivityLine(name + " delivered a late reply", "envelope.open"),
        GroupActivityKind.Held => new ActivityLine(name + " is held (stopped by you) — @mention it or say resume to release", "pause"),
        _ => new ActivityLine("You stopped the room — remaining turns are held until resumed", "stop"),
    };

    /// <summary>THE ROW'S spoken summary — name, last line, the time as given, then state markers.</summary>
    public static string AccessibilityLabel(string name, string line, string time, bool unread, bool pinned, bool muted, bool hidden = false)
    {
        // Name and line are always spoken, even when empty; the optional markers follow in this
        // fixed order.
        var parts = new List<string> { name, line };
        if (time.Length > 0) parts.Add(time);
        if (unread) parts.Add("Unread");
        if (pinned) parts.Add("Pinned");
        if (muted) parts.Add("Muted");
        if (hidden) parts.Add("Hidden");
        // Sentence-ends every part but the last so a bare separator
        // doesn't run the parts together.
        return string.Join(" ", parts.Select((p, i) =>
            i < parts.Count - 1 && (p.Length == 0 || !".…?!".Contains(p[^1])) ? p + "." : p));
    }

    /// <summary>The transcript line for a voice memo — shared here so the list and thread quote the same wording.</summary>
    internal static string? VoiceMemoLine(string text)
        => VoiceMemo.Parse(text)?.TranscriptLine;
}

/// <summary>
/// Reads the sender marker that prefixes a delivered message: the sender's name,
/// @handle, and the rest of the text.
/// PROVIDES: Parsed, Parse.
/// DEPENDS ON: nothing.
/// </summary>
public static class DeliverySender
{
    /// <summary>
    /// Handle is always lower-case; Body is the text after the marker, trimmed.
    /// </summary>
    public sealed record Parsed(string Name, string Handle, string Body);

    /// <summary>Both marker shapes: the named footer and the plain handle bracket.</summary>
    public static Parsed? Parse(string text)
    {
        var m = Pattern.Match(text);
        if (!m.Success) return null;
        // Group 3 only matches in the bracket shape, where the one value stands in for both name
        // and handle.
        var bracket = m.Groups[3].Success ? m.Groups[3].Value : null;
        var name = (m.Groups[1].Success ? m.Groups[1].Value : bracket ?? "agent").Trim(' ', '\t');
        // A name of only spaces or tabs trims to empty and is rejected rather than shown blank.
        if (name.Length == 0) return null;
        // A footer without "(@handle)" falls back to the name, lowercased, as the handle.
        var handle = (m.Groups[2].Success ? m.Groups[2].Value : bracket ?? name).Trim(' ', '\t').ToLowerInvariant();
        // The regex is anchored at the start, so a marker is only read at the very beginning of
        // the text.
        var body = text[(m.Index + m.Length)..].Trim();
        return new(name, handle, body);
    }

    // Named footer `Message from <ICON> <NAME> (@<HANDLE>): `, or the
    // handle-only bracket `[Message from agent 'x']`.
    private static readonly System.Text.RegularExpressions.Regex Pattern = new(
        @"^(?:Message from (?:🤖\s*)?([^:\n(]{1,64}?)(?:\s*\(@([a-z0-9][a-z0-9_-]{0,63})(?:@[a-zA-Z0-9][a-zA-Z0-9_-]{0,63})?\))?:\s*|\[Message from agent '([^']{1,64})'\]\s*)");
}
