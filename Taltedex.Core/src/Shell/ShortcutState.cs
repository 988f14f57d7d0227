namespace Taltedex.Core.Shell;

/// <summary>
/// The facts that turn a <see cref="KeyShortcuts"/> title into its live label.
/// </summary>
/// <param name="NewChatBot">The bot a plain <c>New Chat</c> opens with, or <c>null</c> while it uses the default.</param>
public sealed record ShortcutState(string? NewChatBot, bool SidebarFolded = false, bool InspectorShown = false)
{
    /// <summary>
    /// A bot's name the way the app shows it: the display name when there is one, "Taltedex"
    /// for the default bot, and otherwise the id it is called.
    /// </summary>
    public static string? BotName(string? id, string? displayName)
        => id is null ? null : displayName is not null ? displayName : id == "default" ? "Taltedex" : id;
}
