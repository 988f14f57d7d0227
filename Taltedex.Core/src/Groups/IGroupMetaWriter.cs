using System.Text.Json.Nodes;

namespace Taltedex.Core.Groups;

/// <summary>Where group membership is written: each installed bot's meta.
/// <see cref="BotStoreGroupWriter"/> routes it through the bot store.</summary>
public interface IGroupMetaWriter
{
    /// <summary>The installed bots, in the writer's order.</summary>
    IReadOnlyList<string> ProfileNames { get; }

    /// <summary>The bot's meta as it stands now; null for an unknown bot.</summary>
    JsonObject? CurrentMeta(string profile);

    /// <summary>One read-modify-write of the bot's meta; a patch of null writes nothing.</summary>
    Task WriteAsync(string profile, string failureTitle, Func<JsonObject, JsonObject?> patch);
}
