/*
 * Builds the timed face clips for each activity mood and the resting eye pose for each. Clips
 * normalises the facing to ±1 and sends it to one builder per mood. Each builder seeds FaceScript
 * instances with a body and eye pose and queues body moves and eye looks at absolute start times,
 * each with a duration and an easing. It then cuts each script into a clip of fixed length.
 * Multiplying a sideways value (Turn, Roll, X, Tilt) by f mirrors it, and unmultiplied values stay
 * the same on both sides. Hop and Nod read script.Now and offset from it, so where they are called
 * in a sequence changes what they do.
 */
namespace Taltedex.Core.Heads;

using System.Collections.Generic;

/// Authored clips per mood, mirrored by the side the face is on.
public static class FaceRoutines
{
    /// <summary>
    /// Length of one browsing beat: stop i starts at i * StopLength, so the four stops make a
    /// 4.0-long clip.
    /// </summary>
    public const double StopLength = 1.0;
    /// <summary>
    /// Length of one written line in Writing. Two lines give end = 2.8, and the first line's snap
    /// back starts at LineLength - 0.11 = 1.29 so that it finishes exactly when the second line
    /// starts.
    /// </summary>
    public const double LineLength = 1.4;
    /// <summary>
    /// Pads each Writing clip past its last line (2.8 + 0.4 = 3.2). Hop also uses it as the time
    /// from crouch to landing.
    /// </summary>
    public const double TypingPause = 0.4;

    /// Screen points the face looks at while browsing.
    public static readonly IReadOnlyList<P> Stops =
    [
        new P(0.30, 0.68), new P(0.72, 0.40), new P(0.60, 0.74), new P(0.34, 0.36),
    ];

    /// <summary>
    /// Maps a screen point in 0..1 to an offset around the centre, scaled by 2.6, so screen edges
    /// give ±1.3. For stop (0.30, 0.68): gx = -0.52, gy = 0.468, so Turn = -9.36 with turn 18, Roll
    /// = -2.34 at the default 4.5, Tip = 6.084, and the eyes go to (-0.52, 0.468). The same gx
    /// drives both body and eyes, which keeps the head and gaze pointing the same way.
    /// </summary>
    internal static (FaceBody Body, FaceEyes Eyes) StopGaze(P stop, double turn, double rollScale = 4.5)
    {
        var gx = (stop.X - 0.5) * 2.6;
        var gy = (stop.Y - 0.5) * 2.6;
        return (new FaceBody(Roll: gx * rollScale, Turn: gx * turn, Tip: gy * 13),
                new FaceEyes(X: gx, Y: gy));
    }

    /// <summary>
    /// Returns the builder's clips for a mood. Any BotMood value not listed falls back to the
    /// Thinking clips.
    /// </summary>
    public static IReadOnlyList<FaceClip> Clips(BotMood mood, int facing)
    {
        // Only the sign of facing matters, and zero counts as the positive side.
        var f = facing < 0 ? -1.0 : 1.0;
        return mood switch
        {
            BotMood.Thinking => Thinking(f),
            BotMood.Reading => Reading(),
            BotMood.Searching => Searching(f),
            BotMood.Running => Running(f),
            BotMood.Writing => Writing(f),
            BotMood.Browsing => Browsing(),
            BotMood.Messaging => Messaging(f),
            BotMood.Making => Making(f),
            BotMood.Replying => Replying(f),
            BotMood.Asking => Asking(f),
            BotMood.Done => Done(f),
            BotMood.Failed => Failed(f),
            _ => Thinking(f),
        };
    }

    /// Resting eye pose for a mood.
    public static FaceEyes Still(BotMood mood, int facing) => mood switch
    {
        BotMood.Done => new FaceEyes(Y: -0.6),
        BotMood.Failed => new FaceEyes(Y: 0.5, Lids: 0.45),
        _ => Clips(mood, facing)[0].First.Eyes,
    };

    /// One hop from the current pose: squash, rise, land, settle.
    private static double Hop(FaceScript script, double at, double height, double roll = 0)
    {
        // Read once before anything is queued, so every step below offsets from the same starting
        // pose, not from one another.
        var from = script.Now;
        // The crouch takes 0.10, the rise 0.16 from at + 0.10, and the drop 0.14 from at + 0.26,
        // landing at at + 0.40 (TypingPause). Squash alternates +0.08, -0.07, +0.075 around the
        // start value to give the squash-and-stretch.
        script.Move(at, 0.10, body => body with { Squash = from.Squash + 0.08, Y = from.Y + 0.012 });
        // Y goes to from.Y - height. The roll offset is applied only during the rise, and the drop
        // puts Roll back to from.Roll.
        script.Move(at + 0.10, 0.16, FaceEase.Rise,
            body => body with { Y = from.Y - height, Squash = from.Squash - 0.07, Roll = from.Roll + roll });
        script.Move(at + 0.26, 0.14, FaceEase.Drop,
            body => body with { Y = from.Y + 0.008, Squash = from.Squash + 0.075, Roll = from.Roll });
        // Springs back to the exact captured pose over 0.22, so the hop ends where it began, at at
        // + 0.62.
        script.MoveTo(at + TypingPause, 0.22, from, FaceEase.Spring);
        // Returns the landing time, which Asking passes to Mark. For example, a hop at 0.75
        // returns 1.15.
        return at + TypingPause;
    }

    /// A nod over whatever pose is live.
    private static void Nod(FaceScript script, double at, double depth = 11)
    {
        // Taken before queuing, so the dip adds depth to whatever Tip the script reports at the
        // call. Calling Nod after a turn nods from the turned pose.
        var from = script.Now;
        script.Move(at, 0.15, FaceEase.Snappy,
            body => body with { Tip = from.Tip + depth, Y = from.Y + 0.016, Squash = from.Squash + 0.03 });
        // The return starts the moment the 0.15 dip ends. The whole nod therefore spans 0.5, and
        // the Mark sits at the bottom of the dip.
        script.MoveTo(at + 0.15, 0.35, from, FaceEase.Spring);
        script.Mark(at + 0.15);
    }

