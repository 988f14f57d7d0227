/*
 * Runs the app's main window: a resizable sidebar of bot sections, rooms, nested recent chats and
 * places beside a pane that shows the chosen chat, room or place page under a workspace tab bar
 * with back/forward buttons. OnNavigatedTo wires the page to the signed-in client, the lists hub
 * and app-wide change events, and DetachShell removes exactly that set again. Sidebar clicks,
 * keyboard accelerators, tab clicks and history steps all end in Navigator, whose requests come
 * back into Show; Show updates the open-chat state (_openChat, _openKey, the selection mark) and
 * records the tab and the history step. Rebuild diffs sidebar rows by signature strings, so a data
 * change replaces only the containers whose content changed. Handlers that can fire off the UI
 * thread queue onto the dispatcher and re-check _detached there before touching anything.
 */
using System.Collections.ObjectModel;
using Taltedex.Core.Bots;
using Taltedex.Core.Net;
using Taltedex.Core.Settings;
using Taltedex.Core.Shell;
using Taltedex.Core.Sessions;
using IxdaZo.Features.Bots;
using IxdaZo.Features.NewChat;
using IxdaZo.Features.OpenQuickly;
using IxdaZo.Features.Settings;
using IxdaZo.Features.Shortcuts;
using IxdaZo.Services;
using IxdaZo.Shell;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Animation;
using Microsoft.UI.Xaml.Navigation;
using Windows.ApplicationModel.DataTransfer;
using Windows.System;

namespace IxdaZo.Pages;

// The one window: the left sidebar list, the open content frame, and the footer.
// Selecting a row pushes its destination into Navigator; Show opens the matching page.
public sealed partial class ShellPage : Page
{
    // Passed to SidebarLayout's open-width and narrow-window checks.
    const double OpenWindowFloor = 360;

    /// <summary>
    /// Taken from AppState on each navigation to the page; its connection and session-ended events
    /// are subscribed in OnNavigatedTo and removed in DetachShell.
    /// </summary>
    Taltedex.Core.TaltedexClient? _client;
    /// <summary>
    /// Null means the page has no data to show: Rebuild, the menus and most shortcuts return early
    /// while it is unset.
    /// </summary>
    ListsHub? _hub;
    /// <summary>
    /// Created in OnNavigatedTo with the hub and the pill host; stays null if navigation found no
    /// client or hub.
    /// </summary>
    BotActions? _actions;
    /// <summary>
    /// Device-local store the sidebar layout is read from and written to, here and in every layout
    /// change below.
    /// </summary>
    readonly FileDeviceStore _disk = new(ListsHub.DevicePath);
    /// <summary>
    /// Loaded in the constructor, reloaded whenever SidebarLayout.Changed fires, and changed in
    /// place by the fold, the grip and the place menus before being saved through _disk.
    /// </summary>
    SidebarLayout _layout = null!;
    /// <summary>
    /// What the pane shows, as "chat:profile/id", "place:id" or a room key; null when the pane is
    /// empty. OpenChat compares against it to keep an already open chat page instead of navigating
    /// again.
    /// </summary>
    string? _openKey;
    /// <summary>
    /// The handle an extension returns for its own connection notice; while it is non-null,
    /// OnConnection leaves ConnectionBar alone, and DetachShell disposes it.
    /// </summary>
    IDisposable? _notice;
    /// <summary>
    /// The row a drag started on; set in DragItemsStarting and cleared as soon as Drop runs.
    /// </summary>
    SidebarItem? _dragged;
    bool _narrow; // the window is below the narrow threshold
    bool _openedWhileNarrow; // a narrow window put back what the window reclaimed
    bool _autoOpened; // the sidebar opens a bot chat once per session
    /// <summary>
    /// The rail state ToolsHost was last built for; null until the first ApplyWidth, so that call
    /// always builds it.
    /// </summary>
    bool? _toolsRail;
    /// <summary>
    /// True only while the grip holds pointer capture; moves without it are ignored and EndGrip
    /// runs its save once.
    /// </summary>
    bool _gripping;
    /// <summary>
    /// Pointer X and column width at press time; a move's width is the start width plus how far the
    /// pointer has travelled since.
    /// </summary>
    double _gripStartX, _gripStartWidth;
    /// <summary>
    /// Set by DetachShell and cleared by OnNavigatedTo; every queued callback checks it so a page
    /// that has left never touches the UI or the shared stores.
    /// </summary>
    bool _detached;

    // The signature of the sidebar as it was last built, so data changes rebuild quietly.
    string? _lastModeSignature;
    /// <summary>
    /// One signature per row from the last Rebuild, index-aligned with _sidebarRows; the diff
    /// compares them position by position.
    /// </summary>
    List<string> _lastRowSignatures = new();
    /// <summary>
    /// The ListView's item source; it holds the row containers themselves, each tagged with the
    /// SidebarItem it shows.
    /// </summary>
    readonly ObservableCollection<ListViewItem> _sidebarRows = new();

    // The workspace bar and its recent-tab stack (Taltedex.Core.Shell.WorkspaceTabList).
    readonly WorkspaceBar _workspaceBar = new();
    /// <summary>
    /// Replaced in OnNavigatedTo with the account's saved tab list, or an empty one under
    /// automation.
    /// </summary>
    WorkspaceTabList _tabList = new();
    /// <summary>
    /// RecordWorkspaceOpen skips adding a record whose tab id equals this, and clears it on the
    /// first record for any other tab.
    /// </summary>
    string? _closingTabId; // set by CloseChat as it walks the pane off the tab first
    /// <summary>
    /// Cleared on every navigation to the page, so history never spans accounts.
    /// </summary>
    readonly WorkspaceHistory _history = new();
    /// <summary>
    /// True while NavigateHistoryTo replays an entry, so the replay is not pushed onto the history
    /// as a new step.
    /// </summary>
    bool _navigatingHistory;
    bool _listHidden; // the whole list column is gone, the chat spans it

    // The bot whose chat is still waking up while it opens.
    string? _wakingBot;
    // Set once a service's account-menu entries are in the menu.
    bool _accountItemsAdded;

    // Navigations that arrive back to back: only the newest one finishes.
    int _navGeneration;

    /// <summary>
    /// Created in the constructor and retitled by RefreshUpdateMenuItem; its text switches between
    /// the check wording and the available-release wording.
    /// </summary>
    MenuFlyoutItem? _updateMenuItem;
    /// <summary>
    /// Kept so DetachShell removes the very delegate it added from WindowsUpdateService.Changed;
    /// set to null once removed.
    /// </summary>
    Action? _onUpdateChanged;

    // The sidebar key of whatever the main pane last opened.
    string? _selectedKey;

    // Where the open chat came from, so going back climbs the way the user came.
    bool _fromSessions;
    /// <summary>
    /// One-shot hint set just before a Navigator.Go ("bots" or "sessions") and read and cleared by
    /// Show's chat case to decide _fromSessions.
    /// </summary>
    string? _nextOrigin;

    // Where the numbered "bots" place opens: the last destination that did not come from Sessions.
    Destination? _botsChat;

    // The chat open in the pane, the subject of the chat shortcuts.
    ChatDestination? _openChat;
    /// <summary>
    /// True when _openChat is a bot's own chat rather than a stored session; it picks the tab id
    /// shape and the pane kind KeyState reports.
    /// </summary>
    bool _openIsBotChat;

    /// <summary>
    /// Set for the duration of one archive request so a second archive shortcut is declined until
    /// the first finishes.
    /// </summary>
    bool _archiving;

    // The open page's message box, which the Undo pill sits above.
    FrameworkElement? _messageBox;

    /// <summary>
    /// Null until OnNavigatedTo has found a client and a hub.
    /// </summary>
    internal BotActions? Actions => _actions;

    /// <summary>
    /// Builds what lives as long as the page: the saved layout, the workspace bar, every keyboard
    /// accelerator and the extra account menu items; subscriptions to the client and hub wait for
    /// OnNavigatedTo.
    /// </summary>
    public ShellPage()
    {
        InitializeComponent();
        // Assigns the shared preferences only when no store was set before, so an existing store
        // is kept.
        if (BotChatsStylePrefs.Store == null)
            BotChatsStylePrefs.Store = Features.Transcript.FilePreferences.Shared;
        // Unloading detaches even if OnNavigatedFrom never runs; DetachShell's flag turns the
        // second call into a no-op.
        Unloaded += (_, _) => DetachShell();

        // The first clamp passes a window width of 0 because the page has no size yet; ApplyWidth
        // re-clamps against ActualWidth once SizeChanged and OnNavigatedTo run.
        _layout = SidebarLayout.Load(_disk);
        SidebarColumn.Width = new GridLength(
            _layout.Collapsed ? _layout.RailWidth : SidebarLayout.ClampOpen(_layout.OpenWidth, 0, OpenWindowFloor));

        // The workspace bar sits at the top of the pane — back/forward plus the tab row.
        _workspaceBar.BackClicked += GoWorkspaceBack;
        _workspaceBar.ForwardClicked += GoWorkspaceForward;
        _workspaceBar.ToggleListClicked += () => ToggleList();
        // The bar's new-chat button reuses the click handler with null arguments; NewChat_Click
        // reads neither.
        _workspaceBar.NewChatClicked += () => NewChat_Click(null!, null!);
        _workspaceBar.TabSelected += ActivateWorkspaceBarTab;
        _workspaceBar.TabCloseRequested += CloseWorkspaceTab;
        _workspaceBar.CloseOthersRequested += CloseOtherWorkspaceTabs;
        _workspaceBar.CloseToRightRequested += CloseWorkspaceTabsToRight;
        _workspaceBar.CloseAllRequested += CloseAllWorkspaceTabs;
        WorkspaceBarHost.Children.Add(_workspaceBar);
        // The selection mark is handed the list, its pane, and the frame's parent, falling back to
        // the frame itself when it has no UIElement parent.
        SelectionMark.Install(Sidebar, SidebarPane, ContentFrame.Parent as UIElement ?? ContentFrame);

        // The Undo pill sits above the open page's message box: watch the box the frame's page holds.
        ContentFrame.Navigated += (_, e) => WatchMessageBox(e.Content);

        // The pane's own size moves the pill too.
        PaneGrid.SizeChanged += (_, _) => LiftPill();

        // Every shortcut from the list, in the meaning the layer over the keyboard gives them
        // (Taltedex.Core.Shell.ShellKeys).
        AddShortcut(ShellKeys.OpenQuickly, ShowOpenQuickly);
        // A shortcut given an Action always reports the key as handled; those given a Func<bool>
        // can return false, which leaves the key press to the focused control.
        AddShortcut(Taltedex.Core.Shell.ShellKeys.QuickActions, () => Navigator.Open("quick-actions"));
        AddShortcut(ShellKeys.NewChat, () => NewChat_Click(null!, null!));
        AddShortcut(ShellKeys.NewChatHere, () =>
            {
                // Declines without a hub or when ChatKeys says the open pane allows no new chat
                // here, so the key passes through.
                if (_hub == null || !ChatKeys.CanNewChatHere(KeyState())) return false;
                NewChatHere();
                return true;
            });
        AddShortcut(ShellKeys.NewChatWith, () => NewChatSheet.Show(XamlRoot));
        AddShortcut(ShellKeys.CloseChat, () =>
            {
                // Declines when ChatKeys says nothing in the current pane can be closed.
                if (!ChatKeys.CanCloseChat(KeyState())) return false;
                CloseChat();
                return true;
            });
        AddShortcut(ShellKeys.ArchiveChat, () =>
            {
                // Declines with nothing to archive, no hub, no open chat or an archive already
                // running; otherwise the archive runs without being awaited and the key is
                // claimed.
                if (ChatKeys.Archive(KeyState()) == ArchiveStep.None || _hub == null || _openChat == null || _archiving) return false;
                _ = ArchiveChatAsync();
                return true;
            });
        AddShortcut(ShellKeys.Settings, () => SettingsWindows.Show());
        AddShortcut(ShellKeys.Refresh, KeyRefresh);
        AddShortcut(ShellKeys.RefreshAlt, KeyRefresh);
        // Walk returns false at either end of the list, so at the ends the chord stays unhandled.
        AddShortcut(ShellKeys.NextChat, () => Walk(true));
        AddShortcut(ShellKeys.PreviousChat, () => Walk(false));
        AddShortcut(ShellKeys.HideSidebar, ToggleFold);
        AddShortcut(ShellKeys.HideList, () => ToggleList());
        AddShortcut(ShellKeys.NextTab, () => CycleWorkspaceTabs(1));
        AddShortcut(ShellKeys.PreviousTab, () => CycleWorkspaceTabs(-1));
        AddShortcut(ShellKeys.NextTabBracket, () => CycleWorkspaceTabs(1));
        AddShortcut(ShellKeys.PreviousTabBracket, () => CycleWorkspaceTabs(-1));
        AddShortcut(ShellKeys.KeyboardShortcuts, ShowShortcuts);
        // Nine place shortcuts numbered 1 to 9; n is copied to tab so each lambda keeps its own
        // number rather than the loop's final value.
        for (var n = 1; n <= 9; n++)
        {
            var tab = n;
            AddShortcut(ShellKeys.Place(n), () => PickNth(tab));
        }

        // Add a "Keyboard Shortcuts" entry to the account menu (shows the `?` chord).
        var shortcutsItem = new MenuFlyoutItem
        {
            Text = "Keyboard Shortcuts",
            Icon = new FontIcon { Glyph = "\uE765" },
            KeyboardAcceleratorTextOverride = ShellKeys.KeyboardShortcuts.Display,
        };
        // The automation id lets UI tests find this item.
        AutomationProperties.SetAutomationId(shortcutsItem, "shell.keyboardShortcuts");
        shortcutsItem.Click += (_, _) => ShowShortcuts();
        // Inserting at Count - 1 places each new item just before the menu's last item, which in
        // the XAML is Sign Out; items inserted one after another keep their insertion order above
        // it.
        AccountMenu.Items.Insert(AccountMenu.Items.Count - 1, shortcutsItem);

        var supportItem = new MenuFlyoutItem { Text = "IxdaZo Support", Icon = new FontIcon { Glyph = "\uE897" } };
        AutomationProperties.SetAutomationId(supportItem, "shell.support");
        // An async lambda on an event acts as async void, so the launch is wrapped in try/catch to
        // keep a failure from escaping as an unhandled exception.
        supportItem.Click += async (_, _) =>
        {
            try { await Windows.System.Launcher.LaunchUriAsync(new("https://app-support.example/support")); }
            // A failed launch goes to the app log.
            catch (Exception e) { AppLog.Error("shell", e); }
        };
        AccountMenu.Items.Insert(AccountMenu.Items.Count - 1, supportItem);

        _updateMenuItem = new MenuFlyoutItem { Text = "Check for Updates…", Icon = new FontIcon { Glyph = "\uE895" } };
        AutomationProperties.SetAutomationId(_updateMenuItem, "shell.updates");
        AutomationProperties.SetName(_updateMenuItem, "Check for Updates");
        // Opens Settings on its about page, then starts a check only from the idle, up-to-date or
        // failed states, so a check already running or an offered release is left as it is.
        _updateMenuItem.Click += (_, _) =>
        {
            SettingsWindows.Show("about");
            if (IxdaZo.Services.WindowsUpdateService.State is
                IxdaZo.Services.WindowsUpdateUiState.Idle or
                IxdaZo.Services.WindowsUpdateUiState.UpToDate or
                IxdaZo.Services.WindowsUpdateUiState.Failed)
            {
                IxdaZo.Services.WindowsUpdateService.CheckAsync(silent: true);
            }
        };
        AccountMenu.Items.Insert(AccountMenu.Items.Count - 1, _updateMenuItem);

        _onUpdateChanged = RefreshUpdateMenuItem;
        // Subscribes first, then refreshes once so the item shows the current update state
        // immediately.
        IxdaZo.Services.WindowsUpdateService.Changed += _onUpdateChanged;
        RefreshUpdateMenuItem();
    }

