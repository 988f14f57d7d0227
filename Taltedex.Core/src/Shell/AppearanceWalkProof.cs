using Taltedex.Core.Settings;

namespace Taltedex.Core.Shell;

/// <summary>
/// The pure decisions behind the "appearance-pages" walks (EmbodiedWalk.cs · Axiom 3) — kept
/// free of the UI so tests protect each of them, and the walk names a failure in the words
/// this returns (docs/appearance-proof.md).
/// </summary>
public static class AppearanceWalkProof
{
    /// <summary>The suite's name, and its screenshot names.</summary>
    public const string Walk = "appearance-pages";
    public static readonly IReadOnlyList<string> Shots =
    [
        "appearance-chat-bubbles", "appearance-chat-bubbles-desktop",
        "appearance-density-compact-sidebar", "appearance-density-compact-sessions",
        "appearance-sidebar-page", "appearance-sidebar-moved",
        "capabilities-skills-oneline",
    ];

    /// <summary>The corners the walk sets.</summary>
    public const int WalkCorners = 20;

    /// <summary>The sidebar's preference key, as the walk snapshots and restores it.</summary>
    public const string SidebarStoreKey = "sidebar";

    /// <summary>
    /// The skill names the walk fills the Skills row with, so the row is full without touching
    /// the user's install.
    /// </summary>
    public static readonly IReadOnlyList<string> StandInSkills =
        ["web-search", "arxiv", "github-pr", "pdf-reader", "notes-helper", "calendar"];

    /// <summary>
    /// What the walk reads back and restores: the theme keys and the settings window's last category.
    /// </summary>
    public static IReadOnlyList<string> PreferenceKeys { get; } =
        [.. ThemeStore.Key.All, "hqn.settings.lastCategory"];

    /// <summary>The id of a skill's row.</summary>
    public static string SkillRowId(string name) => "skill-row-" + name;

    /// <summary>
    /// Every key's stored value — <c>null</c> for a key nothing has written.
    /// </summary>
    public static IReadOnlyDictionary<string, string?> Snapshot(
        Func<string, string?> read, IEnumerable<string> keys)
        => keys.Distinct().ToDictionary(k => k, read);

    /// <summary>
    /// What a restore did not put back, or <c>null</c> when every key holds its value
    /// (docs/conventions.md · Unconditional UI).
    /// </summary>
    public static string? Restored(IReadOnlyDictionary<string, string?> before, Func<string, string?> now)
    {
        // String != compares values, and null equals null, so a key that was unset and is still
        // unset counts as put back. now is called again for each miss to word it.
        var missed = before.Where(kv => now(kv.Key) != kv.Value)
            .Select(kv => $"{kv.Key} is {Shown(now(kv.Key))}, not {Shown(kv.Value)}").ToList();
        // Misses are joined with "; ", for example "not put back: sidebar is unset, not “left”".
        return missed.Count == 0 ? null : "not put back: " + string.Join("; ", missed);
    }

    /// <summary>
    /// Unset and empty are worded differently: null reads unset, and "" reads “”.
    /// </summary>
    private static string Shown(string? value) => value is null ? "unset" : $"“{value}”";

    /// <summary>
    /// What the walk found about the corners preview, or <c>null</c> when it is all right: the
    /// points label word for word, the preview drawn at exactly <c>expected</c>, the slider at
    /// <c>expected</c>, and the slider saying the corner word the settings window speaks.
    /// </summary>
    public static string? CornersShown(
        int expected, string? pointsText, double previewRadius, double sliderValue, string? spoken)
    {
        // Checks run in order and only the first failure is reported. The label must match
        // exactly, and a null label always fails.
        if (pointsText != ChatBubbles.CornersValue(expected))
            return $"Corners reads {pointsText ?? "nothing"}, not {ChatBubbles.CornersValue(expected)}";
        // The 0.01 margin allows for layout rounding: 19.995 passes for 20, and 19.98 fails.
        if (Math.Abs(previewRadius - expected) > 0.01)
            return $"the preview's message has {previewRadius:0.#} pt corners, not {expected}";
        if (Math.Abs(sliderValue - expected) > 0.01)
            return $"the slider sits at {sliderValue:0.#}, not {expected}";
        if (spoken != ChatBubbles.CornersSpoken(expected))
            return $"the slider says {spoken ?? "nothing"}, not {ChatBubbles.CornersSpoken(expected)}";
        return null;
    }

