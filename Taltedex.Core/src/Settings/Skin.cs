using System.Linq;

namespace Taltedex.Core.Settings;

/// <summary>
/// A paired light/dark look.
/// </summary>
public sealed record SkinOwnLookPair(SkinOwnLook Light, SkinOwnLook Dark)
{
    /// <summary>
    /// Both looks are declared non-nullable here, so unlike Skin.Seeds there is no fallback to
    /// Light: passing true always returns Dark and false always returns Light. A caller holding a
    /// one-look skin must choose the flag itself rather than rely on this pair to substitute the
    /// other look.
    /// </summary>
    public SkinOwnLook Pick(bool dark) => dark ? Dark : Light;
}

/// <summary>
/// A skin: a named light look with an optional dark look and an optional own-look pair.
/// </summary>
/// <param name="Id">Stable key of the skin.</param>
/// <param name="Label">The name users see.</param>
/// <param name="Description">Text clarifying the skin's make-up.</param>
/// <param name="SansFamily">Primary UI family; null lets the app pick its platform default.</param>
public sealed record Skin(
    string Id,
    string Label,
    string Description,
    string? SansFamily,
    SkinSeeds Light,
    SkinSeeds? Dark,
    SkinOwnLookPair? OwnLook = null)
{
    /// <summary>True when the skin ships only one look; the other zone falls back to it
    /// (see <see cref="OnlyModeTag"/>).</summary>
    public bool HasOneLook => Dark is null;
    /// <summary>Plain-English note for the one-look-only flag, or null when the skin has both
    /// looks.</summary>
    public string? OnlyModeTag => HasOneLook
        ? (Light.RendersDark ? "Dark Only" : "Light Only")
        : null;

    /// <summary>Seeds for a background luminance: the pair's slot, falling back to Light when the skin
    /// ships only one look.</summary>
    public SkinSeeds Seeds(bool dark) => dark ? (Dark ?? Light) : Light;

    /// <summary>True when, in any shipped look, the brand hue lies within a Lab distance of 15 of
    /// that look's foreground, so the accent reads like body text.</summary>
    public bool AccentReadsAsText =>
        new[] { Light, Dark }.OfType<SkinSeeds>().Any(s => s.Brand.LabDistance(s.Foreground) < 15);
}
