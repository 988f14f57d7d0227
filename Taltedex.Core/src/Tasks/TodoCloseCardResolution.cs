namespace Taltedex.Core.Tasks;

/// <summary>
///     The <paramref name="State" /> the close card settles into, and whether the resolution undoes a close.
/// </summary>
public sealed record TodoCloseCardResolution(TodoCloseCardState State, bool Undo = false);
