/*
 * Draws a small talk-state indicator as a Grid that stacks level bars, pulsing dots, a progress
 * ring and a muted glyph, and SetVisual makes visible only the one that matches the chosen visual.
 * The size preset fixes the canvas and element dimensions once, in the constructor. A dispatcher
 * timer advances a shared phase, and PaintFrame turns that phase and the last level from SetLevel
 * into bar heights or dot opacities through TalkVisualMath. The view must be constructed on a
 * thread that has a DispatcherQueue, because its timer is created from the current thread's queue.
 */
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Taltedex.Core.Voice;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Shapes;
using UI = Microsoft.UI.Xaml.Controls;

namespace IxdaZo.Features.Voice;

/// <summary>
/// The talk dock's 36×26 state visual: five level bars while listening, three pulsing dots
/// while thinking, an indeterminate ring while connecting, and a muted glyph when sound is
/// off. Driven by <see cref="SetVisual"/>/<see cref="SetLevel"/>; the pulse runs on a ~25 fps
/// <see cref="DispatcherQueueTimer"/>.
/// </summary>
public sealed class TalkVisualView : Grid
{
    private readonly TalkVisualSize _size;
    private readonly StackPanel _barsHost;
    private readonly Rectangle[] _bars;
    private readonly StackPanel _dotsHost;
    private readonly Ellipse[] _dots;
    private readonly ProgressRing _spinner;
    private readonly FontIcon _mutedGlyph;
    private readonly DispatcherQueueTimer _timer;

    private TalkDockVisual _visual;
    private double _level;
    /// <summary>
    /// Animation phase: it grows by 0.04 on each tick and is never reset, so it reaches 1.0 after
    /// 25 ticks (about one second).
    /// </summary>
    private double _phase;

    public TalkVisualView(TalkVisualSize size = TalkVisualSize.Dock)
    {
        _size = size;
        // Indicator and field sizes use a smaller canvas and smaller bars.
        var (viewW, viewH, barW, barMax, dotSize, spinnerSize) = size switch
        {
            TalkVisualSize.Indicator => (22.0, 18.0, 2.5, 14.0, 4.0, 13.0),
            TalkVisualSize.Field     => (28.0, 22.0, 3.0, 18.0, 5.0, 15.0),
            _                        => (36.0, 26.0, 3.5, 22.0, 6.0, 17.0),
        };
        Width = viewW;
        Height = viewH;
        VerticalAlignment = VerticalAlignment.Center;
        HorizontalAlignment = HorizontalAlignment.Center;

        _barsHost = new StackPanel
        {
            Orientation = UI.Orientation.Horizontal,
            Spacing = size == TalkVisualSize.Indicator ? 2 : 3,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
        };
        _bars = new Rectangle[5];
        for (int i = 0; i < 5; i++)
        {
            // Starting height is a quarter of barMax with a floor of 3, for example 22 × 0.25 =
            // 5.5 for Dock and 3.5 for Indicator, until the first painted frame replaces it.
            var rect = new Rectangle
            {
                Width = barW,
                Height = Math.Max(3, barMax * 0.25),
                RadiusX = barW / 2,
                RadiusY = barW / 2,
                Fill = ThemeBrushes.Get("AccentFillColorDefaultBrush"),
                VerticalAlignment = VerticalAlignment.Center,
            };
            _bars[i] = rect;
            _barsHost.Children.Add(rect);
        }

        _dotsHost = new StackPanel
        {
            Orientation = UI.Orientation.Horizontal,
            Spacing = size == TalkVisualSize.Indicator ? 3 : 4,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            Visibility = Microsoft.UI.Xaml.Visibility.Collapsed,
        };
        _dots = new Ellipse[3];
        for (int i = 0; i < 3; i++)
        {
            var dot = new Ellipse
            {
                Width = dotSize,
                Height = dotSize,
                Fill = ThemeBrushes.Get("AccentFillColorDefaultBrush"),
            };
            _dots[i] = dot;
            _dotsHost.Children.Add(dot);
        }

        // The ring fills the shorter side less 4: 26 − 4 = 22 for Dock, 18 − 4 = 14 for Indicator,
        // and 22 − 4 = 18 for Field.
        _spinner = new ProgressRing
        {
            Width = Math.Min(viewW, viewH) - 4,
            Height = Math.Min(viewW, viewH) - 4,
            IsActive = false,
            Visibility = Microsoft.UI.Xaml.Visibility.Collapsed,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
        };

        _mutedGlyph = new FontIcon
        {
            Glyph = "\uEC54",
            FontSize = spinnerSize,
            Foreground = ThemeBrushes.Get("TextFillColorSecondaryBrush"),
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            Visibility = Microsoft.UI.Xaml.Visibility.Collapsed,
        };

        Children.Add(_barsHost);
        Children.Add(_dotsHost);
        Children.Add(_spinner);
        Children.Add(_mutedGlyph);

        // The timer is created but not started here; only SetVisual starts it. Unloading the view
        // stops it.
        _timer = DispatcherQueue.GetForCurrentThread().CreateTimer();
        _timer.Interval = TimeSpan.FromMilliseconds(40);
        _timer.Tick += (_, _) => { _phase += 0.04; PaintFrame(); };
        Unloaded += (_, _) => _timer.Stop();
    }

