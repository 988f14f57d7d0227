using Taltedex.Core.Groups;
using Taltedex.Core.Settings;

namespace Taltedex.Core.Bots;

/// <summary>
/// The Bots list, composed as sections - the working set, pinned, user-made sections in
/// their saved order, Unassigned, Hidden. <c>BotListSections</c>.
/// </summary>
public static class BotList
{
    public const string UnassignedName = "Unassigned";
    public const double BadgeRingWidth = 2d;
    public const string EmptyHint = "Drag a bot or group chat here, or right-click one and choose Move to Section.";

    /// <summary>
    /// Composes the list: the working set first, then the pinned section, each user
    /// section, Unassigned, and Hidden.
    /// </summary>
    public static List<BotListSection> Compose(RosterLayout layout, IReadOnlyList<RosterSectionRecord> records)
    {
        List<BotListSection> sections = [];
        // The working set becomes a section only when it holds at least one tile. The pinned
        // section, by contrast, is added whenever the layout has one, even if it is empty.
        if (layout.Tiles.Count > 0) sections.Add(new BotListSection(BotBlock.Tiles, null, null, layout.Tiles));

        var pinned = layout.Sections.FirstOrDefault(s => s.IsPinned);
        if (pinned is not null) sections.Add(new BotListSection(BotBlock.Pinned, RosterRules.PinnedSectionId, "Pinned", pinned.Bots));

        // User sections in their saved order (tiles aside) - a section made but
        // still holding no bot keeps its place in the list.
        HashSet<string> shown = [];
        // The pinned record is skipped because the pinned section was already placed above.
        // Sections from records keep the records' order, and a record with no matching layout
        // section still shows, with no bots.
        foreach (var record in records.Where(r => r.Id != RosterRules.PinnedSectionId))
        {
            sections.Add(new BotListSection(BotBlock.User, record.Id, record.Name,
                layout.Sections.FirstOrDefault(s => s.Id == record.Id)?.Bots ?? []));
            shown.Add(record.Id);
        }
        // Layout sections that no record names come after the recorded ones, in layout order.
        foreach (var section in layout.Sections.Where(s => !s.IsPinned && !shown.Contains(s.Id)))
            sections.Add(new BotListSection(BotBlock.User, section.Id, section.Name, section.Bots));

        // Unassigned and Hidden appear only when non-empty. Unassigned carries no title here, and
        // SidebarGroups names it later.
        if (layout.Unassigned.Count > 0)
            sections.Add(new BotListSection(BotBlock.Unassigned, null, null, layout.Unassigned));
        if (layout.Hidden.Count > 0)
            sections.Add(new BotListSection(BotBlock.Hidden, null, "Hidden", layout.Hidden));
        return sections;
    }

