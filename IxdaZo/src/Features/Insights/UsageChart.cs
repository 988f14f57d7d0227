/*
 * Draws a daily usage bar chart onto a Canvas and redraws it from scratch whenever the size or the
 * hovered bar changes. Draw gets a rounded axis from Axis, paints gridlines and value labels, then
 * asks UsageChartLayout for bar positions and date ticks. It stores that layout so the pointer
 * handlers can hit-test against what was last drawn. The hovered index dims every other bar and is
 * reported through Hovered, with null meaning none.
 */
namespace IxdaZo.Features.Insights;

/// Hand-painted usage bars on a Canvas.
internal sealed class UsageChart : Microsoft.UI.Xaml.Controls.UserControl
{
    private readonly Taltedex.Core.Insights.UsageReport _report;
    /// <summary>
    /// _sessions plots session counts; otherwise _split decides whether tokens are drawn as stacked
    /// input and output.
    /// </summary>
    private readonly bool _sessions, _split;
    private readonly string _dayFormat;
    private readonly int _ticks;

    public event Action<Taltedex.Core.Insights.UsageReport.Day>? Hovered;

    private readonly Microsoft.UI.Xaml.Controls.Canvas _canvas = new();
    /// <summary>
    /// -1 means no bar is hovered.
    /// </summary>
    private int _hover = -1;
    /// <summary>
    /// Stays Empty until a Draw with positive size and at least one day, so hit-testing before then
    /// finds nothing.
    /// </summary>
    private Taltedex.Core.Insights.UsageChartLayout _layout = Taltedex.Core.Insights.UsageChartLayout.Empty;

    public UsageChart(Taltedex.Core.Insights.UsageReport report, bool sessions, bool split,
                      string dayFormat, int desiredTicks)
    {
        _report = report; _sessions = sessions; _split = split;
        _dayFormat = dayFormat; _ticks = desiredTicks;
        Content = _canvas;
        Microsoft.UI.Xaml.Automation.AutomationProperties.SetName(this, report.ChartSummary(null));
        Microsoft.UI.Xaml.Automation.AutomationProperties.SetAutomationId(this, "more-usage.chart");
        SizeChanged += (_, _) => Draw();
        PointerMoved += (_, e) => {
            var x = e.GetCurrentPoint(_canvas).Position.X;
            int i = _layout.HitTest(x);
            // Out-of-range hits become -1 so they compare equal to "no hover"; an unchanged index
            // returns early, avoiding a redraw and a repeated event.
            if (i < 0 || i >= _report.Daily.Count) i = -1;
            if (i == _hover) return;
            _hover = i; Draw();
            Hovered?.Invoke(i >= 0 ? _report.Daily[i] : null);
        };
        // Does nothing when nothing is hovered, so repeated exits raise no extra null events.
        PointerExited += (_, _) => { if (_hover < 0) return; _hover = -1; Draw(); Hovered?.Invoke(null); };
    }

    private long Value(Taltedex.Core.Insights.UsageReport.Day d) => _sessions ? d.Sessions : d.Tokens;

    /// Step = the first 1/2/2.5/5/10 × 10ⁿ at or above a quarter of max;
    /// top = max rounded up to a whole number of steps.
    internal static (double Top, double Step) Axis(double max)
    {
        // A zero or negative max, such as all-empty days, gives a 0..1 axis and keeps Log10 away
        // from zero.
        if (max <= 0) return (1, 1);
        double rough = max / 4, mag = Math.Pow(10, Math.Floor(Math.Log10(rough)));
        // Example: max 730 gives rough 182.5 and mag 100; 100 is too small and 200 fits, so step
        // is 200 and top is ceil(3.65)×200 = 800.
        double step = new[] { 1d, 2, 2.5, 5, 10 }.Select(f => f * mag).First(s => s >= rough);
        return (Math.Ceiling(max / step) * step, step);
    }