    void RefreshUpdateMenuItem()
    {
        // Nothing to retitle before the item exists.
        if (_updateMenuItem is not {} item) return;
        DispatcherQueue?.TryEnqueue(() =>
        {
            if (_detached) return;
            if (IxdaZo.Services.WindowsUpdateService.State == IxdaZo.Services.WindowsUpdateUiState.Available &&
                IxdaZo.Services.WindowsUpdateService.AvailableRelease is { } release)
            {
                var text = "Update Available (" + release.Version.ToString(3) + ")…";
                item.Text = text;
                // The automation name follows the visible text so screen readers announce the same
                // wording.
                AutomationProperties.SetName(item, text);
            }
            else
            {
                item.Text = "Check for Updates…";
                AutomationProperties.SetName(item, "Check for Updates");
            }
        });
    }

    // A chord as a page accelerator; ChatKeys.Takes decides whether this press is the chord's.
    void AddShortcut(KeyChord chord, Action run) => AddShortcut(chord, () => { run(); return true; });

    /// <summary>
    /// Builds one accelerator per chord. When it fires, ChatKeys.Takes sees the right-Alt state
    /// first, so a press that is really AltGr typing can be refused; otherwise the runner's result
    /// becomes Handled, and a runner returning false lets the key reach the focused control.
    /// </summary>
    void AddShortcut(KeyChord chord, Func<bool> run)
    {
        // The bracket keys get explicit virtual-key codes with the chord's modifiers; every other
        // key goes through ShortcutKeys.Accelerator.
        KeyboardAccelerator make() => chord.Key switch
        {
            "[" => new KeyboardAccelerator { Key = (VirtualKey)0xDB, Modifiers = ModifiersOf(chord) },
            "]" => new KeyboardAccelerator { Key = (VirtualKey)0xDD, Modifiers = ModifiersOf(chord) },
            _ => ShortcutKeys.Accelerator(chord),
        };
        var accelerator = make();
        accelerator.Invoked += (_, args) =>
        {
            if (!ChatKeys.Takes(chord, RightAltDown())) return;
            args.Handled = run();
        };
        // Hidden placement keeps accelerator hints from showing up in the page's tooltips.
        KeyboardAcceleratorPlacementMode = KeyboardAcceleratorPlacementMode.Hidden;
        KeyboardAccelerators.Add(accelerator);
    }

    /// <summary>
    /// Alt maps to the Menu flag, the VirtualKey name for Alt; a Ctrl+Shift chord gives Control |
    /// Shift.
    /// </summary>
    static VirtualKeyModifiers ModifiersOf(KeyChord chord)
    {
        var flags = VirtualKeyModifiers.None;
        if (chord.Ctrl) flags |= VirtualKeyModifiers.Control;
        if (chord.Shift) flags |= VirtualKeyModifiers.Shift;
        if (chord.Alt) flags |= VirtualKeyModifiers.Menu;
        return flags;
    }

    // Windows folds right Alt into AltGr (Ctrl+Alt).
    static bool RightAltDown() =>
        Microsoft.UI.Input.InputKeyboardSource.GetKeyStateForCurrentThread(VirtualKey.RightMenu)
            .HasFlag(Windows.UI.Core.CoreVirtualKeyStates.Down);

    // The keyboard shortcuts sheet, built from the sidebar's numbered places and the chat now open.
    void ShowShortcuts()
    {
        // Each numbered place id becomes its title for the sheet; the "bots" entry has no place of
        // its own, so it gets a fixed title.
        var tabOrder = NumberedPlaces().Select(id => id == "bots" ? "Bots" : Places.Get(id).Title).ToList();
        var tools = PlaceInfos();
        // Whether a terminal place is in the sidebar at all.
        var hasTerminal = _layout.Shown(tools).Contains("terminal") || _layout.Tools(tools).Contains("terminal");
        // Names the bot a new chat would start on, the same choice NewChat_Click makes, or no bot
        // when there is none.
        var chatBot = NewChatBotId();
        var state = new ShortcutState(
            ShortcutState.BotName(chatBot, chatBot == null ? null : _hub?.Bots.Bot(chatBot)?.Model.DisplayName),
            SidebarFolded: Rail,
            InspectorShown: ChatPage.Current?.InspectorShown == true);
        // The sheet is shown without being awaited; the handler returns at once.
        _ = ShortcutsSheet.ShowAsync(XamlRoot, KeyShortcuts.Sections(
            tabOrder, hasTerminal, state));
    }

    /// <summary>
    /// Set by OnNavigatedTo and cleared by DetachShell only while it still points at this page, so
    /// a newer page's registration is not wiped by an older page's teardown.
    /// </summary>
    internal static ShellPage? Current { get; private set; }

    protected override void OnNavigatedTo(NavigationEventArgs e)
    {
        // Reset together: the detach flag, both signatures and the row collection, so the first
        // Rebuild builds every row from scratch.
        _detached = false;
        _lastModeSignature = null;
        _lastRowSignatures = new();
        _sidebarRows.Clear();
        Sidebar.ItemsSource = _sidebarRows;
        Current = this;
        _client = AppState.Client;
        _hub = ListsHub.Current;
        if (_client == null || _hub == null)
        {
            // Never reachable with one window (activation re-shows the restored session). If it
            // ever is: back to sign-in, not home, which carries the dead client forward.
            App.Window?.ShowSignIn();
            return;
        }
        // XamlRoot is passed as a lambda so actions read the current root when they run, not the
        // one present now.
        _actions = new BotActions(_hub, () => XamlRoot, PillHost)
        {
            ViewSessions = bot => Navigator.Open("sessions", bot),
            NewChat = bot => _ = NewChatWithAsync(bot),
        };

        var stored = _client.Session.Account;
        // Falls back to the gateway's host name when the stored account has no label.
        AccountLabel.Text = stored.Label ?? _client.Session.Address.Base.Host;
        // A username with one particular prefix shows a fixed account name instead of the raw
        // username; either way the text ends with the gateway address.
        AccountItem.Text = (stored.Username.StartsWith("quavavan:") ? "Quavavan account" : stored.Username) +
                           " on " + _client.Session.Address;
        if (ShellExtensions.GatewayFoot is { } gatewayFoot) GatewayFootHost.Content = gatewayFoot(_client);
        // Extension items go right after the account item and its separator, in the order
        // ShellExtensions lists them; insertAt moves on after each one.
        var insertAt = AccountMenu.Items.IndexOf(AccountItem) + 2;
        if (!_accountItemsAdded)
            foreach (var extend in ShellExtensions.AccountMenu) AccountMenu.Items.Insert(insertAt++, extend());
        _accountItemsAdded = true;

        _notice = ShellExtensions.ConnectionNotice?.Invoke(_client, ConnectionBar);

        // Every subscription from here down has a matching removal in DetachShell; one added here
        // without its removal there keeps this page receiving events after it leaves.
        _client.Rpc.StateChanged += OnConnection;
        _client.Session.Ended += OnEnded;
        _hub.Changed += Rebuild;
        Places.BadgesChanged += Rebuild;
        WorkingRing.Changed += OnWorkingRing;
        DensitySizes.Changed += OnDensity;
        SidebarLayout.Changed += OnSidebarChanged;
        BotChatsStylePrefs.Changed += OnBotChatsStyleChanged;
        ThemeService.Changed += OnShellSurfaceChanged;
        WindowTransparency.Changed += OnShellSurfaceChanged;
        BackdropPrefs.Changed += OnShellSurfaceChanged;
        Navigator.Requested += Show;

        // The stack is per account; recents opened under another user are non-restorable history.
        _history.Clear();
        _closingTabId = null;
        // Under automation the tab list starts empty and is not saved, since PersistWorkspaceTabs
        // makes the same check.
        _tabList = Automation.Enabled ? new() : WorkspaceTabList.Load(_client.AccountId, Features.Transcript.FilePreferences.Shared);

        // Applies the current connection state now instead of waiting for its next change, then
        // sizes the column, styles the surface and builds the first sidebar.
        OnConnection(_client.Rpc.State);
        ApplyWidth();
        RestyleShellSurface();
        Rebuild();
    }

    protected override void OnNavigatedFrom(NavigationEventArgs e)
    {
        // Tooltips are dismissed before teardown so none stays open over a page that is going
        // away.
        App.Window?.DismissToolTips();
        DetachShell();
    }

    // Everything OnNavigatedTo wired to the long-lived client, stores and events. Idempotent;
    // a re-entry through OnNavigatedTo clears the flag and re-attaches.
    void DetachShell()
    {
        // The flag is set before anything is removed, so a call that arrives during teardown
        // returns at once.
        if (_detached) return;
        _detached = true;
        if (Current == this) Current = null;
        _notice?.Dispose();
        _notice = null;
        Navigator.Requested -= Show;
        if (_hub != null) _hub.Changed -= Rebuild;
        Places.BadgesChanged -= Rebuild;
        WorkingRing.Changed -= OnWorkingRing;
        DensitySizes.Changed -= OnDensity;
        SidebarLayout.Changed -= OnSidebarChanged;
        BotChatsStylePrefs.Changed -= OnBotChatsStyleChanged;
        ThemeService.Changed -= OnShellSurfaceChanged;
        WindowTransparency.Changed -= OnShellSurfaceChanged;
        BackdropPrefs.Changed -= OnShellSurfaceChanged;
        // Checked for null because the update handler is dropped only once; after that the field
        // is null.
        if (_onUpdateChanged != null)
        {
            IxdaZo.Services.WindowsUpdateService.Changed -= _onUpdateChanged;
            _onUpdateChanged = null;
        }
        // The client outlives the page: drop this page's handlers from it.
        if (_client != null)
        {
            _client.Rpc.StateChanged -= OnConnection;
            _client.Session.Ended -= OnEnded;
        }
    }

    // Quit: DetachShell's detach plus the frame's page behind it.
    void DetachForQuit()
    {
        DetachShell();
        // Navigating to EmptyPane moves the open page out of the frame; skipped when the pane
        // already holds EmptyPane.
        if (ContentFrame.Content is { } content and not EmptyPane)
        {
            ContentFrame.Navigate(typeof(EmptyPane), null, new SuppressNavigationTransitionInfo());
            ContentFrame.BackStack.Clear();
        }
    }

    /// <summary>
    /// The nested finally blocks run every stop in order even when an earlier one throws; the
    /// feature stops at the end run in all cases, and an exception still leaves the method after
    /// they have run.
    /// </summary>
    internal static void StopForQuit()
    {
        try { Current?.DetachForQuit(); }
        finally
        {
            // The window and every feature's background work stop even if the page's own detach throws.
            try { App.Window?.DetachForQuit(); }
            finally
            {
                IxdaZo.Features.Transcript.LinkChipView.StopForQuit();
                ListsHub.StopForQuit();
                ChatRowsWorking.StopForQuit();
                IxdaZo.Features.Questions.QuestionsFeature.StopForQuit();
                IxdaZo.Features.Settings.SettingsFeature.StopForQuit();
            }
        }
    }

    #region Sidebar

