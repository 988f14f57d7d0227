using System.Runtime.InteropServices;
using System.Text;
using Taltedex.Core.Gateways;
using Taltedex.Core.Net;
using Taltedex.Core.Terminal;
using IxdaZo.Features.Attachments;
using IxdaZo.Features.Transcript;
using IxdaZo.Features.Worker;
using IxdaZo.Services;
using IxdaZo.Shell;
using Microsoft.UI;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Input;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Navigation;
using Windows.ApplicationModel.DataTransfer;
using Windows.System;
using Windows.UI;
using Windows.UI.Core;

namespace IxdaZo.Features.Workspace;

/// A real terminal on the computer that hosts the account's Taltedex, one shell per tab. Opt in
/// once for this computer; the lock, the add-on and the connection each show a card while they
/// are not ready, and the page locks again when the app window goes out of view.
public sealed class TerminalPage : Page
{
    private int _current;   // the index of the tab on screen
    private DispatcherQueue? _ui;

    private readonly TerminalSettings _settings = new(FilePreferences.Shared);
    private readonly List<Tab> _tabs = [];
    private readonly Grid _root = new() { Background = TerminalView.Panel };
    private readonly TextBlock _title = W.Text("Terminal", 17, null, true, false);
    private readonly TextBlock _subtitle = W.Text("", 12, null, false, false);
    private readonly Button _add = W.BarButton("\uE710", "New Tab", "terminal.newTab");
    private readonly Button _more = W.BarButton("\uE712", "More", "terminal.more");
    private readonly StackPanel _strip = new() { Orientation = Orientation.Horizontal, Spacing = 4, Padding = new(8, 4, 8, 4) };
    private readonly Grid _screens = new();
    private readonly ContentControl _notice = new() { IsTabStop = false, HorizontalContentAlignment = HorizontalAlignment.Stretch, VerticalContentAlignment = VerticalAlignment.Stretch };
    private readonly Border _banner = new()
    {
        HorizontalAlignment = HorizontalAlignment.Center,
        VerticalAlignment = VerticalAlignment.Top,
        Margin = new(0, 8, 0, 0),
        Padding = new(14, 6, 14, 6),
        CornerRadius = new(14),
        Visibility = Visibility.Collapsed,
        Background = new SolidColorBrush(Color.FromArgb(230, 50, 52, 58)),
    };
    private readonly Border _pill = new()
    {
        HorizontalAlignment = HorizontalAlignment.Center,
        VerticalAlignment = VerticalAlignment.Bottom,
        Margin = new(0, 0, 0, 24),
        Padding = new(16, 8, 16, 8),
        CornerRadius = new(16),
        Visibility = Visibility.Collapsed,
        Background = new SolidColorBrush(Color.FromArgb(235, 60, 62, 68)),
    };

    private string _account = "";
    private State _state = new State.Asking();
    private bool _updateAsked;
    private bool _relocked;
    private bool _unlocking;
    private string? _relockWhy;

    private static readonly Brush White = new SolidColorBrush(Color.FromArgb(255, 255, 255, 255));
    private static readonly Brush Grey = new SolidColorBrush(Color.FromArgb(255, 184, 184, 184));

    public TerminalPage()
    {
        // Not cached, each visit gets a fresh page with no tabs. OnNavigatedTo adds the saved tabs
        // without clearing the list, so it relies on starting empty.
        NavigationCacheMode = NavigationCacheMode.Disabled;
        Content = _root;
        RequestedTheme = ElementTheme.Dark;

        _root.RowDefinitions.Add(new() { Height = GridLength.Auto });
        _root.RowDefinitions.Add(new() { Height = GridLength.Auto });
        _root.RowDefinitions.Add(new() { Height = new(1, GridUnitType.Star) });

        // The Terminal's own bar: its name, and beside it the shell's own window title once
        // there is one
        PageBar.Title(_title, "terminal");
        var bar = new Grid { Padding = PageBar.Padding(10, 6) };
        bar.ColumnDefinitions.Add(new() { Width = new(1, GridUnitType.Star) });
        bar.ColumnDefinitions.Add(new() { Width = GridLength.Auto });
        var titles = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 10 };
        _title.Foreground = White;
        _subtitle.Foreground = Grey;
        AutomationProperties.SetAutomationId(_subtitle, "terminal.subtitle");
        titles.Children.Add(_title);
        titles.Children.Add(_subtitle);
        bar.Children.Add(titles);

