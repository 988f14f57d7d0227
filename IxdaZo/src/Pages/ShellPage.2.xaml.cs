using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using Taltedex.Core;
using Taltedex.Core.Auth;
using Taltedex.Core.Bots;
using Taltedex.Core.Groups;
using Taltedex.Core.Model;
using Taltedex.Core.Net;
using Taltedex.Core.Rpc;
using Taltedex.Core.Sessions;
using Taltedex.Core.Settings;
using Taltedex.Core.Shell;
using IxdaZo.Features.Bots;
using IxdaZo.Features.NewChat;
using IxdaZo.Features.OpenQuickly;
using IxdaZo.Features.Questions;
using IxdaZo.Features.Sessions;
using IxdaZo.Features.Shortcuts;
using IxdaZo.Features.Transcript;
using IxdaZo.Features.Settings;
using IxdaZo.Services;
using IxdaZo.Shell;
using Microsoft.UI.Input;
using Microsoft.UI.Text;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Animation;
using Microsoft.UI.Xaml.Navigation;

namespace IxdaZo.Pages;

/// <summary>
/// The app's chrome: a sidebar of bots and places, and a pane for whatever you opened.
///
/// Opening a chat never navigates the pane away from the sidebar — a chat lives inside
/// the chrome. This pane only swaps what it shows, and shortcuts make it hop across the sidebar.
/// </summary>
public sealed partial class ShellPage : Page
{
    /// <summary>
    /// Null until OnNavigatedTo finds a signed-in client and hub. Every handler checks them before
    /// use.
    /// </summary>
    private TaltedexClient? _client;
    private ListsHub? _hub;
    private BotActions? _actions;
    /// <summary>The mutations the Bots screen's own context menus use, so they match.</summary>
    internal BotActions? Actions => _actions;
    // The device store is the one read the sidebar needs before any server side exists,
    // and the lists file's path is the one ListsHub writes to. Keep onto it.
    private readonly FileDeviceStore _disk = new FileDeviceStore(ListsHub.DevicePath);
    /// <summary>
    /// Loaded from disk in the constructor, and reloaded whenever SidebarLayout.Changed reports
    /// another pane wrote it.
    /// </summary>
    private SidebarLayout _layout;
    /// <summary>
    /// "chat:profile/id", "place:id" or a room key. Null when the pane is empty. OpenChat and the
    /// room case compare against it to skip reopening what already shows.
    /// </summary>
    private string? _openKey;
    /// <summary>
    /// While a service's notice is held here, OnConnection leaves ConnectionBar alone.
    /// </summary>
    private IDisposable? _notice;
    /// <summary>
    /// Set when a drag starts and cleared on drop. DragOver accepts only while it is set, so drags
    /// from outside the sidebar get None.
    /// </summary>
    private SidebarItem? _dragged;
    /// <summary>
    /// _openedWhileNarrow opens the sidebar for this narrow spell only and is never saved.
    /// _autoOpened makes the first-bot open happen at most once per shell.
    /// </summary>
    private bool _narrow, _openedWhileNarrow, _autoOpened;
    /// <summary>
    /// Null until the first ApplyWidth, so that call always builds the tools host.
    /// </summary>
    private bool? _toolsRail;
    private bool _gripping;
    private double _gripStartX, _gripStartWidth;
    /// <summary>
    /// Set by DetachShell. Queued callbacks and Rebuild check it so nothing runs against a shell
    /// that let go.
    /// </summary>
    private bool _detached;

    // Which row the sidebar highlights. ItemsSource is a fresh plain list on every
    // rebuild, so the row's own state cannot survive one.
    private string? _selectedKey;

    // The going/back/forward pair that decides how Escape can leave an open bot chat.
    private bool _fromSessions;
    /// <summary>
    /// Written just before Navigator.Go by whatever knows where a chat came from ("bots" or
    /// "sessions"). Show reads it once and resets it.
    /// </summary>
    private string? _nextOrigin;
    /// <summary>
    /// The destination PickNth reopens for the Bots place. A chat reached from the sessions list
    /// does not replace it.
    /// </summary>
    private Destination? _botsChat;
    /// <summary>
    /// The bot whose chat id is still being awaited. Cleared when the await returns or when
    /// EndWaking ends the wait.
    /// </summary>
    private string? _wakingBot;

    // The pane chat's own read of where its messages sit, kept beside _openKey.
    private ChatDestination? _openChat;

    /// <summary>Whether the open chat's stored id is a bot's chat-state id, which is what
    /// sends opening it to its single 'to: main' bubble (BotChatView) rather than the
    /// group-chat one.</summary>
    private bool _openIsBotChat;
    /// <summary>
    /// Keeps ArchiveChatAsync to one request in flight. A second press while one runs does nothing.
    /// </summary>
    private bool _archiving;
    /// <summary>Set once a service's account-menu entries are in the menu.</summary>
    private bool _accountItemsAdded;

    public ShellPage()
    {
        InitializeComponent();

        // PageRuntime fires this when the shell goes away for good.
        Unloaded += (_, _) => DetachShell();

        _layout = SidebarLayout.Load(_disk);
        // The page has no size yet, so 0 goes in as the window width. ApplyWidth in OnNavigatedTo
        // clamps again against the real width.
        SidebarColumn.Width = new GridLength(_layout.Collapsed
            ? _layout.RailWidth
            : SidebarLayout.ClampOpen(_layout.OpenWidth, 0, 360));
        SelectionMark.Install(Sidebar, SidebarPane, ContentFrame.Parent as UIElement ?? ContentFrame);

        // A fresh tab shows ChatPage; watch for its composer, so the pill can clear it.
        ContentFrame.Navigated += (_, e) => WatchMessageBox(e.Content);

        // The pill lifts out of the sidebar pane's space; re-lift when that space changes
        // (the grip drags it a pixel at a time).
        PaneGrid.SizeChanged += (_, _) => LiftPill();

        AddShortcut(ShellKeys.OpenQuickly, ShowOpenQuickly);
        AddShortcut(ShellKeys.QuickActions, () => { Navigator.Open("quick-actions", null); });
        AddShortcut(ShellKeys.NewChat, () => NewChat_Click(this, new RoutedEventArgs()));
        AddShortcut(ShellKeys.NewChatHere, NewChatHere);
        AddShortcut(ShellKeys.NewChatWith, () => { NewChatSheet.Show(XamlRoot, null, false); });
        AddShortcut(ShellKeys.CloseChat, CloseChat);
        AddShortcut(ShellKeys.ArchiveChat, () => _ = ArchiveChatAsync());
        AddShortcut(ShellKeys.Settings, () => { SettingsWindows.Show(); });
        AddShortcut(ShellKeys.Refresh, KeyRefresh);
        AddShortcut(ShellKeys.RefreshAlt, KeyRefresh);
        AddShortcut(ShellKeys.NextChat, () => Walk(true));
        AddShortcut(ShellKeys.PreviousChat, () => Walk(false));
        AddShortcut(ShellKeys.HideSidebar, ToggleFold);
        AddShortcut(ShellKeys.KeyboardShortcuts, ShowShortcuts);
        // Each lambda needs its own number. A for loop shares one variable across iterations, so
        // capturing i would make every chord pick 10.
        for (var i = 1; i <= 9; i++)
        {
            var n = i;
            AddShortcut(ShellKeys.Place(n), () => PickNth(n));
        }

        // The app's own entries in the account menu, just above its last item.
        var shortcuts = new MenuFlyoutItem
        {
            Text = "Keyboard Shortcuts",
            Icon = new FontIcon { Glyph = "\uE765" },
            KeyboardAcceleratorTextOverride = ShellKeys.KeyboardShortcuts.Display,
        };
        AutomationProperties.SetAutomationId(shortcuts, "shell.keyboardShortcuts");
        shortcuts.Click += (_, _) => ShowShortcuts();
        // Count - 1 puts the item just above the last one, Sign Out. After both inserts the menu
        // reads: account row, Refresh, Keyboard Shortcuts, Support, Sign Out.
        AccountMenu.Items.Insert(AccountMenu.Items.Count - 1, shortcuts);

        var support = new MenuFlyoutItem { Text = "IxdaZo Support", Icon = new FontIcon { Glyph = "\uE897" } };
        AutomationProperties.SetAutomationId(support, "shell.support");
        support.Click += async (_, _) => await Windows.System.Launcher.LaunchUriAsync(new Uri("https://support.example/support"));
        AccountMenu.Items.Insert(AccountMenu.Items.Count - 1, support);
    }

    /// <summary>
    /// A keyboard shortcut that lives on this page, so it goes away with it.
    /// </summary>
    private void AddShortcut(KeyChord chord, Action run) => AddShortcut(chord, () => { run(); return true; });