    /// <summary>
    /// Four variants that rest with the head turned toward the facing side and the eyes up (Y
    /// -0.85). In each one the eyes move a beat before the body, and every move finishes before the
    /// clip ends; for example, a's last move ends at 3.35 + 1.3 = 4.65, inside 5.2.
    /// </summary>
    private static FaceClip[] Thinking(double f)
    {
        var body = new FaceBody(Roll: 5 * f, Turn: 14 * f, Tip: -8);
        var gaze = new FaceEyes(X: 0.65 * f, Y: -0.85);
        var a = new FaceScript(body, gaze);
        // The eyes cross to the opposite side 0.1 before the body follows with a slow 1.25 turn,
        // and both return in the same order.
        a.Look(0.85, 0.22, FaceEase.Snappy,
            eye => eye with { X = -0.75 * f, Y = -0.95, Tilt = -0.25 * f });
        a.Move(0.95, 1.25, b => b with { Turn = -18 * f, Roll = -6 * f, Tip = -10, X = -0.015 * f });
        a.Blink(2.55);
        a.LookTo(3.25, 0.25, gaze, FaceEase.Snappy);
        a.MoveTo(3.35, 1.3, body);

        var b = new FaceScript(body, gaze);
        // Sinks with lids half shut, then the eyes open at 1.72 just before the body rises at
        // 1.75. The bouncy return starts after the Mark at 1.95.
        b.Move(0.45, 0.48, v => v with { Tip = 6, Squash = 0.055, Y = 0.018, Turn = 6 * f, Roll = -2 * f });
        b.Look(0.45, 0.26, eye => eye with { Lids = 0.55, Y = 0.18, X = 0.25 * f, Tilt = 0.45 * f });
        b.Move(1.75, 0.24, FaceEase.Rise,
            body => body with { Tip = -13, Squash = -0.08, Y = -0.048, Turn = 0, Roll = 3 * f });
        b.Look(1.72, 0.12, FaceEase.Snappy, eye => eye with { Lids = 0, Wide = 0.45, X = 0, Y = 0.1 });
        b.Mark(1.95);
        b.MoveTo(2.05, 0.55, body, FaceEase.Bouncy);
        b.LookTo(2.55, 0.22, gaze);
        b.DoubleBlink(3.35);

        var c = new FaceScript(body, gaze);
        // Two glances, first opposite then toward the facing side. Each look leads its spring move
        // by 0.05.
        c.Look(0.4, 0.12, FaceEase.Snappy, eye => eye with { X = -0.65 * f, Y = -1, Wide = 0.2 });
        c.Move(0.45, 0.52, FaceEase.Spring, body => body with { Turn = -10 * f, Roll = -3 * f, Tip = -11 });
        c.Look(1.3, 0.12, FaceEase.Snappy, eye => eye with { X = 1 * f, Y = -0.55, Wide = 0.3 });
        c.Move(1.35, 0.52, FaceEase.Spring, body => body with { Turn = 22 * f, Roll = 7 * f, Tip = -6 });
        c.Blink(2.15);
        c.LookTo(2.65, 0.2, gaze);
        c.MoveTo(2.7, 0.9, body);

        var d = new FaceScript(body, gaze);
        // Sways roll and turn to one side, then to the other, with eye tilt following the roll's
        // sign.
        d.Look(0.35, 0.16, FaceEase.Snappy, eye => eye with { X = -0.8 * f, Y = -0.35, Tilt = -0.35 * f });
        d.Move(0.4, 0.65, FaceEase.Spring, body => body with { Roll = -10 * f, Turn = -15 * f, Tip = -3, Y = 0.01 });
        d.Look(1.5, 0.16, FaceEase.Snappy, eye => eye with { X = 0.85 * f, Y = -0.45, Tilt = 0.35 * f });
        d.Move(1.55, 0.65, FaceEase.Spring, body => body with { Roll = 10 * f, Turn = 18 * f, Tip = -5, Y = -0.01 });
        d.Blink(2.5);
        d.LookTo(2.95, 0.22, gaze);
        d.MoveTo(3.0, 0.85, body);
        // Clip lengths differ per variant, so variants that are alternated do not line up in time.
        return [a.Clip(5.2), b.Clip(4.4), c.Clip(4.0), d.Clip(4.2)];
    }

