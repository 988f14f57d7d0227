using System.Collections.Generic;
using System.Linq;
using Taltedex.Core.Model;

namespace Taltedex.Core.Voice;

/// <summary>The answer behind one message, reduced to what there is to read: its own text parts, in order,
/// joined by blank lines.</summary>
public sealed record SpokenReply(string MessageId, string Text, bool Pending)
{
    /// <summary>
    /// Empty text parts are dropped so no stray blank lines appear: "A", "", "B" becomes "A\n\nB".
    /// A streaming message is pending.
    /// </summary>
    public static SpokenReply Of(ChatMessage message) =>
        new(message.Id, string.Join("\n\n", message.Parts.OfType<TextPart>().Select(p => p.Text)
            .Where(t => t.Length != 0)), message.IsStreaming);

    /// <summary>The reply a conversation would read: the newest message, and only when it is the assistant's.</summary>
    public static SpokenReply? Newest(IReadOnlyList<ChatMessage> messages) =>
        messages.Count > 0 && messages[^1].Role == Role.Assistant ? Of(messages[^1]) : null;
}
