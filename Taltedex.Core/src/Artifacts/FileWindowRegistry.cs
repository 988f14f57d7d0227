namespace Taltedex.Core.Artifacts;

/// <summary>What opening a file's window did: the outcome, the window, and, when there is one
/// to say, the alert to show.</summary>
/// <typeparam name="T">The window type.</typeparam>
public sealed record FileWindowResult<T>(FileWindowOutcome Outcome, T Window, string Alert = null) where T : class;

/// <summary>
/// The single-instance half of a file's own window: <see cref="OpenFile"/> reports
/// <see cref="FileWindowOutcome.Gone"/> for a missing file (with the words the alert
/// shows), brings an already-open window forward
/// (<see cref="FileWindowOutcome.BroughtForward"/>), and otherwise makes one and registers
/// it under its key. <see cref="Find"/> looks up an open window by key; <see cref="Closed"/>
/// forgets a closed window under every key it was filed under. The drawing stays with the
/// platforms' shells — this holds only the state.
/// </summary>
/// <typeparam name="T">The window type — the registry compares its references.</typeparam>
public sealed class FileWindowRegistry<T> where T : class
{
    /// <summary>
    /// Ordinal matching: file keys are already lower case, and page gateway keys must match
    /// exactly.
    /// </summary>
    readonly Dictionary<string, T> _open = new(StringComparer.Ordinal);

    /// <summary>How many windows are open.</summary>
    public int Count => _open.Count;

    /// <summary>Every open window's key.</summary>
    public IReadOnlyCollection<string> Keys => _open.Keys;

    /// <summary>The open window under <paramref name="key"/>, if any.</summary>
    public T Find(string key) => _open.GetValueOrDefault(key);

    /// <summary>The key an open window is filed under, or null for one the registry never made.</summary>
    public string KeyOf(T window) => _open.FirstOrDefault(p => p.Value == window).Key;

    /// <summary>Opens a file's window: the gone answer when <paramref name="exists"/> says the
    /// file is missing; else an open window on the same file is brought forward rather than a
    /// second one made; <paramref name="make"/> builds a new one (a failure there answers
    /// <see cref="FileWindowOutcome.Failed"/> with nothing remembered, so the same click can try
    /// once more). The key is <see cref="FileWindowKey.File"/>'s.</summary>
    public FileWindowResult<T> OpenFile(string path, string name, Func<string, bool> exists, Func<string, T> make)
        => exists(path) ? Open(FileWindowKey.File(path), name, make)
            : new FileWindowResult<T>(FileWindowOutcome.Gone, null, FileWindowWords.Gone(name));

    /// <summary>Opens a page's own window under its own key — the same single-instance rule a
    /// file's window follows.</summary>
    public FileWindowResult<T> OpenPage(string key, string title, Func<string, T> make) => Open(key, title, make);

    FileWindowResult<T> Open(string key, string name, Func<string, T> make)
    {
        // A window already open is returned with no alert, and make is not called.
        if (_open.TryGetValue(key, out var window))
            return new FileWindowResult<T>(FileWindowOutcome.BroughtForward, window);
        // make gets the key, not the raw path.
        try { window = make(key); }
        catch (Exception)
        {
            // Any exception from make lands here, and the key stays unfilled so the next click
            // calls make again.
            return new FileWindowResult<T>(FileWindowOutcome.Failed, null, FileWindowWords.DidntOpen(name));
        }
        // Filed only after make succeeds, so a failed build never blocks the key.
        _open[key] = window;
        return new FileWindowResult<T>(FileWindowOutcome.Opened, window);
    }

    /// <summary>Forgets every key a window is filed under.</summary>
    public void Closed(T window)
    {
        // The keys are copied first because the dictionary can't change while it is enumerated. T
        // is a class, so == compares references.
        foreach (var key in _open.Where(p => p.Value == window).Select(p => p.Key).ToList())
            _open.Remove(key);
    }
}
