/*
 * Turns raw touch, hover and wheel input from a platform view into view changes (pan, zoom, fit)
 * and into host input (move, scroll, down, up, tap) sent through `IBrowserStageHost`. Touches are
 * tracked by pointer id: one finger runs a press ladder in `BrowserOneFinger`, two fingers decide
 * between pinch-zoom and scroll, and a fast two-finger scroll release starts a fling. Pointer
 * moves and scroll deltas are buffered and sent by `Flush`, at most once per 16 ms batch timer
 * when timers exist. Anything that sends a down, up or tap flushes the buffer first so the press
 * lands at the current pointer. With no host, `Control` is false, so input only moves the local
 * view.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Taltedex.Core.Browser;

/// <summary>
/// The state machine behind the trackpad, on both backends. A platform
/// view (or the page, in the browser) translates its raw input events
/// into the calls below; this owns the pointer, the framing, the buffer
/// and the flush — and actually moves the host's cursor. Ported from
/// StageState in app.jsx.
/// </summary>
public sealed class BrowserStageState
{
    /// <summary>
    /// Optional scheduler. When null, batching never starts (input waits for an explicit `Flush`),
    /// hold and fling never run, and the tap watch fires at once instead of after the double-tap
    /// window.
    /// </summary>
    private readonly IBrowserTimers? _timers;
    /// <summary>
    /// Clock in seconds. All `now` values, `_lastTap` and the two-finger `Time` use this scale.
    /// </summary>
    private readonly Func<double> _now;

    public IBrowserStageHost? Host { get; set; }

    public BrowserSize Bounds { get; private set; } = BrowserSize.Zero;
    public BrowserSize? PageSize { get; private set; }
    public BrowserStageViewRect Drawn { get; private set; }
    /// <summary>
    /// Fractions of the drawn frame, starting at its centre. `CursorPoint` maps them into view
    /// space: with the frame at X=10 and 200 wide, a fraction of 0.5 lands at 10 + 0.5×200 = 110.
    /// </summary>
    public BrowserPoint Pointer { get; private set; } = new(0.5, 0.5);
    public bool HasFrame { get; private set; }

    public bool Covered { get; set; }

    public BrowserPoint CursorPoint => new(Drawn.X + Pointer.X * Drawn.DrawnSize.Width,
                                           Drawn.Y + Pointer.Y * Drawn.DrawnSize.Height);

    /// <summary>
    /// The cursor is hidden while a direct-pointing finger is in use, before any frame, or when the
    /// host turns it off.
    /// </summary>
    public bool CursorVisible => _showsCursor && HasFrame && !_pointing;
    public bool DragRingVisible => CursorVisible && _pressedLook;
    public bool PressedLook => _pressedLook;
    // The host (an overlay, or nothing at all) decides whether the cursor
    // is worth drawing here. Dropping the look with it is what stops a
    // drag from going on behind a kill card: the move underneath would
    // press the button, and the release prime and never clear.
    public bool ShowsCursor
    {
        get => _showsCursor;
        // The redraw is raised before the press is dropped, and `SetPressed` inside
        // `DropLocalPress` raises another only if the look actually changes.
        set { _showsCursor = value; OnVisualChanged?.Invoke(); if (!value) DropLocalPress(); }
    }
    private bool _showsCursor;

    /// Visual changes the view has to redraw for. Plain actions only.
    public Action? OnVisualChanged { get; set; }
    public bool Pointing
    {
        get => _pointing;
        // Only a real change raises a redraw, so repeated hovers stay quiet.
        private set { if (_pointing == value) return; _pointing = value; OnVisualChanged?.Invoke(); }
    }
    /// <summary>
    /// Starts true, so no cursor shows until a non-pointing touch begins.
    /// </summary>
    private bool _pointing = true;

    /// A finger went down where the agent can tap, at this point (frame
    /// CSS px). UIKit has no pointer ⊕ to flash, so the host gets a beat
    /// of its own; macOS answers in its Deliver.
    public Action<BrowserPoint>? OnClickFlash { get; set; }
    public Action? OnHaptic { get; set; }

    /// <summary>
    /// Live finger positions by pointer id. Their count decides between the one-finger and
    /// two-finger paths.
    /// </summary>
    private readonly Dictionary<uint, BrowserPoint> _touches = new();

    // one-finger press ladder
    private OneState? _one;
    /// <summary>
    /// Pending hold timeout for the current one-finger press. It is disposed on every new press,
    /// travel, lift or cancel.
    /// </summary>
    private IDisposable? _holdTimer;

    // two-finger
    private TwoState? _two;

    // gestures read as taps while the page ignores them
    private double _lastTap;
    /// <summary>
    /// Delayed `StageWatchTap` after a single tap without control, cancelled if a second tap turns
    /// it into a double tap.
    /// </summary>
    private IDisposable? _tapTimer;

    // input batching: one flush per frame when events outrun the display
    private IDisposable? _batchTimer;
    /// <summary>
    /// A pointer move waits to be sent as a `Move` by the next `Flush`.
    /// </summary>
    private bool _pendingMove;

    // the drag-lock gesture's second tap, and whether the look is showing
    private (double time, BrowserPoint point)? _lastControlTap;
    /// <summary>
    /// Mirrors the last `Look` output, so the view can show a held button.
    /// </summary>
    private bool _pressedLook;

    // two-finger fling after release
    private IDisposable? _flingTimer;
    /// <summary>
    /// Scroll units per millisecond, decayed each fling tick.
    /// </summary>
    private BrowserVector _flingVelocity = BrowserVector.Zero;
    private double _flingLast;

    // wheel events not yet flushed, added to any pan going out
    private BrowserVector _scroll = BrowserVector.Zero;

    /// <summary>
    /// Both arguments are optional, so tests can drive time and timers by hand.
    /// </summary>
    public BrowserStageState(IBrowserTimers? timers = null, Func<double>? now = null)
    {
        _timers = timers;
        _now = now ?? (() => System.Diagnostics.Stopwatch.GetTimestamp() / (double)System.Diagnostics.Stopwatch.Frequency);
    }

    /// <summary>
    /// No host means no control, so every gesture only pans or zooms the local view.
    /// </summary>
    private bool Control => Host?.StageHasControl ?? false;

    public void SetBounds(BrowserSize size) { Bounds = size; Relayout(); }

    public void ShowFrame(BrowserSize size)
    {
        bool first = !HasFrame;
        HasFrame = true;
        // Layout is redone only for the first frame or a page size change. Later frames of the
        // same size only redraw.
        if (PageSize != size || first) { PageSize = size; Relayout(); }
        else OnVisualChanged?.Invoke();
    }

    /// <summary>
    /// Drops any local press look, so a button left showing from the old page does not carry over.
    /// </summary>
    public void Clear()
    {
        HasFrame = false;
        PageSize = null;
        DropLocalPress();
        OnVisualChanged?.Invoke();
    }

    /// <summary>
    /// Keeps the current zoom and offset and lets `Place` refit them to new bounds or page size.
    /// </summary>
    public void Relayout()
        => Apply(BrowserTrackpadMath.Place(Bounds, PageSize, Drawn.Zoom, Drawn.X, Drawn.Y));

    /// <summary>
    /// Resets zoom to 1 at the origin and tells the host.
    /// </summary>
    public void Fit()
    {
        Apply(BrowserTrackpadMath.Place(Bounds, PageSize, 1, 0, 0));
        Host?.StageZoomed();
    }

    public void ZoomBy(double factor)
    {
        if (!HasFrame) return;
        // Button zoom centres on the middle of the view bounds.
        var mid = new BrowserPoint(Bounds.Width / 2, Bounds.Height / 2);
        Apply(BrowserTrackpadMath.Zoom(Drawn, factor, mid, Bounds, PageSize));
        Host?.StageZoomed();
    }

    private void Apply(BrowserStageViewRect view)
    {
        Drawn = view;
        OnVisualChanged?.Invoke();
    }

    /// <summary>
    /// Moves the view by up to (dx, dy) and returns the part `Place` would not allow. For example,
    /// dx=30 when only 10 px of room remain returns 20. Callers turn that leftover into page
    /// scroll.
    /// </summary>
    private BrowserVector Pan(double dx, double dy)
    {
        var next = BrowserTrackpadMath.Place(Bounds, PageSize, Drawn.Zoom,
                                             Drawn.X + dx, Drawn.Y + dy);
        var applied = new BrowserVector(dx - (next.X - Drawn.X), dy - (next.Y - Drawn.Y));
        if (next.X != Drawn.X || next.Y != Drawn.Y) Apply(next);
        return applied;
    }

    public void Hover(BrowserPoint point)
    {
        // Ignored while any finger is down, so hover cannot fight a gesture.
        if (_one is not null || _two is not null) return;
        Pointing = true;
        if (!Control) return; // every pointer in a browser already pans itself
        // A null result from `Clamped` leaves the pointer where it was.
        var settled = BrowserTrackpadMath.Clamped(point, Drawn);
        if (settled is { } p && p != Pointer)
        {
            Pointer = p;
            OnVisualChanged?.Invoke();
            _pendingMove = true;
            ScheduleFlush();
        }
    }

    public void Wheel(double dx, double dy, bool discrete, BrowserPoint? at = null, bool zoom = false)
    {
        StopFling();
        if (zoom)
        {
            var point = at ?? new BrowserPoint(Bounds.Width / 2, Bounds.Height / 2);
            // Any positive dy zooms in by 1.15. Zero or negative zooms out by the inverse.
            double factor = dy > 0 ? 1.15 : 1 / 1.15;
            Apply(BrowserTrackpadMath.Zoom(Drawn, factor, point, Bounds, PageSize));
            Host?.StageZoomed();
            return;
        }
        // Discrete wheel clicks go straight to the page, negated and scaled, without panning the
        // view.
        if (Control && discrete)
        {
            _scroll = new BrowserVector(_scroll.Dx - dx * BrowserTrackpadMath.PixelsPerWheelPoint, _scroll.Dy - dy * BrowserTrackpadMath.PixelsPerWheelPoint);
            ScheduleFlush();
            return;
        }
        // Smooth wheel input pans the view first. Only what the view could not absorb scrolls the
        // page.
        var clipped = Pan(dx, dy);
        if (!Control) return;
        var delta = BrowserTrackpadMath.ScrollDelta(clipped.Dx, clipped.Dy, Drawn.DrawnSize, PageSize);
        _scroll = new BrowserVector(_scroll.Dx + delta.Dx, _scroll.Dy + delta.Dy);
        ScheduleFlush();
    }

    public void TouchBegan(uint pointerId, BrowserPoint point, bool points, double? now = null)
    {
        StopFling();
        double time = now ?? _now();
        _touches[pointerId] = point;
        // A second finger ends any one-finger press. Under control, its button is lifted first so
        // no down is left hanging.
        if (_touches.Count >= 2)
        {
            CancelHold();
            _lastControlTap = null;
            if (Control) Lift();
            _one = null;
            // With three or more fingers, the first two in dictionary order drive the gesture.
            var pts = _touches.Values.Take(2).ToArray();
            var (mid, distance) = Midpoint(pts[0], pts[1]);
            _two = new TwoState { Mid = mid, Distance = distance, Time = time, Base = Drawn };
            return;
        }
        SingleBegan(pointerId, point, points, time);
    }

    public void TouchMoved(uint pointerId, BrowserPoint point, double? now = null)
    {
        // Moves from an id not being tracked are treated as hover.
        if (!_touches.ContainsKey(pointerId)) { Hover(point); return; }
        _touches[pointerId] = point;
        if (_two is { } two && _touches.Count >= 2)
        {
            var pts = _touches.Values.Take(2).ToArray();
            var (mid, distance) = Midpoint(pts[0], pts[1]);
            double ratio = distance / two.Distance;
            if (two.Mode == TwoMode.Undecided)
            {
                // Mode is fixed once: a pinch ratio beyond `PinchStart` means zoom, and a midpoint
                // travel over 8 means scroll under control (zoom-with-pan otherwise). Until then
                // `Mid` and `Time` stay at the start, so both tests measure from where the fingers
                // first landed.
                if (Math.Abs(ratio - 1) > BrowserTrackpadMath.PinchStart) two.Mode = TwoMode.Zoom;
                else if (BrowserTrackpadMath.Hypot(mid.X - two.Mid.X, mid.Y - two.Mid.Y) > 8)
                    two.Mode = Control ? TwoMode.Scroll : TwoMode.Zoom;
                else return;
            }
            if (two.Mode == TwoMode.Zoom)
            {
                // pinch grows from where it formed; the live fingers trail it
                var base_ = two.Base;
                // Zoom is always recomputed from the view captured at touch-down, scaled about the
                // original midpoint, then shifted by how far the midpoint has moved.
                var target = BrowserTrackpadMath.Zoom(base_, ratio, two.Mid, Bounds, PageSize);
                var grow = BrowserTrackpadMath.Place(Bounds, PageSize, target.Zoom,
                                                     target.X + mid.X - two.Mid.X,
                                                     target.Y + mid.Y - two.Mid.Y);
                Apply(grow);
                return;
            }
            double sampleTime = now ?? _now();
            // The interval is floored at 1 ms to avoid dividing by zero. For example, a 12-unit
            // delta over 16 ms gives 0.75, enough to fling on release.
            double millis = Math.Max(0.001, sampleTime - two.Time) * 1000;
            // The view pans first. The leftover becomes page scroll.
            var applied = Pan(mid.X - two.Mid.X, mid.Y - two.Mid.Y);
            var delta = BrowserTrackpadMath.ScrollDelta(applied.Dx, applied.Dy, Drawn.DrawnSize, PageSize);
            _scroll = new BrowserVector(_scroll.Dx + delta.Dx, _scroll.Dy + delta.Dy);
            two.Mid = mid; two.Time = sampleTime;
            two.Vx = delta.Dx / millis; two.Vy = delta.Dy / millis;
            ScheduleFlush();
            return;
        }
        if (_touches.Count == 1) SingleMoved(point);
    }

    public void TouchEnded(uint pointerId, double? now = null)
    {
        _touches.Remove(pointerId);
        if (_two is { } two)
        {
            if (_touches.Count < 2)
            {
                // Only a scroll released faster than 0.4 units/ms flings. A zoom just tells the
                // host.
                if (two.Mode == TwoMode.Zoom) Host?.StageZoomed();
                else if (two.Mode == TwoMode.Scroll
                         && BrowserTrackpadMath.Hypot(two.Vx, two.Vy) > 0.4)
                    StartFling(new BrowserVector(two.Vx, two.Vy));
                _two = null;
            }
            // Lifting one of two fingers ends the two-finger state without starting a new
            // one-finger press, so the remaining finger's moves do nothing.
            if (_touches.Count == 0) Reset();
            return;
        }
        // A one-finger press ends only when the last finger lifts.
        if (_touches.Count > 0) return;
        SingleEnded(now ?? _now());
    }

    public void TouchCancelled(uint? pointerId = null)
    {
        if (pointerId is { } id) _touches.Remove(id);
        else _touches.Clear();
        // Cancels the whole one-finger press even when only one id was removed.
        SingleCancelled();
    }

    // ---- one-finger press ladder

    public void SingleBegan(uint? pointerId, BrowserPoint point, bool points, double now)
    {
        CancelHold();
        Pointing = points;
        // A second pointer-mode tap close in time and place to the last one starts a drag-lock
        // press.
        bool kindNow = Control && !points && BrowserTrackpadMath.IsDoubleTapDrag(_lastControlTap, point, now);
        _lastControlTap = null;
        _one = new OneState { PointerId = pointerId, Start = point, Last = point,
                              Press = new BrowserOneFinger(points ? BrowserOneFingerKind.Direct : BrowserOneFingerKind.Pointer,
                                                           kindNow) };
        if (!Control) return;
        // A direct-pointing finger places the pointer at once, so a later down lands there.
        if (points)
        {
            var settled = BrowserTrackpadMath.Clamped(point, Drawn);
            if (settled is { } p && p != Pointer)
            {
                Pointer = p;
                OnVisualChanged?.Invoke();
                _pendingMove = true;
                ScheduleFlush();
            }
        }
        // The hold timer is armed only under control and only when timers exist.
        _holdTimer = _timers?.Schedule(TimeSpan.FromSeconds(BrowserTrackpadMath.HoldSeconds), repeats: false, SingleHoldFired);
    }

    public void SingleHoldFired()
    {
        CancelHold();
        if (!Control || _one is not { } one) return;
        // Reads the finger's latest position, since a hold can fire between move events.
        if (one.PointerId is { } id && _touches.TryGetValue(id, out var p)) one.Last = p;
        var outs = one.Press.Held();
        if (outs.Count == 0) return;
        // Buffered moves go out before the held outputs, so any down hits the current pointer.
        if (_pendingMove || _scroll != BrowserVector.Zero) Flush();
        Run(outs);
    }

    public void SingleMoved(BrowserPoint now)
    {
        if (_one is not { } one) return;
        double threshold = one.Press.Kind == BrowserOneFingerKind.Direct ? BrowserTrackpadMath.DirectDragSlop : BrowserTrackpadMath.TapSlop;
        // slop is judged from where the finger actually went down, not from the last sample
        if (!one.Moved && !one.Press.ButtonDown
            && BrowserTrackpadMath.Hypot(now.X - one.Start.X, now.Y - one.Start.Y) < threshold)
        {
            one.Last = now;
            return;
        }
        double dx = now.X - one.Last.X, dy = now.Y - one.Last.Y;
        one.Last = now;
        // Crossing the slop ends the hold and runs the ladder's travel outputs exactly once.
        if (!one.Moved)
        {
            CancelHold();
            var outs = one.Press.Travelled();
            if (Control)
            {
                // the tap at the old spot lands where it was aimed, and the
                // glide starts from the settled pointer
                if ((_pendingMove || _scroll != BrowserVector.Zero)
                    && outs.Any(x => x is BrowserOneFingerOut.Down)) Flush();
                Run(outs);
            }
        }
        // Without control, the finger simply drags the view.
        if (!Control) { Pan(dx, dy); return; }
        // Direct mode maps the finger to a frame point (off-frame keeps the pointer). Pointer mode
        // moves relatively, like a trackpad.
        var moved = one.Press.Kind == BrowserOneFingerKind.Direct
            ? BrowserTrackpadMath.Clamped(now, Drawn) ?? Pointer
            : BrowserTrackpadMath.Move(Pointer, dx, dy, Drawn.DrawnSize);
        Pointer = moved;
        // The view pans to follow the pointer when `Follow` returns a nonzero shift.
        var follow = BrowserTrackpadMath.Follow(Pointer, Drawn, Bounds);
        if (follow.Dx != 0 || follow.Dy != 0) Pan(follow.Dx, follow.Dy);
        OnVisualChanged?.Invoke();
        _pendingMove = true;
        ScheduleFlush();
    }

    public void SingleEnded(double now)
    {
        if (_one is not { } one) return;
        CancelHold();
        bool tapped = !one.Moved;
        // Without control, only taps matter: a double tap toggles zoom, and a single tap on the
        // frame is reported to the host.
        if (!Control)
        {
            Reset();
            if (!tapped) return;
            // double tap zooms here; a single tap on a frame the sibling
            // navigates to comes back once it is known not to be part of
            // one (same shape as iOS's WKWebView tap handling)
            if (now - _lastTap < BrowserTrackpadMath.DoubleTapSeconds)
            {
                _lastTap = 0;
                _tapTimer?.Dispose();
                _tapTimer = null;
                // A zoom above 1.05 snaps back to fit. Otherwise it zooms in by `DoubleTapZoom`
                // around the tap's start point.
                Apply(Drawn.Zoom > 1.05
                    ? BrowserTrackpadMath.Place(Bounds, PageSize, 1, 0, 0)
                    : BrowserTrackpadMath.Zoom(Drawn, BrowserTrackpadMath.DoubleTapZoom, one.Start, Bounds, PageSize));
                Host?.StageZoomed();
                return;
            }
            _lastTap = now;
            // The tap is reported only when it fell on the drawn frame.
            if (BrowserTrackpadMath.Fraction(one.Start, Drawn) is not null)
            {
                _tapTimer?.Dispose();
                if (_timers is not null)
                    _tapTimer = _timers.Schedule(TimeSpan.FromSeconds(BrowserTrackpadMath.DoubleTapSeconds),
                                                 repeats: false, () => Host?.StageWatchTap());
                else Host?.StageWatchTap();
            }
            return;
        }
        // Buffered motion goes out before the lift outputs, so an up or tap lands at the final
        // pointer.
        if (_pendingMove || _scroll != BrowserVector.Zero) Flush();
        var outs = one.Press.Lifted();
        Run(outs);
        // A pointer-mode tap is remembered as the first half of a possible drag-lock.
        _lastControlTap = one.Press.Kind == BrowserOneFingerKind.Pointer
                          && outs.Any(x => x is BrowserOneFingerOut.Tap)
            ? (now, one.Start) : null;
        Reset();
    }

    /// <summary>
    /// Buffered moves and scroll are discarded here, not sent.
    /// </summary>
    public void SingleCancelled()
    {
        StopFling();
        _batchTimer?.Dispose();
        _batchTimer = null;
        _pendingMove = false;
        _scroll = BrowserVector.Zero;
        _lastControlTap = null;
        if (Control) Lift();
        else SetPressed(false);
        Reset();
    }

    // ---- the log

    /// Push anything buffered now. The batch timer calls this; drivers and
    /// the page frame call it when a hunter needs the log to stand still.
    public void Flush()
    {
        _batchTimer?.Dispose();
        _batchTimer = null;
        if (_pendingMove)
        {
            _pendingMove = false;
            Host?.StageSend(new BrowserInput.Move(Pointer.X, Pointer.Y));
        }
        if (_scroll.Dx != 0 || _scroll.Dy != 0)
        {
            Host?.StageSend(new BrowserInput.Scroll(
                Pointer.X, Pointer.Y,
                (int)Math.Round(_scroll.Dx, MidpointRounding.AwayFromZero),
                (int)Math.Round(_scroll.Dy, MidpointRounding.AwayFromZero)));
            _scroll = BrowserVector.Zero;
        }
    }

    /// <summary>
    /// Stops all four timers without flushing, so buffered input is not sent.
    /// </summary>
    public void Dispose()
    {
        StopFling();
        CancelHold();
        _tapTimer?.Dispose();
        _tapTimer = null;
        _batchTimer?.Dispose();
        _batchTimer = null;
    }

    // ---- internals

    private void ScheduleFlush()
    {
        if (_timers is null) return;
        if (_batchTimer is not null) return;
        _batchTimer = _timers.Schedule(TimeSpan.FromMilliseconds(16), repeats: false, Flush);
    }

    /// <summary>
    /// Outputs run in the order the ladder returned them. A tap first warns the host, then sends,
    /// then flashes at the cursor's view position.
    /// </summary>
    private void Run(IReadOnlyList<BrowserOneFingerOut> outs)
    {
        foreach (var o in outs)
        {
            switch (o)
            {
                case BrowserOneFingerOut.Look look: SetPressed(look.Pressed); break;
                case BrowserOneFingerOut.Haptic: OnHaptic?.Invoke(); break;
                case BrowserOneFingerOut.Down:
                    Host?.StageSend(new BrowserInput.Down(Pointer.X, Pointer.Y)); break;
                case BrowserOneFingerOut.Up:
                    Host?.StageSend(new BrowserInput.Up(Pointer.X, Pointer.Y)); break;
                case BrowserOneFingerOut.Tap:
                    Host?.StageWillTap();
                    Host?.StageSend(new BrowserInput.Tap(Pointer.X, Pointer.Y));
                    OnClickFlash?.Invoke(CursorPoint);
                    break;
            }
        }
    }

    /// <summary>
    /// Flushes only while the button is down, so the cancel's up lands at the current pointer.
    /// </summary>
    private void Lift()
    {
        if (_one is not { } one) return;
        if ((_pendingMove || _scroll != BrowserVector.Zero) && one.Press.ButtonDown) Flush();
        Run(one.Press.Cancelled());
    }

    private void SetPressed(bool on)
    {
        if (_pressedLook == on) return;
        _pressedLook = on;
        OnVisualChanged?.Invoke();
    }

    /// <summary>
    /// Under control the press state is kept, so the finger's eventual lift still runs the ladder.
    /// Without control it is dropped outright.
    /// </summary>
    private void DropLocalPress()
    {
        CancelHold();
        _lastControlTap = null;
        if (!Control) _one = null;
        SetPressed(false);
    }

    private void CancelHold()
    {
        _holdTimer?.Dispose();
        _holdTimer = null;
    }

    /// <summary>
    /// Clears both gesture states. It does not touch the touch table or the send buffer.
    /// </summary>
    private void Reset()
    {
        CancelHold();
        _one = null;
        _two = null;
    }

    /// <summary>
    /// Needs timers. Without them a release never flings.
    /// </summary>
    private void StartFling(BrowserVector velocity)
    {
        if (_timers is null) return;
        _flingVelocity = velocity;
        _flingLast = _now();
        _flingTimer = _timers.Schedule(TimeSpan.FromMilliseconds(16), repeats: true, FlingStep);
    }

    /// <summary>
    /// Ticks repeat every 16 ms. Each adds velocity × elapsed time to the scroll buffer (capped at
    /// 48 ms, so a late tick adds at most three frames' worth), decays the velocity and flushes.
    /// </summary>
    private void FlingStep()
    {
        double now = _now();
        double millis = Math.Min(48, (now - _flingLast) * 1000);
        _flingLast = now;
        _scroll = new BrowserVector(_scroll.Dx + _flingVelocity.Dx * millis,
                                    _scroll.Dy + _flingVelocity.Dy * millis);
        _flingVelocity = new BrowserVector(_flingVelocity.Dx * BrowserTrackpadMath.FlingDecay, _flingVelocity.Dy * BrowserTrackpadMath.FlingDecay);
        Flush();
        if (BrowserTrackpadMath.Hypot(_flingVelocity.Dx, _flingVelocity.Dy) <= 0.1) StopFling();
    }

    private void StopFling()
    {
        _flingTimer?.Dispose();
        _flingTimer = null;
    }

    /// <summary>
    /// Distance is floored at 1, so the pinch ratio never divides by zero even when both fingers
    /// coincide.
    /// </summary>
    private static (BrowserPoint point, double distance) Midpoint(BrowserPoint a, BrowserPoint b)
        => (new BrowserPoint((a.X + b.X) / 2, (a.Y + b.Y) / 2),
            Math.Max(1, BrowserTrackpadMath.Hypot(a.X - b.X, a.Y - b.Y)));

    /// <summary>
    /// State for one finger: `Start` anchors the slop check, `Last` anchors relative motion, and
    /// `Press` runs the press ladder.
    /// </summary>
    private sealed class OneState
    {
        public uint? PointerId;
        public BrowserPoint Start;
        public BrowserPoint Last;
        public BrowserOneFinger Press;
        public bool Moved => Press.Moved;
    }

    /// <summary>
    /// `Mid` and `Time` advance only while scrolling. `Base` is the view captured when the second
    /// finger landed.
    /// </summary>
    private sealed class TwoState
    {
        public BrowserPoint Mid;
        public double Distance;
        public double Time;
        public double Vx, Vy;
        public TwoMode Mode = TwoMode.Undecided;
        public BrowserStageViewRect Base;
    }

    private enum TwoMode { Undecided, Zoom, Scroll }
}
