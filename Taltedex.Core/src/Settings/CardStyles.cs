/*
 * Maps the four card styles to a stored string, a control label and a caption, and parses the
 * stored string back. Raw and Parse form a round trip for every case. Parse matches exactly and
 * returns null for anything else, including text in different case such as "Glass", so the caller
 * chooses the fallback. The label and caption switches send unknown values to the Tinted wording,
 * which matches Raw's fallback to "tinted". Effective takes the reduce-transparency flag as a
 * separate argument and writes nothing, so the stored choice stays Glass while the applied style
 * is Solid.
 */
namespace Taltedex.Core.Settings;

/// <summary>The backing laid behind each list; only the border and the backdrop-blur swap with the style.
/// Four settings: <see cref="CardStyle.Off"/>, <see cref="CardStyle.Tinted"/> (default),
/// <see cref="CardStyle.Glass"/>, <see cref="CardStyle.Solid"/>.</summary>
public static class CardStyles
{
    /// <summary>The <see cref="IPreferences"/> key the chooser persists under. Same namespace as the
    /// other shell preferences (<c>hqn.appBackground.*</c>, <c>hqn.appearance.*</c>, <c>chat.composerModel</c>)
    /// so a prefs file inspected on disk reads consistently.</summary>
    public const string Key = "hqn.appBackground.cardStyle";

    /// <summary>The short label the chooser row carries: <c>Cards</c> next to the swatch.</summary>
    public const string Label = "Cards";

    /// <summary>The caption under each segmented control. Each value has its own <see cref="Caption"/>.</summary>
    public const string Note = "Cards lay a theme-matched backing behind each list so text stays readable. With Reduce Transparency on, Glass cards are solid.";

    /// <summary>The persisted raw form, same wire names as <c>CardStyle.ToString().ToLowerInvariant()</c>
    /// would give us, kept explicit so a future renamed enum case does not silently re-wire stored settings.</summary>
    public static string Raw(this CardStyle s) => s switch
    {
        CardStyle.Off => "off",
        CardStyle.Glass => "glass",
        CardStyle.Solid => "solid",
        _ => "tinted",
    };

    /// <summary>The segmented control's option label, short enough to lay four side by side.</summary>
    public static string Title(this CardStyle s) => s switch
    {
        CardStyle.Off => "Off",
        CardStyle.Tinted => "Tinted",
        CardStyle.Glass => "Glass",
        CardStyle.Solid => "Solid",
        _ => "Tinted",
    };

    /// <summary>The caption under the segmented control for the chosen option: a plain-English description of
    /// what each mode looks like in practice, so the tab of options is self-explanatory.</summary>
    public static string Caption(this CardStyle s) => s switch
    {
        CardStyle.Off => "Text straight on wallpaper",
        CardStyle.Tinted => "Soft theme-tinted blur",
        CardStyle.Glass => "Frosted glass cards",
        CardStyle.Solid => "Opaque theme cards",
        _ => "Soft theme-tinted blur",
    };

    /// <summary>Parse the persisted raw form back to a case, <c>null</c> when unknown so the caller can fall
    /// back to <see cref="CardStyle.Tinted"/> (the default) rather than silently defaulting to a mode the
    /// person never picked.</summary>
    public static CardStyle? Parse(string? raw) => raw switch
    {
        "off" => CardStyle.Off,
        "tinted" => CardStyle.Tinted,
        "glass" => CardStyle.Glass,
        "solid" => CardStyle.Solid,
        _ => null,
    };

    /// <summary>When <see cref="CardStyle.Glass"/> is on, return <see cref="CardStyle.Solid"/> instead: Glass
    /// is blur-dependent and must collapse to its opaque sibling under Reduce Transparency. Every other case
    /// passes through unchanged.</summary>
    public static CardStyle Effective(this CardStyle s, bool reduceTransparency) => s == CardStyle.Glass && reduceTransparency
        ? CardStyle.Solid
        : s;

    /// <summary>
    /// The four options appear in the order Off, Tinted, Glass, Solid, and a control built from
    /// this array lists them that way. Parse accepts each entry's Raw form, so any choice made from
    /// this array reloads as the same case after a save.
    /// </summary>
    public static readonly CardStyle[] All = { CardStyle.Off, CardStyle.Tinted, CardStyle.Glass, CardStyle.Solid };
}
