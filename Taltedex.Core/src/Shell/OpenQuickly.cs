using System.Globalization;
using Taltedex.Core.BotPages;
using Taltedex.Core.Settings;

namespace Taltedex.Core.Shell;

/// <summary>The pure decisions behind Open Quickly, the ⌘K command palette (task 205) —
/// what's in it and how a pick turns into navigation. No Avalonia, so the list's contents,
/// the quick filter, the no-results copy, the recent-chats ordering and the pick routing
/// are all unit-testable; the dialog and its search field just render and call in.
/// <para>One list, every surface: each provider's results land in a <see cref="Group"/>
/// (the Overview's section, reused), headed by its upper-case label and spoken as
/// "label, n results". Recent chats (up to <see cref="RecentLimit"/>, newest first) show
/// before the user has written a word; typing re-runs every provider and the list
/// regroups, each row naming what it is ("Chat · Helper", "Settings · Chat Window") —
/// the discoverability that makes this a palette rather than a second search page.</para>
/// <para>The whole catalogue is matched, shown or not: Quick Settings actions, Settings
/// pages, sessions (hidden terminal-run ones excluded, as everywhere), bot pages, fixed
/// destinations (Command Center, Settings, hub boards) and the creation actions. The
/// Knowledge fact index stays the Knowledge page's business: one search engine underneath,
/// two experiences on top.</para>
/// <para>Single-line Title/Detail immutable rows, field style matching
/// <see cref="MoreSearch.Item"/>; the lone held state (the order of the list the user is
/// stepping through) lives in the dialog, not here. Friendly model names apply (callers
/// pass names already).</para></summary>
public static class OpenQuickly
{
    /// <summary>The field's accessibility name — "field, Open Quickly" — provided as
    /// automation properties rather than a TextBox Watermark (task 205 AC: the
    /// Assistive-Interface tree asserts an empty watermark marker).</summary>
    public const string FieldName = "Open Quickly";

    /// <summary>Placeholder text, visible as a label adjacent to the field rather than the
    /// input's watermark marker.</summary>
    public const string Placeholder = "Search Sessions, Pages and Actions";

    public const string RecentTitle = "Recent";
    public const string NoRecent = "No recent chats";

    /// <summary>How many recent chats are offered at rest (also the spoken contract's cap).</summary>
    public const int RecentLimit = 8;

    /// <summary>Natural panel width, CSS design px, and the side insets it is clamped between
    /// (what the Avalonia dialog sizes to: centered, ~10% top room, ≤ ~⅔ of the window tall).
    /// Knowledge's number (task 193): six slots, one document-panel width.</summary>
    public const double PanelWidth = 493;

    /// <summary>"No results for “q”" — the empty state's copy, quotes included (task 205).
    /// Only shown while a query is typed; at rest the Recent group stands in.</summary>
    public static string NoResults(string query) => $"No results for “{query}”";

    /// <summary>At rest: the most recent chats that aren't hidden, as a single-entry list
    /// of <see cref="MoreSearch.Kind.Sessions"/> groups (empty when there are none).
    /// <paramref name="chats"/> arrive pooled across profiles and unordered;
    /// <paramref name="limit"/> bounds the list (the dialog offers <see cref="RecentLimit"/>).</summary>
    public static IReadOnlyList<MoreSearch.Group> Recent(IEnumerable<Chat> chats, int limit = RecentLimit)
    {
        // Chats never active (null LastActive) sort after every dated one. OrderByDescending is
        // stable, so ties keep their input order. A limit of zero or less takes nothing, which
        // yields the empty result below.
        var items = chats.Where(c => !MoreSearch.HiddenSession(c.Title))
            .OrderByDescending(c => c.LastActive ?? DateTimeOffset.MinValue)
            .Take(limit)
            .Select(c => new MoreSearch.Item(c.Profile + "|" + c.Id,
                MoreSearch.SessionTitle(c.Title), c.Detail))
            .ToList();
        // No group at all rather than a group with zero items, so an empty list means there are no
        // recent chats. The group's count is the number of rows actually taken, never the pool
        // size.
        return items.Count == 0
            ? []
            : [new MoreSearch.Group(MoreSearch.Kind.Sessions, items, items.Count)];
    }

