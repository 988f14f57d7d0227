namespace Taltedex.Core.Coding;

using System.Text.Json.Nodes;

/// <summary>
/// Per-project automation: mark sessions done after a number of days,
/// and/or when their PR has merged.
/// </summary>
public sealed record ProjectAutoDone(int? Days = null, bool OnMerge = false)
{
}

/// <summary>
/// Optional per-project visual identity (emoji and color).
/// </summary>
public sealed record ProjectLook(
    string? Emoji = null,
    string? Color = null,
    bool ShowBranchOnRows = true)
{
}

/// <summary>
/// Defaults for a fresh chat in a project. Null fields leave the global default.
/// </summary>
public sealed record ProjectNewChatDefaults(string? Model = null, string? Reasoning = null)
{
}
