/*
 * Holds the order of the backdrop gallery's groups and turns each group into a full label and a
 * shorter variant.
 */
namespace Taltedex.Core.Settings;

/// <summary>The gallery groups, ordered by a deliberate "curve" rather than file count:
/// curated anchors first, the expressive middle of the slider next, and the stylised, often busier sets at the end.</summary>
public static class BackdropGroups
{
    public static readonly BackdropGroup[] All =
    {
        BackdropGroup.Classic,
        BackdropGroup.Solids,
        BackdropGroup.Photographic,
        BackdropGroup.Illustrated,
        BackdropGroup.Painted,
        BackdropGroup.Doodles,
    };

    /// <summary>
    /// Any value outside the six named cases, such as an integer cast to the enum, gets the Classic
    /// label.
    /// </summary>
    public static string Title(this BackdropGroup g) => g switch
    {
        BackdropGroup.Classic => "Classic",
        BackdropGroup.Solids => "Solids",
        BackdropGroup.Photographic => "Photographic",
        BackdropGroup.Illustrated => "Illustrated",
        BackdropGroup.Painted => "Painted",
        BackdropGroup.Doodles => "Doodles",
        _ => "Classic",
    };

    /// <summary>
    /// This differs from Title only for Photographic, which becomes Photo. Unknown values also read
    /// as Classic.
    /// </summary>
    public static string ShortTitle(this BackdropGroup g) => g switch
    {
        BackdropGroup.Classic => "Classic",
        BackdropGroup.Solids => "Solids",
        BackdropGroup.Photographic => "Photo",
        BackdropGroup.Illustrated => "Illustrated",
        BackdropGroup.Painted => "Painted",
        BackdropGroup.Doodles => "Doodles",
        _ => "Classic",
    };
}