    /// <summary>
    /// Shown as a rail when the layout is collapsed, or when the window is narrow and the user has
    /// not reopened it there: a wide, uncollapsed window is open; a narrow one is a rail until
    /// ToggleFold flips _openedWhileNarrow.
    /// </summary>
    bool Rail => _layout.Collapsed || (_narrow && !_openedWhileNarrow);

    /// <summary>
    /// A snapshot of every place with a tools flag taken from its section; SidebarLayout's queries
    /// all take this list.
    /// </summary>
    static List<PlaceInfo> PlaceInfos() => [.. Places.All.Select(p => new PlaceInfo(p.Id, p.Title, p.Section == "tools"))];

    /// <summary>
    /// Builds the flat row model the sidebar shows: bot sections with rooms, bots and their nested
    /// chats, then a New Bot action, then shown places and the tools; empty without a hub.
    /// </summary>
    List<SidebarItem> Items()
    {
        var list = new List<SidebarItem>();
        if (_hub == null) return list;
        var hub = _hub;
        // One timestamp for every mute check, so the whole list agrees on who is muted.
        var now = DateTimeOffset.UtcNow;
        var rail = Rail;
        var chats = hub.Sessions.LiveSummaries();
        // The "*" entry holds the default nested-chats setting; a missing or unparsable value
        // falls back to BotChatsChoice.Initial.
        var chatsPref = BotChatsChoice.Parse(hub.Bots.Device.ChatsUnder.GetValueOrDefault("*"))
            ?? BotChatsChoice.Initial;
        // The bot list's groups, rooms among them. In the rail they're one flat column: empty
        // groups contribute nothing, and a divider goes between groups.
        var bins = BotListRooms.Compose(hub.Bots.Sections, hub.Groups.Rows(), hub.Bots.Device.Sections).Item1;
        foreach (var section in BotList.SidebarGroups(bins, hub.Bots.Device.ShowHidden))
        {
            // The section key's collapsed flag is read from the bot store's device settings.
            var collapsed = hub.Bots.Device.Collapsed.Contains(section.Key);
            var heads = section.Heads;
            // In the rail, empty sections are skipped and a divider separates each later section;
            // no headers are shown there.
            if (rail)
            {
                if (heads.Count == 0) continue;
                if (list.Count > 0) list.Add(new SidebarDivider());
            }
            else if (!string.IsNullOrEmpty(section.Title) || section.Block != BotBlock.Everything)
                list.Add(new SidebarHeader(section.Title ?? "", section.Key, collapsed,
                    section.Block == BotBlock.User ? section.SectionId : null));

            // A collapsed section keeps its header but drops its rows in the open sidebar; the
            // rail ignores collapse and shows every row.
            if (collapsed && !rail) continue;
            foreach (var head in heads)
            {
                // Rooms carry no nested chats and go straight to the next head.
                if (head.Room is { } room)
                {
                    list.Add(new SidebarRoom(room, section.Block,
                        section.Block == BotBlock.User ? section.SectionId : null));
                    continue;
                }
                // A head without a room always carries a bot here.
                var row = head.Bot!;
                list.Add(new SidebarBot(row, hub.Bots.MuteOf(row.Id, now) != null,
                    section.Block, section.Block == BotBlock.User ? section.SectionId : null));
                // The rail and hidden bots show no nested chats.
                if (rail || row.Hidden) continue;

                // A bot's recent chats nest under it, as many as its own setting (or the default)
                // picks; a "more" row follows when some are left out.
                var choice = BotChatsChoice.Parse(
                    hub.Bots.Device.ChatsUnder.GetValueOrDefault(row.Id)) ?? chatsPref;
                // Pick returns this bot's chats up to the chosen count and how many were left out;
                // a bot's own setting wins over the "*" default.
                var (pickedChats, more) = BotChatsUnder.Pick(chats, row.Id, choice);
                // Last is set only on the final chat and only when no "more" row follows; First
                // marks the first chat under the bot.
                for (var i = 0; i < pickedChats.Count; i++)
                    list.Add(new SidebarChat(pickedChats[i], row.Id, i == pickedChats.Count - 1 && more == 0, i == 0,
                        BotChatsUnder.ShowsPin(pickedChats[i], pickedChats), row.Model));
                // The "more" row appears only after at least one chat, carrying the count left
                // out.
                if (pickedChats.Count > 0 && more > 0)
                    list.Add(new SidebarMore(row.Id, more, pickedChats.Count == 0, row.Model));
            }
        }
        // The action is fire-and-forget; it does nothing when _actions is null.
        list.Add(new SidebarAction("New Bot", "\uE710", () => _ = _actions?.NewBotAsync()));

        // The places the user shows, then the tools: a Tools menu in the rail, collapsible groups when open.
        var infos = PlaceInfos();
        // A divider always separates the bot rows from the places.
        list.Add(new SidebarDivider());
        foreach (var id in _layout.Shown(infos))
            list.Add(new SidebarPlace(Places.Get(id), false));
        var tools = _layout.Tools(infos);
        // In the rail, the whole tools set becomes one action row that opens ShowToolsMenu, and
        // only when there are tools.
        if (rail)
        {
            if (tools.Count > 0) list.Add(new SidebarAction("Tools", "\uE90F", ShowToolsMenu));
        }
        else
        {
            // Open sidebar: each tool group gets a header that collapses like a bot section, keyed
            // in the same collapsed set.
            foreach (var group in SidebarToolGroups.Partition(tools))
            {
                var collapsed = hub.Bots.Device.Collapsed.Contains(group.Key);
                list.Add(new SidebarHeader(group.Title, group.Key, collapsed, null));
                if (!collapsed)
                    list.AddRange(group.PlaceIds.Select(id => new SidebarPlace(Places.Get(id), true)));
            }
        }
        return list;
    }

    // Every row that is selectable in the main pane.
    static string? KeyOf(SidebarItem item) => item switch
    {
        SidebarBot bot => $"bot:{bot.Bot.Id}",
        SidebarRoom room => BotListHead.RoomKey(room.Room.Id),
        SidebarPlace place => $"place:{place.Place.Id}",
        SidebarChat chat => $"chat:{chat.Chat.Profile}/{chat.Chat.Id}",
        _ => null,
    };

    /// <summary>
    /// Both re-run Rebuild on every change; the row diff keeps unchanged rows.
    /// </summary>
    void OnWorkingRing() => Rebuild();
    void OnDensity() => Rebuild();

    // The bot chats style changes how rows look: rebuild every row.
    void OnBotChatsStyleChanged()
    {
        // Checked before queuing and again inside the queued work, because the page can detach or
        // the app start quitting in between.
        if (_detached || AppShutdown.Stopping) return;
        DispatcherQueue.TryEnqueue(() =>
        {
            if (_detached || AppShutdown.Stopping) return;
            // Clearing the mode signature forces a full rebuild: the style changes how rows look
            // even where their signatures match.
            _lastModeSignature = null;
            Rebuild();
        });
    }

    void OnShellSurfaceChanged()
    {
        // Same double check as the other store handlers.
        if (_detached || AppShutdown.Stopping) return;
        DispatcherQueue.TryEnqueue(() =>
        {
            if (_detached || AppShutdown.Stopping) return;
            RestyleShellSurface();
        });
    }

    /// <summary>
    /// Restyles the canvas, the sidebar and each row in place, without rebuilding the sidebar rows.
    /// </summary>
    void RestyleShellSurface()
    {
        // Restyles the existing containers only; no row is rebuilt.
        if (_detached || AppShutdown.Stopping) return;
        var canvasBrush = BackdropPainter.CreateBrush(BackdropPlace.Chats);
        GlassShell.StyleCanvas(CanvasBorder, canvasBrush, CanvasShadowReceiver);
        GlassShell.StyleSidebar(SidebarPane);
        foreach (var row in _sidebarRows)
        {
            // Divider rows are skipped; every other row has its selection shape redrawn.
            if ((row.Tag as SidebarItem) is not SidebarDivider)
                SelectionMark.Shape(row);
        }
        _workspaceBar.Recolor(); // tab colors are set in code
    }

    void OnSidebarChanged()
    {
        // Returns before queuing as well as inside, so a dead subscription does nothing.
        if (_detached || AppShutdown.Stopping) return; // a later window's store firing through this dead subscription
        DispatcherQueue.TryEnqueue(() =>
        {
            // This page was detached or the app is quitting by the time this runs: leave the layout alone.
            if (_detached || AppShutdown.Stopping) return;
            // Reloaded from disk because the change may have been saved by another window or the
            // settings pages.
            _layout = SidebarLayout.Load(_disk);
            Rebuild();
        });
    }

    // Everything that changes which rows are shown or how every row looks.
    string ModeSignature(bool rail) => $"{(rail ? 'R' : 'O')}|{(_layout.RailNamed ? 'N' : 'C')}|" +
        $"{(ThemeService.State.Compact ? '1' : '0')}|{(WorkingRing.IsOn ? '1' : '0')}";

    // One row's own changes, from its item: a changed signature rebuilds that row alone.
    static string RowSignature(SidebarItem item, bool rail) => item switch
    {
        SidebarHeader h => $"H|{h.Key}|{h.Title}|{(h.Collapsed ? '1' : '0')}|{h.SectionId}",
        SidebarBot b => BotRowSignature(b, rail),
        SidebarRoom r => $"R|{r.Room.Id}|{r.Room.Name}|{BotListRooms.Status(r.Room)}|{(r.Room.Unread ? '1' : '0')}|{(r.Room.Muted ? '1' : '0')}|{(r.Room.Hidden ? '1' : '0')}|{(int)BotListRooms.Mark(r.Room)}|{(int)r.Block}|{r.SectionId}",
        SidebarChat c => $"C|{c.Chat.Profile}/{c.Chat.Id}|{c.Chat.Title}|{SessionRowWords.StatusWords(c.Chat.Status, c.Chat.Step) ?? ListTime.Format(c.Chat.LastActive)}|{(c.Chat.Unread ? '1' : '0')}|{(WorkingRing.ShowsChatRing(c.Chat, WorkingRing.IsOn) ? '1' : '0')}|{(c.Last ? '1' : '0')}|{(c.First ? '1' : '0')}|{(c.ShowsPin ? '1' : '0')}",
        SidebarMore m => $"M|{m.Bot}|{m.Count}|{(m.First ? '1' : '0')}",
        SidebarPlace p => $"P|{p.Place.Id}|{p.Title}|{(p.IsTool ? '1' : '0')}|{p.Place.BadgeAccessibility?.Invoke() ?? p.Count}",
        SidebarAction a => $"A|{a.Title}|{a.Glyph}",
        _ => "D",
    };

    /// <summary>
    /// Joins every value a bot row displays, including avatar and revision numbers, so any change
    /// to them changes the string and gets the row rebuilt; equal strings keep the existing
    /// container.
    /// </summary>
    static string BotRowSignature(SidebarBot b, bool rail)
    {
        var (second, time, tone) = BotList.SecondLine(b.Bot);
        return $"B|{b.Bot.Id}|{b.Bot.Name}|{(int)BotList.StatusOf(b.Bot)}|{second}|{time}|{(int)tone}|" +
               $"{(BotList.ShowsUnread(b.Bot) ? '1' : '0')}|{(b.Muted ? '1' : '0')}|{(b.Bot.Hidden ? '1' : '0')}|" +
               $"{(BotList.RowShowsSpinner(b.Bot) ? '1' : '0')}|{(int)BotList.FaceBadgeOf(b.Bot, rail, WorkingRing.IsOn, true)}|" +
               $"{(b.Bot.Model.HasAvatar ? '1' : '0')}|{b.Bot.Model.HeadRevision}|{b.Bot.Model.BotsRevision}|{(int)b.Block}|{b.SectionId}";
    }

    /// <summary>
    /// Makes one row container and decides whether it can be dragged and which rows get a
    /// right-click menu.
    /// </summary>
    ListViewItem MakeContainer(SidebarItem item, bool rail)
    {
        // The row view is built for the rail state and the rail's named look.
        var container = SidebarRowView.Make(item, rail, _layout.RailNamed);
        // Bots move between sections; shown places (not tools, not in the rail) re-slot.
        container.CanDrag = item is SidebarBot || (item is SidebarPlace place && !rail && !place.IsTool);

        // Right-click menus.
        if (item is not SidebarDivider and not SidebarAction && (item is not SidebarRoom || ShellExtensions.RoomMenu != null))
        {
            // The menu is filled when it opens, so it shows the state at right-click time rather
            // than at build time.
            var menu = new MenuFlyout();
            menu.Opening += (_, _) => FillMenu(menu, item);
            container.ContextFlyout = menu;
        }
        return container;
    }

