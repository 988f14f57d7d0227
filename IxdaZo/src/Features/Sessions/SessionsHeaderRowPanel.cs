using IxdaZo.Features.Capabilities;
using IxdaZo.Features.Settings;
using Taltedex.Core.Sessions;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Windows.Foundation;

namespace IxdaZo.Features.Sessions;

/// <summary>
/// Lays out the header row: the switch, the menu and the counts, each at the
/// place Taltedex.Core.Sessions.SessionsHeaderRow gives it. Ideal is the width
/// that fits with nothing truncated; Arrange gives what the panel can occupy,
/// Place, against it.
/// </summary>
internal sealed class SessionsHeaderRowPanel : Panel {
    public FrameworkElement? Switch { get; set; }
    public FrameworkElement? Menu { get; set; }
    public List<FrameworkElement> Counts { get; } = new();
    public double Spacing { get; set; } = 8;
    public SessionsHeaderVariant Variant { get; set; } = SessionsHeaderRow.Variants[0];

    /// <summary>Menu — what it wants had the width to want.</summary>
    private double? _menuIdeal;
    public double Ideal { get; private set; }

    /// <summary>Each count's ideal, as each is measured.</summary>
    private IReadOnlyList<double> CountWidths =>
        new List<double>(Counts.Select(c => c.DesiredSize.Width));

    protected override Size MeasureOverride(Size availableSize) {
        // Children are measured at unbounded width, so each DesiredSize is the untruncated width
        // that Ideal is built from.
        var infinite = new Size(double.PositiveInfinity, availableSize.Height);
        foreach (var c in Children) c.Measure(infinite);
        // Keep the menu's unbounded width before the narrower re-measure below shrinks its
        // DesiredSize, because Arrange hands Place this ideal, not the squeezed one.
        _menuIdeal = Menu?.DesiredSize.Width;
        var counts = CountWidths;
        Ideal = SessionsHeaderRow.IdealWidth(Switch?.DesiredSize.Width, _menuIdeal, counts, Spacing);
        var height = Children.Count == 0 ? 0 : Children.Max(c => c.DesiredSize.Height);
        // With an unbounded width there is nothing to squeeze, so the panel asks for exactly its
        // ideal.
        if (!double.IsFinite(availableSize.Width)) return new Size(Ideal, height);
        // Asked for less than the ideal, measure the menu the way arrange will
        // give it.
        if (Menu is not null && Ideal > availableSize.Width) {
            var placed = SessionsHeaderRow.Place(availableSize.Width,
                Switch?.DesiredSize.Width, _menuIdeal, counts, Spacing);
            Menu.Measure(new Size(placed.MenuWidth, availableSize.Height));
        }
        return new Size(Math.Min(Ideal, availableSize.Width), height);
    }

    protected override Size ArrangeOverride(Size finalSize) {
        void Put(FrameworkElement e, double x, double width) {
            var h = Math.Min(e.DesiredSize.Height, finalSize.Height); // never press for more than it wants
            e.Arrange(new(x, (finalSize.Height - h) / 2, width, h));
        }
        var p = SessionsHeaderRow.Place(finalSize.Width,
            Switch?.DesiredSize.Width, _menuIdeal, CountWidths, Spacing);
        // Place gives no x to a part that does not fit, and such a part is not arranged at all.
        if (Switch is not null && p.SwitchX is { } sx) Put(Switch, sx, Switch.DesiredSize.Width);
        if (Menu is not null && p.MenuX is { } mx) Put(Menu, mx, p.MenuWidth);
        for (var i = 0; i < Counts.Count; i++)
            Put(Counts[i], p.CountXs[i], Counts[i].DesiredSize.Width);
        return finalSize;
    }
}
