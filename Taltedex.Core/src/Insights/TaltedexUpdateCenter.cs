namespace Taltedex.Core.Insights;

/// <summary>
/// Every gateway's update, kept by account key, so closing the sheet or the page doesn't lose a
/// running update, and opening it again resumes the same one. Also keeps the last check of each
/// gateway, so screens agree on whether an update is offered.
/// </summary>
public sealed class TaltedexUpdateCenter
{
    public static TaltedexUpdateCenter Shared { get; } = new();

    private readonly object _gate = new();
    private readonly Dictionary<string, TaltedexUpdate> _runs = new(StringComparer.Ordinal);
    private readonly Dictionary<string, TaltedexUpdateCheck> _checks = new(StringComparer.Ordinal);

    /// <summary>Something changed for the account key: its run moved, ended or was forgotten, or a check was filed.</summary>
    public event Action<string>? Changed;

    /// <summary>The account's update, null when none is kept.</summary>
    public TaltedexUpdate? Run(string key)
    {
        lock (_gate) return _runs.GetValueOrDefault(key);
    }

    /// <summary>The account's update: the one kept, or a new one from <paramref name="make"/>, which starts by checking.</summary>
    public TaltedexUpdate Update(string key, Func<TaltedexUpdate> make)
    {
        var run = Keep(key, make, out var made);
        if (made) run.Check();
        return run;
    }

    /// <summary>Follows an update already running on the gateway, unless one is kept for the account.</summary>
    public TaltedexUpdate Attach(string key, Func<TaltedexUpdate> make)
    {
        var run = Keep(key, make, out var made);
        if (made) run.Follow();
        return run;
    }

    private TaltedexUpdate Keep(string key, Func<TaltedexUpdate> make, out bool made)
    {
        TaltedexUpdate run;
        lock (_gate)
        {
            made = !_runs.TryGetValue(key, out run!);
            if (made) _runs[key] = run = make();
        }
        if (made)
        {
            run.Changed += () => Changed?.Invoke(key);
            Changed?.Invoke(key);
        }
        return run;
    }

    /// <summary>Lets the account's update go, so the next Update starts afresh.</summary>
    public void Forget(string key)
    {
        bool removed;
        lock (_gate) removed = _runs.Remove(key);
        if (removed) Changed?.Invoke(key);
    }

    /// <summary>Files the account's latest check.</summary>
    public void Note(TaltedexUpdateCheck check, string key)
    {
        lock (_gate) _checks[key] = check;
        Changed?.Invoke(key);
    }

    /// <summary>The account's latest check, null before one.</summary>
    public TaltedexUpdateCheck? CheckFor(string key)
    {
        lock (_gate) return _checks.GetValueOrDefault(key);
    }
}
