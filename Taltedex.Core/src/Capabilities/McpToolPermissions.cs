/*
 * Maps each MCP tool permission level to the token Taltedex uses and to the titles, subtitles and
 * glyphs the UI shows, and Parse reads a token back into a level. Every switch except Parse falls
 * through to the Blocked wording, so any enum value not named in a switch is serialized and shown
 * as Blocked.
 */
namespace Taltedex.Core.Capabilities;

/// <summary>What each permission level means for this MCP client, in one place so
/// the UI and any tooltip can't drift apart.</summary>
public static class McpToolPermissions
{
    /// <summary>
    /// The four levels in a fixed order, from the one that runs without asking to the one that
    /// hides the tool, for anything that lists every choice; a new level must be added here as well
    /// as to each switch.
    /// </summary>
    public static readonly McpToolPermission[] All =
    [
        McpToolPermission.AlwaysAllow,
        McpToolPermission.AutoReview,
        McpToolPermission.NeedsApproval,
        McpToolPermission.Blocked,
    ];

    /// <summary>Taltedex' token for this level.</summary>
    public static string Raw(this McpToolPermission level) => level switch
    {
        McpToolPermission.AlwaysAllow => "always_allow",
        McpToolPermission.AutoReview => "auto_review",
        McpToolPermission.NeedsApproval => "needs_approval",
        _ => "blocked",
    };

    /// <summary>
    /// The inverse of Raw for the four exact tokens. Matching is case-sensitive, and null, empty or
    /// any other text gives null rather than a default, so Parse("Blocked") is null while every
    /// named level survives a Raw/Parse round trip.
    /// </summary>
    public static McpToolPermission? Parse(string? raw) => raw switch
    {
        "always_allow" => McpToolPermission.AlwaysAllow,
        "auto_review" => McpToolPermission.AutoReview,
        "needs_approval" => McpToolPermission.NeedsApproval,
        "blocked" => McpToolPermission.Blocked,
        _ => null,
    };

    /// <summary>What shows in the combo.</summary>
    public static string Title(this McpToolPermission level) => level switch
    {
        McpToolPermission.AlwaysAllow => "Always allow",
        McpToolPermission.AutoReview => "Auto-review",
        McpToolPermission.NeedsApproval => "Needs approval",
        _ => "Blocked",
    };

    /// <summary>Compact label for a tool row, where the full name won't fit.</summary>
    public static string ShortTitle(this McpToolPermission level) => level switch
    {
        McpToolPermission.AlwaysAllow => "Always",
        McpToolPermission.AutoReview => "Auto",
        McpToolPermission.NeedsApproval => "Approve",
        _ => "Blocked",
    };

    /// <summary>One line on what the level does, for the UI.</summary>
    public static string Subtitle(this McpToolPermission level) => level switch
    {
        McpToolPermission.AlwaysAllow => "Runs without asking",
        McpToolPermission.AutoReview => "Asks before a call that changes something",
        McpToolPermission.NeedsApproval => "Asks you every time",
        _ => "Hidden from this bot",
    };

    /// <summary>The segment's glyph, as a Fluent Icons codepoint.</summary>
    public static string Glyph(this McpToolPermission level) => level switch
    {
        McpToolPermission.AlwaysAllow => "\uE83D",
        McpToolPermission.AutoReview => "\uE945",
        McpToolPermission.NeedsApproval => "\uE7BA",
        _ => "\uE711",
    };
}
