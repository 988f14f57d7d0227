/*
 * Builds a hidden seed conversation for a side thread from the main chat's messages. Rows filters
 * and merges messages, keeps the newest within the turn and character budgets, and ends with a
 * note from ClosingNote that may carry an anchor tag. Params turns the rows into a JSON array.
 * AnchorRow reads the tag back, and IsClosingNote recognises the note by phrases it shares with
 * ClosingNote, so their wording must stay in step.
 */
using System;
using System.Collections.Generic;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using Taltedex.Core.Model;

namespace Taltedex.Core.Chat;

public static class ThreadSeed
{
    /// <summary>
    /// Matches the tag ClosingNote appends; the captured digits are the row id.
    /// </summary>
    private static readonly Regex AnchorRx =
        new(@"\[thread anchor: row (\d+)\]", RegexOptions.Compiled);

    // Small on purpose: a recent slice is enough to answer in context, and the closing note below
    // tells the model this is a side thread.
    public const int MaxTurns = 24;
    public const int MaxCharacters = 16_000;
    public const int PerRowCharacters = 4_000;

    public sealed record Row(string Role, string Text);

    public static List<Row> Rows(
        IReadOnlyList<ChatMessage> messages,
        bool running,
        int? anchorRow = null,
        string? busyReason = null)
    {
        var all = new List<Row>();
        // Skips system lines, messages with a Sender, failed replies, still-streaming replies and
        // blank text; consecutive messages of one role merge into one row joined by a blank line.
        foreach (var m in messages)
        {
            if (m.Role == Role.System || m.Sender != null || m.Error != null) continue;
            if (m.Role == Role.Assistant && m.IsStreaming) continue;
            var text = m.Text.Trim();
            if (text.Length == 0) continue;
            var role = m.Role == Role.User ? "user" : "assistant";
            if (all.Count > 0 && all[^1].Role == role)
                all[^1] = all[^1] with { Text = all[^1].Text + "\n\n" + text };
            else
                all.Add(new Row(role, text));
        }

        var cap = MaxCharacters;
        var rows = new List<Row>();
        // Walks newest first so the budget goes to recent rows: each row is clipped to the smaller
        // of PerRowCharacters and what is left, stopping at MaxTurns rows or an exhausted budget.
        for (var i = all.Count - 1; i >= 0 && rows.Count < MaxTurns && cap > 0; i--)
        {
            var candidate = Clipped(all[i].Text, Math.Min(PerRowCharacters, cap));
            cap -= candidate.Length;
            rows.Add(new Row(all[i].Role, candidate));
        }
        // Back in time order, leading assistant rows are dropped so the seed opens with a user
        // row.
        rows.Reverse();
        while (rows.Count > 0 && rows[0].Role == "assistant") rows.RemoveAt(0);
        if (rows.Count == 0) return new List<Row>();
        // The running wording applies only when the seed ends on an unanswered user row.
        var note = ClosingNote(running && rows[^1].Role == "user", anchorRow, busyReason);
        if (rows[^1].Role == "assistant")
            rows[^1] = rows[^1] with { Text = rows[^1].Text + "\n\n" + note };
        else
            rows.Add(new Row("assistant", note));
        return rows;
    }

    public static string ClosingNote(bool running, int? anchorRow, string? busyReason = null)
    {
        string note;
        if (!string.IsNullOrWhiteSpace(busyReason))
            note = "(The main chat is currently busy with " + busyReason + ". This is a side thread of the same chat: here I answer only what is asked in this thread, and I leave that job to the main chat.)";
        else if (running)
            note = "(I am still working on that in the main chat. This is a side thread of the same chat: here I answer only what is asked in this thread, and I leave that job to the main chat.)";
        else
            note = "(This is a side thread of the main chat above: here I answer only what is asked in this thread.)";
        return anchorRow is { } r ? $"{note} [thread anchor: row {r}]" : note;
    }

    public static int? AnchorRow(string text)
    {
        var matches = AnchorRx.Matches(text);
        if (matches.Count == 0) return null;
        // The last tag wins; digits too large for int give null.
        return int.TryParse(matches[^1].Groups[1].Value, out var id) ? id : null;
    }

    public static bool IsClosingNote(string text) =>
        text.Contains("This is a side thread of the same chat: here I answer only what is asked in this thread", StringComparison.Ordinal) ||
        text.Contains("This is a side thread of the main chat above: here I answer only what is asked in this thread", StringComparison.Ordinal);

    public static JsonArray Params(IReadOnlyList<Row> rows)
    {
        var array = new JsonArray();
        foreach (var row in rows)
        {
            array.Add(new JsonObject
            {
                ["role"] = row.Role,
                ["content"] = row.Text,
                ["display_kind"] = "hidden",
            });
        }
        return array;
    }

    public static string Clipped(string text, int limit)
    {
        if (text.Length <= limit) return text;
        const string marker = "\n[…]\n";
        // Example: limit 100 with the five-character marker keeps 95 characters, the first 63 and
        // the last 32, giving exactly 100. Limits of 45 or less fall back to a plain cut, and a
        // negative limit gives an empty string.
        if (limit <= marker.Length + 40) return text[..Math.Max(0, limit)];
        var keep = limit - marker.Length;
        var head = keep * 2 / 3;
        return text[..head] + marker + text[^(keep - head)..];
    }
}
