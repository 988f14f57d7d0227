namespace Taltedex.Core.Screen;

using System;

public sealed partial class ScreenStageState {
    /// <summary>
    /// The frame ticks hold only a weak reference, so the link never keeps the stage alive. Once
    /// the stage is collected, the next tick disposes the link.
    /// </summary>
    private sealed class WeakTarget {
        private readonly WeakReference<ScreenStageState> _stage;
        public WeakTarget(ScreenStageState stage) {
            _stage = new WeakReference<ScreenStageState>(stage);
        }
        public IScreenFrameLink? Link { get; set; }
        public void Tick() {
            if (_stage.TryGetTarget(out var s)) s.FlushMove();
            else { Link?.Dispose(); Link = null; }
        }
    }
    public Action<byte, int, int>? OnPointer { get; set; }
    public (int, int) Framebuffer { get; private set; }
    public (int, int) PointerPixel { get; set; }
    public byte Held { get; set; }
    public bool HasPicture => _picture != null;
    /// <summary>
    /// A 16:10 shape stands in until a frame with a height arrives.
    /// </summary>
    public double Aspect => Framebuffer.Item2 > 0 ? (double)Framebuffer.Item1 / Framebuffer.Item2 : 16.0 / 10.0;

    public bool Control {
        get => _control;
        set {
            if (value == _control) return;
            _control = value;
            // Giving up control also drops every contact and releases every held button.
            if (value) _gesture.ResetPointer(); else DropTouches();
        }
    }

    public bool Dimmed { get; set; }
    // While covered, contacts and wheels are ignored.
    public bool Covered { get; set; }

    public void Show(byte[] picture, int width, int height) {
        // The size check runs before the frame is replaced, so the pointer is clamped only when
        // the size really changes.
        var resized = width != Framebuffer.Item1 || height != Framebuffer.Item2;
        _picture = picture;
        Framebuffer = (width, height);
        if (resized) FramebufferResized();
    }

    /// <summary>Drops all input and releases every held button.</summary>
    public void DropTouches() { DropInput(); _movePending = false; _moveLink?.Dispose(); _moveLink = null; Held = 0; }

    // Motion is sent once per frame tick, however many motion events arrived.
    public void ScheduleMove() {
        _movePending = true;
        if (_moveLink == null) {
            var target = new WeakTarget(this);
            // The link is created once and then only paused and resumed.
            _moveLink = _ticks.Start(target.Tick);
            target.Link = _moveLink;
        }
        _moveLink.Paused = false;
    }

    // A press and a release are events of their own and go out at once.
    public void SendPosition() {
        _movePending = false;
        Send(Held);
    }

    public void Send(byte mask) {
        // Without control or a frame, nothing reaches the remote, not even a release.
        if (!Control || Framebuffer.Item1 <= 0) return;
        OnPointer?.Invoke(mask, PointerPixel.Item1, PointerPixel.Item2);
    }

    // The link pauses between fires; a pending move goes out now.
    void FlushMove() {
        // Pause first, so the link idles until the next move is scheduled.
        if (_moveLink is { } l) l.Paused = true;
        if (!_movePending) return;
        SendPosition();
    }
}
