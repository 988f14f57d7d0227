/*
 * Sizes and places the Export and Reset footer buttons. For turns the theme scale into a layout
 * unit and a font size, and Fit uses the unit-based insets and gaps to place the two buttons side
 * by side or stacked. SettingsFileActionViewport carries the arranged width from one layout pass
 * into the next Measure.
 */
namespace Taltedex.Core.Settings;

/// <summary>The Export · Reset footer as the row measures them.</summary>
public readonly record struct SettingsFileActionMetrics(double FontSize, double Unit, double CardEdge, double FocusRoom)
{
    public double ButtonSide => 12 * Unit;
    public double ButtonVertical => 4 * Unit;
    public double Gap => 10 * Unit;
    public double RowGap => 8 * Unit;
    /// <summary>
    /// The focus room is a floor. For example, with Unit 0.77, CardEdge 4 and FocusRoom 2, the
    /// inset is max(2, 15.4 - 4) = 11.4.
    /// </summary>
    public double SideInset => Math.Max(FocusRoom, 20 * Unit - CardEdge);
    public double VerticalInset => Math.Max(FocusRoom, 8 * Unit - CardEdge);

    public static SettingsFileActionMetrics For(
        ThemeState state, bool inMainFrame, double cardEdge = 0, double focusRoom = 0)
    {
        // Inside the main frame the unit is divided by the scale.
        var unit = 0.77 / (inMainFrame ? state.Scale : 1);
        var size = (state.DesktopLook ? 15 : 17)
                 * (state.Scale * Transcripts.ChatStyle.MacBase(state.DesktopLook));
        // Rounds to the nearest half point, so 16.3 becomes 16.5.
        size = Math.Round(size * 2, MidpointRounding.AwayFromZero) / 2;
        if (state.DesktopLook) size = Math.Max(15, size);
        return new SettingsFileActionMetrics(size * unit, unit, cardEdge, focusRoom);
    }

    /// <summary>The two buttons at their natural measurements side by side, or stacked when together they
    /// overflow the viewport by more than a float step or by at least a gap.</summary>
    public SettingsFileActionRows Fit(
        double viewport, double fileWidth, double fileHeight, double resetWidth, double resetHeight)
    {
        var sideRoom = 2 * SideInset;
        var verticalRoom = 2 * VerticalInset;
        var side = sideRoom + (fileWidth + Gap + resetWidth);
        var overflow = side - viewport;
        // A float-sized excess of the viewport alone does not force stacking. With viewport 100
        // and side 100.000001, side is not above the next float after 100 and the overflow is
        // below Gap, so the buttons stay in one row.
        if (overflow > 0 && (side > MathF.BitIncrement((float)viewport) || overflow >= Gap))
            return new(
                sideRoom + Math.Max(fileWidth, resetWidth),
                verticalRoom + fileHeight + RowGap + resetHeight,
                VerticalInset,
                SideInset,
                VerticalInset + fileHeight + RowGap);
        var slot = Math.Max(fileHeight, resetHeight);
        var width = Math.Min(viewport, side);
        // Reset moves left by the overflow so it ends inside the clamped width.
        var trailing = SideInset + fileWidth + Gap - Math.Max(0, overflow);
        return new(
            width,
            verticalRoom + slot,
            VerticalInset + (slot - fileHeight) / 2,
            trailing,
            VerticalInset + (slot - resetHeight) / 2);
    }
}

public readonly record struct SettingsFileActionRows(
    double Width, double Height, double FirstY, double SecondX, double SecondY);

/// <summary>Keeps the arranged width while the offered width is unchanged, and reports when arrange
/// got a different slot than measure returned.</summary>
public sealed class SettingsFileActionViewport
{
    (double Offer, double Width, double Viewport)? _arranged;
    (double Width, double Viewport) _measured;
    double _offer;

    public (double Width, double Viewport) Measure(double offer)
    {
        _offer = offer;
        // The arranged width is reused only while the offer is the same, and its viewport only
        // when that width matches.
        var width = _arranged is (var arranged, var fittedWidth, _) && arranged == offer ? fittedWidth : offer;
        var viewport = _arranged is (_, var arrangedWidth, var fittedViewport) && arrangedWidth == width
            ? fittedViewport : width;
        return _measured = (width, viewport);
    }

    public bool Arrange(double slot, double viewport)
    {
        // Records the offer from the latest Measure, so Measure must come first.
        _arranged = (_offer, slot, viewport);
        return _measured.Width != slot || _measured.Viewport != viewport;
    }
}
