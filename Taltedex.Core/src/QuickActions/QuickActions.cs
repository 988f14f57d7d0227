/*
 * Maps tile sizes and routine step kinds to and from stored raw names, editor titles and symbol
 * names. It also gives the row and column spans that QuickTileBento and FavoriteTileSize pack and
 * size with. Choices narrows the size ladder by tile kind and screen width, using QuickTileKinds.
 * RoutineRunResult is plain data with no behaviour of its own.
 */
using System.Collections.Generic;

namespace Taltedex.Core.QuickActions;

/// <summary>
/// As a positional record, two results with equal fields compare equal, and its values can't be
/// reassigned after creation.
/// </summary>
public sealed record RoutineRunResult(
    bool Ok,
    string BadgeText,
    QuickTileSaid? Said,
    QuickRoutineStep? ForegroundStep,
    int Succeeded,
    int TotalSteps,
    string LastError);

/// <summary>
/// The tile size ladder: raw names for storage, titles and symbols for the
/// editor, and the row and column spans the packer uses.
/// </summary>
public static class QuickTileSizes
{
    /// <summary>
    /// Any value outside the seven named sizes is written as "small", so every stored name is one
    /// Parse accepts, and Parse(Raw(size)) returns each listed size.
    /// </summary>
    public static string Raw(this QuickTileSize size) => size switch
    {
        QuickTileSize.Mini => "mini",
        QuickTileSize.Small => "small",
        QuickTileSize.Wide => "wide",
        QuickTileSize.TallCard => "tall-card",
        QuickTileSize.Large => "large",
        QuickTileSize.Banner => "banner",
        QuickTileSize.ExtraLarge => "extra-large",
        _ => "small",
    };

    /// <summary>
    /// Matching is exact and case-sensitive; any other text gives null, leaving the fallback to the
    /// caller.
    /// </summary>
    public static QuickTileSize? Parse(string raw) => raw switch
    {
        "mini" => QuickTileSize.Mini,
        "small" => QuickTileSize.Small,
        "wide" => QuickTileSize.Wide,
        "tall-card" => QuickTileSize.TallCard,
        "large" => QuickTileSize.Large,
        "banner" => QuickTileSize.Banner,
        "extra-large" => QuickTileSize.ExtraLarge,
        _ => null,
    };

    /// <summary>
    /// Titles are for display only: TallCard shows as "Vertical" while its raw name stays
    /// "tall-card", and unknown values show as "Small".
    /// </summary>
    public static string Title(this QuickTileSize size) => size switch
    {
        QuickTileSize.Mini => "Mini",
        QuickTileSize.Small => "Small",
        QuickTileSize.Wide => "Wide",
        QuickTileSize.TallCard => "Vertical",
        QuickTileSize.Large => "Large",
        QuickTileSize.Banner => "Banner",
        QuickTileSize.ExtraLarge => "Extra Large",
        _ => "Small",
    };

    /// <summary>
    /// Unknown values share Small's symbol, matching the other fallbacks here.
    /// </summary>
    public static string Symbol(this QuickTileSize size) => size switch
    {
        QuickTileSize.Mini => "square.grid.2x2",
        QuickTileSize.Small => "square",
        QuickTileSize.Wide => "rectangle",
        QuickTileSize.TallCard => "rectangle.portrait",
        QuickTileSize.Large => "square.grid.2x2.fill",
        QuickTileSize.Banner => "rectangle.split.1x2",
        QuickTileSize.ExtraLarge => "rectangle.inset.filled",
        _ => "square",
    };

    /// <summary>
    /// Whether a size spans more than one column.
    /// </summary>
    public static bool IsWideSpan(this QuickTileSize size) => size is QuickTileSize.Wide
        or QuickTileSize.Large or QuickTileSize.Banner or QuickTileSize.ExtraLarge;

    /// <summary>
    /// How many rows a size occupies. TallCard, Large and ExtraLarge take two
    /// rows, and every other size takes one.
    /// </summary>
    public static int RowSpan(this QuickTileSize size) =>
        size is QuickTileSize.TallCard or QuickTileSize.Large or QuickTileSize.ExtraLarge ? 2 : 1;

    /// <summary>
    /// How many columns a size spans. Mini, Small and TallCard take one. Wide
    /// and Large take two, or fewer when the grid is narrower. Banner and
    /// ExtraLarge span every column of the grid.
    /// </summary>
    public static int ColSpan(this QuickTileSize size, int columns) => size switch
    {
        QuickTileSize.Mini or QuickTileSize.Small or QuickTileSize.TallCard => 1,
        QuickTileSize.Wide or QuickTileSize.Large => System.Math.Min(2, System.Math.Max(1, columns)),
        // Banner and Extra Large span every column the grid offers.
        QuickTileSize.Banner or QuickTileSize.ExtraLarge => System.Math.Max(1, columns),
        _ => 1,
    };

    /// <summary>
    /// Every size on the ladder.
    /// </summary>
    public static readonly QuickTileSize[] All =
    {
        QuickTileSize.Mini, QuickTileSize.Small, QuickTileSize.Wide,
        QuickTileSize.TallCard, QuickTileSize.Large, QuickTileSize.Banner,
        QuickTileSize.ExtraLarge,
    };