    // Reconcile the displayed rows against the current model without rebuilding the collection.
    void Rebuild()
    {
        // No row is built without a hub, after detach or while quitting.
        if (_hub == null || _detached || AppShutdown.Stopping) return; // never built interactive content with no hub
        var rail = Rail;
        var items = Items();
        var modeSignature = ModeSignature(rail);
        var rowSignatures = items.Select(item => RowSignature(item, rail)).ToList();
        var modeChanged = modeSignature != _lastModeSignature;
        if (!modeChanged && rowSignatures.Count == _lastRowSignatures.Count &&
            rowSignatures.SequenceEqual(_lastRowSignatures))
        {
            // Nothing changed: only the loader, the workspace bar and the first open are refreshed.
            ListLoading.IsActive = !_hub.Bots.HasRoster;
            // Even when no row changed, the tab bar and the first automatic open are still
            // refreshed.
            SyncWorkspaceBar();
            TryAutoOpenFirstBot();
            return;
        }

        // Re-points the list at the collection if something else replaced its ItemsSource.
        if (!ReferenceEquals(Sidebar.ItemsSource, _sidebarRows)) Sidebar.ItemsSource = _sidebarRows;
        var replaced = 0;
        // A full rebuild when the mode changed or nothing is built yet.
        if (modeChanged || _sidebarRows.Count == 0)
        {
            _sidebarRows.Clear();
            foreach (var item in items) _sidebarRows.Add(MakeContainer(item, rail));
            replaced = items.Count;
        }
        else
        {
            // Positional diff: with 10 old rows and 12 new, where only row 3 differs, row 3 is
            // replaced and two rows are appended, so replaced is 3; with 8 new rows the last two
            // are removed instead.
            var shared = Math.Min(_sidebarRows.Count, items.Count);
            for (var i = 0; i < shared; i++)
                if (_lastRowSignatures[i] != rowSignatures[i]) { _sidebarRows[i] = MakeContainer(items[i], rail); replaced++; }
            while (_sidebarRows.Count > items.Count) { _sidebarRows.RemoveAt(_sidebarRows.Count - 1); replaced++; }
            for (var i = _sidebarRows.Count; i < items.Count; i++) { _sidebarRows.Add(MakeContainer(items[i], rail)); replaced++; }
        }
        // The new signatures are stored only after the containers match them.
        _lastModeSignature = modeSignature;
        _lastRowSignatures = rowSignatures;
        AppLog.Note("sidebar", $"diffed {replaced}/{items.Count} rows (modeChanged={modeChanged})");

        // Re-mark the open row. Only assign when the selected container differs: rebuilt containers
        // lose the selection, so the container is found again from the open key.
        var selectedContainer = _sidebarRows.FirstOrDefault(c => KeyOf((SidebarItem)c.Tag) is { } key && key == SelectedKey());
        // Assigning only when different avoids a selection change when the marked row is the same
        // container.
        if (!ReferenceEquals(Sidebar.SelectedItem, selectedContainer)) Sidebar.SelectedItem = selectedContainer;

        ListLoading.IsActive = !_hub.Bots.HasRoster;
        SyncWorkspaceBar();

        TryAutoOpenFirstBot();
    }

    // Once the roster is in and nothing is open, open the first bot's chat (or the destination an
    // extension picks) — once per page.
    void TryAutoOpenFirstBot()
    {
        // Runs at most once per page, only after the roster arrived and only while nothing is
        // open.
        if (_autoOpened || _hub == null || !_hub.Bots.HasRoster || _openKey != null) return;
        var first = _hub.Bots.Layout.Flat.FirstOrDefault();
        if (first == null) return;
        _autoOpened = true;
        var bots = _hub.Bots.Layout.Flat.Select(r => r.Model).ToList();
        // An extension may choose the destination from the bot list; otherwise the first bot's
        // chat opens.
        Navigator.Go(ShellExtensions.FirstDestination?.Invoke(bots) ?? new BotChatDestination(first.Model));
    }

    // The sidebar key of whatever the main pane last opened.
    string? SelectedKey() => _selectedKey;

    /// <summary>
    /// Records the selected key and selects the matching row; rows rebuilt later are re-selected
    /// from _selectedKey in Rebuild.
    /// </summary>
    void Mark(string? key)
    {
        _selectedKey = key;
        // A null key matches no row, which clears the selection.
        var item = _sidebarRows.FirstOrDefault(c => key != null && KeyOf((SidebarItem)c.Tag) == key);
        if (!ReferenceEquals(Sidebar.SelectedItem, item)) Sidebar.SelectedItem = item;
    }

    void Sidebar_ItemClick(object sender, ItemClickEventArgs e)
    {
        // The clicked item may be the container itself or its content; both lead back to the row's
        // SidebarItem.
        var item = (e.ClickedItem as ListViewItem)?.Tag as SidebarItem
                   ?? _sidebarRows.FirstOrDefault(c => ReferenceEquals(c.Content, e.ClickedItem))?.Tag as SidebarItem;
        switch (item)
        {
            // A header click flips its collapsed flag in the bot store; the store's change event
            // brings the rebuild.
            case SidebarHeader h:
                _hub?.Bots.SetCollapsed(h.Key, !h.Collapsed);
                break;
            case SidebarBot b:
                Navigator.Go(new BotChatDestination(b.Bot.Model));
                break;
            case SidebarRoom rm:
                Navigator.Go(new RoomDestination(rm.Room.Id));
                break;
            case SidebarChat c:
                _nextOrigin = "bots"; // a bot's chats begin under that bot in the sidebar
                Navigator.Go(new ChatDestination(c.Chat.Profile, c.Chat.Id, c.Chat.Title));
                break;
            case SidebarMore m:
                // The "more" row opens the sessions place filtered to that bot.
                Navigator.Open("sessions", m.Bot);
                break;
            case SidebarPlace p:
                Navigator.Open(p.Place.Id);
                break;
            case SidebarAction a:
                a.Run();
                break;
        }
    }

    // The ordered destination ids behind the numbered shortcuts, in the sidebar's order
    // (Taltedex.Core.Shell.PlaceKeys).
    internal List<string> NumberedPlaces()
    {
        // Numbering follows the sidebar: shown places, then tools, as PlaceKeys orders them.
        var infos = PlaceInfos();
        return PlaceKeys.Numbered(_layout.Shown(infos), _layout.Tools(infos));
    }

    // The numbered-place shortcuts: open the nth place.
    internal bool PickNth(int n)
    {
        // Opens the nth numbered place; returns false, leaving the key unhandled, when the number
        // has no place.
        var ids = NumberedPlaces();
        // PlaceKeys.Place maps the 1-based number to an index or null; pressing 5 with 3 places
        // returns false.
        if (PlaceKeys.Place(n - 1, ids.Count) is not {} i) return false;
        AppLog.Note("keys", "select tab");
        // Counts keyboard actions for other shell code to read.
        KeyActs++;
        // The keyboard belongs to the sidebar after a pick.
        SelectionMark.SetFocus(DesktopLook.Pane.Sidebar);
        if (ids[i] != "bots") { Navigator.Open(ids[i]); return true; }
        // "bots": the last bot-side destination, else the empty pane.
        if (_openChat != null && !_fromSessions) return true; // already on the bots side
        // Reopens the last bot-side destination; without one the pane is emptied.
        if (_botsChat is { } d) Navigator.Go(d);
        else ClosePane();
        return true;
    }

    /// <summary>
    /// Incremented by each successful place pick and chat walk.
    /// </summary>
    internal int KeyActs { get; private set; }

    // The pane's facts for the walk: chat order and the pane's state; the rule is
    // Taltedex.Core.Shell.ChatWalk.
    internal WalkFacts WalkState()
    {
        // Gathers what ChatWalk needs: the pane state, the open place, the bot and session orders,
        // whether a dialog is open and whether a focused field holds text.
        var keys = KeyState();
        // The open place: "place:Agents" → "Agents".
        var place = _openKey?.StartsWith("place:", System.StringComparison.Ordinal) == true
            ? _openKey[(_openKey.IndexOf(':') + 1)..] : null;
        // The walk's orders: bots as the sidebar lists them (hidden and collapsed ones left out)
        // and the session groups.
        IReadOnlyList<string> bots = Array.Empty<string>(), chats = Array.Empty<string>();
        // Without a hub both orders stay empty.
        if (_hub is { } hub)
        {
            var store = hub.Bots;
            bots = ChatWalk.BotOrder(
                BotList.SidebarGroups(store.Sections, store.Device.ShowHidden), store.Device.Collapsed);
            chats = ChatWalk.SessionOrder(hub.Sessions.Groups());
        }
        // An open dialog owns the keyboard.
        return new WalkFacts(keys.Pane, keys.Profile, keys.StoredId, place,
            _fromSessions, bots, chats,
            XamlRoot != null && VisualTreeHelper.GetOpenPopupsForXamlRoot(XamlRoot).Any(
                p => p.Child is ContentDialog),
            FieldHasText());
    }

    // The chord only collides with typing while a field holds text: an empty field keeps the walk,
    // a filled one lets the keystroke become typing.
    bool FieldHasText()
    {
        // No root means no focused element, so no text.
        if (XamlRoot == null) return false;
        switch (FocusManager.GetFocusedElement(XamlRoot))
        {
            case TextBox box: return box.Text.Length > 0;
            case PasswordBox box: return box.Password.Length > 0;
            // Whitespace-only rich text counts as empty here, unlike TextBox and PasswordBox where
            // any character counts.
            case RichEditBox box:
                box.TextDocument.GetText(Microsoft.UI.Text.TextGetOptions.None, out var text);
                return text.Trim().Length > 0;
            default: return false;
        }
    }

    // The next/previous chat shortcuts: the open list's neighbour opens; past the first or last
    // chat the walk ends and never wraps.
    internal bool Walk(bool forward)
    {
        // WalkKeys picks the neighbour from the facts; no hub means no target.
        var facts = WalkState();
        var target = _hub != null ? WalkKeys.Target(facts, forward) : null;
        if (target == null)
        {
            AppLog.Note("keys", forward ? "next chat: at the end" : "previous chat: at the start");
            return false;
        }
        AppLog.Note("keys", forward ? "next chat" : "previous chat");
        // In the sessions list the target is a combined key that is split into profile and id; an
        // unsplittable key declines the shortcut.
        if (WalkKeys.ListFor(facts) == WalkList.Sessions)
        {
            if (ChatWalk.SplitSessionKey(target) is not { } split) return false;
            var (profile, id) = split;
            // The title comes from the live summaries, or is empty when the chat is not among
            // them.
            var title = _hub!.Sessions.LiveSummaries()
                .FirstOrDefault(s => s.Profile == profile && s.Id == id)?.Title ?? "";
            // Marks the chat as opened from Sessions so Show sets _fromSessions.
            _nextOrigin = "sessions";
            Navigator.Go(new ChatDestination(profile, id, title));
        }
        else
        {
            // In the bot list the target is a bot id; a bot no longer in the store declines the
            // shortcut.
            if (_hub!.Bots.Bot(target) is not { } row) return false;
            _nextOrigin = "bots";
            Navigator.Go(new BotChatDestination(row.Model));
        }
        // Counted only after a navigation was started.
        KeyActs++;
        return true;
    }

    // The refresh shortcuts: the open page refreshes itself when it can, else the lists refresh.
    internal bool KeyRefresh()
    {
        // RefreshKeys decides whether the open page refreshes itself, the lists refresh, or the
        // key is declined.
        switch (RefreshKeys.Target(KeyState().Pane,
            pageRefreshes: (ContentFrame.Content as IKeyRefreshing) != null, covered: false))
        {
            case RefreshTarget.Page:
                AppLog.Note("keys", "refresh");
                ((IKeyRefreshing)ContentFrame.Content).KeyRefresh();
                return true;
            case RefreshTarget.Lists:
                AppLog.Note("keys", "refresh");
                // Refresh_Click ignores its arguments, so null is passed for the event args.
                Refresh_Click(this, null!);
                return true;
            default:
                return false;
        }
    }

    /// <summary>
    /// Rebuilt on each opening; nothing is added without a hub or actions, and bot and room menus
    /// appear only while that bot or room still exists in the stores.
    /// </summary>
    void FillMenu(MenuFlyout menu, SidebarItem item)
    {
        menu.Items.Clear();
        if (_hub == null || _actions == null) return;
        switch (item)
        {
            case SidebarBot b when _hub.Bots.Bot(b.Bot.Id) is { } row:
                _actions.FillBotMenu(menu.Items, row);
                break;
            case SidebarRoom r when _hub.Groups.Rows().FirstOrDefault(x => x.Id == r.Room.Id) is { } gr:
                ShellExtensions.RoomMenu?.Invoke(menu.Items, gr, XamlRoot);
                break;
            // Case order matters: user-section headers first, then the tools group headers, and
            // every other header gets the add menu.
            case SidebarHeader { SectionId: { } secId }:
                _actions.FillSectionMenu(menu.Items, secId);
                break;
            case SidebarHeader h when SidebarToolGroups.IsToolsHeaderKey(h.Key):
                FillSpaceMenu(menu.Items);
                break;
            case SidebarHeader:
                _actions.FillAddMenu(menu.Items);
                break;
            case SidebarChat c:
                FillChatMenu(menu.Items, c.Chat);
                break;
            case SidebarPlace p:
                FillPlaceMenu(menu.Items, p);
                break;
        }
    }

    /// <summary>
    /// Builds a menu item that runs the action on click; the enabled state is fixed when the menu
    /// is built.
    /// </summary>
    static MenuFlyoutItem Item(string text, string glyph, Action run, bool enabled = true)
    {
        var item = new MenuFlyoutItem { Text = text, Icon = new FontIcon { Glyph = glyph }, IsEnabled = enabled };
        item.Click += (_, _) => run();
        return item;
    }

