using System.Text.Json;

namespace Taltedex.Core.Bots;

/// <summary>Device state as JSON in an <see cref="IDeviceStore"/>.</summary>
public static class DeviceJson
{
    /// <summary>The value stored under <paramref name="key"/>; a fresh one when nothing readable is stored.</summary>
    public static T Load<T>(IDeviceStore store, string key) where T : new()
    {
        if (store.Read(key) is not { Length: > 0 } raw) return new T();
        try { return JsonSerializer.Deserialize<T>(raw) ?? new T(); }
        catch (JsonException) { return new T(); }
    }

    public static void Save<T>(IDeviceStore store, string key, T value) =>
        store.Write(key, JsonSerializer.Serialize(value));
}
