using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using Taltedex.Core.Groups;

namespace Taltedex.Core.Bots;

/// <summary>State kept on this device as JSON under a key of an <see cref="IDeviceStore"/>.
/// A missing or unreadable entry loads as a fresh state.</summary>
public static class DeviceJson
{
    static readonly JsonSerializerOptions Options = new() { WriteIndented = false, Converters = { new GroupRoomJson() } };

    public static T Load<T>(IDeviceStore store, string key) where T : new()
    {
        if (store.Read(key) is not { Length: > 0 } raw) return new T();
        try
        {
            return JsonSerializer.Deserialize<T>(raw, Options) ?? new T();
        }
        catch (JsonException)
        {
            return new T();
        }
        catch (NotSupportedException)
        {
            return new T();
        }
    }

    public static void Save<T>(IDeviceStore store, string key, T value) =>
        store.Write(key, JsonSerializer.Serialize(value, Options));

    /// <summary>A group room keeps its own device shape (<see cref="GroupRoom.ToDeviceJson"/>).</summary>
    sealed class GroupRoomJson : JsonConverter<GroupRoom>
    {
        public override GroupRoom Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options) =>
            JsonNode.Parse(ref reader) is { } node && GroupRoom.FromDeviceJson(node) is { } room
                ? room
                : throw new JsonException("Not a group room.");

        public override void Write(Utf8JsonWriter writer, GroupRoom value, JsonSerializerOptions options) =>
            value.ToDeviceJson().WriteTo(writer);
    }
}
