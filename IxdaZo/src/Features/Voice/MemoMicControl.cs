using System;
using Taltedex.Core.Voice;
using Microsoft.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Windows.Foundation;
using Windows.System;

namespace IxdaZo.Features.Voice;

/// <summary>
/// The composer's microphone affordance: hold to record (release sends), click
/// to start hands-free, slide up to lock, slide aside to cancel. A compact
/// circular button, intentionally sized to match the adjacent quiet composer
/// buttons so the composer keeps one small, adaptive footprint.
///
/// The gesture math lives entirely in Taltedex.Core (<see cref="MemoController"/>);
/// this control is a thin platform adapter that captures the pointer and forwards
/// low-level input, plus the two keyboard shortcuts the controller cannot own
/// (it is view-agnostic). The controller is resolved lazily per pointer event
/// rather than captured, since the page re-renders its composer on transcript
/// polls and rebuilds this control between create/dictation mode switches.
/// </summary>
public sealed class MemoMicControl : ContentControl
{
    public const string AutomationId = "composer.mic";

    readonly Border _circle;
    readonly FontIcon _icon;
    readonly Func<MemoController?> _controller;
    readonly Func<MemoTarget?> _target;
    readonly Func<double> _composerWidth;
    readonly Func<bool> _keyboardUp;

    /// <summary>
    /// Only the pointer that started the gesture drives moves, release and cancel. The value is
    /// null when no gesture is captured, so hover moves are ignored.
    /// </summary>
    uint? _capturedPointerId;
    /// <summary>
    /// Window coordinates, not control coordinates, so the slide offsets stay measured from the
    /// same origin even if the control is re-laid out mid-gesture.
    /// </summary>
    Point _downPoint;
    /// <summary>
    /// Keeps the hover handlers from overwriting the recording fill while a gesture is active here.
    /// </summary>
    bool _holdingVisual;

    /// <summary>Fires whenever this control is about to start a memo gesture.
    /// Each composer owns its memo controller, so the page clears its sibling
    /// before forwarding the gesture; its own controller retains the active
    /// recording through stacked mode switches or rapid mic clicks.</summary>
    public event Action? BeforeRecordStart;

    public MemoMicControl(
        Func<MemoController?> controller,
        Func<MemoTarget?> target,
        Func<double> composerWidth,
        Func<bool> keyboardUp)
    {
        _controller = controller;
        _target = target;
        _composerWidth = composerWidth;
        _keyboardUp = keyboardUp;

        Width = 34;
        Height = 34;
        HorizontalAlignment = HorizontalAlignment.Center;
        VerticalAlignment = VerticalAlignment.Center;
        HorizontalContentAlignment = HorizontalAlignment.Stretch;
        VerticalContentAlignment = VerticalAlignment.Stretch;
        // A tab stop lets keyboard users reach the Enter/Space shortcut.
        IsTabStop = true;
        UseSystemFocusVisuals = true;

        _icon = new FontIcon
        {
            Glyph = "\uE720", // Microphone
            FontSize = 15,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            Foreground = ThemeBrushes.Get("TextFillColorSecondaryBrush"),
        };
        _circle = new Border
        {
            Width = 34,
            Height = 34,
            CornerRadius = new CornerRadius(17),
            Background = new SolidColorBrush(Colors.Transparent),
            Child = _icon,
        };
        Content = _circle;

        AutomationProperties.SetAutomationId(this, AutomationId);
        AutomationProperties.SetName(this, "Record Voice Memo");
        ToolTipService.SetToolTip(this, "Hold to record a voice memo, or click to record hands-free");

        PointerEntered += OnPointerEntered;
        PointerExited += OnPointerExited;
        PointerPressed += OnPointerPressed;
        PointerMoved += OnPointerMoved;
        PointerReleased += OnPointerReleased;
        PointerCanceled += OnPointerCanceled;
        PointerCaptureLost += OnPointerCaptureLost;
        KeyDown += OnKeyDown;
    }

    /// <summary>Refresh the button's visual to reflect the current gesture
    /// state (hover-driven backing vs. recording-driven fill). Called by the
    /// page after every render, including the per-tick explore-anchor render.</summary>
    public void UpdateVisual(MemoGestureState state, bool activeHere)
    {
        // The `or` pattern applies only to Phase, so this is activeHere && (Holding or Locked).
        _holdingVisual = activeHere && state.Phase is MemoPhase.Holding or MemoPhase.Locked;
        if (_holdingVisual)
        {
            _circle.Background = ThemeBrushes.Get(state.CancelArmed
                ? "SystemFillColorCriticalBrush"
                : "AccentFillColorDefaultBrush");
            _icon.Foreground = ThemeBrushes.Get("TextOnAccentFillColorPrimaryBrush");
            _icon.Glyph = state.LockNear ? "\uE72E" : "\uE720"; // Lock : Microphone
        }
        else
        {
            _circle.Background = new SolidColorBrush(Colors.Transparent);
            _icon.Foreground = ThemeBrushes.Get("TextFillColorSecondaryBrush");
            _icon.Glyph = "\uE720";
        }
    }

