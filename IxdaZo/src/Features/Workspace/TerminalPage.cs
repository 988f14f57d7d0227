/*
 * Runs a tabbed remote-shell page. On navigation it restores each tab's saved session id and name
 * for the account. It then moves through a series of states (asking, consent or lock, checking the
 * gateway add-on, connected) before any tab's TerminalConnection is started. Each Tab pairs a
 * TerminalView with a connection; connection events arrive off the UI thread and are sent through
 * the DispatcherQueue into PhaseChanged, which updates the tab and, for the front tab, the page
 * state. Render redraws the notice card, banner and New Tab button from _state and _relocked, so
 * every change of either must be followed by SetState or Render. Commands passed in are cleaned,
 * held until a Shell is live, and typed only then.
 */
#pragma warning disable IDE0019, IDE1006

using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using Taltedex.Core;
using Taltedex.Core.Chat;
using Taltedex.Core.Gateways;
using Taltedex.Core.Terminal;
using Taltedex.Core.Transcripts;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Navigation;
using IxdaZo.Services;
using IxdaZo.Shell;
using IxdaZo.Features.Attachments;
using IxdaZo.Features.Transcript;
using Win = Windows;
using AP = Microsoft.UI.Xaml.Automation.AutomationProperties;

namespace IxdaZo.Features.Workspace;

/// <summary>
/// The Terminal page. It holds up to eight tabs, and each tab has its own Shell session on
/// the computer behind the gateway, drawn here by a <see cref="TerminalView"/>. Before any
/// Shell opens, the page asks for consent, optionally for Windows Hello, and checks that
/// the gateway's add-on is there.
/// </summary>
[Microsoft.UI.Xaml.Data.Bindable]
public sealed class TerminalPage : Page
{
    /// <summary>
    /// Static, so every page instance shares them: white for main text and the open tab, grey for
    /// secondary text.
    /// </summary>
    private static readonly Brush White = new SolidColorBrush(Win.UI.Color.FromArgb(255, 255, 255, 255));
    private static readonly Brush Grey = new SolidColorBrush(Win.UI.Color.FromArgb(255, 184, 184, 184));

    // Keys without a VirtualKey name: the main row's = and - keys.
    private const Windows.System.VirtualKey PlusKey = (Windows.System.VirtualKey)187;
    private const Windows.System.VirtualKey MinusKey = (Windows.System.VirtualKey)189;

    /// <summary>The page that is showing, if there is one, so a command can open in a new
    /// tab there instead of navigating.</summary>
    private static WeakReference<TerminalPage> _active;

    /// <summary>Cleans up a command passed in to run in a Shell; null means nothing to run.</summary>
    public static string SanitizeInitialCommand(string command)
        => Taltedex.Core.Chat.ModelFallbackRow.DetailModel.SanitizeInitialCommand(command);

    /// <summary>
    /// Routes a command from elsewhere in the app. If a page is showing, has not been navigated
    /// away from and has its Shells open, the command is queued to open in a fresh tab there.
    /// Otherwise the app navigates to the terminal place with the cleaned command, which
    /// OnNavigatedTo picks up. When sanitizing returns null, the command is dropped.
    /// </summary>
    public static void OpenWithCommand(string command)
    {
        var clean = SanitizeInitialCommand(command);
        if (clean is null) return;
        // A weak reference lets a page that has been left be collected; TryGetTarget then fails
        // and the call falls back to navigation.
        if (_active?.TryGetTarget(out var page) == true
            && !page._navigatedOut && page.ShellsOpen)
        {
            // Queued rather than called, because this static method may run on any thread and
            // opening a tab touches controls.
            page._ui?.TryEnqueue(() => page.OpenFreshTabWithCommand(clean));
            return;
        }
        Navigator.Open("terminal", clean);
    }

    /// <summary>
    /// All per-account data goes through this object, keyed by _account: session ids, tab names,
    /// the selected tab and the consent flag. The lock flag and font are read from it without an
    /// account.
    /// </summary>
    private readonly TerminalSettings _settings = new(FilePreferences.Shared);
    private readonly List<Tab> _tabs = [];   // at least one, at most eight
    /// <summary>
    /// Index into _tabs of the tab in front. OnNavigatedTo clamps it, and Remove and MoveTab adjust
    /// it so it keeps pointing into the list.
    /// </summary>
    private int _current;
    /// <summary>
    /// Set from the client in OnNavigatedTo; every per-account settings read and write uses it.
    /// </summary>
    private string _account = "";

    /// <summary>
    /// Captured in OnNavigatedTo. Every connection callback, timer continuation and cross-page
    /// command comes back to the controls through it.
    /// </summary>
    private DispatcherQueue _ui;
    /// <summary>
    /// Becomes true on the first press of the add-on card's button. That changes the card's words,
    /// and the next press checks the add-on again (see UpdateAddOn).
    /// </summary>
    private bool _updateAsked;
    /// <summary>
    /// Starts as Asking, so the first Render shows a loading or unlock card before OpenAsync has
    /// decided anything.
    /// </summary>
    private State _state = new State.Asking();
    /// <summary>
    /// Extra words for the locked-again card; null when there is nothing more to say.
    /// </summary>
    private string _relockWhy;
    // A command passed in to run, waiting until a Shell can take it.
    private string _pendingCommand;
    // Whether the Terminal was already allowed for this account when the page opened.
    private bool _hadAllowedAtInit;

    /// <summary>
    /// Row 0 holds the bar, row 1 the tab strip, and row 2 the stage where screens, notice, banner
    /// and pill overlap.
    /// </summary>
    private readonly Grid _root = new() { Background = TerminalView.Panel };
    private readonly TextBlock _title = W.Text("Terminal", 17, bold: true);
    private readonly TextBlock _subtitle = W.Text("", 12);
    private readonly Button _add = W.BarButton("\uE710", "New Tab", "terminal.newTab");
    private readonly Button _more = W.BarButton("\uE712", "More", "terminal.more");
    /// <summary>
    /// Emptied and rebuilt by FillStrip after every change to the tabs or their names.
    /// </summary>
    private readonly StackPanel _strip = new() { Orientation = Orientation.Horizontal, Spacing = 4, Padding = new Thickness(8, 4, 8, 4) };
    /// <summary>
    /// Holds every tab's TerminalView at once. Only the front one is Visible, so hidden tabs keep
    /// their screens and connections running.
    /// </summary>
    private readonly Grid _screens = new();
    /// <summary>
    /// Holds the current card. It is collapsed when Render has no card, and only then can the front
    /// view be clicked.
    /// </summary>
    private readonly ContentControl _notice = new() { IsTabStop = false, HorizontalContentAlignment = HorizontalAlignment.Stretch, VerticalContentAlignment = VerticalAlignment.Stretch };
    /// <summary>
    /// Shown only while the front tab is Reconnecting. It sits over the Shell's picture without
    /// hiding it.
    /// </summary>
    private readonly Border _banner = new()
    {
        HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Top,
        Margin = new Thickness(0, 8, 0, 0), Padding = new Thickness(14, 6, 14, 6),
        CornerRadius = new CornerRadius(14), Visibility = Visibility.Collapsed,
        Background = new SolidColorBrush(Win.UI.Color.FromArgb(230, 50, 52, 58)),
        Child = new TextBlock { Text = "Reconnecting…", Foreground = White, FontSize = 13 },
    };
    /// <summary>
    /// A short message at the bottom. Pill swaps in its child and hides it again two seconds later.
    /// </summary>
    private readonly Border _pill = new()
    {
        HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Bottom,
        Margin = new Thickness(0, 0, 0, 24), Padding = new Thickness(16, 8, 16, 8),
        CornerRadius = new CornerRadius(16), Visibility = Visibility.Collapsed,
        Background = new SolidColorBrush(Win.UI.Color.FromArgb(235, 60, 62, 68)),
    };

