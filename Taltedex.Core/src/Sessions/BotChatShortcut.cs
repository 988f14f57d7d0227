namespace Taltedex.Core.Sessions;

/// <summary>Shortcut value for a bot chat tab's double-click → finder.</summary>
public sealed record BotChatShortcut(string Profile, string Id);
