namespace Taltedex.Core.Browser;

/// <summary>What became of typing offered to the pending queue.</summary>
public enum PendingTypingOutcome { Ignored, Full, First, Kept }
