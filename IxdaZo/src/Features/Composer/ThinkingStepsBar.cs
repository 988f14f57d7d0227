/*
 * A stepped level scrubber draws its track, lit bar, stop dots and knob on a Canvas, and sends
 * pointer, keyboard and automation input to a ThinkingStepsTrack that holds the stops, the chosen
 * stop and the drag state. During a drag it raises LevelMoved as the stop changes and raises
 * EffortChosen once on release. Arrow keys step one stop and restart a one-shot timer, so
 * EffortChosen waits until the keys go quiet; Enter commits at once. Most state changes end in
 * Draw, which repositions everything for the current width. A nested automation peer presents the
 * control as a slider whose range value is the stop index.
 */
using Taltedex.Core;
using Taltedex.Core.Composer;
using Microsoft.UI;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Automation.Peers;
using Microsoft.UI.Xaml.Automation.Provider;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Shapes;
using Windows.System;
using DispatcherQueue = Microsoft.UI.Dispatching.DispatcherQueue;
using DispatcherQueueTimer = Microsoft.UI.Dispatching.DispatcherQueueTimer;

namespace IxdaZo.Features.Composer;

/// <summary>
/// The Thinking row's reasoning-depth scrubber. Clicking along the strip, or dragging the
/// knob, sets the level; keyboard steps are committed after a short settle so a rapid run
/// of moves sends once.
/// </summary>
internal sealed class ThinkingStepsBar : UserControl
{
    /// <summary>
    /// Owns the stop list, chosen stop, level, drag state and enabled flag; the control reads these
    /// back rather than keeping its own copies.
    /// </summary>
    private readonly ThinkingStepsTrack track = new();
    private readonly Canvas canvas = new();
    private readonly Rectangle trackLine = new() { Height = 16, RadiusX = 8, RadiusY = 8 };
    private readonly Rectangle litLine = new() { Height = 16, RadiusX = 8, RadiusY = 8 };
    private readonly Canvas dots = new();
    private readonly Ellipse knob = new() { Width = 24, Height = 24, StrokeThickness = 3 };
    private readonly Border ring = new()
    {
        BorderThickness = new Thickness(2),
        CornerRadius = new CornerRadius(16),
        Visibility = Visibility.Collapsed,
    };
    /// <summary>
    /// One-shot timer behind the keyboard settle; each Step stops and restarts it, so a burst of
    /// arrow presses ends in a single Commit.
    /// </summary>
    private readonly DispatcherQueueTimer settle;
    private bool hovering;
    /// <summary>
    /// Last pointer position as a fraction from ThinkingSteps.Fraction; while dragging, Draw places
    /// the knob here instead of at the stop, so the knob follows the pointer smoothly.
    /// </summary>
    private double dragFraction;
    private string accessibleValue = "";

    public ThinkingStepsBar()
    {
        Height = 32;
        IsTabStop = true;
        UseSystemFocusVisuals = false;

        // The drawn parts ignore hit testing, so pointer input reaches the scrubber grid and the
        // control's handlers rather than individual shapes.
        foreach (var element in new UIElement[] { trackLine, litLine, dots, knob })
        {
            element.IsHitTestVisible = false;
            canvas.Children.Add(element);
        }
        knob.RenderTransformOrigin = new Windows.Foundation.Point(0.5, 0.5);
        knob.RenderTransform = new ScaleTransform();

        // A transparent brush, unlike a null background, is hit-testable, so presses on empty
        // parts of the strip still register.
        var scrubber = new Grid { Background = new SolidColorBrush(Microsoft.UI.Colors.Transparent) };
        scrubber.Children.Add(canvas);
        ring.IsHitTestVisible = false;
        // The negative side margins push the focus ring 2 pixels past each edge of the strip.
        ring.Margin = new Thickness(-2, 0, -2, 0);
        scrubber.Children.Add(ring);
        Content = scrubber;

        AutomationProperties.SetAutomationId(this, "model.panel.thinking");
        AutomationProperties.SetName(this, "Thinking");

        // The timer comes from the current thread's dispatcher queue, so the control must be
        // constructed on a thread that has one.
        settle = DispatcherQueue.GetForCurrentThread().CreateTimer();
        settle.Interval = ThinkingSteps.Settle;
        settle.IsRepeating = false;
        settle.Tick += (_, _) => Commit();

        SizeChanged += (_, _) => Draw();
        ActualThemeChanged += (_, _) => Draw();
        IsEnabledChanged += (_, _) =>
        {
            track.Enabled = IsEnabled;
            Opacity = IsEnabled ? 1.0 : 0.45;
            if (!IsEnabled) hovering = false;
            Draw();
        };
        // Only keyboard focus shows the ring; pointer presses focus with FocusState.Pointer, so
        // clicking leaves it hidden.
        GotFocus += (_, _) => ring.Visibility = FocusState == FocusState.Keyboard ? Visibility.Visible : Visibility.Collapsed;
        LostFocus += (_, _) => ring.Visibility = Visibility.Collapsed;

        PointerEntered += (_, _) => { hovering = IsEnabled; Draw(); };
        PointerExited += (_, _) => { hovering = false; Draw(); };
        PointerPressed += (_, e) =>
        {
            var x = e.GetCurrentPoint(this).Position.X;
            dragFraction = ThinkingSteps.Fraction(x, ActualWidth);
            // With fewer than two stops there is nothing to choose, so the press is left unhandled
            // and no capture is taken.
            if (!IsEnabled || track.Stops.Count < 2) return;
            Focus(FocusState.Pointer);
            CapturePointer(e.Pointer);
            // Press reports whether the stop changed; Moved is called without a previous stop, so
            // drags raise LevelMoved but no automation range event.
            if (track.Press(dragFraction)) Moved();
            Draw();
            e.Handled = true;
        };
        PointerMoved += (_, e) =>
        {
            if (!track.Dragging) return;
            dragFraction = ThinkingSteps.Fraction(e.GetCurrentPoint(this).Position.X, ActualWidth);
            if (track.Move(dragFraction)) Moved();
            Draw();
            e.Handled = true;
        };
        PointerReleased += (_, e) =>
        {
            if (!track.Dragging) return;
            // A drag commits straight from Release rather than through the settle timer.
            var level = track.Release();
            ReleasePointerCapture(e.Pointer);
            Draw();
            EffortChosen?.Invoke(level);
            e.Handled = true;
        };
        PointerCaptureLost += (_, _) =>
        {
            // Losing capture mid-drag cancels through the track and raises no EffortChosen.
            if (!track.Dragging) return;
            track.Cancel();
            Draw();
        };

        KeyDown += (_, e) =>
        {
            switch (e.Key)
            {
                case VirtualKey.Left: Step(-1); e.Handled = true; break;
                case VirtualKey.Right: Step(1); e.Handled = true; break;
                // Enter commits right away; Commit also stops any pending settle tick, so the
                // level is not sent twice.
                case VirtualKey.Enter: if (track.Stops.Count > 1) { Commit(); e.Handled = true; } break;
            }
        };
    }