    /// <summary>
    /// Takes no facing, so every Reading clip looks the same on both sides. The rest body is built
    /// with positional arguments, and the eyes start at the left edge of the first row.
    /// </summary>
    private static FaceClip[] Reading()
    {
        var body = new FaceBody(0, 0, 0, -8, 10, 0.025);
        var gaze = new FaceEyes(X: -0.85, Y: 0.32, Lids: 0.32);

        // Three lines: sweep across, then snap back to the next row.
        var a = new FaceScript(body, gaze);
        // Each row starts 1.15 after the last. Row Y runs 0.32, 0.55, 0.78 and Tip runs 10, 12.5,
        // 15, so the head tips further for each lower row.
        for (var line = 0; line < 3; line++)
        {
            // Copies the loop counter so the queued lambdas capture this row's value. The for
            // variable is shared across iterations and would read 3 if a lambda ran after the
            // loop.
            var l = line;
            var t0 = l * 1.15;
            var rowY = 0.32 + 0.23 * l;
            // The eyes glide to the middle of the row (0.04..0.44) and then to the right edge
            // (0.48..0.88), while one 0.84 body move carries the turn across the whole row.
            a.Look(t0 + 0.04, 0.4, FaceEase.Glide, eye => eye with { X = 0.05, Y = rowY });
            a.Look(t0 + 0.48, 0.4, FaceEase.Glide, eye => eye with { X = 0.88, Y = rowY });
            a.Move(t0 + 0.04, 0.84, body => body with { Turn = 8, Tip = 10 + 2.5 * l, Roll = 2 });
            a.Mark(t0 + 0.92);
            // After the last row the eyes and Tip return to the first row (0.32, Tip 10). The
            // third row's snap therefore ends at 3.22 + 0.18 = 3.40 back on the starting row,
            // inside the 3.6 clip.
            var nextY = l < 2 ? 0.32 + 0.23 * (l + 1) : 0.32;
            var nextTip = l < 2 ? 10 + 2.5 * (l + 1) : 10.0;
            // The snap back is fast: 0.12 for the eyes and 0.18 for the body.
            a.Look(t0 + 0.92, 0.12, FaceEase.Snappy, eye => eye with { X = -0.85, Y = nextY });
            a.Move(t0 + 0.92, 0.18, FaceEase.Snappy, body => body with { Turn = -8, Tip = nextTip, Roll = 0 });
        }

        var b = new FaceScript(body, gaze);
        // Rolls away and reads one linear sweep, drops to a lower line, then nods at 2.05 from the
        // turned pose before returning at 2.95.
        b.Move(0.18, 0.46, body => body with { Turn = 0, Roll = -7, Tip = -2 });
        b.Look(0.18, 0.24, eye => eye with { X = -0.65 });
        b.Look(0.75, 0.92, FaceEase.Linear, eye => eye with { X = 0.7, Y = 0.35 });
        b.Move(0.75, 0.92, body => body with { Turn = 10, Roll = 3 });
        b.Look(1.72, 0.12, FaceEase.Snappy, eye => eye with { X = -0.55, Y = 0.65 });
        b.Move(1.72, 0.26, body => body with { Turn = -10, Roll = -3 });
        Nod(b, 2.05, depth: 8);
        b.Blink(2.6);
        b.MoveTo(2.95, 0.6, body);
        b.LookTo(2.95, 0.25, gaze);

        var c = new FaceScript(body, gaze);
        // Looks up to one side, glides down across, then flicks back up with a spring. The Mark
        // falls at 1.55, just after that flick begins.
        c.Move(0.2, 0.55, body => body with { Turn = 16, Tip = -12, Roll = 8, Y = -0.02 });
        c.Look(0.2, 0.16, FaceEase.Snappy, eye => eye with { X = 0.6, Y = -0.85, Wide = 0.35 });
        c.Look(0.65, 0.65, FaceEase.Glide, eye => eye with { X = 0.05, Y = 0.45 });
        c.Move(0.75, 0.65, body => body with { Turn = -16, Tip = 2, Roll = -8, Y = 0.015 });
        c.Look(1.45, 0.12, FaceEase.Snappy, eye => eye with { X = -0.6, Y = -0.25 });
        c.Move(1.45, 0.28, FaceEase.Spring, body => body with { Turn = 10, Tip = -10, Roll = 5, Y = -0.015 });
        c.Mark(1.55);
        c.Blink(2.1);
        c.MoveTo(2.55, 0.65, body);
        c.LookTo(2.55, 0.22, gaze);

        return [a.Clip(3.6), b.Clip(3.8), c.Clip(3.4)];
    }

    /// <summary>
    /// Variant a sweeps -28 then +28 without f, so it starts to the same screen side whatever the
    /// facing. The other variants mirror.
    /// </summary>
    private static FaceClip[] Searching(double f)
    {
        var body = new FaceBody(Tip: -3);
        var gaze = new FaceEyes(Y: -0.2);

        var a = new FaceScript(body, gaze);
        a.Look(0.18, 0.09, FaceEase.Snappy, eye => eye with { X = -1, Wide = 0.25 });
        a.Move(0.22, 0.34, FaceEase.Spring, v => v with { Turn = -28, X = -0.036, Roll = -6 });
        a.Look(1.05, 0.09, FaceEase.Snappy, eye => eye with { X = 1, Wide = 0.25 });
        a.Move(1.09, 0.42, FaceEase.Spring, v => v with { Turn = 28, X = 0.036, Roll = 6 });
        a.Blink(1.85);
        a.LookTo(2.25, 0.12, gaze, FaceEase.Snappy);
        a.MoveTo(2.3, 0.48, body);

        var b = new FaceScript(body, gaze);
        // Looks down with half-closed lids first, then scans left and right with each look 0.05
        // ahead of its turn.
        b.Move(0.25, 0.42, v => v with { Tip = 13, Y = 0.028, Squash = 0.045 });
        b.Look(0.25, 0.18, eye => eye with { Y = 0.48, Lids = 0.35 });
        b.Look(1.05, 0.12, FaceEase.Snappy, eye => eye with { X = -0.9 * f });
        b.Move(1.1, 0.36, FaceEase.Spring, v => v with { Turn = -16 * f, Roll = -3 * f });
        b.Look(1.85, 0.12, FaceEase.Snappy, eye => eye with { X = 0.9 * f });
        b.Move(1.9, 0.38, FaceEase.Spring, v => v with { Turn = 16 * f, Roll = 3 * f });
        b.LookTo(2.75, 0.18, gaze);
        b.MoveTo(2.8, 0.52, body);

        var c = new FaceScript(body, gaze);
        c.Look(0.2, 0.12, FaceEase.Snappy, eye => eye with { X = 0.8 * f, Y = -1, Wide = 0.3 });
        // Scans along the top of view: Tip stays near -15 while the turn crosses from +18f to
        // -18f.
        c.Move(0.24, 0.45, FaceEase.Spring, v => v with { Turn = 18 * f, Tip = -16, Roll = 4 * f });
        c.Look(1.1, 0.18, FaceEase.Glide, eye => eye with { X = -0.8 * f, Y = -0.95 });
        c.Move(1.15, 0.62, v => v with { Turn = -18 * f, Tip = -14, Roll = -4 * f });
        c.LookTo(2.15, 0.15, gaze);
        c.MoveTo(2.2, 0.5, body);

        var d = new FaceScript(body, gaze);
        d.Look(0.18, 0.1, FaceEase.Snappy, eye => eye with { X = -0.9 * f });
        d.Move(0.22, 0.34, FaceEase.Spring, v => v with { Turn = -20 * f, Roll = -4 * f });
        d.Look(0.85, 0.12, FaceEase.Snappy, eye => eye with { X = 0.6 * f });
        d.Move(0.88, 0.28, v => v with { Turn = 10 * f, Roll = 2 * f });
        // A quick double take. It gives a short glance back, then a wide-eyed 0.08 snap followed
        // by a bouncy turn to -26f, and the Mark falls at 1.42 during that turn.
        d.Look(1.24, 0.08, FaceEase.Snappy, eye => eye with { X = -1 * f, Y = -0.05, Wide = 0.75, Tilt = -0.4 * f });
        d.Move(1.26, 0.3, FaceEase.Bouncy,
            v => v with { Turn = -26 * f, Roll = -8 * f, Y = -0.022, Squash = -0.04, Tip = 4 });
        d.Mark(1.42);
        d.Blink(2.2);
        d.LookTo(2.7, 0.16, gaze);
        d.MoveTo(2.75, 0.55, body);

        return [a.Clip(3.1), b.Clip(3.6), c.Clip(3.0), d.Clip(3.6)];
    }