    /// <summary>
    /// The sidebar's composition of the Bots list: group chats fold in at every level
    /// - each as any other row, under its own section, or under Unassigned - headed
    /// by those sections (<c>SidebarGroups</c>).
    /// </summary>
    public static List<BotListSection> SidebarGroups(IReadOnlyList<BotListSection> sections, bool showHidden = false)
    {
        List<BotListSection> groups = [];
        // This is taken from the input before any filtering. A user section that later turns out
        // empty still makes Unassigned read "Unassigned" rather than "Bots".
        bool userSections = sections.Any(s => s.Block == BotBlock.User);
        foreach (var section in sections)
        {
            if (section.Block == BotBlock.Hidden && !showHidden) continue;
            // Hidden rooms are filtered out of every section except Hidden itself. Hidden only
            // reaches this point when showHidden is set.
            var withRooms = section.Block == BotBlock.Hidden
                ? section
                : section with { Rooms = [.. section.Rooms.Where(r => !r.Hidden)] };
            switch (withRooms.Block)
            {
                case BotBlock.Tiles: // Working members tile into their own pins section.
                    groups.Add(withRooms with { Title = "Pinned", Order = PinsOrder(withRooms) });
                    break;
                case BotBlock.Pinned:
                    // Compose places Pinned directly after the working set, so the two fold into
                    // one "Pinned" group. A lone Pinned is dropped when it has neither bots nor
                    // rooms.
                    if (groups.LastOrDefault()?.Block == BotBlock.Tiles)
                    {
                        groups[^1] = groups[^1] with
                        {
                            Bots = [.. groups[^1].Bots, .. withRooms.Bots],
                            Rooms = [.. groups[^1].Rooms, .. withRooms.Rooms],
                            Order = [.. groups[^1].Heads, .. PinsOrder(withRooms)],
                        };
                    }
                    else if (withRooms.Bots.Count > 0 || withRooms.Rooms.Count > 0)
                    {
                        groups.Add(withRooms with { Order = PinsOrder(withRooms) });
                    }
                    break;
                case BotBlock.Unassigned:
                    if (withRooms.Bots.Count > 0 || withRooms.Rooms.Count > 0)
                        groups.Add(withRooms with { Title = NonEmpty(withRooms.Title) ?? (userSections ? UnassignedName : "Bots") });
                    break;
                case BotBlock.Groups: // the list model's own, ungrouped rooms
                case BotBlock.GroupSection:
                    if (withRooms.Rooms.Count > 0) groups.Add(withRooms with { Title = NonEmpty(withRooms.Title) ?? "Group Chats" });
                    break;
                case BotBlock.Everything: // the flat list - no heading, nothing to tile
                    if (withRooms.Bots.Count > 0 || withRooms.Rooms.Count > 0)
                        groups.Add(withRooms with { Title = "" });
                    break;
                default:
                    // A user section stays even when empty, so a freshly made section keeps its
                    // heading.
                    if (withRooms.Bots.Count > 0 || withRooms.Rooms.Count > 0 || withRooms.Block == BotBlock.User)
                        groups.Add(withRooms);
                    break;
            }
        }
        return groups;
    }

    private static string? NonEmpty(string? s) => string.IsNullOrEmpty(s) ? null : s;

    private static List<BotListHead> PinsOrder(BotListSection s)
    {
        return [.. s.Bots.Select(b => new BotListHead(b, null)), .. s.Rooms.Select(r => new BotListHead(null, r))];
    }