    /// <summary>
    /// Builds the control tree once. No tabs or connections exist until OnNavigatedTo runs.
    /// </summary>
    public TerminalPage()
    {
        // With caching disabled, each navigation makes a new page instance, so OnNavigatedTo
        // always starts with an empty tab list.
        NavigationCacheMode = NavigationCacheMode.Disabled;
        Content = _root;
        // The terminal keeps its own dark look whatever theme the rest of
        // the app is shown in, so its text stays readable on its dark cells.
        RequestedTheme = ElementTheme.Dark;

        // Two auto-sized rows for the bar and the strip; the star row gives the stage all
        // remaining height.
        _root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        _root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        _root.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });

        // The bar. The strip of tabs is a second row under it.
        PageBar.Title(_title, "terminal");
        var bar = new Grid { Padding = PageBar.Padding(10, 6) };
        bar.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        bar.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        var header = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 10 };
        _title.Foreground = White;
        _subtitle.Foreground = Grey;
        AP.SetAutomationId(_subtitle, "terminal.subtitle");
        header.Children.Add(_title);
        header.Children.Add(_subtitle);
        bar.Children.Add(header);
        var switches = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 4 };
        _add.Click += (_, _) => NewTab();
        var menu = new MenuFlyout { Placement = FlyoutPlacementMode.BottomEdgeAlignedRight };
        // The menu is refilled on every Opening, so its items and enabled states match the page at
        // that moment.
        menu.Opening += (_, _) => FillMenu(menu);
        _more.Flyout = menu;
        switches.Children.Add(_add);
        switches.Children.Add(_more);
        Grid.SetColumn(switches, 1);
        bar.Children.Add(switches);
        _root.Children.Add(bar);

        AP.SetAutomationId(_strip, "terminal.tabs");
        Grid.SetRow(_strip, 1);
        _root.Children.Add(_strip);

        // Children are added in drawing order: the notice covers the screens, and the banner and
        // pill draw above both.
        var stage = new Grid();
        stage.Children.Add(_screens);
        stage.Children.Add(_notice);
        stage.Children.Add(_banner);
        AP.SetAutomationId(_banner, "terminal.banner");
        stage.Children.Add(_pill);
        AP.SetAutomationId(_pill, "terminal.pill");
        Grid.SetRow(stage, 2);
        _root.Children.Add(stage);

        AP.SetAutomationId(_notice, "terminal.notice");
        // PreviewKeyDown tunnels from the page down, so OnKey sees shortcuts before the focused
        // TerminalView can send them to the Shell.
        PreviewKeyDown += OnKey;
    }

    /// <summary>What this computer is called, for the cards' words.</summary>
    private string Computer => TerminalWords.ComputerName(HostWord.GatewayName);

    /// <summary>The tab in front: the one keys go to and the cards speak for.</summary>
    private Tab Front => _tabs[_current];

    /// <summary>Whether the tabs' Shells are open and the page is not locked.</summary>
    private bool ShellsOpen => _state is State.Connection && !_relocked;

    /// <summary>Whether keys go to a Shell: the one in front.</summary>
    private bool IsLive => _state is State.Connection { Phase: TerminalConnection.Phase.Live } && !_relocked;

    // ---------- life -------------------------------------------------------

    protected override async void OnNavigatedTo(NavigationEventArgs e)
    {
        // The override must be async void, so OpenAsync's exceptions are caught and logged below
        // rather than escaping to the dispatcher.
        base.OnNavigatedTo(e);
        // Cleared because the flag is checked after every await; a stale true would stop the page
        // from ever opening.
        _navigatedOut = false;
        _active = new(this);
        _ui = DispatcherQueue.GetForCurrentThread();

        // Without a client no tabs are installed, so Render returns early and the stage stays
        // empty under the bar.
        if (AppState.Client is not { } client) return;
        _account = client.AccountId;

        // A command passed in with the navigation waits until a Shell can take it.
        var initialCommand = (e.Parameter as PlaceArgs)?.Argument as string ?? e.Parameter as string;
        _pendingCommand = SanitizeInitialCommand(initialCommand);
        // Read before consent can change it. PreparePendingCommand uses it to tell a first visit
        // from a Terminal that was already in use.
        _hadAllowedAtInit = _settings.Allowed(_account);

        // Each tab's session and name are kept per account.
        var names = _settings.TabNames(_account);
        var sessions = _settings.Sessions(_account);
        // The names list may be shorter than the sessions list; a tab without a saved name gets an
        // empty custom name.
        for (var i = 0; i < sessions.Count; i++) Install(new Tab(sessions[i], i < names.Count ? names[i] : ""));
        // Guards against a saved selection past the restored tabs; for example, a saved 5 with
        // three sessions becomes 2.
        _current = Math.Clamp(_settings.SelectedTab(_account), 0, _tabs.Count - 1);
        ShowTabs();

        // Runs after Install so every restored view gets the chosen face and size.
        ApplyFont();
        // Subscribed here and removed in OnNavigatedFrom, so a left page does not lock or unlock
        // on window changes.
        if (App.Window is { } window) window.VisibilityChanged += OnWindowVisibility;
        try { await OpenAsync(); }
        catch (Exception ex) { AppLog.Error("terminal", ex); }
    }

    protected override void OnNavigatedFrom(NavigationEventArgs e)
    {
        // The flag set next tells every pending await and timer continuation to stop touching this
        // page.
        base.OnNavigatedFrom(e);
        _navigatedOut = true;
        // Clears the registration only if it still points here, so a newer page that already
        // registered keeps its place.
        if (_active?.TryGetTarget(out var page) == true && ReferenceEquals(page, this)) _active = null;
        if (App.Window is { } window) window.VisibilityChanged -= OnWindowVisibility;
        foreach (var tab in _tabs)
        {
            CancelCommandTask(tab);
            // The tab's saved session id is left as it is; only an Ended phase in PhaseChanged
            // replaces it.
            tab.Connection?.Stop();
            tab.Connection = null;
        }
    }

    /// <summary>
    /// Passes the gates in order: consent, then Windows Hello if required, then the add-on check.
    /// The Locked card's retry and TurnOn come back through here.
    /// </summary>
    private async Task OpenAsync()
    {
        SetState(new State.Asking());
        if (!_settings.Allowed(_account))
        {
            SetState(new State.Consent());
            return;
        }
        // Only Refused and Unavailable stop here; any other answer falls through to the add-on
        // check.
        switch (await TerminalUnlock.UnlockAsync(_settings.RequiresUnlock))
        {
            case TerminalUnlock.Answer.Refused:
                // Checked again because the Windows Hello prompt may outlast the page.
                if (!_navigatedOut) SetState(new State.Locked(null));
                return;
            case TerminalUnlock.Answer.Unavailable:
                if (!_navigatedOut) SetState(new State.Locked("This PC can’t check Windows Hello right now. You can turn off Require Windows Hello in the ⋯ menu."));
                return;
        }
        if (_navigatedOut || AppShutdown.Stopping) return;
        await CheckAndConnectAsync();
    }

    /// <summary>
    /// Asks the gateway for the add-on's status and turns the answer into a state. A thrown request
    /// is recorded as status 0 and handed to AddOnFrom like any other code.
    /// </summary>
    private async Task CheckAndConnectAsync()
    {
        if (_navigatedOut || AppShutdown.Stopping || AppState.Client is not { } client) return;
        SetState(new State.Checking());
        JsonNode body = null;
        int code;
        try
        {
            var answer = await client.Session.SendAsync(System.Net.Http.HttpMethod.Get,
                "/api/plugins/ixdazo-push/status");
            code = answer.Status;
            // A body exists only on success; an empty object stands in when the success carried no
            // JSON, so AddOnFrom can tell that apart from a failure.
            if (answer.Ok) body = answer.Json ?? new JsonObject();
        }
        catch (Exception) { code = 0; }
        // The request may have outlived the page or the app, so nothing is drawn or connected
        // after that.
        if (_navigatedOut || AppShutdown.Stopping) return;

        var addOn = TerminalWire.AddOnFrom(code, body);
        AppLog.Note("terminal", $"add-on says {addOn} (status {code})");
        switch (addOn)
        {
            case TerminalWire.AddOn.NeedsUpdate: SetState(new State.NeedsAddOn()); break;
            // Off and Unsupported are shown as a Stopped phase with an Off or Unsupported ending, so
            // the Stopped card supplies the words. No connection is started.
            case TerminalWire.AddOn.Off: SetState(new State.Connection(new TerminalConnection.Phase.Stopped(new TerminalWire.Ending(TerminalWire.EndingKind.Off, null)))); break;
            case TerminalWire.AddOn.Unsupported: SetState(new State.Connection(new TerminalConnection.Phase.Stopped(new TerminalWire.Ending(TerminalWire.EndingKind.Unsupported, null)))); break;
            // Any other answer means the add-on is there. The command is placed first, so the tab
            // chosen for it carries it into its Live phase.
            default:
                PreparePendingCommand();
                foreach (var tab in _tabs) Connect(tab);
                break;
        }
    }

    /// <summary>Places a command passed in, once the add-on is known to be there: on a
    /// first visit with a single tab it goes to that tab; otherwise it gets a new tab,
    /// so it does not run in a session that is already open.</summary>
    private void PreparePendingCommand()
    {
        var command = _pendingCommand;
        if (command is null) return;
        // Example: the Terminal was not yet allowed when the page opened and one tab was restored;
        // that tab takes the command and no new tab is made.
        if (!_hadAllowedAtInit && _tabs.Count == 1) { _tabs[0].PendingCommand = command; _pendingCommand = null; return; }
        // With all eight tabs in use, the command stays in _pendingCommand. PhaseChanged offers it
        // by dialog once the front tab is live.
        if (_tabs.Count >= 8) return;
        var tab = new Tab(TerminalWire.NewSession(), "") { PendingCommand = command };
        Install(tab);
        ApplyFont();
        // Set directly rather than through Select while the state is still Checking; the Connect
        // loop that follows treats this tab as Front.
        _current = _tabs.Count - 1;
        SaveTabs();
        ShowTabs();
        _pendingCommand = null;
        AppLog.Note("terminal", $"new tab for initial command ({_tabs.Count} open)");
    }

    /// <summary>A command passed in while the Terminal is already open: it gets its own
    /// tab rather than typing into one that may be busy. With every tab in use, the user is
    /// asked, or the command waits until a Shell is live.</summary>
    private void OpenFreshTabWithCommand(string command)
    {
        // With eight tabs, a live front Shell gets the overflow dialog; otherwise the command
        // waits in _pendingCommand for PhaseChanged.
        if (_tabs.Count >= 8) { if (IsLive) ConfirmOverflowCommandAsync(command, Front); else _pendingCommand = command; return; }
        var tab = new Tab(TerminalWire.NewSession(), "") { PendingCommand = command };
        Install(tab);
        ApplyFont();
        // Select shows the new view, saves the tab list and makes it Front before it connects.
        Select(_tabs.Count - 1);
        // Connect once the new view has been laid out.
        _ui.TryEnqueue(DispatcherQueuePriority.Low, () => Connect(tab));
    }

    // ---------- consent ----------------------------------------------------

    /// <summary>Answers "want a Terminal?" with yes: it opens from here on.</summary>
    private void TurnOn()
    {
        // Only the consent and Off cards lead here, so repeated Enter presses or clicks in other
        // states do not restart the opening.
        if (_state is not State.Consent and not State.Off) return;
        _settings.SetAllowed(true, _account);
        AppLog.Note("terminal", "turned on for this computer");
        // Not awaited; OpenAsync continues through Windows Hello and the add-on check on its own.
        _ = OpenAsync();
    }

    // Answered no: nothing opens.
    private void NotNow() { if (_state is State.Consent) SetState(new State.Off()); }

    // ---------- the Shell --------------------------------------------------

    private void Connect(Tab tab)
    {
        // Without a client the tab keeps whatever phase it had and nothing is dialled.
        if (AppState.Client is not { } client) return;
        // A retry starts over: no command task waiting and no output seen yet.
        CancelCommandTask(tab);
        tab.SawOutput = false;
        tab.Resumed = false;
        // The old connection is stopped before it is replaced. PhaseChanged ignores events from
        // any connection that is no longer tab.Connection, so its late events are dropped.
        tab.Connection?.Stop();
        // Cleared so the Ended card of this new Shell does not claim it was ended from here.
        tab.EndedHere = false;
        var dial = TerminalDialer.For(client.Session);
        var connection = new TerminalConnection(tab.Session,
            (headers, ct) => dial(headers, ct));
        // Draw on the UI thread only: the connection delivers pictures and
        // state from the socket's thread, which must not touch controls.
        connection.Output += data => _ui.TryEnqueue(() => { tab.View.Screen.Feed(data); if (data.Length > 0) NoteOutput(tab); });
        // On Reset the view is cleared and the tab marked Resumed; PhaseChanged then asks before
        // typing a waiting command into that session.
        connection.Reset += () => _ui.TryEnqueue(() => { tab.Resumed = true; tab.View.Clear(); });
        connection.PhaseChanged += phase => _ui.TryEnqueue(() => PhaseChanged(phase, tab, connection));
        // The connection's trace goes to the app log.
        connection.Trace += line => AppLog.Note("terminal", line);
        tab.Connection = connection;
        // Connecting is set before Start, so the front tab shows "Opening a shell…" until the
        // first real phase arrives.
        tab.Phase = new TerminalConnection.Phase.Connecting();
        if (ReferenceEquals(tab, Front)) SetState(new State.Connection(tab.Phase));

        // The picture is sized before the socket is asked, so the Shell wakes up
        // already knowing how large it may draw.
        var (cols, rows) = tab.View.Cells;
        // Start receives the column and row counts read just above; later size changes go through
        // Resize in Install.
        connection.Start(cols, rows);
    }

    private void PhaseChanged(TerminalConnection.Phase phase, Tab tab, TerminalConnection from)
    {
        // Events from a connection that was stopped and replaced are dropped, so a retry is not
        // overridden by the old socket.
        if (!ReferenceEquals(tab.Connection, from)) return;
        AppLog.Note("terminal", $"phase {phase.GetType().Name.ToLowerInvariant()} (tab {_tabs.IndexOf(tab) + 1} of {_tabs.Count})");
        // The tab is named after the Shell only while the screen has set no title of its own.
        if (phase is TerminalConnection.Phase.Live && from.Shell.Length > 0 && tab.View.Screen.Title.Length == 0) tab.Name = from.Shell;
        // An ended Shell's session id is replaced and saved, so the next connect asks for a fresh
        // Shell instead of the one that ended.
        if (phase is TerminalConnection.Phase.Ended)
        {
            CancelCommandTask(tab);
            tab.PendingCommand = null; tab.Session = TerminalWire.NewSession(); SaveTabs();
            // A tab being closed is removed here and returns before its phase is stored or drawn.
            if (tab.Closing) { Remove(tab); return; }                         // its Shell was ended, and this is the tab to be rid of
            // New Shell on a live tab waited for this Ended. The view is cleared and the tab
            // reconnects at once, so its phase becomes Connecting rather than Ended.
            if (tab.NewAfterEnd) { tab.NewAfterEnd = false; tab.View.Clear(); Connect(tab); return; }
        }
        else if (phase is TerminalConnection.Phase.Stopped)
        {
            // A Stopped connection drops its waiting command, so a later retry does not type it
            // unasked.
            CancelCommandTask(tab);
            tab.PendingCommand = null;
        }
        tab.Phase = phase;
        FillStrip();
        if (phase is TerminalConnection.Phase.Live)
        {
            // A pending command runs once the Shell has started; in a session that was
            // resumed or already showed output, the user is asked instead.
            if (tab.PendingCommand is { } initial)
            {
                // In a resumed session, or one whose connection has a Shown count above zero, the
                // command is not typed. Only the front tab asks the user; a background tab's
                // command is dropped.
                if (tab.Resumed || from.Shown > 0) { tab.PendingCommand = null; if (ReferenceEquals(tab, Front)) ConfirmOverflowCommandAsync(initial, tab); }
                else SchedulePendingCommand(tab);
            }
            else if (ReferenceEquals(tab, Front) && _pendingCommand is { } pending) { _pendingCommand = null; ConfirmOverflowCommandAsync(pending, tab); }
        }
        // Background tabs stop here; the page state and cards follow only the tab in front.
        if (!ReferenceEquals(tab, Front)) return;
        SetState(new State.Connection(phase));
        // Focus is given only when the page is not re-locked, so keys do not reach a Shell hidden
        // behind the lock card.
        if (phase is TerminalConnection.Phase.Live && !_relocked) tab.View.Focus(FocusState.Programmatic);
    }

    private static void CancelCommandTask(Tab tab)
    {
        // The field is cleared before cancelling, so any code that runs meanwhile sees no task. A
        // source already disposed elsewhere is tolerated.
        var cts = tab.CommandCts;
        tab.CommandCts = null;
        if (cts is not null)
        {
            try { cts.Cancel(); }
            catch (ObjectDisposedException) { }
            cts.Dispose();
        }
    }

    /// <summary>Marks the first output of a tab that has a command waiting.</summary>
    private void NoteOutput(Tab tab)
    {
        // Acts only on the first output of a tab with a command waiting.
        if (tab.PendingCommand is null || tab.SawOutput) return;
        tab.SawOutput = true;
        // If the tab is already live, the timer is restarted with the shorter delay now that
        // output has been seen.
        if (tab.Phase is TerminalConnection.Phase.Live) SchedulePendingCommand(tab);
    }

    private void SchedulePendingCommand(Tab tab)
    {
        // Nothing is scheduled while re-locked; Unlocked schedules it again.
        if (tab.PendingCommand is null || tab.Phase is not TerminalConnection.Phase.Live || _relocked) return;
        CancelCommandTask(tab);
        // Example: the tab goes Live with no output yet, so an 800 ms timer starts; the prompt
        // arrives 300 ms later, NoteOutput replaces it with a 120 ms timer, and the command is
        // typed at about 420 ms.
        var delay = tab.SawOutput ? 120 : 800;
        var cts = new CancellationTokenSource();
        tab.CommandCts = cts;
        // The delay runs on the thread pool. Only the typing is sent back to the UI thread, where
        // RunPendingCommand checks everything again.
        _ = Task.Run(async () =>
        {
            try
            {
                await Task.Delay(delay, cts.Token);
                // The command itself is read again on the UI thread when it runs.
                if (!cts.Token.IsCancellationRequested && !_navigatedOut) _ui.TryEnqueue(() => RunPendingCommand(tab));
            }
            catch (OperationCanceledException) { }
        });
    }

    private void RunPendingCommand(Tab tab)
    {
        // Rechecked because the tab may have ended, stopped or been locked during the delay.
        if (tab.Phase is not TerminalConnection.Phase.Live || _relocked || tab.PendingCommand is not { } command) return;
        // Cleared before sending, so the command is typed at most once even if another timer
        // fires.
        tab.PendingCommand = null;
        CancelCommandTask(tab);
        // The carriage return submits the line as Enter would.
        tab.Connection?.Send(Encoding.UTF8.GetBytes(command + "\r"));
        AppLog.Note("terminal", "ran initial command");
    }

    private async Task ConfirmOverflowCommandAsync(string command, Tab tab)
    {
        // With no XamlRoot, or once the page has been left, no dialog can show and the command is
        // not run.
        if (XamlRoot is null || _navigatedOut) return;
        var dialog = new ContentDialog
        {
            Title = "Run in Current Tab?", PrimaryButtonText = "Run Here", SecondaryButtonText = "Copy Command", CloseButtonText = "Cancel", DefaultButton = ContentDialogButton.Primary,
            Content = new TextBlock { Text = $"All 8 terminal tabs are open. Run “{command}” in this tab, or copy it to paste into an idle shell.", TextWrapping = TextWrapping.Wrap },
        };
        var result = await SafeDialog.ShowAsync(XamlRoot, dialog);
        // Run Here types the command into the given tab; Copy puts it on the clipboard and shows a
        // pill; Cancel does neither.
        if (result == ContentDialogResult.Primary) tab.Connection?.Send(Encoding.UTF8.GetBytes(command + "\r"));
        else if (result == ContentDialogResult.Secondary) { SafeClipboard.TrySetText(command); Pill("Copied"); }
        // Focus returns to the front Shell whatever was chosen.
        FocusShell();
    }

    // ---------- the tabs ---------------------------------------------------

    private void Install(Tab tab)
    {
        // Wires the view's events to the tab's connection. The handlers capture the Tab object,
        // not an index, so they stay correct after moves and removals.
        _tabs.Add(tab);
        // The front tab's keys are dropped unless the page is live, for example behind a card or
        // the lock. Keys on other tabs are sent to whatever connection they have.
        tab.View.Typed += data => { if (IsLive || !ReferenceEquals(tab, Front)) tab.Connection?.Send(data); };
        // Each layout change in the view resizes the remote Shell to the new cell count.
        tab.View.CellsChanged += (cols, rows) => tab.Connection?.Resize(cols, rows);
        // A paste request reads the clipboard here, where a risky paste can be confirmed.
        tab.View.PasteRequested += () => _ = PasteAsync();
        // The screen's replies to terminal queries go back to the Shell.
        tab.View.Screen.Respond += data => tab.Connection?.Send(data);
        // An empty title falls back to the Shell's name; the strip and subtitle are redrawn with
        // it.
        tab.View.Screen.TitleChanged += title => { tab.Name = title.Length > 0 ? title : tab.Connection?.Shell; FillStrip(); ShowSubtitle(); };
        // The message tells a copy the user selected apart from one where the view had no
        // selection.
        tab.View.Copied += _ => Pill(tab.View.SelectedText is null ? "Copied by the Shell" : "Copied");
        // Hidden until ShowTabs decides which tab is in front.
        tab.View.Visibility = Visibility.Collapsed;
        _screens.Children.Add(tab.View);
    }

    /// <summary>What the strip shows for each tab, from its own name and the Shell's
    /// (<see cref="TerminalSettings.TabTitles"/>).</summary>
    private List<string> TabTitles => TerminalSettings.TabTitles(
        [.. _tabs.Select(t => (t.CustomName, t.Name))]);

    /// <summary>
    /// The three lists are written in _tabs order, so the i-th session and the i-th name are paired
    /// again on restore.
    /// </summary>
    private void SaveTabs()
    {
        _settings.SetSessions(_tabs.Select(t => t.Session), _account);
        _settings.SetTabNames(_tabs.Select(t => t.CustomName), _account);
        _settings.SetSelectedTab(_current, _account);
    }

    /// <summary>
    /// Only the front view is Visible; the others stay in the tree, collapsed.
    /// </summary>
    private void ShowTabs()
    {
        for (var i = 0; i < _tabs.Count; i++)
        {
            _tabs[i].View.Visibility = i == _current ? Visibility.Visible : Visibility.Collapsed;
            // Each tab gets a distinct automation id; only the shown tab
            // keeps the well-known id tests find the terminal by.
            AP.SetAutomationId(_tabs[i].View, i == _current ? "terminal.screen" : $"terminal.screen.{i + 1}");
        }
        FillStrip();
        ShowSubtitle();
    }

    /// <summary>The page's subtitle: the title of the Shell in front, or its name.</summary>
    private void ShowSubtitle() => _subtitle.Text = !_relocked && _tabs.Count > 0
        ? (Front.View.Screen.Title.Length > 0 ? Front.View.Screen.Title : Front.Name ?? "")
        : "";

    /// <summary>The tab strip: shown only when there is more than one tab, the open one
    /// marked, and each tab named and clickable to switch to.</summary>
    private void FillStrip()
    {
        // Rebuilt from scratch rather than patched, so every button's captured index matches the
        // current order.
        _strip.Children.Clear();
        _strip.Visibility = _tabs.Count > 1 ? Visibility.Visible : Visibility.Collapsed;
        // With a single tab the strip is hidden and no buttons are made.
        if (_tabs.Count <= 1) return;
        var titles = TabTitles;
        for (var i = 0; i < _tabs.Count; i++)
        {
            // A fresh copy for each button, so each closure keeps its own index.
            var index = i;
            var open = i == _current;
            var inner = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
            inner.Children.Add(new TextBlock
            {
                Text = titles[i], Foreground = open ? White : Grey, FontSize = 13,
                FontWeight = open ? FontWeights.SemiBold : FontWeights.Normal, MaxWidth = 180, TextTrimming = TextTrimming.CharacterEllipsis,
            });
            // The open tab's button has less padding on the right, making room for its close
            // button.
            Button stripButton = new()
            {
                Content = inner,
                Padding = new Thickness(12, 4, open ? 6 : 12, 4), CornerRadius = new CornerRadius(6), BorderThickness = new Thickness(0),
                Background = new SolidColorBrush(open ? Win.UI.Color.FromArgb(255, 58, 60, 66) : Win.UI.Color.FromArgb(0, 0, 0, 0)),
            };
            if (open)
            {
                var closeInner = new Button
                {
                    Content = W.Glyph("\uE711", 9, Grey), Padding = new Thickness(4), BorderThickness = new Thickness(0), Background = stripButton.Background,
                };
                AP.SetName(closeInner, "Close Tab");
                AP.SetAutomationId(closeInner, "terminal.tab.close");
                closeInner.Click += (_, _) => _ = CloseTabAsync(index);
                inner.Children.Add(closeInner);
            }
            AP.SetName(stripButton, titles[i]);
            AP.SetAutomationId(stripButton, $"terminal.tab.{i + 1}");
            stripButton.Click += (_, _) => Select(index);
            var flyout = new MenuFlyout();
            // Each tab's context menu acts on the index it had when built; the strip is rebuilt
            // after every move or removal, so those indices stay current.
            Add(flyout, "Rename…", "\uE8AC", () => _ = RenameTabAsync(index));
            Add(flyout, "Move Left", "\uE76B", () => MoveTab(index, index - 1), index > 0);
            Add(flyout, "Move Right", "\uE76C", () => MoveTab(index, index + 1), index < _tabs.Count - 1);
            flyout.Items.Add(new MenuFlyoutSeparator());
            Add(flyout, "Close Tab", "\uE711", () => _ = CloseTabAsync(index));
            stripButton.ContextFlyout = flyout;
            _strip.Children.Add(stripButton);
        }
    }

    private void Select(int index)
    {
        // An out-of-range index is ignored; the tab list is saved only when the selection actually
        // changes.
        if (index < 0 || index >= _tabs.Count) return;
        if (index != _current) { _current = index; SaveTabs(); }
        ShowTabs();
        // The page state follows the new front tab's phase, or Connecting if it has not been
        // connected yet.
        if (ShellsOpen) SetState(new State.Connection(Front.Phase ?? new TerminalConnection.Phase.Connecting()));
        // Render runs even when SetState was skipped, so the cards and the New Tab button match
        // the new front tab.
        Render();
        if (IsLive) Front.View.Focus(FocusState.Programmatic);
    }

    private void NewTab()
    {
        // No more than eight tabs, and none while the Shells are not open.
        if (_tabs.Count >= 8 || !ShellsOpen) return;
        var tab = new Tab(TerminalWire.NewSession(), "");
        Install(tab);
        ApplyFont();
        AppLog.Note("terminal", $"new tab ({_tabs.Count} open)");
        Select(_tabs.Count - 1);
        _ui.TryEnqueue(DispatcherQueuePriority.Low, () => Connect(tab));
    }

    /// <summary>Closes a tab: confirmed first when its Shell is live, because closing
    /// ends it and a running program stops.</summary>
    private async Task CloseTabAsync(int index)
    {
        // The last tab is never closed, and a stale index does nothing.
        if (_tabs.Count <= 1 || index < 0 || index >= _tabs.Count) return;
        var tab = _tabs[index];
        // A tab whose Shell is not live is removed at once, with no question.
        if (tab.Phase is not TerminalConnection.Phase.Live) { Remove(tab); return; }
        var (title, body) = TerminalWords.CloseTabAsk;
        if (!await W.AskAsync(XamlRoot, title, body, "Close Tab", destructive: true)) { FocusShell(); return; }
        // The close lands when the Shell says its session is gone.
        tab.Closing = true;
        tab.Connection?.EndShell();
        // If the Shell never confirms, the tab goes anyway after three seconds.
        await Task.Delay(3000);
        // The Ended phase may already have removed it, so it is removed only if still listed.
        if (_tabs.Contains(tab)) Remove(tab);
    }

    private void Remove(Tab tab)
    {
        // A tab already gone is ignored, so PhaseChanged and the three-second fallback can both
        // call this.
        var index = _tabs.IndexOf(tab);
        if (index < 0) return;
        tab.Connection?.Stop();
        tab.Connection = null;
        _screens.Children.Remove(tab.View);
        _tabs.RemoveAt(index);
        // Example with tabs A, B, C: if C (2) is in front and A (0) is removed, _current becomes
        // 1, still C. If C is removed, _current drops to 1, B. If B is in front and removed,
        // _current stays 1, which is now C.
        if (index < _current || _current >= _tabs.Count) _current = Math.Max(_current - 1, 0);
        SaveTabs();
        AppLog.Note("terminal", $"closed a tab ({_tabs.Count} open)");
        // Select redraws the strip, shows the new front view and brings the page state in line
        // with it.
        Select(_current);
    }

    private async Task RenameTabAsync(int index)
    {
        if (index < 0 || index >= _tabs.Count) return;
        var tab = _tabs[index];
        // The hint shows the Shell's name, or "Shell n" for its position when there is none.
        var field = new TextBox { Text = tab.CustomName, PlaceholderText = tab.Name ?? $"Shell {index + 1}", MaxLength = 40 };
        AP.SetAutomationId(field, "terminal.tab.name");
        var (title, body) = TerminalWords.RenameAsk;
        if (await W.AskAsync(XamlRoot, title, body, "Rename", destructive: false, field: field))
        {
            // The text is trimmed and cut to 40 characters; an empty result clears the custom
            // name.
            tab.CustomName = field.Text.Trim().Length > 40 ? field.Text.Trim()[..40] : field.Text.Trim();
            SaveTabs();
            FillStrip();
            AppLog.Note("terminal", tab.CustomName.Length == 0 ? "tab name cleared" : "tab renamed");
        }
        // Give the keys back to the Shell once the dialog is gone.
        FocusShell();
    }

    private void MoveTab(int from, int to)
    {
        if (from < 0 || from >= _tabs.Count || to < 0 || to >= _tabs.Count || from == to) return;
        // The front tab is remembered as an object, so the selection follows it; for example,
        // moving tab 0 to 1 while tab 1 is in front leaves that tab in front at index 0.
        var open = Front;
        var moved = _tabs[from];
        _tabs.RemoveAt(from);
        _tabs.Insert(to, moved);
        _current = _tabs.IndexOf(open);
        SaveTabs();
        ShowTabs();
        AppLog.Note("terminal", $"moved tab {from + 1} to {to + 1}");
    }

    /// <summary>Moves to the next tab; a negative <paramref name="step"/> goes backward.</summary>
    private void Cycle(int step)
    {
        // Wraps at both ends; for example, with three tabs, step -1 from tab 0 gives (0 - 1 + 3) %
        // 3 = 2.
        if (_tabs.Count > 1) Select((_current + step + _tabs.Count) % _tabs.Count);
    }

    // ---------- the page's body --------------------------------------------

    /// <summary>Installs the next state and redraws the page from it.</summary>
    private void SetState(State next)
    {
        // Records compare by value, so an unchanged state is not replaced, but the page is still
        // redrawn.
        if (_state == next) { Render(); return; }
        _state = next;
        Render();
    }

    /// <summary>What the page is doing: asking, waiting for consent, off, locked,
    /// checking the add-on, needing the add-on, or connected in some phase.</summary>
    private abstract record State
    {
        /// <summary>
        /// Before OpenAsync has decided what to show, including while Windows Hello is prompting.
        /// </summary>
        public sealed record Asking : State;

        /// <summary>
        /// The Terminal is not yet allowed for this account; the consent card is shown.
        /// </summary>
        public sealed record Consent : State;

        /// <summary>
        /// The user said Not Now; the Off card can still turn the Terminal on.
        /// </summary>
        public sealed record Off : State;

        /// <summary>Windows Hello was refused or unavailable; <paramref name="Why"/> says
        /// why when there is something to say.</summary>
        public sealed record Locked(string Why) : State;

        /// <summary>
        /// The add-on status request is in flight.
        /// </summary>
        public sealed record Checking : State;

        /// <summary>
        /// The gateway reported the add-on missing.
        /// </summary>
        public sealed record NeedsAddOn : State;

        /// <summary>The Shell in front, in the given phase.</summary>
        public sealed record Connection(TerminalConnection.Phase Phase) : State;
    }

    /// <summary>A card for the page's notice area, on a dark backdrop.</summary>
    private FrameworkElement Card(TerminalWords.Card card, Action action = null, Action secondary = null)
    {
        // A card gets a button only when both its words and an action are given.
        var state = W.State(card.Glyph, card.Title, card.Body,
            card.Button is not null && action is not null ? (card.Button, action) : null,
            card.Secondary is not null && secondary is not null ? (card.Secondary, secondary) : null,
            "terminal.card", White, Grey);
        // A dim card's backdrop is partly see-through, so the Shell's picture shows behind it;
        // otherwise it is opaque.
        return new Grid
        {
            Background = new SolidColorBrush(Win.UI.Color.FromArgb((byte)(card.Dim ? 209 : 255), 19, 20, 23)),
            Children = { state },
        };
    }

    /// <summary>Draws the page from the state: the card or loading message, the
    /// reconnecting banner, and whether a new tab can be added.</summary>
    private void Render()
    {
        // With no tabs there is no Front to draw for, so nothing is done.
        if (_tabs.Count == 0) return;
        FrameworkElement body = null;
        var showBanner = false;
        // The re-lock card takes precedence over every state, so the Shells stay hidden until
        // unlocked.
        if (_relocked)
        {
            // Locked again while the app was away: the Shells stay hidden until unlocked.
            body = Card(TerminalWords.LockedAgain(_relockWhy), () => _ = UnlockAgainAsync());
        }
        else switch (_state)
            {
                case State.Asking:
                    // The unlock card appears only when Windows Hello will actually be asked;
                    // otherwise a plain loading message.
                    body = _settings.RequiresUnlock && _settings.Allowed(_account) ? Card(TerminalWords.Unlock(Computer)) : LoadingCard("Connecting…");
                    break;
                case State.Consent:
                    body = Consent();
                    break;
                case State.Off:
                    body = Card(TerminalWords.Off(Computer), TurnOn);
                    break;
                case State.Locked lk:
                    // The Locked card's button runs the whole opening sequence again.
                    body = Card(TerminalWords.Locked(lk.Why), () => _ = OpenAsync());
                    break;
                case State.Checking:
                    body = LoadingCard("Connecting…");
                    break;
                case State.NeedsAddOn:
                    // The card's words change once _updateAsked is set.
                    body = Card(TerminalWords.NeedsAddOn(Computer, _updateAsked), UpdateAddOn);
                    break;
                // A Live phase matches none of the inner cases, so body stays null and the Shell
                // is shown bare.
                case State.Connection { Phase: var phase }:
                    var tab = Front;
                    switch (phase)
                    {
                        case TerminalConnection.Phase.Connecting:
                            body = LoadingCard("Opening a shell…");
                            break;
                        case TerminalConnection.Phase.Reconnecting:
                            // Reconnecting draws no card, just the banner over the last picture.
                            showBanner = true;
                            break;
                        case TerminalConnection.Phase.Ended ended:
                            // The Ended card starts a new Shell without asking, since there is
                            // nothing running to lose.
                            body = Card(TerminalWords.Ended(ended.Code, tab.EndedHere), () => _ = NewShellAsync(false));
                            break;
                        case TerminalConnection.Phase.Stopped stopped:
                            // The Stopped card's button reconnects this tab directly; it does not
                            // check the add-on again.
                            body = Card(TerminalWords.Stopped(stopped.Ending, Computer),
                                () => Connect(tab), null);
                            break;
                    }
                    break;
            }
        _notice.Content = body;
        _notice.Visibility = body is null ? Visibility.Collapsed : Visibility.Visible;
        _banner.Visibility = showBanner ? Visibility.Visible : Visibility.Collapsed;
        // New Tab is enabled only while Shells are open and fewer than eight tabs exist.
        _add.IsEnabled = ShellsOpen && _tabs.Count < 8;
        // Nothing can be clicked or typed through to the front view while a card covers it.
        Front.View.IsHitTestVisible = body is null;      // nothing is typed past a card
        ShowSubtitle();
    }

    /// <summary>
    /// Uses the same panel colour as the screens, so the loading state does not flash a different
    /// background.
    /// </summary>
    private FrameworkElement LoadingCard(string words)
    {
        var stack = new StackPanel { Spacing = 10, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
        stack.Children.Add(new ProgressRing { IsActive = true, Width = 28, Height = 28 });
        stack.Children.Add(new TextBlock { Text = words, Foreground = Grey, HorizontalAlignment = HorizontalAlignment.Center });
        return new Grid { Background = TerminalView.Panel, Children = { stack } };
    }

    /// <summary>
    /// Builds the consent card by hand: a title, one row per point with warning points tinted
    /// orange, and the Yes and No buttons.
    /// </summary>
    private FrameworkElement Consent()
    {
        var stack = new StackPanel { Spacing = 10, HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center, MaxWidth = 520, Margin = new Thickness(24) };
        AP.SetAutomationId(stack, "terminal.consent");
        var card = TerminalWords.Consent(Computer, _settings.RequiresUnlock);
        stack.Children.Add(new FontIcon
            { Glyph = W.Symbol("terminal"), FontSize = 40, Foreground = Grey, HorizontalAlignment = HorizontalAlignment.Center });
        stack.Children.Add(new TextBlock
            { Text = card.Title, FontSize = 20, FontWeight = FontWeights.SemiBold, Foreground = White,
              TextAlignment = TextAlignment.Center, TextWrapping = TextWrapping.Wrap, HorizontalAlignment = HorizontalAlignment.Center });
        foreach (var point in TerminalWords.ConsentPoints(_settings.RequiresUnlock))
        {
            var grid = new Grid { ColumnSpacing = 10 };
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(22) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            grid.Children.Add(new FontIcon { Glyph = W.Symbol(point.Glyph), FontSize = 15,
                Foreground = point.Warning ? W.Orange : Grey,
                VerticalAlignment = VerticalAlignment.Top, Margin = new Thickness(0, 2, 0, 0) });
            var text = new TextBlock { TextWrapping = TextWrapping.Wrap, FontSize = 14 };
            text.Inlines.Add(new Microsoft.UI.Xaml.Documents.Run { Text = point.Lead, FontWeight = FontWeights.SemiBold, Foreground = White });
            text.Inlines.Add(new Microsoft.UI.Xaml.Documents.Run { Text = point.Rest, Foreground = Grey });
            Grid.SetColumn(text, 1);
            grid.Children.Add(text);
            stack.Children.Add(grid);
        }
        // Yes comes first and is the accented button.
        var row = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 10,
            HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(0, 8, 0, 0) };
        var yes = new Button { Content = card.Button, Style = W.Res<Style>("AccentButtonStyle") };
        AP.SetAutomationId(yes, "terminal.turnOn");
        yes.Click += (_, _) => TurnOn();
        var no = new Button { Content = card.Secondary };
        AP.SetAutomationId(no, "terminal.notNow");
        no.Click += (_, _) => NotNow();
        row.Children.Add(yes);
        row.Children.Add(no);
        stack.Children.Add(row);
        return new Grid { Background = TerminalView.Panel, Children = { stack } };
    }

    private void UpdateAddOn()
    {
        // The first press only records that an update was asked for and redraws the card; the next
        // press checks the add-on again.
        if (!_updateAsked) { _updateAsked = true; Render(); return; }
        // Asked already: check the add-on again.
        _ = CheckAndConnectAsync();
    }

    // ---------- the ⋯ menu -------------------------------------------------

    /// <summary>
    /// Appends one command to the menu.
    /// </summary>
    /// <param name="menu">The menu this command belongs to.</param>
    /// <param name="text">The command text shown to the user.</param>
    /// <param name="glyph">The command glyph.</param>
    /// <param name="act">What the command does.</param>
    /// <param name="enabled">Whether the command can be used now.</param>
    /// <returns>The created command.</returns>
    private static MenuFlyoutItem Add(MenuFlyout menu, string text, string glyph, Action act, bool enabled = true)
    {
        var item = new MenuFlyoutItem { Text = text,
            Icon = new FontIcon { Glyph = glyph }, IsEnabled = enabled };
        item.Click += (_, _) => act();
        menu.Items.Add(item);
        return item;
    }

    /// <summary>Fills the menu from the page and the preferences as they are when it opens.</summary>
    private void FillMenu(MenuFlyout menu)
    {
        // Emptied first, because the same flyout is reused on every opening.
        menu.Items.Clear();
        var live = IsLive;
        var open = ShellsOpen;
        // Paste only where there is a Shell to take it.
        if (!_relocked)
        {
            // Paste is enabled only when a Shell is live and the clipboard holds text.
            Add(menu, "Paste", "\uE77F", () => _ = PasteAsync(), live && SafeClipboard.TryContains(Win.ApplicationModel.DataTransfer.StandardDataFormats.Text));
            Add(menu, "Copy All", "\uE8C8", CopyAll, open);
            Add(menu, "Select Text…", "\uE8B3", () => _ = SelectTextAsync(), open);
            menu.Items.Add(new MenuFlyoutSeparator());
        }
        var size = _settings.FontSize;
        // Sizes run from 8 to 32, and Default Size means 16, the same value TextSize(0) sets.
        Add(menu, "Bigger", "\uE8E8", () => TextSize(1), size < 32);
        Add(menu, "Smaller", "\uE8E7", () => TextSize(-1), size > 8);
        Add(menu, "Default Size", "\uE8D3", () => TextSize(0), size != 16).Icon = null;
        // The font, with a check on the one that is on.
        var fonts = new MenuFlyoutSubItem { Text = "Font", Icon = new FontIcon { Glyph = "\uE8D2" } };
        foreach (var face in Enum.GetValues<TerminalSettings.Face>())
        {
            var item = new ToggleMenuFlyoutItem { Text = TerminalSettings.Title(face), IsChecked = face == _settings.FontFace };
            // A copy for each item, so each click sets its own face.
            var chosen = face;
            item.Click += (_, _) => { _settings.FontFace = chosen; ApplyFont(); AppLog.Note("terminal", $"font {chosen}"); };
            fonts.Items.Add(item);
        }
        menu.Items.Add(fonts);
        menu.Items.Add(new MenuFlyoutSeparator());
        var locked = new ToggleMenuFlyoutItem { Text = "Require Windows Hello", IsChecked = _settings.RequiresUnlock, Icon = new FontIcon { Glyph = "\uE72E" } };
        locked.Click += (_, _) => _ = ToggleLockAsync();
        menu.Items.Add(locked);
        // While re-locked only font and lock items appear; no Shell or tab actions.
        if (_relocked) return;
        // The separator is added only when at least one Shell or tab item may follow.
        if (ShellsOpen || _tabs.Count > 1 || _state is State.Connection { Phase: not TerminalConnection.Phase.Connecting })
            menu.Items.Add(new MenuFlyoutSeparator());
        if (ShellsOpen) Add(menu, "New Tab", "\uE8A0", NewTab, _tabs.Count < 8);
        if (_tabs.Count > 1)
        {
            Add(menu, "Rename Tab…", "\uE8AC", () => _ = RenameTabAsync(_current));
            Add(menu, "Close Tab", "\uE711", () => _ = CloseTabAsync(_current));
        }
        if (_state is State.Connection { Phase: not TerminalConnection.Phase.Connecting })
        {
            // New Shell asks for confirmation only when a Shell is live, because only then does
            // something running stop.
            Add(menu, "New Shell", "\uE756", () => _ = NewShellAsync(live));
        }
        if (live) Add(menu, "End Shell", "\uE7E8", () => _ = EndShellAsync());
    }

    /// <summary>Turning the lock on is immediate; turning it off needs Windows Hello first.</summary>
    private async Task ToggleLockAsync()
    {
        // Turning the lock on needs no check and takes effect from the next opening or window
        // hide.
        if (!_settings.RequiresUnlock) { _settings.RequiresUnlock = true; return; }
        // Any answer but Refused lets it through, so a PC that cannot check Windows Hello can
        // still turn it off.
        if (await TerminalUnlock.UnlockAsync(true, "Turn off Require Windows Hello for the Terminal") == TerminalUnlock.Answer.Refused) return;
        _settings.RequiresUnlock = false;
        AppLog.Note("terminal", "lock turned off");
        // Turning the lock off while re-locked also unlocks the Shells.
        if (_relocked) Unlocked();
        Render();
    }

    private async Task PasteAsync()
    {
        // Nothing is pasted unless a Shell is live and the clipboard offers text.
        if (!IsLive || SafeClipboard.TryGetContent() is not { } content || !content.Contains(Win.ApplicationModel.DataTransfer.StandardDataFormats.Text)) return;
        string text;
        // A failed clipboard read drops the paste silently.
        try { text = await content.GetTextAsync(); } catch (Exception) { return; }
        if (text.Length == 0) { return; }
        var tab = Front;
        var shell = tab.View.Screen.BracketedPaste;
        // PasteAsks decides, from the text and whether the Shell uses bracketed paste, whether the
        // user must confirm.
        if (TerminalWords.PasteAsks(text, shell))
        {
            var (title, body) = TerminalWords.PasteAsk(TerminalWords.PasteLines(text));
            if (!await W.AskAsync(XamlRoot, title, body, "Paste", destructive: false)) { FocusShell(); return; }
        }
        AppLog.Note("terminal", $"paste {Encoding.UTF8.GetByteCount(text)} bytes");
        // Bracketed paste is read again here, because the Shell may have changed mode while the
        // dialog was open.
        tab.Connection?.Send(TerminalKeys.Paste(text, tab.View.Screen.BracketedPaste));
        tab.View.Focus(FocusState.Programmatic);
    }

    /// <summary>Puts the Shell's whole picture on the clipboard.</summary>
    private void CopyAll()
    {
        // Copies the whole text of the front tab's screen and confirms with a pill.
        MediaActions.CopyText(Front.View.Screen.AllText());
        Pill("Copied");
    }

    private async Task SelectTextAsync()
    {
        // The Shell's text in a read-only box where it can be selected with the mouse.
        var box = new TextBox { AcceptsReturn = true, Text = Front.View.Screen.AllText(), IsReadOnly = true, TextWrapping = TextWrapping.NoWrap,
            FontFamily = new FontFamily(TerminalSettings.Family(_settings.FontFace)), FontSize = 13, Height = 420, Width = 560 };
        ScrollViewer.SetHorizontalScrollBarVisibility(box, ScrollBarVisibility.Auto);
        AP.SetAutomationId(box, "terminal.text");
        var dialog = new ContentDialog { Title = "Select Text", Content = box, CloseButtonText = "Done" };
        // The caret starts at the end, so the latest lines are in view.
        box.Loaded += (_, _) => box.Select(box.Text.Length, 0);     // start at the end
        await SafeDialog.ShowAsync(XamlRoot, dialog);
        FocusShell();
    }

    private void Pill(string words)
    {
        _pill.Child = new TextBlock { Text = words, Foreground = White, FontSize = 13 };
        _pill.Visibility = Visibility.Visible;
        // Remembered, so the hide below can tell whether a newer pill has replaced this one.
        var shown = _pill.Child;
        Task.Delay(2000).ContinueWith(_ =>
        {
            // Example: a second pill shown one second after the first replaces the child, so the
            // first timer leaves it visible; the second timer hides it.
            if (!_navigatedOut && !AppShutdown.Stopping) _ui.TryEnqueue(() => { if (!_navigatedOut && !AppShutdown.Stopping && _pill.Child == shown) _pill.Visibility = Visibility.Collapsed; });
        });
    }

    private void TextSize(int step)
    {
        // Step 0 resets to 16; otherwise the step is added to the saved size.
        _settings.FontSize = step == 0 ? 16 : _settings.FontSize + step;
        ApplyFont();
    }

    private void ApplyFont()
    {
        var family = TerminalSettings.Family(_settings.FontFace);
        // Applied to every tab, hidden ones too, so switching tabs shows no change of size.
        foreach (var tab in _tabs) tab.View.SetFont(family, _settings.FontSize);
    }

    /// <summary>A fresh Shell for the tab in front.</summary>
    private async Task NewShellAsync(bool confirm)
    {
        // The tab is taken before the dialog, so the Shell replaced is the one that was in front
        // when asked.
        var tab = Front;
        if (confirm)
        {
            // A new Shell replaces a running one, and a running program
            // stops as a result: confirmed first.
            var (title, body) = TerminalWords.NewShellAsk;
            if (!await W.AskAsync(XamlRoot, title, body, "New Shell", destructive: true)) return;
        }
        // A live Shell is ended first; the new one comes up once the old one
        // says it is finished.
        if (tab.Phase is TerminalConnection.Phase.Live)
        {
            // The new Shell starts from PhaseChanged once the old one reports Ended.
            tab.NewAfterEnd = true;
            tab.Connection?.EndShell();
        }
        else
        {
            // With no live Shell there is nothing to end: a fresh session id is saved, the view
            // cleared and the tab connected.
            tab.Session = TerminalWire.NewSession();
            SaveTabs();
            tab.View.Clear();
            Connect(tab);
        }
    }

    private async Task EndShellAsync()
    {
        var (title, body) = TerminalWords.EndShellAsk;
        var tab = Front;
        if (!await W.AskAsync(XamlRoot, title, body, "End Shell", destructive: true)) { FocusShell(); return; }
        // Lets the Ended card say the Shell was ended from here rather than on its own.
        tab.EndedHere = true;
        tab.Connection?.EndShell();
    }

    private void FocusShell()
    {
        // Focuses only when a Shell is live, so focus does not land on a view behind a card.
        if (IsLive && _tabs.Count > 0) Front.View.Focus(FocusState.Programmatic);
    }

    /// <summary>Locks the page again when the window is hidden while Windows Hello is
    /// required and the page is past consent, and asks to unlock when it is shown again.</summary>
    private void OnWindowVisibility(object sender, WindowVisibilityChangedEventArgs e)
    {
        if (!e.Visible)
        {
            // Nothing to lock when Windows Hello is not required or the page has not yet reached
            // the add-on check or a connection.
            var settled = !_settings.RequiresUnlock
                          || _state is not State.Checking and not State.NeedsAddOn and not State.Connection;
            if (settled) return;
            if (!_relocked) AppLog.Note("terminal", "locked again (the app went away)");
            // The connections keep running; only the page is hidden behind the locked-again card,
            // and IsLive turns false so keys stop.
            _relocked = true;
            _relockWhy = null;
            Render();
        }
        else if (_relocked) _ = UnlockAgainAsync();
    }

    /// <summary>
    /// Keeps a second Windows Hello request from starting while one is still open.
    /// </summary>
    private bool _unlocking;
    /// <summary>
    /// _relocked is separate from _state, so unlocking returns to exactly where the page was.
    /// _navigatedOut is checked after awaits and in background continuations.
    /// </summary>
    private bool _relocked, _navigatedOut;

    private async Task UnlockAgainAsync()
    {
        // Does nothing when not re-locked or when a prompt is already open, for example when the
        // window is shown twice quickly.
        if (!_relocked || _unlocking) return;
        _unlocking = true;
        var answer = await TerminalUnlock.UnlockAsync(true);
        // Cleared before acting on the answer, so the card's button can ask again after a refusal.
        _unlocking = false;
        switch (answer)
        {
            case TerminalUnlock.Answer.Unlocked: Unlocked(); break;
            // A refusal leaves the page locked, with the card's default words.
            case TerminalUnlock.Answer.Refused: _relockWhy = null; break;
            case TerminalUnlock.Answer.Unavailable:
                _relockWhy = "This PC can’t check Windows Hello right now. You can turn off Require Windows Hello in the ⋯ menu."; break;
        }
        Render();
    }

    private void Unlocked()
    {
        _relocked = false; _relockWhy = null;
        ShowTabs();
        Render();
        // A command timer refused while locked is scheduled now that the Shell can take it.
        if (_tabs.Count > 0 && IsLive && Front.PendingCommand is not null) SchedulePendingCommand(Front);
        FocusShell();
    }

    // ---------- keys not meant for a Shell ---------------------------------

    private static bool Down(Windows.System.VirtualKey key)
        => Microsoft.UI.Input.InputKeyboardSource.GetKeyStateForCurrentThread(key).HasFlag(Win.UI.Core.CoreVirtualKeyStates.Down);

    private void OnKey(object sender, KeyRoutedEventArgs e)
    {
        // Key states are read directly because the event carries no modifier flags.
        var control = Down(Windows.System.VirtualKey.Control);
        var shift = Down(Windows.System.VirtualKey.Shift);
        // Until the Terminal is on, Enter and Escape answer the consent question.
        if (_state is State.Consent && !_relocked)
        {
            // Enter says yes and Escape says not now; no other key is handled while consent is
            // being asked.
            if (e.Key == Windows.System.VirtualKey.Enter) { TurnOn(); e.Handled = true; }
            else if (e.Key == Windows.System.VirtualKey.Escape) { NotNow(); e.Handled = true; }
            return;
        }
        // Keys without Control pass on to the Shell untouched.
        if (!control) return;
        switch (e.Key)
        {
            case Windows.System.VirtualKey.T when shift: NewTab(); e.Handled = true; break;
            case Windows.System.VirtualKey.W when shift: _ = CloseTabAsync(_current); e.Handled = true; break;
            // Control+Tab goes forward and Control+Shift+Tab goes back, wrapping at the ends.
            case Windows.System.VirtualKey.Tab: Cycle(shift ? -1 : 1); e.Handled = true; break;
            case Windows.System.VirtualKey.Add or PlusKey: TextSize(1); e.Handled = true; break;
            // The Shift condition covers both keys here.
            case Windows.System.VirtualKey.Subtract or MinusKey when !shift: TextSize(-1); e.Handled = true; break;
            // Control+0 on the main row or the number pad resets the size to 16.
            case Windows.System.VirtualKey.Number0 or Windows.System.VirtualKey.NumberPad0: TextSize(0); e.Handled = true; break;
        }
    }

    /// <summary>One tab: its session, its view, and its connection.</summary>
    private sealed class Tab
    {
        /// <summary>
        /// The id saved per account to reach this tab's remote session; replaced when the Shell
        /// ends or New Shell starts one.
        /// </summary>
        public string Session;
        /// <summary>
        /// The name the user gave the tab; empty when there is none.
        /// </summary>
        public string CustomName;
        public readonly TerminalView View;
        public TerminalConnection Connection;
        /// <summary>
        /// The last phase this tab reported; null before its first Connect.
        /// </summary>
        public TerminalConnection.Phase Phase;
        /// <summary>
        /// The Shell's name or the screen's title, used when there is no custom name.
        /// </summary>
        public string Name;
        /// <summary>
        /// Set by End Shell and cleared by Connect, so the Ended card can say who ended it.
        /// </summary>
        public bool EndedHere;
        /// <summary>
        /// Set by New Shell on a live tab; PhaseChanged reconnects when the Ended phase arrives.
        /// </summary>
        public bool NewAfterEnd;
        /// <summary>
        /// Set once closing is confirmed; PhaseChanged removes the tab on Ended.
        /// </summary>
        public bool Closing;
        /// <summary>
        /// A command waiting to be typed once the Shell is live; cleared when typed or dropped.
        /// </summary>
        public string PendingCommand;
        /// <summary>
        /// The timer for the waiting command; null when none is scheduled.
        /// </summary>
        public CancellationTokenSource CommandCts;
        /// <summary>
        /// Whether output arrived since the last Connect; it picks the shorter typing delay.
        /// </summary>
        public bool SawOutput;
        /// <summary>
        /// Set when the connection signals Reset. A waiting command is then offered by dialog
        /// rather than typed.
        /// </summary>
        public bool Resumed;

        public Tab(string session, string customName)
        {
            Session = session;
            CustomName = customName;
            View = new TerminalView();
        }
    }
}