    /// <summary>
    /// Stomping rest pose with the head tipped forward 6 and the eyes low.
    /// </summary>
    private static FaceClip[] Running(double f)
    {
        var body = new FaceBody(Tip: 6);
        var gaze = new FaceEyes(Y: 0.42, Lids: 0.28);

        // Four alternating stomps.
        var a = new FaceScript(body, gaze);
        for (var i = 0; i < 4; i++)
        {
            // Stomps start at 0.04, 0.60, 1.16, 1.72, and the side alternates f, -f, f, -f. The
            // last spring back ends at 2.26, inside the 2.4 clip.
            var t0 = 0.04 + i * 0.56;
            var side = i % 2 == 0 ? f : -f;
            // Each stomp drops for 0.24 and then springs back to the rest body for 0.3. The Mark
            // sits at the impact.
            a.Move(t0, 0.24, FaceEase.Drop, v => v with { Y = 0.038, Squash = 0.07, Roll = 4.5 * side, Tip = 10 });
            a.MoveTo(t0 + 0.24, 0.3, body, FaceEase.Spring);
            a.Mark(t0 + 0.24);
            // Iterations 0 and 2 both have side = f, so the eyes glance toward the facing side on
            // those two stomps only.
            if (i is 0 or 2)
                a.Look(t0 + 0.04, 0.14, FaceEase.Snappy, eye => eye with { X = 0.45 * side });
        }
        a.LookTo(1.75, 0.16, gaze);
        a.Blink(1.96);

        var b = new FaceScript(body, gaze);
        // Looks up and out toward the facing side with eyes wide, nods there at 1.25, then returns
        // before two closing stomps.
        b.Look(0.32, 0.1, FaceEase.Snappy, eye => eye with { X = 0.95 * f, Y = -0.2, Lids = 0, Wide = 0.5 });
        b.Move(0.35, 0.38, FaceEase.Spring, v => v with { Turn = 22 * f, Roll = 5 * f, Tip = -2, Y = -0.015 });
        b.Blink(1.0);
        Nod(b, 1.25, depth: 7);
        b.LookTo(1.78, 0.12, gaze, FaceEase.Snappy);
        b.MoveTo(1.8, 0.32, body);
        // Closing stomps at 2.14 and 2.62. The second one ends at 2.62 + 0.22 + 0.26 = 3.10,
        // inside 3.2.
        double[] stomps = [2.14, 2.62];
        for (var n = 0; n < stomps.Length; n++)
        {
            var t0 = stomps[n];
            var side = n == 0 ? f : -f;
            b.Move(t0, 0.22, FaceEase.Drop, v => v with { Y = 0.036, Squash = 0.068, Roll = 4 * side, Tip = 10 });
            b.MoveTo(t0 + 0.22, 0.26, body, FaceEase.Spring);
            b.Mark(t0 + 0.22);
        }

        var c = new FaceScript(body, gaze);
        // Checks downward side to side, then pops up at 1.75 with eyes opened fully (Lids 0, Wide
        // 0.45) and settles after the Mark at 1.9.
        c.Move(0.2, 0.38, v => v with { Tip = 12, Squash = 0.05, Y = 0.022 });
        c.Look(0.2, 0.18, eye => eye with { Lids = 0.45, Y = 0.55, X = -0.65 * f });
        c.Look(0.7, 0.22, FaceEase.Snappy, eye => eye with { X = 0.7 * f, Y = 0.35 });
        c.Move(0.72, 0.34, v => v with { Turn = 10 * f, Roll = 3 * f });
        c.Look(1.18, 0.22, FaceEase.Snappy, eye => eye with { X = -0.55 * f, Y = 0.65 });
        c.Move(1.2, 0.34, v => v with { Turn = -10 * f, Roll = -3 * f });
        c.Move(1.75, 0.26, FaceEase.Rise,
            v => v with { Tip = -1, Squash = -0.055, Y = -0.028, Turn = 0, Roll = 0 });
        c.Look(1.75, 0.14, FaceEase.Snappy, eye => eye with { Lids = 0, Wide = 0.45, X = 0, Y = 0.1 });
        c.Mark(1.9);
        c.MoveTo(2.15, 0.52, body, FaceEase.Spring);
        c.LookTo(2.2, 0.22, gaze);

        return [a.Clip(2.4), b.Clip(3.2), c.Clip(2.8)];
    }