    /// <summary>
    /// The run may decline the press, and a declined press falls through to the built-in.
    ///
    /// Right-alt is kept as alt for the shortcut: on this keyboard it is the key that
    /// types punctuation, so a delivery that reports it as ctrl+alt would otherwise
    /// drop every chord.
    /// </summary>
    private void AddShortcut(KeyChord chord, Func<bool> run)
    {
        var accelerator = ShortcutKeys.Accelerator(chord);
        accelerator.Invoked += (_, e) =>
        {
            // A declined chord returns without touching Handled, so the press reaches the built-in
            // handling.
            if (!ChatKeys.Takes(chord, RightAltDown())) return;
            // The run's own answer decides. False leaves the press unhandled.
            e.Handled = run();
        };
        // Hidden keeps the accelerator text out of the page's tooltips.
        KeyboardAcceleratorPlacementMode = KeyboardAcceleratorPlacementMode.Hidden;
        KeyboardAccelerators.Add(accelerator);
    }

    /// <summary>
    /// WinUI folds the right-alt AltGr on this keyboard into a report as ctrl+alt, so
    /// the accelerator cannot say the shortcut was an alt chord. Ask the device which
    /// alt was actually down when a reported ctrl+alt chord reaches the handler.
    /// </summary>
    private static bool RightAltDown()
        => InputKeyboardSource.GetKeyStateForCurrentThread(Windows.System.VirtualKey.RightMenu)
            .HasFlag(Windows.UI.Core.CoreVirtualKeyStates.Down);

    // ── Keyboard Shortcuts ──────────────────────────────────────────────────────────

    /// <summary>
    /// Build the sheet from the same facts the walk uses, handed over as plain values
    /// so Core's builder stays testable.
    /// </summary>
    private void ShowShortcuts()
    {
        var places = NumberedPlaces();
        // Bots is not a place — its title is written here.
        var titles = places.Select(id => id == "bots" ? "Bots" : Places.Get(id).Title).ToList();
        var infos = PlaceInfos();
        // Terminal counts as shown whether it sits among the places or among the tools.
        var terminalShown = _layout.Shown(infos).Contains("terminal")
            || _layout.Tools(infos).Contains("terminal");
        // With no hub the bot id is null, and the sheet gets no bot name.
        var chatBot = NewChatBotId();
        var state = new ShortcutState(
            ShortcutState.BotName(chatBot, chatBot is null ? null : _hub?.Bots.Bot(chatBot)?.Model.DisplayName),
            Rail,
            ChatPage.Current?.InspectorShown == true);
        ShortcutsSheet.ShowAsync(XamlRoot, KeyShortcuts.Sections(titles, terminalShown, state));
    }

    /// <summary>The shell whose frame is showing, for whatever needs it.</summary>
    internal static ShellPage? Current { get; private set; }

    protected override void OnNavigatedTo(NavigationEventArgs e)
    {
        // Cleared first, so the subscriptions below are honored if this page was detached and is
        // shown again.
        _detached = false;
        Current = this;
        _client = AppState.Client;
        _hub = ListsHub.Current;
        // With no client or hub nothing is subscribed, and DetachShell's unsubscribes do nothing.
        if (_client is null || _hub is null) { App.Window?.ShowSignIn(); return; }
        _actions = new BotActions(_hub, () => XamlRoot, PillHost)
        {
            ViewSessions = bot => Navigator.Open("sessions", bot),
            NewChat = bot => NewChatWithAsync(bot),
        };

        var account = _client.Session.Account;
        AccountLabel.Text = account.Label ?? _client.Session.Address.Base.Host;
        AccountItem.Text = (account.Username.StartsWith("quavavan:") ? "Quavavan account" : account.Username) + " on " + _client.Session.Address;
        // The bottom-left foot holds liveness the sidebar's lists cannot — who is connected.
        if (ShellExtensions.GatewayFoot is { } gatewayFoot) GatewayFootHost.Content = gatewayFoot(_client);
        // A service can add to the account menu, two places below the account row.
        var signOut = AccountMenu.Items.IndexOf(AccountItem) + 2;
        if (!_accountItemsAdded)
            foreach (var item in ShellExtensions.AccountMenu) AccountMenu.Items.Insert(signOut++, item());
        _accountItemsAdded = true;

        // Taken before OnConnection first runs, so a service notice already suppresses the
        // built-in bar.
        _notice = ShellExtensions.ConnectionNotice?.Invoke(_client, ConnectionBar);
        _client.Rpc.StateChanged += OnConnection;
        _client.Session.Ended += OnEnded;
        _hub.Changed += Rebuild;
        Places.BadgesChanged += Rebuild;
        WorkingRing.Changed += OnWorkingRing;
        DensitySizes.Changed += OnDensity;
        SidebarLayout.Changed += OnSidebarChanged;
        Navigator.Requested += Show;
        // Applies the current state once, so the bar and dot show something before the first
        // change arrives.
        OnConnection(_client.Rpc.State);
        ApplyWidth();
        Rebuild();
    }

    protected override void OnNavigatedFrom(NavigationEventArgs e)
    {
        App.Window?.DismissToolTips();
        DetachShell();
    }

    /// <summary>
    /// Stop everything aimed at this shell and let go of it.
    ///
    /// Nav-away calls this, and so does unload. Any handler still subscribed keeps the
    /// whole shell tree reachable from the App. Idempotent.
    /// </summary>
    private void DetachShell()
    {
        // Nav-away and unload can both arrive. The flag makes the second call a no-op.
        if (_detached) return;
        _detached = true;
        // Cleared only if no newer shell has already made itself Current.
        if (ReferenceEquals(Current, this)) Current = null;

        _notice?.Dispose();
        _notice = null;
        Navigator.Requested -= Show;
        if (_hub is not null) _hub.Changed -= Rebuild;
        Places.BadgesChanged -= Rebuild;
        WorkingRing.Changed -= OnWorkingRing;
        DensitySizes.Changed -= OnDensity;
        SidebarLayout.Changed -= OnSidebarChanged;
        if (_client is not null)
        {
            _client.Rpc.StateChanged -= OnConnection;
            _client.Session.Ended -= OnEnded;
        }
    }

    /// <summary>
    /// Quit: stop this shell's handlers and empty the pane before the host clears the window.
    /// </summary>
    private void DetachForQuit()
    {
        DetachShell();
        // Let the pane's page run its own OnNavigatedFrom before host teardown.
        var content = ContentFrame.Content;
        // Navigating the frame to EmptyPane runs the current page's OnNavigatedFrom. If the frame
        // is empty or already on EmptyPane, there is nothing to run.
        if (content is not null and not EmptyPane)
        {
            ContentFrame.Navigate(typeof(EmptyPane), null,
                new SuppressNavigationTransitionInfo());
            ContentFrame.BackStack.Clear();
        }
    }

    /// <summary>Called before App clears its in-memory references at quit.</summary>
    internal static void StopForQuit()
    {
        // Nested finally blocks make every stage run even when an earlier one throws: this shell,
        // then the window, then the app-wide singletons.
        try
        {
            Current?.DetachForQuit();
        }
        finally
        {
            try
            {
                App.Window?.DetachForQuit();
            }
            finally
            {
                // Quit can run without the window closing, so the app-wide
                // singletons stop here too.
                LinkChipView.StopForQuit();
                ListsHub.StopForQuit();
                ChatRowsWorking.StopForQuit();
                QuestionsFeature.StopForQuit();
                SettingsFeature.StopForQuit();
            }
        }
    }

    // ── Sidebar model ─────────────────────────────────────────────────────────────────

    /// <summary>
    /// Narrow overrides the layout without changing it.
    /// </summary>
    private bool Rail => _layout.Collapsed || (_narrow && !_openedWhileNarrow);

    /// <summary>
    /// The fixed pages, with whether each is a tool.
    /// </summary>
    private static List<PlaceInfo> PlaceInfos()
        => [.. Places.All.Select(p => new PlaceInfo(p.Id, p.Title, p.Section == "tools"))];

