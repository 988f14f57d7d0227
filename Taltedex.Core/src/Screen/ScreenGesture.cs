using System;
using System.Collections.Generic;

namespace Taltedex.Core.Screen;

/// <summary>
/// Touch state machine, UIKit-free; position reporting and button masks are kept separate. One-finger drag = pointer movement under control,
/// pan while zoomed; two fingers = pinch zoom or scroll.
/// </summary>
/// <remarks>
/// <para>The gestures it absorbed:</para>
/// <list type="bullet">
/// <item>tap-to-click / control+tap click / press-and-drag drag (a 0.55s hold under control arms the hold; a drag then presses the primary button, a release without moving clicks with mask 4);</item>
/// <item>pinch zoom measured against the pinch's starting view;</item>
/// <item>pan by drag while zoomed;</item>
/// <item>two-finger scroll by vertical drag;</item>
/// <item>double-tap to toggle fit/fill.</item>
/// </list>
/// <para>All coordinates are points in the Stage frame.</para>
/// </remarks>
public sealed class ScreenGesture
{
    private ScreenPoint? _start;
    private ScreenPoint? _last;
    private bool _didMove;
    private bool _consumed;
    private bool _armed;
    private Pinch? _pinch;
    private (double, ScreenPoint)? _lastTap;
    private ScreenPointer _pointer = new ScreenPointer();

    /// <summary>
    /// TapSlop is in points and Quantum is the number of scroll points per wheel step. HoldSeconds
    /// and DoubleTap are in seconds.
    /// </summary>
    private const double TapSlop = 10;
    private const double Quantum = 24;
    private const double HoldSeconds = 0.55;
    private const double DoubleTap = 0.32;

    /// <summary>The cursor, moved by one-finger drags under control.</summary>
    public ScreenPointer Pointer => _pointer;

    /// <summary>Pan/zoom state; <see cref="ScreenView.Fit"/> is the default.</summary>
    public ScreenView View { get; private set; } = ScreenView.Fit;
    public bool Pressed { get; private set; }
    public double? HoldDeadline { get; private set; }

    /// <summary>Pointer position of the last click or release; <c>null</c> until one happens.</summary>
    public (double, double)? Tapped { get; private set; }

    // MARK: - Entry points

    /// <summary>Set and clamp <see cref="View"/>.</summary>
    public void SetView(ScreenView next, Context context) =>
        View = ScreenViewMath.ClampToDesktop(next, context.Stage.Width, context.Stage.Height, context.Aspect);

    /// <summary>
    /// After a surface relayout, clamp and re-anchor the zoom on the last
    /// tap point when one exists.
    /// </summary>
    public void Relayout(Context context)
    {
        var v = ScreenViewMath.ClampToDesktop(View, context.Stage.Width, context.Stage.Height, context.Aspect);
        if (v.Zoom > 1 && Tapped is { } tap)
        {
            var rect = ScreenViewMath.Drawn(context.Stage, context.Aspect, v);
            // Tapped's Y is used here as a fraction of the drawn height. For example, 0.5 on a
            // 600-point rect at MinY 100 gives 400.
            var cy = rect.MinY + tap.Item2 * rect.Height;
            v = ScreenViewMath.ClampToDesktop(ScreenViewMath.KeepVisible(v, cy, context.Stage.Width, context.Stage.Height, ScreenViewMath.KeepClear),
                context.Stage.Width, context.Stage.Height, context.Aspect);
        }
        View = v;
    }

    /// <summary>Start over with a fresh pointer.</summary>
    public void ResetPointer() => _pointer = new ScreenPointer();

    /// <summary>Keep the pointer onscreen when the drawn rect or framebuffer geometry changes.</summary>
    public void ClampPointer(Context context) => _pointer.Move(0, 0, new ScreenSize(1, 1), context.Framebuffer);

    private static double Hypot(double x, double y) => double.Hypot(x, y);

    // MARK: - Entry points (touches)

    /// <summary>The first frame of the touch; starts a hold under control or takes a two-finger pinch base.</summary>
    public List<Action> Began(IReadOnlyList<ScreenPoint> touches, double now, Context context)
    {
        var actions = new List<Action>();
        if (touches.Count >= 2)
        {
            HoldDeadline = null;
            _armed = false;
            if (Pressed) { Pressed = false; actions.Add(new Action.Buttons(0)); }
            var a = touches[0]; var b = touches[1];
            // The distance is floored at 1 so the ratio in Moved never divides by zero when two
            // touches coincide.
            _pinch = new Pinch(Math.Max(1, Hypot(a.X - b.X, a.Y - b.Y)), new ScreenPoint((a.X + b.X) / 2, (a.Y + b.Y) / 2), View);
            // Marking the touch consumed stops the one-finger drag path and the hold from acting
            // on a finger left over after the pinch.
            _consumed = true;
        }
        else if (touches.Count > 0)
        {
            var p = touches[0];
            _start = _last = p;
            _didMove = false;
            _consumed = false;
            _armed = false;
            if (context.Control)
            {
                HoldDeadline = now + HoldSeconds;
                actions.Add(new Action.Touching(true));
            }
        }
        return actions;
    }

