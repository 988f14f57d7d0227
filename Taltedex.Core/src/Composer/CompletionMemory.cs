namespace Taltedex.Core.Composer;

/// <summary>What the composer remembers about completions: answered keys and failed ones. Pure.</summary>
public sealed class CompletionMemory
{
    public const int MaxAnswers = 100;
    public static readonly TimeSpan PathAnswerFor = TimeSpan.FromSeconds(30);
    public static readonly TimeSpan FailureFor = TimeSpan.FromSeconds(5);

    private readonly Dictionary<string, (ComposerDrawer.Answer Answer, DateTimeOffset At)> _answers = new();
    private readonly Dictionary<string, DateTimeOffset> _failures = new();

    public ComposerDrawer.Answer Answer(string key) => _answers.TryGetValue(key, out var hit) ? hit.Answer : null;

    public bool Failed(string key, DateTimeOffset? now = null) =>
        _failures.TryGetValue(key, out var at) && (now ?? DateTimeOffset.UtcNow) - at < FailureFor;

    /// <summary>Whether <paramref name="key"/> could use a fresh answer. Path answers are live data and a
    /// stale list is worse than none; other keys are answered once.</summary>
    public bool WantsAsk(string key, DateTimeOffset? now = null)
    {
        var t = now ?? DateTimeOffset.UtcNow;
        if (Failed(key, t)) return false;
        if (!_answers.TryGetValue(key, out var hit)) return true;
        // Only keys starting with "path|" expire. Answered at t, the key asks again at t + 30 s
        // but not at t + 29 s. Other answered keys never ask again.
        return key.StartsWith("path|", StringComparison.Ordinal) && t - hit.At >= PathAnswerFor;
    }

    public void Remember(string key, ComposerDrawer.Answer answer, DateTimeOffset? now = null)
    {
        // When the table is full and the key is new, the whole table is dropped rather than one
        // entry, so it never holds more than 100. Overwriting a known key never clears it.
        if (!_answers.ContainsKey(key) && _answers.Count >= MaxAnswers) _answers.Clear();
        _answers[key] = (answer, now ?? DateTimeOffset.UtcNow);
        // A success ends any failure backoff for the key at once.
        _failures.Remove(key);
    }

    /// <summary>A dead bridge must not be hammered into a burst per keystroke, but staying dead-forever
    /// after the bridge recovers would turn the same transient into a permanent miss.</summary>
    public void Fail(string key, DateTimeOffset? now = null) => _failures[key] = now ?? DateTimeOffset.UtcNow;
}
