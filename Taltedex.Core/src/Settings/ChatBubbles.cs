using System;
using System.Collections.Generic;
using System.Linq;
using Taltedex.Core.Gateways;

namespace Taltedex.Core.Settings;

/// <summary>
/// The texts and rules of the Settings ▸ Chats page, named once for every
/// shell.
/// </summary>
public static class ChatBubbles
{
    public const string SectionTitle = "Chats";

    /// <summary>The row's label.</summary>
    public const string Label = "Chat Bubbles";

    /// <summary><c>data-row</c> on the row itself.</summary>
    public const string RowId = "settings.chat-bubbles-row";

    /// <summary>The row's navigation target: the page it opens.</summary>
    public const string Target = "chat-bubbles";

    /// <summary><c>data-page</c> on the destination's root.</summary>
    public const string PageId = "settings.chat-bubbles";

    public const string CornersLabel = "Corners";
    public const string CornersName = "Bubble Corners";
    public const string CornersId = "theme.bubbleCorners";

    /// <summary>The toggle's label.</summary>
    public const string TintedLabel = "Tinted";
    public const string TintedId = "theme.tintedBubbles";
    public const string TintedNeedsBackground = "Tinted takes its colors from your Chat Background. Choose one in Appearance › Backgrounds; until then, messages are solid.";
    /// <summary>
    /// The text's "4 pt" repeats ChatVisualTokens.DesktopCorners and does not follow that constant
    /// if it changes.
    /// </summary>
    public const string DesktopNote = "How round your messages and the message box are. 4 pt is the desktop app’s. The iOS look has its own Corners, Style and Color, here once the Desktop Look is off.";

    /// <summary>
    /// The range is (0, 24): twice the default corner. The same bounds serve both looks' corner
    /// values, since Corners switches between them.
    /// </summary>
    public static (int Min, int Max) Range => (0, ChatVisualTokens.DefaultCorners * 2);

    /// <summary>Whether Glass may be chosen at all. It may not: the
    /// definition stays in the model, and the surface offers Solid and
    /// Tinted.</summary>
    public static bool GlassOffered => false;

    public static bool TextBoxIsFixed => true;

    /// <summary>The styles the Style segment selects between.</summary>
    public static IReadOnlyList<BubbleStyle> Offered { get; } = GlassOffered
        ? [BubbleStyle.Solid, BubbleStyle.Glass, BubbleStyle.Tinted, BubbleStyle.Card]
        : [BubbleStyle.Solid, BubbleStyle.Tinted];

    /// <summary>The choice as the segment shows it: a style that is not
    /// offered, such as Glass, reads back as Solid.</summary>
    public static BubbleStyle Shown(BubbleStyle stored)
        => Offered.Contains(stored) ? stored : BubbleStyle.Solid;

    /// <summary>The chooser's value line: while the Desktop Look is on,
    /// its corner value; otherwise the title of the style shown.</summary>
    public static string Value(ThemeState state)
        => state.DesktopLook
            ? CornersValue(state.DesktopCorners)
            : BubbleStyles.Title(Shown(state.BubbleStyle));

    /// <summary>The corner value the page's control shows and nudges:
    /// the Desktop Look's while it is on, the iOS look's otherwise.</summary>
    public static int Corners(ThemeState state)
        => state.DesktopLook ? state.DesktopCorners : state.BubbleCorners;

    public static string CornersValue(int points) => $"{points} pt";

    /// <summary>
    /// This is the spoken form of CornersValue, with the unit written out in full.
    /// </summary>
    public static string CornersSpoken(int points) => $"{points} points";

    /// <summary>
    /// The Style segment is hidden whenever the Desktop Look is on, in step with Value and Footer.
    /// </summary>
    public static bool ShowsStyle(ThemeState state) => !state.DesktopLook;

    /// <summary>Stores the corner value the page's control chose, for the
    /// Desktop Look while it is on.</summary>
    public static void SetCorners(ThemeStore store, ThemeState state, int points)
        => store.SetBubbleCorners(points, state.DesktopLook);

    /// <summary>Whether a bot's replies are drawn in bubbles: the Reply Bubbles switch shows the applied
    /// value, which the Desktop Look decides by itself.</summary>
    public static bool ReplyBubblesOn(ThemeState state, bool dark) => !state.AppliedPlainReplies;

    /// <summary>Why the Reply Bubbles switch can't be changed, or null when it can: under the Desktop Look
    /// replies have bubbles exactly while High Contrast is on.</summary>
    public static string? ReplyBubblesDisabledNote(ThemeState state, bool dark) => state.DesktopLook
        ? "The Desktop Look draws replies without bubbles, and with them while High Contrast is on."
        : null;

