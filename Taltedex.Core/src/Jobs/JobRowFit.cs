/*
 * Layout values for one job row: line counts, face size and offset, padding, minimum height.
 */
namespace Taltedex.Core.Jobs;

public sealed record JobRowFit(bool Large, int TitleLines, int SubtitleLines, bool EdgeAtTrailing,
    bool ShowsFace, double FaceSize, double FaceTop,
    double PadTop, double PadLeading, double PadBottom, double PadTrailing, double MinHeight);
