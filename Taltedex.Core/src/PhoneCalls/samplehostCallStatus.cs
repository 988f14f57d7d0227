/*
 * Immutable call status in which the hangup cause and the answered and ended times default to
 * null.
 */
namespace Taltedex.Core.PhoneCalls;

public sealed record samplehostCallStatus(
    string CallControlId,
    bool IsAlive,
    string State,
    string? HangupCause = null,
    DateTimeOffset? AnsweredAt = null,
    DateTimeOffset? EndedAt = null);