    /// <summary>The page's note.</summary>
    public static string Note
        => "How round the corners of messages in chats are, and whether they’re Tinted with the colors of your Chat Background. 12 pt is the standard. With Reduce Transparency on, messages stay solid. The Desktop Look has its own Corners, here once it is on. "
            + DeviceWord.OnlyHere;

    /// <summary>The page's footer: the desktop note while the Desktop
    /// Look is on; otherwise the note, joined by Tinted's rider when the
    /// style shown takes its colors from a chat background there is
    /// none of.</summary>
    public static IReadOnlyList<string> Footer(ThemeState state, bool hasChatBackground)
        => state.DesktopLook
            ? [DesktopNote]
            : Shown(state.BubbleStyle) is BubbleStyle.Tinted or BubbleStyle.Card && !hasChatBackground
                ? [Note, TintedNeedsBackground]
                : [Note];

    /// <summary>The corner a message's bubble is drawn at, in design
    /// points.</summary>
    public static double MessageCorner(ThemeState state)
        => state.AppliedBubbleCorners * ChatVisualTokens.Dip;

    /// <summary>The style a message row is drawn in. Tinted takes its
    /// colors from the chat background: a store with no picked
    /// background has nothing to take, and draws Solid.</summary>
    public static BubbleStyle Drawn(ThemeState state, bool hasChatBackground)
    {
        // Reading through Shown means a stored Glass is drawn as Solid, just as the segment shows
        // it.
        var style = Shown(state.AppliedBubbleStyle);
        return style is BubbleStyle.Tinted && !hasChatBackground ? BubbleStyle.Solid : style;
    }

    /// <summary>Tells the rows already on screen that the applied bubble
    /// look changed: chat rows do not bind their shape to the state, so
    /// they cannot pick the new value up by re-reading it.</summary>
    public static event Action? Changed;

    /// <summary>Returns whether the applied value changed, and says so
    /// when it did.</summary>
    public static bool Notify(ThemeState was, ThemeState now)
    {
        // Only these four applied fields count as a change. A change anywhere else in the state
        // returns false and leaves the rows on screen as they are.
        if (was.AppliedBubbleCorners == now.AppliedBubbleCorners
            && was.DesktopLook == now.DesktopLook
            && was.AppliedBubbleStyle == now.AppliedBubbleStyle
            && was.AppliedPlainReplies == now.AppliedPlainReplies)
            return false;
        // This is null when nothing has subscribed. Handlers run on the caller's thread before the
        // method returns, and an exception thrown by one of them skips the return.
        Changed?.Invoke();
        return true;
    }
}

/// <summary>
/// The chat surface's design constants, in design points (Apple's points
/// times <see cref="Dip"/>), named once here so every shell has one name
/// for each: the column, the message bubble's geometry and type, the
/// sidebar's sizes, and the light and dark colors.
/// </summary>
public static class ChatVisualTokens
{
    /// <summary>One point in this build's design points.</summary>
    public const double Dip = 0.77;

    /// <summary>Bubble corner: the iOS look's default Corners.</summary>
    public const int DefaultCorners = 12;

    /// <summary>The Desktop Look's initial corner.</summary>
    public const int DesktopCorners = 4;

    public const double Side = 16 * Dip;

    /// <summary>The widest the whole story may grow.</summary>
    public const double Column = 1280 * Dip;

    /// <summary>The widest a message bubble may grow.</summary>
    public const double BubbleMax = 728 * Dip;

    /// <summary>The gap between messages of one run.</summary>
    public const double RunGap = 2 * Dip;

    /// <summary>The gap between turns.</summary>
    public const double TurnGap = 6 * Dip;

    /// <summary>How long apart messages may be and still share a run.</summary>
    public const int RunSeconds = 300;

    public const double OpenWidth = 300 * Dip;

    public const double HeadingHeight = 30 * Dip;

    /// <summary>The timestamp's gap right of the bubble.</summary>
    public const double TimeTrailing = 10 * Dip;

    /// <summary>The timestamp's setting above the run's bottom rim.</summary>
    public const double TimeBottom = 5 * Dip;

    public const double TimeGap = 12 * Dip;

    /// <summary>The bubble's horizontal padding.</summary>
    public const double PadH = 16 * Dip;

    /// <summary>The bubble's vertical padding.</summary>
    public const double PadV = 9 * Dip;

    /// <summary>The horizontal padding of a run's tool rows.</summary>
    public const double ToolPadH = 12 * Dip;