    // A place's own menu: Move Up/Down and Remove for a shown place (SidebarLayout.CanRemove
    // decides), Move to Places otherwise, then the Add to Sidebar menu.
    void FillPlaceMenu(IList<MenuFlyoutItemBase> items, SidebarPlace p)
    {
        // Shown places get Move Up/Down and maybe Remove; a tool place gets Move to Places
        // instead.
        var infos = PlaceInfos();
        if (_layout.Shown(infos).Contains(p.Place.Id))
        {
            // Each action changes the layout and saves it; the move items are disabled where the
            // layout says the place cannot move that way.
            items.Add(Item("Move Up", "\uE70E", () => { _layout.Move(p.Place.Id, -1, infos); SaveLayout(); },
                _layout.CanMove(p.Place.Id, -1, infos)));
            items.Add(Item("Move Down", "\uE70D", () => { _layout.Move(p.Place.Id, 1, infos); SaveLayout(); },
                _layout.CanMove(p.Place.Id, 1, infos)));
            if (_layout.CanRemove(p.Place.Id, infos))
            {
                items.Add(new MenuFlyoutSeparator());
                items.Add(Item("Remove from Sidebar", "\uE738", () => { _layout.Remove(p.Place.Id, infos); SaveLayout(); }));
            }
        }
        else
        {
            // Adding a tool moves it among the shown places.
            items.Add(Item("Move to Places", "\uE8CB", () => { _layout.Add(p.Place.Id, infos); SaveLayout(); }));
        }
        items.Add(new MenuFlyoutSeparator());
        FillSpaceMenu(items);
    }

    // The "Add to Sidebar" submenu — one flyout for both surfaces (Taltedex.Core.Shell.SidebarLayout.Addable is the list).
    void FillSpaceMenu(IList<MenuFlyoutItemBase> items)
    {
        var infos = PlaceInfos();
        // The layout decides which places can still be added.
        var addable = _layout.Addable(infos);
        if (addable.Count == 0)
        {
            // With nothing to add the entry stays, disabled, so the menu keeps its shape.
            items.Add(Item("Add to Sidebar", "\uE710", () => { }, enabled: false));
        }
        else
        {
            var addMenu = new MenuFlyoutSubItem { Text = "Add to Sidebar", Icon = new FontIcon { Glyph = "\uE710" } };
            foreach (var info in addable)
                addMenu.Items.Add(Item(info.Title, Places.Get(info.Id).Glyph, () => { _layout.Add(info.Id, infos); SaveLayout(); }));
            items.Add(addMenu);
        }
        items.Add(new MenuFlyoutSeparator());
        // Opens the sidebar page of Settings.
        items.Add(Item("Sidebar Settings…", "\uE713", () => SettingsWindows.Show("sidebar")));
    }

    // A chat row's menu: Pin, Mark Read/Unread, Archive.
    void FillChatMenu(IList<MenuFlyoutItemBase> items, SessionSummary chat)
    {
        // The hub is known to be set here because FillMenu returns early without it.
        var store = _hub!.Sessions;
        items.Add(Item(chat.Pinned ? "Unpin" : "Pin", chat.Pinned ? "\uE77A" : "\uE718",
            // A refused write shows a prompt; the row keeps its place.
            () => _ = Prompts.RunAsync(XamlRoot, chat.Pinned ? "Couldn’t Unpin Chat" : "Couldn’t Pin Chat", () => store.SetPinnedAsync(chat, !chat.Pinned))));
        items.Add(Item(chat.Unread ? "Mark Read" : "Mark Unread", chat.Unread ? "\uE8C3" : "\uE715",
            () => _ = Prompts.RunAsync(XamlRoot, chat.Unread ? "Couldn’t Mark Chat Read" : "Couldn’t Mark Chat Unread", () => store.SetUnreadAsync(chat, !chat.Unread))));
        items.Add(new MenuFlyoutSeparator());
        // The archive runs without being awaited; ArchiveFromSidebarAsync shows its own failure
        // prompt.
        items.Add(Item("Archive", "\uE7B8", () => _ = ArchiveFromSidebarAsync(store, chat)));
    }

    // A refused write keeps the chat in place; only a real archive offers Undo.
    async Task ArchiveFromSidebarAsync(SessionStore store, SessionSummary chat)
    {
        // A refused archive returns before any other change, so nothing is closed and no Undo is
        // offered.
        if (!await Prompts.RunAsync(XamlRoot, "Couldn’t Archive Chat", () => store.SetArchivedAsync(chat, true)))
            return;
        // The pane closes only when the archived chat is the one open in it.
        if (_openChat?.StoredId == chat.Id && _openChat.Profile == chat.Profile)
            ClosePane();
        // The Undo pill sits in the pane's pill host and is given a route that can undo this
        // archive.
        UndoPill.Show(PillHost, ChatKeys.ArchivedLabel(chat.Title), "Find it in Filter and Sort › Show › Archived.",
            Features.Sessions.ArchiveUndoRoute.For(() => XamlRoot, store, chat));
    }

    /// <summary>
    /// Builds the add flyout fresh on each click and shows it at the button.
    /// </summary>
    void Add_Click(object sender, RoutedEventArgs e)
    {
        if (_actions == null) return;
        var menu = new MenuFlyout();
        _actions.FillAddMenu(menu.Items);
        // One add flyout carries both surfaces: groups first, destinations after a separator.
        menu.Items.Add(new MenuFlyoutSeparator());
        FillSpaceMenu(menu.Items);
        menu.ShowAt((FrameworkElement)sender);
    }

    // The rail has no Tools section: its Tools row opens the tool groups as a flyout.
    void ShowToolsMenu()
    {
        var menu = new MenuFlyout();
        var groups = SidebarToolGroups.Partition(_layout.Tools(PlaceInfos()));
        // A separator goes between each tool group in the flyout.
        for (var g = 0; g < groups.Count; g++)
        {
            if (g > 0) menu.Items.Add(new MenuFlyoutSeparator());
            foreach (var id in groups[g].PlaceIds)
            {
                var place = Places.Get(id);
                menu.Items.Add(Item(place.Title, place.Glyph, () => Navigator.Open(place.Id)));
            }
        }
        // The “Tools” action row, whichever ordering the section has.
        if (_sidebarRows.FirstOrDefault(r => (r.Tag as SidebarAction)?.Title == "Tools") is { } row)
            menu.ShowAt(row);
    }

    /// <summary>
    /// Saves, rebuilds this page, then notifies the other listeners; the notice also reaches this
    /// page's OnSidebarChanged, which reloads and rebuilds again, and the row diff keeps that
    /// second pass small.
    /// </summary>
    void SaveLayout()
    {
        _layout.Save(_disk);
        Rebuild();
        SidebarLayout.NotifyChanged();
    }

    // Drag to reorder: bots move between sections, places re-slot (Taltedex.Core.Shell.SidebarLayout).
    void Sidebar_DragItemsStarting(object sender, DragItemsStartingEventArgs e)
    {
        // Only the first dragged container counts.
        _dragged = (e.Items.FirstOrDefault() as ListViewItem)?.Tag as SidebarItem;
        // Only bot and place rows drag.
        if (_dragged is not (SidebarBot or SidebarPlace))
        {
            e.Cancel = true;
            return;
        }
        // A text payload marks the drag; DragOver accepts a move only while _dragged is set, which
        // only this list's drag start does.
        e.Data.SetText("ixdazo-sidebar");
        e.Data.RequestedOperation = DataPackageOperation.Move;
    }

    void Sidebar_DragOver(object sender, DragEventArgs e)
    {
        e.AcceptedOperation = _dragged != null ? DataPackageOperation.Move : DataPackageOperation.None;
    }

    // A destination slots onto the row it lands on, except the tools-header row which moves it to the end (SidebarLayout.MoveBefore).
    void Sidebar_Drop(object sender, DragEventArgs e)
    {
        // Cleared first so a drop that returns early leaves no stale drag behind.
        var dragged = _dragged;
        _dragged = null;
        if (dragged == null || _hub == null || _actions == null) return;
        // Finds the row under the drop point in list coordinates.
        var target = RowAt(e.GetPosition(Sidebar));
        if (dragged is SidebarPlace place)
        {
            var infos = PlaceInfos();
            var shown = _layout.Shown(infos);
            // A drop on a shown place slots in before it; any other target gives a null anchor.
            var anchor = target is SidebarPlace sp && shown.Contains(sp.Place.Id) ? sp.Place.Id : null;
            // Only drops on a place, on empty space or on a tools-group header move a place; other
            // targets leave it where it is.
            if (target is SidebarPlace or null || (target is SidebarHeader th && SidebarToolGroups.IsToolsHeaderKey(th.Key)))
            {
                _layout.MoveBefore(place.Place.Id, anchor, infos);
                SaveLayout();
            }
            return;
        }
        if (dragged is not SidebarBot bot) return;

        var row = bot.Bot;
        switch (target)
        {
            // Dropped on a user section's header: the bot moves into that section.
            case SidebarHeader h when h.SectionId is { } secId:
                _actions.Move(row, secId);
                break;
            case SidebarBot b:
                switch (b.Block)
                {
                    case BotBlock.User when b.SectionId is { } dest && dest != bot.SectionId:
                        _actions.Move(row, dest);
                        break;
                    case BotBlock.User:
                        // Already in that section — a no-op.
                        break;
                    case BotBlock.Pinned when !row.Pinned:
                        _actions.Pin(row, true);
                        break;
                    case BotBlock.Pinned:
                        // Already pinned — a no-op here too.
                        break;
                    case BotBlock.Unassigned:
                        // Dropped on an ungrouped row: out of the section. A no-op if it already is.
                        if (bot.Block == BotBlock.User) _actions.Move(row, null);
                        break;
                }
                break;
        }
    }

    /// <summary>
    /// Walks the containers in order and returns the first whose vertical span holds the point: a
    /// row with top 120 and height 36 covers 120 ≤ y &lt; 156. Returns null in gaps and below the
    /// last row.
    /// </summary>
    SidebarItem? RowAt(Windows.Foundation.Point point)
    {
        foreach (var container in _sidebarRows)
        {
            var top = container.TransformToVisual(Sidebar).TransformPoint(new Windows.Foundation.Point(0, 0)).Y;
            if (point.Y >= top && point.Y < top + container.ActualHeight) return container.Tag as SidebarItem;
        }
        return null;
    }

    void Fold_Click(object sender, RoutedEventArgs e) => ToggleFold();

    // The fold button and its shortcut: a narrow window toggles the open column over the chat;
    // otherwise the column collapses to the rail or opens again (saved in the layout).
    void ToggleFold()
    {
        // With the list hidden, folding brings it back first.
        if (_listHidden)
        {
            // With the list hidden, the fold button only shows the list again and does nothing
            // else.
            _listHidden = false;
            ApplyWidth();
            SyncWorkspaceBar();
            return;
        }
        // Narrow window with an open layout: the column toggles over the chat without saving;
        // otherwise the collapsed setting flips and is saved.
        if (_narrow && !_layout.Collapsed) _openedWhileNarrow = !_openedWhileNarrow;
        else { _layout.Collapsed = !_layout.Collapsed; _layout.Save(_disk); }
        ApplyWidth();
        Rebuild();
    }

    // The list can be hidden only while a chat is open (or shown again once hidden).
    bool CanToggleList => _openChat != null || _listHidden;

    // Hide the whole list column so the chat spans the window, or show it again.
    // Returns whether the chord was answered.
    bool ToggleList()
    {
        // Declines, leaving the chord unhandled, when nothing is open and the list is not hidden.
        if (!CanToggleList) return false;
        _listHidden = !_listHidden;
        ApplyWidth();
        SyncWorkspaceBar();
        return true;
    }

    void ApplyWidth()
    {
        // List gone: zero width, no Grip — the main pane occupies the whole window.
        if (_listHidden)
        {
            // Hidden list: zero width and no sidebar or grip, so the pane fills the window.
            SidebarColumn.Width = new GridLength(0);
            SidebarPane.Visibility = Visibility.Collapsed;
            Grip.Visibility = Visibility.Collapsed;
            return;
        }
        SidebarPane.Visibility = Visibility.Visible;
        Grip.Visibility = Visibility.Visible;
        var rail = Rail;
        // The rail takes the layout's rail width; the open column is clamped against the current
        // page width.
        SidebarColumn.Width = new GridLength(rail
            ? _layout.RailWidth
            : SidebarLayout.ClampOpen(_layout.OpenWidth, ActualWidth, OpenWindowFloor));
        if (_toolsRail != rail)
        {
            // ToolsHost lives outside the sidebar list: it is rebuilt only when the rail flips.
            _toolsRail = rail;
            // The tools host gets both a find-apps and an add-more action.
            ToolsHost.Content = SidebarTools.Build(rail,
                openQuickly: ShowOpenQuickly, newChat: () => NewChat_Click(null!, null!));
        }
        // The rail hides the gateway footer and the add button and lays the foot buttons out in a
        // row.
        GatewayFootHost.Visibility = rail ? Visibility.Collapsed : Visibility.Visible;
        FootButtons.Orientation = rail ? Orientation.Horizontal : Orientation.Vertical;
        // The add button only shows in the open sidebar.
        AddButton.Visibility = rail ? Visibility.Collapsed : Visibility.Visible;
        // Rail: one row of foot buttons with the fold among them; open: the fold sits at the foot's left edge.
        Foot.ColumnDefinitions[0].Width = GridLength.Auto;
        Grid.SetColumn(FootButtons, rail ? 0 : 2);
        Grid.SetRow(FoldButton, 0);
        FoldButton.Visibility = Visibility.Visible;
        SidebarPane.Padding = rail ? new Thickness(4, 0, 4, 8) : new Thickness(8, 0, 6, 8);
        ToolTipService.SetToolTip(FoldButton, rail ? "Show Sidebar (Ctrl+Shift+S)" : "Hide Sidebar (Ctrl+Shift+S)");
        AutomationProperties.SetName(FoldButton, rail ? "Show Sidebar" : "Hide Sidebar");
        if (rail)
        {
            // The fold button moves between the foot grid and the button panel; the parent checks
            // make repeated calls leave it where it already is.
            if (FoldButton.Parent is Grid) { Foot.Children.Remove(FoldButton); FootButtons.Children.Add(FoldButton); }
        }
        else if (FoldButton.Parent is StackPanel packed)
        {
            packed.Children.Remove(FoldButton);
            Foot.Children.Insert(0, FoldButton);
            Grid.SetColumn(FoldButton, 0);
        }
    }