    /// <summary>
    /// Row order is the bot sections (headers, bots and their chats, rooms), then New Bot, a
    /// divider, the places, and the tools. The rail drops headers and chats, puts dividers between
    /// non-empty sections, and folds tools into one action.
    /// </summary>
    private List<SidebarItem> Items()
    {
        var items = new List<SidebarItem>();
        if (_hub is null) return items;
        var store = _hub.Bots;
        var now = DateTimeOffset.UtcNow;
        var rail = Rail;

        // The chats each bot keeps under it, and the default cap on how many show.
        var live = _hub.Sessions.LiveSummaries();
        // "*" holds the default cap and a bot's id holds its own. A missing or unparsable entry
        // falls back to the default, then to BotChatsChoice.Initial.
        var defaultCap = BotChatsChoice.Parse(store.Device.ChatsUnder.GetValueOrDefault("*")) ?? BotChatsChoice.Initial;

        // The sections as the layout left them, with group rooms among them — hidden bots
        // show only when "Show Hidden Bots" is on.
        var (sections, _) = BotListRooms.Compose(store.Sections, _hub.Groups.Rows(),
            store.Device.Sections, false, false);
        foreach (var section in BotList.SidebarGroups(sections, store.Device.ShowHidden))
        {
            var collapsed = store.Device.Collapsed.Contains(section.Key);
            var heads = section.Heads;
            if (rail)
            {
                // Empty sections leave no trace in the rail, not even a divider.
                if (heads.Count == 0) continue;
                // Dividers go only between sections, never above the first.
                if (items.Count > 0) items.Add(new SidebarDivider());
            }
            else if ((!string.IsNullOrEmpty(section.Title)) || section.Block != BotBlock.Hidden)
            {
                items.Add(new SidebarHeader(section.Title ?? "", section.Key, collapsed,
                    section.Block == BotBlock.Section ? section.SectionId : null));
            }
            // The rail ignores collapse, so every bot still shows as an icon.
            if (collapsed && !rail) continue;

            foreach (var head in heads)
            {
                if (head.Room is { } room)
                {
                    // A group room, told apart by color and the rectangular avatar.
                    items.Add(new SidebarRoom(room, section.Block,
                        section.Block == BotBlock.Section ? section.SectionId : null));
                    continue;
                }
                var row = head.Bot!;
                items.Add(new SidebarBot(row, store.MuteOf(row.Id, now) is not null,
                    section.Block, section.Block == BotBlock.Section ? section.SectionId : null));
                // Rail rows and hidden bots get no chat rows under them.
                if (rail || row.Hidden) continue;
                // The bot's live chats, under the bot, up to its cap; the tail past the
                // cap becomes a row that opens the bot's sessions.
                var cap = BotChatsChoice.Parse(store.Device.ChatsUnder.GetValueOrDefault(row.Id)) ?? defaultCap;
                var (shown, more) = BotChatsUnder.Pick(live, row.Id, cap);
                for (var i = 0; i < shown.Count; i++)
                    items.Add(new SidebarChat(shown[i], row.Id, i == shown.Count - 1 && more == 0));
                // With 5 live chats and a cap of 3, this gives three chat rows and More(2). If the
                // cap shows none, no More row appears either.
                if (shown.Count > 0 && more > 0) items.Add(new SidebarMore(row.Id, more));
            }
        }

        items.Add(new SidebarAction("New Bot", "\uE710", () => _actions?.NewBotAsync()));
        items.Add(new SidebarDivider());

        // Visibility is the layout's call, and the numbering reads that same call.
        var infos = PlaceInfos();
        foreach (var id in _layout.Shown(infos))
            items.Add(new SidebarPlace(Places.Get(id)));

        // Tools sits at the bottom of the list, under the places.
        var tools = _layout.Tools(infos);
        if (rail)
        {
            // With no tools the rail shows no Tools action at all.
            if (tools.Count > 0) items.Add(new SidebarAction("Tools", "\uE90F", ShowToolsMenu));
        }
        else
        {
            // The Tools fold is stored with the section folds, under the key "tools".
            var collapsed = store.Device.Collapsed.Contains("tools");
            items.Add(new SidebarHeader("Tools", "tools", collapsed, null));
            if (!collapsed) items.AddRange(tools.Select(id => new SidebarPlace(Places.Get(id), true)));
        }
        return items;
    }

    /// <summary>
    /// The key a row is marked by. Rebuilding replaces every list row,
    /// so the mark has to be found again by its key, not by identity.
    /// </summary>
    private static string? KeyOf(SidebarItem item) => item switch
    {
        SidebarBot bot => "bot:" + bot.Bot.Id,
        SidebarRoom room => BotListHead.RoomKey(room.Room.Id),
        SidebarPlace place => "place:" + place.Place.Id,
        // Profile as well as id: two profiles run the same session ids.
        SidebarChat chat => "chat:" + chat.Chat.Profile + "/" + chat.Chat.Id,
        _ => null,
    };

    private void OnWorkingRing() => Rebuild();

    private void OnDensity() => Rebuild();

    /// <summary>
    /// Can arrive on a background thread. Dispatcher work during teardown is unhandled,
    /// so both the call and the queued work check first.
    /// </summary>
    private void OnSidebarChanged()
    {
        // Checked before queueing and again inside, since teardown can start in between.
        if (_detached || AppShutdown.Stopping) return;
        DispatcherQueue.TryEnqueue(() =>
        {
            if (_detached || AppShutdown.Stopping) return;
            _layout = SidebarLayout.Load(_disk);
            Rebuild();
        });
    }

    private void Rebuild()
    {
        if (_hub is null || _detached || AppShutdown.Stopping) return;
        // The rows about to be replaced can still hold a tooltip; dismissing is idempotent.
        App.Window?.DismissToolTips();
        // Building the list replaces every item, so keyboard focus — wherever in the
        // sidebar it sits — falls back to the page. Hand it back to the list afterwards,
        // or the arrow keys die with it.
        var keepFocus = XamlRoot is not null
            && FocusManager.GetFocusedElement(XamlRoot) is DependencyObject focused
            && Inside(focused, Sidebar);
        var rail = Rail;
        var items = Items().Select(item =>
        {
            var container = SidebarRowView.Make(item, rail, _layout.RailNamed);
            // Bot rows always drag; page rows only when open and not a tool.
            container.CanDrag = item is SidebarBot || (item is SidebarPlace { IsTool: false } && !rail);
            // Menus are built when they open, not at rebuild time.
            // Room menus come from the Groups package; without it rooms get none.
            if (item is not (SidebarDivider or SidebarAction)
                && (item is not SidebarRoom || ShellExtensions.RoomMenu is not null))
            {
                var menu = new MenuFlyout();
                menu.Opening += (_, _) => FillMenu(menu, item);
                container.ContextFlyout = menu;
            }
            return container;
        }).ToList();
        Sidebar.ItemsSource = items;
        // Rows are new objects on every rebuild, so the mark is found again by key.
        Sidebar.SelectedItem = items.FirstOrDefault(c => KeyOf((SidebarItem)c.Tag!) is { } key && key == SelectedKey());
        if (keepFocus) Sidebar.Focus(FocusState.Programmatic);

        // Leave the spinner up until the roster itself is here.
        ListLoading.IsActive = !_hub.Bots.HasRoster;

        // On first load, open the first bot's chat, unless a service picks where to start.
        if (!_autoOpened && _hub.Bots.HasRoster && _openKey is null &&
            _hub.Bots.Layout.Flat.FirstOrDefault() is { } first)
        {
            _autoOpened = true;
            var bots = _hub.Bots.Layout.Flat.Select(r => r.Model).ToList();
            Navigator.Go(ShellExtensions.FirstDestination?.Invoke(bots) ?? new BotChatDestination(first.Model));
        }
    }

    private string? SelectedKey() => _selectedKey;

    /// <summary>
    /// The key is kept even when there are no rows yet, so the next Rebuild marks it. A null key
    /// clears the mark.
    /// </summary>
    private void Mark(string? key)
    {
        _selectedKey = key;
        if (Sidebar.ItemsSource is List<ListViewItem> items)
            Sidebar.SelectedItem = items.FirstOrDefault(c => KeyOf((SidebarItem)c.Tag!) is { } k && k == key);
    }

    // ── Sidebar ──────────────────────────────────────────────────────────────────────

    private void Sidebar_ItemClick(object sender, ItemClickEventArgs e)
    {
        // ClickedItem can be the ListViewItem or its content. The fallback finds the row whose
        // content was clicked.
        var item = (e.ClickedItem as ListViewItem)?.Tag as SidebarItem
                   ?? Sidebar.Items.OfType<ListViewItem>().FirstOrDefault(c => c.Content == e.ClickedItem)?.Tag as SidebarItem;
        switch (item)
        {
            case SidebarHeader header:
                _hub?.Bots.SetCollapsed(header.Key, !header.Collapsed);
                break;

            case SidebarBot bot:
                Navigator.Go(new BotChatDestination(bot.Bot.Model));
                break;

            case SidebarRoom room:
                Navigator.Go(new RoomDestination(room.Room.Id));
                break;
            
            case SidebarChat sub:
                // "bots" tells Show this chat did not come from the sessions list, so it becomes
                // the chat PickNth returns to.
                _nextOrigin = "bots";
                Navigator.Go(new ChatDestination(sub.Chat.Profile, sub.Chat.Id, sub.Chat.Title, ""));
                break;

            case SidebarMore more:
                Navigator.Open("sessions", more.Bot);
                break;

            case SidebarPlace place:
                Navigator.Open(place.Place.Id);
                break;

            case SidebarAction action:
                action.Run();
                break;
        }
    }

    /// <summary>
    /// Every numbered page, in the order you see it: places up top, tools at the bottom.
    /// </summary>
    internal List<string> NumberedPlaces()
    {
        var infos = PlaceInfos();
        return PlaceKeys.Numbered(_layout.Shown(infos), _layout.Tools(infos));
    }

