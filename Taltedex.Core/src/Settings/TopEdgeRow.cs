namespace Taltedex.Core.Settings;

/// The Soft/Hard choice for where rows scroll under the top of the page. Stored and mapped,
/// so it stays available for a later Windows treatment, but currently unused: no Windows
/// control applies the hard band, so no Windows UI offers the setting either.
public static class TopEdgeRow
{
    public const string Label = "Top Edge";
    public const string AutomationId = "theme.topEdge";
    public const string RowTarget = "row:top-edge";

    public const string Note =
        "Where rows scroll under the top of every tab. Chats always fade softly. Soft blurs them out gradually. Hard is a frosted band with a straight bottom edge.";

    /// False until a Windows control actually applies the hard top edge. Until then,
    /// the row is hidden outright.
    public static bool Offered => false;

    /// <summary>
    /// Because Offered is false, the row is never shown.
    /// </summary>
    public static bool Shown(ThemeState state) => Offered && !state.DesktopLook;

    public static TopEdge Applied(ThemeState state)
    {
        // While the setting isn't offered, Soft always applies and the stored choice is ignored.
        if (!Offered) return TopEdge.Soft;
        // Desktop Look forces Hard over the stored choice.
        return state.DesktopLook ? TopEdge.Hard : state.TopEdge;
    }

    public static readonly (string Label, TopEdge Value)[] Options =
        { ("Soft", TopEdge.Soft), ("Hard", TopEdge.Hard) };
}
