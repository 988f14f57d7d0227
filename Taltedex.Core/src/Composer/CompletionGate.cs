namespace Taltedex.Core.Composer;

/// <summary>One completion request at a time: the key wanted now and the one already in flight.</summary>
public sealed class CompletionGate
{
    /// <summary>
    /// Holds the key of the ask currently running. Only Next sets it, and only Finished clears it.
    /// </summary>
    public string InFlight { get; private set; }
    public string Wanted { get; private set; }

    public void Want(string key) => Wanted = key;

    /// <summary>The key to fetch now, or null when an ask is running or nothing is wanted. Keys the caller
    /// skips are not fetched.</summary>
    public string Next(Func<string, bool> skip = null)
    {
        // Only one ask runs at a time. A wanted key that the caller skips stays wanted and is
        // offered again on the next call.
        if (InFlight == null && Wanted is { } key && (skip == null || !skip(key)))
        {
            InFlight = key;
            return key;
        }
        return null;
    }

    /// <summary>An ask came back. Frees the gate, and true when its key is still the one wanted.</summary>
    public bool Finished(string key)
    {
        // A late answer for an older key still frees the gate, but only the key still wanted
        // returns true.
        if (InFlight == key) InFlight = null;
        if (key != Wanted) return false;
        Wanted = null;
        return true;
    }

    public void Clear() => Wanted = null;
}
