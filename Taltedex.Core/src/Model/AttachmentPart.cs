/*
 * Wraps a saved attachment as a chat part, which ChatMessage.Attachments returns in part order.
 */
using Taltedex.Core.Attachments;

namespace Taltedex.Core.Model;

public sealed record AttachmentPart(MessageAttachment Attachment) : ChatPart;