    /// <summary>
    /// Open the Nth numbered page (1-based). Bots re-shows the bot chat it came
    /// from when that chat is still open — cmd+4, cmd+5, cmd+4 brings the chat
    /// back instead of dumping the roster list.
    /// </summary>
    internal bool PickNth(int n)
    {
        var numbered = NumberedPlaces();
        // n is 1-based and Place takes an index. An index past the list gives null, and the press
        // falls through.
        if (PlaceKeys.Place(n - 1, numbered.Count) is not { } at) return false;
        AppLog.Note("keys", "select tab");
        KeyActs++;
        // A numbered pick is the sidebar's own act, so the mark follows the new row.
        SelectionMark.SetFocus(DesktopLook.Pane.Sidebar);

        var id = numbered[at];
        if (id != "bots") { Navigator.Open(id); return true; }

        // A chat that did not come from sessions is already the Bots view, so the pick leaves it
        // showing.
        if (_openChat is not null && !_fromSessions) return true;
        if (_botsChat is { } chat) Navigator.Go(chat);
        else ClosePane();   // Bots with nothing open: the same as clicking the row
        return true;
    }

    internal int KeyActs { get; private set; }

    /// <summary>
    /// Every place the pane and the keyboard can be, read off the things that own them —
    /// so Escape and the walk cannot drift from what the sidebar draws.
    /// </summary>
    internal WalkFacts WalkState()
    {
        var keys = KeyState();
        // The place id without its "place:" prefix, or null when the pane shows no place.
        var place = _openKey?.StartsWith("place:", StringComparison.Ordinal) == true
            ? _openKey["place:".Length..]
            : null;
        return new(
            keys.Pane,
            keys.Profile,
            keys.StoredId,
            place,
            _fromSessions,
            _hub is null ? [] : ChatWalk.BotOrder(BotList.SidebarGroups(_hub.Bots.Sections, _hub.Bots.Device.ShowHidden),
                _hub.Bots.Device.Collapsed),
            _hub is null ? [] : ChatWalk.SessionOrder(_hub.Sessions.Groups()),
            XamlRoot is not null && Microsoft.UI.Xaml.Media.VisualTreeHelper.GetOpenPopupsForXamlRoot(XamlRoot)
                .Any(p => p.Child is ContentDialog),
            FieldHasText());
    }

    /// <summary>
    /// Whether keyboard focus sits in a field with text in it. RichEditBox counts — it is the composer.
    /// </summary>
    private bool FieldHasText()
    {
        if (XamlRoot is null) return false;
        switch (FocusManager.GetFocusedElement(XamlRoot))
        {
            case TextBox text:
                return text.Text.Length > 0;
            case PasswordBox password:
                return password.Password.Length > 0;
            case RichEditBox box:
                box.TextDocument.GetText(TextGetOptions.None, out var value);
                // Trimmed, so a composer holding only whitespace or line breaks reads as empty.
                // For TextBox and PasswordBox any character counts.
                return value.Trim().Length > 0;
            default:
                return false;
        }
    }

    /// <summary>
    /// The up/down walk over the sidebar's bots or the sessions list.
    ///
    /// Returns true when the walk found a row and opened it; false — and falls through to
    /// the built-in — when there is no list to walk or the selection is already an end.
    /// </summary>
    internal bool Walk(bool forward)
    {
        var facts = WalkState();
        // No target means there is no list to walk or the selection is already at an end.
        if (_hub is null || WalkKeys.Target(facts, forward) is not { } target)
        {
            AppLog.Note("keys", forward ? "next chat: at the end" : "previous chat: at the start");
            return false;
        }
        AppLog.Note("keys", forward ? "next chat" : "previous chat");

        if (WalkKeys.ListFor(facts) == WalkList.Sessions)
        {
            // A session key that does not split into profile and id opens nothing and falls
            // through.
            var ids = ChatWalk.SplitSessionKey(target);
            if (ids is null) return false;
            var (profile, id) = ids.Value;
            // A chat no longer in the live summaries opens with an empty title.
            var title = _hub!.Sessions.LiveSummaries().FirstOrDefault(s => s.Profile == profile && s.Id == id)?.Title ?? "";
            // "sessions" makes Show record that Escape should lead back to the sessions list.
            _nextOrigin = "sessions";
            Navigator.Go(new ChatDestination(profile, id, title, ""));
        }
        else
        {
            var bot = _hub!.Bots.Bot(target);
            if (bot is null) return false;
            _nextOrigin = "bots";
            Navigator.Go(new BotChatDestination(bot.Model));
        }
        KeyActs++;
        return true;
    }

    /// <summary>
    /// Refreshes the list page that is showing, or the catalog. Returns false when
    /// neither applies, so the built-in stands.
    /// </summary>
    internal bool KeyRefresh()
    {
        var halted = ContentFrame.Content is IKeyRefreshing;
        switch (RefreshKeys.Target(KeyState().Pane, halted, false))
        {
            case RefreshTarget.ThisList:
                AppLog.Note("keys", "refresh");
                ((IKeyRefreshing)ContentFrame.Content!).KeyRefresh();
                return true;
            case RefreshTarget.Catalog:
                AppLog.Note("keys", "refresh");
                Refresh_Click(this, new RoutedEventArgs());
                return true;
            default:
                return false;
        }
    }

    private void FillMenu(MenuFlyout menu, SidebarItem item)
    {
        // The same flyout is refilled on every open, so last time's items go first.
        menu.Items.Clear();
        if (_hub is null || _actions is null) return;

        switch (item)
        {
            case SidebarBot sideBot:
            {
                // The store's current row — not the list row — so the flyout matches the bot now.
                var row = _hub.Bots.Bot(sideBot.Bot.Id);
                if (row is not null) _actions.FillBotMenu(menu.Items, row);
                break;
            }
            case SidebarRoom sideRoom:
            {
                var room = _hub.Groups.Rows().FirstOrDefault(x => x.Id == sideRoom.Room.Id);
                if (room is not null) ShellExtensions.RoomMenu?.Invoke(menu.Items, room, XamlRoot!);
                break;
            }
            // Order matters: a section header first, then the Tools header, then any other header.
            // Moving the bare SidebarHeader case up would catch the other two.
            case SidebarHeader { SectionId: { } sectionId }:
                _actions.FillSectionMenu(menu.Items, sectionId);
                break;
            case SidebarHeader { Key: "tools" }:
                FillSpaceMenu(menu.Items);
                break;
            case SidebarHeader:
                _actions.FillAddMenu(menu.Items);
                break;
            case SidebarChat chat:
                FillChatMenu(menu.Items, chat.Chat);
                break;
            case SidebarPlace place:
                FillPlaceMenu(menu.Items, place);
                break;
        }
    }

    private static MenuFlyoutItem Item(string text, string glyph, Action run, bool enabled = true)
    {
        var item = new MenuFlyoutItem { Text = text, Icon = new FontIcon { Glyph = glyph }, IsEnabled = enabled };
        item.Click += (_, _) => run();
        return item;
    }

    private void FillPlaceMenu(IList<MenuFlyoutItemBase> items, SidebarPlace p)
    {
        var infos = PlaceInfos();
        // A shown place gets move and remove items. A tool row can only be moved into the places.
        if (_layout.Shown(infos).Contains(p.Place.Id))
        {
            items.Add(Item("Move Up", "\uE70E",
                () => { _layout.Move(p.Place.Id, -1, infos); SaveLayout(); },
                _layout.CanMove(p.Place.Id, -1, infos)));
            items.Add(Item("Move Down", "\uE70D",
                () => { _layout.Move(p.Place.Id, 1, infos); SaveLayout(); },
                _layout.CanMove(p.Place.Id, 1, infos)));
            if (_layout.CanRemove(p.Place.Id, infos))
            {
                items.Add(new MenuFlyoutSeparator());
                items.Add(Item("Remove from Sidebar", "\uE738",
                    () => { _layout.Remove(p.Place.Id, infos); SaveLayout(); }));
            }
        }
        else
        {
            items.Add(Item("Move to Places", "\uE8CB",
                () => { _layout.Add(p.Place.Id, infos); SaveLayout(); }));
        }
        items.Add(new MenuFlyoutSeparator());
        FillSpaceMenu(items);
    }

    /// <summary>
    /// The pages that can be added to the sidebar, and a way to its settings.
    /// </summary>
    private void FillSpaceMenu(IList<MenuFlyoutItemBase> items)
    {
        var infos = PlaceInfos();
        var addable = _layout.Addable(infos);
        // With nothing addable the entry stays, but disabled, so the menu keeps its shape.
        if (addable.Count == 0)
        {
            items.Add(Item("Add to Sidebar", "\uE710", () => { }, enabled: false));
        }
        else
        {
            var sub = new MenuFlyoutSubItem
            {
                Text = "Add to Sidebar",
                Icon = new FontIcon { Glyph = "\uE710" },
            };
            foreach (var p in addable)
                sub.Items.Add(Item(p.Title, Places.Get(p.Id).Glyph, () => { _layout.Add(p.Id, infos); SaveLayout(); }));
            items.Add(sub);
        }
        items.Add(new MenuFlyoutSeparator());
        items.Add(Item("Sidebar Settings…", "\uE713", () => SettingsWindows.Show("sidebar")));
    }

