namespace Taltedex.Core.Activity;

/// <summary>Where one plan item stands; <see cref="TodoStatusExtensions"/> reads and writes the wire words.</summary>
public enum TodoStatus
{
    Pending,
    InProgress,
    Completed,
    Cancelled
}
