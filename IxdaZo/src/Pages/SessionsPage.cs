/*
 * Builds the list pane of chats from a shared session store and hosts the chosen chat in a side
 * frame. OnNavigatedTo subscribes to hub, coding, ring, density and theme events, and each one
 * ends in Rebuild; OnNavigatedFrom removes them. Rebuild asks the store for groups, or for one
 * flat list of search hits, turns them into sections of typed rows, and compares a string
 * signature per section with the previous pass so only changed cards are rebuilt. The header bar
 * has its own signature and places one of several pre-built width variants. Row clicks and menus
 * write back into the store, and opening a chat sets _openId, which row highlighting and the
 * signatures both read.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using IxdaZo.Controls;
using IxdaZo.Features.Bots;
using IxdaZo.Features.NewChat;
using IxdaZo.Features.Sessions;
using IxdaZo.Features.QuickActions;
using IxdaZo.Features.Settings;
using IxdaZo.Services;
using IxdaZo.Shell;
using IxdaZo.Features.Coding;
using Taltedex.Core.Coding;
using Taltedex.Core.Bots;
using Taltedex.Core.Sessions;
using Taltedex.Core.Settings;

namespace IxdaZo.Pages;

/// <summary>Every chat across every bot. Flat, no sub-tabs. Search and filter
/// belong to the section: search is an icon that expands a box in place, the
/// filter is one icon whose menu holds only things not already visible.</summary>
public sealed partial class SessionsPage : Page, IKeyRefreshing
{
    /// <summary>
    /// Captured afresh in every OnNavigatedTo. While it is null, Store is null too, and every
    /// handler that reads Store returns early.
    /// </summary>
    ListsHub _hub;
    /// <summary>
    /// Created once per navigation. It is null before the first visit, which is why the filter
    /// button and row menus reach it through null-conditional calls.
    /// </summary>
    SessionActions _actions;
    /// <summary>
    /// The trimmed search text. Empty means the grouped view. Any other value makes Rebuild show
    /// one flat list of hits, turns off the clock stamps of the yesterday group, and keeps the open
    /// chat from being closed.
    /// </summary>
    string _query = "";
    /// <summary>
    /// Key of the chat shown in ChatFrame, built as Profile + "/" + Id, for example profile "alpha"
    /// and id "42" give "alpha/42"; null when no chat is open. Every comparison in the page
    /// rebuilds the key the same way.
    /// </summary>
    string _openId;
    /// <summary>
    /// One joined signature per section card, in the same order as SessionList.Children, so entry i
    /// describes child i. The partial rebuild in Rebuild depends on that index match.
    /// </summary>
    List<string> _lastSectionSignatures = [];
    /// <summary>
    /// Null forces the next Rebuild to throw away every card and rebuild the whole list.
    /// </summary>
    string _lastModeSignature;
    /// <summary>
    /// Null makes the next DrawHeader build a fresh set of header variants even when its inputs are
    /// unchanged.
    /// </summary>
    string _lastHeaderSignature;
    /// <summary>
    /// Every header variant built for the current header signature, in the order of
    /// SessionsHeaderRow.Variants; HeaderVariant indexes into this list.
    /// </summary>
    IReadOnlyList<SessionsHeaderRowPanel> _headerRows = [];
    /// <summary>
    /// Widths measured for _headerRows on the hidden probe, one per variant. Null means not
    /// measured yet, and DrawHeader resets it each time it builds new variants.
    /// </summary>
    IReadOnlyList<double> _headerIdeals;
    /// <summary>Which header variant is on screen now, as an input signature.
    /// The bar PLACES a pre-built variant — it reads the widths Measure gave
    /// it — and a variant is only re-picked when this differs, so a steady
    /// type does not re-choose one it already placed. -1
    /// is "none yet". Observed by the feature test, hence internal.</summary>
    internal int HeaderVariant { get; private set; } = -1;

    // Row inset between the header bar and the chat column.
    const double RowInset = 6;
    /// <summary>
    /// Subscribed in OnNavigatedTo and released and nulled in OnNavigatedFrom. ResolvePR and the PR
    /// actions fall back to CodingFeature.GetStore() while it is null.
    /// </summary>
    CodingStore _codingStore;

    /// <summary>
    /// Only static content is built here. Everything that needs the store waits for OnNavigatedTo,
    /// because the hub is read there.
    /// </summary>
    public SessionsPage()
    {
        InitializeComponent();
        PageBar.Title(BarTitle, "sessions");
        // The placeholder is made once and never rebuilt. Empty, Open and CloseEmbeddedChat only
        // switch its visibility.
        ChatPlaceholder.Children.Add(IxdaZo.Controls.DetailPlaceholder.Make(
            "No Chat Open", "Choose a chat from the list."));
    }

    // This page does NOT own the session list — it SHARES the
    // Lists hub's single instance. When the hub
    // has resigned we have nothing to show.
    SessionStore Store => _hub?.Sessions;

    /// <summary>
    /// The order matters. The signatures are cleared and the list is emptied before the first
    /// Rebuild, so that pass takes the full-rebuild path. Events are subscribed before that
    /// Rebuild, so a change raised while it draws is not missed. The refresh is started last, and
    /// only when the store has not loaded yet.
    /// </summary>
    protected override void OnNavigatedTo(Microsoft.UI.Xaml.Navigation.NavigationEventArgs e)
    {
        // Read on every visit, so the page always works on the hub that is current now. A null hub
        // leaves the page unsubscribed and blank.
        _hub = ListsHub.Current;
        if (_hub == null) return;   // resigned

        // Any cards from an earlier visit are cleared just below. With stale signatures Rebuild
        // could decide nothing changed and leave the list empty, so all three are reset.
        _lastModeSignature = null;
        _lastHeaderSignature = null;
        _lastSectionSignatures = [];

        SessionList.Children.Clear();

        // XamlRoot is passed as a lambda, so it is read when an action runs and not now, while the
        // page may not be in the tree yet.
        _actions = new SessionActions(_hub, () => XamlRoot, PillHost);
        _codingStore = CodingFeature.GetStore();
        // Each subscription below is removed again in OnNavigatedFrom. All of them end in a call
        // to Rebuild.
        _codingStore.Changed += OnCodingChanged;
        _hub.Changed += Rebuild;
        WorkingRing.Changed += OnWorkingRing;
        DensitySizes.Changed += OnDensity;
        ThemeService.Changed += OnThemeChanged;
        // This only matches when the navigation parameter is a PlaceArgs whose Argument is a
        // string, which is taken as a bot id.
        if (e.Parameter is PlaceArgs { Argument: string botId })
            // A bubble's chat arrives as its bot. The bar names the selection,
            // so it only narrows when something ELSE is named.
            {
            // In projects grouping, the store is first asked to switch back to chat grouping, so
            // that the bot filter set next narrows a list of chats and not a list of projects.
            if (_hub.Sessions.Prefs.Pills == SessionPills.Projects)
                _hub.Sessions.ApplyFilter(new SessionFilterAction(SessionFilterActionKind.Group, SessionGroupBy.Date), botId);
            _hub.Sessions.BotFilter = botId;
        }
        // Archived sessions live in their own cache. The projects view
        // must already know a project had ONLY archived sessions the
        // first time that project is revealed — otherwise the user sees
        // the project under its stale name and then watches it vanish.
        // SESSIONS-PROJECTS-ARCHIVED-ENTRY
        if (_hub.Sessions.Prefs.ShowArchived || _hub.Sessions.Prefs.Pills == SessionPills.Projects)
            // CALLER-OWNED lifetime
            _ = _hub.Sessions.LoadArchivedAsync();
        // Draws whatever the store already holds, so the list appears at once. A later store
        // change reaches the page through _hub.Changed and draws again.
        Rebuild();
        // A refresh is started only on the first load; later visits reuse what the store already
        // has.
        if (!_hub.Sessions.Loaded)
            // CALLER-OWNED lifetime
            _ = _hub.Sessions.RefreshAsync();
    }

    /// <summary>Leaving the page — for settings, anywhere — deactivates the
    /// loading rings. `IsActive = false` alone never
    /// released the templates, so every round trip added a live ring.</summary>
    protected override void OnNavigatedFrom(Microsoft.UI.Xaml.Navigation.NavigationEventArgs e)
    {
        // Runs before the frame and the rings are released, while the cards still exist. Each
        // visit builds new cards, so any ring left active would stay live.
        UiTree.DeactivateProgressRings(SessionList);
        // Also sets _openId to null, so the next visit starts with no chat open and no row
        // highlighted.
        CloseEmbeddedChat();
        ListLoading.IsActive = false;
        // This is checked separately from the hub because it was only subscribed when the hub
        // existed, and a repeat leave must not unsubscribe twice.
        if (_codingStore != null)
        {
            _codingStore.Changed -= OnCodingChanged;
            _codingStore = null;
        }

        // With no hub, OnNavigatedTo returned before subscribing the handlers below, so there is
        // nothing to remove.
        if (_hub == null) return;
        _hub.Changed -= Rebuild;
        WorkingRing.Changed -= OnWorkingRing;
        DensitySizes.Changed -= OnDensity;
        ThemeService.Changed -= OnThemeChanged;
        // Open adds the key of every chat opened during this visit to KeepNew; leaving the page
        // drops them all.
        _hub.Sessions.KeepNew.Clear();
    }

    /// <summary>
    /// The coding store's event does not call Rebuild directly. It queues Rebuild on this page's
    /// DispatcherQueue, so the work runs on the thread that owns the list elements.
    /// </summary>
    void OnCodingChanged() => DispatcherQueue.TryEnqueue(Rebuild);

    /// <summary>
    /// Clears the back stack as well as the content, so the frame holds no earlier chat page. It
    /// shows the placeholder, which Empty may hide again on the next Rebuild.
    /// </summary>
    void CloseEmbeddedChat()
    {
        // The chat page is only told to end; ChatFrame.Content is set to null right after, without
        // waiting for that end to finish.
        if (ChatFrame.Content is ChatPage chat) chat.EndForQuitAsync();
        ChatFrame.Content = null;
        ChatFrame.BackStack.Clear();
        _openId = null;
        ChatPlaceholder.Visibility = Visibility.Visible;
    }

    /// <summary>
    /// Brushes are resolved when elements are built, so colors do not follow a theme change by
    /// themselves. The header signature holds no theme value at all, so nulling it is the only way
    /// the header is rebuilt. Nulling the mode signature forces every card to be rebuilt too.
    /// </summary>
    void OnThemeChanged()
    {
        _lastModeSignature = null;
        _lastHeaderSignature = null;
        Rebuild();
    }
    /// <summary>New chats start with the selected chat's bot, falling back to the
    /// first bot, then "default".</summary>
    string HomeBot => Store?.Selected?.Item1 ?? _hub?.Bots.Layout.Flat.FirstOrDefault()?.Id ?? "default";

    /// <summary>
    /// WorkingRing.IsOn is part of the mode signature, so switching the ring on or off rebuilds
    /// every card. Otherwise Rebuild redraws only the sections whose signatures changed.
    /// </summary>
    void OnWorkingRing() => Rebuild();
    void OnDensity() => Rebuild();

    // Layer composition includes current theme identity and shape settings.
    static string SessionModeSignature(SessionStore store) =>
        $"{(ThemeService.State.Compact ? '1' : '0')}|{(WorkingRing.IsOn ? '1' : '0')}|{(ThemeService.Dark ? 'D' : 'L')}|{ThemeService.State.SkinId}|{(ThemeService.State.DesktopLook ? '1' : '0')}|{ThemeService.State.ShapeRadius(ShapeRole.Control, 12):0.##}|{(store.Prefs.BotFaces ? '1' : '0')}|{(store.Prefs.RecentRows ? '1' : '0')}|{string.Join(",", store.Prefs.ShownDetail.OrderBy(d => d).Select(d => (int)d))}";

    // Section signatures must change whenever any visible row signal changes.
    string SessionRowSignature(Row row, SessionStore store) => row switch
    {
        HeaderRow h => $"H|{h.Group.Id}|{h.Group.Title}|{h.Group.Sessions.Count}|{h.Group.Total}|{h.Group.Unread}|{(h.Group.Collapsed ? '1' : '0')}",
        ProjectRow p => $"P|{p.Group.Id}|{p.Group.Title}|{p.Group.LatestTitle}|{p.Group.Sessions.Count}|{p.Group.Total}|{p.Group.Unread}|{ListTime.Format(p.Group.Newest)}|{p.Group.Needs}|{p.Group.Ready}|{p.Group.Busy}|{p.Group.Branch}|{string.Join(",", p.Group.Profiles)}",
        MoreRow m => $"M|{m.Group.Id}|{m.Group.More}|{(m.Group.Expanded ? '1' : '0')}",
        ChatRow c => ChatRowSignature(c, store),
        _ => ""
    };

    /// <summary>
    /// Packs every value that ChatView and the row's automation name read into one pipe-joined
    /// string, so any visible change flips the section signature. The 'S'/'N' flag makes opening a
    /// different chat redraw the old and the new highlight. Mute is read at the current time, so
    /// the marker flips on the first Rebuild after a mute starts or ends.
    /// </summary>
    string ChatRowSignature(ChatRow c, SessionStore store)
    {
        var s = c.Chat;
        var shown = store.Prefs.ShownDetail;
        // Uses the same stamp rule as ChatView: a row in the yesterday group shows FormatClock,
        // every other row shows Format. The formatted text is compared, so a row redraws only when
        // the text on screen changes.
        var stamp = c.YesterdayGroup ? ListTime.FormatClock(s.LastActive) : ListTime.Format(s.LastActive);
        // A pending message that failed, with prefix "Sending" and text "hi", gives
        // "F:Sending:hi". No pending message gives an empty part.
        var pending = s.Pending is { } pend ? $"{(pend.Failed ? 'F' : 'P')}:{pend.Prefix}:{pend.Text}" : "";
        var mark = "";  // the mark's presentation: drawn, or suppressed under the COR-007 rule
        if (ResolvePR(s) is { } pr)
        {
            // The same test ChatView uses for its badge. A PR whose state is Unknown only because
            // of the initial load counts as not drawn, so its details do not churn the signature.
            var drawn = pr.DrawsMark && (pr.State != SessionPRState.Unknown || pr.UnknownReason != SessionPRUnknownReason.Checking);
            var verdictText = drawn ? PRVerdict.From(pr)?.Words : null;
            // Covers the badge text and color inputs: ready, failing, number, label, failed count.
            // It also holds the verdict text, so a change in check results redraws the row.
            mark = $"{(drawn ? '1' : '0')}|{(int)pr.State}|{pr.Number}|{pr.Label}|{pr.Summary}|{(CodingPipeline.IsReadyToMerge(s, pr) ? '1' : '0')}|{(CodingPipeline.HasFailingChecks(s, pr) ? '1' : '0')}|{pr.Checks?.Failed}|{verdictText}";
        }
        // Mute is NOT SessionSummary state. Without it the muted marker never refreshes. SESSION-MUTED-STALE-MARKER
        var mutedNow = _hub?.Bots.MuteOf(s.Profile, DateTimeOffset.UtcNow) != null;
        // The row key, selection flag, title, status, running step and stamp go first, then
        // unread, pinned, archived, the row shape flags, the ring, the owner name, mute, pending,
        // detail, trailing text and the PR mark. The owner name is part of it so that renaming a
        // bot redraws its rows.
        return $"C|{s.Profile}/{s.Id}|{(s.Profile + "/" + s.Id == _openId ? 'S' : 'N')}|{s.Title}|{(int)s.Status}|{(s.IsRunning ? '1' : '0')}|{s.Step}|{stamp}|{(s.Unread ? '1' : '0')}|{(s.Pinned ? '1' : '0')}|{(s.Archived ? '1' : '0')}|{(c.Recent ? '1' : '0')}|{(c.YesterdayGroup ? '1' : '0')}|{(WorkingRing.ShowsChatRing(s, WorkingRing.IsOn) ? '1' : '0')}|{SessionRules.OwnerName(s.Profile, store.BotNames)}|{(mutedNow ? '1' : '0')}|{pending}|{SessionRowWords.DetailText(s, shown)}|{SessionRowWords.Trailing(s, shown, stamp)}|{mark}";
    }

    /// <summary>
    /// Reads filter state and groups, updates the filter glyph, the strip and the page header, then
    /// builds sections of rows. Each section's signature is compared with the last pass: a changed
    /// mode rebuilds everything, otherwise only changed cards are replaced, surplus ones removed
    /// and new ones appended. It ends with the loading ring and the empty state, which are updated
    /// even when no card changed.
    /// </summary>
    void Rebuild()
    {
        var store = Store;
        // ARRIVAL-ORDER-RACE: placeholder card visible before
        // Store assigns, "everything missing."
        if (store == null || _hub == null) return;
        var prefs = store.Prefs;
        var filter = store.FilterState();
        var input = store.Input(true);
        // The glyph turns to the accent brush as soon as at least one filter is counted as active,
        // so a narrowed list is visible without opening the menu.
        FilterGlyph.Foreground = ThemeBrushes.Get(SessionFilterWords.FilterCount(filter) > 0
            ? "AccentTextFillColorPrimaryBrush" : "TextFillColorPrimaryBrush");
        ToolTipService.SetToolTip(FilterButton, SessionFilterWords.ButtonLabel(filter));
        StripText.Text = SessionFilterWords.StripText(filter) ?? "";
        // The strip shows only when StripText returns non-empty text; a null result becomes "" and
        // hides it.
        Strip.Visibility = StripText.Text.Length > 0 ? Visibility.Visible : Visibility.Collapsed;

        List<SessionGroup> groups;
        // When searching, groups and folding are ignored. For example, a query that matches two
        // chats gives one group "all" holding just those two.
        if (_query.Length > 0)
        {
            // Search is one flat list of matches.
            var hits = store.Search(_query);
            // No hits gives no groups and no cards, so Empty takes its "No Results" branch.
            groups = hits.Count == 0 ? [] : [new SessionGroup { Id = "all", Sessions = hits }];
        }
        else
        {
            groups = SessionListPipeline.Groups(input);
        }
        // The "page" group never becomes a card. It is the project opened as a page and only feeds
        // PageHeader and the header bar's onPage flag.
        var page = groups.FirstOrDefault(g => g.Id == "page");
        DrawHeader(store, input, page != null);
        PageHeader.Visibility = page != null ? Visibility.Visible : Visibility.Collapsed;
        if (page != null)
        {
            PageTitle.Text = page.LatestTitle ?? "";
            var status = new List<string>();
            // The verb follows the count: Needs 1 gives "1 needs you", Needs 2 gives "2 need you".
            if (page.Needs > 0) status.Add($"{page.Needs} need{(page.Needs == 1 ? "s" : "")} you");
            if (page.Ready > 0) status.Add($"{page.Ready} new");
            if (page.Busy > 0) status.Add($"{page.Busy} working");
            if (page.Branch != null) status.Add(page.Branch);
            // The profile names are joined into one part. For example Needs 1, Ready 2, Busy 0,
            // Branch "main" and bots "A" and "B" give "1 needs you · 2 new · main · A, B".
            status.Add(string.Join(", ", page.Profiles.Select(p => SessionRules.OwnerName(p, store.BotNames))));
            // Empty parts are dropped, so a project with no profiles does not end with a trailing
            // " · ".
            PageLine.Text = string.Join(" · ", status.Where(p => p.Length > 0));
        }

        // BOT-SESSIONS-RECENT-ROWS
        var rows = new List<List<Row>>();
        // RecentRows becomes each ChatRow's Recent flag, which shortens the row in ChatView: no
        // bot name prefix, no pin icon.
        var simpleRows = prefs.RecentRows;
        var filtering = _query.Length > 0;
        // Set while the rows are built, and used below to decide whether the open chat is still on
        // screen.
        var openListed = false;
        foreach (var g in groups.Where(g => g.Id != "page"))
        {
            var section = new List<Row>();
            // A project group starts with a ProjectRow and any other titled group with a
            // HeaderRow; an untitled group has no header row at all.
            if (SessionListPipeline.IsProject(g.Id)) section.Add(new ProjectRow(g));
            else if (g.Title.Length > 0) section.Add(new HeaderRow(g));
            // Only the group with id "yesterday" gets clock-time stamps, and not while searching,
            // because search shows one flat list.
            var forward = !filtering && g.Id == "yesterday";
            foreach (var s in g.Sessions)
            {
                if (_openId != null && s.Profile + "/" + s.Id == _openId) openListed = true;
                section.Add(new ChatRow(s, simpleRows, forward));
            }
            // A MoreRow is added while rows are hidden or the group is expanded, so the same row
            // offers "Show More (n)" and "Show Less".
            if (g.More > 0 || g.Expanded) section.Add(new MoreRow(g));
            // An untitled group with no sessions and nothing hidden yields an empty section and
            // produces no card.
            if (section.Count > 0) rows.Add(section);
        }

        // The open chat closes once it is neither listed nor among the live sessions.
        if (_openId != null
            && !openListed
            && store.Loaded
            && !filtering
            && !store.LiveSummaries().Any(s => s.Profile + "/" + s.Id == _openId && (!s.Archived || store.Prefs.ShowArchived)))
            CloseEmbeddedChat();

        // Each section's signature is its rows' signatures joined with newlines, so a change in
        // any single row changes the signature of its whole section.
        var modeSignature = SessionModeSignature(store);
        var sectionSignatures = rows.Select(sec => string.Join("\n", sec.Select(r => SessionRowSignature(r, store)))).ToList();
        var modeChanged = modeSignature != _lastModeSignature;
        // Nothing visible changed. The cards are kept as they are, but the loading ring and the
        // empty state are still updated, because Loaded and Failure are not part of any signature.
        if (!modeChanged && sectionSignatures.Count == _lastSectionSignatures.Count && sectionSignatures.SequenceEqual(_lastSectionSignatures))
        {
            ListLoading.IsActive = !store.Loaded;
            Empty(store, filter, SessionList.Children.Count == 0);
            return;
        }

        // A mode change, or an empty list on the first pass after navigation, rebuilds every card,
        // because mode values such as corner radius and the brushes of the current theme are baked
        // into each element.
        if (modeChanged || SessionList.Children.Count == 0)
        {
            UiTree.DeactivateProgressRings(SessionList);
            SessionList.Children.Clear();
            foreach (var section in rows) SessionList.Children.Add(MakeSectionCard(section, store));
        }
        else
        {
            // Only indices present in both lists are compared. For example, 3 old cards and 2 new
            // sections with the second one changed: child 1 is replaced, then child 2 is removed
            // below.
            var common = Math.Min(SessionList.Children.Count, rows.Count);
            for (var index = 0; index < common; index++)
                if (_lastSectionSignatures[index] != sectionSignatures[index])
                {
                    // The old card's rings are deactivated before the card is dropped, so no live
                    // ring is left behind with it.
                    UiTree.DeactivateProgressRings(SessionList.Children[index]);
                    SessionList.Children[index] = MakeSectionCard(rows[index], store);
                }
            // Removes surplus cards from the end, deactivating their rings first, until the count
            // matches rows.
            while (SessionList.Children.Count > rows.Count)
            {
                var last = SessionList.Children.Count - 1;
                UiTree.DeactivateProgressRings(SessionList.Children[last]);
                SessionList.Children.RemoveAt(last);
            }
            // Appends a card for each new section beyond the old count.
            for (var index = SessionList.Children.Count; index < rows.Count; index++)
                SessionList.Children.Add(MakeSectionCard(rows[index], store));
        }

        // Saved only after the elements match, so signature index i keeps describing
        // SessionList.Children[i].
        _lastModeSignature = modeSignature;
        _lastSectionSignatures = sectionSignatures;
        ListLoading.IsActive = !store.Loaded;
        Empty(store, filter, SessionList.Children.Count == 0);
    }

    // What the bar ALWAYS shows, and what it never hides: the thing the list is
    // for. A bot or project narrowing is the CHIP;
    // these stay on screen no matter their width.
    static string ScopeWords(SessionStore store)
    {
        // In projects grouping, the label names a project only when exactly one project is picked.
        // Stale keys are dropped by the intersect first, so a filter of {"x", "gone"} with only
        // "x" still known shows x's label.
        if (store.Prefs.Pills == SessionPills.Projects)
        {
            var picked = store.Prefs.ProjectFilter.Intersect(store.ProjectEntries().Select(p => p.Key)).ToList();
            // None or several picked: for example, a filter holding "x" and "y" reads "All
            // Projects".
            if (picked.Count != 1) return "All Projects";
            return store.ProjectEntries().FirstOrDefault(p => p.Key == picked[0])?.Label ?? "All Projects";
        }
        var bot = store.BotFilter;
        // With no bot filter the label is "All Bots", otherwise the owner name of the filtered
        // bot.
        return bot == null ? "All Bots" : SessionRules.OwnerName(bot, store.BotNames);
    }

    // The popup menu, one per width variant — a MenuFlyout cannot be parented
    // to two places at once, and the variants are never shown together.
    MenuFlyout ScopeMenu(SessionStore store)
    {
        // Returns a new menu on every call. Checked items show the current pick: "All Projects"
        // when the project filter is empty, "All Bots" when there is no bot filter.
        var menu = new MenuFlyout();
        // Each item calls Rebuild right after its pick, so the header label updates at once even
        // when the pick itself raises no store event.
        void Add(string text, bool on, Action pick)
        {
            var item = new ToggleMenuFlyoutItem { Text = text, IsChecked = on };
            item.Click += (_, _) => { pick(); Rebuild(); };
            menu.Items.Add(item);
        }
        if (store.Prefs.Pills == SessionPills.Projects)
        {
            // "home" is left out of the project list, so the menu only names projects; the "All
            // Projects" item comes first.
            var entries = store.ProjectEntries().Where(p => p.Key != "home").ToList();
            Add("All Projects", store.Prefs.ProjectFilter.Count == 0, () => store.Prefs.ProjectFilter.Clear());
            // The separator is added only when at least one project follows it, so the menu never
            // ends with a divider.
            if (entries.Count > 0) menu.Items.Add(new MenuFlyoutSeparator());
            foreach (var p in entries)
                Add(p.Label, store.Prefs.ProjectFilter.SetEquals(new[] { p.Key }), () => OpenProject(p.Key));
        }
        else
        {
            Add("All Bots", store.BotFilter == null, () => store.BotFilter = null);
            menu.Items.Add(new MenuFlyoutSeparator());
            // Hidden bots are skipped, and the rest are sorted by name with a culture-aware
            // comparison that ignores case.
            foreach (var b in _hub.Bots.Rows.Where(b => !b.Hidden).OrderBy(b => b.Name, StringComparer.CurrentCultureIgnoreCase))
                Add(b.Name, store.BotFilter == b.Id, () => { store.BotFilter = b.Id; _ = store.RefreshAsync(); });
        }
        return menu;
    }

    /// <summary>
    /// Builds the chip list, turns the bar's inputs into a signature, and returns early when they
    /// match the last pass and a variant is already on screen. Otherwise it sets the host insets,
    /// builds every width variant again and lets PlaceHeader pick one.
    /// </summary>
    void DrawHeader(SessionStore store, SessionListInput input, bool onPage)
    {
        // Chip counts stay STATIC (all sessions), exactly as before the filter
        // header — SessionListSmoke asserts this.
        var chips = new List<(SessionStatusChip chip, int count, bool on, Action pick)>();
        // Chips and their counts exist only when ShowsCounts allows them for this state; on a
        // project page the list can stay empty.
        if (SessionsHeaderRow.ShowsCounts(onPage))
        {
            var counts = SessionListPipeline.ChipCounts(input);
            foreach (var chip in Enum.GetValues<SessionStatusChip>())
            {
                var n = counts[chip];
                // Chips whose count is zero are dropped, except the selected one, so the user can
                // still turn off a filter that now matches nothing.
                if (n == 0 && store.StatusChip != chip) continue;
                chips.Add((chip, n, store.StatusChip == chip,
                    () => { store.StatusChip = store.StatusChip == chip ? null : chip; Rebuild(); }));
            }
        }
        // The bar's whole answer: what it takes
        // to fit changes with EVERY one of these, so the signature is the
        // inputs themselves — and a re-pick only ever rebuilds INSIDE that set.
        var projects = store.Prefs.Pills == SessionPills.Projects;
        var scope = ScopeWords(store);
        // For example, projects grouping, not on a page, scope "All Projects" and one chip with
        // value 0, count 3, selected give "P|0|All Projects|0:3:1".
        var signature = $"{(projects ? 'P' : 'C')}|{(onPage ? '1' : '0')}|{scope}|{string.Join(",", chips.Select(c => $"{(int)c.chip}:{c.count}:{(c.on ? '1' : '0')}"))}";
        // HeaderHost.Child is checked too, so a host that was left empty still gets a variant even
        // when the signature is the same.
        if (signature == _lastHeaderSignature && HeaderHost.Child != null) return;
        _lastHeaderSignature = signature;
        // The switch action always flips the grouping: in projects it runs the chats handler,
        // otherwise the projects handler.
        var header = new SessionsHeaderInput(true, projects,
            () => { if (projects) ChatsSwitch_Click(this, new RoutedEventArgs()); else ProjectsSwitch_Click(this, new RoutedEventArgs()); },
            scope, () => ScopeMenu(store), chips);
        // The insets depend on whether the menu ends the row, which depends on onPage and the chip
        // count; both are already in the signature.
        var (lead, trail) = SessionsHeaderRow.Insets(RowInset, SessionsHeaderRow.MenuEndsRow(true, onPage, chips.Count));
        HeaderHost.Margin = new Thickness(lead, 0, trail, 0);
        HeaderHost.Child = null;   // the host never holds two variants
        // All variants are built up front from the same input, so a later resize only has to pick
        // an index.
        _headerRows = SessionsHeaderRow.Variants.Select(v => SessionsHeaderBar.Build(header, v)).ToList();
        _headerIdeals = null;      // one measure per signature
        PlaceHeader();
    }

    // The bar's size comes from ITS width and from Measure — never a count of
    // what is in it.
    void HeaderHost_SizeChanged(object sender, SizeChangedEventArgs e) => PlaceHeader();

    /// <summary>Places one of the variants built for this signature, no more.
    /// The side index reads the widths Measure GAVE — each variant measured for
    /// real at the same cap the live bar is measured at — and picks the widest
    /// that still fits, so a glyph never pays for a word the eye cannot spare.
    /// Measuring happens once per signature, and only on the hidden probe
    /// <i>inside</i> it; a steady type or a resize is then a number's compare.</summary>
    void PlaceHeader()
    {
        // No variants built yet, so there is nothing to place.
        if (_headerRows.Count == 0) return;
        var w = HeaderHost.ActualWidth;
        // Before layout the width is 0 or the host is not loaded. Variant 0 is shown so the bar is
        // not blank, and nothing is measured, because widths measured now would be unusable.
        if (w <= 0 || !HeaderHost.IsLoaded)
        {
            if (HeaderHost.Child == null) Show(0);
            return;
        }
        // Measures when there are no widths yet, or when any width came back as zero or less,
        // which happens when a measure ran before the variants could lay out.
        if (_headerIdeals == null || _headerIdeals.Any(wd => wd <= 0))
        {
            // The current variant leaves the host first; an element can have only one parent, and
            // Ideals measures the variants inside the probe.
            HeaderHost.Child = null;
            _headerIdeals = SessionsHeaderBar.Ideals(_headerRows, HeaderProbe);
        }
        // Pick returns the index of the variant to show for width w, based on the measured widths.
        Show(SessionsHeaderRow.Pick(_headerIdeals, w));
        void Show(int index)
        {
            // Does nothing when that variant is already in the host, so a resize that keeps the
            // same pick touches no element.
            if (HeaderVariant == index && HeaderHost.Child == _headerRows[index]) return;
            // Out of the old tree first, or the same element lands in two parents.
            HeaderHost.Child = null;
            HeaderHost.Child = _headerRows[index];
            HeaderVariant = index;
        }
    }

    /// <summary>
    /// The placeholder shows only when the list has rows and no chat is open. The empty panel waits
    /// for Loaded, so during the first load only the ring shows. All three buttons are hidden
    /// first, and only the chosen branch shows its own. Checks run in order: a load failure wins
    /// over search, then a bot filter with no status filter, then any other active filter, then the
    /// plain "no chats" text.
    /// </summary>
    void Empty(SessionStore store, SessionFilterState filter, bool empty)
    {
        ChatPlaceholder.Visibility = !empty && _openId == null ? Visibility.Visible : Visibility.Collapsed;
        ListEmpty.Visibility = empty && store.Loaded ? Visibility.Visible : Visibility.Collapsed;
        EmptyClear.Visibility = EmptyCompose.Visibility = RetryButton.Visibility = Visibility.Collapsed;
        if (!empty) return;
        // The failure text is shown as it is, with Retry, which calls RefreshAsync.
        if (store.Failure is { } failure)
        {
            ListEmptyTitle.Text = "Couldn’t Load Sessions";
            ListEmptyText.Text = failure;
            RetryButton.Visibility = Visibility.Visible;
        }
        else if (_query.Length > 0)
        {
            ListEmptyTitle.Text = "No Results";
            ListEmptyText.Text = $"No chats match “{_query}”.";
        }
        else if (store.BotFilter != null && filter.Prefs.StatusFilter.Count == 0 && store.StatusChip == null)
        {
            var name = SessionRules.OwnerName(store.BotFilter, store.BotNames);
            ListEmptyTitle.Text = name + " Has No Chats Yet";
            ListEmptyText.Text = $"New chats you start with {name} appear here.";
            // Clear Filters goes to StripClear_Click, which also clears the bot filter when the
            // sender is this button.
            EmptyClear.Visibility = EmptyCompose.Visibility = Visibility.Visible;
        }
        else if (SessionFilterWords.FiltersActive(filter) || store.StatusChip != null)
        {
            ListEmptyTitle.Text = "No Matching Chats";
            ListEmptyText.Text = "No chats match these filters.";
            EmptyClear.Visibility = Visibility.Visible;
        }
        else
        {
            ListEmptyTitle.Text = "No Chats Yet";
            ListEmptyText.Text = "Chats you start with your bots appear here.";
            EmptyCompose.Visibility = Visibility.Visible;
        }
    }

    /// <summary>
    /// Resolves a brush when an element is built. Brushes do not follow a later theme change, which
    /// is why OnThemeChanged forces a full rebuild.
    /// </summary>
    static Brush Res(string key) => ThemeBrushes.Get(key);

    /// <summary>
    /// One card per section, with its rows stacked with no gap. The corner radius comes from the
    /// current shape settings, which the mode signature also holds, so a radius change rebuilds
    /// every card.
    /// </summary>
    Border MakeSectionCard(List<Row> sectionRows, SessionStore store)
    {
        var stack = new StackPanel { Spacing = 0 };
        foreach (var row in sectionRows) stack.Children.Add(MakeRowButton(row, store));
        var radius = ThemeService.State.ShapeRadius(ShapeRole.Control, 12);
        return new Border
        {
            Child = stack,
            Background = Res("HQListSoftCardBrush"),
            BorderBrush = Res("HQListSoftCardStrokeBrush"),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(radius),
            Padding = new Thickness(6, 2, 6, 6),
            Margin = new Thickness(0, 4, 0, 8),
        };
    }

    /// <summary>
    /// Wraps a row's view in a full-width button that carries the row in Tag and routes its click
    /// to HandleRowClick. Project rows with a key get a project menu; chat rows get a menu filled
    /// at open time and a spoken name that adds the PR summary and verdict.
    /// </summary>
    Button MakeRowButton(Row row, SessionStore store)
    {
        UIElement content = row switch
        {
            HeaderRow h => HeaderView(h.Group),
            ProjectRow p => ProjectView(p.Group, store),
            MoreRow m => new TextBlock
            {
                Text = m.Group.Expanded ? "Show Less" : $"Show More ({m.Group.More})",
                FontSize = 13,
                Margin = new Thickness(30, 4, 0, 4),
                Foreground = Res("AccentTextFillColorPrimaryBrush"),
            },
            ChatRow c => ChatView(c, store),
            _ => new Border()
        };
        // Highlighted when the row's chat key equals _openId; the signature holds the same flag,
        // so moving the selection redraws both cards.
        var selected = row is ChatRow open && open.Chat.Profile + "/" + open.Chat.Id == _openId;
        var button = new Button
        {
            Content = content,
            Tag = row,
            HorizontalAlignment = HorizontalAlignment.Stretch,
            HorizontalContentAlignment = HorizontalAlignment.Stretch,
            Padding = new Thickness(6, 0, 6, 0),
            MinHeight = row is ChatRow ? DensitySizes.Sessions(ThemeService.State.Compact).Row : 26,
            BorderThickness = new Thickness(0),
            CornerRadius = new CornerRadius(8),
            Background = selected ? Res("SubtleFillColorSecondaryBrush") : new SolidColorBrush(Microsoft.UI.Colors.Transparent),
        };
        // The handler captures this row object, so a click acts on the row as it was when the card
        // was built.
        button.Click += (_, _) => HandleRowClick(row);

        // The expanded row passes 0 as the count, which matches the "Show Less" text drawn for it.
        if (row is MoreRow more)
            AutomationProperties.SetName(button, SessionRowWords.ShowMoreLabel(more.Group.Expanded ? 0 : more.Group.More));

        // Only project rows whose id maps to a key get the menu; a project row without one has no
        // context menu.
        if (row is ProjectRow proj && SessionListPipeline.ProjectKey(proj.Group.Id) is { } projKey)
        {
            var menu = new MenuFlyout();
            // "home" and keys starting with "id:" are not folders, so folder stays null. For
            // example "id:7" gives null, while a key such as "repo-path" is passed on as the
            // folder. PageCompose_Click applies the same rule.
            var folder = projKey != "home" && !projKey.StartsWith("id:") ? projKey : null;
            var pipeline = new MenuFlyoutItem { Text = "Open Coding Pipeline", Icon = new FontIcon { Glyph = "\uE943" } };
            pipeline.Click += (_, _) => CodingFeature.OpenProjectPipeline(new CodingProjectContext(projKey, proj.Group.Title, folder, proj.Group.Sessions));
            var repository = new MenuFlyoutItem { Text = "Project Repository…", Icon = new FontIcon { Glyph = "\uE8B7" } };
            repository.Click += (_, _) => CodingFeature.OpenProjectRepository(new CodingProjectContext(projKey, proj.Group.Title, folder, proj.Group.Sessions));
            var settings = new MenuFlyoutItem { Text = "Project Settings…", Icon = new FontIcon { Glyph = "\uE713" } };
            settings.Click += (_, _) => CodingFeature.OpenProjectSettingsAsync(XamlRoot, projKey, proj.Group.Title, folder, null);
            menu.Items.Add(pipeline);
            menu.Items.Add(repository);
            menu.Items.Add(settings);
            button.ContextFlyout = menu;
        }

        if (row is ChatRow chat)
        {
            var menu = new MenuFlyout();
            // Items are added when the menu opens, so they read the store and the PR status as
            // they are at that moment and not as they were when the card was built.
            menu.Opening += (_, _) =>
            {
                _actions?.FillRowMenu(menu.Items, chat.Chat);
                AppendPRQuickActions(menu.Items, chat.Chat, store);
                // The separator before the favorites item is added only when items sit above it.
                if (menu.Items.Count > 0) menu.Items.Add(new MenuFlyoutSeparator());
                menu.Items.Add(FavoritesPinAction.ForSession(chat.Chat.Profile, chat.Chat.Id, chat.Chat.Title,
                    SessionRules.OwnerName(chat.Chat.Profile, store.BotNames), null));
            };
            button.ContextFlyout = menu;

            var shown = store.Prefs.ShownDetail;
            var stamp = chat.YesterdayGroup ? ListTime.FormatClock(chat.Chat.LastActive) : ListTime.Format(chat.Chat.LastActive);
            var label = SessionRowWords.AccessibilityLabel(chat.Chat.Title, chat.Chat,
                SessionRules.OwnerName(chat.Chat.Profile, store.BotNames), shown, stamp,
                _hub?.Bots.MuteOf(chat.Chat.Profile, DateTimeOffset.UtcNow) != null);
            // The spoken name adds the PR summary whenever the mark is drawn, and the spoken
            // verdict when there is one.
            if (ResolvePR(chat.Chat) is { DrawsMark: true } pr)
            {
                label += ". Pull request: " + pr.Summary;
                if (PRVerdict.From(pr) is { } verdict) label += ". " + verdict.Spoken;
            }
            AutomationProperties.SetName(button, label);
        }
        return button;
    }

    /// <summary>
    /// A group header shows its title, a chevron only for groups that can fold, and counts only
    /// while collapsed.
    /// </summary>
    static UIElement HeaderView(SessionGroup g)
    {
        var panel = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 6,
            Padding = new Thickness(0, DensitySizes.HeaderAbove(ThemeService.State.Compact), 0, 2),
        };
        panel.Children.Add(new TextBlock { Text = g.Title, FontSize = 12, FontWeight = FontWeights.SemiBold, Foreground = Res("TextFillColorSecondaryBrush") });
        if (SessionListPipeline.Folds(g))
            panel.Children.Add(new FontIcon { Glyph = g.Collapsed ? "\uE76C" : "\uE70D", FontSize = 9, Foreground = Res("TextFillColorTertiaryBrush") });
        if (g.Collapsed)
            panel.Children.Add(new TextBlock
            {
                Text = g.Unread > 0 ? $"{g.Total} · {g.Unread} unread" : $"{g.Total}",
                FontSize = 12,
                Foreground = Res("TextFillColorTertiaryBrush"),
            });
        return panel;
    }

    /// <summary>
    /// Lays out a project row in three columns: icon, name with total and arrow, then the unread
    /// badge and newest time. The home project gets its own icon.
    /// </summary>
    static UIElement ProjectView(SessionGroup g, SessionStore store)
    {
        var sizes = DensitySizes.Project(ThemeService.State.Compact);
        var grid = new Grid { ColumnSpacing = sizes.Gap, Padding = new Thickness(0, sizes.Pad, 0, sizes.Pad) };
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.ColumnDefinitions.Add(new ColumnDefinition());
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        var home = SessionListPipeline.ProjectKey(g.Id) == "home";
        grid.Children.Add(new FontIcon { Glyph = home ? "\uE80F" : "\uE8B7", FontSize = sizes.Folder, VerticalAlignment = VerticalAlignment.Center });

        var name = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6, VerticalAlignment = VerticalAlignment.Center };
        name.Children.Add(new TextBlock { Text = g.Title, FontSize = sizes.Name, FontWeight = FontWeights.SemiBold, TextTrimming = TextTrimming.CharacterEllipsis });
        name.Children.Add(new TextBlock { Text = $"{g.Total}", Foreground = Res("TextFillColorSecondaryBrush"), VerticalAlignment = VerticalAlignment.Center });
        name.Children.Add(new FontIcon { Glyph = "\uE76C", FontSize = 10, Foreground = Res("TextFillColorTertiaryBrush") });
        Grid.SetColumn(name, 1);
        grid.Children.Add(name);

        var trailing = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6, VerticalAlignment = VerticalAlignment.Center };
        // The count badge appears only when there are unread chats, and then the time also takes
        // the accent color.
        if (g.Unread > 0)
            trailing.Children.Add(new Border
            {
                Background = Res("AccentFillColorDefaultBrush"),
                CornerRadius = new CornerRadius(8),
                Padding = new Thickness(6, 0, 6, 0),
                Child = new TextBlock { Text = $"{g.Unread}", FontSize = 11, Foreground = Res("TextOnAccentFillColorPrimaryBrush") },
            });
        trailing.Children.Add(new TextBlock
        {
            Text = ListTime.Format(g.Newest),
            FontSize = 12,
            Foreground = Res(g.Unread > 0 ? "AccentTextFillColorPrimaryBrush" : "TextFillColorSecondaryBrush"),
        });
        Grid.SetColumn(trailing, 2);
        grid.Children.Add(trailing);
        return grid;
    }

    /// <summary>
    /// The summary's own PullRequest is used first. Without one, the status is looked up in the
    /// coding store by profile and id, using GetStore when the page holds no store.
    /// </summary>
    SessionPRStatus ResolvePR(SessionSummary s) =>
        s.PullRequest ?? (_codingStore ?? CodingFeature.GetStore()).StatusFor($"{s.Profile}:{s.Id}");

    /// <summary>
    /// Adds the PR actions above the row's other menu items, then a separator. Rows without a drawn
    /// mark, or whose state is Unknown only from the initial load, get nothing.
    /// </summary>
    void AppendPRQuickActions(IList<MenuFlyoutItemBase> items, SessionSummary s, SessionStore store)
    {
        var pr = ResolvePR(s);
        if (pr == null || !pr.DrawsMark
            || (pr.State == SessionPRState.Unknown && pr.UnknownReason == SessionPRUnknownReason.Checking))
            return;

        var botName = SessionRules.OwnerName(s.Profile, store.BotNames);
        var chatWorking = s.IsRunning || s.Status == SessionStatus.Working;
        // The card model supplies each action, its prompt and the merge confirmation title for the
        // chat's working state.
        var card = PullRequestCardModel.Build(s, pr);
        var codingStore = _codingStore ?? CodingFeature.GetStore();
        var comments = CodingFeature.GetCommentStore(s.Key);
        var quick = new List<MenuFlyoutItemBase>();

        // Merge is offered only when the pipeline says the PR is ready and the card has a merge
        // action with a non-empty bot prompt.
        if (CodingPipeline.IsReadyToMerge(s, pr)
            && card.Actions.FirstOrDefault(a => a.Kind == PullRequestQuickAction.Merge) is { BotPrompt.Length: > 0 } mergeAction)
        {
            var merge = new MenuFlyoutItem { Text = "Merge PR…", Icon = new FontIcon { Glyph = "\uE73E" } };
            merge.Click += (_, _) => CodingFeature.ExecuteActionAsync(XamlRoot, s, pr,
                mergeAction,
                codingStore, comments, null, () => Open(s));
            quick.Add(merge);
        }

        // A fix action is looked up only when checks are failing. Open PR is offered only when no
        // fix action with a prompt exists, so at most one of the two appears.
        var fixAction = CodingPipeline.HasFailingChecks(s, pr)
            ? card.Actions.FirstOrDefault(a => a.Kind == PullRequestQuickAction.AskBotToFixCI)
            : null;
        if (fixAction is { BotPrompt.Length: > 0 })
        {
            var fix = new MenuFlyoutItem { Text = "Fix Failing Checks…", Icon = new FontIcon { Glyph = "\uE90F" } };
            fix.Click += (_, _) => CodingFeature.ExecuteActionAsync(XamlRoot, s, pr,
                fixAction with { ConfirmationTitle = "Ask " + botName + " to Fix Checks" },
                codingStore, comments, null, () => Open(s));
            quick.Add(fix);
        }
        else if (card.Actions.FirstOrDefault(a => a.Kind == PullRequestQuickAction.OpenInBrowser) is { BotPrompt.Length: > 0 } openPrAction)
        {
            var openPr = new MenuFlyoutItem { Text = openPrAction.Label + "…", Icon = new FontIcon { Glyph = "\uE943" } };
            openPr.Click += (_, _) => CodingFeature.ExecuteActionAsync(XamlRoot, s, pr, openPrAction,
                codingStore, comments, null, () => Open(s));
            quick.Add(openPr);
        }

        // Details are always offered once a mark is drawn, even when no other action applies.
        var details = new MenuFlyoutItem { Text = "Pull Request Details…", Icon = new FontIcon { Glyph = "\uE943" } };
        details.Click += (_, _) => CodingFeature.OpenPullRequestCardAsync(XamlRoot, s, pr, codingStore, comments, null, null, () => Open(s), null);
        quick.Add(details);

        // Inserted at the top in order. For example merge plus details take indices 0 and 1, and
        // the separator goes in at 2, above the actions FillRowMenu added.
        for (var index = 0; index < quick.Count; index++)
            items.Insert(index, quick[index]);
        items.Insert(quick.Count, new MenuFlyoutSeparator());
    }

    /// <summary>
    /// Builds a chat row: an optional bot face, the title in bold when unread, a detail line with
    /// an optional PR verdict beside it, and trailing badge, pin, archive, stamp and unread dot. It
    /// is wrapped in the working ring when that ring applies.
    /// </summary>
    UIElement ChatView(ChatRow row, SessionStore store)
    {
        var s = row.Chat;
        var prefs = store.Prefs;
        var shown = prefs.ShownDetail;
        var botName = SessionRules.OwnerName(s.Profile, store.BotNames);
        var pr = ResolvePR(s);
        var drawsMark = pr != null && pr.DrawsMark
            && (pr.State != SessionPRState.Unknown || pr.UnknownReason != SessionPRUnknownReason.Checking);
        var verdict = drawsMark ? PRVerdict.From(pr) : null;
        var sizes = DensitySizes.Sessions(ThemeService.State.Compact);

        var grid = new Grid { ColumnSpacing = 10, Padding = new Thickness(0, sizes.Pad, 0, sizes.Pad) };
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.ColumnDefinitions.Add(new ColumnDefinition());
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        if (prefs.BotFaces)
            grid.Children.Add(new BotHead { DisplayName = botName, Width = sizes.Face, Height = sizes.Face, VerticalAlignment = VerticalAlignment.Center });

        var text = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
        text.Children.Add(new TextBlock
        {
            Text = s.Title,
            TextTrimming = TextTrimming.CharacterEllipsis,
            FontWeight = s.Unread ? FontWeights.Bold : FontWeights.SemiBold,
        });
        var status = SessionRowWords.StatusWords(s.Status, s.Step);
        // Status words win. Otherwise a recent row shows no detail unless Preview is among the
        // shown details, and a full row shows SessionRowWords.DetailText.
        var detail = status ?? (row.Recent && !shown.Contains(SessionRowDetail.Preview) ? null : SessionRowWords.DetailText(s, shown));
        UIElement line = null;
        // A pending message is drawn in parts only when there are no status words and a detail
        // line exists. A recent row drops the bot name prefix.
        if (status == null && s.Pending is { } pending && detail != null)
        {
            var rich = new TextBlock { FontSize = 12, TextTrimming = TextTrimming.CharacterEllipsis, Foreground = Res("TextFillColorSecondaryBrush") };
            if (!row.Recent) rich.Inlines.Add(new Microsoft.UI.Xaml.Documents.Run { Text = botName + " · " });
            rich.Inlines.Add(new Microsoft.UI.Xaml.Documents.Run
            {
                Text = pending.Prefix,
                FontWeight = FontWeights.SemiBold,
                Foreground = Res(pending.Failed ? "SystemFillColorCriticalBrush" : "TextFillColorPrimaryBrush"),
            });
            rich.Inlines.Add(new Microsoft.UI.Xaml.Documents.Run { Text = " " + pending.Text });
            line = rich;
        }
        else if (detail != null)
        {
            line = new TextBlock
            {
                Text = row.Recent ? detail : botName + " · " + detail,
                FontSize = 12,
                TextTrimming = TextTrimming.CharacterEllipsis,
                Foreground = Res(s.Status is SessionStatus.NeedsInput or SessionStatus.Approval or SessionStatus.NeedsAttention ? "SystemFillColorCautionBrush"
                    : s.Status == SessionStatus.Working ? "AccentTextFillColorPrimaryBrush"
                    : "TextFillColorSecondaryBrush"),
            };
        }

        // With both a detail line and a verdict they share one line, the detail taking the
        // leftover width. With only one of them it fills the line by itself.
        if (verdict != null)
        {
            var verdictLine = BuildPRVerdictLine(verdict);
            if (line != null)
            {
                var split = new Grid { ColumnSpacing = 8 };
                split.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                split.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                split.Children.Add(line);
                Grid.SetColumn(verdictLine, 1);
                split.Children.Add(verdictLine);
                text.Children.Add(split);
            }
            else
            {
                text.Children.Add(verdictLine);
            }
        }
        else if (line != null)
        {
            text.Children.Add(line);
        }
        Grid.SetColumn(text, 1);
        grid.Children.Add(text);

        var trailing = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6, VerticalAlignment = VerticalAlignment.Center };
        // The badge appears under the same rule as the verdict: there is a PR, the mark is drawn,
        // and it is not Unknown from the initial load.
        if (drawsMark) trailing.Children.Add(BuildPRBadge(s, pr));
        // Recent rows leave out the pin icon.
        if (s.Pinned && !prefs.RecentRows)
            trailing.Children.Add(new FontIcon { Glyph = "\uE718", FontSize = 10, Foreground = Res("TextFillColorTertiaryBrush") });
        if (s.Archived)
            trailing.Children.Add(new FontIcon { Glyph = "\uE7B8", FontSize = 10, Foreground = Res("TextFillColorTertiaryBrush") });
        // Same stamp rule as ChatRowSignature, so what is drawn here matches what the signature
        // compares.
        var stamp = row.YesterdayGroup ? ListTime.FormatClock(s.LastActive) : ListTime.Format(s.LastActive);
        var trail = SessionRowWords.Trailing(s, shown, stamp);
        if (trail != null)
            trailing.Children.Add(new TextBlock { Text = trail, FontSize = 12, Foreground = Res("TextFillColorSecondaryBrush") });
        if (s.Unread)
            trailing.Children.Add(new Microsoft.UI.Xaml.Shapes.Ellipse { Width = 7, Height = 7, Fill = Res("AccentFillColorDefaultBrush") });
        Grid.SetColumn(trailing, 2);
        grid.Children.Add(trailing);

        // The ring is drawn when ShowsChatRing holds for this chat and the ring setting; its
        // corner follows the desktop-look setting.
        return WorkingRingView.Wrap(grid, WorkingRing.ShowsChatRing(s, WorkingRing.IsOn),
            new Thickness(6, 1, 6, 1), WorkingRing.RowCorner(ThemeService.State.DesktopLook));
    }

    /// <summary>
    /// Ready to merge is checked first, then failing checks, then the PR state, so a PR that is
    /// both ready and failing shows as ready. Without a number, ready shows "✓ Open", failing shows
    /// the failed count, and any other state shows the label.
    /// </summary>
    UIElement BuildPRBadge(SessionSummary s, SessionPRStatus pr)
    {
        var ready = CodingPipeline.IsReadyToMerge(s, pr);
        var failing = CodingPipeline.HasFailingChecks(s, pr);
        string text;
        Windows.UI.Color color;
        if (ready)
        {
            text = pr.Number is { } number ? $"✓ #{number}" : "✓ Open";
            color = Windows.UI.Color.FromArgb(255, 48, 185, 77);
        }
        else if (failing)
        {
            // At least 1. For example, Checks null gives 1, and Failed 0 also gives 1, so a
            // failing badge never reads "✕ 0".
            var failed = Math.Max(1, pr.Checks?.Failed ?? 1);
            text = pr.Number is { } number ? $"✕ #{number}" : $"✕ {failed}";
            color = Windows.UI.Color.FromArgb(255, 255, 59, 48);
        }
        else
        {
            text = pr.Number is { } number ? $"#{number}" : pr.Label;
            color = pr.State switch
            {
                SessionPRState.Open => Windows.UI.Color.FromArgb(255, 48, 185, 77),
                SessionPRState.Merged => Windows.UI.Color.FromArgb(255, 175, 82, 222),
                SessionPRState.Closed => Windows.UI.Color.FromArgb(255, 255, 59, 48),
                _ => Windows.UI.Color.FromArgb(255, 142, 142, 147),
            };
        }

        var badge = new Border
        {
            CornerRadius = new CornerRadius(7),
            Padding = new Thickness(5, 1, 5, 1),
            Background = new SolidColorBrush(Windows.UI.Color.FromArgb(28, color.R, color.G, color.B)),
            Child = new TextBlock { Text = text, FontSize = 11, FontWeight = FontWeights.SemiBold, Foreground = new SolidColorBrush(color) },
        };
        var button = new Button
        {
            Content = badge,
            Padding = new Thickness(0),
            MinWidth = 0,
            MinHeight = 0,
            Background = new SolidColorBrush(Microsoft.UI.Colors.Transparent),
            BorderThickness = new Thickness(0),
            VerticalAlignment = VerticalAlignment.Center,
        };
        ToolTipService.SetToolTip(button, pr.Summary);
        AutomationProperties.SetName(button, pr.Summary);
        // The automation id is built from the chat id, so each row's badge can be found on its
        // own.
        AutomationProperties.SetAutomationId(button, "session-row.pr." + s.Id);
        // Clicking the badge opens the PR card; its last callback opens this chat in the side
        // frame.
        button.Click += (_, _) => CodingFeature.OpenPullRequestCardAsync(XamlRoot, s, pr,
            _codingStore ?? CodingFeature.GetStore(), null, null, null, () => Open(s), null);
        return button;
    }

    /// <summary>
    /// A running verdict gets a small active ring beside its text. That ring lives inside a card,
    /// so DeactivateProgressRings covers it when the card is replaced. A failing verdict uses the
    /// critical brush.
    /// </summary>
    static FrameworkElement BuildPRVerdictLine(PRVerdict verdict)
    {
        if (verdict is PRVerdict.Running)
            return new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 4,
                VerticalAlignment = VerticalAlignment.Center,
                Children =
                {
                    new ProgressRing { IsActive = true, Width = 10, Height = 10, VerticalAlignment = VerticalAlignment.Center },
                    new TextBlock { Text = verdict.Words, FontSize = 11.5, Foreground = Res("TextFillColorSecondaryBrush"), VerticalAlignment = VerticalAlignment.Center },
                },
            };
        return new TextBlock
        {
            Text = verdict.Words,
            FontSize = 11.5,
            Foreground = Res(verdict is PRVerdict.Failing ? "SystemFillColorCriticalBrush" : "TextFillColorSecondaryBrush"),
            VerticalAlignment = VerticalAlignment.Center,
        };
    }

    /// <summary>
    /// Header rows toggle folding only when their group folds, and other headers do nothing.
    /// Project rows open that project, More rows toggle expansion, and chat rows open the chat.
    /// </summary>
    void HandleRowClick(Row row)
    {
        var store = Store;
        if (store == null) return;
        switch (row)
        {
            case HeaderRow h when SessionListPipeline.Folds(h.Group):
                // Both OpenGroups and the collapsed state are updated together, so they always
                // agree.
                if (h.Group.Collapsed)
                {
                    store.OpenGroups.Add(h.Group.Id);
                    store.SetCollapsed(h.Group.Id, false);
                }
                else
                {
                    store.OpenGroups.Remove(h.Group.Id);
                    store.SetCollapsed(h.Group.Id, true);
                }
                break;
            case ProjectRow p when SessionListPipeline.ProjectKey(p.Group.Id) is { } key:
                OpenProject(key);
                break;
            case MoreRow m:
                // Adds the group id to ExpandedGroups or removes it.
                store.Toggle(store.ExpandedGroups, m.Group.Id);
                break;
            case ChatRow c:
                Open(c.Chat);
                break;
        }
    }

    /// <summary>
    /// Switches to projects grouping first if needed, so the filter below has effect. It then
    /// narrows to exactly this one key, loads archived chats so the project view knows about them,
    /// and raises Changed_ to redraw.
    /// </summary>
    void OpenProject(string key)
    {
        var store = Store;
        if (store == null) return;
        if (store.Prefs.Pills != SessionPills.Projects)
            store.ApplyFilter(new SessionFilterAction(SessionFilterActionKind.Group, SessionGroupBy.Project), HomeBot);
        store.Prefs.ProjectFilter.Clear();
        store.Prefs.ProjectFilter.Add(key);
        _ = store.LoadArchivedAsync();
        store.Changed_();
    }

    void PageBack_Click(object sender, RoutedEventArgs e)
    {
        // Clearing the project filter takes the list out of the project page and back to all
        // projects.
        Store?.Prefs.ProjectFilter.Clear();
        Store?.Changed_();
    }

    /// <summary>
    /// Starts a new chat in the first project of the filter, with the filtered bot or HomeBot.
    /// "home" and keys starting with "id:" give no folder.
    /// </summary>
    void PageCompose_Click(object sender, RoutedEventArgs e)
    {
        var store = Store;
        if (store == null || _actions == null) return;
        var project = store.Prefs.ProjectFilter.FirstOrDefault();
        var bot = store.BotFilter ?? HomeBot;
        var folder = project != null && project != "home" && !project.StartsWith("id:") ? project : null;
        _actions.NewChatAsync(bot, folder);
    }

    /// <summary>
    /// Reopening the chat already shown is ignored. Otherwise it records the selection, keeps the
    /// chat's key in KeepNew, tells the store it was opened, and navigates the frame to it with no
    /// transition.
    /// </summary>
    void Open(SessionSummary s)
    {
        var store = Store;
        if (store == null) return;
        var id = s.Profile + "/" + s.Id;
        if (id == _openId) return;
        _openId = id;
        store.Selected = (s.Profile, s.Id);
        store.KeepNew.Add(SessionListPipeline.Key(s));
        store.OpenedAsync(s.Profile, s.Id);
        ChatPlaceholder.Visibility = Visibility.Collapsed;
        ChatFrame.Navigate(typeof(ChatPage), new ChatPage.Args(s.Profile, s.Id, s.Title, "", false, null, false),
            new Microsoft.UI.Xaml.Media.Animation.SuppressNavigationTransitionInfo());
        // The back stack is cleared after every navigation, so the frame never goes back to an
        // earlier chat.
        ChatFrame.BackStack.Clear();
        // Redraws at once, so the 'S' flag in the signature moves the highlight to the new row.
        Rebuild();
    }

    /// <summary>
    /// Shows the menu from SessionActions at the filter button; it does nothing before the first
    /// navigation.
    /// </summary>
    void Filter_Click(object sender, RoutedEventArgs e) =>
        _actions?.FilterMenu(HomeBot).ShowAt(FilterButton);

    void SearchToggle_Click(object sender, RoutedEventArgs e)
    {
        // Opening the box only gives it focus; the query changes when text is typed. Closing
        // clears both the text and _query and redraws the grouped view.
        var show = SearchBox.Visibility != Visibility.Visible;
        SearchBox.Visibility = show ? Visibility.Visible : Visibility.Collapsed;
        if (show)
        {
            SearchBox.Focus(FocusState.Keyboard);
            return;
        }
        SearchBox.Text = "";
        _query = "";
        Rebuild();
    }

    void SearchBox_TextChanged(object sender, TextChangedEventArgs e)
    {
        // Trimmed, so a query of only spaces counts as empty and keeps the grouped view.
        _query = SearchBox.Text.Trim();
        Rebuild();
    }

    void ChatsSwitch_Click(object sender, RoutedEventArgs e)
    {
        var store = Store;
        // When the grouping changes, the redraw is left to the store's change event. When the page
        // is already in chat grouping, it just redraws.
        if (store != null && store.Prefs.Pills != SessionPills.Bots)
        {
            store.ApplyFilter(new SessionFilterAction(SessionFilterActionKind.Group, SessionGroupBy.Date), HomeBot);
            return;
        }
        Rebuild();
    }

    void ProjectsSwitch_Click(object sender, RoutedEventArgs e)
    {
        var store = Store;
        if (store == null) return;
        if (store.Prefs.Pills != SessionPills.Projects)
        {
            // Switching to projects also starts loading projects and archived chats, neither
            // awaited, so a project with only archived chats is known early.
            store.ApplyFilter(new SessionFilterAction(SessionFilterActionKind.Group, SessionGroupBy.Project), HomeBot);
            _ = store.LoadProjectsAsync(false);
            _ = store.LoadArchivedAsync();
            return;
        }
        Rebuild();
    }

    void StripClear_Click(object sender, RoutedEventArgs e)
    {
        var store = Store;
        if (store == null) return;
        store.Prefs.StatusFilter.Clear();
        // In projects grouping the project filter is the current page selection, so it is kept;
        // otherwise it is cleared with the other filters.
        if (store.Prefs.Pills != SessionPills.Projects) store.Prefs.ProjectFilter.Clear();
        store.StatusChip = null;
        // Only the empty state's Clear Filters button also clears the bot filter; the strip's
        // Clear keeps it.
        if (ReferenceEquals(sender, EmptyClear)) store.BotFilter = null;
        // Re-applies the current sort through ApplyFilter, so the cleared values go through the
        // store's filter path.
        store.ApplyFilter(new SessionFilterAction(SessionFilterActionKind.Sort, store.Prefs.SortBy), HomeBot);
    }

    void Compose_Click(object sender, RoutedEventArgs e)
    {
        // The new-chat sheet is opened for the filtered bot, or with no bot when nothing is
        // filtered; whether it asks for a project first is the Chat setting's.
        if (Store is { } store) NewChatSheet.Show(XamlRoot, store.BotFilter, Taltedex.Core.Settings.ChatPrefs.NewChatAsksProject);
    }

    void Refresh_Click(object sender, RoutedEventArgs e) => Store?.RefreshAsync();

    public void KeyRefresh() => Store?.RefreshAsync();

    /// <summary>
    /// Rows are records, so two rows built from the same values compare equal. The signatures, not
    /// the records, decide whether anything is redrawn.
    /// </summary>
    abstract record Row;
    sealed record HeaderRow(SessionGroup Group) : Row;
    /// <summary>
    /// Recent comes from the RecentRows preference and shortens the row; YesterdayGroup makes its
    /// stamp a clock time.
    /// </summary>
    sealed record ChatRow(SessionSummary Chat, bool Recent, bool YesterdayGroup = false) : Row;
    sealed record MoreRow(SessionGroup Group) : Row;
    sealed record ProjectRow(SessionGroup Group) : Row;
}