    private void FillChatMenu(IList<MenuFlyoutItemBase> items, SessionSummary chat)
    {
        var store = _hub!.Sessions;
        items.Add(Item(chat.Pinned ? "Unpin" : "Pin", chat.Pinned ? "\uE77A" : "\uE718",
            () => Prompts.RunAsync(XamlRoot, chat.Pinned ? "Couldn’t Unpin Chat" : "Couldn’t Pin Chat",
                () => store.SetPinnedAsync(chat, !chat.Pinned))));
        items.Add(Item(chat.Unread ? "Mark Read" : "Mark Unread", chat.Unread ? "\uE8C3" : "\uE715",
            () => Prompts.RunAsync(XamlRoot, chat.Unread ? "Couldn’t Mark Chat Read" : "Couldn’t Mark Chat Unread",
                () => store.SetUnreadAsync(chat, !chat.Unread))));
        items.Add(new MenuFlyoutSeparator());
        items.Add(Item("Archive", "\uE7B8",
            () => Prompts.RunAsync(XamlRoot, "Couldn’t Archive Chat", () => store.SetArchivedAsync(chat, true))));
    }

    private void Add_Click(object sender, RoutedEventArgs e)
    {
        if (_actions is null) return;
        var menu = new MenuFlyout();
        _actions.FillAddMenu(menu.Items);
        menu.Items.Add(new MenuFlyoutSeparator());
        FillSpaceMenu(menu.Items);
        menu.ShowAt((FrameworkElement)sender);
    }

    private void ShowToolsMenu()
    {
        var menu = new MenuFlyout();
        foreach (var id in _layout.Tools(PlaceInfos()))
        {
            var p = Places.Get(id);
            menu.Items.Add(Item(p.Title, p.Glyph, () => Navigator.Open(p.Id)));
        }
        // The menu anchors to the rail's Tools row, found by its title. Without that row it is not
        // shown.
        if (Sidebar.ItemsSource is List<ListViewItem> items &&
            items.FirstOrDefault(r => r.Tag is SidebarAction { Title: "Tools" }) is { } row)
            menu.ShowAt(row);
    }

    // ── Reorder & section folding: same store as Bots, one Rebuild away ────────────────

    private void SaveLayout()
    {
        // Saved before the rebuild, so the rows and the file agree. The notify then tells other
        // panes.
        _layout.Save(_disk);
        Rebuild();
        // Tell other Settings panes this store changed
        SidebarLayout.NotifyChanged();
    }

    private void Sidebar_DragItemsStarting(object sender, DragItemsStartingEventArgs e)
    {
        _dragged = (e.Items.FirstOrDefault() as ListViewItem)?.Tag as SidebarItem;
        // Only bots and pages start a drag. Anything else is cancelled before a payload is set.
        if (_dragged is not (SidebarBot or SidebarPlace)) { e.Cancel = true; return; }

        e.Data.SetText("ixdazo-sidebar");
        e.Data.RequestedOperation = Windows.ApplicationModel.DataTransfer.DataPackageOperation.Move;
    }

    private void Sidebar_DragOver(object sender, DragEventArgs e)
        => e.AcceptedOperation = _dragged is null
            ? Windows.ApplicationModel.DataTransfer.DataPackageOperation.None
            : Windows.ApplicationModel.DataTransfer.DataPackageOperation.Move;

    private void Sidebar_Drop(object sender, DragEventArgs e)
    {
        var moved = _dragged;
        // Cleared before any early return, so a finished drag cannot leak into the next one.
        _dragged = null;
        if (moved is null || _hub is null || _actions is null) return;

        var target = RowAt(e.GetPosition(Sidebar));

        // A page only moves among the pages — dropping it on a bot or a section is nothing it asked for.
        if (moved is SidebarPlace p)
        {
            var infos = PlaceInfos();
            var shown = _layout.Shown(infos);
            // The place is put before the shown place it was dropped on. Dropped on a tool, the
            // Tools header or below the rows, before is null.
            var before = target is SidebarPlace beside && shown.Contains(beside.Place.Id)
                ? beside.Place.Id : null;
            // A page drop counts only on a page row, the Tools header or empty space below the
            // rows. Any other target drops nothing.
            var inTools = target is SidebarPlace || target is SidebarHeader { Key: "tools" };
            if (inTools || target is null)
            {
                _layout.MoveBefore(p.Place.Id, before, infos);
                SaveLayout();
            }
            return;
        }

        // The sidebar shows no chat rows to drop onto, so the target is a header or a bot.
        var bot = ((SidebarBot)moved).Bot;

        string? sectionId;
        switch (target)
        {
            // Dropped on a section header, the bot moves into that section.
            case SidebarHeader { SectionId: { } over }:
                sectionId = over;
                break;
            case SidebarRoom:
                return;
            case SidebarBot under:
                switch (under.Block)
                {
                    case BotBlock.Section when under.SectionId is { } underSection:
                        // Dropping into the bot's own section changes nothing.
                        if (underSection == ((SidebarBot)moved).SectionId) return;
                        sectionId = underSection;
                        break;
                    case BotBlock.Pinned:
                    case BotBlock.Recent:
                        // Dropping among pinned or recent bots pins the bot. An already pinned bot
                        // stays as it is.
                        if (bot.Pinned) return;
                        _actions.Pin(bot, true);
                        return;
                    case BotBlock.After:
                        // Only a bot in a section can be dropped into the After block. It moves
                        // out to no section.
                        if (((SidebarBot)moved).Block != BotBlock.Section) return;
                        _actions.Move(bot, null);
                        return;
                    // Hidden and the rest are not drop targets.
                    default:
                        return;
                }
                break;
            default:
                return;
        }

        _actions.Move(bot, sectionId);
    }

    private SidebarItem? RowAt(Windows.Foundation.Point point)
    {
        if (Sidebar.ItemsSource is not List<ListViewItem> rows) return null;
        foreach (var row in rows)
        {
            // Each row's top in the list's space. A point is inside when top ≤ y < top + height,
            // and a drop below the last row finds none.
            var top = row.TransformToVisual(Sidebar).TransformPoint(new Windows.Foundation.Point(0, 0)).Y;
            if (point.Y >= top && point.Y < top + row.ActualHeight) return row.Tag as SidebarItem;
        }
        return null;
    }

    // ── Folding & resizing ────────────────────────────────────────────────────────────

    private void Fold_Click(object sender, RoutedEventArgs e) => ToggleFold();

    /// <summary>
    /// Shared by the footer button and ⌃⇧S. Narrow does not write the setting — it
    /// toggles for this window only.
    /// </summary>
    private void ToggleFold()
    {
        // In a narrow window with the sidebar saved open, the toggle flips only this spell's flag.
        // Otherwise the saved collapse flips and is written.
        if (_narrow && !_layout.Collapsed)
            _openedWhileNarrow = !_openedWhileNarrow;
        else
        {
            _layout.Collapsed = !_layout.Collapsed;
            _layout.Save(_disk);
        }
        ApplyWidth();
        Rebuild();
    }

    private void ApplyWidth()
    {
        var rail = Rail;
        SidebarColumn.Width = new GridLength(rail
            ? _layout.RailWidth
            : SidebarLayout.ClampOpen(_layout.OpenWidth, ActualWidth, 360));

        // Only a rail/open flip rebuilds the tools host. Width changes alone keep it.
        if (_toolsRail != rail)
        {
            // Rebuild only when the rail/open mode flips.
            _toolsRail = rail;
            ToolsHost.Content = SidebarTools.Build(rail,
                onSearch: ShowOpenQuickly,
                onCompose: () => NewChat_Click(this, new RoutedEventArgs()));
        }
        // In the rail the foot buttons run in a row in column 0, with the gateway foot and Add
        // shown. Open, they stack in column 2 with both hidden.
        GatewayFootHost.Visibility = rail ? Visibility.Visible : Visibility.Collapsed;
        FootButtons.Orientation = rail ? Orientation.Horizontal : Orientation.Vertical;
        AddButton.Visibility = rail ? Visibility.Visible : Visibility.Collapsed;
        Foot.ColumnDefinitions[0].Width = GridLength.Auto;
        Grid.SetColumn(FootButtons, rail ? 0 : 2);
        // Hide-sidebar is always the footer's top-right icon, open and rail.
        Grid.SetRow(FoldButton, 0);
        FoldButton.Visibility = Visibility.Visible;
        SidebarPane.Padding = rail ? new Thickness(4, 0, 4, 8) : new Thickness(8, 0, 6, 8);
        ToolTipService.SetToolTip(FoldButton, rail ? "Show Sidebar (Ctrl+Shift+S)" : "Hide Sidebar (Ctrl+Shift+S)");
        AutomationProperties.SetName(FoldButton, rail ? "Show Sidebar" : "Hide Sidebar");
        // FoldButton moves into the button row in the rail and back to column 0 of the foot when
        // open. The parent checks make repeated calls no-ops.
        if (rail && FoldButton.Parent is Grid)
        {
            Foot.Children.Remove(FoldButton);
            FootButtons.Children.Add(FoldButton);
        }
        else if (!rail && FoldButton.Parent is StackPanel fp)
        {
            fp.Children.Remove(FoldButton);
            Foot.Children.Insert(0, FoldButton);
            Grid.SetColumn(FoldButton, 0);
        }
    }