        var actions = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 4 };
        _add.Click += (_, _) => NewTab();
        // the whole menu, built fresh each time it opens
        var menu = new MenuFlyout { Placement = FlyoutPlacementMode.BottomEdgeAlignedRight };
        menu.Opening += (_, _) => FillMenu(menu);
        _more.Flyout = menu;
        actions.Children.Add(_add);
        actions.Children.Add(_more);
        Grid.SetColumn(actions, 1);
        bar.Children.Add(actions);

        _root.Children.Add(bar);

        // one strip of tabs, hidden while there is only one; every tab's screen sits in the same
        // stage, the Front one visible, with the notice, the banner and the pill above them
        AutomationProperties.SetAutomationId(_strip, "terminal.tabs");
        Grid.SetRow(_strip, 1);
        _root.Children.Add(_strip);

        var stage = new Grid();
        stage.Children.Add(_screens);
        stage.Children.Add(_notice);
        _banner.Child = new TextBlock { Text = "Reconnecting…", Foreground = White, FontSize = 13 };
        AutomationProperties.SetAutomationId(_banner, "terminal.banner");
        stage.Children.Add(_banner);
        AutomationProperties.SetAutomationId(_pill, "terminal.pill");
        stage.Children.Add(_pill);
        Grid.SetRow(stage, 2);
        _root.Children.Add(stage);

        AutomationProperties.SetAutomationId(_notice, "terminal.notice");

        PreviewKeyDown += OnKey;
    }

    /// The name the cards use for the computer that hosts this account's Taltedex.
    private string Computer => TerminalWords.ComputerName(HostWord.GatewayName);
    private Tab Front => _tabs[_current];
    private bool ShellsOpen => _state is State.Connection && !_relocked;

    /// The Front tab's shell is live and the page is not locked.
    private bool IsLive => _state is State.Connection { Phase: TerminalConnection.Phase.Live } && !_relocked;

    protected override async void OnNavigatedTo(NavigationEventArgs e)
    {
        base.OnNavigatedTo(e);
        // Stored so that connection events and timers can be handed back to the UI thread.
        _ui = DispatcherQueue.GetForCurrentThread();
        var client = AppState.Client;
        // With no client the page has no tabs and renders nothing.
        if (client is null) return;
        _account = client.AccountId;

        // the tabs saved for this account come back in order, with their own names, and the one
        // that was selected is selected again
        var saved = _settings.TabNames(_account);
        var sessions = _settings.Sessions(_account);
        for (var i = 0; i < sessions.Count; i++)
            Install(new Tab(sessions[i], i < saved.Count ? saved[i] : ""));
        // A saved index past the end comes back as the last tab, for example 5 with three tabs
        // gives 2.
        _current = Math.Clamp(_settings.SelectedTab(_account), 0, _tabs.Count - 1);
        ShowTabs();
        ApplyFont();

        // the app window going out of view locks the page again
        if (App.Window is { } window) window.VisibilityChanged += OnWindowVisibility;

        await OpenAsync();
    }

    protected override void OnNavigatedFrom(NavigationEventArgs e)
    {
        base.OnNavigatedFrom(e);
        if (App.Window is { } window) window.VisibilityChanged -= OnWindowVisibility;
        foreach (var tab in _tabs)
        {
            tab.Connection?.Stop();
            // Clearing the connection makes any phase still in flight fail PhaseChanged's check.
            tab.Connection = null;
        }
    }

    /// Weighs the opt-in, the lock, the add-on, and this computer, in that order, then connects;
    /// each answer shows its card, and the card's button says the words to do the next.
    private async Task OpenAsync()
    {
        SetState(new State.Asking());
        // The opt-in is checked before Windows Hello, so an account that has not opted in is never
        // asked to unlock.
        if (!_settings.Allowed(_account)) { SetState(new State.Consent()); return; }
        switch (await TerminalUnlock.UnlockAsync(_settings.RequiresUnlock, null))
        {
            case TerminalUnlock.Answer.Refused: SetState(new State.Locked(null)); return;
            case TerminalUnlock.Answer.Unavailable:
                SetState(new State.Locked("This PC can’t check Windows Hello right now. You can turn off Require Windows Hello in the ⋯ menu.")); return;
        }
        await CheckAndConnectAsync();
    }

    /// Asks Taltedex whether the add-on is there and ready for this computer, then connects every
    /// tab or shows why not. A failed request counts as status 0.
    private async Task CheckAndConnectAsync()
    {
        var client = AppState.Client;
        if (client is null) return;
        SetState(new State.Checking());
        System.Text.Json.Nodes.JsonNode? body = null;
        int status;
        TerminalWire.AddOn verdict;
        try
        {
            var answer = await client.Session.SendAsync(HttpMethod.Get, "/api/plugins/ixdazo-push/status");
            status = answer.Status;
            // An OK answer with no JSON becomes an empty object. A null body therefore always
            // means the request did not succeed.
            if (answer.Ok) body = answer.Json ?? new System.Text.Json.Nodes.JsonObject();
        }
        catch (Exception) { status = 0; }
        verdict = TerminalWire.AddOnFrom(status, body);
        // the verdict and the status it came from, on a line of its own
        AppLog.Note("terminal", $"add-on says {verdict} (status {status})");
        switch (verdict)
        {
            case TerminalWire.AddOn.Missing: SetState(new State.NeedsAddOn()); break;
            // Locked and NoBridge show as a stopped connection, so the card's button runs Connect
            // on the Front tab and on every tab with no connection to try again.
            case TerminalWire.AddOn.Locked: SetState(new State.Connection(new TerminalConnection.Phase.Stopped(new(TerminalWire.EndingKind.Locked, null)))); break;
            case TerminalWire.AddOn.NoBridge: SetState(new State.Connection(new TerminalConnection.Phase.Stopped(new(TerminalWire.EndingKind.Bridge, null)))); break;
            // Every tab connects, not just the Front one, so background shells are live when their
            // tabs are picked.
            default: foreach (var tab in _tabs) Connect(tab); break;
        }
    }

    /// The turn-on card's button: the opt-in is kept for this account, then the page opens.
    private void TurnOn()
    {
        // It only acts from the opt-in or Off card, so a second tap while opening does nothing.
        if (_state is not State.Consent and not State.Off) return;
        _settings.SetAllowed(true, _account);
        AppLog.Note("terminal", "turned on for this computer");
        _ = OpenAsync();
    }

    /// Not now: the Terminal stays off, with a card that can still turn it on.
    private void NotNow()
    {
        if (_state is State.Consent) SetState(new State.Off());
    }

    private void Connect(Tab tab)
    {
        var client = AppState.Client;
        if (client is null) return;
        // The old connection is stopped before the new one takes its place; any phase it still
        // delivers then fails the check at the top of PhaseChanged.
        tab.Connection?.Stop();
        tab.EndedHere = false;
        Func<IReadOnlyList<KeyValuePair<string, string>>, CancellationToken, Task<ITerminalSocket>> dial =
            TerminalDialer.For(client.Session);
        var connection = new TerminalConnection(
            tab.Session, (query, ct) => dial(query, ct));
        connection.Output += data => _ui?.TryEnqueue(() => tab.View.Screen.Feed(data));
        connection.Reset += () => _ui?.TryEnqueue(tab.View.Clear);
        // The connection itself goes along so PhaseChanged can tell its phases from those of a
        // newer connection on the same tab.
        connection.PhaseChanged += phase => _ui?.TryEnqueue(() => PhaseChanged(phase, tab, connection));
        connection.Trace += line => AppLog.Note("terminal", line);
        tab.Connection = connection;
        tab.Phase = new TerminalConnection.Phase.Connecting();
        // Only the Front tab's connection drives the page's state; the others show their phase on
        // their chips.
        if (ReferenceEquals(tab, Front)) SetState(new State.Connection(tab.Phase));
        var (cols, rows) = tab.View.Cells;
        connection.Start(cols, rows);
    }

    private void PhaseChanged(TerminalConnection.Phase phase, Tab tab, TerminalConnection from)
    {
        // A tab's connection is replaced on every Connect and cleared on Remove and on leaving the
        // page, so this check drops the phases of a connection the tab has already let go of.
        if (!ReferenceEquals(tab.Connection, from)) return;   // a phase delivered late, after its tab moved on
        AppLog.Note("terminal", $"phase {phase.GetType().Name.ToLowerInvariant()} (tab {_tabs.IndexOf(tab) + 1} of {_tabs.Count})");
        if (phase is TerminalConnection.Phase.Live && from.Shell.Length > 0 && tab.View.Screen.Title.Length == 0)
            tab.Name = from.Shell;  // the add-on's name for the shell, shown until the shell titles its window
        if (phase is TerminalConnection.Phase.Ended)
        {
            // an ended shell's session is done: the tab gets a fresh one, kept at once, and a tab
            // waiting to close or to start a new shell does that now
            tab.Session = TerminalWire.NewSession();
            // The fresh session is saved at once, so a relaunch after this point does not reattach
            // to the ended shell.
            SaveTabs();
            // A closing tab is removed before its phase is stored, so nothing renders the ended
            // card for it.
            if (tab.Closing) { Remove(tab); return; }
            if (tab.NewAfterEnd) { tab.NewAfterEnd = false; tab.View.Clear(); Connect(tab); return; }
        }
        tab.Phase = phase;
        FillStrip();
        if (!ReferenceEquals(tab, Front)) return;              // another shell's status; its tab says it
        SetState(new State.Connection(phase));
        // Focus is given only while the page is unlocked.
        if (phase is TerminalConnection.Phase.Live && !_relocked) tab.View.Focus(FocusState.Programmatic);
    }

    /// Adds a tab and wires its screen to its connection; the screen starts hidden in the stage.
    private void Install(Tab tab)
    {
        _tabs.Add(tab);
        // Keys typed into the Front tab reach its shell only while it is live and the page is
        // unlocked. A tab that is not in front sends what it is given.
        tab.View.Typed += data => { if (IsLive || !ReferenceEquals(tab, Front)) tab.Connection?.Send(data); };
        tab.View.CellsChanged += (cols, rows) => tab.Connection?.Resize(cols, rows);
        tab.View.PasteRequested += () => _ = PasteAsync();
        tab.View.Screen.Respond += data => tab.Connection?.Send(data);
        tab.View.Screen.TitleChanged += title =>
        {
            // An empty title falls back to the add-on's name for the shell.
            tab.Name = title.Length > 0 ? title : tab.Connection?.Shell;
            FillStrip();
            ShowSubtitle();
        };
        // a copy with nothing selected here is the shell's own, and the pill says so
        tab.View.Copied += _ => Pill(tab.View.SelectedText is null ? "Copied by the Shell" : "Copied");
        // It stays hidden until ShowTabs makes it the Front tab.
        tab.View.Visibility = Visibility.Collapsed;
        _screens.Children.Add(tab.View);
    }

    /// The tab labels the strip draws, from each tab's own name and its automatic one.
    private List<string> TabTitles => TerminalSettings.TabTitles([.. _tabs.Select(t => (t.CustomName, t.Name))]);

    /// The shells kept on the computer in order, their own names kept with them, the open one
    /// selected again at the next launch.
    private void SaveTabs()
    {
        // Sessions and names are kept as two lists in the same order, and loading pairs them by
        // index, so both must always be written together.
        _settings.SetSessions(_tabs.Select(t => t.Session), _account);
        _settings.SetTabNames(_tabs.Select(t => t.CustomName), _account);
        _settings.SetSelectedTab(_current, _account);
    }

    /// Shows the Front tab's screen and hides the others, then the strip and subtitle; the Front
    /// screen's automation id is terminal.screen, the others' terminal.screen.<n>.
    private void ShowTabs()
    {
        for (var i = 0; i < _tabs.Count; i++)
        {
            _tabs[i].View.Visibility = i == _current ? Visibility.Visible : Visibility.Collapsed;
            AutomationProperties.SetAutomationId(_tabs[i].View, i == _current ? "terminal.screen" : $"terminal.screen.{i + 1}");
        }
        FillStrip();
        ShowSubtitle();
    }

    /// The shell's own window title for the Front tab, else its name; empty under the lock.
    private void ShowSubtitle()
    {
        // Empty under the lock or with no tabs. Otherwise the shell's own title, then its name,
        // then nothing.
        _subtitle.Text = _relocked || _tabs.Count == 0 ? "" : Front.View.Screen.Title.Length > 0 ? Front.View.Screen.Title : Front.Name ?? "";
    }

    /// One chip per tab, the Front one told apart by its fill and its close button; each chip's
    /// automation id is terminal.tab.<n>. No strip with one tab.
    private void FillStrip()
    {
        _strip.Children.Clear();
        _strip.Visibility = _tabs.Count > 1 ? Visibility.Visible : Visibility.Collapsed;
        if (_tabs.Count <= 1) return;
        var titles = TabTitles;
        for (var i = 0; i < _tabs.Count; i++)
        {
            // Each chip's handlers keep their own copy of the index. The strip is rebuilt on every
            // change, so the indexes match the current order.
            var index = i;
            var current = i == _current;
            var content = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
            content.Children.Add(new TextBlock
            {
                Text = titles[i],
                Foreground = current ? White : Grey,
                FontSize = 13,
                FontWeight = current ? FontWeights.SemiBold : FontWeights.Normal,
                MaxWidth = 180,
                TextTrimming = TextTrimming.CharacterEllipsis,
            });
            var chip = new Button
            {
                Content = content,
                Padding = new(12, 4, current ? 6 : 12, 4),
                CornerRadius = new(6),
                BorderThickness = new(0),
                Background = new SolidColorBrush(current ? Color.FromArgb(255, 58, 60, 66) : Color.FromArgb(0, 0, 0, 0)),
            };
            if (current)
            {
                // the Front tab's close button, on the chip's own fill
                var close = new Button
                {
                    Content = W.Glyph("\uE711", 9, Grey),
                    Padding = new(4),
                    BorderThickness = new(0),
                    Background = chip.Background,
                };
                AutomationProperties.SetName(close, "Close Tab");
                AutomationProperties.SetAutomationId(close, "terminal.tab.close");
                close.Click += (_, _) => _ = CloseTabAsync(index);
                content.Children.Add(close);
            }
            AutomationProperties.SetName(chip, titles[i]);
            AutomationProperties.SetAutomationId(chip, $"terminal.tab.{i + 1}");
            chip.Click += (_, _) => Select(index);
            var options = new MenuFlyout();
            Add(options, "Rename…", "\uE8AC", () => _ = RenameTabAsync(index));
            // Move Left and Move Right are enabled only when there is a neighbour on that side.
            Add(options, "Move Left", "\uE76B", () => MoveTab(index, index - 1), index > 0);
            Add(options, "Move Right", "\uE76C", () => MoveTab(index, index + 1), index < _tabs.Count - 1);
            options.Items.Add(new MenuFlyoutSeparator());
            Add(options, "Close Tab", "\uE711", () => _ = CloseTabAsync(index));
            chip.ContextFlyout = options;
            _strip.Children.Add(chip);
        }
    }

    /// A tap on a chip: that tab comes to the front, kept as the selected one, and its own phase
    /// becomes the page's state; every other shell keeps running.
    private void Select(int index)
    {
        if (index < 0 || index >= _tabs.Count) return;
        // The selection is saved only when it actually changes.
        if (index != _current) { _current = index; SaveTabs(); }
        ShowTabs();
        // A tab whose connection has not yet reported a phase is shown as connecting.
        if (ShellsOpen) SetState(new State.Connection(Front.Phase ?? new TerminalConnection.Phase.Connecting()));
        Render();
        if (IsLive) Front.View.Focus(FocusState.Programmatic);
    }

    /// A new shell in a tab of its own; at most eight tabs.
    private void NewTab()
    {
        // At most eight tabs, and only while shells are open. Render and the menu keep to the same
        // limit.
        if (_tabs.Count >= 8 || !ShellsOpen) return;
        var tab = new Tab(TerminalWire.NewSession(), "");
        Install(tab);
        ApplyFont();
        AppLog.Note("terminal", $"new tab ({_tabs.Count} open)");
        Select(_tabs.Count - 1);
        // the tab comes first, then the connection, on a later pass of the dispatcher
        _ui?.TryEnqueue(DispatcherQueuePriority.Low, () => Connect(tab));
    }

    /// Closes a tab; never the last one. A live shell is asked about first and ended, and the tab
    /// goes when the shell has ended, or after three seconds at the latest.
    private async Task CloseTabAsync(int index)
    {
        if (_tabs.Count <= 1 || index < 0 || index >= _tabs.Count) return;
        var tab = _tabs[index];
        // A tab whose shell is not live closes without asking.
        if (tab.Phase is not TerminalConnection.Phase.Live) { Remove(tab); return; }
        var (title, body) = TerminalWords.CloseTabAsk;
        // Declining gives the keyboard back to the shell.
        if (!await W.AskAsync(XamlRoot, title, body, "Close Tab", true, null)) { FocusShell(); return; }
        tab.Closing = true;      // the ended phase removes the tab
        tab.Connection?.EndShell();
        // This is the fallback for a shell whose ended phase never arrives.
        await Task.Delay(3000);
        // The ended phase may already have removed the tab, so it is looked for first. Remove also
        // ignores a tab that is gone.
        if (_tabs.Contains(tab)) Remove(tab);
    }

    private void Remove(Tab tab)
    {
        var at = _tabs.IndexOf(tab);
        if (at < 0) return;
        tab.Connection?.Stop();
        tab.Connection = null;
        _screens.Children.Remove(tab.View);
        _tabs.RemoveAt(at);
        // Keeps the same tab in front where it can. With four tabs and tab 2 in front, closing tab
        // 1 moves the front to 1, which is the same tab. Closing the last tab while it is in front
        // moves the front one left. Closing the front tab anywhere else leaves the index alone, so
        // its right-hand neighbour comes to the front.
        if (at < _current || _current >= _tabs.Count) _current = Math.Max(_current - 1, 0);
        SaveTabs();
        AppLog.Note("terminal", $"closed a tab ({_tabs.Count} open)");
        Select(_current);
    }

    /// The tab's own name, kept with the tab on this computer; blank puts its automatic title back.
    private async Task RenameTabAsync(int index)
    {
        if (index < 0 || index >= _tabs.Count) return;
        var tab = _tabs[index];
        var box = new TextBox
        {
            Text = tab.CustomName,
            PlaceholderText = tab.Name ?? $"Shell {index + 1}",
            MaxLength = 40,
        };
        AutomationProperties.SetAutomationId(box, "terminal.tab.name");
        var (title, body) = TerminalWords.RenameAsk;
        if (await W.AskAsync(XamlRoot, title, body, "Rename", false, box))
        {
            // Trimmed, then capped at 40 characters; an empty result clears the custom name.
            tab.CustomName = box.Text.Trim().Length > 40 ? box.Text.Trim()[..40] : box.Text.Trim();
            SaveTabs();
            FillStrip();
            AppLog.Note("terminal", tab.CustomName.Length == 0 ? "tab name cleared" : "tab renamed");
        }
        FocusShell();
    }

    /// One place left or right, the connection and the name both keeping their places: the tab
    /// that was on screen still is, whatever index it gets, and SaveTabs's order is the order the
    /// shells are kept in.
    private void MoveTab(int from, int to)
    {
        if (from < 0 || from >= _tabs.Count || to < 0 || to >= _tabs.Count || from == to) return;
        var shown = Front;
        var moved = _tabs[from];
        _tabs.RemoveAt(from);
        _tabs.Insert(to, moved);
        // For tabs A, B, C with B in front, moving 0 to 1 gives B, A, C and the front index
        // becomes 0, so B stays on screen.
        _current = _tabs.IndexOf(shown);      // where the tab on screen is now
        SaveTabs();
        ShowTabs();
        AppLog.Note("terminal", $"moved tab {from + 1} to {to + 1}");
    }

    /// One tab on, either way, wrapping; with a single tab there is nothing to step to.
    private void Cycle(int step)
    {
        // Adding the count before the modulo keeps a step back from index 0 positive. With three
        // tabs, (0 - 1 + 3) % 3 = 2, the last tab.
        if (_tabs.Count > 1) Select((_current + step + _tabs.Count) % _tabs.Count);
    }

    private void SetState(State next)
    {
        // State records compare by value, so an equal state still renders again. The check only
        // skips storing it.
        if (_state == next) { Render(); return; }
        _state = next;
        Render();
    }

    /// A card over the Front tab's screen: the words' glyph, title and body, and a button for
    /// each of its actions that has something to do.
    private FrameworkElement Card(TerminalWords.Card card, Action? action = null, Action? secondary = null) =>
        new Grid
        {
            Background = new SolidColorBrush(Color.FromArgb(card.Dim ? (byte)209 : (byte)255, 19, 20, 23)),
            Children =
            {
                W.State(
                    card.Glyph,
                    card.Title,
                    card.Body,
                    card.Button is not null && action is not null ? (card.Button, action) : null,
                    card.Secondary is not null && secondary is not null ? (card.Secondary, secondary) : null,
                    "terminal.card",
                    White,
                    Grey),
            },
        };

    private void Render()
    {
        // Front reads the tab list by index, so nothing is drawn until there is a tab.
        if (_tabs.Count == 0) return;

        // the lock first, then the page's state, and for a connection the Front tab's phase
        FrameworkElement? front = null;
        var reconnecting = false;
        // The lock covers whatever the page's state is.
        if (_relocked) front = Card(TerminalWords.LockedAgain(_relockWhy), () => _ = UnlockAgainAsync());
        else switch (_state)
        {
            case State.Asking:
                front = _settings.RequiresUnlock && _settings.Allowed(_account)
                    ? Card(TerminalWords.Unlock(Computer))     // Windows Hello is being asked
                    : LoadingCard("Connecting…");     // off, the consent card arrives at once
                break;
            case State.Consent: front = Consent(); break;
            case State.Off: front = Card(TerminalWords.Off(Computer), TurnOn); break;
            case State.Locked lck: front = Card(TerminalWords.Locked(lck.Why), () => _ = OpenAsync()); break;
            case State.Checking: front = LoadingCard("Connecting…"); break;
            case State.NeedsAddOn: front = Card(TerminalWords.NeedsAddOn(Computer, _updateAsked), UpdateAddOn); break;
            case State.Connection { Phase: var phase }:
                var tab = Front;
                switch (phase)
                {
                    case TerminalConnection.Phase.Connecting: front = LoadingCard("Opening a shell…"); break;
                    // Reconnecting keeps the screen visible and uncovered, with only the banner
                    // above it.
                    case TerminalConnection.Phase.Reconnecting: reconnecting = true; break;
                    case TerminalConnection.Phase.Ended e:
                        front = Card(TerminalWords.Ended(e.Code, tab.EndedHere), () => _ = NewShellAsync(confirm: false));
                        break;
                    case TerminalConnection.Phase.Stopped s:
                        front = Card(TerminalWords.Stopped(s.Ending, Computer), () =>
                        {
                            foreach (var t in _tabs) if (t.Connection is null && !ReferenceEquals(t, tab)) Connect(t);
                            Connect(tab);
                        });
                        break;
                }
                break;
        }

        _notice.Content = front;
        _notice.Visibility = front is null ? Visibility.Collapsed : Visibility.Visible;
        _banner.Visibility = reconnecting ? Visibility.Visible : Visibility.Collapsed;
        _add.IsEnabled = ShellsOpen && _tabs.Count < 8;
        // The screen takes pointer input only while no card covers it.
        Front.View.IsHitTestVisible = front is null;
        ShowSubtitle();
    }

    private FrameworkElement LoadingCard(string words)
    {
        var stack = new StackPanel { Spacing = 10, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
        stack.Children.Add(new ProgressRing { IsActive = true, Width = 28, Height = 28 });
        stack.Children.Add(new TextBlock { Text = words, Foreground = Grey, HorizontalAlignment = HorizontalAlignment.Center });
        return new Grid { Background = TerminalView.Panel, Children = { stack } };
    }

    /// The opt-in for this computer: the words and their glyphs from Taltedex.Core, one button that
    /// turns it on, one beside it that says not now.
    private FrameworkElement Consent()
    {
        var stack = new StackPanel
        {
            Spacing = 10,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            MaxWidth = 520,
            Margin = new(24),
        };
        AutomationProperties.SetAutomationId(stack, "terminal.consent");
        var card = TerminalWords.Consent(Computer, _settings.RequiresUnlock);
        stack.Children.Add(new FontIcon { Glyph = W.Symbol("terminal"), FontSize = 40, Foreground = Grey, HorizontalAlignment = HorizontalAlignment.Center });
        stack.Children.Add(new TextBlock
        {
            Text = card.Title,
            FontSize = 20,
            FontWeight = FontWeights.SemiBold,
            Foreground = White,
            TextAlignment = TextAlignment.Center,
            TextWrapping = TextWrapping.Wrap,
            HorizontalAlignment = HorizontalAlignment.Center,
        });
        foreach (var point in TerminalWords.ConsentPoints(_settings.RequiresUnlock))
        {
            var row = new Grid { ColumnSpacing = 10 };
            row.ColumnDefinitions.Add(new() { Width = new(22) });
            row.ColumnDefinitions.Add(new() { Width = new(1, GridUnitType.Star) });
            row.Children.Add(new FontIcon { Glyph = W.Symbol(point.Glyph), FontSize = 15, Foreground = point.Warning ? W.Orange : Grey, VerticalAlignment = VerticalAlignment.Top, Margin = new(0, 2, 0, 0) });
            var text = new TextBlock { TextWrapping = TextWrapping.Wrap, FontSize = 14 };
            text.Inlines.Add(new Microsoft.UI.Xaml.Documents.Run { Text = point.Lead, FontWeight = Microsoft.UI.Text.FontWeights.SemiBold, Foreground = White });
            text.Inlines.Add(new Microsoft.UI.Xaml.Documents.Run { Text = point.Rest, Foreground = Grey });
            Grid.SetColumn(text, 1);
            row.Children.Add(text);
            stack.Children.Add(row);
        }
        var buttons = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 10, HorizontalAlignment = HorizontalAlignment.Center, Margin = new(0, 8, 0, 0) };
        var on = new Button { Content = card.Button, Style = W.Res<Style>("AccentButtonStyle") };
        AutomationProperties.SetAutomationId(on, "terminal.turnOn");
        on.Click += (_, _) => TurnOn();
        var notNow = new Button { Content = card.Secondary };
        AutomationProperties.SetAutomationId(notNow, "terminal.notNow");
        notNow.Click += (_, _) => NotNow();
        buttons.Children.Add(on);
        buttons.Children.Add(notNow);
        stack.Children.Add(buttons);
        return new Grid { Background = TerminalView.Panel, Children = { stack } };
    }

    /// The first tap shows what to install; the next one checks again.
    private void UpdateAddOn()
    {
        // The first tap only changes the card's words; later taps check again.
        if (!_updateAsked) { _updateAsked = true; Render(); return; }
        _ = CheckAndConnectAsync();
    }

    private static MenuFlyoutItem Add(MenuFlyout menu, string text, string glyph, Action act, bool enabled = true)
    {
        var item = new MenuFlyoutItem { Text = text, Icon = new FontIcon { Glyph = glyph }, IsEnabled = enabled };
        item.Click += (_, _) => act();
        menu.Items.Add(item);
        return item;
    }

    /// The menu behind the bar's ⋯, built fresh each opening so its items match the moment:
    /// the clipboard and text items, the text size and font, Require Windows Hello, and the tab
    /// and shell commands. Under the lock only the size, font and lock items are there.
    private void FillMenu(MenuFlyout menu)
    {
        menu.Items.Clear();
        // The live and open flags are read once so every item in this menu agrees.
        var live = IsLive;
        var open = ShellsOpen;

        if (!_relocked)
        {
            Add(menu, "Paste", "\uE77F", () => _ = PasteAsync(),
                live && Clipboard.GetContent().Contains(StandardDataFormats.Text));
            Add(menu, "Copy All", "\uE8C8", CopyAll, open);
            Add(menu, "Select Text…", "\uE8B3", () => _ = SelectTextAsync(), open);
            menu.Items.Add(new MenuFlyoutSeparator());
        }

        var size = _settings.FontSize;
        // Bigger and Smaller are offered only inside 8 to 32.
        Add(menu, "Bigger", "\uE8E8", () => TextSize(1), size < 32);
        Add(menu, "Smaller", "\uE8E7", () => TextSize(-1), size > 8);
        // Setting Icon to null removes the icon from this item.
        Add(menu, "Default Size", "\uE8D3", () => TextSize(0), size != 16).Icon = null;
        var typeface = new MenuFlyoutSubItem { Text = "Font", Icon = new FontIcon { Glyph = "\uE8D2" } };
        foreach (var face in (TerminalSettings.Face[])Enum.GetValues(typeof(TerminalSettings.Face)))
        {
            var item = new ToggleMenuFlyoutItem { Text = TerminalSettings.Title(face), IsChecked = face == _settings.FontFace };
            var chosen = face;
            item.Click += (_, _) =>
            {
                _settings.FontFace = chosen;
                ApplyFont();
                AppLog.Note("terminal", $"font {chosen}");
            };
            typeface.Items.Add(item);
        }
        menu.Items.Add(typeface);
        menu.Items.Add(new MenuFlyoutSeparator());

        // turning it off asks Windows Hello first (ToggleLockAsync); turning it on is just the flip
        var lockItem = new ToggleMenuFlyoutItem
        {
            Text = "Require Windows Hello",
            IsChecked = _settings.RequiresUnlock,
            Icon = new FontIcon { Glyph = "\uE72E" },
        };
        lockItem.Click += (_, _) => _ = ToggleLockAsync();
        menu.Items.Add(lockItem);

        // the tab and shell commands
        if (!_relocked)
        {
            // The separator goes in only when at least one of the tab or shell items below will.
            if (ShellsOpen || _tabs.Count > 1 || _state is State.Connection { Phase: not TerminalConnection.Phase.Connecting })
                menu.Items.Add(new MenuFlyoutSeparator());
            if (ShellsOpen) Add(menu, "New Tab", "\uE8A0", NewTab, _tabs.Count < 8);
            if (_tabs.Count > 1)
            {
                Add(menu, "Rename Tab…", "\uE8AC", () => _ = RenameTabAsync(_current));
                Add(menu, "Close Tab", "\uE711", () => _ = CloseTabAsync(_current));
            }
            if (_state is State.Connection { Phase: not TerminalConnection.Phase.Connecting })
                Add(menu, "New Shell", "\uE756", () => _ = NewShellAsync(confirm: live));
            if (live) Add(menu, "End Shell", "\uE7E8", () => _ = EndShellAsync());
        }
    }

    /// Turns Require Windows Hello on at once; turning it off needs Windows Hello to agree first.
    private async Task ToggleLockAsync()
    {
        if (!_settings.RequiresUnlock) { _settings.RequiresUnlock = true; return; }
        // Only a refusal keeps the lock on. An Unavailable answer still turns it off, so a PC that
        // can't check Windows Hello can leave the lock, as the Unavailable card says.
        if (await TerminalUnlock.UnlockAsync(true, "Turn off Require Windows Hello for the Terminal") == TerminalUnlock.Answer.Refused) return;
        _settings.RequiresUnlock = false;
        AppLog.Note("terminal", "lock turned off");
        // With the lock turned off while the page is locked again, the page unlocks at once.
        if (_relocked) Unlocked();
        Render();
    }

    /// Pastes the clipboard's text into the Front tab's shell, asking first when the words say a
    /// paste of this shape should be confirmed.
    private async Task PasteAsync()
    {
        if (IsLive is not true) return;
        var data = Clipboard.GetContent();
        if (!data.Contains(StandardDataFormats.Text)) return;
        string text;
        try { text = await data.GetTextAsync(); }
        catch (Exception) { return; }                      // the clipboard changed under us; nothing to paste
        if (text.Length == 0) return;
        var tab = Front;
        var screen = tab.View.Screen;
        // Whether to ask depends on the text and on whether the shell has turned on bracketed
        // paste.
        if (TerminalWords.PasteAsks(text, screen.BracketedPaste))
        {
            var (title, body) = TerminalWords.PasteAsk(TerminalWords.PasteLines(text));
            if (!await W.AskAsync(XamlRoot, title, body, "Paste", false, null)) { FocusShell(); return; }
        }
        // Only the size is logged, not the text. UTF-8 bytes can be more than characters: "é"
        // counts as 2.
        AppLog.Note("terminal", $"paste {Encoding.UTF8.GetByteCount(text)} bytes");
        // The text is sent as TerminalKeys shapes it for the screen's bracketed-paste mode.
        tab.Connection?.Send(TerminalKeys.Paste(text, screen.BracketedPaste));
        tab.View.Focus(FocusState.Programmatic);
    }

    /// Every line of the Front tab's text, on the clipboard.
    private void CopyAll()
    {
        MediaActions.CopyText(Front.View.Screen.AllText());
        Pill("Copied");
    }

    /// Every line of the Front tab's text in a read-only box to select from, in the terminal's
    /// own font family.
    private async Task SelectTextAsync()
    {
        var box = new TextBox
        {
            AcceptsReturn = true,
            Text = Front.View.Screen.AllText(),
            IsReadOnly = true,
            TextWrapping = TextWrapping.NoWrap,
            FontFamily = new FontFamily(TerminalSettings.Family(_settings.FontFace)),
            FontSize = 13,
            Height = 420,
            Width = 560,
        };
        ScrollViewer.SetHorizontalScrollBarVisibility(box, ScrollBarVisibility.Auto);    // a long line scrolls sideways rather than wrapping
        AutomationProperties.SetAutomationId(box, "terminal.text");
        var dialog = new ContentDialog
        {
            Title = "Select Text", Content = box,
            CloseButtonText = "Done",
            XamlRoot = this.XamlRoot,
        };
        // the caret goes to the end, the latest lines, once the box is loaded
        box.Loaded += (_, _) => box.Select(box.Text.Length, 0);
        try { await dialog.ShowAsync(); }
        catch (Exception ex) when (ex is InvalidOperationException or COMException) { }    // no dialog could be shown; nothing to do
        FocusShell();
    }

    /// A short notice in a pill near the bottom, hidden two seconds later unless a newer one
    /// took its place.
    private void Pill(string words)
    {
        _pill.Child = new TextBlock { Text = words, Foreground = White, FontSize = 13 };
        _pill.Visibility = Visibility.Visible;
        var shown = _pill.Child;
        // The delay continues off the UI thread, so the hide is queued back to it. It assumes the
        // page has already stored its dispatcher.
        _ = Task.Delay(2000).ContinueWith(_ => _ui!.TryEnqueue(() =>
        {
            // A newer notice replaced the Child, so this older timer leaves the pill alone.
            if (_pill.Child == shown) _pill.Visibility = Visibility.Collapsed;
        }));
    }

    /// One step bigger or smaller, or back to the default size (16) for a step of 0.
    private void TextSize(int step)
    {
        // The bounds here are the ones the menu shows; the keyboard steps go straight to the
        // setting.
        _settings.FontSize = step == 0 ? 16 : _settings.FontSize + step;
        ApplyFont();
    }

    /// Every tab's screen at once, so a single text size and font run the whole page.
    private void ApplyFont()
    {
        var family = TerminalSettings.Family(_settings.FontFace);
        // Every tab shares one size and font, including tabs that are not in front.
        foreach (var tab in _tabs) tab.View.SetFont(family, _settings.FontSize);
    }

    /// A fresh shell in the Front tab: a live one is ended first (asked about when confirm is
    /// set) and the new one starts once it has ended; otherwise it starts at once.
    private async Task NewShellAsync(bool confirm)
    {
        var tab = Front;
        if (confirm)
        {
            var (title, body) = TerminalWords.NewShellAsk;
            if (!await W.AskAsync(XamlRoot, title, body, "New Shell", true, null)) return;
        }
        if (tab.Phase is TerminalConnection.Phase.Live)
        {
            // PhaseChanged clears the flag and connects when the Ended phase comes.
            tab.NewAfterEnd = true;    // the ended phase connects the tab again
            tab.Connection?.EndShell();
        }
        else
        {
            // The fresh session is saved before connecting for the same reason as in PhaseChanged.
            tab.Session = TerminalWire.NewSession();   // kept at once
            SaveTabs();
            tab.View.Clear();
            Connect(tab);
        }
    }

    /// Ends the shell the Front tab is showing, after asking.
    private async Task EndShellAsync()
    {
        var (title, body) = TerminalWords.EndShellAsk;
        var tab = Front;
        if (!await W.AskAsync(XamlRoot, title, body, "End Shell", true, null)) { FocusShell(); return; }
        // Ended cards use this to tell an ending from this page apart from one elsewhere; Connect
        // clears it.
        tab.EndedHere = true;     // the ended card says it was ended here
        tab.Connection?.EndShell();
    }

    /// Gives the keyboard back to the Front tab's screen when its shell is live.
    private void FocusShell()
    {
        if (IsLive && _tabs.Count > 0) Front.View.Focus(FocusState.Programmatic);
    }

    /// With Require Windows Hello on, the app window going out of view locks the page again
    /// once it has got past the opt-in and the first unlock; back in view, Windows Hello is
    /// asked again.
    private void OnWindowVisibility(object sender, WindowVisibilityChangedEventArgs e)
    {
        if (e.Visible)
        {
            if (_relocked) _ = UnlockAgainAsync();
            return;
        }
        // Before the page has got past the opt-in and the first unlock (Asking, Consent, Off,
        // Locked), there is no shell to hide, so going out of view changes nothing.
        if (!_settings.RequiresUnlock || _state is not (State.Checking or State.NeedsAddOn or State.Connection)) return;
        // Logged only on the first lock, though the window can go out of view again while already
        // locked.
        if (!_relocked) AppLog.Note("terminal", "locked again (the app went away)");
        _relocked = true;
        _relockWhy = null;
        Render();
    }

    private async Task UnlockAgainAsync()
    {
        // Repeated visibility changes must not stack Windows Hello prompts, so only one is asked
        // at a time.
        if (!_relocked || _unlocking) return;
        _unlocking = true;
        var answer = await TerminalUnlock.UnlockAsync(true, null);
        // Cleared before acting on the answer, so a later visibility change can ask again.
        _unlocking = false;
        switch (answer)
        {
            case TerminalUnlock.Answer.Unlocked: Unlocked(); break;
            case TerminalUnlock.Answer.Refused: _relockWhy = null; break;
            case TerminalUnlock.Answer.Unavailable:
                _relockWhy = "This PC can’t check Windows Hello right now. You can turn off Require Windows Hello in the ⋯ menu.";
                break;
        }
        Render();
    }

    private void Unlocked()
    {
        _relocked = false;
        _relockWhy = null;
        ShowTabs();
        Render();
        FocusShell();
    }

    private static bool Down(VirtualKey key) => InputKeyboardSource.GetKeyStateForCurrentThread(key).HasFlag(CoreVirtualKeyStates.Down);

    private void OnKey(object sender, KeyRoutedEventArgs e)
    {
        // On the opt-in card, Enter turns the Terminal on and Escape chooses Not now; no other key
        // is handled.
        if (_state is State.Consent && !_relocked)
        {
            if (e.Key == VirtualKey.Enter) { TurnOn(); e.Handled = true; }
            else if (e.Key == VirtualKey.Escape) { NotNow(); e.Handled = true; }
            return;
        }

        var command = Down(VirtualKey.Control);
        var shift = Down(VirtualKey.Shift);
        // Only Ctrl combinations are page commands; everything else goes on to the screen.
        if (!command) return;

        // Ctrl+Shift+T and Ctrl+Shift+W open and close a tab, Ctrl+Tab and Ctrl+Shift+Tab step
        // through them; Ctrl with +, - or 0 sizes the text, on the main keys and the number pad
        switch (e.Key)
        {
            case VirtualKey.T when shift: NewTab(); e.Handled = true; break;
            // CloseTabAsync does nothing when there is only one tab.
            case VirtualKey.W when shift: _ = CloseTabAsync(_current); e.Handled = true; break;
            case VirtualKey.Tab: Cycle(shift ? -1 : 1); e.Handled = true; break;
            // Plus is handled with or without Shift.
            case VirtualKey.Add or (VirtualKey)187: TextSize(1); e.Handled = true; break;
            // With Shift held, the minus key is not handled here and passes on.
            case VirtualKey.Subtract or (VirtualKey)189: if (!shift) { TextSize(-1); e.Handled = true; } break;
            case VirtualKey.Number0 or VirtualKey.NumberPad0: TextSize(0); e.Handled = true; break;
        }
    }

    /// What the page is showing: the opt-in, the lock, the add-on check, or a connection's phase.
    private abstract record State
    {
        public sealed record Asking : State;          // the opt-in and the lock are being weighed
        public sealed record Consent : State;         // the opt-in card
        public sealed record Off : State;             // not now was chosen
        public sealed record Locked(string? Why) : State;  // not unlocked, with the words why
        public sealed record Checking : State;
        public sealed record NeedsAddOn : State;      // the add-on is not there
        /// The Front tab's connection phase.
        public sealed record Connection(TerminalConnection.Phase Phase) : State;
    }

    /// A shell the add-on keeps on the computer, its screen, and its connection while one is open.
    private sealed class Tab
    {
        public string Session;       // the add-on's key for this shell; a fresh one every new shell
        public string CustomName;    // this device's own name for it; blank, its automatic title
        public readonly TerminalView View;
        public TerminalConnection? Connection;
        public TerminalConnection.Phase? Phase;   // the last phase its connection reported
        public string? Name;                      // the shell's window title, else the add-on's name for it
        public bool EndedHere;       // the shell was ended from this page
        public bool NewAfterEnd;     // New Shell waits for the old one to be gone
        public bool Closing;         // Close Tab waits for the shell to end

        public Tab(string session, string customName)
        {
            Session = session;
            CustomName = customName;
            View = new TerminalView();
        }
    }
}
