namespace Taltedex.Core.Voice;

/// <param name="Text">The words gathered before the stop, in order.</param>
/// <param name="Stop">Why it ended.</param>
/// <param name="Error">The client's own words for a failure, when that is what ended
/// the run — null otherwise.</param>
public sealed record GatewayWordsOutcome(string Text, GatewayWordsStop Stop, string? Error = null);