    private void Page_SizeChanged(object sender, SizeChangedEventArgs e)
    {
        var narrow = SidebarLayout.NarrowWindow(e.NewSize.Width, 360);
        // With narrowness unchanged, only the open width is clamped again to the new window width.
        // The rail's width does not depend on it.
        if (narrow == _narrow) { if (!Rail) ApplyWidth(); return; }
        _narrow = narrow;
        // Widening ends the narrow spell, so the next narrow window starts railed again.
        if (!narrow) _openedWhileNarrow = false;
        ApplyWidth();
        Rebuild();
    }

    private void Grip_PointerPressed(object sender, PointerRoutedEventArgs e)
    {
        // A drag counts only if capture succeeded. Moves without capture are ignored.
        _gripping = Grip.CapturePointer(e.Pointer);
        // Measured against the page, not the grip. The grip moves with the column, so its own
        // space would shift under the pointer.
        _gripStartX = e.GetCurrentPoint(this).Position.X;
        _gripStartWidth = SidebarColumn.ActualWidth;
        e.Handled = true;
    }

    private void Grip_PointerMoved(object sender, PointerRoutedEventArgs e)
    {
        if (!_gripping) return;
        // Start width plus pointer travel. From 260 with the pointer moved 40 right, this gives
        // 300 before clamping.
        var width = _gripStartWidth + e.GetCurrentPoint(this).Position.X - _gripStartX;
        // The rail drags between its two sizes; the open sidebar is clamped the same way
        // its saved width is.
        SidebarColumn.Width = new GridLength(Rail
            ? Math.Clamp(width, 78, 140)
            : SidebarLayout.ClampOpen(width, ActualWidth, 360));
        e.Handled = true;
    }

    private void Grip_PointerReleased(object sender, PointerRoutedEventArgs e)
    {
        // Releasing capture can also raise CaptureLost. EndGrip's flag makes the second call do
        // nothing.
        Grip.ReleasePointerCapture(e.Pointer);
        EndGrip();
    }

    private void Grip_PointerCaptureLost(object sender, PointerRoutedEventArgs e) => EndGrip();

    private void EndGrip()
    {
        if (!_gripping) return;
        _gripping = false;
        if (Rail)
        {
            // The rail settles to one of its sizes, and only the named choice is kept. ApplyWidth
            // then snaps the column to the layout's rail width.
            var (_, named) = SidebarLayout.SettleRail(SidebarColumn.ActualWidth);
            _layout.RailNamed = named;
        }
        else _layout.OpenWidth = SidebarLayout.ClampOpen(SidebarColumn.ActualWidth, ActualWidth, 360);
        _layout.Save(_disk);
        ApplyWidth();
        Rebuild();
    }

    // ── Content pane ─────────────────────────────────────────────────────────────────

    /// <summary>
    /// Shows what a destination is. A link click, a sidebar click and a shortcut all
    /// come through here.
    /// </summary>
    private async void Show(Destination d)
    {
        if (_client is null || _hub is null) return;

        // Switching away ends the wake's interest; the destination below owns
        // showing whether its chat actually opens.
        EndWaking(d);

        // Tooltips from the last pane must not float over the next.
        App.Window?.DismissToolTips();

        switch (d)
        {
            case BotChatDestination { Bot: { } bot }:
                _nextOrigin = null;
                _fromSessions = false;
                _botsChat = d;
                Mark("bot:" + bot.Name);
                _hub.Bots.VisibleBot = bot.Name;
                _hub.Sessions.Selected = null;

                var store = _hub.Bots;
                // Head-dot wake only while the user waits for this chat.
                store.NoteBotOpening(bot.Name, true);
                // Set before the await. Another Show can clear or replace it meanwhile, so it is
                // cleared below only if it is still this bot.
                _wakingBot = bot.Name;
                try
                {
                    var id = await store.BotChatIdAsync(bot.Name);
                    var stillWanted = _wakingBot == bot.Name;
                    if (stillWanted) _wakingBot = null;
                    // If this open never switched the pane, end the wake here. The late id
                    // still caches so the next open is instant.
                    if (!stillWanted || !OpenChat(new(bot.Name, id, bot.DisplayName, ""), botChat: true))
                        store.NoteBotOpening(bot.Name, false);
                    store.MarkRead(bot.Name);
                }
                catch (Exception ex) when (ex is GatewayException or BotWriteException)
                {
                    var stillWanted = _wakingBot == bot.Name;
                    if (stillWanted) _wakingBot = null;
                    store.NoteBotOpening(bot.Name, false);
                    if (!stillWanted) break;
                    AppLog.Note("open", "bot chat failed");
                    // A busy gateway says so; anything else asks for another try.
                    if (RosterRules.IsGatewayBusy(ex))
                        ShowMessage("Your gateway is busy", $"Couldn’t open {bot.DisplayName}’s chat in time. Try again in a moment.");
                    else
                        ShowMessage($"Could not open {bot.DisplayName}’s chat", "Try again.");
                }
                break;

            case ChatDestination chat:
                // Came from the sessions list, or straight from the sessions page:
                // Escape then means back there.
                _fromSessions = _nextOrigin == "sessions"
                                || (_nextOrigin is null && _openKey == "place:sessions");
                _nextOrigin = null;
                // A chat opened from sessions leaves _botsChat alone, so the Bots pick still
                // returns to the bot chat.
                if (!_fromSessions) _botsChat = d;
                Mark($"chat:{chat.Profile}/{chat.StoredId}");
                _hub.Bots.VisibleBot = null;
                _hub.Sessions.Selected = (chat.Profile, chat.StoredId);
                OpenChat(chat);
                // Fire the profile-store nudge every open; the store dedupes in-flight.
                _hub.Sessions.OpenedAsync(chat.Profile, chat.StoredId);
                break;

            case RoomDestination { Key: { } key }:
                _nextOrigin = null;
                _fromSessions = false;
                _botsChat = d;
                {
                    var roomKey = BotListHead.RoomKey(key);
                    Mark(roomKey);
                    _hub.Bots.VisibleBot = null;
                    _hub.Sessions.Selected = null;
                    _openChat = null;
                    // Only navigate when the pane is not already on this room.
                    if (_openKey != roomKey || GroupRoomPage.Current?.RoomKey != key)
                    {
                        _openKey = roomKey;
                        ContentPlaceholder.Visibility = Visibility.Collapsed;
                        ContentFrame.Navigate(typeof(GroupRoomPage), new GroupRoomPage.Args(key),
                            new SuppressNavigationTransitionInfo());
                        ContentFrame.BackStack.Clear();
                    }
                }
                break;

            // A place always navigates, even when the same place is already open.
            case PlaceDestination { PlaceId: { } placeId } place:
                _nextOrigin = null;
                _fromSessions = false;
                var page = Places.Get(placeId);
                Mark($"place:{placeId}");
                _hub.Bots.VisibleBot = null;
                _openKey = $"place:{placeId}";
                _openChat = null;
                ContentPlaceholder.Visibility = Visibility.Collapsed;
                try
                {
                    ContentFrame.Navigate(page.Page, new PlaceArgs(page, place.Argument),
                        new SuppressNavigationTransitionInfo());
                }
                catch (Exception ex)
                {
                    // A page that fails to load is reported where it would have shown,
                    // not left the pane on whatever showed before the click.
                    AppLog.Note("shell", $"couldn't open {placeId}: {ex}");
                    ContentFrame.Navigate(typeof(PlaceholderPage), new PlaceArgs(page, ex),
                        new SuppressNavigationTransitionInfo());
                }
                // The pane keeps no history. Every open clears the back stack.
                ContentFrame.BackStack.Clear();
                break;
        }
    }

