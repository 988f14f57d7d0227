namespace Taltedex.Core.Settings;

/// <summary>
/// The colour inputs of an own-look skin, the per-skin colour seed the
/// own-look skins paint their chrome from: page, card, pressed, meBubble,
/// codeFill, grey, separator, replyEdge, tableHead, subtle and muted.
///
/// FillAlphas holds the skin's accent-blended translucency steps.
/// </summary>
public sealed record SkinOwnLook(
    Rgba Page,
    Rgba Card,
    Rgba Pressed,
    Rgba MeBubble,
    Rgba CodeFill,
    Rgba Grey,
    double[] FillAlphas,
    Rgba Separator,
    Rgba ReplyEdge,
    Rgba TableHead,
    double ReplyGlassTint,
    Rgba Subtle,
    Rgba Muted,
    /// <summary>
    /// The reply quote's tint. null = let composition pick.
    /// </summary>
    Rgba? Reply = null,
    /// <summary>
    /// The icon-tile surface a skin paints behind its tool icons, when it
    /// draws one. A swatch surface, not a hairline.
    /// </summary>
    Rgba? IconTile = null,
    /// <summary>
    /// When set, the skin's pill affordances stay nearly flat and let the
    /// skin's hairline carry the control.
    /// </summary>
    bool FlatPills = false,
    /// <summary>
    /// A skin's own selected-row colour, when it is not composition's
    /// default blend.
    /// </summary>
    Rgba? ChosenRow = null);
