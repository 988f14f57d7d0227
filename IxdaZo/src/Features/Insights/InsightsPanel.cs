using Taltedex.Core.Insights;
using Taltedex.Core.Model;

namespace IxdaZo.Features.Insights;

internal sealed record TileActivityRow(TilePin Pin, string TileName, string BotName, string BotModel, TileCronJob Job);

/// <summary>A tile being made or changed right now, shown until it's drawn.</summary>
internal sealed class ActiveTileMaker
{
    public required string Id { get; init; }
    public required Bot Bot { get; init; }
    public required string What { get; init; }
    public required string SessionId { get; init; }
    public string? PinId { get; init; }
    public string? PinName { get; init; }

    /// <summary>Aborts the work behind this maker, when it can be aborted.</summary>
    public Action? CancelAction { get; set; }

    /// <summary>
    /// With PinName "Sales" and What "add last month" this reads "Sales: add last month". Without a
    /// pin name it is just What.
    /// </summary>
    public string DisplayTitle => PinName is null ? What : PinName + ": " + What;

    /// <summary>
    /// Shows "Working…" until the owner sets another status.
    /// </summary>
    public string Status { get; set; } = "Working…";
}