    public void SetVisual(TalkDockVisual visual, bool active = true)
    {
        _visual = visual;
        _barsHost.Visibility = visual == TalkDockVisual.Bars
            ? Microsoft.UI.Xaml.Visibility.Visible : Microsoft.UI.Xaml.Visibility.Collapsed;
        _dotsHost.Visibility = visual == TalkDockVisual.Dots
            ? Microsoft.UI.Xaml.Visibility.Visible : Microsoft.UI.Xaml.Visibility.Collapsed;
        _spinner.Visibility = visual == TalkDockVisual.Spinner
            ? Microsoft.UI.Xaml.Visibility.Visible : Microsoft.UI.Xaml.Visibility.Collapsed;
        // With active false, Spinner still shows the ring but leaves it idle.
        _spinner.IsActive = active && visual == TalkDockVisual.Spinner;
        _mutedGlyph.Visibility = visual == TalkDockVisual.Muted
            ? Microsoft.UI.Xaml.Visibility.Visible : Microsoft.UI.Xaml.Visibility.Collapsed;

        // The timer runs only for Bars and Dots while active. Every other case stops it,
        // leaving the last frame drawn.
        bool running = active && visual is TalkDockVisual.Bars or TalkDockVisual.Dots;
        if (running)
        {
            // The IsRunning check avoids restarting a timer that is already running; the immediate
            // PaintFrame draws the new visual without waiting for the next 40 ms tick.
            if (!_timer.IsRunning) _timer.Start();
            PaintFrame();
        }
        else
        {
            _timer.Stop();
        }
    }

    public void SetLevel(double level)
    {
        // The level is always stored, but it only repaints in Bars; other visuals pick it up when
        // they return to Bars.
        _level = Math.Clamp(level, 0, 1);
        if (_visual == TalkDockVisual.Bars) PaintFrame();
    }

    private void PaintFrame()
    {
        if (_visual == TalkDockVisual.Bars)
        {
            // These heights repeat the barMax column of the constructor's size table, so both
            // tables must change together or the animated bars will use a different scale from
            // their starting size.
            double maxH = _size switch
            {
                TalkVisualSize.Field     => 18.0,
                TalkVisualSize.Indicator => 14.0,
                _                        => 22.0,
            };
            double[] heights = TalkVisualMath.BarHeights(_level, _phase, 3.5, maxH);
            // Heights are indexed by bar position, so the returned array needs at least as many
            // entries as there are bars.
            for (int i = 0; i < _bars.Length; i++) _bars[i].Height = heights[i];
        }
        else if (_visual == TalkDockVisual.Dots)
        {
            // Only opacity changes here; dot size stays as set in the constructor.
            double[] opacities = TalkVisualMath.DotOpacities(_phase, _dots.Length);
            for (int i = 0; i < _dots.Length; i++) _dots[i].Opacity = opacities[i];
        }
    }
}
