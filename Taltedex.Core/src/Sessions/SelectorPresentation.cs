/*
 * Plain display records for entries in the session strip and for bot chats grouped under a title.
 */
namespace Taltedex.Core.Sessions;

public sealed record SessionStripEntry(
    string Id,
    string Title,
    bool IsBotChat,
    bool Working,
    bool Unread,
    bool Current,
    string Detail = "",
    bool Pinned = false);

public sealed record BotChatGroup(string Title, IReadOnlyList<SessionSummary> Chats);
