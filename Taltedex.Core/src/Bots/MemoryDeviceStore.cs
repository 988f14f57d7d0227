namespace Taltedex.Core.Bots;

/// <summary>An <see cref="IDeviceStore"/> held in memory for the run.</summary>
public sealed class MemoryDeviceStore : IDeviceStore
{
    private readonly Dictionary<string, string> _values = new();

    public string? Read(string key)
    {
        lock (_values) return _values.GetValueOrDefault(key);
    }

    public void Write(string key, string value)
    {
        lock (_values) _values[key] = value;
    }
}