    /// <summary>The armed hold; fires only if the finger has not moved (<c>!_didMove</c>, and no pinch ate the touch).</summary>
    public List<Action> HoldFired(double now)
    {
        if (HoldDeadline is not { } deadline || now < deadline) return [];
        // Clearing the deadline makes the hold fire at most once per touch.
        HoldDeadline = null;
        if (_didMove || _start == null || _consumed) return [];
        _armed = true;
        return [new Action.HoldArmed()];
    }

    /// <summary>Pinch zoom/scroll, button press on drift, pointer move under control or pan under zoom.</summary>
    public List<Action> Moved(IReadOnlyList<ScreenPoint> touches, Context context)
    {
        var stageW = context.Stage.Width;
        var stageH = context.Stage.Height;

        if (_pinch is { } pinch && touches.Count >= 2)
        {
            var a = touches[0]; var b = touches[1];
            var d = Math.Max(1, Hypot(a.X - b.X, a.Y - b.Y));
            var mid = new ScreenPoint((a.X + b.X) / 2, (a.Y + b.Y) / 2);
            var ratio = d / pinch.Distance;
            // Decide once: either the hand is zooming the view, or it is
            // scrolling the desktop.
            if (pinch.Mode == PinchMode.Undecided)
            {
                // A distance change above 8% picks zoom. From a 200-point spread, a spread above
                // 216 or below 184 zooms. Scroll needs control, the base view at zoom 1, and more
                // than 10 points of vertical midpoint travel.
                if (Math.Abs(ratio - 1) > 0.08) pinch.Mode = PinchMode.Zoom;
                else if (context.Control && pinch.Base.Zoom == 1 && Math.Abs(mid.Y - pinch.Mid.Y) > 10)
                    pinch.Mode = PinchMode.Scroll;
            }
            var actions = new List<Action>();
            if (pinch.Mode == PinchMode.Scroll)
            {
                // Scroll mode adds how far the fingers' midpoint rose since the last frame. For
                // example, a 60-point rise gives two Wheel(down) steps of 24 and keeps 12 for the
                // next frame.
                pinch.Scrolled += pinch.Mid.Y - mid.Y;
                // Only scroll mode moves the baseline. In zoom mode Mid stays at the pinch's
                // starting midpoint, so undecided scroll detection also measures from the start.
                pinch.Mid = mid;
                while (Math.Abs(pinch.Scrolled) >= Quantum)
                {
                    var down = pinch.Scrolled > 0;
                    actions.Add(new Action.Wheel(down));
                    pinch.Scrolled -= (down ? 1 : -1) * Quantum;
                }
                return actions;
            }
            // This zooms about the starting midpoint relative to the pinch's base view, then
            // shifts by the midpoint's drift, so two fingers also pan. The result lives in Next
            // and is not committed until the pinch ends.
            var pinched = ScreenViewMath.ZoomAbout(pinch.Base, ratio, pinch.Mid, stageW, stageH);
            pinch.Next = ScreenViewMath.ClampToDesktop(new ScreenView(pinched.Zoom, pinched.X + (mid.X - pinch.Mid.X), pinched.Y + (mid.Y - pinch.Mid.Y)),
                stageW, stageH, context.Aspect);
            return [new Action.View(pinch.Next, false)];
        }

        if (_start is not { } start || _last is not { } last || (_consumed || _pinch != null) || touches.Count == 0) return [];
        var p = touches[0];
        // Until the finger leaves the 10-point slop, nothing happens and _last stays at the start.
        // The first delta therefore includes the slop distance.
        if (!_didMove && Hypot(p.X - start.X, p.Y - start.Y) < TapSlop) return [];
        var acts = new List<Action>();
        if (!_didMove) { _didMove = true; HoldDeadline = null; }
        if (context.Control)
        {
            // A hold that armed without movement turns the first drag into a primary button press.
            if (_armed && !Pressed)
            {
                Pressed = true;
                acts.Add(new Action.Buttons(1));
            }
            var rect = ScreenViewMath.Drawn(context.Stage, context.Aspect, View);
            _pointer.Move(p.X - last.X, p.Y - last.Y, rect.Size, context.Framebuffer);
            acts.Add(new Action.PointerMoved());
        }
        else if (View.Zoom > 1)
        {
            View = ScreenViewMath.ClampToDesktop(new ScreenView(View.Zoom, View.X + p.X - last.X, View.Y + p.Y - last.Y), stageW, stageH, context.Aspect);
            acts.Add(new Action.View(View, true));
        }
        _last = p;
        return acts;
    }