    /// <summary>Raised as the level moves.</summary>
    public event Action? LevelMoved;

    /// <summary>Raised once when a move settles; the argument is the chosen effort.</summary>
    public event Action<string>? EffortChosen;

    public IReadOnlyList<string> Stops => track.Stops;
    public int Stop => track.Stop;
    public string Level => track.Level;
    internal string AccessibleValue => accessibleValue;

    public void Set(IReadOnlyList<string> stops, int stop)
    {
        track.Set(stops, stop);
        Draw();
    }

    public void SetAccessibleValue(string value)
    {
        var before = accessibleValue;
        accessibleValue = value;
        // The value-changed event fires only when the text actually differs and an automation peer
        // already exists.
        if (before != value && FrameworkElementAutomationPeer.FromElement(this) is { } peer)
            peer.RaisePropertyChangedEvent(ValuePatternIdentifiers.ValueProperty, before, value);
    }

    internal void Step(int by)
    {
        var before = track.Stop;
        // When the track reports no move, nothing is redrawn and the settle timer keeps its
        // current state.
        if (!track.Step(by)) return;
        Draw();
        Moved(before);
        settle.Stop();
        settle.Start();
    }

    /// <summary>
    /// Converts an absolute index into a relative step: from stop 1, StepTo(3) calls Step(2).
    /// </summary>
    internal void StepTo(int index) => Step(index - track.Stop);

    private void Commit()
    {
        settle.Stop();
        EffortChosen?.Invoke(track.Level);
    }

    private void Moved(int? before = null)
    {
        LevelMoved?.Invoke();
        // The range event carries the old and new stop indexes as doubles to match
        // RangeValuePatternIdentifiers.ValueProperty.
        if (before is { } b && FrameworkElementAutomationPeer.FromElement(this) is { } peer)
            peer.RaisePropertyChangedEvent(RangeValuePatternIdentifiers.ValueProperty, (double)b, (double)track.Stop);
    }

    private static Windows.UI.Color Tinted(string key, double alpha)
    {
        var color = Ui.Res<SolidColorBrush>(key).Color;
        // Only alpha is scaled: a source alpha of 255 at 0.13 gives Math.Round(33.15) = 33.
        return Windows.UI.Color.FromArgb((byte)Math.Round(color.A * alpha), color.R, color.G, color.B);
    }

