namespace Taltedex.Core.Screen;

using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;

public sealed partial class ScreenStageState {
    /// <summary>
    /// Seconds of wheel silence after which the next wheel event starts a fresh accumulation.
    /// </summary>
    public const double WheelGestureGap = 0.3;
    /// <summary>
    /// Zoom points per 120-unit notch, so a delta of 240 asks the zoom steps for 20 points.
    /// </summary>
    public const double WheelPointsPerNotch = 10;

    private readonly ScreenGesture _gesture = new();
    /// <summary>
    /// Down contacts in press order with their latest point; ids are unique.
    /// </summary>
    private readonly List<(uint, ScreenPoint)> _active = new();
    /// <summary>
    /// Ids that have moved since the last fold; empty after every fold.
    /// </summary>
    private readonly HashSet<uint> _fresh = new();
    private (uint, byte)? _click; // a held secondary or middle button, clicked on release
    private IDisposable? _holdTimer;
    private ScreenSize _size;
    private ScreenView? _shaping; // full while touches are down
    private double _wheelScrolled;
    /// <summary>
    /// Negative infinity makes the very first wheel event count as a restart.
    /// </summary>
    private double _wheelAt = double.NegativeInfinity;
    private readonly IScreenFrameTicks _ticks;
    private readonly IScreenViewerTimers? _timers;
    private readonly Func<double> _uptime;
    private IScreenFrameLink? _moveLink;
    private bool _movePending;
    private byte[]? _picture;
    private bool _control;

    public ScreenStageState(IScreenFrameTicks ticks, IScreenViewerTimers? timers = null, Func<double>? uptime = null) {
        _ticks = ticks;
        _timers = timers;
        // The default clock reads seconds, which is the unit of the gap and the hold deadline.
        _uptime = uptime ?? (() => (double)Stopwatch.GetTimestamp() / Stopwatch.Frequency);
    }

    public Action<ScreenView, bool>? OnView { get; set; }  // full with the bool end-of-gesture
    public Action? OnHoldArmed { get; set; }
    public Action? OnTouch { get; set; }
    public Action<bool>? OnRing { get; set; }

    /// <summary>
    /// While touches shape the view, the in-flight view wins over the committed one.
    /// </summary>
    public ScreenView View => _shaping ?? _gesture.View;   // what the image takes
    public double? TappedRow => _gesture.Tapped?.Item2;
    public ScreenPointer Pointer => _gesture.Pointer;
    public bool Dragging => _gesture.Pressed;
    public bool Ring { get; private set; }
    public ScreenSize Size => _size;
    public ScreenRect Drawn => ScreenViewMath.Drawn(_size, Aspect, View);
    public ScreenPoint RingPoint => _gesture.Pointer.Point(Drawn);
    public double? HoldDeadline => _gesture.HoldDeadline;
    public int Contacts => _active.Count;

    ScreenGesture.Context Context => new(Control, _size, Aspect, Framebuffer);

    public void Layout(ScreenSize size) {
        _size = size;
        _gesture.Relayout(Context);
    }

    public ScreenView SetView(ScreenView next) {
        _shaping = null;
        _gesture.SetView(next, Context);
        return _gesture.View;
    }

    // The toolbar's zoom anchors on the middle of the view.
    public bool ZoomBy(double factor) {
        // With no frame there is nothing to zoom, so the view is left untouched.
        if (Framebuffer.Item1 <= 0) return false;
        var next = ScreenViewMath.ZoomAbout(_gesture.View,
                                            factor,
                                            new(_size.Width / 2.0, _size.Height / 2.0),
                                            _size.Width,
                                            _size.Height);
        SetView(next);
        OnView?.Invoke(_gesture.View, true);
        return true;
    }

    public bool FitView() {
        SetView(ScreenView.Fit);
        OnView?.Invoke(_gesture.View, true);
        return true;
    }

    public void ClearPicture() {
        _picture = null;
        Framebuffer = (0, 0);
    }

    // Clamp the pointer back onto the new frame and lay the view out again.
    void FramebufferResized() {
        _gesture.ClampPointer(Context);
        _gesture.Relayout(Context);
        SyncPointer();
    }

    // ------------------------------------------------------------ input

    public bool Pressed(uint id, ScreenPointerButton button, ScreenPoint at) {
        // A covered stage or a missing frame refuses the press, so no contact is recorded.
        if (Covered || Framebuffer.Item1 <= 0) return false;
        switch (button) {
            case ScreenPointerButton.Primary:
                // A repeated press from a contact already down is accepted but not fed again.
                if (_active.Any(a => a.Item1 == id)) return true;

                // Queued motion belongs to the state before this press
                FlushMoves();
                _active.Add((id, at));
                OnTouch?.Invoke();
                Apply(_gesture.Began(Points(), _uptime(), Context));
                ArmHold();
                return true;
            case ScreenPointerButton.Secondary:
            case ScreenPointerButton.Middle:
                // Clicks on release, and only while no touch is down.
                if (!Control || _active.Count > 0 || _click != null) return false;
                // Remote button bits: right is 4 and middle is 2, matching the masks the toolbar
                // uses.
                _click = (id, button == ScreenPointerButton.Secondary ? (byte)4 : (byte)2);
                OnTouch?.Invoke();
                return true;
            default: return false;
        }
    }

