namespace Taltedex.Core.Voice;

/// <summary>Thrown by the capture step when a take could not begin.</summary>
public sealed class MemoBeginException(MemoBeginError error) : Exception
{
	/// <summary>
	/// Set once at construction; a catcher reads it to learn why the take did not begin.
	/// </summary>
	public MemoBeginError Error { get; } = error;
}

/// <summary>Thrown when the read model work could not be delivered
/// at all; the completion receives its reason on the main context (the
/// Mac's MemoSaveResult failure arm).</summary>
public sealed class MemoSaveException(string reason) : Exception(reason);

/// <summary>The host's beginning remark: the curtain chrome (close arrows
/// off, stop and cancel offered) for the limit's width.</summary>
public readonly record struct MemoTakeStart(string Id, double Limit);
