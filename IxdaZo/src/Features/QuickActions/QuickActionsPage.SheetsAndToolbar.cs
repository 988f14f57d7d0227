/*
 * Runs quick-action tiles and wires the editor's sheets and toolbar. A routine tile marks itself
 * running in _live, hands its steps to QuickTileRun.RunRoutineAsync with three callbacks (job
 * steps, bot-chat steps, and every other kind), then records the outcome on the tile and shows any
 * message through Say. Needs-you rows and Dashboard pins open elsewhere. The one floating
 * TileViewer lives in _viewer and is always removed through CloseViewer. The add and setup sheets
 * return a finished tile that goes into the list through Change, and the search box keeps
 * _searchQuery in step with what Draw shows.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Taltedex.Core.Bots;
using Taltedex.Core.Insights;
using Taltedex.Core.Jobs;
using Taltedex.Core.Kanban;
using Taltedex.Core.QuickActions;
using Taltedex.Core.Tasks;
using IxdaZo.Features.Bots;
using IxdaZo.Features.Composer;
using IxdaZo.Features.Jobs;
using IxdaZo.Features.Insights;
using IxdaZo.Features.Kanban;
using IxdaZo.Services;
using IxdaZo.Shell;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Windows.Foundation;
using Windows.System;

namespace IxdaZo.Features.QuickActions;

public sealed partial class QuickActionsPage : Page, IKeyRefreshing
{
    /// <summary>Runs a user routine and keeps the tile's stickiness: the spinner tracks the whole
    /// sequence and the result lands on the tile as feedback. Job and Bot-chat steps are run here
    /// against real data; the other kinds send in a bot chat, open a page, a bot chat or a
    /// Dashboard tile.</summary>
    private async Task RunRoutineWithFeedbackAsync(string tileId, QuickTileRoute.Routine routine)
    {
        // When the hub is null, Bot-chat steps fail with a message and BotChat steps are skipped.
        var hub = ListsHub.Current;      // resolved once — bot steps need the bot list + session coordinator
        var jobs = JobsServices.Store;   // one JobsApi per run, not per step
        // With no jobs store, a fresh JobsApi is built on the client's session; with neither a
        // store nor a client it stays null, and every job step then fails.
        var jobsApi = jobs?.Api ?? (AppState.Client is { } c ? new JobsApi(c.Session) : null);
        // This is set before the try, so the finally always clears the spinner, even when a step
        // throws.
        _live.SetRunning(tileId, true);
        try
        {
            // The callbacks receive each step by kind: the first handles jobs, the second handles
            // Bot-chat steps, and the third handles the rest and ignores the cancellation token.
            var result = await QuickTileRun.RunRoutineAsync(routine.Steps, routine.Name,
                async (step, ct) =>
                {
                    // The store's known jobs are passed only when its scope is "all"; otherwise
                    // null goes in, and a missing Job id becomes an empty string.
                    var found = QuickTileRun.Job(step.Job ?? "", jobs?.Scope == "all" ? KnownJobs(jobs) : null);
                    // A missing job or a missing API gives a Failed result naming the step's job,
                    // or "Job" when it has no name, instead of throwing.
                    if (found is not { } hit || jobsApi is null)
                        return new QuickTileSaid.Failed($"“{step.JobName ?? "Job"}” isn’t on this gateway.");
                    var said = await QuickTileRun.RunJobAsync(jobsApi, hit.Item1, hit.Item2, step.JobName ?? "Job", null, ct);
                    // The refresh is not awaited, so the step's result comes back without waiting
                    // for the job list to reload.
                    if (jobs is not null)
                        _ = jobs.RefreshAsync();
                    return said;
                },
                async (step, ct) =>
                {
                    // A missing client, hub or bot id all give the same failure, because any of
                    // them means the bot can't be reached.
                    if (AppState.Client is not { } client || hub is null || string.IsNullOrEmpty(step.Bot))
                        return new QuickTileSaid.Failed("Open IxdaZo once so it knows your bots.");
                    // When BotName returns null, the raw bot id is used as the display name.
                    var botName = BotName(step.Bot) ?? step.Bot;
                    // The chat id is looked up through a delegate that gets the run's token. A
                    // missing message is sent as an empty string.
                    return await QuickTileRun.SendInBackgroundAsync(client, step.Bot, botName,
                        token => hub.Bots.BotChatIdAsync(step.Bot, token), step.Message ?? "", ct);
                },
                async (step, _) =>
                {
                    // A step whose kind doesn't match, or whose guard fails, does nothing and
                    // produces no result.
                    switch (step.KnownKind)
                    {
                        case QuickRoutineStepKind.SlashCommand when !string.IsNullOrEmpty(step.Bot) && !string.IsNullOrEmpty(step.Command):
                            await SendInBotChatAsync(step.Bot, step.Command!);
                            break;
                        // _dismissSheet, when set, runs before every navigation, so the page isn't
                        // left open over the new destination.
                        case QuickRoutineStepKind.OpenPage when !string.IsNullOrEmpty(step.Page):
                            _dismissSheet?.Invoke();
                            Navigator.Open(step.Page);
                            break;
                        // The bot is looked up while the routine runs, so a bot that has been
                        // removed makes this step a no-op.
                        case QuickRoutineStepKind.OpenChat when !string.IsNullOrEmpty(step.Bot)
                                                              && hub?.Bots.Bot(step.Bot) is { } stepBot:
                            _dismissSheet?.Invoke();
                            Navigator.Go(new BotChatDestination(stepBot.Model));
                            break;
                        // A temporary Pin tile carries the pin id and name, so the viewer and its
                        // not-on-Dashboard notice can name it. It falls back to "Tile" when the
                        // pin has no name.
                        case QuickRoutineStepKind.OpenTile:
                            if (!string.IsNullOrEmpty(step.Pin))
                                OpenDashboardTileViewer(QuickTile.Create(QuickTileKind.DashboardTile, null, step.PinName ?? "Tile") with { Pin = step.Pin, PinName = step.PinName }, step.Pin);
                            break;
                    }
                });
            // This is reached only when RunRoutineAsync returns. If it throws, no feedback is
            // recorded, but the spinner is still cleared.
            _live.RecordFeedback(tileId, result.Ok, result.BadgeText);
            if (result.Said is not null) Say(result.Said);
        }
        finally { _live.SetRunning(tileId, false); }
    }

    // A Needs-you row opens the piece of work behind the badge. Bot chats resolve at open
    // time (the row may be a minute old) — if the bot is gone, the bot list is the honest
    // landing spot.
    private void OpenAttentionTarget(FavoritesLiveModel.AttentionTarget target)
    {
        // The sheet is dismissed before every branch, the fallback to the bot list included.
        _dismissSheet?.Invoke();
        switch (target)
        {
            // When the guard fails because the hub or the bot is missing, the case doesn't match
            // and the default opens "bots".
            case FavoritesLiveModel.AttentionTarget.BotChat chat
                when ListsHub.Current?.Bots.Bot(chat.Profile) is { } bot:
                Navigator.Go(new BotChatDestination(bot.Model));
                break;
            case FavoritesLiveModel.AttentionTarget.Tasks: Navigator.Open("tasks"); break;
            case FavoritesLiveModel.AttentionTarget.Kanban: Navigator.Open("kanban"); break;
            case FavoritesLiveModel.AttentionTarget.Jobs: Navigator.Open("jobs"); break;
            case FavoritesLiveModel.AttentionTarget.Subagents: Navigator.Open("subagents"); break;
            case FavoritesLiveModel.AttentionTarget.CommandCenter: Navigator.Open("command-center"); break;
            default: Navigator.Open("bots"); break; // incl. a bot chat whose bot is gone
        }
    }

    // A Dashboard pin opens in the tile viewer floating over this page; a pin that's
    // no longer on the Dashboard says so instead.
    private void OpenDashboardTileViewer(QuickTile tile, string pinId)
    {
        // A missing client and a pin that is gone from the Dashboard both end in the same notice,
        // shown with a duration of 4.
        if (AppState.Client is not { } client || _dashboardTiles.Pin(pinId) is not { } pin)
        {
            _notice.Show(QuickTileRules.NotOnDashboard(tile), 4);
            return;
        }
        // Only one viewer exists at a time, so any earlier one is torn down before the new one is
        // added.
        CloseViewer();
        var viewer = new TileViewer(client.Session, pin, tile.ShownName(_dashboardTiles.Name(pin)));
        // Hooking Closed lets the viewer's own close action go through the same teardown as the
        // page.
        viewer.Closed += CloseViewer;
        _viewer = viewer;
        _overlay.Children.Add(viewer);
    }

    /// <summary>
    /// Teardown can be called twice. _viewer is cleared first, and the handler is unhooked before
    /// Close, so a Closed event raised during Close can't come back in here.
    /// </summary>
    private void CloseViewer()
    {
        if (_viewer is not { } viewer) return;
        _viewer = null;
        viewer.Closed -= CloseViewer;
        _overlay.Children.Remove(viewer);
        viewer.Close();
    }

    // Start a New Chat creates a NEW default session and routes to it.
    private async Task NewChatAsync(ListsHub? hub)
    {
        if (hub is null || XamlRoot is null) return;
        // The bot is picked in order: the visible bot, then the selected session's bot, then the
        // first bot in the flat layout. With none at all, nothing happens.
        var bot = hub.Bots.VisibleBot ?? hub.Sessions.Selected?.Item1 ?? hub.Bots.Layout.Flat.FirstOrDefault()?.Id;
        if (bot is null) return;
        string? newId = null;
        // Navigation needs both a true result from Prompts.RunAsync and an id actually set by
        // NewChatAsync.
        if (await Prompts.RunAsync(XamlRoot, "Couldn’t Start a New Chat", async () =>
        {
            newId = await hub.Sessions.NewChatAsync(bot);
        }) && newId is not null)
            Navigator.Go(new ChatDestination(bot, newId, "New Chat", ""));
    }

    // Honest failure: a dialog is the entry point's voice (the page is alive behind it).
    private Task NoticeAsync(string message, string title = "Couldn’t Run That Action")
        => PageKit.ShowAsync(XamlRoot, new ContentDialog
        {
            Title = title,
            Content = message,
            CloseButtonText = "OK",
            DefaultButton = ContentDialogButton.Close,
        });

    /// <summary>
    /// Done messages get a check mark and a duration of 3, Failed ones a duration of 4, and any
    /// other kind shows nothing.
    /// </summary>
    private void Say(QuickTileSaid said)
    {
        switch (said)
        {
            case QuickTileSaid.Done d: _notice.Show("✓ " + d.Words, 3); break;
            case QuickTileSaid.Failed f: _notice.Show(f.Words, 4); break;
        }
    }

    // MARK: - Add / setup sheets — the wiring around QuickActionDialogs

    private async Task ShowAddAsync()
    {
        // Each visible pin becomes an (id, name, icon) choice, with the chart icon for page pins
        // and the photo icon for the rest.
        var choices = QuickActionChoice.DashboardTiles(_dashboardTiles.VisiblePins
            .Select(p => (id: p.Id, name: _dashboardTiles.Name(p), icon: p.IsPage ? "chart.xyaxis.line" : "photo")), _list);
        var choice = await QuickActionDialogs.ChooseAsync(XamlRoot, QuickActionChoice.Pages(PageChoices()), choices, _dashboardTiles);
        // A null choice means the chooser was dismissed, so nothing is added.
        if (choice is null) return;
        // New tiles land in the page being edited (none for Main), and on this gateway only
        // when other gateways are hidden.
        var tile = choice.NewTile() with { PageId = _currentPage == "main" ? null : _currentPage, GatewayId = _hideOtherGateways ? AppState.Client?.AccountId : null };
        // true marks the tile as new for the setup form. A null result means setup was cancelled
        // and the tile is dropped.
        var finished = await QuickActionDialogs.SetUpAsync(XamlRoot, tile, true, Bots(), Jobs(), BuildSetupContext());
        if (finished is null) return;
        Change(l => l.Add(finished));
        // The finished tile is passed to EnsureLoaded right after it joins the list.
        _dashboardTiles.EnsureLoaded([finished], false);
        _notice.Show("Added " + finished.Name, 2);
    }

    /// <summary>
    /// Only a saved, non-null result replaces the tile. Cancelling leaves the list untouched.
    /// </summary>
    private async Task ShowSetupAsync(QuickTile tile, bool isNew = false)
    {
        var saved = await QuickActionDialogs.SetUpAsync(XamlRoot, tile, isNew, Bots(), Jobs(), BuildSetupContext());
        if (saved is not null) Change(l => l.Replace(saved));
    }

    // The Setup form's external input: data only this window can see.
    private QuickActionDialogs.SetupContext BuildSetupContext() => new(
        Projects: ListsHub.Current?.Sessions.ProjectEntries().Where(p => !string.IsNullOrEmpty(p.Key)).Select(p => (p.Key, p.Label)).ToList() ?? [],
        Rooms: ListsHub.Current?.Groups.Rows().Where(r => !r.Hidden).Select(r => (r.Id, r.Name)).ToList() ?? [],
        Sessions: ListsHub.Current?.Sessions.LiveSummaries().Take(30).Select(s => (s.Profile, s.Id, s.Title)).ToList() ?? [],
        Goals: _live.Tasks?.Goals.Select(g => (g.Id, g.Shown)).ToList() ?? [],
        TaskViews: new List<(string, string)> { ("today", "Today"), ("upcoming", "Upcoming"), ("inbox", "Inbox"), ("bots", "Bots") }
            .Concat(_live.Tasks?.Sections.Select(s => ("list:" + s.Id, s.Name)) ?? []).ToList(),
        Boards: _live.Kanban?.Boards?.Boards.Select(b => (b.Slug, KanbanModel.BoardTitle(b.Slug, b.Name))).ToList() ?? [],
        DashboardPages: _dashboardTiles.Pages.Select(p => (p.Id, p.Name)).ToList(),
        Pins: _dashboardTiles.VisiblePins.Select(p => (p.Id, _dashboardTiles.Name(p))).ToList(),
        Pages: PageChoices(), Prompts: ComposerServices.Prompts.Prompts,
        FavoriteCommands: AppState.Client is { } cl ? ComposerServices.Prefs(cl.AccountId).FavoriteCommands : []);

    /// <summary>Bot roster for the Setup form's Bot choices: (id, display name).</summary>
    private static IReadOnlyList<(string id, string name)> Bots()
        => ListsHub.Current is { } hub ? hub.Bots.Rows.Select(r => (r.Id, r.Model.DisplayName)).ToList() : [];

    /// <summary>
    /// Accent follows the theme resource. Each named color maps to a fixed opaque RGB brush, and
    /// any other value falls back to the last one.
    /// </summary>
    internal static Brush TileBrush(QuickTileColor color) => color switch
    {
        QuickTileColor.Accent => PageKit.Brush("AccentFillColorDefaultBrush"),
        QuickTileColor.Red => Solid(255, 59, 48),
        QuickTileColor.Orange => Solid(255, 149, 0),
        QuickTileColor.Yellow => Solid(255, 204, 0),
        QuickTileColor.Green => Solid(52, 199, 89),
        QuickTileColor.Teal => Solid(48, 176, 199),
        QuickTileColor.Indigo => Solid(88, 86, 214),
        QuickTileColor.Pink => Solid(255, 45, 85),
        _ => Solid(142, 142, 147),
    };

    /// <summary>
    /// Alpha is always 255, so tile brushes are fully opaque.
    /// </summary>
    private static SolidColorBrush Solid(byte r, byte g, byte b)
        => new(Windows.UI.Color.FromArgb(255, r, g, b));

    /// <summary>SF Symbol name → Segoe Fluent glyph (the only way a symbol shows on Windows).</summary>
    internal static string Glyph(string symbol) => symbol switch
    {
        "square.and.pencil" => "\uE70F",
        "mic.fill" => "\uE720",
        "waveform" => "\uE8D6",
        "paperplane.fill" => "\uE724",
        "bubble.left.fill" => "\uE8BD",
        "bubble.left.and.bubble.right.fill" => "\uE902",
        "checklist" => "\uE9D5",
        "bolt.fill" => "\uE945",
        "magnifyingglass" => "\uE721",
        "star.fill" => "\uE735",
        "heart.fill" => "\uEB51",
        "house.fill" => "\uE80F",
        "briefcase.fill" => "\uE821",
        "sun.max.fill" => "\uE706",
        "chart.xyaxis.line" or "chart.bar.fill" => "\uE9D2",
        "chevron.left.forwardslash.chevron.right" => "\uE943",
        "sparkles" => "\uE734",
        "globe" => "\uE774",
        "link" => "\uE71B",
        "folder.fill" => "\uE8B7",
        "apple.terminal.fill" or "terminal.fill" => "\uE756",
        "plus.forwardslash.minus" => "\uE948",
        "plus.circle.fill" => "\uE710",
        "rectangle.3.group" or "list.bullet.rectangle.fill" or "rectangle.3.group.fill" => "\uE8FD",
        "text.quote" => "\uE8C1",
        "command" => "\uE765",
        "target" => "\uE7C8",
        "bell.badge.fill" => "\uEA8F",
        "clock.fill" => "\uE823",
        "person.crop.circle.fill" => "\uE77B",
        "waveform.path.ecg" or "server.rack" => "\uE9D9",
        "rectangle.split.3x1.fill" => "\uE8A9",
        "photo" => "\uEB9F",
        "line.3.horizontal" => "\uE700",
        "questionmark.square.dashed" => "\uE9CE",
        _ => "\uF0E2",
    };

    // MARK: - Events

    // Toggles edit mode ("Manage").
    private void OnManageClick(object sender, RoutedEventArgs e) => SetEditing(!_editing);

    /// <summary>
    /// Every keystroke trims the text and redraws, so leading or trailing spaces never change the
    /// filter.
    /// </summary>
    private void OnSearchTextChanged(object sender, TextChangedEventArgs e)
    {
        _searchQuery = _searchBox.Text.Trim();
        Draw();
    }

    // Escape is the expected "close this" key: it clears the filter, closes the search
    // box and restores every action.
    private void OnSearchKeyDown(object sender, KeyRoutedEventArgs e)
    {
        // Other keys are left unhandled so typing reaches the box.
        if (e.Key != VirtualKey.Escape) return;
        e.Handled = true;
        _searchBox.Text = "";
        _searchQuery = "";
        _searchBox.Visibility = Visibility.Collapsed;
        Draw();
    }

    /// <summary>
    /// The add flow is started without being awaited, so the click handler returns at once.
    /// </summary>
    private void OnAddClick(object sender, RoutedEventArgs e) => _ = ShowAddAsync();
    /// <summary>
    /// The menu is rebuilt and reassigned on each click, so it reflects the state at the time of
    /// the click.
    /// </summary>
    private void OnMoreToolbarClick(object sender, RoutedEventArgs e) => _moreToolbarBtn.Flyout = BuildToolbarMenu();
}
