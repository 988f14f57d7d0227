/*
 * Declares immutable records for group room state: holds, stranded and asking markers tied to a
 * thread, turn ownership, and a hosted-room reference with cursor and revision counters.
 */
using System.Text.Json.Nodes;

namespace Taltedex.Core.Groups;

public sealed record GroupHold(double At, string ByMessageId = null, string Thread = null);
public sealed record GroupStranded(int Before, string Thread, double At, string Stored = null);
public sealed record GroupAsking(int Before, string Thread, double At, string Stored, string MarkKey, string AnchorId, int AnchorCount);
public sealed record GroupTurnState(string Name, string Thread, bool WaitingOnUser = false);
/// <summary>
/// Epoch is nullable, so a missing epoch stays distinct from zero, unlike Cursor, Latest and
/// Revision, which default to zero.
/// </summary>
public sealed record HostedRoomRef(string Owner, string RoomId, int Cursor = 0, int Latest = 0,
    int Revision = 0, int? Epoch = null);
