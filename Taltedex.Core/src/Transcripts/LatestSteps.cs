using System.Linq;
using System.Collections.Generic;
using Taltedex.Core.Model;

namespace Taltedex.Core.Transcripts
{
    /// <summary>
    /// The tool steps of the newest turn: those of the assistant messages after
    /// the last user message, without hidden tools.
    /// </summary>
    public static class LatestSteps
    {
        /// <summary>Title shown when the latest reply has no steps.</summary>
        public const string EmptyTitle = "No Steps in the Latest Reply";

        /// <summary>Hint shown when the latest reply has no steps.</summary>
        public const string EmptyHint = "The tools a bot runs for its latest reply are listed here as it works. An earlier reply’s steps stay with that reply in the chat.";

        public static List<(ChatMessage Message, ToolCall Tool)> Of(IReadOnlyList<ChatMessage> messages)
        {
            var result = new List<(ChatMessage, ToolCall)>();
            int last = messages.Count - 1;
            if (last < 0) return result;
            // Walks back to just after the last user message. If the last message is from the
            // user, the result is empty. With no user message at all, every message counts.
            int start = last;
            while (start > 0 && messages[start - 1].Role != Role.User) start--;
            for (int i = start; i <= last; i++)
            {
                var m = messages[i];
                if (m.Role != Role.Assistant) continue;
                // Steps keep message order, then tool order within each message.
                foreach (var t in m.Tools.Where(c => !RunSummary.Hidden(c))) result.Add((m, t));
            }
            return result;
        }
    }
}