    /// <summary>
    /// What the reviewed Chat Bubbles page got wrong, or <c>null</c> when the page is all right
    /// for <paramref name="state"/>: the Tinted row is there exactly when the style row is shown,
    /// its switch is on precisely when the style is Tinted, and the page's notes are among the
    /// texts the window draws.
    /// </summary>
    public static string? BubblesPage(ThemeState state, bool tintedShown, bool tintedOn,
        IReadOnlyCollection<string> texts)
    {
        var styleShown = ChatBubbles.ShowsStyle(state);
        // The Tinted row's presence must follow the style row both ways. The message names
        // whichever side went wrong.
        if (tintedShown != styleShown)
            return styleShown
                ? "the iOS look's Chat Bubbles has no Tinted switch"
                : "the Desktop Look's Chat Bubbles shows Tinted";
        // The switch is judged only when the style row shows, and it is compared against the style
        // as shown, not the raw stored value.
        if (styleShown && tintedOn != (ChatBubbles.Shown(state.BubbleStyle) == BubbleStyle.Tinted))
            return $"Tinted shows {(tintedOn ? "on" : "off")} with the style {BubbleStyles.Title(ChatBubbles.Shown(state.BubbleStyle))}";
        // Footer paragraphs are joined with a blank line, and the result must equal one drawn text
        // exactly; a partial match fails.
        var footer = string.Join("\n\n", ChatBubbles.Footer(state, false));
        return texts.Contains(footer) ? null : $"the page's notes don't read “{footer}”";
    }

    /// <summary>
    /// What the review of the saved bubbles found, or <c>null</c>: the Desktop Look is off, the
    /// corners are what the walk set, and the style is the one picked.
    /// </summary>
    public static string? BubblesSaved(ThemeState state, int corners, BubbleStyle style)
    {
        if (state.DesktopLook) return "the Desktop Look is on";
        if (state.BubbleCorners != corners) return $"the iOS look's Corners is {state.BubbleCorners}, not {corners}";
        // The stored corners can match while messages draw at another size, so both values are
        // checked.
        if (state.AppliedBubbleCorners != corners) return $"messages draw at {state.AppliedBubbleCorners} pt, not {corners}";
        if (state.BubbleStyle != style) return $"the bubble style is {BubbleStyles.Title(state.BubbleStyle)}, not {BubbleStyles.Title(style)}";
        return null;
    }

    /// <summary>
    /// What the reviewed Chat Bubbles row reads, or <c>null</c> when it reads its live value
    /// (ChatBubbles.Value's own rule).
    /// </summary>
    public static string? BubblesRowReads(ThemeState state, string? name)
    {
        var expected = "Chat Bubbles, " + ChatBubbles.Value(state);
        return name == expected ? null : $"the Chat Bubbles row reads “{name ?? "nothing"}”, not “{expected}”";
    }

    /// <summary>The kinds of sidebar row the walk measures.</summary>
    public enum SidebarRow { Bot = 0, Room, Chat, Place, Other }

    /// <summary>The first visible sidebar row whose real height differs from the measured size, or <c>null</c>.</summary>
    public static string? SidebarRowsAt(
        IReadOnlyList<(SidebarRow kind, double height)> rows, DensitySizes.SidebarSizes z)
    {
        // Both presence checks come before any height, so an empty list reports the missing bot.
        if (!rows.Any(r => r.kind == SidebarRow.Bot)) return "the sidebar shows no bot";
        if (!rows.Any(r => r.kind == SidebarRow.Place)) return "the sidebar shows no place";
        foreach (var (kind, h) in rows)
        {
            // Room rows are held to the bot row height. Other rows have no target, so any height
            // passes.
            var wanted = kind switch
            {
                SidebarRow.Chat => z.ChatRow,
                SidebarRow.Place => z.PlaceRow,
                SidebarRow.Bot or SidebarRow.Room => z.BotRow,
                _ => (double?)null,
            };
            if (wanted is { } n && Math.Abs(h - n) > 0.01)
                return $"a {kind.ToString().ToLowerInvariant()} row is {h:0.#} tall, not {n:0.#}";
        }
        return null;
    }