    /// <summary>The tool row's vertical padding.</summary>
    public const double ToolPadV = 8 * Dip;

    /// <summary>The tail's wing width.</summary>
    public const double TailWidth = 8 * Dip;

    /// <summary>The tail's height.</summary>
    public const double TailHeight = 17 * Dip;

    /// <summary>How far the tail's wings overhang the bubble's rim.</summary>
    public const double TailOverlap = Dip;

    public const double SidebarSmall = 15 * Dip;
    public const double SidebarMore = 15.5 * Dip;
    public const double SidebarCount = 16 * Dip;
    public const double SidebarSearch = 17 * Dip;
    public const double PlaceIcon = 18 * Dip;

    /// <summary>
    /// These are numeric font weights on the usual 100–900 scale.
    /// </summary>
    public const ushort Regular = 400;
    public const ushort Medium = 500;
    public const ushort Semibold = 600;

    /// <summary>The glass fill: the page mixed a little toward the ink,
    /// more in dark, at a fixed opacity.</summary>
    public static Rgba GlassTint(Rgba page, Rgba ink, bool dark)
    {
        // A mix of 0 would give the page color and 1 the ink color. The alpha is always 0.85,
        // whatever the alpha of the two inputs.
        var mix = dark ? 0.14 : 0.1;
        return new Rgba(page.R + (ink.R - page.R) * mix, page.G + (ink.G - page.G) * mix, page.B + (ink.B - page.B) * mix, 0.85);
    }

    /// <summary>How far the timestamp moves in so a corner rounder than
    /// the default does not cut into it; none for square bubbles.</summary>
    public static double ClockInset(int corner, bool square)
    {
        // Gap(r) is how far inside the rounded corner a point sits that lies 10 pt in from the
        // side and 5 pt up from the bottom, the same offsets as TimeTrailing and TimeBottom. A
        // negative gap means the point falls outside the curve. For example, Gap(12) = 12 − √(4 +
        // 49) ≈ 4.72.
        static double Gap(double r) => r - Math.Sqrt((r - 10) * (r - 10) + (r - 5) * (r - 5));

        if (square || corner <= DefaultCorners)
            return 0;
        var standard = Gap(DefaultCorners);
        if (Gap(corner) >= standard)
            return 0;
        // The clearance the default corner gives is kept. The inset d moves the point in by the
        // same amount on both axes until its distance from the corner's center equals corner −
        // standard.
        var reach = corner - standard;
        // This solves (corner − d − 10)² + (corner − d − 5)² = reach² for d, rounds up to a whole
        // point, and then scales by Dip. For example, a corner of 24 gives reach ≈ 19.28, so d ≈
        // 3.10 rounds up to 4, which is 3.08 design points.
        return Math.Ceiling((2 * corner - 10 - 5 - Math.Sqrt(2 * reach * reach - 25)) / 2) * Dip;
    }

    /// <summary>The widest a bubble may be inside the given width: an
    /// incoming table takes it all, an own message in large text 90%,
    /// otherwise at most <see cref="BubbleMax"/>, an own message 80%.</summary>
    public static double BubbleWidth(double innerWidth, bool mine, bool largeText, bool table = false)
    {
        // An incoming table may fill the whole width, with no BubbleMax cap.
        if (!mine && table)
            return innerWidth;
        // An own message in large text also escapes the BubbleMax cap.
        if (mine && largeText)
            return innerWidth * 0.9;
        // For example, with an inner width of 1000, an own message gets min(560.56, 800) = 560.56.
        return Math.Min(BubbleMax, mine ? innerWidth * 0.8 : innerWidth);
    }

    /// <summary>Each text style's size and weight, for the iOS look or the
    /// Desktop Look.</summary>
    public static ChatVisualTokens.TypeRamp Type(bool desktop)
        => desktop ? DesktopType : StandardType;

    private static TypeRamp MakeType(bool desktop)
    {
        Face Em(double apple, double desktopPt, ushort appleWeight = Regular, ushort desktopWeight = Regular)
        {
            // Each size is scaled (×1.3 on desktop, ×1.15 otherwise) and then rounded to the
            // nearest half point, with halves going up. For example, Body on the iOS look is 17 ×
            // 1.15 = 19.55, which becomes 19.5. On desktop it is 15 × 1.3 = 19.5.
            var points = Math.Round((desktop ? desktopPt * 1.3 : apple * 1.15) * 2, MidpointRounding.AwayFromZero) / 2;
            // The Desktop Look never goes below 15 pt. Caption2 there works out to 11 × 1.3 =
            // 14.3, which rounds to 14.5 and is then raised to 15.
            return new Face((desktop ? Math.Max(15, points) : points) * Dip, desktop ? desktopWeight : appleWeight);
        }

        // The arguments are positional and must follow TypeRamp's order, from LargeTitle through
        // Caption2. Swapping two of them silently swaps those two styles' sizes.
        return new TypeRamp(
            Em(34, 22, Regular, Semibold), Em(28, 20, Regular, Semibold), Em(22, 18, Regular, Semibold), Em(20, 16, Regular, Semibold), Em(17, 15, Semibold, Semibold),
            Em(17, 15), Em(16, 14), Em(15, 13.5), Em(13, 12.5), Em(13, 12), Em(13, 11));
    }

