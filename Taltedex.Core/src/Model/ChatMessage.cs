using Taltedex.Core.Attachments;
using Taltedex.Core.Groups;
using Taltedex.Core.Transcripts;

namespace Taltedex.Core.Model;

/// <summary>
/// A single message in the chat transcript. Holds both display
/// metadata (timestamp, streaming flag, interrupted flag) and the ordered
/// <see cref="ChatPart"/> list that drives rendering. Message <seealso cref="Sender"/>
/// identifies which agent or the user owns this message.
/// </summary>
public sealed record ChatMessage(
    string Id,
    Role Role,
    IReadOnlyList<ChatPart> Parts,
    DateTimeOffset? Timestamp = null,
    long? RowId = null,
    bool IsStreaming = false,
    bool IsPending = false,
    bool Interrupted = false,
    string? Error = null,
    int Revision = 0,
    IReadOnlyList<MessageReaction>? Reactions = null,
    long? ReactionRow = null)
{
    /// <summary>
    /// Convenience accessor for all plain-text parts joined in order. Ignores
    /// tool, error, and attachment parts.
    /// </summary>
    public string Text => string.Concat(Parts.OfType<TextPart>().Select(p => p.Text));

    /// <summary>Identifies the agent or user that authored this message.</summary>
    public ChatSender? Sender { get; init; }

    /// <summary>The scheduled job this message came from, when the row names one.</summary>
    public string? Job { get; init; }

    /// <summary>True for another bot's reply to a message this chat sent it.</summary>
    public bool ReplyToOurDM { get; init; }

    /// <summary>The newest row time folded into this message; null when it is one row.</summary>
    public DateTimeOffset? LatestTimestamp { get; init; }

    /// <summary>The plugin card a system row links to, if any.</summary>
    public PluginCard? PluginCard { get; init; }

    /// <summary>The notice a system row carries when the model refused the content, if any.</summary>
    public string? ContentRefusedNotice { get; init; }

    /// <summary>
    /// Tool calls in part order. Like Text and Attachments, this re-filters Parts on each
    /// enumeration rather than caching.
    /// </summary>
    public IEnumerable<ToolCall> Tools => Parts.OfType<ToolPart>().Select(p => p.Call);

    /// <summary>Saved files attached to the message, in insertion order.</summary>
    public IEnumerable<MessageAttachment> Attachments =>
        Parts.OfType<AttachmentPart>().Select(p => p.Attachment);
}