    /// <summary>A session row's Detail: "bot · Today/Yesterday/Nov 5, 2026" from the
    /// CLI-local last-active time (see <c>_parse_session_log_iso</c> — no zone to convert,
    /// so the row reads it as-is). <paramref name="localWhen"/> null (never active) shows
    /// the bot name alone.</summary>
    public static string ChatDetail(string bot, DateTime? localWhen, DateTime today,
                                    CultureInfo? culture = null)
    {
        // A null time returns the bare bot name with no separator.
        if (localWhen is not { } when) return bot;
        // Only calendar days are compared; the time of day in both values is ignored, and no zone
        // or Kind conversion happens.
        var date = when.Date;
        // With today on Nov 6, a time on Nov 6 reads "Today" and one on Nov 5 reads "Yesterday".
        // Nov 4 falls through to the "MMM d, yyyy" format. Future dates also take that format.
        var day = date == today.Date ? "Today"
            : date == today.Date.AddDays(-1) ? "Yesterday"
            : date.ToString("MMM d, yyyy", culture ?? CultureInfo.CurrentCulture);
        return bot + " · " + day;
    }

    /// <summary>Result-id section names for the existing <see cref="MoreSearch.Kind"/>
    /// buckets, echoing Knowledge's dotted mapping: "openquickly.actions.new-task".</summary>
    public static string KindId(MoreSearch.Kind kind)
        => kind switch
        {
            MoreSearch.Kind.GoTo => "goTo",
            MoreSearch.Kind.Bots => "bots",
            MoreSearch.Kind.Sessions => "sessions",
            MoreSearch.Kind.Settings => "settings",
            _ => "actions",
        };

    /// <summary>The automation id of a result row: the existing <see cref="MoreSearch.Item.Id"/>
    /// scoped under its section — stable, unique even across profiles.</summary>
    public static string RowAutomationId(MoreSearch.Kind kind, MoreSearch.Item item)
        => "openquickly." + KindId(kind) + "." + item.Id;

    /// <summary>A row as VoiceOver reads it: title, then the muted context line ("Font,
    /// Chat Window") when there is one — the Detail is the "what it is" in a palette that
    /// grouped everything into one list with section headers, so the section is already
    /// there and not repeated per row.</summary>
    public static string SpokenName(MoreSearch.Item item)
        => item.Detail.Length == 0 ? item.Title : $"{item.Title}, {item.Detail}";

    /// <summary>The panel width: natural, but always at least 40 px clear of each side.</summary>
    public static double PanelWidthIn(double windowWidth) => Math.Max(0, Math.Min(PanelWidth, windowWidth - 80));

    /// <summary>The window's top room — about 10% of its height, rounded half away from
    /// zero, but never less than 72 px.</summary>
    public static double TopRoom(double windowHeight) => Math.Max(72, Math.Round(windowHeight * 0.1, MidpointRounding.AwayFromZero));

    /// <summary>The result list's height: the content up to what the window allows
    /// (<c>TopRoom + ~80 px below</c>, internal floor 120, cap 460); <paramref name="empty"/>
    /// lets the "No results…" copy shrink the window.</summary>
    public static double ListHeight(double windowHeight, double contentHeight, bool empty)
        => empty
            ? 80
            : Math.Min(Math.Min(Math.Max(windowHeight - TopRoom(windowHeight) - 80, 120), 460), contentHeight + 6);

