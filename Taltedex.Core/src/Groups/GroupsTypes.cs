/*
 * Turns JSON nodes from the hosted Groups wire into immutable records, and decides which change
 * broadcasts to act on. Each record's From factory reads fields through J and returns null when
 * the node is not a JSON object or a required field fails its check. GroupsChangedPayload.From is
 * the exception and always returns a payload. GroupsChangedDeduper is the only stateful type and
 * is meant to be reused across broadcasts so that its memory spans them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.Json.Nodes;

namespace Taltedex.Core.Groups;

// Wire types for the hosted Groups surface.

/// <summary>Room context: purpose, notes, routing and the lead member.
/// `LeadMemberId` empty = lead with the sender; otherwise the chosen member leads.</summary>
public sealed record HostedRoomContext(
    string Purpose = "",
    string Notes = "",
    // "everyone" | "autonomous"
    string Routing = "everyone",
    string LeadMemberId = "")
{
    public const int MaxNotesBytes = 4096;
    public const int MaxPurposeChars = 500;

    /// <summary>Exact UTF-8 byte count of a notes string, trimmed (the
    /// validator's measure — 4096-byte cap, not a char budget).</summary>
    public static int NotesUtf8Count(string notes) => Encoding.UTF8.GetByteCount(notes.Trim());

    /// <summary>Purpose normalization: collapse whitespace runs, trim, cap at
    /// 500 chars.</summary>
    public static string NormalizePurpose(string purpose)
    {
        // Splitting with a null separator breaks on any whitespace, and RemoveEmptyEntries drops
        // the empty pieces, so "  a \t\n b " becomes "a b".
        var collapsed = string.Join(' ',
            purpose.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries));
        // The cap counts UTF-16 chars, so a 600-char collapsed purpose keeps only its first 500.
        return collapsed.Length <= MaxPurposeChars
            ? collapsed
            : collapsed[..MaxPurposeChars];
    }

    // A null/missing leaf degrades to the default room context; an empty
    // routing falls back to "everyone".
    public static HostedRoomContext? From(JsonNode? json)
    {
        // Anything other than an object, including an array or a bare string, gives null; missing
        // string fields inside an object become empty strings.
        if (json is not JsonObject o) return null;
        // Routing is read first so that an empty value can map to "everyone"; any other non-empty
        // value is kept as sent, without checking it against the two known values.
        var routing = J.Str(o, "routing") ?? "";
        return new HostedRoomContext(
            Purpose: J.Str(o, "purpose") ?? "",
            Notes: J.Str(o, "notes") ?? "",
            Routing: routing.Length == 0 ? "everyone" : routing,
            LeadMemberId: J.Str(o, "lead_member_id") ?? "");
    }
}

public sealed record HostedPendingAction(
    // "task" | "approval"
    string Kind,
    string MemberId,
    string TaskId,
    // Positive; read as Int64 from the wire.
    int ExecutionGeneration,
    // Approval-only metadata.
    string? RequestId = null,
    string? Command = null,
    string? Description = null,
    IReadOnlyList<string>? Choices = null)
{
    /// <summary>Stable correlation id
    /// (<c>kind:task_id:execution_generation:request_id</c>); a missing
    /// request_id leaves the last segment empty.</summary>
    public string Id => $"{Kind}:{TaskId}:{ExecutionGeneration}:{RequestId ?? ""}";
    /// <summary>
    /// This is an exact, case-sensitive match, so every other kind is treated as a task-like item.
    /// </summary>
    public bool IsApproval => Kind == "approval";
    /// <summary>The buttons this approval offers. Empty when there are none.</summary>
    public IReadOnlyList<string> OfferedChoices => Choices ?? Array.Empty<string>();
    /// <summary>Reviewable = an approval that carries a `request_id` AND at
    /// least one non-blank command or description.</summary>
    public bool IsReviewableApproval =>
        IsApproval &&
        !string.IsNullOrWhiteSpace(RequestId) &&
        (!string.IsNullOrWhiteSpace(Command) || !string.IsNullOrWhiteSpace(Description));

    public static HostedPendingAction? From(JsonNode? json)
    {
        if (json is not JsonObject o) return null;
        // exact "member_id" wire key for BOTH kinds (approval AND task, root-level).
        var kind = J.Str(o, "kind");
        var id = J.Str(o, "member_id");
        var tid = J.Str(o, "task_id");
        var gen = J.Int(o, "execution_generation");
        // Kind, member id and task id must be non-empty, and the generation must be present and at
        // least 1, so a generation of 0 drops the whole action.
        if (string.IsNullOrEmpty(kind) || string.IsNullOrEmpty(id) ||
            string.IsNullOrEmpty(tid) || gen is not { } genV || genV < 1) return null;
        var approval = J.Obj(o, "approval");
        // The request id is taken from the root first, then from approval.request_id, then from
        // approval.prompt_id; a blank result becomes null and any other result is trimmed.
        var requestId = J.Str(o, "request_id") ?? J.Str(approval, "request_id") ??
            J.Str(approval, "prompt_id");
        // Only non-empty string entries survive, and a missing array yields an empty list, so
        // Choices from this factory is never null.
        var choices = (J.Arr(approval, "choices") ?? new JsonArray())
            .Select(J.AsString)
            .OfType<string>()
            .Where(s => s.Length > 0)
            .ToList();
        return new HostedPendingAction(
            Kind: kind,
            MemberId: id,
            TaskId: tid,
            ExecutionGeneration: (int)genV,
            RequestId: string.IsNullOrWhiteSpace(requestId) ? null : requestId.Trim(),
            Command: J.Str(approval, "command"),
            Description: J.Str(approval, "description"),
            Choices: choices);
    }
}

public sealed record HostedRoomPause(
    string DiscussionEventId,
    string? ThreadId = null)
{
    public static HostedRoomPause? From(JsonNode? json)
    {
        if (json is not JsonObject o) return null;
        var pauseId = J.Str(o, "discussion_event_id");
        // A pause needs a non-empty discussion_event_id, while the thread id stays optional.
        if (string.IsNullOrEmpty(pauseId)) return null;
        return new HostedRoomPause(pauseId, J.Str(o, "thread_id"));
    }
}

public sealed record GroupsChangedPayload(
    // null = "refresh everything"; non-null = scoped.
    IReadOnlyList<string>? RoomIds,
    string? BroadcastId)
{
    /// <summary>
    /// This never returns null; with no usable scope or id the result is a full, id-less refresh.
    /// </summary>
    public static GroupsChangedPayload From(JsonNode? json)
    {
        // only well-formed string scopes; an absent or empty scope becomes null.
        var ids = (J.Arr(json, "room_ids") ?? new JsonArray())
            .Select(J.AsString).OfType<string>().Where(s => s.Length > 0).ToList();
        var broadcast = J.Str(json, "broadcast_id");
        // For example, room_ids ["a", "", 5] scopes to ["a"], while [] becomes null and means
        // refresh everything; a blank broadcast id becomes null so that the deduper always handles
        // it.
        return new GroupsChangedPayload(
            ids.Count > 0 ? ids : null,
            string.IsNullOrWhiteSpace(broadcast) ? null : broadcast);
    }
}

/// <summary>Bounded broadcast-id replay memory (cap 128): re-delivery of a seen
/// broadcast_id is swallowed; id-less frames always refresh.</summary>
public sealed class GroupsChangedDeduper
{
    private const int Cap = 128;
    /// <summary>
    /// Ids are kept in arrival order, oldest first, so trimming from the front evicts the oldest.
    /// </summary>
    private readonly List<string> _seen = new();

    public bool ShouldHandle(GroupsChangedPayload payload)
    {
        if (string.IsNullOrEmpty(payload.BroadcastId)) return true;
        if (_seen.Contains(payload.BroadcastId)) return false;
        _seen.Add(payload.BroadcastId);
        // After the 129th distinct id the first one is dropped, so a later re-delivery of that id
        // is handled again.
        if (_seen.Count > Cap) _seen.RemoveRange(0, _seen.Count - Cap);
        return true;
    }
}
