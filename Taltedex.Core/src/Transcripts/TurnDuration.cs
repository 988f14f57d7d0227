namespace Taltedex.Core.Transcripts
{
    using System;
    using System.Collections.Generic;

    /// <summary>
    /// How long a turn took, as short and spoken labels for a number of seconds.
    /// </summary>
    public static class TurnDuration
    {
        /// <summary>
        /// Halves round away from zero: 2.5 gives 3, not the 2 that Math.Round's default would
        /// give.
        /// </summary>
        private static int Rounded(double seconds) => (int)Math.Round(seconds, MidpointRounding.AwayFromZero);

        /// <summary>"8s", "1m 23s", "2h 4m". Null when there is no honest number to show.</summary>
        public static string? Short(double seconds)
        {
            // Tested before rounding, so 0.6 gives null rather than "1s". 83.4 gives "1m 23s";
            // 7440 gives "2h 4m", with seconds dropped from an hour on.
            if (!double.IsFinite(seconds) || seconds < 1) return null;
            var s = Rounded(seconds);
            if (s < 60) return $"{s}s";
            if (s < 3600) return $"{s / 60}m {s % 60}s";
            return $"{s / 3600}h {s % 3600 / 60}m";
        }

        /// <summary>"Took 8 seconds". Null when there is nothing to say.</summary>
        public static string? Spoken(double seconds)
        {
            if (!double.IsFinite(seconds) || seconds < 1) return null;
            var s = Rounded(seconds);
            var parts = new List<string>();
            // Zero parts are left out and seconds are dropped from an hour on: 3660 gives "Took 1
            // hour 1 minute", 120 gives "Took 2 minutes".
            if (s >= 3600) parts.Add(Word(s / 3600, "hour"));
            if (s >= 60 && s % 3600 / 60 > 0) parts.Add(Word(s % 3600 / 60, "minute"));
            if (s < 3600 && s % 60 > 0) parts.Add(Word(s % 60, "second"));
            return "Took " + string.Join(" ", parts);
        }

        internal static string Word(int n, string word) => $"{n} {word}{(n == 1 ? "" : "s")}";
    }
}
