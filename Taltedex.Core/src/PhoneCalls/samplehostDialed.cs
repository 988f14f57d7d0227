/*
 * Immutable identifiers for a dialed call, where the session id may be absent.
 */
namespace Taltedex.Core.PhoneCalls;

public sealed record samplehostDialed(
    string CallControlId,
    string CallLegId,
    string? CallSessionId = null);
