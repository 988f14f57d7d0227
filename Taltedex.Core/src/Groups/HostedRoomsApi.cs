/*
 * Sends group-room and approval-mode requests through one injected delegate that takes a method
 * name, a parameter object, a timeout and a cancellation token. Each method checks its inputs
 * first and throws before anything is sent. It then builds a JsonObject with snake_case keys and
 * passes it to the delegate with a fixed timeout. The RpcConnection constructor forwards every
 * call to rpc.RequestAsync, while the primary constructor accepts any delegate. The class keeps no
 * state apart from that delegate.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using Taltedex.Core.Questions;
using Taltedex.Core.Rpc;

namespace Taltedex.Core.Groups;

/// <summary>
/// The call delegate is the only field; every method routes through it.
/// </summary>
public sealed class HostedRoomsApi(Func<string, JsonObject, TimeSpan, CancellationToken, Task<JsonNode?>> call)
{
    public HostedRoomsApi(RpcConnection rpc) : this((m, p, t, c) => rpc.RequestAsync(m, p, t, c)) { }

    public Task<JsonNode?> ApproveAsync(string ownerProfile,
        string roomId,
        HostedPendingAction action,
        ApprovalChoice choice,
        CancellationToken ct = default)
    {
        // Stale or malformed actions fail here, before the choice is checked, so they report the
        // "no longer available" message rather than a choice error.
        if (!action.IsApproval || action.ExecutionGeneration < 1 || string.IsNullOrWhiteSpace(action.RequestId))
            throw new InvalidOperationException("This group chat approval is no longer available.");
        // Only Once and Deny get past this check, even when the action offers other choices.
        if (choice is not (ApprovalChoice.Once or ApprovalChoice.Deny))
            throw new InvalidOperationException("Group approvals only support Allow Once or Deny.");

        var wire = ApprovalChoices.Wire(choice);
        // An empty OfferedChoices list places no restriction; otherwise the wire form of the
        // choice must appear in it.
        if (action.OfferedChoices.Count > 0 && !action.OfferedChoices.Contains(wire))
            throw new InvalidOperationException("That choice is not offered for this approval.");
        // Only Once needs a reviewable approval; Deny is allowed without one.
        if (choice == ApprovalChoice.Once && !action.IsReviewableApproval)
            throw new InvalidOperationException("Allow once requires a reviewable command or description.");

        var p = new JsonObject
        {
            ["profile"] = ownerProfile,
            ["room_id"] = roomId,
            ["member_id"] = action.MemberId,
            ["task_id"] = action.TaskId,
            ["execution_generation"] = action.ExecutionGeneration,
            ["choice"] = wire,
            ["request_id"] = action.RequestId
        };
        // The reply is returned as raw JSON and is not interpreted here.
        return call("groups.approve", p, TimeSpan.FromSeconds(20), ct);
    }

    public Task<JsonNode?> ContinueDiscussionAsync(
        string ownerProfile,
        string roomId,
        string discussionEventId,
        CancellationToken ct = default)
    {
        // Only the discussion id is checked; a blank profile or room id is still sent.
        if (string.IsNullOrWhiteSpace(discussionEventId))
            throw new ArgumentException(
                "discussion_event_id is required.",
                nameof(discussionEventId));
        var p = new JsonObject
        {
            ["profile"] = ownerProfile,
            ["room_id"] = roomId,
            ["discussion_event_id"] = discussionEventId
        };
        return call(
            "groups.continue",
            p,
            TimeSpan.FromSeconds(20),
            ct);
    }

    public async Task<HostedRoomContext> SetContextAsync(
        string ownerProfile,
        string roomId,
        string purpose,
        string notes,
        string? routing = null,
        string? leadMemberId = null,
        string? eventId = null,
        CancellationToken ct = default)
    {
        // The size check runs before normalization and before any request, so a note of exactly
        // 4096 bytes passes.
        if (HostedRoomContext.NotesUtf8Count(notes) > HostedRoomContext.MaxNotesBytes)
        {
            throw new ArgumentException(
                "Shared notes exceed 4096 UTF-8 bytes.",
                nameof(notes));
        }
        var normalizedPurpose =
            HostedRoomContext.NormalizePurpose(purpose);
        // A blank eventId is replaced by a fresh GUID in "D" form, so every call without an id
        // gets a new one.
        var p = new JsonObject
        {
            ["profile"] = ownerProfile,
            ["room_id"] = roomId,
            ["event_id"] = string.IsNullOrWhiteSpace(eventId)
                ? Guid.NewGuid().ToString("D")
                : eventId,
            ["purpose"] = normalizedPurpose,
            ["notes"] = notes
        };
        // Whitespace routing is left out of the request, but a non-null lead member id is sent
        // even when it is empty.
        if (!string.IsNullOrWhiteSpace(routing)) p["routing"] = routing;
        if (leadMemberId is not null) p["lead_member_id"] = leadMemberId;
        var r = await call("groups.context", p, TimeSpan.FromSeconds(20), ct);
        // When From gives null for the reply's context, the context is rebuilt from the sent
        // values. A null or whitespace routing becomes "everyone", matching the request that left
        // it out.
        return HostedRoomContext.From(J.Get(r, "context")) ??
            new HostedRoomContext(
                normalizedPurpose,
                notes,
                string.IsNullOrWhiteSpace(routing) ? "everyone" : routing,
                leadMemberId ?? "");
    }

    /// <summary>
    /// Reads the approval mode setting. Unknown/missing values are treated
    /// as manual.
    /// </summary>
    public async Task<string> GetApprovalModeAsync(string profile,
        CancellationToken ct = default)
    {
        var p = new JsonObject { ["key"] = "approvals.mode" };
        // profile must not be null because Trim is called on it; a blank profile leaves the key
        // out entirely.
        var trimmed = profile.Trim();
        if (trimmed.Length > 0) p["profile"] = trimmed;
        var r = await call("config.get",
            p,
            TimeSpan.FromSeconds(15),
            ct);
        var value = J.Str(r, "value")?.Trim().ToLowerInvariant() ?? "";
        // For example, " Smart " becomes "smart", while "auto" or a missing value becomes
        // "manual".
        return value is "manual" or "smart" or "off" ? value : "manual";
    }

    /// <summary>
    /// Writes the approval mode setting and returns the saved value, falling
    /// back to the requested mode when the reply holds no known mode.
    /// </summary>
    public async Task<string> SetApprovalModeAsync(string profile,
        string mode,
        CancellationToken ct = default)
    {
        var normalized = mode.Trim().ToLowerInvariant();
        var p = new JsonObject
        {
            ["key"] = "approvals.mode",
            ["value"] = normalized
        };
        var trimmed = profile.Trim();
        if (trimmed.Length > 0) p["profile"] = trimmed;
        var r = await call("config.set",
            p,
            TimeSpan.FromSeconds(15),
            ct);
        // A missing reply value falls back to the mode that was sent.
        var saved = J.Str(r, "value")?.Trim().ToLowerInvariant() ?? normalized;
        // The requested mode is not itself checked against the set, so a reply outside the set
        // returns the normalized input, for example "auto" for "Auto".
        return saved is "manual" or "smart" or "off" ? saved : normalized;
    }

    public Task<JsonNode?> UpdateMembersAsync(
        string ownerProfile,
        string roomId,
        int expectedRevision,
        IReadOnlyList<JsonObject> members,
        string? eventId = null,
        CancellationToken ct = default)
    {
        // Only roomId is checked; an empty members list is sent as an empty array.
        if (string.IsNullOrWhiteSpace(roomId))
            throw new ArgumentException("room_id is required.", nameof(roomId));
        var membersArray = new JsonArray();
        // Each member is cloned because a JsonNode can have only one parent. Adding the caller's
        // object directly would throw if it already belongs to another node.
        foreach (var member in members)
            membersArray.Add(member.DeepClone());
        // expectedRevision is sent as given, with no local check.
        var p = new JsonObject
        {
            ["profile"] = ownerProfile,
            ["room_id"] = roomId,
            ["event_id"] = string.IsNullOrWhiteSpace(eventId)
                ? Guid.NewGuid().ToString("D")
                : eventId,
            ["expected_revision"] = expectedRevision,
            ["members"] = membersArray
        };
        return call(
            "groups.members.update",
            p,
            TimeSpan.FromSeconds(20),
            ct);
    }
}