    /// <summary>
    /// Opens one chat in this pane, and returns whether the pane actually changed — a reopen
    /// of what is already up does not, so there is nothing to undo for that.
    /// </summary>
    private bool OpenChat(ChatDestination chat, bool botChat = false)
    {
        var key = $"chat:{chat.Profile}/{chat.StoredId}";
        // Updated even when the key matches, so the next key state reads this destination.
        _openChat = chat;
        // Recorded before the navigate below, so whatever reads it on first load sees it.
        _openIsBotChat = botChat;
        if (key == _openKey) return false;
        _openKey = key;
        ContentPlaceholder.Visibility = Visibility.Collapsed;
        ContentFrame.Navigate(typeof(ChatPage), new ChatPage.Args(chat.Profile, chat.StoredId, chat.Title, chat.Draft, botChat),
            new SuppressNavigationTransitionInfo());
        ContentFrame.BackStack.Clear();
        return true;
    }

    /// <summary>
    /// Ends the head-dot wake when the pane moves off the chat it was waiting
    /// for, so a later failure cannot strand the bot in Waking on `active`.
    /// </summary>
    private void EndWaking(Destination? next)
    {
        var waking = _wakingBot;
        // A null destination, as from ClosePane, always ends the wake.
        if (waking is null ||
            next is BotChatDestination { Bot: { } bot } &&
            bot.Name == waking)
            return;
        _wakingBot = null;
        _hub?.Bots.NoteBotOpening(waking, false);
    }

    private void ShowMessage(string title, string text)
    {
        PlaceholderTitle.Text = title;
        PlaceholderText.Text = text;
        ContentPlaceholder.Visibility = Visibility.Visible;
    }

    // ── Connection and session ───────────────────────────────────────────────────────

    private void OnConnection(ConnectionState state)
    {
        // Called off the UI thread, also during teardown. DispatcherQueue on a
        // torn-down window is unhandled, so check first.
        if (_detached || AppShutdown.Stopping) return;
        DispatcherQueue.TryEnqueue(() =>
        {
            if (_detached || AppShutdown.Stopping) return;
            // A stopped connection is handled as a session end, not shown in the bar.
            if (state == ConnectionState.SignedOut) { OnEnded(); return; }
            if (_notice is not null) return;   // a service's notice is the one showing
            // Connected closes the bar with a success dot. Reconnecting opens a warning bar with a
            // caution dot. Connecting opens an informational bar with a neutral dot.
            ConnectionBar.IsOpen = state is ConnectionState.Connecting or ConnectionState.Offline;
            ConnectionBar.Severity = state == ConnectionState.Offline
                ? InfoBarSeverity.Warning : InfoBarSeverity.Informational;
            ConnectionBar.Message = state == ConnectionState.Offline
                ? "Can't reach your gateway. Trying again…"
                : "Connecting…";
            ConnectionDot.Fill = ThemeBrushes.Get(state switch
            {
                ConnectionState.Open => "SystemFillColorSuccessBrush",
                ConnectionState.Offline => "SystemFillColorCautionBrush",
                _ => "SystemFillColorNeutralBrush",
            });
        });
    }

    private void OnEnded()
    {
        // Close or restart can fire this when the gateway drops during teardown, and
        // DispatcherQueue on a disposed window is unhandled.
        if (_detached || AppShutdown.Stopping) return;
        DispatcherQueue.TryEnqueue(async () =>
        {
            if (_detached || AppShutdown.Stopping) return;
            // The hub stops before sign-out, so no list keeps talking to the ended session.
            _hub?.Stop();
            // The service owns what the sign-in leaves behind.
            if (ShellExtensions.SessionEnded is { } ended) { ended(); return; }
            await AppState.SignOutAsync();
            App.Window?.ShowSignIn("Your sign-in ended. Sign in again.");
        });
    }

    private async void SignOut_Click(object sender, RoutedEventArgs e)
    {
        // A service decides what goes — usually nothing, since the install is what signs you in.
        if (ShellExtensions.SignOut is { } signOut) { await signOut(XamlRoot!); return; }

        var confirm = new ContentDialog
        {
            Title = "Sign out of Taltedex?",
            Content = "Your chats stay on your gateway. This PC forgets the sign-in and its cached chats.",
            PrimaryButtonText = "Sign out",
            CloseButtonText = "Cancel",
            DefaultButton = ContentDialogButton.Close,
            XamlRoot = XamlRoot,
        };
        // Anything but the primary button, including Escape, keeps the sign-in.
        if (await confirm.ShowAsync() != ContentDialogResult.Primary) return;

        _hub?.Stop();
        await AppState.SignOutAsync();
        App.Window?.ShowSignIn();
    }

    // ── Footer buttons ────────────────────────────────────────────────────────────────

    private async void Refresh_Click(object sender, RoutedEventArgs e)
    {
        if (_hub is not null) await _hub.RefreshAsync();
    }

    private void Settings_Click(object sender, RoutedEventArgs e)
        => SettingsWindows.Show();

    /// <summary>
    /// Starts a new chat with the bot NewChatBotId picks.
    /// </summary>
    private void NewChat_Click(object sender, RoutedEventArgs e)
    {
        // A press this early has no hub to read and no answer to give.
        if (NewChatBotId() is { } bot) _ = NewChatWithAsync(bot);
    }

    /// <summary>The bot a chord or + starts a chat with — the visible bot, else the open
    /// chat's, else the first — or null before there is a hub.</summary>
    private string? NewChatBotId()
        => _hub?.Bots.VisibleBot
           ?? _hub?.Sessions.Selected?.Profile
           ?? _hub?.Bots.Layout.Flat.FirstOrDefault()?.Id;

    /// <summary>
    /// Start a chat on `bot`, optionally in `folder`, and open it. Honors the window's
    /// lifetime so an in-flight create cannot outlive a closing window.
    /// </summary>
    private async Task NewChatWithAsync(string bot, string? folder = null)
    {
        // Needs a live window lifetime. A closing or missing window starts nothing.
        if (_hub is null || App.Window?.Lifetime is not { IsClosing: false } lifetime) return;
        // Stays null when the create fails. Prompts reports the failure and nothing opens.
        string? id = null;
        await Prompts.RunAsync(XamlRoot, "Couldn’t Start a New Chat",
            async () => id = await _hub.Sessions.NewChatAsync(bot, folder, lifetime.StopToken), lifetime.StopToken);
        // Checked again after the await, since the window may have started closing meanwhile.
        if (!lifetime.IsClosing && id is not null) Navigator.Go(new ChatDestination(bot, id, "New Chat", ""));
    }

    /// <summary>
    /// The pane as the chat keys read it: what is open, which chat it is, whether the
    /// gateway answers, and what the store already knows of the open chat.
    /// </summary>
    internal ChatKeyState KeyState()
    {
        // With no chat open, a place pane reads as Place and everything else, rooms included, as
        // NoChat. The gateway is taken as open.
        if (_openChat is not { } chat)
            return new ChatKeyState(
                _openKey?.StartsWith("place:", StringComparison.Ordinal) == true ? OpenPane.Place : OpenPane.NoChat,
                Profile: null, StoredId: null, GatewayOpen: true, Archived: false, Local: false, Stored: false);
        // A bot chat has no row in the product list.
        var summary = _openIsBotChat
            ? null
            : _hub?.Sessions.Row(chat.Profile, chat.StoredId);
        return new ChatKeyState(
            _openIsBotChat ? OpenPane.BotChat : OpenPane.ProductChat,
            chat.Profile,
            chat.StoredId,
            _client?.Rpc.State == ConnectionState.Open,
            summary?.Archived == true,
            Local: false,
            Stored: true);
    }

    /// <summary>Whether nothing is open in the pane, for the state each test pins.</summary>
    internal bool PaneEmpty =>
        _openChat is null && ContentPlaceholder.Visibility == Visibility.Visible && ChatPage.Current is null;

    /// <summary>The stable keys of the sidebar's rows in display order, so the walk
    /// test can put the order an up/down press walks next to the order onscreen.</summary>
    internal IReadOnlyList<string> SidebarKeys()
    {
        if (Sidebar.ItemsSource is not List<ListViewItem> rows) return [];
        // Places, chats, actions and More rows all map to "".
        return [.. rows.Select(r => r.Tag switch
        {
            SidebarHeader header => "header:" + header.Title,
            SidebarDivider => "divider",
            SidebarBot bot => bot.Bot.Id,
            SidebarRoom room => BotListHead.RoomKey(room.Room.Id),
            _ => "",
        })];
    }

    internal ListViewItem? MarkedRow => Sidebar.SelectedItem as ListViewItem;

    /// <summary>A sidebar resource by its key, for the test that switches it.</summary>
    internal object? SidebarResource(string key) => Sidebar.Resources.TryGetValue(key, out var value) ? value : null;

    /// <summary>The key of the sidebar row under the mark, so a test
    /// reads what is marked rather than what ItemsSource chanced to hold.</summary>
    internal string? MarkedKey => ((Sidebar.SelectedItem as ListViewItem)?.Tag as SidebarItem) switch
    {
        SidebarItem item => KeyOf(item),
        _ => null,
    };

    /// <summary>The sidebar's list, for the test that walks its roster.</summary>
    internal ListView? SidebarList => Sidebar;

