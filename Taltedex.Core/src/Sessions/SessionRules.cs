using Taltedex.Core.Bots;

namespace Taltedex.Core.Sessions;

/// <summary>How a sidebar session row reads in the lists: its title, preview, detail line and
/// owner, and which rows the chat lists leave out.</summary>
public static class SessionRules
{
    public const string Untitled = "Untitled";

    /// <summary>The row's own title, trimmed; "Untitled" when it has none.</summary>
    public static string Title(SidebarSessionRow row) =>
        string.IsNullOrWhiteSpace(row.Title) ? Untitled : row.Title.Trim();

    /// <summary>The row's preview on one line.</summary>
    public static string PreviewOf(SidebarSessionRow row) => SessionStripRules.CompactPreview(row.Preview);

    /// <summary>The detail line: branch, model, message and tool-call counts, each only when
    /// known, joined with " · "; "" when none is.</summary>
    public static string Metadata(string? branch, string? model, long? messages, long? toolCalls)
    {
        var parts = new List<string>();
        if (!string.IsNullOrWhiteSpace(branch)) parts.Add(branch.Trim());
        if (!string.IsNullOrWhiteSpace(model)) parts.Add(model.Trim());
        if (messages is { } m) parts.Add(m == 1 ? "1 message" : $"{m} messages");
        if (toolCalls is { } t and > 0) parts.Add(t == 1 ? "1 tool call" : $"{t} tool calls");
        return string.Join(" · ", parts);
    }

    /// <summary>A bot's own chat, which the bot list shows instead of the chat lists.</summary>
    public static bool IsBotChat(SidebarSessionRow row) => row.Title?.Trim() == RosterRules.BotChatTitle;

    /// <summary>A run no person started here: scheduled jobs and tool-spawned sessions.</summary>
    public static bool IsBackgroundRun(SidebarSessionRow row) => SessionStripRules.IsExcludedSource(row.Source);

    /// <summary>The name of the bot that owns a profile's chats: the name the bot list gives it,
    /// else the name made from the profile.</summary>
    public static string OwnerName(string profile, IReadOnlyDictionary<string, string> botNames) =>
        botNames.TryGetValue(profile, out var name) && !string.IsNullOrWhiteSpace(name)
            ? name
            : Bots.BotIdentity.DisplayName(profile, "");
}
