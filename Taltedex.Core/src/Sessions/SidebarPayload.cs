using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;
using Taltedex.Core.Bots;
using Taltedex.Core.Net;

namespace Taltedex.Core.Sessions;

/// <summary>
/// One conversation in the platform sidebar. Field names are taken literally from the gateway's
/// serialized session rows.
/// </summary>
public sealed record SidebarSessionRow
{
    /// <summary>Session id.</summary>
    public required string Id { get; init; }

    /// <summary>Which profile owns the session ("default" when the gateway omits it).</summary>
    public required string Profile { get; init; }

    /// <summary>Operator-set title; null when unnamed.</summary>
    public string? Title { get; init; }

    public string? Preview { get; init; }

    public string? Source { get; init; }

    /// <summary>Unix seconds (fractional).</summary>
    public double? StartedAt { get; init; }

    /// <summary>Unix seconds - sort by <see cref="Recency"/> rather than comparing LastActive directly.</summary>
    public double? LastActive { get; init; }

    /// <summary>
    /// Unlike the token counts, this and ToolCallCount are not filtered by sign here.
    /// </summary>
    public long? MessageCount { get; init; }

    public long? ToolCallCount { get; init; }

    /// <summary>The session's model, or null when none resolves.</summary>
    public string? Model { get; init; }

    public string? Cwd { get; init; }

    public bool? Archived { get; init; }

    public bool? Pinned { get; init; }

    public bool? Unread { get; init; }

    /// <summary>
    /// Shares the sign check with the costs; StartedAt and LastActive are stored without it.
    /// </summary>
    public double? LastReadAt { get; init; }

    public bool? Hidden { get; init; }

    public long? InputTokens { get; init; }

    public long? OutputTokens { get; init; }

    public double? ActualCostUsd { get; init; }

    public double? EstimatedCostUsd { get; init; }

    public string? GitBranch { get; init; }

    public string? HandoffPlatform { get; init; }

    public string? UserId { get; init; }

    public string? ParentSessionId { get; init; }

    public static SidebarSessionRow? From(JsonNode? json)
    {
        // Negative values become null, so a negative actual cost lets CostUsd fall back to the
        // estimate instead of going below zero.
        static double? Amount(JsonNode? n) => RosterText.Number(n) is { } v && v >= 0 ? v : null;
        // Zero is kept; only negative counts become null, which TotalTokens then reads as 0.
        static long? Positive(JsonNode? n) => RosterText.Count(n) is { } v && v >= 0 ? v : null;
        // A row without a non-blank id yields null, and Section drops it rather than failing the
        // whole list.
        if (json is not JsonObject o || RosterText.Trimmed(o["id"]) is not { } id) return null;
        return new SidebarSessionRow
        {
            Id = id,
            Title = o["title"] is { } t ? RosterText.Text(t) : null,
            Preview = o["preview"] is { } p ? RosterText.Text(p) : null,
            Source = RosterText.Trimmed(o["source"]),
            StartedAt = RosterText.Number(o["started_at"]),
            LastActive = RosterText.Number(o["last_active"]),
            MessageCount = RosterText.Count(o["message_count"]),
            ToolCallCount = RosterText.Count(o["tool_call_count"]),
            Model = RosterText.Trimmed(o["model"]),
            Cwd = RosterText.Trimmed(o["cwd"]),
            Profile = RosterText.Trimmed(o["profile"]) ?? RosterText.Trimmed(o["profile_name"]) ?? "default",
            Archived = RosterText.Bool(o["archived"]),
            Pinned = RosterText.Bool(o["pinned"]),
            Unread = RosterText.Bool(o["unread"]),
            LastReadAt = Amount(o["last_read_at"]),
            Hidden = RosterText.Bool(o["hidden"]),
            InputTokens = Positive(o["input_tokens"]),
            OutputTokens = Positive(o["output_tokens"]),
            ActualCostUsd = Amount(o["actual_cost_usd"]),
            EstimatedCostUsd = Amount(o["estimated_cost_usd"]),
            GitBranch = RosterText.Trimmed(o["git_branch"]),
            HandoffPlatform = RosterText.Trimmed(o["handoff_platform"]),
            UserId = RosterText.Trimmed(o["user_id"]),
            ParentSessionId = RosterText.Trimmed(o["parent_session_id"]),
        };
    }

    /// <summary>Input + output tokens (nulls read as 0).</summary>
    public long TotalTokens => (InputTokens ?? 0) + (OutputTokens ?? 0);

    /// <summary>The session's cost, actual over estimated (missing read as 0).</summary>
    public double CostUsd => ActualCostUsd ?? EstimatedCostUsd ?? 0;

    /// <summary>Best-effort ordering timestamp: last activity, else start.</summary>
    public double Recency => (LastActive ?? 0) > 0 ? LastActive!.Value : (StartedAt ?? 0);

    /// <summary>Identity for bookkeeping: sessions are indexed by (profile, id), so id alone
    /// collides across profiles.</summary>
    public string WriteKey => $"{Profile}\0{Id}";
}

/// <summary>One decoded platform state payload - what the sidebar renders.</summary>
/// <param name="Cron">null when the subsection is absent.</param>
/// <param name="FailedProfiles">Profiles named in the payload's "errors" entries.</param>
public sealed record SidebarPayload(
    List<SidebarSessionRow>? Recents,
    List<SidebarSessionRow>? Cron,
    List<SidebarSessionRow>? Messaging,
    IReadOnlyList<string> FailedProfiles)
{
    /// <summary>Decodes one payload. The three section objects decode independently; a missing
    /// "sessions" array omits the section entirely (null). Every "errors" entry with a non-empty
    /// "profile" counts as a failed profile.</summary>
    public static SidebarPayload Decode(JsonNode? json)
    {
        // Only a non-object root throws; broken sections or rows below it degrade to null or are
        // skipped.
        if (json is not JsonObject root)
            throw new GatewayException("not-taltedex", "The gateway's sessions list was not readable.", 0);
        // Null when the key is missing, is not an object, or lacks a "sessions" array, so absent
        // differs from an empty list.
        List<SidebarSessionRow>? Section(string key) =>
            root[key] is JsonObject s && s["sessions"] is JsonArray arr
                ? arr.Select(SidebarSessionRow.From).OfType<SidebarSessionRow>().ToList()
                : null;
        // A missing or non-array "errors" gives an empty FailedProfiles, never null.
        JsonArray errors = root["errors"] as JsonArray ?? new JsonArray();
        // Entries without a non-blank "profile" are skipped; a profile named twice appears twice.
        var failed = errors.Select(e => RosterText.Trimmed(e?["profile"])).OfType<string>().ToList();
        return new SidebarPayload(Section("recents"), Section("cron"), Section("messaging"), failed);
    }
}
