namespace Taltedex.Core.Sessions;

/// <summary>One selectable row: a bot to open a chat with, or a folder holding more bots.</summary>
public sealed record NewChatEntry(string Key, string Label, bool IsFolder = false);
