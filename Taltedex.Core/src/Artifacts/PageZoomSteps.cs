namespace Taltedex.Core.Artifacts;

/// <summary>
/// The zoom steps a page preview moves through, and how a zoomed page is placed: laid out at the
/// area divided by the scale, then drawn scaled, so it fills the area at every step.
/// </summary>
public static class PageZoomSteps
{
    public static readonly int[] Percents = [50, 67, 75, 80, 90, 100, 110, 125, 150, 175, 200, 250, 300];

    /// <summary>The next step up (+1) or down (-1) from a level; 0 goes back to 100%.</summary>
    public static int Next(int percent, int step)
    {
        if (step == 0) return 100;
        if (step > 0) return Percents.FirstOrDefault(p => p > percent, Percents[^1]);
        return Percents.LastOrDefault(p => p < percent, Percents[0]);
    }

    public static (double Width, double Height, double Scale) Place(double width, double height, int percent)
    {
        var scale = Math.Clamp(percent, Percents[0], Percents[^1]) / 100.0;
        return (Math.Max(0, width) / scale, Math.Max(0, height) / scale, scale);
    }
}

/// <summary>The zoom keys with Ctrl, as virtual-key codes: plus and minus (main row and keypad)
/// and 0 to reset.</summary>
public static class PageZoomKeys
{
    public static readonly IReadOnlyList<(int Key, int Step)> All =
        [(187, 1), (107, 1), (189, -1), (109, -1), (48, 0), (96, 0)];
}

/// <summary>The one zoom level every page preview shares, so a step in one window applies to all.</summary>
public static class PageZoomShared
{
    public static readonly ZoomLevel Level = new();

    public sealed class ZoomLevel
    {
        readonly List<Action<int>> _watchers = [];

        public int Percent { get; private set; } = 100;

        public void Change(int step) => Set(PageZoomSteps.Next(Percent, step));

        public void Set(int percent)
        {
            if (percent == Percent) return;
            Percent = percent;
            Action<int>[] now;
            lock (_watchers) now = [.. _watchers];
            foreach (var watch in now) watch(percent);
        }

        /// <summary>Calls <paramref name="changed"/> on every change until the result is disposed.</summary>
        public IDisposable Watch(Action<int> changed)
        {
            lock (_watchers) _watchers.Add(changed);
            return new Unwatch(() => { lock (_watchers) _watchers.Remove(changed); });
        }

        sealed class Unwatch(Action undo) : IDisposable
        {
            Action? _undo = undo;
            public void Dispose() { _undo?.Invoke(); _undo = null; }
        }
    }
}
