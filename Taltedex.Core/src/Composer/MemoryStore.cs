/*
 * Holds preferences in a dictionary that lasts only for this run; each Get and Set locks that same
 * dictionary.
 */
namespace Taltedex.Core.Composer;

/// <summary>An <see cref="IKeyValueStore"/> held in memory for the run.</summary>
public sealed class MemoryStore : IKeyValueStore
{
    private readonly Dictionary<string, string> _values = new();

    public string? Get(string key)
    {
        lock (_values) return _values.GetValueOrDefault(key);
    }

    public void Set(string key, string? value)
    {
        lock (_values)
        {
            // Null removes the key, and removing a key that isn't there changes nothing.
            if (value is null) _values.Remove(key);
            else _values[key] = value;
        }
    }
}
