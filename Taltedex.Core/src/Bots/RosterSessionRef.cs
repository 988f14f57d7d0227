using System.Collections.Generic;
using System.Text.Json.Nodes;

namespace Taltedex.Core.Bots;

/// <summary>
/// A session/view of a bot — what a roster row points at. The server adds
/// <c>ResolvedId</c> (the handle to actually open) and <c>Source</c>.
/// </summary>
/// <remarks>
/// The label-carrying fields (<see cref="Title"/>, <see cref="RootTitle"/>, <see cref="Preview"/>)
/// stay <c>string?</c> — a conversation may legitimately lack a title.
/// </remarks>
public sealed record RosterSessionRef(
    string Id,
    string? ResolvedId = null,
    string? Title = null,
    string? RootTitle = null,
    string? Preview = null,
    string? Source = null,
    double? StartedAt = null,
    double? LastActive = null,
    long? MessageCount = null,
    long? LiveMessageCount = null)
{
    /// <summary>Null on anything that isn't a session reference (e.g. a bare string).</summary>
    public static RosterSessionRef? From(JsonNode? json)
    {
        // Any non-object, including JSON null, a bare string or an array, yields no reference
        // rather than an empty one.
        if (json is not JsonObject o) return null;
        // Title and Preview go through Text without trimming; IsBotChat trims Title itself. Id and
        // the other text fields are trimmed.
        return new RosterSessionRef(
            Id:               RosterText.Text(o["id"]).Trim(),
            ResolvedId:       RosterText.Trimmed(o["resolved_id"]),
            Title:            o["title"] is { } t ? RosterText.Text(t) : null,
            RootTitle:        RosterText.Trimmed(o["root_title"]),
            Preview:          o["preview"] is { } p ? RosterText.Text(p) : null,
            Source:           RosterText.Trimmed(o["source"]),
            StartedAt:        RosterText.Number(o["started_at"]),
            LastActive:       RosterText.Number(o["last_active"]),
            MessageCount:     RosterText.Count(o["message_count"]),
            LiveMessageCount: RosterText.Count(o["live_message_count"]));
    }

    /// <summary>The handle to open: <see cref="ResolvedId"/> when present, else <see cref="Id"/>.</summary>
    public string OpenId => ResolvedId ?? Id;

    /// <summary>
    /// Each identifier this reference carries (<see cref="Id"/>, then <see cref="ResolvedId"/>),
    /// in order, duplicates removed — matches a conversation either way.
    /// </summary>
    public IReadOnlyList<string> Ids
    {
        get
        {
            var ids = new List<string>();
            // A missing ResolvedId becomes empty and is skipped, as is an empty Id. Id "a" with
            // ResolvedId "a" gives ["a"]; with ResolvedId "b" it gives ["a", "b"].
            foreach (var candidate in new[] { Id, ResolvedId ?? "" })
            {
                if (candidate.Length > 0 && !ids.Contains(candidate)) ids.Add(candidate);
            }
            return ids;
        }
    }

    /// <summary>True for the canonical room ("Bot Chat").</summary>
    public bool IsBotChat => (RootTitle ?? Title?.Trim()) == "Bot Chat";
}
