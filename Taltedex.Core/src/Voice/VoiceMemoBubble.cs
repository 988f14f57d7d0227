/*
 * Builds what a voice-memo bubble draws from: bar heights from stored peaks, a speed label, clock
 * text, progress and words. Snapshot reads playback state from the player and peak data from the
 * shape store, and either may be null. It uses the player's duration only when this memo is
 * current and that duration is positive, otherwise the stored shape's length. Other helpers map a
 * speed to a label and a position to a fraction.
 */
using System;
using System.Collections.Generic;

namespace Taltedex.Core.Voice;

public sealed record MemoBubbleSnapshot(
    VoiceMemo Memo,
    MemoPlayState PlayState,
    bool LoadFailed,
    double DurationSeconds,
    double CurrentTimeSeconds,
    double Progress,
    double Speed,
    string SpeedLabel,
    string ClockText,
    string WordsText,
    IReadOnlyList<double> Peaks,
    bool HasPeaks);

// Pure voice-memo bubble surface: bar profile, speed label, seek step and the
// snapshot the bubble view paints from.
public static class MemoBubbleLayout
{
    public const int BarCount = 48;
    public const double SeekStepSeconds = 5d;

    /// <summary>
    /// Speeds snap to labels: 1.9 and up reads 2×, 1.4 up to 1.9 reads 1.5×, anything lower 1×.
    /// </summary>
    public static string SpeedLabel(double speed) =>
        speed >= 1.9 ? "2×" : speed >= 1.4 ? "1.5×" : "1×";

    public static double[] BarHeights(IReadOnlyList<double> peaks, int count = BarCount, double minHeight = 3d, double maxHeight = 24d)
    {
        var barCount = Math.Max(1, count);
        var heights = new double[barCount];
        // With no peaks every bar sits 2 above the floor, giving a flat placeholder profile.
        if (peaks == null || peaks.Count == 0)
        {
            for (var i = 0; i < barCount; i++)
            {
                heights[i] = minHeight + 2d;
            }

            return heights;
        }

        var range = Math.Max(0d, maxHeight - minHeight);
        for (var i = 0; i < barCount; i++)
        {
            // Samples peaks evenly by integer division: 96 peaks over 48 bars read indices 0, 2,
            // 4, and so on, while fewer peaks than bars repeat values.
            var index = i * peaks.Count / barCount;
            // The 0.72 exponent lifts quiet peaks, so 0.25 becomes about 0.37.
            var shaped = Math.Pow(Math.Clamp(peaks[Math.Min(index, peaks.Count - 1)], 0d, 1d), 0.72);
            heights[i] = Math.Round(minHeight + shaped * range, 2);
        }

        return heights;
    }

    public static MemoBubbleSnapshot Snapshot(VoiceMemo memo, MemoPlayer player, MemoShapeStore shapes, bool pending, bool sendFailed)
    {
        var state = player?.StateOf(memo.Path) ?? MemoPlayState.Idle;
        var loadFailed = player?.Failed.Contains(memo.Path) == true || MemoLoadFailures.Contains(memo.Path);
        var shape = shapes?.Shape(memo.Path);
        var duration = player != null && player.IsCurrent(memo.Path) && player.Duration > 0d
            ? player.Duration
            : shape?.Seconds ?? 0d;
        var current = player?.CurrentTime(memo.Path) ?? 0d;
        var progress = duration > 0d ? Math.Clamp(current / duration, 0d, 1d) : 0d;
        var speed = player?.Speed ?? 1d;
        var isActive = state is MemoPlayState.Playing or MemoPlayState.Paused;
        // While playing or paused, the clock is built from the remaining time, otherwise from the
        // whole duration; with no known duration it reads 0:00.
        var clock = isActive && duration > 0d
            ? MemoPolicy.Length(Math.Max(0d, duration - current))
            : duration > 0d ? MemoPolicy.Total(duration) : "0:00";
        var words = MemoText.BubbleWords(memo, pending, sendFailed);
        IReadOnlyList<double> peaks = shape?.Peaks ?? Array.Empty<double>();
        return new MemoBubbleSnapshot(memo, state, loadFailed, duration, current, progress, speed, SpeedLabel(speed), clock, words, peaks, peaks.Count > 0);
    }

    /// <summary>
    /// Converts a position across a width into a 0–1 fraction; a zero or negative width gives 0
    /// instead of dividing by it.
    /// </summary>
    public static double ClampFraction(double x, double width) =>
        width <= 0d ? 0d : Math.Clamp(x / width, 0d, 1d);
}