    private static FaceClip[] Writing(double f)
    {
        // The rest pose turns left with eyes at the start of the first row. Pen strokes then run
        // toward X 0.88.
        var body = new FaceBody(Roll: -3, Turn: -8, Tip: 8);
        var eyes = new FaceEyes(X: -0.85, Y: 0.32, Lids: 0.28);
        var end = 2 * LineLength;

        // Two written lines, the body leaning by `tilt` as each line runs out.
        FaceScript Lines(double tilt)
        {
            var s = new FaceScript(body, eyes);
            for (var line = 0; line < 2; line++)
            {
                // Per-iteration copy so the Tip lambda sees 0 or 1 and not the final counter
                // value.
                var l = line;
                var t0 = l * LineLength;
                var rowY = l == 0 ? 0.32 : 0.65;
                s.Look(t0 + 0.05, 1.24, FaceEase.Linear, eye => eye with { X = 0.88, Y = rowY });
                var half = 0.62;
                s.Move(t0 + 0.05, half, v => v with { Turn = 0, Roll = tilt * 0.3, Y = 0.014, Squash = 0.025 });
                s.Move(t0 + 0.05 + half, half,
                    v => v with { Turn = 9, Roll = tilt, Y = 0, Squash = 0, Tip = 8 + l * 3 });
                // Only the first line snaps back to the left of the second row. It runs
                // 1.29..1.40, ending as the second line begins.
                if (l == 0)
                {
                    s.Move(t0 + LineLength - 0.11, 0.11, FaceEase.Snappy,
                        v => v with { Turn = -8, Roll = -tilt * 0.7, Tip = 11 });
                    s.Look(t0 + LineLength - 0.09, 0.09, FaceEase.Snappy, eye => eye with { X = -0.85, Y = 0.65 });
                }
            }
            return s;
        }

        // Variant a leans by a fixed 3, so it is not mirrored. Variant b leans 6 toward the facing
        // side.
        var a = Lines(3);
        a.LookTo(end, 0.16, eyes, FaceEase.Snappy);
        a.MoveTo(end, 0.32, body, FaceEase.Spring);

        var b = Lines(6 * f);
        // At the end of the second line the eyes open wide and the head dips 0.06..0.16 past end.
        // The Mark at 2.84 lands on the close of that dip, just as the return begins.
        b.Look(end - 0.08, 0.1, FaceEase.Snappy, eye => eye with { Lids = 0, Wide = 0.45 });
        b.Move(end - 0.06, 0.1, FaceEase.Snappy, v => v with { Tip = 15, Y = 0.018, Squash = 0.035 });
        b.Mark(2.84);
        b.LookTo(2.86, 0.18, eyes);
        b.MoveTo(2.84, 0.28, body, FaceEase.Spring);

        // Spelled out by hand instead of with Lines. The first line pauses mid-row at 0.47 with a
        // squint and tilt, then finishes fast, while the snap back (1.29) and second-line start
        // (1.45) keep Lines' timing.
        var c = new FaceScript(body, eyes);
        c.Look(0.05, 0.42, FaceEase.Linear, eye => eye with { X = 0.05, Y = 0.32 });
        c.Move(0.05, 0.42, v => v with { Turn = 0, Roll = -7 * f });
        c.Look(0.5, 0.14, eye => eye with { Lids = 0.52, Tilt = 0.35 * f });
        c.Look(0.78, 0.5, FaceEase.Snappy, eye => eye with { X = 0.88, Lids = 0.28, Tilt = 0 });
        c.Move(0.78, 0.5, FaceEase.Snappy, v => v with { Turn = 9, Roll = 4 * f });
        c.Move(LineLength - 0.11, 0.11, FaceEase.Snappy, v => v with { Turn = -8, Roll = -3, Tip = 11 });
        c.Look(LineLength - 0.09, 0.09, FaceEase.Snappy, eye => eye with { X = -0.85, Y = 0.65 });
        c.Look(1.45, 1.24, FaceEase.Linear, eye => eye with { X = 0.88, Y = 0.65 });
        c.Move(1.45, 1.24, v => v with { Turn = 9, Roll = 3, Tip = 11 });
        c.LookTo(end, 0.16, eyes);
        c.MoveTo(end, 0.32, body, FaceEase.Spring);

        // All three clips are 3.2 long: two lines plus TypingPause.
        return [a.Clip(end + TypingPause), b.Clip(end + TypingPause), c.Clip(end + TypingPause)];
    }

    /// Browsing: one beat per stop, with three variations of the visit.
    private static FaceClip[] Browsing()
    {
        // Starts every variant at the last stop's pose. Each variant's final stop uses turn 18 and
        // roll scale 4.5 again, so every clip ends in the pose it began in and loops without a
        // jump.
        var (back, backGaze) = StopGaze(Stops[^1], turn: 18);
        var a = new FaceScript(back, backGaze);
        var b = new FaceScript(back, backGaze);
        var c = new FaceScript(back, backGaze);
        // One beat per stop at t0 = 0, 1, 2, 3.
        for (var i = 0; i < Stops.Count; i++)
        {
            var t0 = i * StopLength;

            var (body, gazed) = StopGaze(Stops[i], turn: 18);
            a.LookTo(t0, 0.24, gazed, FaceEase.Snappy);
            a.MoveTo(t0 + 0.02, 0.32, body, FaceEase.Spring);
            // A small bump at each stop: Squash and Tip are offset from the stop's body, while Y
            // is set to 0.02 outright. The Mark sits at its bottom.
            a.Move(t0 + 0.35, 0.07, FaceEase.Drop,
                b => b with { Squash = body.Squash + 0.065, Tip = body.Tip + 7, Y = 0.02 });
            a.Mark(t0 + 0.36);
            a.MoveTo(t0 + 0.42, 0.28, body, FaceEase.Bouncy);

            // Variant b turns further at each stop (26 against 18) but keeps turn 18 at the last
            // stop so the loop closes.
            const int visitTurn = 26;
            var (arrived, phoned) = StopGaze(Stops[i], turn: i == Stops.Count - 1
                ? 18 : visitTurn);
            b.LookTo(t0, 0.2, phoned, FaceEase.Snappy);
            b.MoveTo(t0 + 0.06, 0.46, arrived, FaceEase.Spring);
            if (i == 1) b.Blink(t0 + 0.6);

            // Variant c rolls harder (8.5) except at the last stop, which keeps 4.5 to match the
            // start pose.
            var (leaned, glance) = StopGaze(Stops[i], turn: 18, rollScale: i == Stops.Count - 1 ? 4.5 : 8.5);
            // Copies i for the lambda below, which the script may run after the loop has moved on.
            var idx = i;
            // Ignores the current eyes and sets the stop's gaze. At stops 1 and 2 it half closes
            // the lids and tilts by the sign of glance.X; both stops have x above 0.5, so both
            // tilt +0.35.
            c.Look(t0, 0.22, FaceEase.Snappy,
                _ => idx is 1 or 2 ? glance with { Lids = 0.32, Tilt = 0.35 * (glance.X >= 0 ? 1 : -1) } : glance);
            c.MoveTo(t0 + 0.04, 0.34, leaned, FaceEase.Spring);
            // No bump at the last stop, so the clip settles straight into the start pose.
            if (i < Stops.Count - 1)
            {
                c.Look(t0 + 0.42, 0.1, FaceEase.Snappy, eye => eye with { Lids = 0, Wide = 0.4, Tilt = 0 });
                c.Move(t0 + 0.42, 0.07, FaceEase.Drop, v => v with { Squash = 0.055, Y = 0.015 });
                c.Mark(t0 + 0.43);
                c.MoveTo(t0 + 0.49, 0.28, leaned, FaceEase.Spring);
            }
        }

        // 4 stops × StopLength = 4.0 for every variant.
        var t = Stops.Count * StopLength;
        return [a.Clip(t), b.Clip(t), c.Clip(t)];
    }

