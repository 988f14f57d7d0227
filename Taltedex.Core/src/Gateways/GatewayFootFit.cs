using Taltedex.Core.Transcripts;

namespace Taltedex.Core.Gateways;

/// <summary>
/// The arithmetic the sidebar's gateway foot measures by,
/// kept on the Core side so every platform is measured by the
/// same rule rather than a copy of it.
/// </summary>
/// <remarks>
/// Nothing here knows how long a word is: the widths are given.
/// </remarks>
public static class GatewayFootFit
{
    /// <summary>The least clear space between the name and the gear.</summary>
    public const double DotGap = 6;

    /// <summary>The space between the name and each mark that shares its line.</summary>
    public const double LineGap = 4;

    public const double GearGap = 6;

    /// <summary>
    /// The width left for the name once the marks that share its
    /// line are taken off. Infinite when the line is not measured.
    /// </summary>
    public static double NameRoom(double line, double arrows = 0, double news = 0)
    {
        // A line with no measured width, infinite or NaN, means no trimming. NaN would otherwise
        // pass through the subtraction below and poison the room.
        if (double.IsInfinity(line) || double.IsNaN(line))
        {
            return double.PositiveInfinity;
        }

        var room = line;
        // A mark of zero width takes no gap. For example, a line of 200 with arrows 20 and news 12
        // leaves 200 − 24 − 16 = 160.
        if (arrows > 0)
        {
            room -= LineGap + arrows;
        }

        if (news > 0)
        {
            room -= LineGap + news;
        }

        // A crowded line gives 0, never a negative room.
        return Math.Max(0, room);
    }

    /// <summary>
    /// The name as the layout shows it: the whole when it fits,
    /// and otherwise trimmed in the middle.
    /// </summary>
    /// <param name="room">The width the name may take. <see cref="double.PositiveInfinity"/> when the foot is not measured.</param>
    /// <param name="measure">The width the surface lays the text out at.</param>
    public static string Name(string whole, double room, Func<string, double> measure)
    {
        if (string.IsNullOrEmpty(whole))
        {
            // A null name shows as "", and an empty name shows as itself.
            return whole ?? "";
        }

        if (double.IsPositiveInfinity(room))
        {
            return whole;
        }

        // The name is trimmed to one unit under the room. A room below 1 trims to 0.
        return LinkChipSize.MiddleTrim(whole, Math.Max(0, room - 1), measure);
    }

    /// <summary>
    /// Checks a measured foot against the rule: the name stays
    /// inside its room and clear of the gear, and is either whole
    /// or cut in the middle around one ellipsis.
    /// </summary>
    /// <returns>What broke the rule; <see langword="null"/> when nothing did.</returns>
    public static string? Judge(
        string whole,
        string shown,
        double nameRight,
        double roomRight,
        double gearLeft,
        bool tailCut)
    {
        var faults = new List<string>();

        // The half unit of slack absorbs fractional layout widths, here and at the gear check.
        if (nameRight > roomRight + 0.5)
        {
            faults.Add($"the gateway's name runs {nameRight - roomRight:0.#} past its room: hard-clipped, not cut in the middle");
        }

        if (tailCut)
        {
            faults.Add("the gateway's name is cut at its end, not in the middle");
        }

        // For example, with the gear at 100 the name may end at 94.5 at most.
        if (nameRight > gearLeft - DotGap + 0.5)
        {
            faults.Add($"the gateway's name ends {gearLeft - nameRight:0.#} before the gear, not at least {DotGap:0}");
        }

        // A whole name passes without an ellipsis.
        if (shown != whole && !IsMiddleCut(whole, shown))
        {
            faults.Add($"the gateway's name ({whole.Length} characters) shows {shown.Length}, not cut in the middle around one \"…\"");
        }

        return faults.Count == 0
            ? null
            : "sidebar foot: " + string.Join("; ", faults);
    }

    /// <summary>
    /// Whether what shows is the name's head and tail around one
    /// ellipsis, with the head at most two characters longer and
    /// at most one character shorter than the tail.
    /// </summary>
    public static bool IsMiddleCut(string whole, string shown)
    {
        var e = shown.IndexOf('…');
        // No ellipsis, or more than one, fails.
        if (e < 0 || shown.IndexOf('…', e + 1) >= 0)
        {
            return false;
        }

        var head = shown[..e];
        var tail = shown[(e + 1)..];
        // For example, "abcdefghij" shown as "abcd…hij" gives head 4 and tail 3, so cut is 1 and
        // passes. "ab…ghij" gives −2 and fails.
        var cut = head.Length - tail.Length;

        // The head and tail together must be shorter than the whole, so something was actually
        // dropped.
        return head.Length + tail.Length < whole.Length
            && whole.StartsWith(head, StringComparison.Ordinal)
            && whole.EndsWith(tail, StringComparison.Ordinal)
            && cut >= -1 && cut <= 2;
    }
}