    /// <summary>Case-insensitive, in any order - a bot found by its name, handle, role,
    /// or the text of its latest message (<c>BotListContent.matches</c>).</summary>
    public static List<BotRow> Search(IEnumerable<BotRow> bots, string query)
    {
        // A null separator splits on any whitespace, so no word holds a newline. Joining the
        // fields with '\n' below therefore keeps a match from spanning two fields. A blank query
        // returns no rows, not all of them.
        string[] words = query.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries);
        return words.Length == 0 ? [] : bots.Where(b =>
        {
            // The fallback preview text is left out, so searching never matches placeholder
            // wording.
            string hay = string.Join('\n', b.Name, b.Id, "@" + b.Handle, b.Role ?? "", b.Preview.IsFallback ? "" : b.Preview.Line);
            return words.All(w => hay.Contains(w, StringComparison.CurrentCultureIgnoreCase));
        }).ToList();
    }

    public enum RowStatus { Attention, Waking, NeedsInput, Working, Idle }

    /// <summary>What a row says under its title - the latest message, or one of
    /// the roster's states overruling it. <c>BotListRow.RowStatus</c>.</summary>
    public static RowStatus StatusOf(BotRow bot)
    {
        // Precedence is Waking over Attention over NeedsInput over Working. A waking bot with a
        // pending problem reads as Waking.
        if (bot.Attention is not null && !bot.Waking) return RowStatus.Attention;
        if (bot.Waking) return RowStatus.Waking;
        if (bot.NeedsInput is not null) return RowStatus.NeedsInput;
        return bot.IsWorking ? RowStatus.Working : RowStatus.Idle;
    }

    public enum Tone { Secondary, Tint, Attention }

    /// <summary>
    /// The second line under a row's title - an optional leading bold word, then
    /// the text (<c>BotListRow.SecondLine</c>).
    /// </summary>
    public static (string? Prefix, string Text, Tone Tone) SecondLine(BotRow bot) => StatusOf(bot) switch
    {
        RowStatus.Attention => (null, bot.Attention ?? "", Tone.Attention),
        RowStatus.Waking => (null, "Waking up…", Tone.Secondary),
        RowStatus.NeedsInput => (null, bot.NeedsInput ?? "", Tone.Attention),
        RowStatus.Working => (null, bot.Step ?? "Working…", Tone.Tint),
        _ => !bot.Preview.IsFallback && bot.Preview.Text.Trim().Length > 0
            ? (bot.Preview.Prefix, WithFileNames(WithoutTableRules(bot.Preview.Text)), Tone.Secondary)
            : (null, RosterText.NonBlank(bot.Role) ?? "No messages yet", Tone.Secondary),
    };

    /// <summary>Drops a message's markdown table rule lines - "--- | ---" - from a
    /// second-line preview, where they'd read as filler.</summary>
    public static string WithoutTableRules(string text)
    {
        // A rule word has at least three dashes and nothing but '-', ':' and '|'. For example
        // "|---|:--:|" is a rule, while "--" and "a---b" are not.
        static bool IsRule(string w) => w.Count(c => c == '-') >= 3 && w.All(c => c is '-' or ':' or '|');
        // Without "---" there can be no rule word, and the text comes back untouched, spacing
        // included.
        if (!text.Contains("---")) return text;
        List<string> words = [];
        // A "·" is dropped when it would lead or follow another "·", and trailing ones are trimmed
        // below. This way, removing a rule leaves no dangling separators.
        foreach (string w in text.Split(' ', StringSplitOptions.RemoveEmptyEntries))
            if (!IsRule(w) && !(w == "·" && (words.Count == 0 || words[^1] == "·"))) words.Add(w);
        while (words.Count > 0 && words[^1] == "·") words.RemoveAt(words.Count - 1);
        return string.Join(' ', words);
    }

    /// <summary>Reads a "MEDIA:/path/to/file.ext" attachment marker as its
    /// filename - the path is noise in a one-line preview.</summary>
    public static string WithFileNames(string text)
    {
        if (!text.Contains("MEDIA:")) return text;
        // Splitting on single spaces means a path containing spaces is cut at the first one.
        return string.Join(' ', text.Split(' ').Select(word =>
        {
            if (!word.StartsWith("MEDIA:")) return word;
            // "MEDIA:`/tmp/a/report.pdf`" becomes "report.pdf". A path ending in '/' yields an
            // empty name, so the marker is kept as written.
            string media = word["MEDIA:".Length..].Trim('`', '\'', '"');
            string name = media.Split('/').LastOrDefault() ?? "";
            return name.Length > 0 ? name : word;
        }));
    }

    /// <summary>Only a bot waking up shows a spinner in the list.
    /// <c>usesLoadingIndicator</c>.</summary>
    public static bool RowShowsSpinner(BotRow bot) => StatusOf(bot) == RowStatus.Waking;

    /// <summary>
    /// Tile mode puts the working spinner over a problem (the only thing that
    /// rescues one to view), unless the ring is already saying it.
    /// <c>usesWorkingIndicatorOverProblem</c>.
    /// </summary>
    public static bool TileShowsWorkingOverProblem(BotRow bot, RowStatus status, bool ringOn)
        => !ringOn && status == RowStatus.Attention && bot.IsWorking;

    /// <summary>
    /// Tile mode's identity badge - which condition owns the face's corner.
    /// Unread shows only with presence. <c>BotFaceBadge</c>.
    /// </summary>
    public static FaceBadge FaceBadgeOf(BotRow bot, bool tile, bool ringOn, bool presence)
    {
        // Outside tile mode the status is forced to Idle, so only Working, Unread or None can come
        // back.
        var status = tile ? StatusOf(bot) : RowStatus.Idle; // the detail header never waves
        // When the working spinner is covering the problem, Attention falls through to the Working
        // check below.
        if (status == RowStatus.Attention && !TileShowsWorkingOverProblem(bot, status, ringOn))
            return FaceBadge.Attention;
        if (status == RowStatus.Waking) return FaceBadge.Waking;
        if (status == RowStatus.NeedsInput) return FaceBadge.Waiting;
        if (RowBadgeOf(bot) == RowBadge.Working) return FaceBadge.Working;
        return presence && bot.Unread ? FaceBadge.Unread : FaceBadge.None;
    }

    public enum FaceBadge { None, Attention, Waking, Waiting, Working, Unread }

    public enum BadgeGround { Page, SidebarPanel }

    /// <summary>The sidebar panel's badges cut against the panel fill, not the page
    /// beside it - otherwise the corner shows a gap of the wrong grey.</summary>
    public static Rgba BadgeRing(BadgeGround ground, ThemeTokens t) => ground == BadgeGround.SidebarPanel ? t.SidebarPanel : t.Page;

    /// <summary>The brush backing a badge's cut ring - the app's own tokens, so
    /// the ring tracks a theme change without a swap (<c>BotUnreadCountBadge</c>).</summary>
    public static string BadgeRingBrushKey(BadgeGround ground) => ground == BadgeGround.SidebarPanel ? "HQSidebarPanelBrush" : "HQPageBrush";

    /// <summary>
    /// A tile's face badges scale with the face: 36%, floored at 14 and capped at 22 points, on an integral boundary.
    /// </summary>
    public static double BadgeSize(double size) => Math.Round(Math.Min(22, Math.Max(14, size * 0.36)), MidpointRounding.AwayFromZero);

    /// <summary>
    /// The inner dot of the stacked unread badge scales the same way - 24% of the
    /// badge, floored at 8 and capped at 16, on an integral boundary.
    /// </summary>
    public static double PresenceSize(double size) => Math.Round(Math.Min(16, Math.Max(8, size * 0.24)), MidpointRounding.AwayFromZero);

    /// <summary>
    /// The "paused" badge - two points larger than the presence dot.
    /// <c>notConnectedBadgeSize</c>.
    /// </summary>
    public static double WaitingSize(double size) => PresenceSize(size) + 2;

    /// <summary>The working indicator's two dots, sized from its badge - at least
    /// 2 points for a dot and 1 for the gap.</summary>
    public static (double Dot, double Gap) WorkingDots(double badge) => (
        Math.Max(2, Math.Round(badge * 0.15, MidpointRounding.AwayFromZero)),
        Math.Max(1, Math.Round(badge * 0.10, MidpointRounding.AwayFromZero)));

    /// <summary>Which condition's badge a bot's row carries - working. Needs-input
    /// draws no list badge of its own. <c>BotBadge</c>.</summary>
    public enum RowBadge { Working }

    public static RowBadge? RowBadgeOf(BotRow bot) => bot.IsWorking ? RowBadge.Working : null;

    /// <summary>
    /// A row's unread marker - the message received since it was last browsed.
    /// The dot stands down while the working badge is showing.
    /// </summary>
    public static bool ShowsUnread(BotRow bot) => bot.Unread && RowBadgeOf(bot) is null;

    /// <summary>
    /// The one phrase a row reads as for assistive technology - name, current
    /// line, time, marks - joined as <see cref="Spoken"/> does. <c>detailBadgeLabel</c>.
    /// </summary>
    public static string AccessibilityLabel(BotRow bot, string time, bool muted = false)
    {
        var (prefix, text, _) = SecondLine(bot);
        // The bold prefix and the text are spoken as one part, joined by a space.
        List<string> parts = [bot.Name, prefix is null ? text : prefix + " " + text];
        if (time.Length > 0) parts.Add(time);
        if (ShowsUnread(bot)) parts.Add("Unread");
        if (bot.Pinned) parts.Add("Pinned");
        if (muted) parts.Add("Muted");
        if (bot.Hidden) parts.Add("Hidden");
        return Spoken(parts);
    }

    /// <summary>Several spoken facts, joined so NVDA pauses between them - a comma
    /// reads as a run-on. <c>BotPresentationContent.spoken</c>.</summary>
    public static string Spoken(IEnumerable<string> parts)
    {
        string spoken = "";
        foreach (string p in parts)
        {
            // Parts are trimmed, and blank ones are skipped, so an empty time or line adds no
            // stray ". ".
            string t = p.Trim();
            if (t.Length == 0) continue;
            if (spoken.Length == 0) spoken = t;
            else
            {
                // A message preview or a role already ends with its own terminator,
                // so the name joins with a space instead of ". .". Another word
                // still gets the beat.
                bool terminated = ".…!?。！？".Contains(spoken[^1]);
                // For example, ["Ada", "Done.", "5 min ago"] reads "Ada. Done. 5 min ago".
                spoken += (terminated ? " " : ". ") + t;
            }
        }
        return spoken;
    }

    /// <summary>How many of the loaded bots carry the unread dot - the count of
    /// conversations with something to catch up on, the dot's real-life reading.</summary>
    public static int UnreadCount(IEnumerable<BotRow> bots) => bots.Count(b => ShowsUnread(b) && !b.Hidden);

    /// <summary>The heading names no section is titled with — an empty title reads
    /// as an ungrouped bin, and the bin's own title is fixed. Case-insensitive.
    /// <c>BotListSectionDialog.reservedNames</c>.</summary>
    public static readonly string[] ReservedSectionNames = ["Unassigned", "Hidden", "Pinned", "Group Chats"];

    /// <summary>
    /// What deleting a section says will happen to its bots — they are never
    /// deleted, only unfiled. <c>BotListBins.deleteSectionMessage</c>.
    /// </summary>
    public static string? DeleteSectionMessage(int bots) => bots switch
    {
        0 => null,
        1 => "Its bot moves to Unassigned.",
        _ => $"Its {bots} bots move to Unassigned.",
    };

    /// <summary>
    /// Why a section name can't be used — a blank name is allowed (no heading), so
    /// this speaks only of a duplicate: of one of <paramref name="others"/> or a
    /// <see cref="ReservedSectionNames"/>. <paramref name="others"/> are the names
    /// of every section but the one being edited. <c>BotListSectionDialog.problem</c>.
    /// </summary>
    public static string? SectionNameProblem(string name, IEnumerable<string> others)
    {
        string clean = name.Trim();
        if (clean.Length == 0) return null;
        // Reserved names are checked first, so a clash with both reports the heading. The message
        // quotes the reserved spelling, not the typed one.
        string? reserved = ReservedSectionNames.FirstOrDefault(r =>
            string.Equals(r, clean, StringComparison.OrdinalIgnoreCase));
        if (reserved is not null)
            return $"“{reserved}” is already a heading in the Bots list. Choose another name.";
        // Other names are trimmed only for the comparison. The message quotes the name as stored.
        string? taken = others.FirstOrDefault(o => string.Equals(o.Trim(), clean, StringComparison.OrdinalIgnoreCase));
        return taken is null ? null : $"There’s already a section named “{taken}”.";
    }

    /// <summary>
    /// The info screen's Status band - what the bot is doing right now while it is
    /// working, how long since it last acted once it has gone quiet, or nothing
    /// when it has no recorded activity. <c>BotInformationDisplay.StatusText</c>.
    /// </summary>
    public static string? InfoStatus(BotRow bot, DateTimeOffset now)
    {
        // Any non-idle state reports the same text its row's second line shows.
        if (StatusOf(bot) != RowStatus.Idle) return SecondLine(bot).Text;
        if (bot.LastActive is { } at)
        {
            // A time in the future is clamped to zero and reads "Active now". Values are
            // truncated, so 119 seconds reads "1 min ago".
            double seconds = Math.Max(0, (now - at).TotalSeconds);
            if (seconds < 60) return "Active now";
            if (seconds < 3_600) return $"Active {(int)(seconds / 60)} min ago";
            if (seconds < 86_400) return $"Active {(int)(seconds / 3_600)} hr ago";
            // From a day on, the count is in local calendar days, not 24-hour spans. For example,
            // 30 hours that cross one midnight read "Active yesterday".
            int days = (now.LocalDateTime.Date - at.LocalDateTime.Date).Days;
            return days <= 1 ? "Active yesterday" : $"Active {days} days ago";
        }
        return null;
    }
}
