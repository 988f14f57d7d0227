/*
 * Turns stored rows into a displayed transcript in two passes. The first pass splits hidden rows
 * from the rest and reads an anchor from them. The second runs only when no row was hidden and
 * cuts after the last assistant closing note. What remains goes to HistoryFold.Fold, with the
 * anchor returned beside it.
 */
using System.Collections.Generic;
using System.Linq;
using Taltedex.Core.Model;
using System.Text.Json.Nodes;

namespace Taltedex.Core.Chat;

/// Reads stored thread rows into the transcript a client shows, together with the anchor row for paging.
public static class ThreadFetch
{
    /// Hidden rows are kept out of the transcript; the last anchor found in their content is taken. Without hidden rows, the transcript keeps only what follows the last assistant closing note, and the anchor comes from that note. The remaining rows are folded into messages.
    public static Result Read(IEnumerable<JsonNode> rows)
    {
        int? anchor = null;
        var hiddenPresent = false;
        var rest = new List<JsonNode>();
        foreach (var row in rows)
        {
            if (J.Str(row, "display_kind") is "hidden")
            {
                hiddenPresent = true;
                // A hidden row without an anchor still sets hiddenPresent, which alone turns off
                // the closing-note cut below.
                if (J.Str(row, "content") is { } content && ThreadSeed.AnchorRow(content) is { } f)
                    anchor = f;
            }
            else rest.Add(row);
        }
        if (!hiddenPresent)
        {
            // Find the last closing note; rows up to and including it are dropped.
            int? headCut = null;
            for (var i = rest.Count - 1; i >= 0; i--)
                if (J.Str(rest[i], "role") is "assistant"
                    && J.Str(rest[i], "content") is { } content && ThreadSeed.IsClosingNote(content)) { headCut = i; break; }
            if (headCut is { } cut)
            {
                if (anchor is null && J.Str(rest[cut], "content") is { } content
                    && ThreadSeed.AnchorRow(content) is { } f) anchor = f;
                // Example: rows user, assistant note, user, assistant with no hidden rows give cut
                // 1, so only the last two are folded and the anchor comes from the note.
                rest = rest.Skip(cut + 1).ToList();
            }
        }
        var messages = HistoryFold.Fold(rest, 0);
        return new Result(messages, anchor);
    }

    /// The folded transcript and the anchor row, if any.
    public sealed record Result(IReadOnlyList<ChatMessage> Messages, int? AnchorRow);
}