    private static FaceClip[] Messaging(double f)
    {
        // Rests turned 24 toward the facing side, with the eyes fully to that side.
        var from = new FaceBody(X: 0.025 * f, Roll: 4 * f, Turn: 24 * f);
        var gaze = new FaceEyes(X: 1 * f);
        var a = new FaceScript(from, gaze);
        // Two sends at 0.30 and 1.55. Each pulls back over 0.22, snaps forward to Turn 32f over
        // 0.13, marks at t0 + 0.35 and bounces back for 0.5. The second send ends at 2.40, inside
        // 2.8.
        foreach (var t0 in new[] { 0.30, 1.55 })
        {
            a.Move(t0, 0.22, FaceEase.Glide, b => b with { X = -0.02 * f, Turn = 10 * f, Squash = -0.06, Tip = -7, Roll = -3 * f });
            a.Look(t0, 0.16, eye => eye with { X = -1 * f, Y = -0.95 });
            a.Move(t0 + 0.22, 0.13, FaceEase.Drop, b => b with { X = 0.068 * f, Turn = 32 * f, Squash = 0.065, Tip = 8, Roll = 7 * f });
            a.Look(t0 + 0.22, 0.12, eye => eye with { X = 0.9 * f, Y = -0.95 });
            a.Mark(t0 + 0.35);
            a.MoveTo(t0 + 0.35, 0.5, from, FaceEase.Bouncy);
            a.LookTo(t0 + 0.38, 0.18, gaze);
            // The blink time is absolute, so the guard keeps it to the first pass; without it a
            // second blink would be queued at the same 1.08.
            if (t0 < 1) a.Blink(1.08);
        }
        var b = new FaceScript(from, gaze);
        b.Look(0.62, 0.14, FaceEase.Snappy, eye => eye with { X = 0.45 * f, Y = -0.95, Wide = 0.3 });
        // Turns to face front, holds through a double blink, then springs back to the side pose
        // from 2.02.
        b.Move(0.66, 0.46, FaceEase.Spring, body => body with { X = 0, Turn = 0, Roll = -3 * f, Tip = -2 });
        b.DoubleBlink(1.25);
        b.LookTo(1.98, 0.14, gaze, FaceEase.Snappy);
        b.MoveTo(2.02, 0.52, from, FaceEase.Spring);

        var c = new FaceScript(from, gaze);
        // Turns further out, then two nods at 0.70 and 1.32 offset from that turned pose, then a
        // forward drop marked at 2.10.
        c.Move(0.20, 0.40, FaceEase.Spring, body => body with { Turn = 28 * f, Roll = 9 * f, Tip = -4 });
        c.Look(0.20, 0.18, eye => eye with { X = 1 * f, Y = 0.42, Wide = 0.35, Tilt = 0.25 * f });
        Nod(c, 0.70, depth: 8);
        Nod(c, 1.32, depth: 7);
        c.Move(1.95, 0.16, FaceEase.Drop, body => body with { X = 0.06 * f, Squash = 0.055, Tip = 6 });
        c.Mark(2.10);
        c.MoveTo(2.12, 0.52, from, FaceEase.Spring);
        c.LookTo(2.12, 0.2, gaze);
        return [a.Clip(2.8), b.Clip(3.0), c.Clip(3.0)];
    }

    private static FaceClip[] Making(double f)
    {
        var body = new FaceBody(Tip: -5);
        var gaze = new FaceEyes(Y: -0.55);
        var a = new FaceScript(body, gaze);
        // Three springy wiggles with roll -13f, +13f, -10f and squash changing sign each time.
        // Each look follows its move by 0.03 or less.
        a.Move(0.22, 0.28, FaceEase.Spring, b => b with { Roll = -13 * f, Y = 0.02, Squash = 0.045, Turn = -8 * f });
        a.Look(0.22, 0.12, FaceEase.Snappy, eye => eye with { X = -0.6 * f, Wide = 0.2 });
        a.Move(0.55, 0.34, FaceEase.Spring, b => b with { Roll = 13 * f, Y = -0.022, Squash = -0.045, Turn = 8 * f });
        a.Look(0.58, 0.12, FaceEase.Snappy, eye => eye with { X = 0.6 * f, Wide = 0.45 });
        a.Move(0.95, 0.32, FaceEase.Spring, b => b with { Roll = -10 * f, Y = 0.015, Squash = 0.035, Turn = -6 * f });
        a.Look(0.98, 0.12, FaceEase.Snappy, eye => eye with { X = -0.4 * f });
        a.MoveTo(1.32, 0.48, body, FaceEase.Bouncy);
        a.LookTo(1.36, 0.18, gaze);

        var b = new FaceScript(body, gaze);
        b.Look(0.25, 0.14, eye => eye with { X = 0.45 * f, Y = 0.55, Tilt = 0.3 * f });
        // Two hops with roll ±7f. Each one ends at at + 0.62 (0.80 and 1.77), just before the
        // following LookTo calls at 0.85 and 1.85.
        Hop(b, 0.18, 0.095, roll: 7 * f);
        b.LookTo(0.85, 0.16, gaze);
        b.Look(1.22, 0.14, eye => eye with { X = -0.35 * f, Y = 0.5, Tilt = -0.35 * f });
        Hop(b, 1.15, 0.095, roll: -7 * f);
        b.LookTo(1.85, 0.18, gaze);

        var c = new FaceScript(body, gaze);
        // Slides left and right with the eyes changing from wide to half-lidded, then pops up at
        // 1.98 with the eyes wide.
        c.Move(0.24, 0.50, FaceEase.Spring, b => b with { X = -0.036 * f, Turn = -22 * f, Roll = -6 * f });
        c.Look(0.24, 0.15, FaceEase.Snappy, eye => eye with { X = -0.8 * f, Y = -0.2, Lids = 0, Wide = 0.5 });
        c.Move(1.12, 0.6, FaceEase.Spring, b => b with { X = 0.036 * f, Turn = 20 * f, Roll = 6 * f });
        c.Look(1.15, 0.15, FaceEase.Snappy, eye => eye with { X = 0.72 * f, Y = 0.35, Lids = 0.45, Wide = 0, Tilt = -0.3 * f });
        c.Move(1.98, 0.24, FaceEase.Rise,
            body => body with { Y = -0.028, Squash = -0.04, Tip = 4, Turn = 0, Roll = 0 });
        c.Look(1.96, 0.14, FaceEase.Snappy, eye => eye with { Lids = 0, Wide = 0.7, X = 0, Tilt = 0 });
        c.MoveTo(2.28, 0.48, body, FaceEase.Spring);
        c.LookTo(2.35, 0.2, gaze);

        var d = new FaceScript(body, gaze);
        // Looks up, down and up again across three slower moves, returning from 2.15.
        d.Move(0.2, 0.55, b => b with { Turn = 16 * f, Tip = -12, Roll = 8 * f, Y = -0.02 });
        d.Look(0.2, 0.2, eye => eye with { X = 0.6 * f, Y = -0.85, Wide = 0.35 });
        d.Move(0.85, 0.6, b => b with { Turn = -16 * f, Tip = 2, Roll = -8 * f, Y = 0.015 });
        d.Look(0.85, 0.2, eye => eye with { X = -0.6 * f, Y = -0.25 });
        d.Move(1.55, 0.5, b => b with { Turn = 10 * f, Tip = -10, Roll = 5 * f, Y = -0.015 });
        d.Look(1.55, 0.2, eye => eye with { X = 0.4 * f, Y = -0.75 });
        d.MoveTo(2.15, 0.5, body, FaceEase.Spring);
        d.LookTo(2.15, 0.2, gaze);
        // Variant lengths run from 2.3 to 3.0.
        return [a.Clip(2.3), b.Clip(2.4), c.Clip(3.0), d.Clip(2.8)];
    }