    /// <summary>A chat row's real height and the words' offset from the row's top, or <c>null</c>.</summary>
    public static string? SessionRowsAt(IReadOnlyList<(double height, double pad)> rows, DensitySizes.SessionSizes z)
    {
        // An empty list fails. Otherwise the first row off in height or padding is the one
        // reported.
        if (rows.Count == 0) return "Sessions shows no chat";
        foreach (var (h, pad) in rows)
        {
            if (Math.Abs(h - z.Row) > 0.01) return $"a chat row is {h:0.#} tall, not {z.Row:0.#}";
            if (Math.Abs(pad - z.Pad) > 0.01) return $"a chat row has {pad:0.#} over its words, not {z.Pad:0.#}";
        }
        return null;
    }

    /// <summary>
    /// What one Add to Sidebar toggle did, or <c>null</c> for exactly that: the list gains the
    /// entry at its end and keeps its order otherwise; a toggle on an entry the list already
    /// shows is reported.
    /// </summary>
    public static string? Added(IReadOnlyList<string> before, IReadOnlyList<string> after, string id)
        => before.Contains(id) ? $"{id} was in the sidebar already"
            : WalkProof.Order(after, [.. before, id], $"the sidebar after turning {id} on");

    /// <summary>What one Move Up did, or <c>null</c>: that entry up one place, everything else as it was.</summary>
    public static string? MovedUp(IReadOnlyList<string> before, IReadOnlyList<string> after, string id)
    {
        var i = before.ToList().IndexOf(id);
        // An index of -1 means the entry is not in the sidebar, and 0 means it is already at the
        // top; both are reported rather than moved.
        if (i <= 0) return $"{id} can't move up from {(i < 0 ? "outside the sidebar" : "the top")}";
        var expected = before.ToList();
        expected.RemoveAt(i);
        // For ["a","b","c"] and "c": i = 2, and the expected order becomes ["a","c","b"].
        expected.Insert(i - 1, id);
        return WalkProof.Order(after, expected, $"the sidebar after Move Up on {id}");
    }

    /// <summary>What the Use Default Tabs switch shows, or <c>null</c>: shown only when the places differ from the defaults.</summary>
    public static string? UseDefaultShown(bool isDefault, bool shown)
        => shown == !isDefault ? null
            : !shown ? "no Use Default Tabs with the places changed"
                : "Use Default Tabs shows with the default places";

    /// <summary>
    /// What the Skills rows look like, or <c>null</c> when every expected name has a row that
    /// takes exactly <paramref name="lines"/> lines and is cut at the tail.
    /// </summary>
    public static string? SkillRowsOneLine(
        IReadOnlyList<(string name, int lines, bool cutAtTail)> rows, IReadOnlyList<string> expected, int lines)
    {
        // Names match by ordinal comparison. Rows beyond the expected names are still held to the
        // line rule below.
        var missing = expected.Where(n => rows.All(r => r.name != n)).ToList();
        if (missing.Count > 0) return "Skills has no row for " + string.Join(", ", missing);
        foreach (var (name, n, cut) in rows)
        {
            // A count of 0, on either side, is worded as "any number". Only the first failing row
            // is reported.
            if (n != lines) return $"{name}'s line takes {(n == 0 ? "any number of" : n.ToString())} lines, not {(lines == 0 ? "any number" : lines.ToString())}";
            if (!cut) return $"{name}'s line isn't cut at its tail";
        }
        return null;
    }
}