    /// <summary>One type sample: the size every glyph is measured at and
    /// the weight it is drawn in.</summary>
    public readonly record struct Face(double Size, ushort Weight);

    /// <summary>The text styles this design renders, and the lines and
    /// gaps derived from them.</summary>
    public sealed record TypeRamp(Face LargeTitle, Face Title1, Face Title2, Face Title3, Face Headline, Face Body, Face Callout, Face Subhead, Face Footnote, Face Caption1, Face Caption2)
    {
        /// <summary>The body's line: 1.45 × the body size, rounded up to
        /// the point.</summary>
        public double BodyLine => Math.Ceiling(Body.Size / Dip * 1.45) * Dip;

        /// <summary>A code span's size: 0.9 × the body size, rounded half
        /// away from zero.</summary>
        public double InlineCode => Math.Round(Body.Size / Dip * 0.9, MidpointRounding.AwayFromZero) * Dip;

        /// <summary>Code block line: 1.5 × the footnote size, rounded up.</summary>
        public double CodeLine => Math.Ceiling(Footnote.Size / Dip * 1.5) * Dip;

        /// <summary>A table's cell lines: 1.4 × the footnote size, rounded
        /// up.</summary>
        public double TableLine => Math.Ceiling(Footnote.Size / Dip * 1.4) * Dip;

        /// <summary>A heading's line: 1.3 × its size, rounded up.</summary>
        public double HeadingLine(int level) => Math.Ceiling(Heading(level).Size / Dip * 1.3) * Dip;

        /// <summary>A heading's face: the body size scaled by level, weight
        /// 600.</summary>
        public Face Heading(int level)
            => new(Math.Round(Body.Size / Dip * level switch { 1 => 1.25, 2 => 1.125, _ => 1.0625 }, MidpointRounding.AwayFromZero) * Dip, 600);

        /// <summary>The paragraph gap: 11.2 pt at a 17 pt body, in
        /// proportion to the body size.</summary>
        public double ParagraphGap => Math.Round(11.2 * Body.Size / Dip / 17.0, MidpointRounding.AwayFromZero) * Dip;
    }

    /// <summary>The two schemes' token values: Page is the chat page, Ink
    /// the foreground tone, Accent the link and caret color, Incoming and
    /// Outgoing the bubble fills, and OutgoingTime the timestamp over an
    /// outgoing bubble.</summary>
    public sealed record Palette(Rgba Page, Rgba Ink, Rgba Accent, Rgba Incoming, Rgba Outgoing, Rgba OutgoingTime);

    /// <summary>
    /// In light mode, the accent and the outgoing fill are the same color. In dark mode they
    /// differ.
    /// </summary>
    public static readonly Palette Light = new(
        Rgba.Hex(0xfefefe), Rgba.Hex(0x1f2328), Rgba.Hex(0x0053fd), Rgba.Hex(0xe9e9eb), Rgba.Hex(0x0053fd), Rgba.White.Alpha(0.85));
    public static readonly Palette Dark = new(
        Rgba.Hex(0x0d1015), Rgba.Hex(0xe6edf3), Rgba.Hex(0x4a84fe), Rgba.Hex(0x26282c), Rgba.Hex(0x3863bf), Rgba.White.Alpha(0.88));

    private static readonly TypeRamp StandardType = MakeType(false);
    private static readonly TypeRamp DesktopType = MakeType(true);

    /// <summary>The sidebar's sizes, compact or regular.</summary>
    public static DensitySizes.SidebarSizes Sidebar(bool compact)
        => compact
            ? new DensitySizes.SidebarSizes(28 * Dip, 40 * Dip, PlaceIcon, 34 * Dip, 32 * Dip, SidebarMore)
            : new DensitySizes.SidebarSizes(34 * Dip, 45.5 * Dip, 19.5 * Dip, 39 * Dip, 36 * Dip, 17 * Dip);
}
