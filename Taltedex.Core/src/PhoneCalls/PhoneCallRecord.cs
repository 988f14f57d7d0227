/*
 * Holds the state of one phone call as an immutable record and converts it to and from a
 * snake_case JSON object. ToJson writes enums as lowercased names and timestamps in round-trip "O"
 * format, and FromJson reads the same keys back. Unrecognised or missing enum text becomes a
 * fallback value instead of an error. Flags such as IsOnHold, IsActive and IsLive are computed
 * from State and never stored, so they cannot drift from it after a reload.
 */
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Taltedex.Core.PhoneCalls;

public sealed record PhoneCallRecord
{
    public required string Id { get; init; }
    public required string AccountId { get; init; }
    public required string To { get; init; }
    public string? TargetName { get; init; }
    public required string Goal { get; init; }
    public PhoneVoicemailChoice Voicemail { get; init; }
    public PhoneCallState State { get; init; }
    public bool IsMuted { get; init; }
    public bool IsOnHold => State == PhoneCallState.OnHold;
    public string? CallControlId { get; init; }
    public string? CallLegId { get; init; }
    public string? ConversationId { get; init; }
    public DateTimeOffset StartedAt { get; init; } = DateTimeOffset.UtcNow;
    public DateTimeOffset? AnsweredAt { get; init; }
    public DateTimeOffset? EndedAt { get; init; }
    public PhoneOutcome? Outcome { get; init; }
    public PhoneLocalEnd LocalEnd { get; init; }
    public string? Summary { get; init; }
    /// <summary>
    /// Defaults to an empty array, so readers can enumerate Lines without a null check. The QAs
    /// list below follows the same rule.
    /// </summary>
    public IReadOnlyList<PhoneTranscriptLine> Lines { get; init; } = Array.Empty<PhoneTranscriptLine>();
    public PhoneQuestion? PendingQuestion { get; init; }
    public IReadOnlyList<PhoneQA> QAs { get; init; } = Array.Empty<PhoneQA>();
    public PhoneResultDeliveryState ResultDelivery { get; init; }
    public string? ChatProfile { get; init; }
    public string? ChatSessionId { get; init; }
    public string? Error { get; init; }
    public bool VoicemailDetected { get; init; }
    /// <summary>
    /// Counts every state from dialing through teardown (Ending) as active, and excludes Ended.
    /// IsLive narrows this to the states where the other party is actually on the line.
    /// </summary>
    public bool IsActive => State is PhoneCallState.Dialing or PhoneCallState.Ringing or PhoneCallState.Connected or PhoneCallState.OnHold or PhoneCallState.Ending;
    public bool IsLive => State is PhoneCallState.Connected or PhoneCallState.OnHold;
    public bool IsDone => State == PhoneCallState.Ended;
    /// <summary>
    /// A blank or whitespace TargetName falls back to the formatted number. Otherwise the trimmed
    /// name is shown.
    /// </summary>
    public string DisplayTarget => string.IsNullOrWhiteSpace(TargetName) ? PhoneFormatting.FormatShown(To) : TargetName!.Trim();
    /// <summary>
    /// Measures from the answer time when there is one, otherwise from the start, and stops at
    /// EndedAt or the supplied now. Example: started 10:00:00, answered 10:00:20 and not yet ended,
    /// with now at 10:01:00, gives 40 seconds.
    /// </summary>
    public TimeSpan Elapsed(DateTimeOffset now)
    {
        var start = AnsweredAt ?? StartedAt;
        var end = EndedAt ?? now;
        // Clamps to zero when the end is not after the start, such as a now earlier than the
        // recorded times, so callers never see a negative duration.
        return end > start ? end - start : TimeSpan.Zero;
    }
    public JsonObject ToJson()
    {
        // Only the last 300 transcript lines are written, and FromJson trims to the same count. A
        // long call therefore keeps just its newest 300 lines across saves.
        return new JsonObject
        {
            ["id"] = Id, ["account_id"] = AccountId, ["to"] = To, ["target_name"] = TargetName, ["goal"] = Goal,
            ["voicemail"] = Voicemail == PhoneVoicemailChoice.LeaveMessage ? "leave" : "hangup",
            ["state"] = State.ToString().ToLowerInvariant(), ["muted"] = IsMuted,
            ["call_control_id"] = CallControlId, ["call_leg_id"] = CallLegId, ["conversation_id"] = ConversationId,
            ["started_at"] = StartedAt.ToString("O"), ["answered_at"] = AnsweredAt?.ToString("O"), ["ended_at"] = EndedAt?.ToString("O"),
            ["outcome_kind"] = Outcome?.Kind.ToString().ToLowerInvariant(), ["outcome_reason"] = Outcome?.Reason,
            ["local_end"] = LocalEnd.ToString().ToLowerInvariant(), ["summary"] = Summary,
            ["lines"] = new JsonArray(Lines.TakeLast(300).Select(l => (JsonNode?)l.ToJson()).ToArray()),
            ["qas"] = new JsonArray(QAs.Select(q => (JsonNode?)q.ToJson()).ToArray()),
            ["result_delivery"] = ResultDelivery.ToString().ToLowerInvariant(), ["chat_profile"] = ChatProfile,
            ["chat_session_id"] = ChatSessionId, ["error"] = Error, ["voicemail_detected"] = VoicemailDetected
        };
    }

