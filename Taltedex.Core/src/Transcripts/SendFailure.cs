namespace Taltedex.Core.Transcripts
{
    using System;
    using System.Linq;
    using System.Text.Json;

    /// <summary>
    /// The "couldn't send" state — the receipt for the message that didn't go.
    /// </summary>
    public sealed record SendFailure(string Reason, bool TimedOut, bool Offline, DateTimeOffset At)
    {
        /// <summary>The receipt's heading.</summary>
        public const string Title = "Couldn’t Send";

        /// <summary>The one sentence the user sees. Says their message is still there.</summary>
        public string Body =>
            TimedOut
                ? "The computer running Taltedex didn’t answer in time. Your message is still in the box below."
                : Offline
                    ? "You’re offline. Your message is still in the box below."
                    : TurnErrors.Owned.Test(Reason)
                        ? "Your message is still in the box below. Taltedex has this chat open somewhere else, "
                            + "like the Taltedex desktop app. Close it there and try again, or start a new chat."
                        : TurnErrors.OwnerBusy.Test(Reason)
                            ? "Your message is still in the box below. Taltedex is still running a reply in this "
                                + "chat. Send it again when that reply is done."
                            : OneSentence(Reason) is { Length: > 0 } reply
                                ? "Your message is still in the box below. " + reply
                                : "Your message is still in the box below.";

        /// <summary>
        /// The reason, for the copy button. Null unless one of the reason's lines starts with
        /// "Details:", so the receipt doesn't carry a button that copies what it already said.
        /// </summary>
        public string? CopyText =>
            TxText.NonEmptyLines(Reason).Any(l => TxText.TrimSpaces(l).StartsWith("Details:", StringComparison.Ordinal))
                ? Reason
                : null;

        /// <summary>The first line of the reason, trimmed to one sentence.</summary>
        public static string OneSentence(string reason)
        {
            var text = reason.Trim();
            var lines = TxText.NonEmptyLines(text);
            if (lines is { Count: > 0 }) text = lines[0];
            // Cut to 159 characters, drop trailing spaces and add an ellipsis, so the sentence is
            // at most 160 characters; a 200-character line comes out as 159 characters plus "…".
            if (text.Length > 160) text = TxText.TrimSpaces(text[..159]) + "…";
            // Checked after trimming because an empty text would make text[..1] below throw.
            if (text.Length == 0) return "";

            text = text[..1].ToUpperInvariant() + text[1..];
            // "…" counts as an ending, so a shortened sentence doesn't get a full stop after the
            // ellipsis.
            if (!".!?…".Contains(text[^1])) text += ".";
            return text;
        }

        /// <summary>
        /// Builds the receipt for a failure. Timeouts and the offline state are recognised here
        /// because they arrive as ordinary error strings too, not as their own event.
        /// </summary>
        public static SendFailure Make(string reason, DateTimeOffset? now = null)
        {
            var trimmed = (reason ?? "").Trim();
            var l = trimmed.ToLowerInvariant();
            // Matched on the lowercased text, with both the curly and the straight apostrophe, so
            // either spelling of the same message is recognised.
            var timed = l.Contains("timed out") || l.Contains("timeout") || l.Contains("didn’t answer in time") || l.Contains("didn't answer in time");
            var offline = l.StartsWith("you’re offline", StringComparison.Ordinal) || l.StartsWith("you're offline", StringComparison.Ordinal)
                || l.Contains("internet connection appears to be offline") || l.Contains("not connected to the internet");
            // A timeout wins, so the two flags are never both true. The stored reason is the
            // trimmed text in its original case.
            return new SendFailure(trimmed, timed, offline && !timed, now ?? DateTimeOffset.Now);
        }
    }
}
