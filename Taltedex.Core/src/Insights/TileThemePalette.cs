using Taltedex.Core.Settings;

namespace Taltedex.Core.Insights;

#pragma warning disable CA1024, CA1805

/// <summary>One palette of renderer role colours.</summary>
public sealed record TileThemePalette(
    Rgba Label,
    Rgba Label2,
    Rgba Tint,
    Rgba Separator,
    Rgba Card,
    Rgba Page,
    bool Dark,
    int Radius = 16);
