using Taltedex.Core.Insights;
using Taltedex.Core.Model;

namespace IxdaZo.Features.Insights;

/// <summary>A tile being created: its bot, what it tracks, size, schedule, and an optional page id.</summary>
internal sealed record NewTileRequest(Bot Bot, string What, TileSize Size, TileScheduleChoice Schedule, string? PageId);
