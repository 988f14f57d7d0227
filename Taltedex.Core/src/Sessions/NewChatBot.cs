namespace Taltedex.Core.Sessions;

/// <summary>One bot on an account: what the new-chat picker shows, and what Core starts a chat with.</summary>
public sealed record NewChatBot(string Id, string Name, bool Hidden = false);