    void OnPointerEntered(object sender, PointerRoutedEventArgs e)
    {
        if (!_holdingVisual) _circle.Background = ThemeBrushes.Get("SubtleFillColorSecondaryBrush");
    }

    void OnPointerExited(object sender, PointerRoutedEventArgs e)
    {
        if (!_holdingVisual) _circle.Background = new SolidColorBrush(Colors.Transparent);
    }

    void OnPointerPressed(object sender, PointerRoutedEventArgs e)
    {
        // Only primary button on mouse; any touch/pen contact counts.
        if (!e.GetCurrentPoint(this).Properties.IsLeftButtonPressed
            && e.Pointer.PointerDeviceType == Microsoft.UI.Input.PointerDeviceType.Mouse)
        {
            return;
        }
        // With no controller or target, the press is left unhandled and nothing is captured.
        if (_controller() is not { } controller || _target() is not { } target) return;

        // Raised before MemoDown, so the page can clear the sibling composer's controller before
        // this one starts.
        BeforeRecordStart?.Invoke();
        _downPoint = e.GetCurrentPoint(null).Position;
        _capturedPointerId = e.Pointer.PointerId;
        CapturePointer(e.Pointer);
        e.Handled = true;

        // The controller always receives at least 220. A composer measured at 150 (or 0 before
        // layout) is passed as 220.
        var composerWidth = Math.Max(220, _composerWidth());
        controller.MemoDown(target, composerWidth, a11y: false, keyboardUp: _keyboardUp());
    }

    void OnPointerMoved(object sender, PointerRoutedEventArgs e)
    {
        // A null id never equals a real pointer id, so moves without a capture are skipped.
        if (_capturedPointerId != e.Pointer.PointerId) return;
        if (_controller() is not { } controller) return;

        var position = e.GetCurrentPoint(null).Position;
        var dx = position.X - _downPoint.X;
        var dy = position.Y - _downPoint.Y;
        controller.Input(new MemoInput.Move(dx, dy));
        e.Handled = true;
    }

    void OnPointerReleased(object sender, PointerRoutedEventArgs e)
    {
        if (_capturedPointerId != e.Pointer.PointerId) return;
        // The id is cleared before releasing capture. The capture-lost event that follows then
        // returns early and cannot turn this release into a cancel.
        _capturedPointerId = null;
        ReleasePointerCapture(e.Pointer);

        if (_controller() is { } controller)
        {
            // The release is stamped with the controller's own clock, not an input timestamp.
            controller.Input(new MemoInput.Up(controller.Now));
        }
        e.Handled = true;
    }

    void OnPointerCanceled(object sender, PointerRoutedEventArgs e)
    {
        if (_capturedPointerId != e.Pointer.PointerId) return;
        _capturedPointerId = null;
        ReleasePointerCapture(e.Pointer);

        if (_controller() is { } controller) controller.Input(new MemoInput.PointerCancel());
        e.Handled = true;
    }

    void OnPointerCaptureLost(object sender, PointerRoutedEventArgs e)
    {
        // Release and cancel have already cleared the id, so this only acts on a capture lost by
        // other means.
        if (_capturedPointerId != e.Pointer.PointerId) return;
        _capturedPointerId = null;
        // A lost capture without an explicit up/cancel (e.g. the window deactivated)
        // must cancel rather than silently send a recording the user never confirmed.
        if (_controller() is { } controller && controller.State.Phase is MemoPhase.Holding or MemoPhase.Locked)
        {
            controller.Input(new MemoInput.PointerCancel());
        }
    }

    void OnKeyDown(object sender, KeyRoutedEventArgs e)
    {
        // Space/Enter starts a hands-free recording -- the keyboard equivalent
        // of a click.
        if (e.Key is not (VirtualKey.Enter or VirtualKey.Space)) return;
        if (_controller() is not { } controller || _target() is not { } target) return;

        BeforeRecordStart?.Invoke();
        var composerWidth = Math.Max(220, _composerWidth());
        // The keyboard start passes no down point and takes no pointer capture, so no slide
        // offsets reach the controller. Handling the key keeps Enter/Space from also reaching
        // other handlers.
        controller.MemoDown(target, composerWidth, a11y: true, keyboardUp: _keyboardUp());
        e.Handled = true;
    }
}
