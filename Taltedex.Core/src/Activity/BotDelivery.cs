/*
 * Maps the bot's delivery ledger into BotDeliveryRow values and into the text the widget shows for
 * them. From builds one row from a JSON object and drops any row lacking an id, a target or a
 * known state string. The derived flags, StatusLine and FailureReasonText then turn the state and
 * reason into words. CompactAge gives each row's age, and both Visible overloads filter a snapshot
 * by staleness and dismissal before painting. All time values are Unix seconds.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;

namespace Taltedex.Core.Activity;

#region Bot Delivery
//
// The runtime serves a ledger of the messages users send this bot and the
// state each is in: `queued`, `claimed`, `working`, `waiting_on_you`, or
// `failed`. An empty ledger is the normal state and the panel stays hidden.
// These shapes are the only place the ledger's wire fields
// (`state`, `since`, `waiting_on`, ...) are read from.
#endregion

#region Bot delivery ledger

public enum BotDeliveryState
{
    Queued,
    Claimed,
    Working,
    WaitingOnYou,
    /// <summary>
    /// Cancelled and unknown-outcome sends also arrive as Failed; the row's Reason tells them
    /// apart.
    /// </summary>
    Failed,
}

#endregion

/// <summary>One sent message's row from the bot-delivery ledger — what the
/// user's teammate is doing with a message they sent, as machine state
/// rather than words.</summary>
public sealed record BotDeliveryRow(
    string DeliveryId,
    string Target,
    string TargetHandle,
    BotDeliveryState State,
    double Since,
    string Preview,
    string? WaitingOn = null,
    string? Reason = null,
    string? Error = null)
{
    /// <summary>The standing sentence under the ledger, because a failed send
    /// must never read as if it sent while the user was deciding whether to
    /// try again.</summary>
    public const string NeverResentNotice =
        "Items here are never resent automatically. Outcome unknown means the teammate may already have acted — open its chat before asking again.";

    /// <summary>A row past this age is no longer activity worth showing; it
    /// drops out of the widget rather than leaving the list tall.</summary>
    public const double StaleAfterSeconds = 86_400;

    public bool IsWaitingOnYou => State == BotDeliveryState.WaitingOnYou;
    /// <summary>
    /// A cancelled row is excluded from IsFailed, but an unknown-outcome row stays IsFailed, so it
    /// still counts toward NeedsAttention.
    /// </summary>
    public bool IsCancelled => State == BotDeliveryState.Failed && Reason == "cancelled";
    public bool IsFailed => State == BotDeliveryState.Failed && !IsCancelled;
    public bool IsUnknownOutcome => State == BotDeliveryState.Failed && Reason == "unknown_outcome";
    public bool NeedsAttention => IsWaitingOnYou || IsFailed;
    /// <summary>
    /// These three states mean the send is still in progress.
    /// </summary>
    public bool IsActive => State is BotDeliveryState.Queued or BotDeliveryState.Claimed or BotDeliveryState.Working;
    public bool IsWorking => State == BotDeliveryState.Working;

    /// <summary>
    /// A Since of 0 means the time is unknown, and such a row never goes stale. With Since 1000 and
    /// now 87400 the difference is exactly 86400, so the row counts as stale.
    /// </summary>
    public bool IsStale(double now) => Since > 0 && now - Since >= StaleAfterSeconds;

    /// <summary>Why a failed send failed, as the sentence a person reads.
    /// Known reason words map to a fixed sentence; anything else falls back
    /// to the row's error text.</summary>
    public static readonly IReadOnlyDictionary<string, string> ReasonWords =
        new Dictionary<string, string>
        {
            ["provider_auth_or_access"] = "Model provider rejected the key",
            ["provider_quota_limit"] = "Provider is out of credits",
            ["provider_rate_limit"] = "Provider rate limit",
            ["provider_server_error"] = "Provider couldn’t be reached",
            ["missing_config"] = "No model configured",
            ["model_unavailable"] = "Model unavailable",
            ["context_overflow"] = "Context limit reached",
            ["runtime_offline"] = "Teammate offline",
            ["queued_expired"] = "Never picked up",
            ["delivery_timeout"] = "Timed out",
            ["agent_blocked"] = "Blocked",
            ["cancelled"] = "Cancelled",
            ["unknown_outcome"] = "Outcome unknown",
        };

    public string FailureReasonText
    {
        get
        {
            // The reason "unknown" and any unmapped reason both fall through to the error text.
            // Reason "foo" with Error "  boom " gives "boom", and an empty error gives "Unknown
            // error".
            if (Reason is { Length: > 0 } code && code != "unknown" &&
                ReasonWords.TryGetValue(code, out var friendly))
                return friendly;
            var cleaned = Error?.Trim() ?? "";
            return cleaned.Length > 0 ? cleaned : "Unknown error";
        }
    }

    /// <summary>The sentence that says where the send stands — and in
    /// particular never says a send is waiting while it failed.</summary>
    public string StatusLine => State switch
    {
        BotDeliveryState.Queued => "Queued",
        BotDeliveryState.Claimed => "Picked up",
        BotDeliveryState.Working => "Working",
        BotDeliveryState.WaitingOnYou =>
            WaitingOn == "clarify"
                ? "Waiting on you — answer question"
                : "Waiting on you — approve or deny",
        BotDeliveryState.Failed =>
            IsCancelled ? "Cancelled"
            : IsUnknownOutcome ? "Outcome unknown"
            : $"Failed: {FailureReasonText}",
        _ => "",
    };

    /// <summary>
    /// Matching is exact and case-sensitive; any other string returns null, which makes From
    /// discard the row.
    /// </summary>
    public static BotDeliveryState? ParseState(string? raw) => raw switch
    {
        "queued" => BotDeliveryState.Queued,
        "claimed" => BotDeliveryState.Claimed,
        "working" => BotDeliveryState.Working,
        "waiting_on_you" => BotDeliveryState.WaitingOnYou,
        "failed" => BotDeliveryState.Failed,
        _ => null,
    };

    /// <summary>One ledger row. Null on a row without its identity or one in
    /// a state nothing here paints — a half-shaped row is dropped, never
    /// invented.</summary>
    public static BotDeliveryRow? From(JsonNode? json)
    {
        // Values are trimmed before the emptiness check, so a whitespace-only id or target also
        // rejects the row.
        string? deliveryId = J.Str(json, "delivery_id")?.Trim();
        string? target = J.Str(json, "target")?.Trim();
        BotDeliveryState? state = ParseState(J.Str(json, "state"));
        if (string.IsNullOrEmpty(deliveryId) || string.IsNullOrEmpty(target) || state is null)
            return null;
        // A blank handle falls back to the target, so TargetHandle is never empty on a row built
        // here.
        string th = J.Str(json, "target_handle")?.Trim() ?? "";
        // A missing, NaN or infinite time becomes 0, which IsStale and CompactAge treat as an
        // unknown age.
        double since = J.Num(json, "since") is { } t && double.IsFinite(t) ? t : 0;
        return new BotDeliveryRow(
            deliveryId,
            target,
            th.Length > 0 ? th : target,
            state.Value,
            since,
            J.Str(json, "preview") ?? "",
            J.Str(json, "waiting_on"),
            J.Str(json, "reason"),
            J.Str(json, "error"));
    }

    /// <summary>A row's age as the short word the widget shows next to it.</summary>
    public static string CompactAge(double since, double now)
    {
        // An unknown time, or one later than now, reads as the youngest bucket instead of a
        // negative age.
        if (since <= 0 || now < since) return "<1m";
        // The cast truncates, so 119 seconds counts as 1 minute.
        int seconds = (int)(now - since);
        if (seconds < 60) return "<1m";
        int minutes = seconds / 60;
        if (minutes < 60) return $"{minutes}m";
        int hours = minutes / 60;
        // Ages below 48 hours show in hours, so 7200 seconds becomes 120 minutes and then "2h";
        // from 48 hours on it shows whole days, so 50 hours becomes "2d".
        if (hours < 48) return $"{hours}m".Replace($"{hours}m", $"{hours}h");
        return $"{hours / 24}d";
    }

    /// <summary>Rows the widget should paint from one ledger snapshot: none
    /// that have aged out, and none for a failed send the user already
    /// dismissed.</summary>
    public static IReadOnlyList<BotDeliveryRow> Visible(
        IEnumerable<BotDeliveryRow> rows,
        IReadOnlySet<string> dismissed,
        double? now = null)
    {
        // Callers can pass now to get a repeatable result; otherwise the current UTC time in whole
        // seconds is used.
        double current = now ?? DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        List<BotDeliveryRow> shown = new();
        // Stale rows are always dropped. The dismissed set hides only Failed rows, including
        // cancelled and unknown-outcome ones, so a dismissed id on a Working row still shows.
        shown.AddRange(rows.Where(r =>
            !r.IsStale(current) && (r.State != BotDeliveryState.Failed || !dismissed.Contains(r.DeliveryId))));
        return shown.AsReadOnly();
    }

    /// <summary>State-aware variant: dismissal hides a row only while it is
    /// still in the state the user acknowledged; the same delivery in a
    /// different state remains visible.</summary>
    public static IReadOnlyList<BotDeliveryRow> Visible(
        IEnumerable<BotDeliveryRow> rows,
        IReadOnlyDictionary<string, BotDeliveryState> dismissedByState,
        double? now = null)
    {
        double current = now ?? DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        List<BotDeliveryRow> shown = new();
        // Any state can be dismissed here. A row acknowledged while Failed that later reports
        // WaitingOnYou reappears, because the stored state no longer matches.
        shown.AddRange(rows.Where(r =>
            !r.IsStale(current) &&
            (!dismissedByState.TryGetValue(r.DeliveryId, out var ackedState) || ackedState != r.State)));
        return shown.AsReadOnly();
    }
}
