/*
 * Places a glint streak from the head's turn and tip. The start is clamped inside the face, and
 * the end sits 0.56 further along each axis.
 */
using System;

namespace Taltedex.Core.Heads;

public readonly record struct MatrixGlintFrame(double StartX, double StartY, double EndX, double EndY)
{
    public static MatrixGlintFrame For(FaceBody body, int facing = 1)
    {
        var startX = Math.Clamp(0.5 + 0.16 * facing - body.Turn / 110, 0.12, 0.88);
        var startY = Math.Clamp(0.32 - body.Tip / 110, 0.1, 0.78);
        return new MatrixGlintFrame(startX, startY, startX + 0.56, startY + 0.56);
    }
}