    void Page_SizeChanged(object sender, SizeChangedEventArgs e)
    {
        // SidebarLayout decides whether the new width is narrow.
        var narrow = SidebarLayout.NarrowWindow(e.NewSize.Width, OpenWindowFloor);
        if (narrow == _narrow)
        {
            // Same band: an open column re-clamps to the new width.
            if (!Rail) ApplyWidth();
            return;
        }
        _narrow = narrow;
        // Leaving the narrow band drops the reopen, so the next narrow window starts as a rail
        // again.
        if (!narrow) _openedWhileNarrow = false;
        ApplyWidth();
        Rebuild();
    }

    void Grip_PointerPressed(object sender, PointerRoutedEventArgs e)
    {
        // Captured — the pointer leaving the grip keeps driving the drag.
        _gripping = Grip.CapturePointer(e.Pointer);
        // Start position is read in page coordinates, the same ones PointerMoved uses.
        _gripStartX = e.GetCurrentPoint(this).Position.X;
        _gripStartWidth = SidebarColumn.ActualWidth;
        e.Handled = true;
    }

    void Grip_PointerMoved(object sender, PointerRoutedEventArgs e)
    {
        if (!_gripping) return;
        // Start width 260 at X 400 with the pointer at 450 gives 310, then the clamp.
        var width = _gripStartWidth + (e.GetCurrentPoint(this).Position.X - _gripStartX);
        // A rail drags between 78 and 140; an open column goes through ClampOpen against the page
        // width.
        SidebarColumn.Width = new GridLength(Rail
            ? Math.Clamp(width, 78, 140)
            : SidebarLayout.ClampOpen(width, ActualWidth, OpenWindowFloor));
        e.Handled = true;
    }

    void Grip_PointerReleased(object sender, PointerRoutedEventArgs e)
    {
        // Releasing capture may also raise capture-lost; EndGrip's flag makes the second call do
        // nothing.
        Grip.ReleasePointerCapture(e.Pointer);
        EndGrip();
    }

    /// <summary>
    /// Capture lost ends the drag like a release does.
    /// </summary>
    void Grip_PointerCaptureLost(object sender, PointerRoutedEventArgs e) => EndGrip();

    void EndGrip()
    {
        // Runs once per drag; later calls return.
        if (!_gripping) return;
        _gripping = false;
        if (Rail)
        {
            // Settling into a collapsed column remembers its design: drag out wide and it keeps the
            // named look, drag in narrow and it keeps the compact chips (SidebarLayout.SettleRail).
            var (width, named) = SidebarLayout.SettleRail(SidebarColumn.ActualWidth);
            // In the rail only the named look is kept from the settled width.
            _layout.RailNamed = named;
        }
        else _layout.OpenWidth = SidebarLayout.ClampOpen(SidebarColumn.ActualWidth, ActualWidth, OpenWindowFloor);
        // The result is saved, then ApplyWidth resets the column from the saved values.
        _layout.Save(_disk);
        ApplyWidth(); // snap back into the named band
        Rebuild();
    }

    #endregion

    #region Navigation

    /// <summary>
    /// Opens a destination in the pane. As an async void handler it catches every exception itself;
    /// each call takes a new generation, and a bot chat whose await finishes after a later call
    /// started stops there.
    /// </summary>
    async void Show(Destination d)
    {
        if (_client == null || _hub == null) return;
        // Clicking bot A and then bot B during A's wait gives A generation 5 and B 6; when A's
        // wait ends, 5 ≠ 6, so A stands down.
        var generation = ++_navGeneration;
        EndWaking(d); // whatever opens next takes over from a preloading chat's wake
        App.Window?.DismissToolTips();
        try
        {
            switch (d)
            {
                case BotChatDestination botChat:
                    var bot = botChat.Bot;
                    // A bot chat is always the bots side, so the origin hint is dropped and this
                    // becomes the "bots" place's destination.
                    _nextOrigin = null;
                    _fromSessions = false;
                    _botsChat = d;
                    // The row is marked before the wait, so the sidebar follows the click at once.
                    Mark($"bot:{bot.Name}");
                    _hub.Bots.VisibleBot = bot.Name;
                    _hub.Sessions.Selected = null; // a bot chat is not a selected session
                    var bots = _hub.Bots;
                    // Marks the bot as opening and remembers it in _wakingBot; every path below
                    // clears both.
                    bots.NoteBotOpening(bot.Name, true);
                    _wakingBot = bot.Name;
                    try
                    {
                        var chatId = await bots.BotChatIdAsync(bot.Name);
                        // Cleared only when still this bot; EndWaking may already have handed it
                        // to a newer destination.
                        if (_wakingBot == bot.Name) _wakingBot = null;
                        if (generation != _navGeneration || _detached || AppShutdown.Stopping)
                        {
                            bots.NoteBotOpening(bot.Name, false);
                            break;
                        }
                        // OpenChat returns false when the same chat is already open, so no page
                        // load follows to end the opening state.
                        if (!OpenChat(new(bot.Name, chatId, bot.DisplayName), botChat: true))
                            // Opening while already on this bot loads nothing, so nothing is waking.
                            bots.NoteBotOpening(bot.Name, false);
                        bots.MarkRead(bot.Name); // opening the bot chat reads it
                        // A bot chat's tab uses the bot name as both profile and id.
                        RecordWorkspaceOpen(
                            new(WorkspaceTabKind.Bot, bot.Name, bot.Name, bot.DisplayName),
                            new WorkspaceBotNav(bot.Name));
                    }
                    catch (Exception e) when (e is GatewayException or Taltedex.Core.BotPages.BotWriteException)
                    {
                        if (_wakingBot == bot.Name) _wakingBot = null;
                        bots.NoteBotOpening(bot.Name, false);
                        if (generation != _navGeneration || _detached || AppShutdown.Stopping) break;
                        AppLog.Note("open", "bot chat failed");
                        // A busy gateway gets its own message; any other listed failure gets a
                        // generic one.
                        if (RosterRules.IsGatewayBusy(e))
                            ShowMessage("Your gateway is busy", $"Couldn’t open {bot.DisplayName}’s chat in time. Try again in a moment.");
                        else ShowMessage($"Could not open {bot.DisplayName}’s chat", "Try again.");
                    }
                    break;

                case ChatDestination chat:
                    // The chat counts as from Sessions when the hint says so, or with no hint
                    // while the sessions place is open.
                    _fromSessions = _nextOrigin == "sessions" || (_nextOrigin == null && _openKey == "place:sessions");
                    _nextOrigin = null;
                    // Only chats not from Sessions become the "bots" place's destination.
                    if (!_fromSessions) _botsChat = d;
                    Mark($"chat:{chat.Profile}/{chat.StoredId}");
                    _hub.Bots.VisibleBot = null; // the chat's own bot chat is not open as this window
                    // The session store is told which chat is selected by profile and id.
                    _hub.Sessions.Selected = (chat.Profile, chat.StoredId);
                    OpenChat(chat); // no preload, no mark read here
                    _hub.Sessions.OpenedAsync(chat.Profile, chat.StoredId);
                    var liveTitle = _hub.Sessions.LiveSummaries()
                        .FirstOrDefault(s => s.Profile == chat.Profile && s.Id == chat.StoredId)?.Title;
                    // The tab title prefers the live title, then the destination's title, then
                    // "Chat".
                    RecordWorkspaceOpen(
                        new(WorkspaceTabKind.Session, chat.Profile, chat.StoredId,
                            !string.IsNullOrWhiteSpace(liveTitle) ? liveTitle! : (!string.IsNullOrWhiteSpace(chat.Title) ? chat.Title : "Chat")),
                        new WorkspaceSessionNav(chat.Profile, chat.StoredId));
                    break;

                case RoomDestination room:
                    _nextOrigin = null; _fromSessions = false; _botsChat = d;
                    var roomKey = BotListHead.RoomKey(room.Key);
                    Mark(roomKey);
                    _hub.Bots.VisibleBot = null;
                    _hub.Sessions.Selected = null;
                    // A room is not a chat, so every chat verb sees nothing open.
                    _openChat = null;
                    ContentPlaceholder.Visibility = Visibility.Collapsed;
                    // The same room already showing keeps its page; history and bar still update.
                    if (_openKey == roomKey && GroupRoomPage.Current?.RoomKey == room.Key)
                    {
                        // The same room's page stays as it is (composer text and all).
                        if (!_navigatingHistory) _history.Record(new WorkspaceRoomNav(room.Key));
                        SyncWorkspaceBar();
                        break;
                    }
                    // Set before navigating so OpenChat and the bar see the room as open.
                    _openKey = roomKey;
                    ContentFrame.Navigate(typeof(GroupRoomPage), new GroupRoomPage.Args(room.Key),
                        new SuppressNavigationTransitionInfo());
                    // The frame's own back stack is cleared after each navigation; back/forward
                    // lives in WorkspaceHistory.
                    ContentFrame.BackStack.Clear();
                    if (!_navigatingHistory) _history.Record(new WorkspaceRoomNav(room.Key));
                    SyncWorkspaceBar();
                    break;

                // A place opens its own page type with its argument.
                case PlaceDestination placeArg:
                    var place = Places.Get(placeArg.PlaceId);
                    Mark($"place:{placeArg.PlaceId}");
                    _hub.Bots.VisibleBot = null;
                    _openKey = $"place:{placeArg.PlaceId}";
                    _openChat = null;
                    ContentPlaceholder.Visibility = Visibility.Collapsed;
                    // A page that throws while opening is replaced by PlaceholderPage, which is
                    // given the exception.
                    try { ContentFrame.Navigate(place.Page, new PlaceArgs(place, placeArg.Argument), new SuppressNavigationTransitionInfo()); }
                    catch (Exception e)
                    {
                        AppLog.Note("shell", $"couldn't open {placeArg.PlaceId}: {e}");
                        ContentFrame.Navigate(typeof(PlaceholderPage), new PlaceArgs(place, e), new SuppressNavigationTransitionInfo());
                    }
                    ContentFrame.BackStack.Clear();
                    // The argument is recorded only when it is a string; other arguments are
                    // recorded as null.
                    if (!_navigatingHistory) _history.Record(new WorkspacePlaceNav(placeArg.PlaceId, placeArg.Argument as string));
                    SyncWorkspaceBar();
                    break;
            }
        }
        catch (Exception e) { AppLog.Error("shell", e); }
    }

    // The open-chat record every chat-shaped verb reads (close, archive, refresh, walk).
    // Returns whether a new chat page was opened.
    bool OpenChat(ChatDestination chat, bool botChat = false)
    {
        // Sets the open-chat record even when the chat page stays, so the verbs follow the latest
        // destination.
        var key = $"chat:{chat.Profile}/{chat.StoredId}";
        _openChat = chat;
        _openIsBotChat = botChat;
        ContentPlaceholder.Visibility = Visibility.Collapsed;
        // The same key keeps the existing page and its state, and returns false.
        if (key == _openKey) return false;
        _openKey = key;
        ContentFrame.Navigate(typeof(ChatPage),
            new ChatPage.Args(chat.Profile, chat.StoredId, chat.Title, chat.Draft, botChat),
            new SuppressNavigationTransitionInfo());
        ContentFrame.BackStack.Clear();
        return true;
    }

    // Leaving for `next` (null: the pane is closing): whatever a chat was waking up for it stands down.
    void EndWaking(Destination? next)
    {
        // With "A" waking: a bot-chat destination for "A" keeps it; any other destination, or
        // null, clears it and ends the opening state.
        if (_wakingBot is { } bot && (next as BotChatDestination)?.Bot?.Name != bot)
        {
            _wakingBot = null;
            _hub?.Bots.NoteBotOpening(bot, false);
        }
    }

    /// <summary>
    /// Shows a title and text in the placeholder over the pane.
    /// </summary>
    void ShowMessage(string title, string text)
    {
        PlaceholderTitle.Text = title;
        PlaceholderText.Text = text;
        ContentPlaceholder.Visibility = Visibility.Visible;
    }

    /// <summary>
    /// Connection changes arrive off the UI thread; the bar and dot update on the dispatcher.
    /// </summary>
    void OnConnection(Taltedex.Core.Rpc.ConnectionState state)
    {
        if (_detached || AppShutdown.Stopping) return;
        DispatcherQueue.TryEnqueue(() =>
        {
            if (_detached || AppShutdown.Stopping) return;
            // An ending connection goes the same way as an ended session.
            if (state == Taltedex.Core.Rpc.ConnectionState.SignedOut) OnEnded();
            else if (_notice == null)
            {
                // The bar shows only while connecting or reconnecting; reconnecting is a warning,
                // connecting informational.
                ConnectionBar.IsOpen = state == Taltedex.Core.Rpc.ConnectionState.Offline ||
                                       state == Taltedex.Core.Rpc.ConnectionState.Connecting;
                ConnectionBar.Severity = state == Taltedex.Core.Rpc.ConnectionState.Offline
                    ? InfoBarSeverity.Warning : InfoBarSeverity.Informational;
                ConnectionBar.Message = state == Taltedex.Core.Rpc.ConnectionState.Offline
                    ? "Can't reach your gateway. Trying again…" : "Connecting…";
                // Connected shows green, reconnecting caution, any other state neutral.
                ConnectionDot.Fill = ThemeBrushes.Get(state switch
                {
                    Taltedex.Core.Rpc.ConnectionState.Open => "SystemFillColorSuccessBrush",
                    Taltedex.Core.Rpc.ConnectionState.Offline => "SystemFillColorCautionBrush",
                    _ => "SystemFillColorNeutralBrush",
                });
            }
        });
    }

