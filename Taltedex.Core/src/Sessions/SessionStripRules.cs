/*
 * Decides which sessions get tabs in the strip under one assistant and in what order, and how that
 * assistant's chats are grouped and badged. A persisted on/off preference, read through Store or a
 * process-local fallback, gates ShouldShow, and Set raises Changed only when the value really
 * flips. ChatsForBot is the shared filter and newest-first sort: TabsForBot builds entries from it
 * and then passes them through Settled, which holds their order against the id list the caller
 * saved last time, while GroupsForBot buckets the same filtered list. Profile labels are always
 * compared after NormalizeProfile, so a blank label and "default" name the same assistant.
 * ResolveProjectBadge turns a chat's working directory into a badge name plus an optional icon.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Taltedex.Core.Transcripts;

namespace Taltedex.Core.Sessions;

/// <summary>Square project badge for a chat row (title plaque or strip pill). Hidden for bot/task/group.</summary>
public sealed record ChatProjectBadge(string Name, string? Emoji = null, string? ColorKey = null);

public static class SessionStripRules
{
    /// <summary>Kill switch: show the session strip above the composer (when current chat is that bot).</summary>
    public const string PrefKey = "hqn.sessionStrip";

    /// <summary>Cap on bot-session tabs (bot chat tab is separate). Matches Mac.</summary>
    public const int Most = 8;

    /// <summary>Host injects its preferences seam so reads/writes follow the persisted source of truth. When no host
    /// wires one up (tests), a process-local fallback keeps reads/writes working without a file.</summary>
    public static IPreferences? Store { get; set; }

    /// <summary>Raised on any successful <see cref="Set"/> so a bar can sync its two toggles without polling.</summary>
    public static event Action? Changed;

    /// <summary>
    /// With prefs, only the literal value "false" disables; a missing key or any other value counts
    /// as on. Without prefs the static fallback decides.
    /// </summary>
    public static bool Read(IPreferences? prefs) =>
        prefs is not null ? prefs.Get(PrefKey) != "false" : _fallbackEnabled;

    public static bool Set(IPreferences? prefs, bool on)
    {
        // An unchanged value returns false without writing or raising Changed, so listeners see
        // exactly one event per real flip.
        if (Read(prefs) == on) return false;
        // The fallback is updated even when prefs is present, so a later Read(null) agrees with
        // what was just set.
        _fallbackEnabled = on;
        // Enabling writes null rather than "true"; because Read treats anything but "false" as on,
        // both mean enabled.
        prefs?.Set(PrefKey, on ? null : "false");
        Changed?.Invoke();
        return true;
    }

    /// <summary>True unless the user turned the strip off via <see cref="Set"/> (None toggle).</summary>
    public static bool IsEnabled { get => Read(Store); set => Set(Store, value); }

    /// <summary>
    /// Null, "" or "  " all become "default", and " work " becomes "work"; SameBot then compares
    /// ordinally, so letter case still matters.
    /// </summary>
    public static string NormalizeProfile(string? profile)
        => string.IsNullOrWhiteSpace(profile) ? "default" : profile.Trim();

    /// <summary>True when two profile labels refer to the same bot (blank / whitespace = default).</summary>
    public static bool SameBot(string? a, string? b)
        => string.Equals(NormalizeProfile(a), NormalizeProfile(b), StringComparison.Ordinal);

    /// <summary>Background kanban task chats — hidden from the session strip (desktop + web panels).</summary>
    public static bool IsTaskChatTitle(string? title)
        => !string.IsNullOrEmpty(title) && title.StartsWith("Task: ", StringComparison.Ordinal);

    /// <summary>Strip only under a bot / session transcript (never task chats or group rooms).</summary>
    public static bool ShouldShow(bool isBotOrSessionChat, bool isTaskChat, bool isGroupRoom)
        => ShouldShow(isBotOrSessionChat, isTaskChat, isGroupRoom, IsEnabled);

    /// <summary>Pure form for tests; the nullary overload reads the persisted <see cref="IsEnabled"/> preference.</summary>
    public static bool ShouldShow(bool isBotOrSessionChat, bool isTaskChat, bool isGroupRoom, bool enabled)
        => enabled && isBotOrSessionChat && !isTaskChat && !isGroupRoom;

    /// <summary>Pill/tab "working" styling — server <c>status=="working"</c> is a superset of <see cref="SessionSummary.IsRunning"/> (which only covers desktop's own ChatVM runs); a web/phone-driven turn is status-working but not IsRunning. Either path keeps the ring right.</summary>
    public static bool IsWorking(SessionSummary chat)
        => chat.IsRunning || chat.Status == SessionStatus.Working;

    /// <summary>Never show internal automation/sub-agent sessions in the strip.</summary>
    public static bool IsExcludedSource(string? source)
    {
        // A null or blank source is an ordinary session and is never excluded; the match ignores
        // case after trimming, so " Cron " is excluded too.
        if (string.IsNullOrWhiteSpace(source)) return false;
        var s = source.Trim();
        return string.Equals(s, "cron", StringComparison.OrdinalIgnoreCase)
               || string.Equals(s, "tool", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>One-line preview (matches the list row): collapse newlines and trim edges.</summary>
    public static string CompactPreview(string? preview)
    {
        // Blank input yields the empty string, never null.
        if (string.IsNullOrWhiteSpace(preview)) return "";
        // Splitting on both \r and \n and dropping empty pieces turns "a\r\n\r\nb" into "a b";
        // spaces inside a line are kept and only the ends are trimmed.
        return string.Join(' ', preview.Split(['\r', '\n'], StringSplitOptions.RemoveEmptyEntries)).Trim();
    }

    /// <summary>What a strip tab shows under its title right now: live while running, finished-summary once done.
    /// Uses the same "working" signal the blue t-ring uses (<see cref="IsWorking"/>).</summary>
    public static string TabDetail(SessionSummary chat)
    {
        // An idle tab shows the preview; a working tab shows the trimmed step, or "Working…" when
        // no step has arrived yet.
        if (!IsWorking(chat)) return CompactPreview(chat.Preview);
        return string.IsNullOrWhiteSpace(chat.Step) ? "Working…" : chat.Step!.Trim();
    }

    /// <summary>Line under a bot-chat transcript bubble (user line / assistant last-line): the current
    /// tool/step while the run's alive, the summary once it settles, nothing otherwise. <paramref name="current"/>
    /// = this is the tab's own transcript (strip pill / folder row). Shared single source for the avatar ring,
    /// folder green glyph and <c>DisplaySubLabel</c>.</summary>
    public static string PanelDetail(SessionSummary chat, bool current)
    {
        // A working chat shows its step whether or not it is the current transcript.
        if (IsWorking(chat)) return string.IsNullOrWhiteSpace(chat.Step) ? "Working…" : chat.Step!.Trim();
        // Once settled, the preview appears only for an unread chat that is not the one open; a
        // read chat or the current one gets the empty string.
        if (!chat.Unread || current) return "";
        return CompactPreview(chat.Preview);
    }

    /// <summary>Other profile chats — newest first. Caller merges the bot transcript tab.</summary>
    public static IReadOnlyList<SessionSummary> ChatsForBot(
        string? profile, IReadOnlyList<SessionSummary> sessions, string? botCanonicalSessionId = null)
    {
        // Normalized once here, and SameBot normalizes each chat's Profile too, so "" and
        // "default" match each other.
        var norm = NormalizeProfile(profile);
        // A null or empty canonical id turns the exclusion off instead of dropping chats whose Id
        // is empty.
        var hasCanonical = !string.IsNullOrEmpty(botCanonicalSessionId);
        // The captured index breaks ties between equal LastActive values by input order, and a
        // null LastActive sorts last as MinValue: inputs A(null), B(10:00), C(10:00) come out B,
        // C, A.
        return sessions
            .Select((chat, index) => (chat, index))
            .Where(x => SameBot(x.chat.Profile, norm) && !x.chat.Archived && !IsExcludedSource(x.chat.Source)
                        && (!hasCanonical || x.chat.Id != botCanonicalSessionId))
            .OrderByDescending(x => x.chat.LastActive ?? DateTimeOffset.MinValue)
            .ThenBy(x => x.index)
            .Select(x => x.chat)
            .ToList();
    }

    /// <summary>Tabs for the strip under one bot: the bot-chat tab first, then the visible session tabs in
    /// settled order.</summary>
    /// <param name="botWorking">Live signal for the bot-chat tab ring, independent of whether it's
    /// the *current* tab — callers pass <c>chat.AnyTabRunning</c> so a running turn keeps the ring
    /// even while you're in a session tab (`IsRunning` alone goes false outside the owning tab).</param>
    /// <param name="botUnread">Seen/unseen for the bot-chat tab (<see cref="SessionSummary.Unread"/>,
    /// the 👀 flag — set when a run turn ends while the chat isn't currently open); ignored while the bot chat is open.</param>
    /// <param name="keptIds">Sessions kept open from the sidebar (no longer gated on Unread/recency).</param>
    /// <param name="dismissedIds">Session ids closed by hand (X or sidebar-remove) — filtered out of the
    /// candidates below so a closed live-but-not-kept session can't sneak back in through its Working/Unread state.</param>
    public static IReadOnlyList<SessionStripEntry> TabsForBot(
        string? profile, IReadOnlyList<SessionSummary> sessions, string? currentSessionId,
        IReadOnlySet<string>? dismissedIds = null,
        string? botName = null,
        string? botCanonicalSessionId = null,
        bool botWorking = false,
        bool botUnread = false,
        bool? onBotChat = null,
        IReadOnlySet<string>? keptIds = null,
        IReadOnlyList<string>? previousOrder = null)
    {
        var norm = NormalizeProfile(profile);
        // An explicit botName is trimmed and used as given; otherwise the name comes from
        // SessionRules.OwnerName, given the normalized profile and an empty name map.
        var name = string.IsNullOrWhiteSpace(botName)
            ? SessionRules.OwnerName(norm, EmptyBotNames)
            : botName.Trim();
        // bot_chat.open is the truth when the host has signaled (fresh desktop intent beats OnBots, which is
        // stale whenever a web session hijacked CurrentSessionId); null = not signaled → fall back.
        var onBot = onBotChat ?? (string.IsNullOrEmpty(currentSessionId)
                                  || (!string.IsNullOrEmpty(botCanonicalSessionId) && currentSessionId == botCanonicalSessionId));
        // The bot-chat entry is always present and always first, even with an empty id when no
        // canonical id is known; its unread flag is masked while the bot chat is open, and its
        // detail is always empty.
        var meta = new List<SessionStripEntry>
        {
            new(botCanonicalSessionId ?? "", name, true, botWorking, botUnread && !onBot, onBot, "", false)
        };
        // Candidates arrive newest first, so when the cap below is hit the oldest candidates are
        // the ones left out.
        foreach (var chat in ChatsForBot(norm, sessions, botCanonicalSessionId))
        {
            // The session open while off the bot chat always gets a tab, bypassing dismissal, the
            // need for a reason and the cap.
            var show = !onBot && !string.IsNullOrEmpty(currentSessionId) && chat.Id == currentSessionId;
            // A dismissed session stays out even when it is working, unread, pinned or kept.
            if (!show && dismissedIds is not null && dismissedIds.Contains(chat.Id)) continue;
            var working = IsWorking(chat);
            var kept = keptIds is not null && keptIds.Contains(chat.Id);
            // Any other session needs at least one reason to hold a tab: kept, working, unread or
            // pinned.
            if (!show && !kept && !working && !chat.Unread && !chat.Pinned) continue;
            // The count leaves out the bot entry, so at most eight other session tabs pass; the
            // current session can still be added after that, making ten entries.
            if (!show && meta.Count - 1 >= Most) continue;
            meta.Add(new SessionStripEntry(chat.Id, chat.Title, false, working, chat.Unread && !show, show,
                                           TabDetail(chat), chat.Pinned));
        }
        // Settled fixes the final order; a null previousOrder makes every session tab count as
        // new.
        return Settled(meta, previousOrder ?? []).Entries;
    }

    /// <summary>Settled visible order for the strip. The bot chat is a fixed head; session tabs not seen in
    /// <paramref name="previousOrder"/> come next in kind order (working → unread → idle, ties by position),
    /// followed by the known tabs in their prior order. Entries gone from the roster entirely are dropped.
    /// Caller persists <c>.Ids</c> (session tabs only); feed it back as <paramref name="previousOrder"/>.</summary>
    public static (IReadOnlyList<SessionStripEntry> Entries, IReadOnlyList<string> Ids) Settled(
        IReadOnlyList<SessionStripEntry> entries, IReadOnlyList<string> previousOrder)
    {
        // Bot entries are lifted out and always placed ahead of the session tabs, wherever they
        // sat in the input.
        var bot = entries.Where(e => e.IsBotChat).ToList();
        var tabs = entries.Where(e => !e.IsBotChat).ToList();
        // Ordinal set of ids from the last saved order; any tab not in it is treated as new.
        var known = new HashSet<string>(previousOrder, StringComparer.Ordinal);

        // New entries lead in their kind order, ahead of the tabs already known.
        var freshInGroupOrder = tabs
            .Where(e => !known.Contains(e.Id))
            .Select((entry, index) => (entry, index))
            .OrderBy(x => KindRank(x.entry))
            .ThenBy(x => x.index)
            .Select(x => x.entry)
            .ToList();

        // TryAdd keeps the first entry when an id repeats, so building the lookup never throws.
        var byId = new Dictionary<string, SessionStripEntry>(StringComparer.Ordinal);
        foreach (var entry in tabs) byId.TryAdd(entry.Id, entry);
        var held = new List<SessionStripEntry>();
        // Walking previousOrder rather than tabs keeps every known tab in its old slot, and ids no
        // longer in the roster simply fall away.
        foreach (var id in previousOrder)
            if (byId.TryGetValue(id, out var entry)) held.Add(entry);

        // Example: previous [A, B] and entries bot, A, C(unread), D(working), B give fresh [D, C]
        // and held [A, B], so the result is bot, D, C, A, B with Ids [D, C, A, B]. Known tabs keep
        // their slot even when their state changes; only newcomers are ranked.
        var display = freshInGroupOrder.Concat(held).ToList();
        IReadOnlyList<SessionStripEntry> ordered = [.. bot, .. display];
        // The returned Ids leave the bot entry out, matching what Settled expects back as
        // previousOrder.
        return (ordered, display.Select(e => e.Id).ToList());
    }

    /// <summary>Split positional order into the bot-chat head vs session tabs for rendering. The strip draws this
    /// rail always (fixed 56px column, interior scroll) whenever sessions exist OR we're off-bot with a known chat —
    /// it stays present at the bottom on a bot chat too so the right column doesn't jump when switching to a session
    /// tab. <see cref="DrawsStrip"/> gates the off-bot-and-empty case so the transcript can go full-width there.</summary>
    public static (SessionStripEntry? BotChat, IReadOnlyList<SessionStripEntry> Sessions) Split(
        IReadOnlyList<SessionStripEntry> entries)
        => (entries.FirstOrDefault(e => e.IsBotChat), entries.Where(e => !e.IsBotChat).ToList());

    /// <summary>Whether the vertical project strip draws at all — shared by AppShell's right-column visibility and
    /// the resize guard (don't steal space when there's neither a project tab nor any session tabs to show).</summary>
    public static bool DrawsStrip(SessionStripEntry? bot, IReadOnlyList<SessionStripEntry> sessions, int otherCount, bool onBotChat)
        => otherCount > 0 || sessions.Count > 0 || (!onBotChat && bot is not null);

    /// <summary>Comparable kind for one slot in the settled order (working → unread → idle); ties keep their slot's
    /// relative position via the caller's stable sort.</summary>
    internal static int KindRank(SessionStripEntry entry)
        => entry.Working ? 0 : entry.Unread ? 1 : 2;

    /// <summary>Partition one bot's non-archived chats (<see cref="ChatsForBot"/>) into Active / Pinned / Today /
    /// Earlier. Precedence per chat (each chat lands in exactly one bucket): <see cref="IsWorking"/> → Active;
    /// else <see cref="SessionSummary.Unread"/> → Active; else <see cref="SessionSummary.Pinned"/> → Pinned;
    /// else <see cref="SessionSummary.LastActive"/> on or after <paramref name="now"/>'s local date → Today;
    /// else Earlier. Emits non-empty groups in that fixed order; within Active, working chats come first.</summary>
    /// <param name="now">Caller-injected clock (the view model's established rule — no DateTimeOffset.Now in core).
    /// <paramref name="zone"/> null = the local midnight of <c>now</c> in its own offset;
    /// set (e.g. to the app's <c>UserDisplayZone</c>) = a stable app-wide "today" for display grouping,
    /// independent of the machine's clock zone or DST state.</param>
    public static IReadOnlyList<BotChatGroup> GroupsForBot(
        string? profile, IReadOnlyList<SessionSummary> sessions, DateTimeOffset now, string? botCanonicalSessionId = null,
        TimeZoneInfo? zone = null)
    {
        // This uses the same filter and newest-first order as the strip, so every bucket below
        // stays newest first.
        var chats = ChatsForBot(profile, sessions, botCanonicalSessionId);
        // today is the first instant of now's calendar day. With a zone, now is converted into it
        // and paired with that zone's offset at local midnight: 01:30+00:00 in a +02:00 zone is
        // 03:30 there, so today is midnight at +02:00, which is 22:00 UTC the day before. Without
        // a zone, midnight is taken in now's own offset.
        var today = zone != null
            ? new DateTimeOffset(TimeZoneInfo.ConvertTime(now, zone).Date, zone.GetUtcOffset(TimeZoneInfo.ConvertTime(now, zone).Date))
            : new DateTimeOffset(now.Date, now.Offset);

        var working = new List<SessionSummary>();
        var unread = new List<SessionSummary>();
        var pinned = new List<SessionSummary>();
        var today_ = new List<SessionSummary>();
        var earlier = new List<SessionSummary>();

        foreach (var chat in chats)
        {
            // The order of these checks is the bucket precedence; each chat goes into exactly one
            // list.
            if (IsWorking(chat)) { working.Add(chat); continue; }
            if (chat.Unread) { unread.Add(chat); continue; }
            if (chat.Pinned) { pinned.Add(chat); continue; }
            // A null LastActive becomes MinValue and so always lands in Earlier; the comparison is
            // by instant, so chats with other offsets still compare correctly.
            var last = chat.LastActive ?? DateTimeOffset.MinValue;
            if (last >= today) today_.Add(chat);
            else earlier.Add(chat);
        }

        // Working chats go ahead of unread ones inside Active, and each part keeps its
        // newest-first order.
        var activeItems = new List<SessionSummary>(working.Count + unread.Count);
        activeItems.AddRange(working);
        activeItems.AddRange(unread);

        // Only non-empty groups are emitted, in fixed order, so an assistant with no chats gets an
        // empty list.
        var groups = new List<BotChatGroup>(4);
        if (activeItems.Count > 0) groups.Add(new BotChatGroup("Active", activeItems));
        if (pinned.Count > 0) groups.Add(new BotChatGroup("Pinned", pinned));
        if (today_.Count > 0) groups.Add(new BotChatGroup("Today", today_));
        if (earlier.Count > 0) groups.Add(new BotChatGroup("Earlier", earlier));
        return groups;
    }

    /// <summary>Pure resolver that drops host glyph logic: <paramref name="lookFor"/> optionally resolves a
    /// project key's icon (name-first, color-guess under "tab" style) before the folder-name / picker-label
    /// fallbacks run. <paramref name="projectEntries"/> is the already-sorted picker list and already places
    /// every valid profile session under the conservative <see cref="SessionProjects.KeyOf"/> key, so the
    /// fallback only has to invert that function. Every currently-visible session has a non-null LastCwd
    /// (<see cref="SessionProjects.All"/>'s filter) — defensive skip rules only.</summary>
    public static ChatProjectBadge? ResolveProjectBadge(
        string? profile, string? cwd,
        IReadOnlyDictionary<string, List<SessionProject>> projectsByProfile,
        IReadOnlyList<SessionProjectEntry> projectEntries,
        bool isBotChat, bool isTaskChat = false, bool isGroupRoom = false,
        Func<string, (string Emoji, string ColorKey)>? lookFor = null)
    {
        // Bot, task and group chats never get a badge, and neither does a chat with no working
        // directory.
        if (isBotChat || isTaskChat || isGroupRoom || string.IsNullOrWhiteSpace(cwd)) return null;
        var norm = NormalizeProfile(profile);
        var key = SessionProjects.KeyOf(cwd!, norm, projectsByProfile);
        // A chat whose key resolves to "home" gets no badge.
        if (key == "home") return null;

        // Name: saved project row whose canonical key this chat maps to (.alias ownerId per SessionProjects.KeyOf).
        string? name = null;
        // The name is tried in order: the label of the saved row SessionProject.OwnerOf picks for
        // this directory, then any saved row with the same key, then the picker entry's label,
        // then the key's last path segment.
        if (projectsByProfile.TryGetValue(norm, out var rows))
        {
            var ownerId = SessionProject.OwnerOf(cwd!, rows);
            if (ownerId is not null)
                name = rows.FirstOrDefault(p => p.Id == ownerId)?.Label;
            // ??= keeps any name already found, so this runs only when there is no owning row or
            // its Label is null.
            name ??= rows.FirstOrDefault(p => SessionProjects.KeyOf(p, norm) == key)?.Label;
        }
        // Fallback: draft chat of a picker-only casual — `label` is already name-first (alias → basename).
        name ??= projectEntries.FirstOrDefault(e => e.Key == key)?.Label;
        // A blank label counts as missing as well, so the key's last path segment is used.
        if (string.IsNullOrWhiteSpace(name))
        {
            // Trailing separators are trimmed first, so "C:\src\app\" gives "app"; a key with no
            // separator is used whole.
            var trimmed = key.TrimEnd('/', '\\');
            var slash = trimmed.LastIndexOfAny(['/', '\\']);
            name = slash < 0 ? trimmed : trimmed[(slash + 1)..];
        }
        // Trimming can leave nothing, as with key "/", which trims to "", so no badge is made.
        var safeName = name!.Trim();
        if (safeName.Length == 0) return null;

        // The icon is looked up only once a name exists; with no lookFor both parts stay null, and
        // a blank emoji or color key is also null while any other value is trimmed.
        var icon = lookFor?.Invoke(key);
        var emoji = string.IsNullOrWhiteSpace(icon?.Emoji) ? null : icon!.Value.Emoji.Trim();
        var colorKey = string.IsNullOrWhiteSpace(icon?.ColorKey) ? null : icon!.Value.ColorKey.Trim();
        return new ChatProjectBadge(safeName, emoji, colorKey);
    }

    /// <summary>
    /// One shared, empty map passed to SessionRules.OwnerName when no explicit bot name is given;
    /// nothing here adds to it.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, string> EmptyBotNames = new Dictionary<string, string>();

    /// <summary>
    /// Starts true so the strip is on in a process where nothing has been set.
    /// </summary>
    private static bool _fallbackEnabled = true;
}