    /// <summary>The sidebar's gear, for tests.</summary>
    internal Microsoft.UI.Xaml.Controls.Button? FootSettingsButton => SettingsButton;

    /// <summary>The gateway host at the foot, for a test showing what it holds.</summary>
    internal FrameworkElement? FootGateway => GatewayFootHost;

    /// <summary>Shows the given open width while the sidebar is open; otherwise, or with
    /// no width, falls back to the layout's own width.</summary>
    internal void ShowOpenWidthForWalk(double? width)
    {
        if (width is { } w && !Rail)
            SidebarColumn.Width = new GridLength(SidebarLayout.ClampOpen(w, ActualWidth, 360));
        else
            ApplyWidth();
    }

    /// <summary>The account menu the foot opens, for the one test that opens it.</summary>
    internal MenuFlyout AccountMenuFlyout => AccountMenu;

    /// <summary>ESC stepping left: an open chat closes, and the keyboard goes back to the sidebar.</summary>
    internal void CloseChat()
    {
        if (!ChatKeys.CanCloseChat(KeyState())) return;
        AppLog.Note("keys", "close chat");
        ClosePane();
    }

    /// <summary>
    /// The empty destination, every item it touches, the highlight, and focus.
    /// Shared by ESC stepping out of a chat and archiving one below the pane.
    /// </summary>
    private void ClosePane()
    {
        // Ended while _wakingBot still names the bot.
        EndWaking(null);
        _openChat = null;
        _fromSessions = false;
        _botsChat = null;
        _openIsBotChat = false;
        _openKey = null;
        if (_hub is not null)
        {
            _hub.Bots.VisibleBot = null;
            _hub.Sessions.Selected = null;
        }
        Mark(null);
        // The chat's tooltips must not float onto the placeholder. Idempotent.
        App.Window?.DismissToolTips();
        // EmptyPane makes the chat page leave the frame and run its OnNavigatedFrom. The
        // placeholder then shows over the empty pane.
        ContentFrame.Navigate(typeof(EmptyPane), null, new SuppressNavigationTransitionInfo());
        ContentFrame.BackStack.Clear();
        PlaceholderTitle.Text = "No Chat Open";
        PlaceholderText.Text = "Choose a bot to open its chat.";
        ContentPlaceholder.Visibility = Visibility.Visible;
        // Keyboard focus goes to the sidebar so the arrow keys keep working after Escape.
        Sidebar.Focus(FocusState.Keyboard);
        App.Window?.DismissToolTips();
    }

    /// <summary>
    /// A new chat in the open chat's folder. The folder comes from the open page when it
    /// knows it, else from the store.
    /// </summary>
    internal void NewChatHere()
    {
        var state = KeyState();
        if (_hub is null || !ChatKeys.CanNewChatHere(state)) return;
        string? liveCwd = null;
        // The open page's folder counts only when that page shows the chat the key state names.
        if (ChatPage.Current is { } openChat && openChat.StoredId == state.StoredId)
            liveCwd = openChat.LiveCwd;
        // A missing profile or id looks up "" and finds no row.
        var storeCwd = _hub.Sessions.Row(state.Profile ?? "", state.StoredId ?? "")?.Cwd;
        // Plan decides from the live folder, the stored one and the projects. Null starts nothing.
        if (Taltedex.Core.Shell.NewChatHere.Plan(state, liveCwd, storeCwd, _hub.Sessions.ProjectsByProfile) is not { } start) return;
        AppLog.Note("keys", "new chat here");
        _ = NewChatWithAsync(start.Profile, start.Folder);
    }

    /// <summary>
    /// Archive or unarchive the open chat, as the key state says. One request at a time.
    /// </summary>
    internal async Task ArchiveChatAsync()
    {
        var step = ChatKeys.Archive(KeyState());
        // Skipped while a request is in flight, with nothing open, or when the key state allows no
        // step.
        if (step == ArchiveStep.Nothing || _hub is null || _openChat is not { } chat || _archiving) return;
        AppLog.Note("keys", step == ArchiveStep.Archive ? "archive chat" : "unarchive chat");

        var store = _hub.Sessions;
        // The open page's title is used when it shows this chat, so the pill names it as last
        // seen.
        var title = ChatPage.Current is { } openMeta && openMeta.StoredId == chat.StoredId
            ? openMeta.ChatTitle
            : chat.Title;
        // Archived holds the current state: true when the step is unarchive.
        var summary = new SessionSummary
        {
            Id = chat.StoredId, Profile = chat.Profile,
            Title = title ?? "", Archived = step == ArchiveStep.Unarchive,
        };
        var archived = step == ArchiveStep.Archive;
        _archiving = true;
        bool changed;
        try
        {
            changed = await Prompts.RunAsync(XamlRoot, ChatKeys.FailureTitle(step),
                () => store.SetArchivedAsync(summary, archived));
        }
        finally { _archiving = false; }
        // Only a successful archive goes on. Unarchive stops here.
        if (!changed || !archived) return;

        // The pane closes only if it still shows the archived chat. Unarchive never leaves the pane.
        if (_openChat?.StoredId == chat.StoredId && _openChat.Profile == chat.Profile) ClosePane();
        UndoPill.Show(PillHost, ChatKeys.ArchivedLabel(title), "Find it in Filter and Sort › Show › Archived.",
            ArchiveUndoRoute.For(() => XamlRoot, store, summary), 4);
        await KeepKeyboardInSidebarAsync();
    }

    private FrameworkElement? _messageBox;

    /// <summary>
    /// The pill lifts to clear the chat composer.
    /// Watch the page's Frame; its Content is ChatPage, whose ComposerBox it owns.
    /// </summary>
    private void WatchMessageBox(object? content)
    {
        // The old composer is unhooked, or it would keep moving the pill after its page left.
        if (_messageBox is not null) _messageBox.SizeChanged -= MessageBoxMoved;
        // A page with no ComposerBox gives null, and the pill sits at the pane's bottom.
        _messageBox = (content as FrameworkElement)?.FindName("ComposerBox") as FrameworkElement;
        if (_messageBox is not null) _messageBox.SizeChanged += MessageBoxMoved;
        LiftPill();
    }

    private void MessageBoxMoved(object sender, SizeChangedEventArgs e) => LiftPill();

    private void LiftPill()
    {
        // Raw tops, in the composer's own space and in the pane's — the rule lives in
        // UndoPillPlacement.Lift, so the test drives the code that ships.
        double? composerTop = null;
        // Only a loaded, visible, measured composer under no placeholder counts. Otherwise the top
        // stays null.
        if (_messageBox is { } box && box.IsLoaded && box.ActualHeight > 0
            && box.Visibility == Visibility.Visible
            && ContentPlaceholder.Visibility != Visibility.Visible)
        {
            try
            {
                composerTop = box.TransformToVisual(PaneGrid).TransformPoint(new Windows.Foundation.Point(0, 0)).Y;
            }
            catch (ArgumentException)
            {
                // The box is not in the pane's coordinate space any more.
            }
        }
        // 6 is subtracted from the lift and the result floored at 0, so a lift of 4 gives a bottom
        // margin of 0.
        PillHost.Margin = new Thickness(10, 0, 10, Math.Max(0,
            UndoPillPlacement.Lift(PaneGrid.ActualHeight, composerTop) - 6));
    }

    /// <summary>
    /// After an archive, checks twice whether keyboard focus fell to nothing or onto the
    /// Undo pill, and puts it back in the sidebar if so.
    /// </summary>
    private async Task KeepKeyboardInSidebarAsync()
    {
        // Checked once right away and once after 250 ms, since focus can drop late as the pane
        // closes and the pill appears.
        foreach (var waitMs in new[] { 0, 250 })
        {
            await Task.Delay(waitMs);
            // Lets queued layout and focus changes run before focus is read.
            await Task.Yield();
            // A page that left its window stops checking.
            if (XamlRoot is null) return;
            var focused = FocusManager.GetFocusedElement(XamlRoot) as DependencyObject;
            var onPill = focused is not null && UndoPill.Current is { } pill && Inside(focused, pill);
            if (focused is null || onPill)
            {
                var took = Sidebar.Focus(FocusState.Keyboard);
                AppLog.Note("keys", $"archive chat: the keyboard fell to {(onPill ? "the Undo pill" : "nothing")}; to the sidebar: {took}");
            }
        }
    }

    private static bool Inside(DependencyObject element, DependencyObject ancestor)
    {
        // The element itself counts as inside.
        for (DependencyObject? e = element; e is not null; e = VisualTreeHelper.GetParent(e))
            if (ReferenceEquals(e, ancestor)) return true;
        return false;
    }

    private void ShowOpenQuickly()
    {
        // _hub may still be null here. The panel gets it as it stands.
        OpenQuicklyPanel.Show(XamlRoot, _hub, new OpenQuicklyPanel.ShellActions(
            () => NewChat_Click(this, new RoutedEventArgs()),
            () => _actions?.NewBotAsync()));
    }
}
