namespace Taltedex.Core.Screen;

// The wire viewer identity: the seat id and its hash.
public sealed record ScreenViewer(string Id)
{
    /// <summary>
    /// Computed once from Id at construction.
    /// </summary>
    public string Hash { get; } = ScreenWire.ViewerHash(Id);
}
