namespace Taltedex.Core.Voice;

/// <summary>
/// Fixed-capacity ring of the most recent PCM16 samples.
/// <para>
/// Retains a short window of pre-speech audio so <see cref="Drain"/> can prepend it to the
/// utterance, which otherwise would miss its first syllable.
/// </para>
/// <para>
/// Not thread-safe: callers must serialize access across <see cref="Push"/> and
/// <see cref="Drain"/>.
/// </para>
/// </summary>
public sealed class PreRoll
{
    private readonly short[] _ring;
    private int _write;
    private int _count;

    /// <summary>
    /// At least one slot is allocated, even for a zero or negative capacity. The default 5600
    /// samples is 350 ms at 16 kHz mono.
    /// </summary>
    public PreRoll(int capacitySamples = 5600)
    {
        _ring = new short[Math.Max(1, capacitySamples)];
    }

    public int Capacity => _ring.Length;
    public int Count => _count;

    public void Push(ReadOnlySpan<short> samples)
    {
        for (var i = 0; i < samples.Length; i++)
        {
            _ring[_write] = samples[i];
            _write = (_write + 1) % _ring.Length;
            // Once the ring is full, each push overwrites the oldest sample and the count stays at
            // capacity.
            if (_count < _ring.Length) _count++;
        }
    }

    /// <summary>Oldest-first snapshot of the buffered audio, then empties the ring.</summary>
    public short[] Drain()
    {
        if (_count == 0)
            return [];

        var output = new short[_count];
        // Adding the ring length keeps the modulo non-negative. For example, capacity 8, write 3
        // and count 8 give start 3, the oldest slot.
        var start = (_write - _count + _ring.Length) % _ring.Length;
        for (var i = 0; i < _count; i++)
            output[i] = _ring[(start + i) % _ring.Length];

        Clear();
        return output;
    }

    public void Clear()
    {
        // Resetting _write loses nothing, because with _count 0 no slot is read.
        _write = 0;
        _count = 0;
    }
}
