/*
 * Splits live dictation text into a settled part and a short pending tail for the dock, or returns
 * the placeholder as the secondary part when there is no text. Pending words beyond the trailing
 * limit are moved onto the settled part. Text longer than the character limit is cut from the
 * front behind an ellipsis, and the pending tail stays separate when the clipped text still ends
 * with it.
 */
using System;
using System.Linq;

namespace Taltedex.Core.Voice;

public sealed record LiveWordsRun(string Primary, string Secondary, bool IsPlaceholder);

// LiveWordsDisplay — the dock's trailing-words formatter, pure so the dock
// view only paints it.
public static class LiveWordsDisplay
{
    public const string Placeholder = "Listening…";

    public static LiveWordsRun Format(LiveWordsText text, int maxTrailingWords = 2, int maxChars = 140)
    {
        if (string.IsNullOrWhiteSpace(text.Text))
        {
            return new LiveWordsRun("", Placeholder, true);
        }

        var settled = text.Settled.Trim();
        var pending = text.Pending.Trim();
        if (pending.Length > 0)
        {
            var words = pending.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            // E.g. pending "a b c d" with a limit of 2 moves "a b" onto settled and leaves "c d"
            // pending.
            if (words.Length > maxTrailingWords)
            {
                var moved = string.Join(" ", words.Take(words.Length - maxTrailingWords));
                settled = string.IsNullOrEmpty(settled) ? moved : settled + " " + moved;
                pending = string.Join(" ", words.Skip(words.Length - maxTrailingWords));
            }
        }

        // The joining space is counted only when both parts are non-empty, matching how they are
        // joined below.
        var length = settled.Length + (settled.Length > 0 && pending.Length > 0 ? 1 : 0) + pending.Length;
        // A maxChars of 4 or less turns truncation off.
        if (maxChars > 4 && length > maxChars)
        {
            var budget = maxChars - 2;
            var joined = string.IsNullOrEmpty(pending)
                ? settled
                : string.IsNullOrEmpty(settled) ? pending : settled + " " + pending;
            // Keeps the last maxChars − 2 characters, leaving room for the "… " prefix.
            var tail = joined[^Math.Min(budget, joined.Length)..].TrimStart();
            var space = tail.IndexOf(' ');
            // Drops the partial leading word, unless that would leave fewer than four characters.
            if (space > 0 && space < tail.Length - 4)
            {
                tail = tail[(space + 1)..];
            }

            var clipped = "… " + tail;
            // The pending words keep their (secondary) role after truncation.
            if (pending.Length > 0 && clipped.EndsWith(pending, StringComparison.Ordinal))
            {
                return new LiveWordsRun(clipped[..^pending.Length].TrimEnd(), pending, false);
            }

            return new LiveWordsRun(clipped, "", false);
        }

        return new LiveWordsRun(settled, pending, false);
    }
}