    /// <summary>The navigation a picked result performs. Executed after the palette closes:
    /// "open bot page" switches the shell to Bots and replants the tab (or closes a page
    /// hosted elsewhere), "switch session" replants the pane's Chat page,
    /// <see cref="OpenSettings"/> opens the Settings window (<c>"about"</c> / null = first
    /// page; the summoning window's Settings menu entry passes the page favourite's target),
    /// "start chat" begins an unsaved thread on the active bot, "new bot" is the former hub
    /// tab's action. Nothing resolved → null (the dialog closes, nothing moves).</summary>
    public static Target? Route(MoreSearch.Kind kind, MoreSearch.Item item)
    {
        switch (kind)
        {
            case MoreSearch.Kind.Sessions:
                // The id is split at the first '|', mirroring the Profile + "|" + Id key built in
                // Recent. So "work|a|b" gives profile "work" and id "a|b". A profile containing
                // '|' would split in the wrong place.
                var i = item.Id.IndexOf('|');
                // The separator must exist and the profile before it must be non-empty (i > 0).
                // Otherwise the pick resolves to null and nothing moves.
                return i > 0 ? new OpenChat(item.Id[..i], item.Id[(i + 1)..], item.Title) : null;
            case MoreSearch.Kind.Bots:
                return new OpenBot(item.Id);
            case MoreSearch.Kind.GoTo:
                // Only the "settings" destination opens the Settings window, on its first page
                // (null argument). Every other GoTo id is passed through unchanged as a place.
                return item.Id == "settings" ? new OpenSettings() : new OpenPlace(item.Id);
            case MoreSearch.Kind.Settings:
                // Settings rows resolve through the settings index by id. An id absent from the
                // index routes to null rather than to a default page.
                var entry = SettingsSearch.Index.FirstOrDefault(e => e.Id == item.Id);
                return entry == null ? null : new OpenSettings(entry.Target);
            // Every kind not matched above lands here and is routed by its action id. Unknown ids
            // route to null.
            default:                                // the actions
                return item.Id switch
                {
                    // The tab's "new chat" entry (task 202), gone with the tab: the
                    // palette offers the same action where the tester looks (task 205).
                    "new-chat" => new NewChat(),
                    "new-bot" => new NewBot(),
                    "new-task" => new OpenPlace("kanban", "new-task"),
                    "restart-gateway" or "update-taltedex" => new OpenPlace("command-center"),
                    "perf-logs" => new OpenSettings("about"),
                    _ => null,
                };
        }
    }

    /// <summary>One recent-chat row: the session's pooled chat data plus its full CLI-local
    /// last-active time (null = never active). Detail arrives pre-formatted:
    /// "bot · 4 messages · Today".</summary>
    public sealed record Chat(string Profile, string Id, string Title,
                              DateTimeOffset? LastActive, string Detail);

    /// <summary>A resolved pick: <see cref="OpenChat"/> switches the pane to that session;
    /// <see cref="OpenPlace"/> is a destination (<c>"command-center"</c>, <c>"kanban"</c>);
    /// <see cref="OpenSettings"/> is the favourites' Settings target (<c>null</c> /
    /// <c>"about"</c> / ...); <see cref="NewChat"/> begins an unsaved thread in the active
    /// bot.</summary>
    public abstract record Target;
    // The navigation routing above, as a closed type (task 205 adaptations): pages /
    // destinations / new tabs open the shell, chats switch the pane, bots navigate.
    public sealed record OpenChat(string Profile, string Id, string Title) : Target;
    public sealed record OpenBot(string Id) : Target;
    /// <summary>
    /// Argument carries a follow-up for the destination, as "new-task" does for "kanban". It is
    /// null when the place is simply opened.
    /// </summary>
    public sealed record OpenPlace(string Id, string? Argument = null) : Target;
    /// <summary>
    /// A null Argument and "about" both open the first Settings page.
    /// </summary>
    public sealed record OpenSettings(string? Argument = null) : Target;
    /// <summary>
    /// Parameterless records compare equal to each other, so any two NewChat or NewBot targets are
    /// interchangeable.
    /// </summary>
    public sealed record NewChat : Target;
    public sealed record NewBot : Target;
}