    private void Draw()
    {
        _canvas.Children.Clear();
        double w = ActualWidth, h = ActualHeight;
        if (w <= 0 || h <= 0 || _report.Daily.Count == 0) { _layout = Taltedex.Core.Insights.UsageChartLayout.Empty; return; }
        var (top, step) = Axis(_report.Daily.Max(Value));
        var ink = Kit.Brush("TextFillColorSecondaryBrush");
        var hairline = Kit.Brush("DividerStrokeColorDefaultBrush");
        // Reserves 42 px on the left for the 36-px value labels and 18 px below for date labels.
        double plotH = h - 18, plotW = w - 42;
        if (plotW <= 0 || plotH <= 0) { _layout = Taltedex.Core.Insights.UsageChartLayout.Empty; return; }
        // The half-step slack keeps floating-point accumulation from skipping the top gridline.
        for (double v = 0; v <= top + step / 2; v += step)
        {
            // Canvas y grows downward, so value 0 maps to plotH and top maps to 0.
            double y = plotH - v / top * plotH;
            _canvas.Children.Add(new Microsoft.UI.Xaml.Shapes.Line
            { X1 = 42, X2 = w, Y1 = y, Y2 = y, Stroke = hairline, StrokeThickness = 1 });
            var label = new Microsoft.UI.Xaml.Controls.TextBlock
            { Text = step % 1 != 0 ? v.ToString("0.##", System.Globalization.CultureInfo.CurrentCulture)
                              : Taltedex.Core.Insights.UsageFormat.Compact((long)v), FontSize = 10.5,
              Foreground = ink, Width = 36, TextAlignment = Microsoft.UI.Xaml.TextAlignment.Right };
            Microsoft.UI.Xaml.Controls.Canvas.SetLeft(label, 0);
            Microsoft.UI.Xaml.Controls.Canvas.SetTop(label, y - 7);
            _canvas.Children.Add(label);
        }
        _layout = Taltedex.Core.Insights.UsageChartLayout.Compute(_report.Daily, 42, plotW, _ticks);
        var accent = Kit.Brush("AccentFillColorDefaultBrush");
        foreach (var bar in _layout.Bars)
        {
            var d = _report.Daily[bar.DayIndex];
            // While any bar is hovered, all other bars fade to 35% opacity.
            double dim = _hover < 0 || _hover == bar.DayIndex ? 1 : 0.35;
            void Bar(double from, double to, double opacity)
            {
                // Empty or inverted segments, such as a zero-value day, draw nothing.
                if (to <= from) return;
                double barTop = plotH - to / top * plotH,
                       barBottom = plotH - from / top * plotH;
                var rect = new Microsoft.UI.Xaml.Shapes.Rectangle
                { Width = bar.Width, Height = Math.Max(0, barBottom - barTop),
                  Fill = accent, Opacity = opacity * dim, RadiusX = 2, RadiusY = 2 };
                Microsoft.UI.Xaml.Controls.Canvas.SetLeft(rect, bar.X);
                Microsoft.UI.Xaml.Controls.Canvas.SetTop(rect, barTop);
                _canvas.Children.Add(rect);
            }
            if (_sessions) Bar(0, d.Sessions, 1);
            else if (_split) { Bar(0, d.Input, 1); Bar(d.Input, d.Input + d.Output, 0.45); }
            else Bar(0, d.Tokens, 1);
        }
        foreach (var t in _layout.Ticks)
        {
            var label = new Microsoft.UI.Xaml.Controls.TextBlock
            { Text = t.Date.ToString(_dayFormat, System.Globalization.CultureInfo.CurrentCulture), FontSize = 10.5, Foreground = ink };
            // Caps each date label's left edge at w-42 (or 42 on narrow canvases) so labels near
            // the right end stay on the canvas.
            Microsoft.UI.Xaml.Controls.Canvas.SetLeft(label, Math.Min(t.X, Math.Max(42, w - 42)));
            Microsoft.UI.Xaml.Controls.Canvas.SetTop(label, plotH + 2);
            _canvas.Children.Add(label);
        }
    }
}