    /// <summary>
    /// Every variant starts from FaceScript's default pose. The ones that wander return to
    /// FaceBody.Rest and FaceEyes.Rest so they end where they start.
    /// </summary>
    private static FaceClip[] Replying(double f)
    {
        // Three nods from the resting pose.
        var hello = new FaceScript();
        // Three nods, each lasting 0.5, end at 0.65, 1.22 and 1.80, so they never overlap.
        Nod(hello, 0.15, depth: 12);
        Nod(hello, 0.72, depth: 8);
        Nod(hello, 1.30, depth: 11);
        hello.Blink(1.98);

        var chat = new FaceScript();
        chat.Move(0.12, 0.72, b => b with { Turn = 14 * f, Roll = 6 * f, Tip = -2 });
        chat.Look(0.18, 0.24, eye => eye with { X = 0.45 * f, Wide = 0.2 });
        Nod(chat, 1.02, depth: 10);
        chat.Look(1.56, 0.14, FaceEase.Snappy, eye => eye with { X = 0.8 * f });
        // Returns to rest before the 3.0 clip end, then blinks at 2.5.
        chat.MoveTo(1.88, 0.78, FaceBody.Rest, FaceEase.Spring);
        chat.LookTo(1.94, 0.26, FaceEyes.Rest);
        chat.Blink(2.5);

        var wait = new FaceScript();
        wait.Look(0.22, 0.12, FaceEase.Snappy, eye => eye with { X = 0.85 * f, Y = -0.25 });
        // A bouncy glance toward the facing side, then back to rest at 0.86 before a deep nod at
        // 1.32.
        wait.Move(0.24, 0.32, FaceEase.Bouncy, b => b with { Turn = 22 * f, Roll = -6 * f, Tip = -2, Y = -0.015 });
        wait.MoveTo(0.86, 0.34, FaceBody.Rest);
        wait.LookTo(0.9, 0.18, FaceEyes.Rest);
        Nod(wait, 1.32, depth: 12);
        wait.Blink(1.92);

        var busy = new FaceScript();
        busy.Move(0.18, 0.55, FaceEase.Spring, b => b with { Turn = 18 * f, Roll = 5 * f, Tip = -4 });
        busy.Look(0.20, 0.18, eye => eye with { X = -0.35 * f, Y = -0.95, Wide = 0.2 });
        // Marks at 0.55 and 1.45, where the two posed turns have settled, then a closing nod at
        // 2.38 that ends at 2.88, inside 3.0.
        busy.Mark(0.55);
        busy.Move(1.05, 0.6, FaceEase.Spring, b => b with { Turn = -14 * f, Roll = -5 * f, Tip = 4 });
        busy.Look(1.08, 0.18, eye => eye with { X = 0.4 * f, Y = -0.25, Wide = 0.25 });
        busy.Mark(1.45);
        busy.MoveTo(1.86, 0.5, FaceBody.Rest, FaceEase.Spring);
        busy.LookTo(1.9, 0.22, FaceEyes.Rest);
        Nod(busy, 2.38, depth: 8);

        return [hello.Clip(2.4), chat.Clip(3.0), wait.Clip(2.3), busy.Clip(3.0)];
    }

    private static FaceClip[] Asking(double f)
    {
        // Questioning rest pose rolled -11 away from the facing side, with eyes slightly wide and
        // tilted toward it.
        var body = new FaceBody(Roll: -11 * f, Tip: -4);
        var gaze = new FaceEyes(X: 0, Y: -0.15, Wide: 0.25, Tilt: 0.25 * f);

        var a = new FaceScript(body, gaze);
        a.Blink(0.28);
        a.Look(0.82, 0.14, eye => eye with { Wide = 0.75, Y = -0.25 });
        // Marks at Hop's landing times, 1.15 and 1.82. Each widened look starts 0.07 after its hop
        // begins.
        a.Mark(Hop(a, 0.75, 0.085));
        a.Look(1.48, 0.14, eye => eye with { Wide = 0.8, Y = -0.28 });
        a.Mark(Hop(a, 1.42, 0.085));
        a.LookTo(2.05, 0.16, gaze);
        a.Blink(2.22);

        var b = new FaceScript(body, gaze);
        // Stretches upward with eyes fully open and holds through a blink before a bouncy return
        // at 2.05.
        b.Move(0.55, 0.52, FaceEase.Bouncy, body => body with { Y = -0.065, Squash = -0.075, Tip = -9 });
        b.Look(0.55, 0.18, FaceEase.Snappy, eye => eye with { X = 0, Y = -0.28, Lids = 0, Wide = 0.85 });
        b.Blink(1.45);
        b.MoveTo(2.05, 0.55, body, FaceEase.Bouncy);
        b.LookTo(2.05, 0.2, gaze);

        var c = new FaceScript(body, gaze);
        // Squashes down (Squash 0.11) with eyes wide but lids lowered, and holds through a double
        // blink.
        c.Move(0.35, 0.50, FaceEase.Spring, body => body with { Y = 0.022, Squash = 0.11 });
        c.Look(0.35, 0.18, eye => eye with { X = 0, Y = -0.22, Lids = 0.35, Wide = 0.75 });
        c.DoubleBlink(1.15);
        c.MoveTo(2.05, 0.52, body, FaceEase.Spring);
        c.LookTo(2.05, 0.22, gaze);
        return [a.Clip(2.6), b.Clip(3.2), c.Clip(2.8)];
    }

