namespace Taltedex.Core.Transcripts;

/// <summary>The waiting-row geometry both renderers must agree on. <paramref name="Height"/> is the
/// row's own height, not its distance from the previous event.</summary>
public sealed record WaitingLayout(
    double Height,
    WaitingRect? Face,
    WaitingRect Capsule,
    WaitingRect Text)
{
    public const double FaceSide = 24, CapsuleWidth = 40, CapsuleHeight = 24;
    public const double FaceGap = 6, TextGap = 8, TrailingInset = 16, MinHeight = 30;

    public const double DotSide = 6, DotSpacing = 5;
    public const double TimerGap = 5;
    public const double PillInsetOnBackdrop = 3, PillTrail = 10, DotsOnPill = 12;

    /// <summary>
    /// Away from zero rather than the default banker's rounding, so a half point such as 3.5 always
    /// lands on 4.
    /// </summary>
    static double Round(double v) => Math.Round(v, MidpointRounding.AwayFromZero);

    public static WaitingLayout Make(double width, double lineHeight, double gap, double lead, bool bot,
        bool plain, double senderColumn = 0)
    {
        var vh = Math.Ceiling(lineHeight);
        // The row never shrinks below MinHeight: a 17.3 line gives vh 18 and height 30.
        var height = Math.Max(MinHeight, vh);
        var x = lead + (plain ? senderColumn : 0);
        WaitingRect? face = null;
        if (!plain && bot)
        {
            // Centred in the row below the gap. With height 30, both the face and the capsule sit
            // 3 below the gap.
            face = new WaitingRect(x, gap + Round((height - FaceSide) / 2), FaceSide, FaceSide);
            // The avatar and its gap push the capsule right. Plain rows never get a face, even for
            // a bot.
            x += FaceSide + FaceGap;
        }
        var cap = new WaitingRect(x, gap + Round((height - CapsuleHeight) / 2), CapsuleWidth, CapsuleHeight);
        var textX = cap.MaxX + TextGap;
        // The text keeps vh as its height and is centred without rounding, so it can sit on a half
        // point. Its width never goes negative.
        var text = new WaitingRect(textX, gap + (height - vh) / 2,
            Math.Max(0, width - textX - TrailingInset), vh);
        // The returned height is the row's own height; the leading gap is not counted.
        return new WaitingLayout(height, face, cap, text);
    }

    /// <summary>Backdrop pill margin around the capsule. Zero on plain rows.</summary>
    public static double PillInset(bool backdrop) => backdrop ? PillInsetOnBackdrop : 0;

    /// <summary>Left edge of the dots column. Centred in the capsule by default; on the pill it sits at a
    /// fixed offset from the pill's edge.</summary>
    public static double DotsStart(double capsuleWidth, double pillInset) =>
        pillInset > 0 ? DotsOnPill - pillInset : Round((capsuleWidth - 28) / 2);

    /// <summary>Top of the dot row inside the capsule. Identical in both renderers.</summary>
    public static double DotTop(double capsuleHeight) => Round((capsuleHeight - DotSide) / 2);

    /// <summary>The caption's true room: the text width less the pill's inset and trail when on a pill.</summary>
    public static double Room(double textWidth, double pillInset) =>
        Math.Max(0, textWidth - (pillInset > 0 ? pillInset + PillTrail : 0));

    /// <summary>Cells the timer needs: its measured width plus the gap that keeps the caption's ellipsis
    /// from running into the clock. Nothing reserved when there is no timer.</summary>
    public static double Reserve(string time, double timerWidth = 0) =>
        time.Length == 0 ? 0 : Math.Ceiling(timerWidth) + TimerGap;

    /// <summary>The caption's width: room for reserve, clamped against its natural measure.</summary>
    public static double WordsWidth(double room, double reserve, double natural) =>
        Math.Max(0, Math.Min(room - reserve, natural));

    /// <summary>Left edge of the trailing timer, its measured width clear of the words.</summary>
    public static double TimerX(double wordsX, double wordsWidth) => wordsX + wordsWidth + TimerGap;

    /// <summary>Backdrop pill behind the capsule: capsule padded <see cref="PillInset"/>, extended to its
    /// timer when one is shown.</summary>
    public static WaitingRect Pill(double? faceX, WaitingRect capsule, double wordsMaxX,
        bool timerShown, double timerMaxX, double lineHeight)
    {
        // The pill starts at the avatar when there is one, so face and capsule share one pill.
        var left = (faceX ?? capsule.X) - PillInsetOnBackdrop;
        var right = (timerShown ? timerMaxX : wordsMaxX) + PillTrail;
        // At least as tall as the capsule and a line, padded 3 on each side: a capsule of 24 with
        // an 18 line gives 30.
        var height = Math.Max(capsule.Height, Math.Ceiling(lineHeight)) + 2 * PillInsetOnBackdrop;
        // Centred on the capsule: a capsule at y 3 (MidY 15) puts a 30-tall pill at 0.
        return new WaitingRect(left, Round(capsule.MidY - height / 2), right - left, height);
    }

    /// <summary>Full rounding, so the pill reads as one lit pill rather than a tinted capsule.</summary>
    public static double PillRadius(WaitingRect pill) => pill.Height / 2;
}
