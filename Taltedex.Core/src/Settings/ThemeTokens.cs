namespace Taltedex.Core.Settings;

/// <summary>A complete visual language - the contract every skin fills in.
/// Hottie and Classic are just instances; more can come later. It carries both
/// the colors (Surfaces) and the few surface-specific decisions the colors
/// can't express (OwnLook), so every surface renders any theme by reading these
/// fields and never hardcoding a palette or a choice.</summary>
public sealed record ThemeTokens
{
    // Surfaces (each adapts its own pass for light/dark)
    public Rgba Page { get; set; }
    /// <summary>
    /// Also the source of the soft reply edge, so changing its alpha changes that edge's strength
    /// too.
    /// </summary>
    public Rgba Label { get; set; }
    public Rgba Label2 { get; set; }
    public Rgba Label3 { get; set; }
    /// <summary>
    /// Stands in for the chosen row whenever RowAccent is null.
    /// </summary>
    public Rgba Tint { get; set; }
    public Rgba TintText { get; set; }
    public Rgba OnTint { get; set; }
    public Rgba Separator { get; set; }
    public Rgba Fill1 { get; set; }
    public Rgba Fill2 { get; set; }
    public Rgba Fill2OnPage { get; set; }
    public Rgba Fill3 { get; set; }
    public Rgba Fill4 { get; set; }
    public Rgba CellPressed { get; set; }
    public Rgba GroupedCard { get; set; }
    public Rgba Lifted { get; set; }
    public Rgba SearchFill { get; set; }
    public Rgba Orange { get; set; }
    public Rgba Red { get; set; }
    public Rgba AlertRed { get; set; }
    public Rgba Green { get; set; }
    public Rgba Muted { get; set; }
    /// <summary>
    /// Feeds ReplyFill directly, with its alpha halved only for a soft reply.
    /// </summary>
    public Rgba BotBubble { get; set; }
    public Rgba PromptCard { get; set; }
    public Rgba PromptEdge { get; set; }
    public Rgba MeBubble { get; set; }
    public Rgba MeText { get; set; }
    public Rgba MeTime { get; set; }
    public Rgba CodeFill { get; set; }
    public Rgba CodeFillOnBubble { get; set; }
    public Rgba CodeText { get; set; }
    public Rgba Grouped { get; set; }
    public Rgba StatusWorking { get; set; }
    public Rgba Editor { get; set; }
    public Rgba Elevated { get; set; }
    public Rgba Sidebar { get; set; }
    public Rgba SidebarPanel { get; set; }
    public Rgba StrokePrimary { get; set; }
    public Rgba StrokeSecondary { get; set; }
    public Rgba StrokeTertiary { get; set; }
    public Rgba MeBorder { get; set; }
    public Rgba ComposerBorder { get; set; }
    public Rgba ComposerGlyph { get; set; }
    public Rgba Caret { get; set; }
    public Rgba TabIdle { get; set; }

    /// <summary>THE OWN-SKIN LOOK - a theme's surface-specific decisions that
    /// no token color can express. Null for a theme wanting the plain version
    /// of those elements, so the caller draws nothing and needs no per-theme
    /// switch.</summary>
    public SkinOwnLook? OwnLook { get; set; }

    /// <summary>RESOLVED ACCENT TINT - the accent applied at this theme's own
    /// strength; null falls back to Tint. Read through ChosenRow.</summary>
    public Rgba? RowAccent { get; set; }

    /// <summary>
    /// <see cref="RowAccent"/> falling back to <see cref="Tint"/>.
    /// </summary>
    public Rgba ChosenRow => RowAccent ?? Tint;

    /// <summary>
    /// <see cref="OwnLook"/>'s tile, or Clear where it wants none.
    /// </summary>
    public Rgba IconTile => OwnLook?.IconTile ?? Rgba.Clear;

    /// <summary>
    /// When true, both reply colours come from base tokens: the fill is BotBubble with half its
    /// alpha and the edge is Label at 0.12 of its alpha, so OwnLook's ReplyEdge is ignored. When
    /// false the fill is BotBubble unchanged and the edge is OwnLook's or Clear. Being internal,
    /// only this assembly can set it, but Copy carries it over because a with-expression copies
    /// every field.
    /// </summary>
    internal bool SoftReply { get; set; }

    /// <summary>Reply bubble interior; a soft reply uses BotBubble at half its alpha.</summary>
    public Rgba ReplyFill => SoftReply ? BotBubble.Alpha(BotBubble.A * 0.5) : BotBubble;

    /// <summary>
    /// Reply border paired with <see cref="ReplyFill"/>.
    /// </summary>
    public Rgba ReplyEdge => SoftReply ? Label.Alpha(Label.A * 0.12) : (OwnLook?.ReplyEdge ?? Rgba.Clear);

    /// <summary>
    /// <c>with</c>-expression helper for existing callers.
    /// </summary>
    public ThemeTokens Copy() => this with { };
}
