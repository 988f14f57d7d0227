namespace Taltedex.Core.Insights;

/// <summary>
/// The six shapes a tile can be, in the order <see cref="TileSizes.All"/> lists them.
/// </summary>
public enum TileSize
{
    Small,
    Medium,
    Tall,
    Banner,
    Large,
    ExtraLarge,
}

/// <summary>
/// Every switch below sends unlisted values to the ExtraLarge arm, so a new enum member must be
/// added to each one.
/// </summary>
public static class TileSizes
{
    /// <summary>
    /// The column span that means "one row, all the way across": Banner's and ExtraLarge's columns.
    /// </summary>
    public const int WholeWidth = 99;

    public static string Title(this TileSize s) => s switch
    {
        TileSize.Small      => "Small",
        TileSize.Medium     => "Medium",
        TileSize.Tall       => "Tall",
        TileSize.Banner     => "Banner",
        TileSize.Large      => "Large",
        _                   => "Extra Large",
    };

    /// <summary>The size name a generated page volunteers in its &lt;meta name="hq-tile-size"&gt;.</summary>
    public static string Raw(this TileSize s) => s switch
    {
        TileSize.Small      => "small",
        TileSize.Medium     => "medium",
        TileSize.Tall       => "tall",
        TileSize.Banner     => "banner",
        TileSize.Large      => "large",
        _                   => "extraLarge",
    };

    /// <summary>The shape a reader has in their head when the menu passes them over.</summary>
    public static string ShapeWords(this TileSize s) => s switch
    {
        TileSize.Small      => "Small (1×1 square)",
        TileSize.Medium     => "Medium (2×1 wide)",
        TileSize.Tall       => "Tall (1×2 vertical)",
        TileSize.Banner      => "Banner (full-width × 1 strip)",
        TileSize.Large       => "Large (2×2 big square)",
        _                   => "Extra Large (full-width × 3)",
    };

    /// <summary>
    /// The accepted size of a "small" · "medium" · "tall" · "banner" · "large" · "extraLarge" string — a
    /// stored choice or a page's own declaration, matched exactly as written — or null for any
    /// other value (absent, in any other case or spelling), so the renderer
    /// treats the tile as if no one had ever chosen one.
    /// </summary>
    public static TileSize? FromRaw(string? raw) => raw switch
    {
        "small"        => TileSize.Small,
        "medium"       => TileSize.Medium,
        "tall"         => TileSize.Tall,
        "banner"        => TileSize.Banner,
        "large"         => TileSize.Large,
        "extraLarge"   => TileSize.ExtraLarge,
        _              => null,
    };

    /// <summary>The (columns × rows) a tile asks for before it has been measured.</summary>
    public static (int Cols, int Rows) Span(this TileSize s) => s switch
    {
        TileSize.Small      => (1, 1),
        TileSize.Medium     => (2, 1),
        TileSize.Tall       => (1, 2),
        TileSize.Banner      => (WholeWidth, 1),
        TileSize.Large       => (2, 2),
        _                   => (WholeWidth, 3),
    };

    /// <summary>
    /// The shape for a measured layout: three or more rows is Extra Large, two rows is Large, and a
    /// single row is Small when it needs fewer than two columns, otherwise Medium.
    /// </summary>
    public static TileSize Fitting(int columns, int rows) => rows < 3
        ? rows == 2 ? TileSize.Large : columns < 2 ? TileSize.Small : TileSize.Medium
        : TileSize.ExtraLarge;

    /// <summary>
    /// <see cref="Fitting(int,int)"/> with Tall and Banner in play: a two-row layout under two columns
    /// is Tall, and a single row of three or more columns becomes Banner when
    /// <paramref name="gridColumns"/> is at least three.
    /// </summary>
    public static TileSize Fitting(int columns, int rows, int gridColumns) => rows < 3
        ? rows != 2
            ? columns >= 3 && gridColumns >= 3 ? TileSize.Banner : columns < 2 ? TileSize.Small : TileSize.Medium
            : columns < 2 ? TileSize.Tall : TileSize.Large
        : TileSize.ExtraLarge;

    /// <summary>
    /// Keep in enum order, as the enum's own summary promises.
    /// </summary>
    public static readonly TileSize[] All =
        [TileSize.Small, TileSize.Medium, TileSize.Tall, TileSize.Banner, TileSize.Large, TileSize.ExtraLarge];
}
