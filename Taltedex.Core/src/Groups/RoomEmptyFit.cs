namespace Taltedex.Core.Groups;

using System.Collections.Generic;
using System.Linq;

/// <summary>
/// Decides, per height, what the empty room shows at all.
/// At full height it shows everything. As the window shortens it drops pieces: first the
/// headshot, then the closing line, then the member rows.
/// </summary>
public static class RoomEmptyFit
{
    /// <summary>The widest the column may grow, so the words do not sweep across a wide
    /// window.</summary>
    public const double MaxColumn = 320d;

    /// <summary>The avatar drawn on a square this wide and this tall.</summary>
    public const double Side = 32d;

    /// <summary>The height the layout reserves for the headshot.</summary>
    public const double AvatarSide = 56d;

    /// <summary>What stands off above and below a line of words so nothing touches them.</summary>
    public const double Spacing = 6d;

    /// <summary>Air under the headshot, over the title.</summary>
    public const double AfterAvatar = 12d;

    /// <summary>Air under the member list, so it is not stranded against the closing line.</summary>
    public const double AfterMembers = 10d;

    /// <summary>The block is lifted a little above centre rather than floated in it.</summary>
    public const double Lift = 20d;

    /// <summary>The column width for a room this wide: the room's width less a margin, bounded
    /// above so the words do not sweep across a wide window.</summary>
    public static double Column(double roomWidth)
        => System.Math.Max(0d, System.Math.Min(MaxColumn, roomWidth - 64d));

    /// <summary>The order the pieces go down in: headshot, title, member list, the closing line.</summary>
    public static readonly IReadOnlyList<Part> Order =
    [
        Part.Avatar, Part.Name, Part.Members, Part.Hint,
    ];

    /// <summary>The order they are taken away in for a window shorter than they all need —
    /// dropped, not shrunk.</summary>
    public static readonly IReadOnlyList<Part> Squeeze =
    [
        Part.Avatar, Part.Hint, Part.Members,
    ];

    /// <summary>What stands off below each part. Fixed, like every margin in these groups, so the
    /// height is known before it is drawn.</summary>
    public static double After(Part part) => part switch
    {
        Part.Avatar => AfterAvatar,
        Part.Members => AfterMembers,
        _ => 6,
    };

    /// <summary>The height the chosen parts need once laid down together: each part's own height
    /// plus the pitch that stands off between it and the next.</summary>
    public static double Height(IReadOnlyList<Part> shown, System.Func<Part, double> height)
    {
        // The pitch goes only between parts, never after the last, and an empty list is 0 high.
        // Name 20, members 40 and hint 18 give 20 + 6 + 40 + 10 + 18 = 94.
        double total = 0;
        for (int i = 0; i < shown.Count; i++)
        {
            total += height(shown[i]);
            if (i < shown.Count - 1) total += After(shown[i]);
        }
        return total;
    }

    /// <summary>What to show at a room this width and height, given what each part measures at that
    /// width.</summary>
    public static Layout Fit(double roomWidth, double roomHeight,
        double nameHeight, double membersHeight, double hintHeight)
    {
        // The headshot is always AvatarSide high, whatever is passed in. A negative measured
        // height counts as 0, so it cannot shrink the total.
        double Measure(Part p) => p switch
        {
            Part.Avatar => AvatarSide,
            Part.Name => System.Math.Max(0, nameHeight),
            Part.Members => System.Math.Max(0, membersHeight),
            _ => System.Math.Max(0, hintHeight),
        };

        double available = System.Math.Max(0, roomHeight);
        var shown = Order.ToList();
        double wanted = Height(shown, Measure);

        // Parts are dropped in Squeeze order only until the rest fits. The title is never in
        // Squeeze, so it always stays; if it alone is too tall, the loop ends with wanted still
        // above available.
        foreach (var part in Squeeze)
        {
            if (wanted <= available) break;
            shown.Remove(part);
            wanted = Height(shown, Measure);
        }

        var above = new Dictionary<Part, double>();
        // A part's gap is the After of the part drawn above it, so dropping a part changes its
        // neighbour's gap. The first part shown gets no entry, and GapAbove gives it 0.
        for (int i = 1; i < shown.Count; i++) above[shown[i]] = After(shown[i - 1]);

        // The block is centred, raised by Lift and never placed above 0. A height of 300 with 94
        // wanted gives (300 - 94) / 2 - 20 = 83; a block that clips starts at 0.
        double top = System.Math.Max(0, Round((available - wanted) / 2 - Lift));

        // Height is rounded up, but Clips compares the unrounded sum.
        return new Layout(shown, above, top, Column(roomWidth),
            System.Math.Ceiling(wanted), wanted > available);
    }

    /// <summary>
    /// Halves round away from zero, so 82.5 becomes 83 rather than the 82 that default banker's
    /// rounding gives.
    /// </summary>
    static double Round(double value) => System.Math.Round(value, System.MidpointRounding.AwayFromZero);

    /// <summary>The words the empty room says: the title, who is in it, and what a message does
    /// here.</summary>
    public static (string Name, string Members, string Hint) Words(string title, IReadOnlyList<string> memberNames)
        => (title, GroupRowWords.MembersOrNone(memberNames),
            "Everyone here sees what you send. Type @ to ask one bot.");

    /// <summary>The pieces the empty room is made of.</summary>
    public enum Part { Avatar, Name, Members, Hint }

    /// <param name="Shown">What to draw, in order.</param>
    /// <param name="Above">How far each part sits below the one above it — a part is laid out at
    /// the height it is asked for, and the pitch carries the air between it and its neighbour.</param>
    /// <param name="Clips">Whether dropping this far was not enough either, and what remains has
    /// to be clipped rather than read.</param>
    public sealed record Layout(IReadOnlyList<Part> Shown, IReadOnlyDictionary<Part, double> Above,
        double Top, double Column, double Height, bool Clips)
    {
        /// <summary>Whether this part is drawn at all.</summary>
        public bool Shows(Part part) => Shown.Contains(part);

        /// <summary>The gap above this part — nothing for a part that is not drawn.</summary>
        public double GapAbove(Part part) => Above.TryGetValue(part, out double gap) ? gap : 0;
    }
}