    private void Draw()
    {
        var width = ActualWidth;
        // Maps a fraction onto the span from x = 14 to ThinkingSteps.To(width); if To gives 214,
        // fraction 0.5 lands at 14 + 200 × 0.5 = 114.
        double X(double fraction) => 14 + (ThinkingSteps.To(width) - 14) * fraction;
        var count = track.Stops.Count;
        // Without two stops or a usable span, Draw returns early and the previous visuals stay as
        // they were.
        if (count < 2 || width <= 0 || ThinkingSteps.To(width) <= 14) return;

        var y = 16.0;
        var dragging = track.Dragging;
        var fraction = dragging ? dragFraction : ThinkingSteps.Position(track.Stop, count);

        const double thickness = 2;
        trackLine.Width = Math.Max(0, ThinkingSteps.To(width) + 12 - thickness);
        Microsoft.UI.Xaml.Controls.Canvas.SetLeft(trackLine, thickness);
        Microsoft.UI.Xaml.Controls.Canvas.SetTop(trackLine, y - 8);
        trackLine.Fill = new SolidColorBrush(Tinted("TextFillColorPrimaryBrush", 0.13));

        var position = X(fraction);
        // The lit bar ends 8 pixels past the knob centre, e.g. 114 gives 120, and never drops
        // below 16, its full rounded height.
        litLine.Width = Math.Max(16, position + 8 - thickness);
        Microsoft.UI.Xaml.Controls.Canvas.SetLeft(litLine, thickness);
        Microsoft.UI.Xaml.Controls.Canvas.SetTop(litLine, y - 8);
        litLine.Fill = Ui.Res<Brush>("AccentFillColorDefaultBrush");

        dots.Children.Clear();
        var softAllTheWay = new SolidColorBrush(Tinted("TextOnAccentFillColorPrimaryBrush", 0.9));
        var muted = new SolidColorBrush(Tinted("TextFillColorPrimaryBrush", 0.32));
        for (var i = 0; i < count; i++)
        {
            if (i == track.Stop && !dragging) continue; // the knob stands in for the chosen stop
            var p = ThinkingSteps.Position(i, count);
            // The 0.001 tolerance lets a dot sitting exactly at the knob's fraction count as lit
            // despite floating-point error.
            var dot = new Ellipse { Width = 5, Height = 5, Fill = p <= fraction + 0.001 ? softAllTheWay : muted };
            Microsoft.UI.Xaml.Controls.Canvas.SetLeft(dot, X(p) - 2.5);
            Microsoft.UI.Xaml.Controls.Canvas.SetTop(dot, y - 2.5);
            dots.Children.Add(dot);
        }

        knob.Fill = Ui.Res<Brush>("AccentFillColorDefaultBrush");
        knob.Stroke = Ui.Res<Brush>("TextOnAccentFillColorPrimaryBrush");
        // The knob is 24 wide, so subtracting 12 centres it; the scale below grows it about that
        // centre through RenderTransformOrigin.
        Microsoft.UI.Xaml.Controls.Canvas.SetLeft(knob, position - 12);
        Microsoft.UI.Xaml.Controls.Canvas.SetTop(knob, y - 12);
        var scale = dragging ? 1.12 : hovering ? 1.06 : 1.0;
        if (knob.RenderTransform is ScaleTransform transform) transform.ScaleX = transform.ScaleY = scale;

        ring.BorderBrush = Ui.Res<Brush>("AccentFillColorDefaultBrush");
    }

    protected override AutomationPeer OnCreateAutomationPeer() => new Peer(this);

    /// <summary>
    /// Serves both range and value patterns from one object: the range value is the stop index and
    /// the text value is whatever SetAccessibleValue last stored.
    /// </summary>
    private sealed class Peer : FrameworkElementAutomationPeer, IRangeValueProvider, IValueProvider
    {
        private readonly ThinkingStepsBar owner;

        public Peer(ThinkingStepsBar owner) : base(owner) => this.owner = owner;

        protected override object GetPatternCore(PatternInterface patternInterface) =>
            patternInterface is PatternInterface.Value or PatternInterface.RangeValue
                ? this
                : base.GetPatternCore(patternInterface);

        protected override AutomationControlType GetAutomationControlTypeCore() => AutomationControlType.Slider;

        protected override string GetClassNameCore() => "ThinkingStepsBar";

        protected override string GetNameCore() => "Thinking";

        /// <summary>
        /// Keyboard-focusable only while the owner is enabled and a tab stop.
        /// </summary>
        protected override bool IsKeyboardFocusableCore() => owner.IsEnabled && owner.IsTabStop;

        public double Value => owner.Stop;
        public double Minimum => 0;
        /// <summary>
        /// Five stops give a maximum of 4; an empty list gives 0, not −1.
        /// </summary>
        public double Maximum => Math.Max(0, owner.Stops.Count - 1);
        public double SmallChange => 1;
        public double LargeChange => 1;

        bool IRangeValueProvider.IsReadOnly => !owner.IsEnabled || owner.Stops.Count < 2;

        public void SetValue(double value)
        {
            if (!owner.IsEnabled) throw new ElementNotEnabledException();
            // The value is clamped to the range and rounded, so 2.6 becomes stop 3; it then goes
            // through StepTo, taking the same settle path as the arrow keys.
            owner.StepTo((int)Math.Round(Math.Clamp(value, Minimum, Maximum)));
        }

        string IValueProvider.Value => owner.AccessibleValue;

        /// <summary>
        /// The text value is reported as read-only, so automation clients change the level through
        /// the range pattern instead.
        /// </summary>
        bool IValueProvider.IsReadOnly => true;

        void IValueProvider.SetValue(string value) =>
            throw new InvalidOperationException("The Thinking value is read-only; set its level.");
    }
}
