namespace Taltedex.Core.Settings;

/// The Standard/Compact choice the window can actually apply. Compact fits more rows
/// into the same window: its own face sizes, session row metrics, side padding, header
/// breaks, and section gaps. Desktop Look removes those controls entirely.
public static class DensityRow
{
    public const string Label = "Density";
    public const string AutomationId = "theme.density";
    public const string RowTarget = "row:density";

    public const string CompactNote =
        "Compact fits more in the sidebar's bots and on the Sessions page: smaller faces and shorter rows.";

    /// <summary>
    /// Desktop Look hides the density row.
    /// </summary>
    public static bool Shown(ThemeState state) => !state.DesktopLook;

    /// <summary>
    /// The null entry is filtered out, so under Desktop Look only the Working Ring sentence
    /// remains, with no stray leading space.
    /// </summary>
    public static string ListsNote(ThemeState state) => string.Join(" ", new[]
    {
        state.DesktopLook ? null : CompactNote,
        "Working Ring is the moving line around a bot or chat while it works. Off, its working dots and “Working…” still show.",
    }.Where(s => s is not null));

    public static readonly (string Label, ListDensity Value)[] Options =
        { ("Standard", ListDensity.Standard), ("Compact", ListDensity.Compact) };
}