    /// <summary>
    /// Picks which axis, if any, Spark spins 360 on.
    /// </summary>
    private enum DoneTrick { Plain, Cartwheel, Pirouette }

    /// <summary>
    /// One clip per trick, in enum order.
    /// </summary>
    private static FaceClip[] Done(double f) =>
        [Spark(DoneTrick.Plain, f), Spark(DoneTrick.Cartwheel, f), Spark(DoneTrick.Pirouette, f)];

    /// The finishing pop: crouch, jump (with an optional spin), land, nod.
    private static FaceClip Spark(DoneTrick trick, double f)
    {
        // A cartwheel spins Roll and a pirouette spins Turn; Plain leaves both at 0. During the
        // rise the spin reaches 55% (198), and it completes on landing.
        var spinRoll = trick == DoneTrick.Cartwheel ? 360.0 * f : 0;
        var spinTurn = trick == DoneTrick.Pirouette ? 360.0 * f : 0;
        var s = new FaceScript();
        // Eye X 0.88 is not multiplied by f, so this glance is not mirrored.
        s.Look(0.04, 0.14, FaceEase.Snappy, eye => eye with { X = 0.88, Y = -0.45, Lids = 0 });
        // The crouch runs 0..0.16, the jump 0.16..0.42 and the landing 0.42..0.66, with the Mark
        // at touchdown.
        s.Move(0.00, 0.16, FaceEase.Glide, body => body with { Squash = 0.09 });
        s.Move(0.16, 0.26, FaceEase.Rise, body => body with
            { Y = -0.19, Squash = -0.095, Tip = -10, Roll = spinRoll * 0.55, Turn = spinTurn * 0.55 });
        s.Move(0.42, 0.24, FaceEase.Drop,
            body => body with { Y = 0, Squash = 0.11, Tip = 2, Roll = spinRoll, Turn = spinTurn });
        s.Mark(0.66);
        // The settle, the tip with an extra 7f of roll, and the glide back all keep the spin
        // value. The clip ends at Roll or Turn 360·f and never moves back to 0.
        s.Move(0.66, 0.30, FaceEase.Spring, body => body with { Squash = 0, Tip = 0 });
        s.Move(1.00, 0.34, body => body with { Tip = -9, Roll = spinRoll + 7 * f });
        s.Move(1.58, 0.42, FaceEase.Glide, body => body with { Tip = 0, Roll = spinRoll, Turn = spinTurn });
        s.Look(0.78, 0.20, FaceEase.Glide, eye => eye with { X = 0 });
        s.DoubleBlink(1.10);
        s.LookTo(1.70, 0.22, FaceEyes.Rest, FaceEase.Glide);
        // The clip length comes from the mood's Length, so this clip and the mood share one value.
        return s.Clip(BotMood.Done.Length());
    }

    private static FaceClip[] Failed(double f)
    {
        // The lids drop, then a head shake of decreasing size (-22f, +20f, -10f), then a slump
        // forward with lids half closed, and a glide to rest from 1.18.
        var a = new FaceScript();
        a.Look(0, 0.10, FaceEase.Drop, eye => eye with { Lids = 0.95 });
        a.Move(0.02, 0.15, FaceEase.Snappy, body => body with { Turn = -22 * f, Roll = -6 * f });
        a.Move(0.17, 0.19, FaceEase.Snappy, body => body with { Turn = 20 * f, Roll = 6 * f });
        a.Move(0.36, 0.17, FaceEase.Snappy, body => body with { Turn = -10 * f, Roll = -3 * f });
        a.Move(0.53, 0.16, body => body with { X = 0, Turn = 0, Roll = 0 });
        a.Move(0.70, 0.36, body => body with { Tip = 17, Roll = 9 * f, Y = 0.045, Squash = 0.065 });
        a.Look(0.72, 0.26, eye => eye with { Y = 0.65, Lids = 0.52, Tilt = -0.3 * f });
        a.MoveTo(1.18, 0.36, FaceBody.Rest, FaceEase.Glide);
        a.LookTo(1.22, 0.26, FaceEyes.Rest, FaceEase.Glide);

        var b = new FaceScript();
        // A startled rise with eyes up, a shorter wobble, then a pull back with wide eyes before
        // the same glide to rest at 1.18.
        b.Look(0, 0.09, FaceEase.Drop, eye => eye with { Y = -0.55 });
        b.Move(0.02, 0.14, FaceEase.Rise, body => body with { Y = -0.04, Tip = -10, Squash = -0.05, X = -0.024 * f, Turn = -14 * f });
        b.Move(0.16, 0.16, FaceEase.Snappy, body => body with { Y = 0, Tip = 0, Squash = 0.03, X = 0.028 * f, Turn = 16 * f, Roll = 4 * f });
        b.Move(0.32, 0.16, FaceEase.Snappy, body => body with { X = -0.016 * f, Turn = -9 * f, Roll = -2 * f, Squash = 0 });
        b.Move(0.48, 0.16, body => body with { X = 0, Turn = 0, Roll = 0 });
        b.Move(0.68, 0.36, body => body with { Squash = -0.065, Tip = -11, Y = -0.028 });
        b.Look(0.70, 0.26, eye => eye with { Wide = 0.7, Tilt = 0 });
        b.MoveTo(1.18, 0.36, FaceBody.Rest, FaceEase.Glide);
        b.LookTo(1.22, 0.26, FaceEyes.Rest, FaceEase.Glide);

        // Both clips take the mood's Length, so the two Failed clips always run the same time.
        return [a.Clip(BotMood.Failed.Length()), b.Clip(BotMood.Failed.Length())];
    }
}