    /// <summary>
    /// The sizes worth offering for a kind. Sections get Banner only. Widgets
    /// get Small, Wide, TallCard and Large, plus Banner and ExtraLarge on wide
    /// screens. Every other kind gets Mini, Small and Wide, plus Banner on wide
    /// screens.
    /// </summary>
    public static IReadOnlyList<QuickTileSize> Choices(QuickTileKind kind, bool wideScreen = false)
    {
        // Sections always get Banner alone, consistent with the packer drawing them full width
        // whatever their size.
        if (QuickTileKinds.IsSection(kind))
            return [QuickTileSize.Banner];
        // Widgets are the only kinds offered the two-row sizes TallCard and Large, and they get
        // ExtraLarge only on wide screens.
        if (QuickTileKinds.IsWidget(kind))
            return wideScreen
                ? [
                    QuickTileSize.Small, QuickTileSize.Wide,
                    QuickTileSize.TallCard, QuickTileSize.Large, QuickTileSize.Banner, QuickTileSize.ExtraLarge,
                ]
                // Narrower surfaces offer no full-width widget sizes.
                : [
                    QuickTileSize.Small, QuickTileSize.Wide,
                    QuickTileSize.TallCard, QuickTileSize.Large,
                ];
        // Other kinds never get a two-row size, and only they are offered Mini.
        return wideScreen
            ? [QuickTileSize.Mini, QuickTileSize.Small, QuickTileSize.Wide, QuickTileSize.Banner]
            : [QuickTileSize.Mini, QuickTileSize.Small, QuickTileSize.Wide];
    }

    /// <summary>
    /// With no known kind, only Small and Wide are offered, whatever wideScreen says.
    /// </summary>
    public static IReadOnlyList<QuickTileSize> Choices(QuickTileKind? kind, bool wideScreen = false)
        => kind is { } k ? Choices(k, wideScreen) : [QuickTileSize.Small, QuickTileSize.Wide];
}

/// <summary>
/// Routine step kinds: raw names for storage, titles and symbols for the
/// editor.
/// </summary>
public static class QuickRoutineStepKinds
{
    /// <summary>
    /// An unknown kind is written as "run-job", the same as RunJob, so storage always holds a name
    /// Parse accepts.
    /// </summary>
    public static string Raw(this QuickRoutineStepKind kind) => kind switch
    {
        QuickRoutineStepKind.RunJob => "run-job",
        QuickRoutineStepKind.Send => "send",
        QuickRoutineStepKind.SlashCommand => "slash-command",
        QuickRoutineStepKind.OpenPage => "open-page",
        QuickRoutineStepKind.OpenChat => "open-chat",
        QuickRoutineStepKind.OpenTile => "open-tile",
        _ => "run-job",
    };

    /// <summary>
    /// Matching is exact and case-sensitive; any other text gives null.
    /// </summary>
    public static QuickRoutineStepKind? Parse(string raw) => raw switch
    {
        "run-job" => QuickRoutineStepKind.RunJob,
        "send" => QuickRoutineStepKind.Send,
        "slash-command" => QuickRoutineStepKind.SlashCommand,
        "open-page" => QuickRoutineStepKind.OpenPage,
        "open-chat" => QuickRoutineStepKind.OpenChat,
        "open-tile" => QuickRoutineStepKind.OpenTile,
        _ => null,
    };

    /// <summary>
    /// Unlike Raw and Symbol, an unknown kind gets the neutral title "Step" instead of RunJob's.
    /// </summary>
    public static string Title(this QuickRoutineStepKind kind) => kind switch
    {
        QuickRoutineStepKind.RunJob => "Run Job",
        QuickRoutineStepKind.Send => "Send Message",
        QuickRoutineStepKind.SlashCommand => "Run Command",
        QuickRoutineStepKind.OpenPage => "Open Page",
        QuickRoutineStepKind.OpenChat => "Open Bot Chat",
        QuickRoutineStepKind.OpenTile => "Open Dashboard Tile",
        _ => "Step",
    };

    /// <summary>
    /// An unknown kind shares RunJob's symbol.
    /// </summary>
    public static string Symbol(this QuickRoutineStepKind kind) => kind switch
    {
        QuickRoutineStepKind.RunJob => "bolt.fill",
        QuickRoutineStepKind.Send => "paperplane.fill",
        QuickRoutineStepKind.SlashCommand => "command",
        QuickRoutineStepKind.OpenPage => "square.grid.2x2.fill",
        QuickRoutineStepKind.OpenChat => "bubble.left.fill",
        QuickRoutineStepKind.OpenTile => "chart.xyaxis.line",
        _ => "bolt.fill",
    };

    /// <summary>
    /// Whether the step runs in the background without switching the
    /// surface. This is true for running a job and for sending a message.
    /// </summary>
    public static bool IsBackground(this QuickRoutineStepKind kind)
        => kind is QuickRoutineStepKind.RunJob or QuickRoutineStepKind.Send;

    /// <summary>
    /// Lists the six kinds that every switch above names, so iterating All never reaches a fallback
    /// arm.
    /// </summary>
    public static readonly QuickRoutineStepKind[] All =
    {
        QuickRoutineStepKind.RunJob, QuickRoutineStepKind.Send, QuickRoutineStepKind.SlashCommand,
        QuickRoutineStepKind.OpenPage, QuickRoutineStepKind.OpenChat, QuickRoutineStepKind.OpenTile,
    };
}
