using System.Text.Json.Nodes;

namespace Taltedex.Core.Insights;

/// <summary>One commit in the update <c>whatsNew</c> lists.</summary>
public sealed record TaltedexUpdateCommit(
    string Sha,
    string Summary,
    string? Author = null,
    double? At = null)
{
    /// <summary>
    /// One commit, or <c>null</c> when there's no summary, which reads as nothing to say,
    /// not an error.
    /// </summary>
    public static TaltedexUpdateCommit? Parse(JsonNode? json)
    {
        var summary = J.Str(json, "summary")?.Trim();
        // A whitespace-only summary trims to empty and yields null, so callers must skip nulls.
        if (summary is not { Length: > 0 }) return null;
        // A missing sha becomes an empty string, and an empty author becomes null.
        return new TaltedexUpdateCommit(
            J.Str(json, "sha") ?? "",
            summary,
            J.Str(json, "author") is { Length: > 0 } author ? author : null,
            J.Num(json, "at"));
    }
}
