namespace Taltedex.Core.Heads;

/// <summary>
/// A head the gateway didn't save; <see cref="ActualRevision"/> is the revision it holds when the
/// save named an older one, null when it didn't say.
/// </summary>
public sealed class HeadSaveException(string message, int? actualRevision = null) : Exception(message)
{
    public int? ActualRevision { get; } = actualRevision;
}
