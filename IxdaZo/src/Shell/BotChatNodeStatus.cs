namespace IxdaZo.Shell;

/// <summary>What the end of a chat's connector says about the chat (<see cref="BotChatsLineView.StatusOf"/>):
/// waiting on you, working, unread, or nothing.</summary>
public enum BotChatNodeStatus
{
    Quiet,
    Unread,
    Working,
    Waiting,
}
