using System.Text.Json.Nodes;

namespace Taltedex.Core.Transcripts;

/// <summary>
/// Emoji reactions on a chat message. One reaction per author per message,
/// most recent wins, so tapping a new emoji replaces your previous one.
/// </summary>
public static class MessageReactions
{
    /// <summary>The six one-tap reactions offered.</summary>
    public static readonly IReadOnlyList<string> Quick =
        ["\u2764\uFE0F", "\U0001F44D", "\U0001F44E", "\U0001F602", "\u203C\uFE0F", "\u2753"];

    /// <summary>The word the agent hears, instead of the raw emoji.</summary>
    public static string Name(string emoji) => emoji switch
    {
        "\u2764\uFE0F" => "Heart",
        "\U0001F44D" => "Thumbs Up",
        "\U0001F44E" => "Thumbs Down",
        "\U0001F602" => "Ha Ha",
        "\u203C\uFE0F" => "Exclamation Marks",
        "\u2753" => "Question Mark",
        _ => emoji,
    };

    /// <summary>
    /// Reads at most 500 entries and returns at most 64 reactions. A value that isn't an array
    /// yields an empty list. Entries with no usable emoji are dropped.
    /// </summary>
    public static IReadOnlyList<MessageReaction> Decode(JsonNode? json)
    {
        if (json is not JsonArray array)
        {
            return [];
        }
        IReadOnlyList<MessageReaction> reactions = [];
        // Entries past the first 500 are never looked at.
        foreach (var raw in array.Take(500))
        {
            var emoji = J.Str(raw, "emoji")?.Trim();
            // This counts text elements, not chars, so a multi-codepoint emoji still counts as one
            // toward the limit of 16.
            if (string.IsNullOrEmpty(emoji)
                || new System.Globalization.StringInfo(emoji).LengthInTextElements > 16)
            {
                continue;
            }
            // Lowercasing makes "User" and "user" the same author, so they merge into one
            // reaction.
            var author = J.Str(raw, "author")?.Trim().ToLowerInvariant() ?? "";
            // Non-numeric, NaN or infinite times become null, so Merge's comparison always gets a
            // real number or its null default.
            double? at = (J.Get(raw, "at") as JsonValue)?.TryGetValue<double>(out var n) == true
                && double.IsFinite(n) ? n : null;
            // Merging one entry at a time collapses duplicate authors as they arrive. Each author
            // keeps the position where it first appeared.
            reactions = Merge(reactions, [new MessageReaction(emoji, author.Length == 0 ? "user" : author, at)]);
        }
        // The cap applies after merging, so it counts distinct authors.
        return [.. reactions.Take(64)];
    }

    /// <summary>
    /// Decode a transcript row's reactions.
    /// Falls back to display_metadata, which may hold a JSON string or an object.
    /// </summary>
    public static IReadOnlyList<MessageReaction> FromRow(JsonObject row)
    {
        if (J.Get(row, "reactions") is JsonArray array)
        {
            return Decode(array);
        }
        var meta = J.Get(row, "display_metadata") switch
        {
            JsonObject o => o,
            JsonValue v when v.TryGetValue<string>(out var s) => J.Parse(s) as JsonObject,
            _ => null,
        };
        return meta is not null ? Decode(J.Get(meta, "reactions")) : [];
    }

    /// <summary>Merge by author; the later record per author wins.</summary>
    public static IReadOnlyList<MessageReaction> Merge(
        IReadOnlyList<MessageReaction> a,
        IReadOnlyList<MessageReaction> b)
    {
        // Works on a copy, so neither input list is changed.
        var result = a.ToList();
        foreach (var r in b)
        {
            var existing = result.FindIndex(x => x.Author == r.Author);
            if (existing >= 0)
            {
                // A missing time counts as oldest on the existing side and newest on the incoming
                // side, so undated records always replace. Equal times also replace. Existing at 5
                // and incoming at 3 keeps the existing one.
                if ((result[existing].At ?? double.NegativeInfinity)
                    <= (r.At ?? double.PositiveInfinity))
                {
                    // A replacement keeps the author's original position.
                    result[existing] = r;
                }
            }
            else
            {
                result.Add(r);
            }
        }
        return result;
    }

    /// <summary>
    /// Apply <paramref name="emoji"/> for <paramref name="author"/>,
    /// or clear it with null. Re-sending the emoji you already have also
    /// clears: reactions carry no count, so it is how one is removed.
    /// </summary>
    public static IReadOnlyList<MessageReaction> Applying(
        IReadOnlyList<MessageReaction> reactions,
        string? emoji,
        string author = "user",
        double? at = null)
    {
        var mine = reactions.FirstOrDefault(r => r.Author == author);
        var others = reactions.Where(r => r.Author != author).ToList();
        // Null, or the emoji you already have, removes your reaction and adds nothing.
        if (emoji is null || mine?.Emoji == emoji)
        {
            return others;
        }
        // Seconds with millisecond precision, e.g. 1234567 ms becomes 1234.567. The new reaction
        // always goes last.
        others.Add(new MessageReaction(emoji, author,
            at ?? DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() / 1000.0));
        return others;
    }

    /// <summary>Group reactions by emoji to render chips, each reaction from an author.</summary>
    public static IReadOnlyList<ReactionChip> Chips(IReadOnlyList<MessageReaction> reactions)
    {
        var chips = new List<ReactionChip>();
        foreach (var r in reactions)
        {
            // Chips keep the order in which each emoji first appears. Mine is true if any reaction
            // in the group is yours.
            var i = chips.FindIndex(c => c.Emoji == r.Emoji);
            if (i >= 0)
            {
                chips[i] = chips[i] with { Count = chips[i].Count + 1, Mine = chips[i].Mine || r.IsMine };
            }
            else
            {
                chips.Add(new ReactionChip(r.Emoji, 1, r.IsMine));
            }
        }
        return chips;
    }

    /// <summary>
    /// The spoken summary of a message's reactions ("Reactions: Heart from you").
    /// </summary>
    public static string Spoken(IReadOnlyList<MessageReaction> reactions, string bot) =>
        "Reactions: " + string.Join(", ", reactions.Select(r =>
            $"{Name(r.Emoji)} from {(r.IsMine ? "you" : bot)}"));
}
