using Taltedex.Core.Screen;
using Microsoft.UI.Xaml.Media;

namespace IxdaZo.Features.Screen;

/// <summary>
/// The WinUI <see cref="IScreenFrameTicks"/>: a link ticks once per composition frame
/// (<see cref="CompositionTarget.Rendering"/>) while it is not paused, and unhooks when disposed.
/// </summary>
internal sealed class RenderingFrameTicks : IScreenFrameTicks
{
    public static readonly RenderingFrameTicks Instance = new();

    public IScreenFrameLink Start(Action tick) => new Link(tick);

    private sealed class Link : IScreenFrameLink
    {
        private readonly Action _tick;
        private bool _hooked;
        private bool _paused;

        public Link(Action tick)
        {
            _tick = tick;
            Hook(true);
        }

        public bool Paused
        {
            get => _paused;
            set { _paused = value; Hook(!value); }
        }

        public void Dispose() { _paused = true; Hook(false); }

        private void Hook(bool on)
        {
            if (on == _hooked) return;
            _hooked = on;
            if (on) CompositionTarget.Rendering += OnRendering;
            else CompositionTarget.Rendering -= OnRendering;
        }

        private void OnRendering(object? sender, object e)
        {
            if (!_paused) _tick();
        }
    }
}
