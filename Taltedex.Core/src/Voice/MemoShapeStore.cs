using System.Text.Json;
using System.Text.Json.Serialization;

namespace Taltedex.Core.Voice;

/// <summary>
/// A memo's waveform and length: peaks are a normalized loudness outline,
/// seconds the decoded length, and <paramref name="At"/> the Unix-seconds time
/// the shape was remembered.
/// </summary>
public sealed record MemoShape(
    [property: JsonPropertyName("peaks")] IReadOnlyList<double> Peaks,
    [property: JsonPropertyName("seconds")] double Seconds,
    [property: JsonPropertyName("at")] double At);

/// <summary>
/// The measured memo shapes, persisted under the account's memo folder and
/// bounded at <see cref="Limit"/> newest.
/// </summary>
public sealed class MemoShapeStore
{
    /// <summary>The most shapes kept.</summary>
    public const int Limit = 64;

    /// <summary>The number of peaks a shape carries.</summary>
    public const int PeakCount = 48;
    private readonly MemoPaths _paths;
    private readonly string _file;
    private Dictionary<string, MemoShape> _shapes;
    private double _lastAt;

    /// <summary>Fires with the memo path whose shape changed.</summary>
    public event Action<string>? Changed;

    /// <summary>
    /// Memos whose shape could not be produced, named for the lifetime of this
    /// store so they are not decoded again.
    /// </summary>
    private readonly HashSet<string> _failed = new();

    public MemoShapeStore(MemoPaths paths, string accountKey)
    {
        _paths = paths;
        _file = Path.Combine(paths.Memos(accountKey), "shapes.json");
        // Entries without peaks are dropped on load.
        _shapes = (MemoDisk.Read<Dictionary<string, MemoShape>>(_file) ?? new())
            .Where(p => p.Value?.Peaks != null)
            .ToDictionary(p => p.Key, p => p.Value);
        // Seeded from the newest stored time, so new stamps stay above old ones even if the clock
        // is behind.
        _lastAt = _shapes.Count == 0 ? 0 : _shapes.Values.Max(s => s.At);
    }

    /// <summary>Paths whose audio pass failed; see <see cref="_failed"/>.</summary>
    public IReadOnlySet<string> Failed => _failed;

    /// <summary>The remembered shape for a memo file, or null.</summary>
    public MemoShape? Shape(string path) => _shapes.GetValueOrDefault(path);

    /// <summary>Remembers a shape of exactly <see cref="PeakCount"/> peaks and a finite positive length; <see cref="Changed"/> for its memo.</summary>
    public void Remember(string path, IReadOnlyList<double> peaks, double seconds)
    {
        // Invalid input is ignored silently: nothing is stored, saved, or announced.
        if (peaks.Count != PeakCount || !double.IsFinite(seconds) || seconds <= 0) return;
        var now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() / 1000.0;
        // Stamps strictly increase: two calls both reading 1000.5 get 1000.5 and 1000.500001, so
        // Trim's order has no ties.
        _lastAt = Math.Max(now, _lastAt + 0.000001);
        // Copied so later changes to the caller's list do not reach the store.
        _shapes[path] = new(peaks.ToArray(), seconds, _lastAt);
        Trim();
        Save();
        Changed?.Invoke(path);
    }

    /// <summary>
    /// Copies the shape remembered for a local file to the gateway path it will
    /// be read by. No-op without a shape to copy or a distinct destination.
    /// </summary>
    public void Link(string local, string gateway)
    {
        if (!_shapes.TryGetValue(local, out var shape) || local == gateway) return;
        // Goes through Remember, so the copy gets a fresh stamp and counts toward Limit.
        Remember(gateway, shape.Peaks, shape.Seconds);
    }

    /// <summary>Names a memo whose audio will never shape.</summary>
    public void MarkFailed(string path) => _failed.Add(path);

    /// <summary>Forgets a failed memo, so it decodes again when seen.</summary>
    public void UnmarkFailed(string path) => _failed.Remove(path);

    /// <summary>The number of remembered shapes.</summary>
    public int Count => _shapes.Count;

    private void Trim()
    {
        if (_shapes.Count <= Limit) return;
        // Runs after the insert; the new shape has the newest stamp, so with 65 entries the oldest
        // stamp goes.
        var keep = _shapes.OrderByDescending(p => p.Value.At).Take(Limit).Select(p => p.Key).ToHashSet();
        _shapes = _shapes.Where(p => keep.Contains(p.Key)).ToDictionary(p => p.Key, p => p.Value);
    }

    private void Save() => MemoDisk.Write(new Dictionary<string, MemoShape>(_shapes), _file, _paths);
}