    public void Moved(uint id, ScreenPoint at) {
        var i = _active.FindIndex(a => a.Item1 == id);
        if (i < 0) return;

        // One finger's motion is fed at once.
        if (_active.Count < 2) { _active[i] = (id, at); FeedMove(); return; }

        // With several contacts the motion is folded once every contact has
        // reported; a second motion from the same contact flushes the pending fold.
        if (_fresh.Contains(id)) FeedMove();
        _active[i] = (id, at);
        _fresh.Add(id);
        // Hold the fold until every down contact has reported once.
        if (!_active.All(a => _fresh.Contains(a.Item1))) return;
        FeedMove();
    }

    // One gesture frame from every motion that arrived since the last one.
    void FeedMove() {
        _fresh.Clear();
        Apply(_gesture.Moved(Points(), Context));
        ArmHold();
    }

    // Fold the accumulated motion before input the gesture has not read.
    void FlushMoves() {
        if (_fresh.Count > 0) FeedMove();
    }

    public void Released(uint id) {
        if (_click is (var cid, var b) && cid == id) {
            _click = null;
            // The held button is forgotten either way; the click is sent only if control, frame
            // and uncovered still hold.
            if (Control && Framebuffer.Item1 > 0 && !Covered) Apply([new ScreenGesture.Action.Click(b)]);
            return;
        }
        if (!_active.Any(a => a.Item1 == id)) return;

        // Fold first so the lifted finger's last position reaches the gesture before it
        // disappears.
        FlushMoves();
        _active.RemoveAll(a => a.Item1 == id);
        // The gesture is told how many contacts remain, which is zero when the last one lifts.
        Apply(_gesture.Ended(_active.Count, _uptime(), Context));
        ArmHold();
    }

    public void Canceled(uint id) {
        if (_click is (var cid, _) && cid == id) { _click = null; return; }
        if (!_active.Any(a => a.Item1 == id)) return;

        // Cancelling any one contact abandons the whole gesture and every contact.
        _active.Clear();
        _fresh.Clear();
        _shaping = null;
        Apply(_gesture.Cancelled());
        ArmHold();
    }

    // Horizontal wheels are ignored. A zoom steps the view at the wheel's point;
    // otherwise a discrete wheel sends whole notches (at least one), and a
    // continuous one accumulates until a whole notch of 120 units is reached.
    [System.Diagnostics.CodeAnalysis.SuppressMessage("Maintainability", "MA0051:Method is too long",
        Justification = "The wheel's several verbs (scroll, shift-scroll, zoom, drag-fold) read as one place.")]
    public void Wheel(int delta, ScreenPoint at, bool zoom = false, bool horizontal = false,
                      bool? discrete = null) {
        if (Covered || horizontal || delta == 0) return;

        var precise = discrete ?? ScreenPointerButtons.Discrete(delta);
        var time = _uptime();
        var restart = time - _wheelAt > ScreenStageState.WheelGestureGap;
        _wheelAt = time;

        // A wheel gesture after a pause starts a fresh accumulation.
        if (restart) {
            _wheelScrolled = 0;
            OnTouch?.Invoke();
        }

        if (zoom) {
            if (Framebuffer.Item1 <= 0) return;
            // A delta of 120 gives 10 points, and a delta of -240 gives -20.
            var factor = ScreenZoomSteps.ScrollFactor(delta / 120.0 * ScreenStageState.WheelPointsPerNotch, precise);
            SetView(ScreenViewMath.ZoomAbout(_gesture.View, factor, at,
                                             _size.Width, _size.Height));
            OnView?.Invoke(_gesture.View, true);
        } else if (Control && Framebuffer.Item1 > 0) {
            var down = delta < 0;

            if (precise) {
                // Whole notches rounded away from zero: 60 gives 1, 300 gives 3, and 30 still
                // gives 1.
                var notches = Math.Max(1, (int)Math.Round(
                    Math.Abs(delta) / 120.0, MidpointRounding.AwayFromZero));
                Apply([.. Enumerable.Range(0, notches).Select(_ => new ScreenGesture.Action.Wheel(down))]);
                return;
            }

            // The sign is flipped so that a positive total means down. Deltas of -50 three times
            // reach 150, send one down click and keep 30.
            _wheelScrolled += -delta;
            List<ScreenGesture.Action>? ticks = null;
            // One continuous event can hold several notches; each one becomes its own click.
            while (Math.Abs(_wheelScrolled) >= ScreenPointerButtons.WheelNotch) {
                var scrolledDown = _wheelScrolled > 0;
                (ticks ??= []).Add(new ScreenGesture.Action.Wheel(scrolledDown));
                _wheelScrolled -= (scrolledDown ? 1 : -1) * ScreenPointerButtons.WheelNotch;
            }
            if (ticks != null) Apply(ticks);
        }
    }

