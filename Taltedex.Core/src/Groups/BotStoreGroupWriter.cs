namespace Taltedex.Core.Groups;

using System.Text.Json.Nodes;
using Taltedex.Core.Bots;

/// Routes group-roster writes through the bot config writer and exposes each
/// installed bot's current roster for the rename lookup.
public sealed class BotStoreGroupWriter : IGroupMetaWriter
{
    BotStore bots;

    public BotStoreGroupWriter(BotStore bots) => this.bots = bots;

    /// <summary>
    /// Builds a new list on every read, in the store's row order, so callers can iterate it while
    /// writes go on.
    /// </summary>
    public IReadOnlyList<string> ProfileNames
        => [.. bots.Rows.Select(r => r.Id)];

    public JsonObject? CurrentMeta(string profile) => bots.CurrentMeta(profile);

    public Task WriteAsync(
        string profile,
        string failureTitle,
        Func<JsonObject, JsonObject?> patch
    ) => bots.WriteMetaAsync(profile, failureTitle, patch);
}
