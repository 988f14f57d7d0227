using System;
using System.Linq;

namespace Taltedex.Core.Transcripts
{
    public sealed record ErrorCardWords(string Title, string Reason, bool Retry, bool ChooseModel);

    /// <summary>
    /// Title and reason of the card shown for a failed turn; a classified error's
    /// own wording takes precedence and decides which action is offered.
    /// </summary>
    public static class ErrorCard
    {
        /// <summary>
        /// Uses a typographic apostrophe, not "'".
        /// </summary>
        public static string Title(string bot) => bot + " couldn’t finish this reply";

        public static ErrorCardWords Make(string error, string bot, bool retry,
            DateTimeOffset? at = null, DateTimeOffset? now = null)
        {
            var title = Title(bot);
            bool chooseModel = false;
            // This reason stays only when TurnErrors.Copy gives no classified copy.
            var reason = Reason(error, retry, bot);
            if (TurnErrors.Copy(error, now, at) is { } copy)
            {
                title = copy.Title;
                switch (copy.Primary)
                {
                    // ChooseModel and NewChat turn off retry even when the caller asked for it.
                    case TurnErrorPrimary.ChooseModel: chooseModel = true; retry = false; break;
                    case TurnErrorPrimary.NewChat: retry = false; break;
                    case TurnErrorPrimary.Retry: break;
                }
                // This reads retry after the switch. So a ChooseModel copy keeps its body, and a
                // NewChat copy always goes through WithoutRetryWords.
                reason = retry || chooseModel ? copy.Body : TurnErrors.WithoutRetryWords(copy.Body);
            }
            return new ErrorCardWords(title, reason, retry, chooseModel);
        }

        /// <summary>
        /// The card's reason: an empty error gets the bot's own wording, a short
        /// one-line error shows as it is, anything else a generic message.
        /// </summary>
        public static string Reason(string error, bool retry = false, string bot = "Taltedex")
        {
            var trimmed = error.Trim();
            // The fixed "Taltedex" wording is reworded with this bot's name.
            if (trimmed.Length == 0
                || trimmed == "Taltedex ended this turn without a reply.")
                return retry
                    ? bot + " ended this turn without a reply. Click Try Again to send it again."
                    : bot + " ended this turn without a reply.";
            // Both the straight and the typographic apostrophe count as the generic message.
            var generic = trimmed == "Taltedex couldn't finish this turn."
                || trimmed == "Taltedex couldn’t finish this turn.";
            // At most 160 characters on one line are shown as they are. A 161-character error gets
            // the generic message.
            if (!generic && trimmed.Length <= 160 && !trimmed.Any(TxText.IsNewline)) return trimmed;
            return retry
                ? "Something went wrong while " + bot + " was replying. Try again, or copy the details if it keeps happening."
                : "Something went wrong while " + bot + " was replying. Copy the details if it keeps happening.";
        }
    }
}
