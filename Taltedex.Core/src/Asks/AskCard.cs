using System.Collections.Generic;

namespace Taltedex.Core.Asks;

/// <summary>
/// What Taltedex puts on screen when somebody asks it to. <c>Id</c> joins the card to the reply
/// that comes back.
/// </summary>
public sealed record AskCard(
    string Id,
    string Question,
    string Then,
    IReadOnlyList<string> Choices,
    string App,
    string From,
    string Place,
    string When,
    string Quote,
    IReadOnlyList<AskAttachment> Attachments,
    AskLink Link,
    IReadOnlyList<string> Replies,
    AskReplyTo ReplyTo,
    int? Recommended = null,
    string Why = "");
