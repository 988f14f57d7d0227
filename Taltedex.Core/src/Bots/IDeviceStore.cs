namespace Taltedex.Core.Bots;

/// <summary>Device-local state the lists keep between launches: one text value per key.</summary>
public interface IDeviceStore
{
    /// <summary>The text stored under <paramref name="key"/>, null when nothing is stored.</summary>
    string? Read(string key);
    void Write(string key, string value);
}
