using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Media.Animation;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;

namespace IxdaZo.Shell;

/// <summary>The working ring, drawn from code: a border over a busy row whose
/// gradient brush spins around the ring's middle. When animations are off the
/// ring rests, drawn with the same gradient.</summary>
internal static class WorkingRingView
{
    /// <summary>The ring's stroke.</summary>
    public const double Line = 1.25;

    /// <summary>
    /// When off, the row comes back as it was, with no Grid around it.
    /// </summary>
    public static UIElement Wrap(UIElement row, bool on,
        Thickness outset = default, double corner = 4)
    {
        if (!on) return row;
        // The ring is added after the row, so it draws on top of it.
        return new Grid { Children = { row, Ring(outset, corner) } };
    }

    public static Border Ring(Thickness outset, double corner)
    {
        // The accent, and the same colour fully transparent.
        var accent = Accent();
        // Fading to the accent's own colour at zero alpha keeps the fade from darkening toward
        // black; the tip keeps 45% of the accent's alpha, so 255 gives 114.
        var clear = Windows.UI.Color.FromArgb(0, accent.R, accent.G, accent.B);
        // Just behind each accent peak the arc drops to 45% before clearing.
        var tip = Windows.UI.Color.FromArgb((byte)(accent.A * 0.45),
            accent.R, accent.G, accent.B);

        // Rotates the brush around its own middle, so nothing moves in the layout.
        var spin = new RotateTransform { CenterX = 0.5, CenterY = 0.5 };
        var brush = new LinearGradientBrush
        {
            StartPoint = new Windows.Foundation.Point(0, 0),
            EndPoint = new Windows.Foundation.Point(1, 1),
            MappingMode = BrushMappingMode.RelativeToBoundingBox,
            RelativeTransform = spin,
        };
        // Per stop: the colour and the offset. Three arcs, each rising to the
        // accent and fading out behind it, with transparent bands between.
        foreach (var (color, offset) in new (Windows.UI.Color, double)[]
        {
            (clear, 0), (clear, .15), (accent, .2), (tip, .25), (clear, .35),
            (clear, .4), (clear, .55), (accent, .6), (tip, .65), (clear, .75),
            (clear, .8), (clear, .95), (accent, 1),
        })
        {
            // The last stop ends on the accent at offset 1 with no fade after it, while offset 0
            // is clear.
            brush.GradientStops.Add(new GradientStop { Color = color, Offset = offset });
        }

        // The negative margin pushes the ring out past the row by the outset on each side, and it
        // takes no hits, so clicks reach the row.
        var border = new Border
        {
            BorderBrush = brush,
            BorderThickness = new Thickness(Line),
            CornerRadius = new CornerRadius(corner),
            Margin = new Thickness(-outset.Left, -outset.Top,
                                   -outset.Right, -outset.Bottom),
            IsHitTestVisible = false,
            Tag = "working-ring",
        };
        // Decorative only: kept out of the UI Automation tree.
        AutomationProperties.SetAccessibilityView(border, Microsoft.UI.Xaml.Automation.Peers.AccessibilityView.Raw);

        // The animation starts in Loaded and stops in Unloaded, so a rebuilt
        // row never leaves a storyboard running behind it.
        Storyboard? lap = null;
        border.Loaded += (_, _) =>
        {
            // The guard stops a second Loaded from starting a second storyboard. The animation
            // setting is read only here, so a change takes effect at the next load.
            if (lap is not null
                || !Taltedex.Core.Settings.WorkingRing.Travels(AnimationsEnabled())) return;

            var turn = new DoubleAnimation { From = 0, To = 360 };
            // One full turn every 2.23 seconds, repeated forever.
            turn.Duration = new Duration(TimeSpan.FromSeconds(2.23));
            turn.RepeatBehavior = RepeatBehavior.Forever;
            turn.EnableDependentAnimation = true;
            Storyboard.SetTarget(turn, spin);
            Storyboard.SetTargetProperty(turn, "Angle");
            lap = new Storyboard();
            lap.Children.Add(turn);
            lap.Begin();
        };
        // Clearing lap lets a later Loaded start the animation again.
        border.Unloaded += (_, _) => { lap?.Stop(); lap = null; };

        return border;
    }

    /// <summary>The system setting, as far as WinUI will say it: when
    /// animations are off, the ring sits still.</summary>
    static bool AnimationsEnabled()
    {
        // If the setting can't be read, animations count as on and the ring spins.
        try { return new Windows.UI.ViewManagement.UISettings().AnimationsEnabled; }
        catch (Exception) { return true; }
    }

    /// <summary>The accent fill in light theme, the primary text fill in dark;
    /// a fixed blue when the resource is missing.</summary>
    static Windows.UI.Color Accent()
    {
        // The theme is read when the ring is built, so an existing ring keeps its colour after a
        // theme switch.
        var key = Features.Settings.ThemeService.Dark
            ? "TextFillColorPrimaryBrush"
            : "AccentFillColorDefaultBrush";
        if (global::Microsoft.UI.Xaml.Application.Current.Resources.TryGetValue(key, out var found)
            && found is SolidColorBrush brush)
            return brush.Color;
        return Windows.UI.Color.FromArgb(255, 0, 83, 253);
    }
}