    public IReadOnlyList<ScreenStageAct> Acts => Control
        ? [ScreenStageAct.Click, ScreenStageAct.RightClick, ScreenStageAct.ScrollUp,
           ScreenStageAct.ScrollDown, ScreenStageAct.ZoomIn, ScreenStageAct.ZoomOut, ScreenStageAct.Fit]
        : [ScreenStageAct.ZoomIn, ScreenStageAct.ZoomOut, ScreenStageAct.Fit];

    public static string ActName(ScreenStageAct act) => act switch {
        ScreenStageAct.Click => "Click",
        ScreenStageAct.RightClick => "Right-click",
        ScreenStageAct.ScrollUp => "Scroll up",
        ScreenStageAct.ScrollDown => "Scroll down",
        ScreenStageAct.ZoomIn => "Zoom in",
        ScreenStageAct.ZoomOut => "Zoom out",
        _ => "Fit screen",
    };

    public bool Act(ScreenStageAct act) {
        switch (act) {
            case ScreenStageAct.ZoomIn:  return ZoomBy(1.5);
            case ScreenStageAct.ZoomOut: return ZoomBy(1.0 / 1.5);
            case ScreenStageAct.Fit:     return FitView();
        }
        // Zoom and fit work without control; clicks and scrolls need control and a frame.
        if (!Control || Framebuffer.Item1 <= 0) return false;
        ScreenGesture.Action a = act switch {
            ScreenStageAct.Click => new ScreenGesture.Action.Click(1),      // left button
            ScreenStageAct.RightClick => new ScreenGesture.Action.Click(4), // right button
            ScreenStageAct.ScrollUp => new ScreenGesture.Action.Wheel(false),
            _ => new ScreenGesture.Action.Wheel(true),
        };
        Apply(new[] { a });
        return true;
    }

    List<ScreenPoint> Points() => _active.Select(a => a.Item2).ToList();

    // Keep the indicator's framebuffer position in step with the gesture.
    void SyncPointer() {
        if (Framebuffer.Item1 > 0) PointerPixel = _gesture.Pointer.Pixel(Framebuffer);
    }

    // One frame of gesture output.
    void Apply(IReadOnlyList<ScreenGesture.Action> actions) {
        foreach (var act in actions) {
            switch (act) {
                case ScreenGesture.Action.PointerMoved:
                    // The position changes immediately; the send waits for the next frame tick.
                    SyncPointer();
                    ScheduleMove();
                    break;
                case ScreenGesture.Action.Buttons(var mask):
                    SyncPointer();
                    // The first send uses the old mask so that the button change happens at the
                    // tapped point.
                    SendPosition(); // park the pointer where the tap was
                    Held = mask;
                    SendPosition();
                    break;
                case ScreenGesture.Action.Click(var mask):
                    SyncPointer();
                    SendPosition();
                    // A click presses on top of whatever is held and then returns to the held
                    // mask.
                    Send((byte)(Held | mask));
                    Send(Held);
                    break;
                case ScreenGesture.Action.Wheel(var down):
                    SyncPointer();
                    // The wheel send carries the current position, so a queued move would only
                    // repeat it.
                    _movePending = false;
                    Send((byte)(Held | (down ? 16 : 8))); // wheel down / wheel up buttons
                    Send(Held);
                    break;
                case ScreenGesture.Action.View(var next, var end):
                    // Ending clears the in-flight view, so the view falls back to the committed
                    // one.
                    _shaping = end ? null : next;
                    OnView?.Invoke(end ? _gesture.View : next, end);
                    break;
                case ScreenGesture.Action.HoldArmed:
                    OnHoldArmed?.Invoke();
                    break;
                case ScreenGesture.Action.Touching(var on):
                    Ring = on;
                    OnRing?.Invoke(on);
                    break;
            }
        }
    }

    // The hold deadline is only checked on input, so this timer is what makes
    // the next check happen on time.
    void ArmHold() {
        // At most one hold timer is ever outstanding; every rearm replaces the previous one.
        _holdTimer?.Dispose();
        _holdTimer = null;
        if (_timers is not { } timers || _gesture.HoldDeadline is not { } deadline) return;

        // A deadline that has already passed schedules at once instead of passing a negative wait.
        var wait = Math.Max(0, deadline - _uptime());
        _holdTimer = timers.Schedule(TimeSpan.FromSeconds(wait), false, () => {
            _holdTimer = null;

            // Fire no earlier than the deadline the gesture computed.
            var at = Math.Max(_uptime(), _gesture.HoldDeadline ?? 0);
            Apply(_gesture.HoldFired(at));
        });
    }

    void DropInput() {
        _active.Clear();
        _fresh.Clear();
        _shaping = null;
        _click = null;
        _holdTimer?.Dispose();
        _holdTimer = null;
        _gesture.Drop();
        // The ring callback fires only on a real change from on to off.
        if (Ring) {
            Ring = false;
            OnRing?.Invoke(false);
        }
    }
}
