/*
 * Decides, per pin id, whether a tile's prompt goes to the agent now, after a short wait, or not
 * at all. Evaluate trims and checks the prompt, refuses while the agent is working, and enforces
 * MinGap from the last accepted send. The first send inside the gap is told to wait out the rest
 * and the pin is marked waiting; further early sends are throttled. The caller then calls
 * CompleteWait after the delay, or CancelWait if it drops the wait, because the mark blocks new
 * waits until cleared. One lock guards both collections.
 */
namespace Taltedex.Core.Insights;

/// <summary>Per-tile gate behind a web prompt tile's `taltedex.send`: refuses empty, overlong or busy sends, and spaces one pin's sends at least <see cref="MinGap"/> apart, letting a single early send wait out the gap.</summary>
public sealed class TileLiveGuard
{
    /// <summary>The least time between two accepted sends of one pin.</summary>
    public static readonly TimeSpan MinGap = TimeSpan.FromSeconds(1);

    /// <summary>The verdict on one send intent.</summary>
    public readonly record struct Decision(DecisionKind Kind, string? Error = null, TimeSpan Delay = default);

    public enum DecisionKind
    {
        /// <summary>Hand the prompt to the agent now.</summary>
        Deliver,

        /// <summary>Wait <see cref="Decision.Delay"/>, then ask <see cref="CompleteWait"/> with a fresh busy read.</summary>
        Wait,

        /// <summary>Put <see cref="Decision.Error"/> in the post's reply and fire nothing.</summary>
        Reject,
    }

    /// <summary>
    /// Only accepted sends are stamped, so rejections never push the gap back.
    /// </summary>
    private readonly Dictionary<string, DateTimeOffset> _lastIntent = new(StringComparer.Ordinal);
    /// <summary>
    /// Pins holding their one allowed delayed send.
    /// </summary>
    private readonly HashSet<string> _waiting = new(StringComparer.Ordinal);
    private readonly object _lock = new();

    /// <summary><paramref name="now"/> defaults to the current UTC time.</summary>
    public Decision Evaluate(string pinId, string rawPrompt, bool isWorking, DateTimeOffset? now = null)
    {
        var text = (rawPrompt ?? "").Trim();
        if (text.Length == 0) return new Decision(DecisionKind.Reject, "empty");
        if (text.Length > 500) return new Decision(DecisionKind.Reject, "too_long");
        if (isWorking) return new Decision(DecisionKind.Reject, "busy");

        var at = now ?? DateTimeOffset.UtcNow;
        lock (_lock)
        {
            if (_lastIntent.TryGetValue(pinId, out var last))
            {
                // Example: a send accepted at 10.0 s makes a send at 10.3 s wait 0.7 s, and
                // another at 10.5 s is throttled.
                var remaining = MinGap - (at - last);
                if (remaining > TimeSpan.Zero)
                {
                    return _waiting.Add(pinId)
                        ? new Decision(DecisionKind.Wait, Delay: remaining)
                        : new Decision(DecisionKind.Reject, "throttled");
                }
            }
            _lastIntent[pinId] = at; // The gap counts from the accepted send.
            return new Decision(DecisionKind.Deliver);
        }
    }

    public Decision CompleteWait(string pinId, bool isWorking, DateTimeOffset? now = null)
    {
        var at = now ?? DateTimeOffset.UtcNow;
        lock (_lock)
        {
            // The mark is cleared even on a busy reject, so the next early send may wait again;
            // the gap is not rechecked here.
            _waiting.Remove(pinId);
            if (isWorking) return new Decision(DecisionKind.Reject, "busy");
            _lastIntent[pinId] = at;
            return new Decision(DecisionKind.Deliver);
        }
    }

    public void CancelWait(string pinId)
    {
        lock (_lock) _waiting.Remove(pinId);
    }

    /// <summary>Forgets the pin's last send and any pending wait.</summary>
    public void Reset(string pinId)
    {
        lock (_lock)
        {
            _waiting.Remove(pinId);
            _lastIntent.Remove(pinId);
        }
    }
}