    /// <summary>Commit a pinch or run the single-touch action (click, drag release, fit-toggle double-tap, or simple tap).</summary>
    public List<Action> Ended(int remaining, double now, Context context)
    {
        if (_pinch is { } pinch)
        {
            var actions = new List<Action>();
            // The pinch commits once fewer than two fingers remain. Scroll mode never changes
            // View.
            if (remaining < 2)
            {
                if (pinch.Mode != PinchMode.Scroll) { View = pinch.Next; actions.Add(new Action.View(View, true)); }
                _pinch = null;
            }
            if (remaining == 0) { Reset(); actions.Add(new Action.Touching(false)); }
            return actions;
        }
        // A single-finger touch ends only when every finger has lifted.
        if (remaining != 0) return [];

        HoldDeadline = null;
        // Reset on every return path.
        try
        {
            if (Pressed)
            {
                Pressed = false;
                Tapped = (_pointer.X, _pointer.Y);
                return [new Action.Buttons(0), new Action.Tapped(_pointer.X, _pointer.Y), new Action.Touching(false)];
            }
            if (!_consumed && !_didMove && _start is { } start)
            {
                if (context.Control)
                {
                    Tapped = (_pointer.X, _pointer.Y);
                    // A release without moving after an armed hold clicks with mask 4. A plain tap
                    // clicks with mask 1.
                    return [new Action.Click(_armed ? (byte)4 : (byte)1), new Action.Tapped(_pointer.X, _pointer.Y), new Action.Touching(false)];
                }
                // A double tap needs a second tap within 0.32 seconds and 30 points of the first
                // one's start, and only works without control.
                if (_lastTap is { } lastTap && now - lastTap.Item1 < DoubleTap && Hypot(start.X - lastTap.Item2.X, start.Y - lastTap.Item2.Y) < ScreenViewMath.DoubleTapReach)
                {
                    var stageW = context.Stage.Width;
                    var stageH = context.Stage.Height;
                    if (View.Zoom > 1) View = ScreenViewMath.ClampToDesktop(ScreenView.Fit, stageW, stageH, context.Aspect);
                    else
                    {
                        var fit = ScreenViewMath.Fitted(stageW, stageH, context.Aspect);
                        var zoomed = ScreenViewMath.ZoomAbout(View, ScreenViewMath.FillZoom(stageW, stageH, fit), start, stageW, stageH);
                        View = ScreenViewMath.ClampToDesktop(zoomed, stageW, stageH, context.Aspect);
                    }
                    // Clearing the last tap stops a third tap from toggling again.
                    _lastTap = null;
                    return [new Action.View(View, true), new Action.Touching(false)];
                }
                _lastTap = (now, start);
            }
            return [new Action.Touching(false)];
        }
        finally { Reset(); }
    }

    /// <summary>Abandon the touch, releasing a held button and committing the current view.</summary>
    public List<Action> Cancelled()
    {
        var actions = new List<Action>();
        if (Pressed) { Pressed = false; actions.Add(new Action.Buttons(0)); }
        // This re-emits View as it stood before the pinch. The preview held in Next is not
        // applied.
        if (_pinch is { } pinch && pinch.Mode != PinchMode.Scroll) actions.Add(new Action.View(View, true));
        _pinch = null;
        HoldDeadline = null;
        Reset();
        actions.Add(new Action.Touching(false));
        return actions;
    }

    /// <summary>Release the button without reporting, on disconnect. Returns <c>true</c> if a button was held.</summary>
    public bool Drop()
    {
        // Drop emits no actions. The caller gets only whether a button was down.
        var held = Pressed;
        Pressed = false;
        _pinch = null;
        HoldDeadline = null;
        Reset();
        return held;
    }

    private void Reset()
    {
        _start = null;
        _last = null;
        _didMove = false;
        _consumed = false;
        _armed = false;
    }

    public ScreenGesture() { }

    // MARK: - Types

    public readonly record struct Context(bool Control, ScreenSize Stage, double Aspect, (int W, int H) Framebuffer);

    public abstract record Action
    {
        /// <summary>
        /// The private constructor limits Action to the nested records.
        /// </summary>
        private Action() { }

        public sealed record PointerMoved : Action;
        public sealed record Buttons(byte Mask) : Action;
        public sealed record Click(byte Mask) : Action;
        public sealed record Wheel(bool Down) : Action;
        public sealed record View(ScreenView Value, bool Committed) : Action;
        public sealed record HoldArmed() : Action;
        public sealed record Tapped(double Fx, double Fy) : Action;
        public sealed record Touching(bool Down) : Action;
    }

    private sealed class Pinch
    {
        public double Distance;
        public ScreenPoint Mid;
        public ScreenView Base;
        public ScreenView Next;
        public PinchMode Mode;
        public double Scrolled;

        public Pinch(double distance, ScreenPoint mid, ScreenView @base)
        {
            Distance = distance;
            Mid = mid;
            Base = @base;
            // Next starts at the base view, so a pinch that never moved commits the unchanged
            // view.
            Next = @base;
        }
    }

    private enum PinchMode { Undecided, Zoom, Scroll }
}