    void OnEnded()
    {
        if (_detached || AppShutdown.Stopping) return;
        // The handler is async, so sign-out awaits on the UI thread.
        DispatcherQueue.TryEnqueue(async () =>
        {
            // The same (discarded) window's later signal — its client was already stopped.
            if (_detached || AppShutdown.Stopping) return;
            // The hub stops before either path, so no list work continues for the ended session.
            _hub?.Stop();
            // An extension may own the ended session; otherwise sign out and back to sign-in with a notice.
            if (ShellExtensions.SessionEnded is { } ended) ended();
            else
            {
                // Signs out before the sign-in page appears, which shows why.
                await AppState.SignOutAsync();
                App.Window?.ShowSignIn("Your sign-in ended. Sign in again.");
            }
        });
    }

    #endregion

    #region Toolbar + footer

    /// <summary>
    /// Async void: exceptions from the refresh are logged here so they don't escape.
    /// </summary>
    async void Refresh_Click(object sender, RoutedEventArgs e)
    {
        try { if (_hub != null) await _hub.RefreshAsync(); }
        catch (Exception ex) { AppLog.Error("shell", ex); }
    }

    void Settings_Click(object sender, RoutedEventArgs e) => SettingsWindows.Show();

    // A new chat on the bot the user is looking at: its open bot chat, an open chat's bot, or the first bot.
    void NewChat_Click(object sender, RoutedEventArgs e)
    {
        // Does nothing when no bot can be picked.
        if (NewChatBotId() is { } bot) _ = NewChatWithAsync(bot);
    }

    /// <summary>
    /// Picks the open bot chat's bot, then the selected session's profile, then the first bot in
    /// the layout; null with no hub or no bots.
    /// </summary>
    string? NewChatBotId()
    {
        var hub = _hub;
        if (hub == null) return null;
        var bot = hub.Bots.VisibleBot ?? hub.Sessions.Selected?.Profile;
        if (bot == null)
        {
            var first = hub.Bots.Layout.Flat.FirstOrDefault();
            if (first == null) return null;
            bot = first.Id;
        }
        return bot;
    }

    // folder: start the chat in that folder.
    async Task NewChatWithAsync(string bot, string? folder = null)
    {
        // Returns when the window is closing or no hub is set.
        if (_hub == null || App.Window?.Lifetime is not { } lifetime || lifetime.IsClosing) return;
        string? id = null;
        // The id is set inside the prompt's work and stays null when the prompt reports a failure.
        await Prompts.RunAsync(XamlRoot, "Couldn’t Start a New Chat",
            async () => id = await _hub.Sessions.NewChatAsync(bot, folder, lifetime.StopToken), lifetime.StopToken);
        // Opened only while the window is not closing and a chat came back.
        if (!lifetime.IsClosing && id != null)
            Navigator.Go(new ChatDestination(bot, id, "New Chat"));
    }

    // The frame's understanding of its content (Taltedex.Core.Shell.ChatKeyState): pane,
    // chat, connection and the Archived row's state.
    internal Taltedex.Core.Shell.ChatKeyState KeyState()
    {
        // With no open chat the pane is a place or nothing, reported as connected and unarchived.
        if (_openChat is not {} open)
            return new(_openKey?.StartsWith("place:", StringComparison.Ordinal) == true ? OpenPane.Place : OpenPane.Nothing,
                null!, null!, Online: true, Archived: false);
        // A bot chat has no session row, so archived is false for it.
        var row = _openIsBotChat ? null : _hub?.Sessions.Row(open.Profile, open.StoredId);
        return new(_openIsBotChat ? OpenPane.BotChat : OpenPane.Chat, open.Profile, open.StoredId,
            _client?.Rpc.State == Taltedex.Core.Rpc.ConnectionState.Open, row?.Archived == true, false, false);
    }

    // Nothing open in the pane: no chat, the placeholder showing, no chat page.
    internal bool PaneEmpty => _openChat == null && ContentPlaceholder.Visibility == Visibility.Visible
        && ChatPage.Current == null;

    // The sidebar row keys in order, headers "header:Title".
    internal IReadOnlyList<string> SidebarKeys() => _sidebarRows.Select(r =>
        (object?)(r.Tag as SidebarItem) is SidebarHeader h ? $"header:{h.Title}" :
        (object?)(r.Tag as SidebarItem) is SidebarDivider ? "divider" :
        (object?)(r.Tag as SidebarItem) is SidebarBot b ? b.Bot.Id :
        (object?)(r.Tag as SidebarItem) is SidebarRoom x ? BotListHead.RoomKey(x.Room.Id) : "").ToList();

    /// <summary>
    /// The members down to AccountMenuFlyout expose sidebar parts and state to other shell code.
    /// </summary>
    internal ListViewItem? MarkedRow => Sidebar.SelectedItem as ListViewItem;
    internal object? SidebarResource(string key) => Sidebar.Resources.TryGetValue(key, out var v) ? v : null;
    internal string? MarkedKey => (((Sidebar.SelectedItem as ListViewItem)?.Tag as SidebarItem) is { } it) ? KeyOf(it) : null;
    internal ListView SidebarList => Sidebar;
    internal Button FootSettingsButton => SettingsButton;
    internal FrameworkElement FootGateway => GatewayFootHost;
    /// <summary>
    /// Previews an open width without saving it; null, or a rail, re-applies the saved width.
    /// </summary>
    internal void ShowOpenWidthForWalk(double? width)
    {
        if (width is { } w && !Rail) SidebarColumn.Width = new GridLength(SidebarLayout.ClampOpen(w, ActualWidth, OpenWindowFloor));
        else ApplyWidth();
    }
    internal MenuFlyout AccountMenuFlyout => AccountMenu;

    // Close chat: the active tab closes and the next tab opens, or the pane empties.
    internal void CloseChat()
    {
        // Returns early with nothing to close.
        if (!ChatKeys.CanCloseChat(KeyState())) return;
        AppLog.Note("keys", "close chat");
        var closingActiveTab = ActiveWorkspaceTabId();
        if (closingActiveTab is { } active)
        {
            // Close gets the active tab both as the tab to close and as the active one, returning
            // whether the list changed and which tab comes next.
            var (changed, next) = _tabList.Close(active, active);
            if (changed)
            {
                PersistWorkspaceTabs();
                _closingTabId = active; // the closing tab is not opened again by a late record
                // Under automation, or with no tab left, the pane empties instead.
                if (!Automation.Enabled && next is not null)
                {
                    ActivateWorkspaceTab(next);
                    return;
                }
            }
        }
        ClosePane();
    }

    // Empties the pane and gives the keyboard to the sidebar — shared by closing a chat and
    // closing the last tab.
    void ClosePane()
    {
        // Resets every piece of open-chat state, shows the empty pane with its placeholder and
        // gives the sidebar the keyboard.
        EndWaking(null);
        _openChat = null;
        _fromSessions = false;
        _botsChat = null;
        _openIsBotChat = false;
        _openKey = null;
        // An empty pane always shows the list again.
        if (_listHidden) { _listHidden = false; ApplyWidth(); } // an empty pane shows the list again
        if (_hub != null) { _hub.Bots.VisibleBot = null; _hub.Sessions.Selected = null; }
        Mark(null);
        App.Window?.DismissToolTips();
        // EmptyPane replaces the open page so it leaves the frame.
        ContentFrame.Navigate(typeof(EmptyPane), null, new SuppressNavigationTransitionInfo());
        ContentFrame.BackStack.Clear();
        PlaceholderTitle.Text = "No Chat Open";
        PlaceholderText.Text = "Choose a bot to open its chat.";
        ContentPlaceholder.Visibility = Visibility.Visible;
        SyncWorkspaceBar();
        // Keyboard focus goes to the sidebar list after the pane empties.
        Sidebar.Focus(FocusState.Programmatic);
        App.Window?.DismissToolTips();
    }

    // New chat here: the start-in-folder request (Taltedex.Core.Shell.NewChatHere + Taltedex.Core.Shell.NewChatHereStart).
    internal void NewChatHere()
    {
        // Plans the folder for a new chat from the open chat's live and stored working folder;
        // returns with no plan.
        var keys = KeyState();
        if (_hub == null || !ChatKeys.CanNewChatHere(keys)) return;
        var chatPane = ChatPage.Current;
        // The live folder counts only when the loaded chat page shows this very chat.
        var loadedCwd = (chatPane != null && chatPane.StoredId == keys.StoredId) ? chatPane.LiveCwd : null;
        // Empty profile and id find no row, leaving the stored folder null.
        var storedCwd = _hub.Sessions.Row(keys.Profile ?? "", keys.StoredId ?? "")?.Cwd;
        if (Taltedex.Core.Shell.NewChatHere.Plan(keys, loadedCwd, storedCwd,
                _hub.Sessions.ProjectsByProfile) is not { } start) return;
        AppLog.Note("keys", "new chat here");
        _ = NewChatWithAsync(start.Profile, start.Folder);
    }

    // Archive / unarchive the open chat. The summary is built from the open chat, with the page's
    // live title when it is the one showing; only an archive closes the tab and offers Undo.
    internal async Task ArchiveChatAsync()
    {
        // The step is recomputed here because the state may have changed since the shortcut fired.
        var step = ChatKeys.Archive(KeyState());
        if (step == ArchiveStep.None || _hub == null || _openChat is not { } chat || _archiving) return;
        AppLog.Note("keys", step == ArchiveStep.Archive ? "archive chat" : "unarchive chat");
        var store = _hub.Sessions;
        var page = ChatPage.Current;
        // The page's live title is used when the page shows this chat.
        var title = page != null && page.StoredId == chat.StoredId ? page.ChatTitle : chat.Title;
        // The summary's Archived flag is the chat's state before the change: true when
        // unarchiving.
        var summary = new SessionSummary
        {
            Id = chat.StoredId,
            Profile = chat.Profile,
            Title = title ?? "",
            Archived = step == ArchiveStep.Unarchive,
        };
        var archived = step == ArchiveStep.Archive;
        // Cleared in finally so a failed or throwing request still lets the next archive run.
        _archiving = true;
        bool done;
        try
        {
            done = await Prompts.RunAsync(XamlRoot, ChatKeys.FailureTitle(step), () => store.SetArchivedAsync(summary, archived));
        }
        finally
        {
            _archiving = false;
        }
        // An unarchive or a refused request ends here: no tab closes and no Undo.
        if (!done || !archived) return;
        // Closes the archived session's tab whether or not it is active.
        var (closed, _) = _tabList.Close($"session:{chat.Profile}:{chat.StoredId}", ActiveWorkspaceTabId());
        if (closed) PersistWorkspaceTabs();
        // The pane closes only if this chat is still the one open.
        if (_openChat?.StoredId == chat.StoredId && _openChat.Profile == chat.Profile)
            ClosePane();
        UndoPill.Show(PillHost, ChatKeys.ArchivedLabel(title), "Find it in Filter and Sort › Show › Archived.",
            Features.Sessions.ArchiveUndoRoute.For(() => XamlRoot, store, summary));
        // The closed page drops focus; this keeps the keyboard in the sidebar.
        await KeepKeyboardInSidebarAsync();
    }

    // The open page's message box: the pill follows its size.
    void WatchMessageBox(object content)
    {
        // Unhooks the previous box first, so only one box moves the pill; a page without a
        // "ComposerBox" element leaves it null.
        if (_messageBox != null) _messageBox.SizeChanged -= MessageBoxMoved;
        _messageBox = (content as FrameworkElement)?.FindName("ComposerBox") as FrameworkElement;
        if (_messageBox != null) _messageBox.SizeChanged += MessageBoxMoved;
        LiftPill();
    }

    void MessageBoxMoved(object sender, SizeChangedEventArgs e) => LiftPill();

    // The Undo pill sits above a shown message box (Taltedex.Core.Shell.UndoPillPlacement).
    void LiftPill()
    {
        double? boxTop = null;
        // The box counts only when loaded, sized, visible and not covered by the placeholder.
        if (_messageBox is { IsLoaded: true } box && box.ActualHeight > 0 && box.Visibility == Visibility.Visible
            && ContentPlaceholder.Visibility != Visibility.Visible)
        {
            // Gets the box's top in pane coordinates.
            try { boxTop = box.TransformToVisual(PaneGrid).TransformPoint(new Windows.Foundation.Point(0, 0)).Y; }
            catch (ArgumentException) { } // not in the pane's tree
        }
        // Lift's result minus 6, never below 0: a lift of 80 gives a bottom margin of 74.
        PillHost.Margin = new Thickness(10, 0, 10, Math.Max(0, UndoPillPlacement.Lift(PaneGrid.ActualHeight, boxTop) - 6));
    }

