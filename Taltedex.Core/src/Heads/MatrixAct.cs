/*
 * Turns a bot mood and a head design into an animation plan. Make picks the accent effect and the
 * resting pose, and Pose reduces a continuous body and eye state to discrete eye offsets, blink
 * and roundness. Frames and SampleFrames walk a FaceLoop: the first keeps only pose changes, and
 * the second produces every sample with wobble and glint. A Failed mood opens both with a fixed
 * glitch run. Poses and FaceCells gather every pose and lit cell the act can show, and
 * TypingLines, RainStreaks and SparkleCells place seeded extras on a 20-wide grid.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Taltedex.Core.Heads;

public sealed record MatrixAct
(
    BotMood Mood,
    MatrixDesign Design,
    IReadOnlyList<FaceClip> Clips,
    MatrixActEffect? Effect,
    MatrixActPose Still
)
{
    public const double StopLength = 1.0;
    public const double LineLength = 1.4;
    public const double TypingPause = 0.4;
    /// <summary>
    /// The seven entries of Glitches, at 0.07 each, span 0.49 of loop time at the start of a Failed
    /// act.
    /// </summary>
    public const double GlitchLength = 0.07;
    public const double ElasticSquashScale = 0.38;
    public const double ElasticLeanScale = 0.36;

    /// <summary>
    /// Glitch codes in playing order, each shown with centred eyes and fully closed lids (blink 2).
    /// </summary>
    public static readonly int[] Glitches = [1, 2, 0, 3, 0, 4, 1];

    public bool Once => Mood.IsOnce();
    public bool RimOnly => Effect == MatrixActEffect.Orbit;

    public static IReadOnlyList<P> Stops
        => FaceRoutines.Stops;

    public static MatrixAct Make(BotMood mood, MatrixDesign design)
    {
        var effect = mood switch
        {
            BotMood.Thinking => MatrixActEffect.Orbit,
            BotMood.Reading => MatrixActEffect.Scan,
            BotMood.Searching => MatrixActEffect.Radar,
            BotMood.Running => MatrixActEffect.Rain,
            BotMood.Writing => MatrixActEffect.Typing,
            BotMood.Browsing => MatrixActEffect.Pointer,
            BotMood.Messaging => MatrixActEffect.Waves,
            BotMood.Making => MatrixActEffect.Sparkle,
            BotMood.Replying => MatrixActEffect.Pulse,
            BotMood.Asking => MatrixActEffect.Flash,
            BotMood.Done => MatrixActEffect.Burst,
            BotMood.Failed => MatrixActEffect.Flicker,
            _ => MatrixActEffect.Orbit
        };
        // The still pose uses the rest body, so only the mood's still eyes shape it.
        var still = Pose(FaceBody.Rest, FaceRoutines.Still(mood, design.Facing), design);
        return new MatrixAct(mood, design, FaceRoutines.Clips(mood, design.Facing), effect, still);
    }

    public static MatrixActPose Pose(FaceBody body, FaceEyes eyes, MatrixDesign design)
    {
        // Body turn and tip nudge the eye offset before thresholds bucket it. For example, eyes.X
        // 0.1 with Turn 11 gives dx 0.6, so side is 1, while any |dx| below 0.32 gives 0.
        var dx = eyes.X + body.Turn / 22.0;
        var dy = eyes.Y + body.Tip / 28.0;
        var side = dx >= 1.15 ? 2
            : dx >= 0.32 ? 1
            : dx <= -1.15 ? -2
            : dx <= -0.32 ? -1
            : 0;
        // The downward threshold uses 0.32, the same as the sideways buckets.
        var floor = dy <= -1.15 ? -2 : dy <= -0.32 ? -1 : dy >= 0.32 ? 1 : 0;
        var blink = eyes.Lids >= 0.72 ? 2 : eyes.Lids >= 0.24 ? 1 : 0;
        // Eyes are round only when fully open and not at floor -2, so wide eyes during a blink
        // stay flat.
        var round = blink == 0 && floor >= -1 && eyes.Wide >= 0.45;
        return new MatrixActPose(side, floor, blink, round, 0);
    }

    // One entry per change of pose.
    public List<(double At, MatrixActPose Pose)> Frames(FaceLoop loop)
    {
        var frames = new List<(double At, MatrixActPose Pose)>();
        if (Mood == BotMood.Failed)
        {
            for (var index = 0; index < Glitches.Length; index++)
            {
                // Glitch frames sit at 0, 0.07, 0.14 and so on, ahead of any sampled pose.
                frames.Add((index * GlitchLength,
                    new MatrixActPose(0, 0, 2, false, Glitches[index])));
            }
        }

        // Samples before the glitch run ends are dropped; the value -1 lets every sample through
        // when there is no glitch.
        var end = frames.Count == 0 ? -1.0 : Glitches.Length * GlitchLength;
        foreach (var sample in loop.Samples(30))
        {
            // A sample at the period itself would repeat the next cycle's first moment, so it is
            // skipped.
            if (sample.At < end || sample.At >= loop.Period - 1e-9)
            {
                continue;
            }

            var pose = Pose(sample.Body, sample.Eyes, Design);
            // Consecutive equal poses collapse into one entry, so the list holds only change
            // points.
            if (frames.Count == 0 || frames[^1].Pose != pose)
            {
                frames.Add((sample.At, pose));
            }
        }

        return frames;
    }

    // Samples at the given rate with scaled follow-through; looping acts end on their first frame.
    public List<MatrixActFrame> SampleFrames(FaceLoop loop, double rate = 60)
    {
        var once = Once;
        var raw = loop.SoftSamples(once, rate);
        if (raw.Count == 0)
        {
            return new List<MatrixActFrame>();
        }

        // Follow-through is computed over the whole raw list, so jelly lines up one-to-one with
        // raw by index.
        var jelly = FaceJelly.Follow(raw, loop.Period, once);
        var glitchEnd = Mood == BotMood.Failed ? Glitches.Length * GlitchLength : -1.0;
        var result = new List<MatrixActFrame>(raw.Count);
        for (var index = 0; index < raw.Count; index++)
        {
            var sample = raw[index];
            MatrixActPose pose;
            if (Mood == BotMood.Failed && sample.At < glitchEnd)
            {
                // For example, At 0.15 gives 0.15 / 0.07 ≈ 2.14, which truncates to index 2. The
                // clamp keeps boundary values inside the array.
                var glitch = (int)Math.Clamp(sample.At / GlitchLength, 0, Glitches.Length - 1);
                pose = new MatrixActPose(0, 0, 2, false, Glitches[glitch]);
            }
            else
            {
                pose = Pose(sample.Body, sample.Eyes, Design);
            }

            var organic = jelly[index];
            // Raw squash and lean are damped to 38% and 36% for the LED face.
            var elastic = new FaceJelly(
                organic.Squash * ElasticSquashScale,
                organic.Lean * ElasticLeanScale);
            result.Add(new MatrixActFrame(sample.At, pose, sample.Body, elastic,
                MatrixGlintFrame.For(sample.Body, Design.Facing)));
        }

        // For a loop, the last frame takes the first frame's pose, wobble and glint, so the wrap
        // shows no jump; its time and body stay its own.
        if (!once && result.Count > 1)
        {
            var first = result[0];
            var last = result[^1];
            result[^1] = last with { Pose = first.Pose, Elastic = first.Elastic, Glint = first.Glint };
        }

        return result;
    }

    public List<MatrixActPose> Poses
    {
        get
        {
            // The set drops duplicates while the list keeps first-seen order: glitch poses, then
            // clip poses at the times from Times(30), then the still pose.
            var seen = new HashSet<MatrixActPose>();
            var list = new List<MatrixActPose>();

            void add(MatrixActPose p)
            {
                if (seen.Add(p)) list.Add(p);
            }

            if (Mood == BotMood.Failed)
            {
                foreach (var glitch in Glitches)
                    add(new MatrixActPose(0, 0, 2, false, glitch));
            }

            foreach (var clip in Clips)
            {
                foreach (var time in clip.Times(30))
                    add(Pose(clip.BodyAt(time), clip.EyesAt(time), Design));
            }

            add(Still);
            return list;
        }
    }

    public HashSet<Cell> FaceCells(MatrixDesign design)
    {
        var cells = new HashSet<Cell>();
        foreach (var pose in Poses)
        {
            foreach (var key in MatrixActSvg.FaceLeds(design, pose).Keys) cells.Add(key);
        }

        // Cells of MatrixHead's rest face are always added, whatever poses the act has.
        foreach (var key in MatrixHead.FaceLeds(design, MatrixPose.Rest).Keys) cells.Add(key);
        return cells;
    }

    // Up to two rows below the eyes, inset two cells from the lit edges. Short faces get
    // no row.
    public static List<(int Row, int Left, int Right)> TypingLines(MatrixDesign design)
    {
        var leds = MatrixHead.Leds(design);
        var face = MatrixHead.FaceLeds(design, MatrixPose.Rest);
        var eyeRows = face
            .Where(kv => kv.Value != MatrixDotKind.Blush)
            .Select(kv => kv.Key.Row)
            .ToList();
        // Blush dots are ignored when finding the top eye row; with no eye dots, the top eye row
        // defaults to 10.
        var topEye = eyeRows.Count > 0 ? eyeRows.Min() : 10;
        // Takes the lowest face row within three rows of the top eye, or the top eye row when none
        // qualifies; typing starts three rows below it.
        var afterEyes = face.Keys.Where(c => c.Row <= topEye + 3).Select(c => c.Row).DefaultIfEmpty(topEye).Max();
        var lines = new List<(int, int, int)>(2);
        var row = afterEyes + 3;
        // Scanning stops before row 19, and at most two lines are found.
        while (lines.Count < 2 && row < 19)
        {
            var first = -1;
            var last = -1;
            for (var col = 0; col < MatrixHead.Grid; col++)
            {
                if (!leds[row][col])
                {
                    continue;
                }

                if (first < 0)
                {
                    first = col;
                }

                last = col;
            }

            // A row qualifies when trimming two cells on each side still leaves a run. For
            // example, lit columns 3 to 9 give 9 - 3 - 2 = 4, so the line spans columns 5 to 7,
            // while columns 3 to 8 are skipped.
            if (first >= 0 && last - first - 2 >= 4)
            {
                lines.Add((row, first + 2, last - 2));
                // Skipping an extra row leaves a one-row gap between the two lines.
                row += 2;
            }
            else
            {
                row++;
            }
        }

        return lines;
    }

    public static List<(int Col, int HeadStart, int Length)> RainStreaks(int seed, int streaks)
    {
        const int cols = 20;
        var dice = new MatrixActDice(seed);
        var order = Enumerable.Range(0, cols).ToArray();
        // Fisher–Yates shuffle of the 20 columns, driven by the seeded dice, so the same seed
        // gives the same order.
        for (var index = order.Length - 1; index >= 0; index--)
        {
            var other = dice.NextInt(0, index + 1);
            (order[index], order[other]) = (order[other], order[index]);
        }

        var result = new List<(int, int, int)>(streaks);
        for (var index = 0; index < streaks; index++)
        {
            // Streaks take distinct columns until all 20 are used, then reuse the shuffled order
            // from its start.
            var col = order[index % cols];
            var start = dice.NextInt(0, cols);
            // Start is 0 to 19 and length is 3 to 7. Both are drawn per streak after the shuffle,
            // so raising the streak count leaves earlier streaks unchanged.
            var length = dice.NextInt(3, 8);
            result.Add((col, start, length));
        }

        return result;
    }

    public static List<Cell> SparkleCells(
        MatrixDesign design,
        HashSet<Cell> skip,
        int seed,
        int count)
    {
        const int cols = 20;
        var leds = MatrixHead.Leds(design);
        var pool = new List<Cell>();
        // Rows and columns both run 0 to 19; the pool is every lit cell not in skip, taken row by
        // row.
        for (var rowIndex = 0; rowIndex < cols; rowIndex++)
        for (var colIndex = 0; colIndex < cols; colIndex++)
        {
            if (leds[rowIndex][colIndex] && !skip.Contains(new Cell(colIndex, rowIndex)))
            {
                pool.Add(new Cell(colIndex, rowIndex));
            }
        }

        // With nothing to pick from, an empty list is returned whatever count is.
        if (pool.Count == 0)
        {
            return new List<Cell>();
        }

        var dice = new MatrixActDice(seed);
        var picks = new List<Cell>(count);
        for (var index = 0; index < count; index++)
        {
            // Picks are drawn with replacement, so one cell can appear more than once, and the
            // same seed repeats the same picks.
            picks.Add(pool[dice.NextInt(0, pool.Count)]);
        }

        return picks;
    }
}
