namespace Taltedex.Core.Composer;

/// <summary>Small device-local preferences: text values under string keys.</summary>
public interface IKeyValueStore
{
    /// <summary>The value under <paramref name="key"/>, null when none is stored.</summary>
    string? Get(string key);
    /// <summary>Stores the value; null removes the key.</summary>
    void Set(string key, string? value);
}