    // After an archive the closed page drops focus: if the keyboard falls to nothing or to the
    // Undo pill, it goes back to the sidebar — checked at once and again a moment later.
    async Task KeepKeyboardInSidebarAsync()
    {
        // Checks right away and again 250 ms later; the yield lets focus settle before each check.
        foreach (var delay in new[] { 0, 250 })
        {
            await Task.Delay(delay);
            await Task.Yield();
            // Returns if the page left the tree.
            if (XamlRoot == null) return;
            var focused = FocusManager.GetFocusedElement(XamlRoot) as DependencyObject;
            // The pill counts when focus is on it or inside it.
            var inPill = focused != null && UndoPill.Current is { } pill && Inside(focused, pill);
            if (focused == null || inPill)
            {
                var moved = Sidebar.Focus(FocusState.Programmatic);
                AppLog.Note("keys", $"archive chat: the keyboard fell to {(inPill ? "the Undo pill" : "nothing")}; to the sidebar: {moved}");
            }
        }
    }

    /// <summary>
    /// Walks up the visual parents; true when the ancestor is reached.
    /// </summary>
    static bool Inside(DependencyObject element, DependencyObject ancestor)
    {
        for (var at = element; at != null; at = VisualTreeHelper.GetParent(at))
            if (ReferenceEquals(at, ancestor)) return true;
        return false;
    }

    // Sign out: an extension's own flow, or a confirmation, then back to sign-in.
    async void SignOut_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            // An extension's sign-out flow replaces the dialog entirely.
            if (ShellExtensions.SignOut is { } signOut)
            {
                await signOut(XamlRoot);
                return;
            }
            var dialog = new ContentDialog
            {
                Title = "Sign out of Taltedex?",
                Content = "Your chats stay on your gateway. This PC forgets the sign-in and its cached chats.",
                PrimaryButtonText = "Sign out",
                CloseButtonText = "Cancel",
                DefaultButton = ContentDialogButton.Close,
            };
            // Cancel is the default button; anything but Sign out returns.
            if (await SafeDialog.ShowAsync(XamlRoot, dialog) != ContentDialogResult.Primary) return;
            // The hub stops before sign-out clears the stored session.
            _hub?.Stop();
            await AppState.SignOutAsync();
            App.Window?.ShowSignIn();
        }
        catch (Exception ex) { AppLog.Error("shell", ex); }
    }

    // The workspace bar, its tabs, and back/forward stacks (WorkspaceBar + WorkspaceTabList + WorkspaceHistory).

    // Tab record id: the same `session:profile:id` / `bot:profile` shape as tab keys.
    string? ActiveWorkspaceTabId()
    {
        // A bot chat gives "bot:name", a session "session:profile:id"; with nothing open, null.
        if (_openChat is not {} open) return null;
        return _openIsBotChat ? $"bot:{open.Profile}" : $"session:{open.Profile}:{open.StoredId}";
    }

    void PersistWorkspaceTabs()
    {
        // Not saved under automation or without a client.
        if (Automation.Enabled || _client is not { } c) return;
        _tabList.Save(c.AccountId, Features.Transcript.FilePreferences.Shared);
    }

    void RecordWorkspaceOpen(WorkspaceTabRecord record, WorkspaceNavDestination nav)
    {
        // A tab closed just before is not reopened by the record from that closing navigation.
        if (record.TabId != _closingTabId)
        {
            _closingTabId = null;
            // Open returns true when the list changed, and only then is it saved.
            if (_tabList.Open(record))
                PersistWorkspaceTabs();
        }
        // A replayed history step is not recorded again.
        if (!_navigatingHistory)
            _history.Record(nav);
        SyncWorkspaceBar();
    }

    // Titles/status that change while a chat is open (live title update, preload finish) land here.
    void SyncWorkspaceBar()
    {
        // Rebuilds every tab from its record with the live title and status, then hands them and
        // the back/forward state to the bar.
        if (_detached || AppShutdown.Stopping) return;
        var activeId = ActiveWorkspaceTabId();
        var liveSessions = _hub?.Sessions.LiveSummaries();
        var titlesChanged = false;
        var tabs = new List<WorkspaceBarTab>(_tabList.Tabs.Count);
        foreach (var record in _tabList.Tabs)
        {
            var title = record.Title;
            var isWorking = false;
            var isUnread = false;
            if (record.Kind == WorkspaceTabKind.Session)
            {
                // Matches by profile and id, then by id alone.
                var found = liveSessions?.FirstOrDefault(s => s.Id == record.Id && s.Profile == record.Profile)
                            ?? liveSessions?.FirstOrDefault(s => s.Id == record.Id);
                if (found is not null)
                {
                    if (!string.IsNullOrWhiteSpace(found.Title))
                    {
                        title = found.Title;
                        // A changed live title is written back to the record so it is saved.
                        if (_tabList.UpdateTitle(record.TabId, title))
                            titlesChanged = true;
                    }
                    // A running session counts as working either by its flag or by its status.
                    isWorking = found.IsRunning || found.Status == SessionStatus.Working;
                    isUnread = found.Unread;
                }
            }
            else
            {
                // Bot tabs look up their bot by id; a missing bot keeps the stored title and no
                // status.
                var row = _hub?.Bots.Bot(record.Id);
                if (row is not null)
                {
                    if (!string.IsNullOrWhiteSpace(row.Name))
                    {
                        title = row.Name;
                        if (_tabList.UpdateTitle(record.TabId, title))
                            titlesChanged = true;
                    }
                    isWorking = row.IsWorking;
                    isUnread = BotList.ShowsUnread(row);
                }
            }
            // A blank title shows as "Chat".
            tabs.Add(new WorkspaceBarTab(
                record.TabId,
                record.Kind,
                record.Profile,
                record.Id,
                string.IsNullOrWhiteSpace(title) ? "Chat" : title,
                string.Equals(activeId, record.TabId, StringComparison.Ordinal),
                isWorking,
                isUnread));
        }
        // Saves once after the loop rather than per tab.
        if (titlesChanged)
            PersistWorkspaceTabs();
        // The list toggle's state is passed too, so the bar shows whether it can hide the list.
        _workspaceBar.Update(tabs, _history.CanGoBack, _history.CanGoForward, CanToggleList, _listHidden);
    }

    // The tab-cycling shortcuts step through the open tabs (WorkspaceTabList.CycledIndex picks the next).
    bool CycleWorkspaceTabs(int step)
    {
        // A terminal page owns the chord itself.
        if (_openKey == "place:terminal" || ContentFrame.Content is Features.Workspace.TerminalPage)
            return false;
        // Finds the active tab's index; no active tab leaves it null.
        var tabs = _tabList.Tabs;
        var activeId = ActiveWorkspaceTabId();
        int? current = null;
        if (activeId is not null)
            for (var i = 0; i < tabs.Count; i++)
                if (tabs[i].TabId == activeId) { current = i; break; }
        // CycledIndex picks the tab to open; null declines the shortcut.
        if (WorkspaceTabList.CycledIndex(tabs.Count, current, step) is not { } next) return false;
        ActivateWorkspaceTab(tabs[next]);
        return true;
    }

    /// <summary>
    /// Rebuilds a record from the bar tab and opens it.
    /// </summary>
    void ActivateWorkspaceBarTab(WorkspaceBarTab tab) =>
        ActivateWorkspaceTab(new WorkspaceTabRecord(tab.Kind, tab.Profile, tab.Id, tab.Title));

    // One workspace tab → Navigator target.
    void ActivateWorkspaceTab(WorkspaceTabRecord record)
    {
        // Bot tabs open the bot's chat, looking it up in the store and then in the layout's flat
        // list.
        if (record.Kind == WorkspaceTabKind.Bot)
        {
            var row = _hub?.Bots.Bot(record.Id);
            if (row is not null)
            {
                Navigator.Go(new BotChatDestination(row.Model));
                return;
            }
            var immediate = _hub?.Bots.Layout.Flat.FirstOrDefault(b => b.Id == record.Id)?.Model;
            if (immediate is not null)
            {
                Navigator.Go(new BotChatDestination(immediate));
                return;
            }
        }
        // Sessions, and bot tabs whose bot is found in neither place, open as a chat destination.
        Navigator.Go(new ChatDestination(record.Profile, record.Id, record.Title));
    }

    /// <summary>
    /// Closes one tab; when the guard reports the pane's tab was affected, the next tab opens or
    /// the pane empties.
    /// </summary>
    void CloseWorkspaceTab(string tabId)
    {
        var activeId = ActiveWorkspaceTabId();
        var (changed, next) = _tabList.Close(tabId, activeId);
        if (!changed) return;
        PersistWorkspaceTabs();
        // ClosingGuardId uses the closed ids and the active id; a non-null result is kept as
        // _closingTabId.
        var closingId = WorkspaceTabList.ClosingGuardId(new HashSet<string> { tabId }, activeId);
        if (closingId is not null)
        {
            _closingTabId = closingId;
            if (next is not null) ActivateWorkspaceTab(next);
            else ClosePane();
        }
        else
        {
            SyncWorkspaceBar();
        }
    }

    /// <summary>
    /// Closes every tab but one, comparing the ids before and after to find the closed ones.
    /// </summary>
    void CloseOtherWorkspaceTabs(string keepingTabId)
    {
        var activeId = ActiveWorkspaceTabId();
        var ids = _tabList.Tabs.Select(t => t.TabId).ToHashSet(StringComparer.Ordinal);
        if (!_tabList.CloseOthers(keepingTabId)) return;
        PersistWorkspaceTabs();
        var kept = _tabList.Tabs.Select(t => t.TabId).ToHashSet(StringComparer.Ordinal);
        var removed = ids.Except(kept).ToHashSet(StringComparer.Ordinal);
        if (WorkspaceTabList.ClosingGuardId(removed, activeId) is { } closingId)
        {
            _closingTabId = closingId;
        }
        // When the kept tab was not active, it is opened; the bar syncs through that navigation.
        if (activeId != keepingTabId)
        {
            var keep = _tabList.Tabs.FirstOrDefault(t => t.TabId == keepingTabId);
            if (keep is not null) { ActivateWorkspaceTab(keep); return; }
        }
        SyncWorkspaceBar();
    }

    /// <summary>
    /// Closes tabs right of one tab; when the guard fires, that tab opens.
    /// </summary>
    void CloseWorkspaceTabsToRight(string tabId)
    {
        var activeId = ActiveWorkspaceTabId();
        var ids = _tabList.Tabs.Select(t => t.TabId).ToHashSet(StringComparer.Ordinal);
        if (!_tabList.CloseToRight(tabId)) return;
        PersistWorkspaceTabs();
        var kept = _tabList.Tabs.Select(t => t.TabId).ToHashSet(StringComparer.Ordinal);
        var removed = ids.Except(kept).ToHashSet(StringComparer.Ordinal);
        if (WorkspaceTabList.ClosingGuardId(removed, activeId) is { } closingId)
        {
            _closingTabId = closingId;
            var anchor = _tabList.Tabs.FirstOrDefault(t => t.TabId == tabId);
            if (anchor is not null) { ActivateWorkspaceTab(anchor); return; }
        }
        SyncWorkspaceBar();
    }

    /// <summary>
    /// Closes every tab and empties the pane when the guard fires.
    /// </summary>
    void CloseAllWorkspaceTabs()
    {
        var activeId = ActiveWorkspaceTabId();
        var ids = _tabList.Tabs.Select(t => t.TabId).ToHashSet(StringComparer.Ordinal);
        if (!_tabList.CloseAll()) return;
        PersistWorkspaceTabs();
        if (WorkspaceTabList.ClosingGuardId(ids, activeId) is { } closingId)
        {
            _closingTabId = closingId;
            ClosePane();
        }
        else
        {
            SyncWorkspaceBar();
        }
    }

    // Back / forward walk the stack and replay like a sidebar navigation, without adding entries
    // (WorkspaceHistory.GoBack/GoForward).
    void GoWorkspaceBack()
    {
        // GoBack returns null at the start of history, and nothing happens.
        if (_history.GoBack() is not { } target) return;
        NavigateHistoryTo(target);
    }

    void GoWorkspaceForward()
    {
        if (_history.GoForward() is not { } target) return;
        NavigateHistoryTo(target);
    }

    /// <summary>
    /// Replays a history entry through Navigator with the flag set so nothing new is recorded;
    /// finally clears it and refreshes the bar.
    /// </summary>
    void NavigateHistoryTo(WorkspaceNavDestination target)
    {
        _navigatingHistory = true;
        try
        {
            switch (target)
            {
                case WorkspaceBotNav bot:
                    // A bot no longer in the store makes the step do nothing.
                    if (_hub?.Bots.Bot(bot.BotId) is { } row)
                        Navigator.Go(new BotChatDestination(row.Model));
                    return;
                case WorkspaceSessionNav session:
                {
                    // The title comes from a tab, then the live summaries, then "Chat".
                    var title = _tabList.Tabs.FirstOrDefault(t => t.TabId == session.TabId)?.Title
                                ?? _hub?.Sessions.LiveSummaries().FirstOrDefault(s => s.Id == session.SessionId)?.Title
                                ?? "Chat";
                    Navigator.Go(new ChatDestination(session.Profile, session.SessionId, title));
                    return;
                }
                case WorkspaceRoomNav room:
                    Navigator.Go(new RoomDestination(room.RoomKey));
                    return;
                case WorkspacePlaceNav place:
                    // Places reopen with their recorded argument.
                    Navigator.Open(place.PlaceId, place.Argument);
                    return;
            }
        }
        finally
        {
            _navigatingHistory = false;
            SyncWorkspaceBar();
        }
    }

    // Open Quickly: a panel over the pane, not a dialog.
    void ShowOpenQuickly() => OpenQuicklyPanel.Show(XamlRoot, _hub,
        new(NewChat: () => NewChat_Click(null!, null!),
            NewBot: () => _ = _actions?.NewBotAsync()));

    #endregion
}
