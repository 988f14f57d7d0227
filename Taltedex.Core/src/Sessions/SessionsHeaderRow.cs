namespace Taltedex.Core.Sessions;

/// One layout the header's switch, menu and counts may take.
public sealed record SessionsHeaderVariant(bool SwitchIcons, bool CountWords, bool MenuPicture)
{
    public double Spacing => CountWords ? SessionsHeaderRow.WordsSpacing : SessionsHeaderRow.TightSpacing;
    public double CountPadding => CountWords ? SessionsHeaderRow.CountPadWords : SessionsHeaderRow.CountPadTight;
    public double SwitchPadding => SwitchIcons ? SessionsHeaderRow.SwitchPadIcons : SessionsHeaderRow.SwitchPadWords;
}

/// Where the row's controls fall for one variant at one width. The surface draws it; the row
/// doesn't restate it.
public sealed record SessionsHeaderPlacement(
    double? SwitchX,
    double? MenuX,
    double MenuWidth,
    IReadOnlyList<double> CountXs,
    double Width);

/// The geometry behind the Sessions header's single row: widths in, positions out.
/// The container measures; this only computes from the values it is given.
public static class SessionsHeaderRow
{
    public const double WordsSpacing = 8, TightSpacing = 6, CountPadWords = 6, CountPadTight = 4;
    public const double CountMarkGap = 5;
    public const double SwitchPadIcons = 8, SwitchPadWords = 7, SwitchTrack = 2;
    public const double SwitchGlyphGap = 4, SwitchGlyph = 11;
    public const double ControlHeight = 24, ControlRadius = 6, SwitchThumbRadius = 4;
    public const double MenuMinWidth = 64, MenuLeading = 12, MenuLeadingPicture = 9, MenuTrailing = 10;
    public const double MenuChevronGap = 8, MenuChevron = 9;
    public const double NewDot = 8, WorkingMark = 12, WorkingMarkLine = 2;
    public const double WorkingMarkTrack = 0.25, SwitchThumbShare = 0.12;
    public const double MenuStroke = 1;
    public const double Bottom = 8;
    public const int ControlWeight = 500, CountWeight = 400, CountPickedWeight = 600;

    public static double Top(bool desktopLook) => desktopLook ? 6 : 4;

    public static double FontSize(bool desktopLook) => desktopLook ? 12.5 : 13;

    /// "1 new" / "2 working" once words are on, the bare number otherwise.
    public static string CountText(SessionStatusChip chip, int count, bool words) =>
        words ? $"{count} {(chip == SessionStatusChip.New ? "new" : "working")}" : $"{count}";

    /// No counts while on the page.
    public static bool ShowsCounts(bool onPage) => !onPage;

    /// Whether the menu is the row's last control: on the page, or with no counts shown.
    public static bool MenuEndsRow(bool hasMenu, bool onPage, int shownCounts) =>
        hasMenu && (onPage || shownCounts == 0);

    /// The two ends for a row inset of `rowInset`: the leading end is the inset itself, the
    /// trailing end gives up a little of it unless the menu ends the row.
    public static (double LeadingInset, double TrailingInset) Insets(double rowInset, bool menuEndsRow) =>
        (rowInset, Math.Max(0, rowInset - (menuEndsRow ? 0 : 6)));

    /// Every item counted, the switch and the menu included.
    private static int Items(double? switchWidth, double? menuWidth, int counts) =>
        (switchWidth != null ? 1 : 0) + 1 + (menuWidth != null ? 1 : 0) + counts;

    /// <summary>
    /// The slack between the switch and the menu counts as an item of zero width, so its gaps are
    /// still added. For example, switch 100, menu 80, counts 40 and 50 and spacing 8 give five
    /// items and four gaps: 100 + 80 + 90 + 32 = 302.
    /// </summary>
    public static double IdealWidth(
        double? switchWidth,
        double? menuWidth,
        IReadOnlyList<double> counts,
        double spacing) =>
        (switchWidth ?? 0) + (menuWidth ?? 0) + counts.Sum()
            + spacing * (Items(switchWidth, menuWidth, counts.Count) - 1);