    /// <summary>
    /// Returns null unless the node is an object carrying id, to and goal. Every other field is
    /// optional and gets a default.
    /// </summary>
    public static PhoneCallRecord? FromJson(JsonNode? node)
    {
        if (node is not JsonObject) return null;
        var id = J.Text(node, "id"); var to = J.Text(node, "to"); var goal = J.Text(node, "goal");
        if (id == null || to == null || goal == null) return null;
        // Defaults when a key is absent: AccountId becomes "default", muted is false, and
        // StartedAt becomes the current time when no timestamp is parsed. An unrecognised state
        // becomes Ended. Any voicemail text other than "leave" (case-insensitive) becomes HangUp.
        return new PhoneCallRecord
        {
            Id = id, AccountId = J.Text(node, "account_id") ?? "default", To = to, TargetName = J.Text(node, "target_name"), Goal = goal,
            Voicemail = string.Equals(J.Str(node, "voicemail"), "leave", StringComparison.OrdinalIgnoreCase) ? PhoneVoicemailChoice.LeaveMessage : PhoneVoicemailChoice.HangUp,
            State = J.Str(node, "state")?.ToLowerInvariant() switch { "dialing" => PhoneCallState.Dialing, "ringing" => PhoneCallState.Ringing, "connected" => PhoneCallState.Connected, "onhold" => PhoneCallState.OnHold, "ending" => PhoneCallState.Ending, _ => PhoneCallState.Ended },
            IsMuted = J.Bool(node, "muted") ?? false,
            CallControlId = J.Text(node, "call_control_id"), CallLegId = J.Text(node, "call_leg_id"), ConversationId = J.Text(node, "conversation_id"),
            StartedAt = PhoneCallEvent.ParseTimestamp(J.Str(node, "started_at")) ?? DateTimeOffset.UtcNow,
            AnsweredAt = PhoneCallEvent.ParseTimestamp(J.Str(node, "answered_at")), EndedAt = PhoneCallEvent.ParseTimestamp(J.Str(node, "ended_at")),
            Outcome = ParseOutcome(J.Str(node, "outcome_kind"), J.Text(node, "outcome_reason")),
            LocalEnd = J.Str(node, "local_end")?.ToLowerInvariant() switch { "youhungup" => PhoneLocalEnd.YouHungUp, "safetystop" => PhoneLocalEnd.SafetyStop, "ringtimeout" => PhoneLocalEnd.RingTimeout, _ => PhoneLocalEnd.None },
            Summary = J.Text(node, "summary"),
            Lines = [.. (J.Arr(node, "lines") ?? new JsonArray()).Select(PhoneTranscriptLine.FromJson).OfType<PhoneTranscriptLine>().TakeLast(300)],
            QAs = [.. (J.Arr(node, "qas") ?? new JsonArray()).Select(PhoneQA.FromJson).OfType<PhoneQA>()],
            ResultDelivery = J.Str(node, "result_delivery")?.ToLowerInvariant() switch { "pending" => PhoneResultDeliveryState.Pending, "delivered" => PhoneResultDeliveryState.Delivered, "skipped" => PhoneResultDeliveryState.Skipped, _ => PhoneResultDeliveryState.None },
            ChatProfile = J.Text(node, "chat_profile"), ChatSessionId = J.Text(node, "chat_session_id"), Error = J.Text(node, "error"),
            VoicemailDetected = J.Bool(node, "voicemail_detected") ?? false
        };
    }

    /// <summary>
    /// A blank kind means no outcome (null). Unknown text maps to PhoneOutcome.Unknown rather than
    /// null. Only "couldnotconnect" carries the stored reason, and a missing reason becomes an
    /// empty string.
    /// </summary>
    private static PhoneOutcome? ParseOutcome(string? raw, string? reason) => string.IsNullOrWhiteSpace(raw) ? null : raw.ToLowerInvariant() switch
    {
        "finished" => PhoneOutcome.Finished, "voicemail" => PhoneOutcome.Voicemail, "noanswer" => PhoneOutcome.NoAnswer, "busy" => PhoneOutcome.Busy, "declined" => PhoneOutcome.Declined, "nosuchnumber" => PhoneOutcome.NoSuchNumber, "couldnotconnect" => PhoneOutcome.CouldNotConnect(reason ?? ""), _ => PhoneOutcome.Unknown
    };
}
