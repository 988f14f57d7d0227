using System;

namespace Taltedex.Core.Transcripts
{
    /// <summary>
    /// Width of a link chip: the available width, capped at MaxWidth; zero for
    /// an unusable width.
    /// </summary>
    public static class LinkChipFit
    {
        public const double MaxWidth = 300;

        public static double Width(double available)
        {
            // NaN, zero and negative widths give 0. Infinity gives MaxWidth.
            if (double.IsNaN(available) || available <= 0) return 0;
            return Math.Min(available, MaxWidth);
        }
    }
}