    /// The variant to show: the first in the list whose ideal still fits, the last when
    /// none does.
    public static int Pick(IReadOnlyList<double> ideals, double available)
    {
        if (ideals.Count == 0) return 0;
        // An infinite or NaN width means no limit, so the richest variant wins.
        if (!double.IsFinite(available)) return 0;
        for (int i = 0; i < ideals.Count; i++)
            if (ideals[i] <= available + 0.5) return i;
        return ideals.Count - 1;
    }

    /// Where each control sits inside the row. The switch and the counts keep their widths;
    /// the menu takes what is left, never more than its ideal and never less than
    /// `MenuMinWidth` (or its ideal, if smaller). Without a switch or a menu their entries
    /// and gaps simply drop out.
    public static SessionsHeaderPlacement Place(
        double width,
        double? switchWidth,
        double? menuIdeal,
        IReadOnlyList<double> counts,
        double spacing)
    {
        // These gaps include both sides of the slack before the menu, even when the slack ends up
        // at zero.
        double gaps = spacing * (Items(switchWidth, menuIdeal, counts.Count) - 1);
        double content = (switchWidth ?? 0) + counts.Sum() + gaps;
        double menu = 0;
        if (menuIdeal is { } menuWidth)
        {
            // With switch 100, counts 40 and 50 and spacing 8, content is 222. For an ideal of 120
            // at width 300 the menu gets 78. At width 260 only 38 is left, so the menu is held at
            // 64 and Width comes out 286.
            menu = Math.Max(
                Math.Min(MenuMinWidth, menuWidth),
                Math.Min(menuWidth, Math.Max(0, width - content)));
        }
        double free = Math.Max(0, width - content - menu);
        double x = 0;
        double? switchX = null, menuX = null;
        if (switchWidth != null) { switchX = 0; x = switchWidth.Value + spacing; }
        // Leftover space sits before the menu, pushing the menu and counts to the trailing end
        // while the switch stays at 0.
        x += free + spacing;
        if (menuIdeal != null) { menuX = x; x += menu + spacing; }
        var countXs = new List<double>();
        foreach (var w in counts) { countXs.Add(x); x += w + spacing; }

        // This equals max(width, content + menu), so it is never below `width` and rises above it
        // only when the menu's floor forces an overflow.
        double rowWidth = (switchWidth ?? 0) + free + menu + counts.Sum() + gaps;
        return new(switchX, menuX, menu, countXs, rowWidth);
    }

    /// A count's width: padding on both sides, its mark, the gap and its words.
    public static double CountWidth(SessionStatusChip chip, double wordsWidth, bool words) =>
        2 * (words ? CountPadWords : CountPadTight)
            + (chip == SessionStatusChip.New ? NewDot : WorkingMark)
            + CountMarkGap + wordsWidth;

    /// The switch's width: the track on both ends and two sides, each padded, with a glyph
    /// beside its name when icons are on.
    public static double SwitchWidth(double firstName, double secondName, bool icons)
    {
        // With icons each side is 16 + 4 + 11 = 31 plus its name, and without them 14 plus its
        // name. Names 40 and 50 with icons give 4 + 71 + 81 = 156.
        static double Side(double name, bool icons) => 2 * (icons ? SwitchPadIcons : SwitchPadWords)
            + (icons ? SwitchGlyphGap + SwitchGlyph : 0) + name;
        return 2 * SwitchTrack + Side(firstName, icons) + Side(secondName, icons);
    }

    /// The menu's width: its leading edge (with a picture when there is one), the name, the
    /// chevron and the trailing edge, never below `MenuMinWidth`.
    public static double MenuWidth(
        double nameWidth, double? pictureWidth) =>
        Math.Max(MenuMinWidth, (pictureWidth is { } p ? MenuLeadingPicture + p + 6 : MenuLeading)
            + nameWidth + MenuChevronGap + MenuChevron + MenuTrailing);

    /// Richest first: later variants drop the count words, then the switch icons, then the
    /// menu picture.
    public static readonly IReadOnlyList<SessionsHeaderVariant> Variants =
    [
        new SessionsHeaderVariant(true, true, true),
        new SessionsHeaderVariant(true, false, true),
        new SessionsHeaderVariant(false, false, true),
        new SessionsHeaderVariant(false, false, false),
    ];
}
