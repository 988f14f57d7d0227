using Taltedex.Core.Insights;

namespace IxdaZo.Features.Insights;

/// <summary>One tile's automated run: the tile's pin, its title, the bot's
/// name and model, and the scheduled job.</summary>
internal sealed record TileActivityRow(
    TilePin Pin, string TileName, string BotName, string BotModel, TileCronJob Job);
