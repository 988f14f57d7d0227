namespace Taltedex.Core.Asks;

/// <summary>
/// Where a reply should go: the target app plus optional recipient, subject and
/// sender.
/// </summary>
public sealed record AskReplyTo(
    string App,
    string To = "",
    string Subject = "",
    string From = "");

/// <summary>
/// A titled page a reply can send the reviewer to.
/// </summary>
public sealed record AskLink(string Title, Uri Url);
