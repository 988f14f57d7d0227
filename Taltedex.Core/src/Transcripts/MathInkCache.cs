using System.Globalization;

namespace Taltedex.Core.Transcripts;

/// <summary>
/// The formula marks one repaint in hand. They depend on the marks' colour and scale, so this keeps at most what one
/// repaint asks for and lets a later one clear it.
/// </summary>
public sealed class MathInkCache<T> where T : class
{
    public static string Key(byte r, byte g, byte b, byte a, double scale = 1.0)
        => $"{r}.{g}.{b}.{a}{(scale == 1.0 ? "" : "@" + scale.ToString("0.###", CultureInfo.InvariantCulture))}";

    public int Count { get { lock (_gate) return _drawn.Count; } }

    public T? Get(string key, Func<T?> draw)
    {
        lock (_gate)
        {
            if (_drawn.TryGetValue(key, out var hit)) return hit;
            var fresh = draw();
            // A failed draw is not stored, so the next call tries again.
            if (fresh is null) return null;
            // The cache is cleared only when more than four marks are in hand, so at most five are
            // ever kept.
            if (_drawn.Count > MaxInHand) _drawn.Clear();
            _drawn[key] = fresh;
            return fresh;
        }
    }

    // A repaint asks for a handful of marks. More than this in hand is more than any paint will touch, so it is cleared.
    private const int MaxInHand = 4;
    private readonly object _gate = new();
    private readonly Dictionary<string, T> _drawn = new();
}
