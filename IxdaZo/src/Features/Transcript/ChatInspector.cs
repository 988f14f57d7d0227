/*
 * Builds the chat's side inspector as one Grid, with a column of tab toggle buttons above a single
 * content slot whose page Refresh rebuilds for the chosen tab. Refresh fingerprints what the
 * current tab would show and skips the rebuild when nothing changed, unless forced. The Files and
 * Chats views are cached and reused. The Info page reads pull request status from the shared
 * coding store and a running-commands list that a periodic poll fills off the UI thread; both post
 * back through the dispatcher queue before calling Refresh. The poll and the store subscription
 * follow Loaded/Unloaded and the Info tab, and every async path checks the flag Dispose sets.
 */
using Taltedex.Core;
using Taltedex.Core.Activity;
using Taltedex.Core.Bots;
using Taltedex.Core.Chat;
using Taltedex.Core.Coding;
using Taltedex.Core.Model;
using Taltedex.Core.Rpc;
using Taltedex.Core.Sessions;
using Taltedex.Core.Transcripts;
using IxdaZo.Controls;
using IxdaZo.Features.Bots;
using IxdaZo.Features.Coding;
using IxdaZo.Services;

using Microsoft.UI;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Shapes;

using System.Runtime.CompilerServices;
using System.Text.Json;

namespace IxdaZo.Features.Transcript;

// The right-side inspector: one panel that swaps between Info, Steps, Files,
// Helpers and Chats. Info is the active chat's session detail panel; Chats
// lists the bot's sessions.

public sealed class ChatInspector : IDisposable
{
    /// <summary>
    /// Preference key under which the chosen tab's name is saved by Show and read back by the
    /// constructor.
    /// </summary>
    const string TabKey = "HQMacInspectorTab";
    /// <summary>
    /// Seconds between background command list requests; the first request goes out at once and the
    /// timer paces only the later ones.
    /// </summary>
    const int CommandsPollSeconds = 3;
    /// <summary>
    /// Indexed by (int)Tab for button captions, so its order must match the Tab enum's declaration
    /// order; a new tab needs a title in the same position.
    /// </summary>
    static readonly string[] Titles = { "Info", "Steps", "Files", "Helpers", "Chats" };
    /// <summary>
    /// Maps each root element back to its inspector for FromView; the weak table lets an inspector
    /// be collected together with its root instead of being pinned by this static.
    /// </summary>
    static readonly ConditionalWeakTable<FrameworkElement, ChatInspector> Owners = new();

    /// <summary>
    /// Factory for the Files page; when it is unset or returns null, the Files tab shows the "No
    /// Folder" note instead.
    /// </summary>
    public static Func<ChatSession, FrameworkElement>? FilesView { get; set; }

    /// <summary>
    /// Captured at construction, so the inspector must be built on the UI thread; the poll loop and
    /// store events post their UI work through this queue.
    /// </summary>
    readonly DispatcherQueue _ui = DispatcherQueue.GetForCurrentThread();
    readonly Grid _root = new();
    readonly StackPanel _tabs = new() { Orientation = Orientation.Vertical, Spacing = 2, HorizontalAlignment = HorizontalAlignment.Stretch };
    /// <summary>
    /// One button per tab at the tab's enum index; Refresh re-syncs their checked state from _tab
    /// on every call.
    /// </summary>
    readonly ToggleButton[] _tabButtons = new ToggleButton[Titles.Length];
    readonly ContentControl _page = new() { IsTabStop = false, HorizontalContentAlignment = HorizontalAlignment.Stretch, VerticalContentAlignment = VerticalAlignment.Stretch };
    readonly ChatSession _session;
    readonly Func<ChatActivity> _activity;
    Tab _tab;
    (string MessageId, string CallId)? _step;
    /// <summary>
    /// Fingerprint of the page now shown; an unforced Refresh compares the new fingerprint against
    /// it to skip an unchanged rebuild.
    /// </summary>
    string? _lastKey;
    /// <summary>
    /// Working folder the cached Files view was built for; when the chat's Cwd differs, Refresh
    /// asks FilesView for a new view.
    /// </summary>
    string? _filesCwd;
    FrameworkElement? _filesView;
    BotChatsPanel? _chatsView;       // kept across tabs so switching back is instant

    // Background commands — refreshed on an event/timer, never on the render path.
    CodingStore? _codingStore;
    /// <summary>
    /// "profile:storedId" of the last chat whose PR status was requested, so EnsurePRStatusLoaded
    /// asks the store at most once per chat.
    /// </summary>
    string? _prFetchedKey;
    // Kept so an unchanged snapshot lands without rebuilding the Info page.
    IReadOnlyList<BackgroundProcess> _commands = Array.Empty<BackgroundProcess>();
    /// <summary>
    /// Non-null while a poll loop runs; StartCommandsPolling uses it to refuse a second loop, and
    /// StopCommandsPolling swaps it out to cancel that loop.
    /// </summary>
    CancellationTokenSource? _commandsCts;
    // Older gateway: no processes endpoint, so the section is hidden for the app.
    bool _commandsUnsupported;
    // Set by Dispose; later gateway/refresh work must not resurrect the freed surface.
    bool _disposed;

    /// <summary>
    /// Order matters: Titles and _tabButtons are indexed by these values, and the saved preference
    /// is parsed back by name.
    /// </summary>
    public enum Tab { Info, Steps, Files, Helpers, Chats }

    public FrameworkElement View => _root;

    // The tab in front; the summary pill reads this so opening it lands where you
    // last looked rather than always at the front.
    public Tab CurrentTab => _tab;

    /// <summary>Whether this is the bot's own chat, for the Chats tab.</summary>
    public bool IsBotChat { get; set; }

    /// <summary>The inspector that owns a content view, to open a tab from the footer chips.</summary>
    public static ChatInspector? FromView(object? content) =>
        content is FrameworkElement el && Owners.TryGetValue(el, out var inspector) ? inspector : null;

    /// <summary>
    /// The activity delegate is invoked afresh each time the Helpers tab is fingerprinted or built,
    /// so it always reads the current subagent list.
    /// </summary>
    public ChatInspector(ChatSession session, Func<ChatActivity> activity)
    {
        _session = session;
        _activity = activity;
        // Registers the root so FromView can reach this inspector from the content view alone.
        Owners.AddOrUpdate(_root, this);
        // A missing or unparseable saved tab name falls back to Info.
        _tab = Enum.TryParse<Tab>(FilePreferences.Shared.Get(TabKey), out var stored) ? stored : Tab.Info;

        _root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        _root.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });

        // Enum.GetValues yields values in declaration order, so the buttons are added in the same
        // order as Titles.
        foreach (Tab tab in Enum.GetValues<Tab>())
        {
            var button = new ToggleButton
            {
                Content = Titles[(int)tab],
                IsChecked = tab == _tab,
                Padding = new Thickness(8, 4, 8, 4),
                FontSize = 12,
                CornerRadius = new CornerRadius(6),
                MinWidth = 44
            };
            // Yields ids such as "mac.inspector.steps", giving UI automation a stable handle per
            // tab.
            AutomationProperties.SetAutomationId(button, "mac.inspector." + tab.ToString().ToLowerInvariant());
            // Each iteration of foreach has its own `tab` variable, so every button's lambda opens
            // its own tab.
            button.Click += (_, _) => Show(tab);
            _tabButtons[(int)tab] = button;
            _tabs.Children.Add(button);
        }

        var bar = new Border { Child = _tabs, Padding = new Thickness(8, 8, 8, 8), BorderBrush = Res<Brush>("CardStrokeColorDefaultBrush"), BorderThickness = new Thickness(0, 0, 0, 1) };
        _root.Children.Add(bar);

        // Row 0 (auto height) holds the tab bar; row 1 takes the remaining height for the page.
        Grid.SetRow(_page, 1);
        _root.Children.Add(_page);

        // Background, not foreground: /v1/processes and git can block behind a
        // busy prompt and must never stall opening an Info/Steps/Files tab.
        _root.Loaded += OnLoaded;
        _root.Unloaded += OnUnloaded;
        // Builds the first page at once. The Info poll and store subscription wait for Loaded,
        // because Refresh starts them only once the root reports IsLoaded.
        Refresh(true);
    }

    /// <summary>
    /// Idempotent. Once it has run, the _disposed checks in the handlers, the poll loop and the
    /// queued callbacks keep them from touching the view again.
    /// </summary>
    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        StopCommandsPolling();
        DetachCodingStore();
    }

    // The surface is recycled per switch but may stay alive off the screen: start
    // and stop the commands poll with the element so it never runs in the background.
    void OnLoaded(object sender, RoutedEventArgs e)
    {
        if (_disposed) return;
        AttachCodingStore();
        // Only the Info page shows PR status and commands, so the other tabs open without starting
        // either.
        if (_tab == Tab.Info) { EnsurePRStatusLoaded(); StartCommandsPolling(); }
    }

    void OnUnloaded(object sender, RoutedEventArgs e)
    {
        // Leaves _disposed unset, so a later Loaded reattaches the store and restarts polling if
        // Info is still in front.
        StopCommandsPolling();
        DetachCodingStore();
    }

    void AttachCodingStore()
    {
        var store = CodingFeature.GetStore();
        // Attaching to the store already held is a no-op, so the Changed handler is never
        // subscribed twice.
        if (ReferenceEquals(_codingStore, store)) return;
        DetachCodingStore();
        _codingStore = store;
        _codingStore.Changed += OnCodingStoreChanged;
    }

    void DetachCodingStore()
    {
        if (_codingStore is null) return;
        _codingStore.Changed -= OnCodingStoreChanged;
        _codingStore = null;
    }

    // Off the UI thread here; tick and rebuild only if the Info tab is showing.
    void OnCodingStoreChanged()
    {
        if (_disposed || _tab != Tab.Info) return;
        // Re-checks disposal and the tab on the UI thread, because either can change before the
        // queued callback runs. The unforced Refresh rebuilds only when the Info fingerprint,
        // which includes the PR status, actually changed.
        _ui.TryEnqueue(() => { if (!_disposed && _tab == Tab.Info) Refresh(); });
    }

    public void Show(Tab tab)
    {
        _tab = tab;
        // Switching tabs always drops an opened step, so coming back to Steps shows the step list.
        _step = null;
        FilePreferences.Shared.Set(TabKey, tab.ToString());
        // Until the root is in the visual tree, nothing is started here; OnLoaded starts it later.
        if (_tab == Tab.Info && _root.IsLoaded) { AttachCodingStore(); EnsurePRStatusLoaded(); StartCommandsPolling(); }
        else StopCommandsPolling();
        // Forced, so a tab click always rebuilds even when the fingerprint matches the last page
        // built.
        Refresh(true);
    }

    public void SelectTab(Tab tab) => Show(tab);

    /// <summary>Open straight to the bot's chats list (the transcript header).</summary>
    public void OpenChats()
    {
        Show(Tab.Chats);
    }

    /// <summary>
    /// Opens Steps straight at one tool call by storing its message and call ids in _step, or at
    /// the step list when call is null. Unlike Show, this does not save the tab preference.
    /// </summary>
    public void ShowStep(ChatMessage message, ToolCall? call)
    {
        _tab = Tab.Steps;
        _step = call is null ? null : (message.Id, call.Id);
        StopCommandsPolling();    // gone: the Steps tab replaces the Info page.
        Refresh(true);
    }

    public void Refresh(bool force = false)
    {
        // Keeps the toggles in step with _tab, including after ShowStep, which changes the tab
        // without a click, and after a click that would otherwise leave a ToggleButton unchecked
        // on its own tab.
        for (var i = 0; i < _tabButtons.Length; i++) _tabButtons[i].IsChecked = i == (int)_tab;
        // The same start/stop rule as Show runs on every Refresh, so store-driven or external
        // refreshes also keep polling tied to the Info tab.
        if (_tab == Tab.Info && _root.IsLoaded) { AttachCodingStore(); EnsurePRStatusLoaded(); StartCommandsPolling(); }
        else if (_tab != Tab.Info) StopCommandsPolling();

        var key = ContentFingerprint();
        // An empty content slot is always filled, even when the fingerprint matches.
        if (!force && key == _lastKey && _page.Content is not null) return;
        _lastKey = key;

        switch (_tab)
        {
            case Tab.Files:
                // The Files view survives tab switches and is rebuilt only when the chat's working
                // folder changes. A null factory result leaves _filesView null, so the factory is
                // asked again on the next Files refresh.
                if (_filesView is null || _filesCwd != _session.Cwd)
                {
                    _filesCwd = _session.Cwd;
                    _filesView = FilesView?.Invoke(_session);
                }
                // Falls back to the note when the factory is unset or returned no view for this
                // folder.
                _page.Content = _filesView ?? Note("\uE8B7", "No Folder", "This chat isn’t working in a folder, so there are no files to show.");
                break;
            case Tab.Chats:
                var isBot = ResolveIsBotChat();
                // Created once per inspector; Follow then points it at the current session and
                // bot-chat flag on every refresh.
                _chatsView ??= new BotChatsPanel(_session, isBot);
                _chatsView.Follow(_session, isBot);
                // Passes force through, so a tab switch also makes the chats panel reload.
                _chatsView.Refresh(force);
                _page.Content = _chatsView;
                break;
            default:
                // Stop the old page's progress rings before it is swapped out.
                UiTree.DeactivateProgressRings(_page);
                _page.Content = _tab switch
                {
                    Tab.Info => Info(),
                    Tab.Steps => _step is { } s && Find(s) is { } call ? StepSheet(call) : Steps(),
                    Tab.Helpers => Helpers(),
                    _ => Helpers()
                };
                break;
        }
    }

    /// <summary>Whether this is the bot's own chat, for the Chats tab.</summary>
    bool ResolveIsBotChat()
    {
        // The IsBotChat flag or the exact title "Bot Chat" decides at once. Otherwise the chat is
        // the bot's own only when its non-empty stored id equals the bot's RegistryId or OpenId.
        if (IsBotChat || _session.Title == "Bot Chat") return true;
        // With no ListsHub or no bot for this profile, the result is false.
        var bot = ListsHub.Current?.Bots.Bot(_session.Profile);
        return bot is not null
            && !string.IsNullOrEmpty(_session.StoredId)
            && (_session.StoredId == bot.RegistryId || _session.StoredId == bot.OpenId);
    }

    // What each tab shows, so an unchanged page is not rebuilt.
    string ContentFingerprint() => _tab switch
    {
        Tab.Info => InfoFingerprint(),
        Tab.Files => "files|" + _session.Cwd,
        Tab.Steps =>
            _step is { } s && Find(s) is { } call
                ? $"step|{call.Id}|{(int)call.State}|{StepWords.Subtitle(call)}|{StepWords.Sections(call).Sum(sec => sec.Item2.Length)}"
                : "steps|" + string.Join(",", LatestSteps.Of(_session.Messages).Select(x => $"{x.Item2.Id}:{(int)x.Item2.State}")),
        Tab.Chats => $"chats|{_session.Profile}|{_session.StoredId}|{ResolveIsBotChat()}|{ListsHub.Current?.Sessions.Reads ?? 0}",
        _ => "helpers|" + string.Join(",", _activity().Subagents.Select(h => $"{h.Id}:{(int)h.Status}:{h.Goal}:{SubagentWords.RowLine(h)}"))
    };

    /// <summary>
    /// Covers every input Info() draws: title, folder, stored id, gateway connection state, the PR
    /// fields on display, and each running command. For example, a command with id "a", uptime 42
    /// and a 300-character tail contributes "a:&lt;status&gt;:42:300", so a ticking uptime alone
    /// rebuilds the page.
    /// </summary>
    string InfoFingerprint()
    {
        var pr = CurrentPRStatus();
        // No PR status leaves this part empty, and a null Checks leaves its two fields blank.
        var prPart = pr is null ? "" : $"{(int)pr.State}:{pr.Number}:{pr.Manual}:{pr.AllItems.Count}:{pr.Checks?.State}:{pr.Checks?.Failed}";
        // Running Commands rows, so a list/uptime/tail change rebuilds the tab.
        var cmdPart = _commands.Count == 0
            ? ""
            : string.Join(",", _commands.Select(c => $"{c.Id}:{c.Status}:{c.UptimeSeconds}:{c.OutputTail?.Length ?? 0}"));
        // With no ListsHub, the connection state part is empty rather than a named state.
        return $"info|{_session.Title}|{_session.Cwd}|{_session.StoredId}|{ListsHub.Current?.Client.Rpc.State}|{prPart}|{cmdPart}";
    }

    SessionPRStatus? CurrentPRStatus()
    {
        var id = _session.StoredId;
        // Without a stored id there is no key to look the chat up by, so there is no PR status.
        if (string.IsNullOrEmpty(id)) return null;
        // Uses the shared store when none is attached, which is the case before Loaded or after
        // Unloaded.
        return (_codingStore ?? CodingFeature.GetStore()).StatusFor(_session.Profile + ":" + id);
    }

    // Fetch this chat's PR status once, if the store has none yet.
    void EnsurePRStatusLoaded()
    {
        var id = _session.StoredId;
        if (string.IsNullOrEmpty(id)) return;
        var key = _session.Profile + ":" + id;
        // The key is recorded before the store check, so a chat that already has a status is not
        // checked again on later refreshes.
        if (_prFetchedKey == key) return;
        _prFetchedKey = key;
        var store = _codingStore ?? CodingFeature.GetStore();
        if (store.StatusFor(_session.Profile + ":" + id) is not null) return;
        // Fire-and-forget. The fetched status reaches the page through the store's Changed event,
        // which OnCodingStoreChanged turns into a Refresh.
        _ = store.RefreshPRStatusAsync(new[] { (_session.Profile, id) });
    }

    // Running Commands

    void StartCommandsPolling()
    {
        // Keeps at most one loop. An unsupported gateway, another tab in front, or disposal keeps
        // polling off.
        if (_disposed || _commandsUnsupported || _tab != Tab.Info || _commandsCts is not null) return;
        // Prefers the runtime id and uses the stored id when there is none; with neither, there is
        // no session to list processes for.
        var sessionId = _session.RuntimeId ?? _session.StoredId;
        if (string.IsNullOrEmpty(sessionId)) return;

        var cts = new CancellationTokenSource();
        _commandsCts = cts;
        // Not awaited. The loop runs until it is cancelled or disposed, the tab leaves Info, or
        // the gateway proves to have no processes endpoint.
        _ = PollCommandsLoopAsync(cts);
    }

    void StopCommandsPolling()
    {
        // The atomic take-and-clear means only one caller cancels and disposes a given source,
        // even if Stop is reached twice.
        var cts = Interlocked.Exchange(ref _commandsCts, null);
        if (cts is null) return;
        // Cancelling a source the loop's token no longer needs may race its disposal, so that
        // exception is ignored.
        try { cts.Cancel(); } catch (ObjectDisposedException) { }
        cts.Dispose();
    }

    /// <summary>
    /// Re-reads the client and session id every round, so a chat that later gains a runtime id is
    /// picked up on the next tick. Its finally clears _commandsCts only while that field still
    /// holds this loop's own source, so a newer loop started after a Stop keeps its handle.
    /// </summary>
    async Task PollCommandsLoopAsync(CancellationTokenSource cts)
    {
        var token = cts.Token;
        try
        {
            // The first request goes out immediately; the timer paces only the requests after it.
            using var timer = new PeriodicTimer(TimeSpan.FromSeconds(CommandsPollSeconds));
            // Checks _tab every round, so the loop also ends by itself once Info is no longer in
            // front.
            while (!token.IsCancellationRequested && !_disposed && _tab == Tab.Info)
            {
                var client = _session.Client;
                var sessionId = _session.RuntimeId ?? _session.StoredId;
                if (!string.IsNullOrEmpty(sessionId))
                {
                    try
                    {
                        var rows = await BackgroundProcessesApi.ListProcessesAsync(client, sessionId, _session.Profile, token);
                        // Drops a result that lands after cancellation or Dispose.
                        if (token.IsCancellationRequested || _disposed) return;
                        // A null list is read as the endpoint being missing. The flag then stops
                        // StartCommandsPolling from ever starting again for this inspector.
                        if (rows is null)
                        {
                            _commandsUnsupported = true;
                            // No processes endpoint: clear the section and stop polling.
                            if (_commands.Count > 0)
                            {
                                _commands = Array.Empty<BackgroundProcess>();
                                _ui.TryEnqueue(() => { if (!_disposed && _tab == Tab.Info) Refresh(); });
                            }
                            return;
                        }
                        // Only running processes are kept, so the Info section lists nothing that
                        // has exited.
                        var running = rows.Where(p => p.IsRunning).ToList();
                        // Compared before publishing, so an unchanged snapshot queues no Refresh
                        // at all.
                        if (!CommandsEqual(_commands, running))
                        {
                            // The list is swapped wholesale and never mutated in place, so the UI
                            // thread always reads a complete snapshot.
                            _commands = running;
                            _ui.TryEnqueue(() => { if (!_disposed && _tab == Tab.Info) Refresh(); });
                        }
                    }
                    catch (OperationCanceledException) { return; }
                    catch (Exception) { /* transient: keep the last list and try again. */ }
                }
                // WaitForNextTickAsync throws on cancellation, which the outer catch absorbs; a
                // false result means the timer is gone and ends the loop.
                if (!await timer.WaitForNextTickAsync(token)) break;
            }
        }
        catch (OperationCanceledException) { }
        finally { if (ReferenceEquals(_commandsCts, cts)) _commandsCts = null; }
    }

    /// <summary>
    /// Compares position by position on id, status, uptime, tail and command, so the same commands
    /// in a different order count as a change.
    /// </summary>
    static bool CommandsEqual(IReadOnlyList<BackgroundProcess> a, IReadOnlyList<BackgroundProcess> b)
    {
        if (a.Count != b.Count) return false;
        for (var i = 0; i < a.Count; i++)
        {
            if (!string.Equals(a[i].Id, b[i].Id, StringComparison.Ordinal)
                || !string.Equals(a[i].Status, b[i].Status, StringComparison.Ordinal)
                || !Nullable.Equals(a[i].UptimeSeconds, b[i].UptimeSeconds)
                || !string.Equals(a[i].OutputTail, b[i].OutputTail, StringComparison.Ordinal)
                || !string.Equals(a[i].Command, b[i].Command, StringComparison.Ordinal)) return false;
        }
        return true;
    }

    /// <summary>
    /// Removes the row before sending the kill so the click shows at once, then re-lists from the
    /// gateway and publishes only the running processes. Any failure leaves the trimmed list in
    /// place for the next poll tick to correct.
    /// </summary>
    async Task StopCommandAsync(BackgroundProcess proc)
    {
        var client = _session.Client;
        var sessionId = _session.RuntimeId ?? _session.StoredId;
        if (string.IsNullOrEmpty(sessionId)) return;

        // Builds a new list instead of mutating, keeping the snapshot rule the poll loop relies
        // on.
        _commands = _commands.Where(c => !string.Equals(c.Id, proc.Id, StringComparison.Ordinal)).ToList();
        // Runs on the UI thread from the Stop button, so the page can be rebuilt directly.
        Refresh(force: true);
        try
        {
            await BackgroundProcessesApi.KillProcessAsync(client, sessionId, proc.Id, _session.Profile);
            // No cancellation token is passed, so a Stop completes after a tab change; the
            // _disposed check keeps its result from landing after Dispose.
            var rows = await BackgroundProcessesApi.ListProcessesAsync(client, sessionId, _session.Profile);
            if (_disposed || rows is null) return;
            _commands = rows.Where(p => p.IsRunning).ToList();
            // Posted and re-checked, because the tab may have changed during the two gateway
            // calls.
            _ui.TryEnqueue(() => { if (!_disposed && _tab == Tab.Info) Refresh(force: true); });
        }
        catch (Exception) { /* transient: the next poll tick will reconcile. */ }
    }

    /// <summary>
    /// First looks in the last message with the stored id. If the call is not there, it takes the
    /// last call with that id anywhere in the chat, and it returns null when nothing matches.
    /// </summary>
    ToolCall? Find((string MessageId, string CallId) s) =>
        _session.Messages.LastOrDefault(m => m.Id == s.MessageId)?.Tools.FirstOrDefault(t => t.Id == s.CallId)
        ?? _session.Messages.SelectMany(m => m.Tools).LastOrDefault(t => t.Id == s.CallId);

    /// <summary>
    /// Lays out ChatInfoPanel's rows, then any PR rows, the running commands and a Copy Chat Info
    /// button. When ChatInfoPanel returns null, the page is just the "No Info" note.
    /// </summary>
    FrameworkElement Info()
    {
        var list = ListsHub.Current;
        var bot = list?.Bots.Bot(_session.Profile);
        // With no ListsHub, an empty name map is used for the owner lookup.
        var owner = SessionRules.OwnerName(_session.Profile, list?.Sessions.BotNames ?? new Dictionary<string, string>());
        var content = ChatInfoPanel.Content(
            title: _session.Title,
            profile: _session.Profile,
            listed: list?.Sessions.Row(_session.Profile, _session.StoredId),
            storedId: _session.StoredId,
            profileModel: bot?.Profile.Model,
            botName: owner,
            gatewayHost: list?.Client.Session.Address.Base.Host ?? "",
            gatewayState: ChatInfoPanel.GatewayNote(list?.Client.Rpc.State ?? ConnectionState.Offline));
        if (content is null) return Note("\uE946", "No Info", "This chat has nothing to show yet.");

        var dim = Res<Brush>("TextFillColorSecondaryBrush");
        var panel = new StackPanel { Padding = new Thickness(0, 0, 0, 16) };
        AutomationProperties.SetAutomationId(panel, "info.list");

        // Header: the bot's head and the session title.
        var header = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 12, MinHeight = 60, Padding = new Thickness(16, 0, 20, 0) };
        var head = new BotHead { Width = 36, Height = 36, VerticalAlignment = VerticalAlignment.Center, IsHitTestVisible = false };
        // Shows the bot's model head when the bot is known; otherwise only the owner's name is
        // shown.
        if (bot?.Model is { } mb) head.Bot = mb; else head.DisplayName = owner;
        header.Children.Add(head);
        var titleText = new TextBlock { Text = content.Name, FontWeight = Microsoft.UI.Text.FontWeights.SemiBold, MaxLines = 2, TextWrapping = TextWrapping.Wrap, TextTrimming = TextTrimming.CharacterEllipsis, VerticalAlignment = VerticalAlignment.Center };
        AutomationProperties.SetAutomationId(titleText, "info.title");
        header.Children.Add(titleText);
        panel.Children.Add(header);

        var grid = new Grid { ColumnSpacing = 12, Padding = new Thickness(16, 0, 16, 0) };
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto, MinWidth = 64 });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        var divider = Res<Brush>("CardStrokeColorDefaultBrush");

        foreach (var row in content.Rows)
        {
            // Each row takes two grid rows: label and value at r, and a one-pixel divider spanning
            // both columns at r+1, so content sits at rows 0, 2, 4 and so on.
            int r = grid.RowDefinitions.Count;
            grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

            var label = new TextBlock { Text = row.Label, FontSize = 13, Foreground = dim, Margin = new Thickness(0, 9, 0, 9) };
            Grid.SetRow(label, r);
            grid.Children.Add(label);

            var valueStack = new StackPanel { Margin = new Thickness(0, 9, 0, 9) };
            // A value with no whitespace or slash, such as an id, stays on one trimmed line. Other
            // values wrap, with monospaced ones capped at two lines and the rest unlimited
            // (MaxLines 0).
            var single = !row.Value.Any(ch => char.IsWhiteSpace(ch) || ch == '/');
            var value = new TextBlock
            {
                Text = row.Value,
                FontSize = row.Mono ? 12 : 13,
                IsTextSelectionEnabled = true,
                TextWrapping = single ? TextWrapping.NoWrap : TextWrapping.Wrap,
                TextTrimming = TextTrimming.CharacterEllipsis,
                MaxLines = single ? 1 : row.Mono ? 2 : 0
            };
            if (row.Mono) value.FontFamily = Res<FontFamily>("CodeFont");
            valueStack.Children.Add(value);
            if (row.Note is not null)
                valueStack.Children.Add(new TextBlock { Text = row.Note, FontSize = 12, Foreground = dim, TextWrapping = TextWrapping.Wrap });

            // A label such as "Working Folder" gives the id "info.row.working-folder".
            AutomationProperties.SetAutomationId(valueStack, "info.row." + row.Label.ToLowerInvariant().Replace(' ', '-'));

            // Right-click copies this row.
            var line = ChatInfoRows.CopyText(new[] { row }, content.Profile);
            // The copy text is computed once while the row is built, so the menu copies the row as
            // it was drawn.
            var flyout = new MenuFlyout();
            var copyItem = new MenuFlyoutItem { Text = "Copy", Icon = new FontIcon { Glyph = "\uE8C8" } };
            copyItem.Click += (_, _) => MessageView.CopyText(line);
            flyout.Items.Add(copyItem);
            valueStack.ContextFlyout = flyout;

            Grid.SetRow(valueStack, r);
            Grid.SetColumn(valueStack, 1);
            grid.Children.Add(valueStack);

            grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            var rule = new Border { Height = 1, Background = divider };
            Grid.SetRow(rule, r + 1);
            Grid.SetColumnSpan(rule, 2);
            grid.Children.Add(rule);
        }

        var pr = CurrentPRStatus();
        if (pr is not null && pr.DrawsMark)
        {
            // One row per pull request; an unknown status because the gateway couldn't be reached
            // is hidden.
            if (!(pr.State == SessionPRState.Unknown && pr.UnknownReason == SessionPRUnknownReason.Unreachable))
            {
              // Each tuple supplies the caption, the status its verdict is read from, the link
              // text and the card row to focus.
              var prRows = BuildPRInfoRows(pr);
              for (var k = 0; k < prRows.Count; k++)
              {
                // capturedFocus is taken per row, so each button opens the card at its own item.
                var (caption, rowPr, line, capturedFocus) = prRows[k];
                int r = grid.RowDefinitions.Count;
                grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

                var label = new TextBlock { Text = caption, FontSize = 13, Foreground = dim, Margin = new Thickness(0, 9, 0, 9), VerticalAlignment = VerticalAlignment.Center };
                Grid.SetRow(label, r);
                grid.Children.Add(label);

                var textStack = new StackPanel { Spacing = 1 };
                textStack.Children.Add(new TextBlock { Text = line, FontSize = 13, TextTrimming = TextTrimming.CharacterEllipsis, Foreground = Res<Brush>("AccentTextFillColorPrimaryBrush") });
                var verdict = PRVerdict.From(rowPr);
                // A verdict line appears only when PRVerdict returns one; a failing verdict uses
                // the critical brush.
                if (verdict is not null) textStack.Children.Add(new TextBlock { Text = verdict.Words, FontSize = 11.5, Foreground = Res<Brush>(verdict is PRVerdict.Failing ? "SystemFillColorCriticalBrush" : "TextFillColorSecondaryBrush") });
                var innerGrid = new Grid { ColumnSpacing = 6 };
                innerGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                innerGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                innerGrid.Children.Add(textStack);
                var arrow = new FontIcon { Glyph = "\uE76C", FontSize = 10, Foreground = Res<Brush>("TextFillColorTertiaryBrush"), VerticalAlignment = VerticalAlignment.Center };
                Grid.SetColumn(arrow, 1);
                innerGrid.Children.Add(arrow);
                var prButton = new Button { Content = innerGrid, HorizontalAlignment = HorizontalAlignment.Stretch, HorizontalContentAlignment = HorizontalAlignment.Stretch, Background = new SolidColorBrush(Colors.Transparent), BorderThickness = new Thickness(0), Padding = new Thickness(0, 9, 0, 9) };
                // The first row gets the plain id and later rows are suffixed with their index,
                // such as "info.pull-request.1".
                AutomationProperties.SetAutomationId(prButton, k == 0 ? "info.pull-request" : $"info.pull-request.{k}");
                AutomationProperties.SetName(prButton, caption + ", " + line);
                // Every row passes the whole chat status to the card; only the focus differs
                // between rows.
                var capturedPr = pr;
                // The card task is not awaited, so the click returns immediately.
                prButton.Click += (_, _) => OpenPRCardFromInspectorAsync(capturedPr, capturedFocus);
                Grid.SetRow(prButton, r);
                Grid.SetColumn(prButton, 1);
                grid.Children.Add(prButton);

                grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
                var rule = new Border { Height = 1, Background = divider };
                Grid.SetRow(rule, r + 1);
                Grid.SetColumnSpan(rule, 2);
                grid.Children.Add(rule);
              }
            }
        }

        panel.Children.Add(grid);

        // Running Commands sit between the chat details and Copy Chat Info; a
        // gateway without the processes endpoint hides the whole section.
        if (!_commandsUnsupported && _commands.Count > 0)
        {
            // Reached only when the poll or a Stop has left at least one running command in
            // _commands.
            var commandsHeader = new TextBlock
            {
                Text = "Running Commands",
                FontSize = 12,
                FontWeight = Microsoft.UI.Text.FontWeights.SemiBold,
                Foreground = dim,
                Margin = new Thickness(16, 16, 16, 6)
            };
            AutomationProperties.SetAutomationId(commandsHeader, "info.commands.header");
            panel.Children.Add(commandsHeader);

            var mono = Res<FontFamily>("CodeFont");
            var stopBrush = Res<Brush>("SystemFillColorCriticalBrush");
            for (var k = 0; k < _commands.Count; k++)
            {
                var proc = _commands[k];
                var rowGrid = new Grid { ColumnSpacing = 8, Padding = new Thickness(16, 7, 16, 7) };
                rowGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                rowGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

                var textStack = new StackPanel { Spacing = 3 };
                // The title prefers the headline, then the command text, then a fixed label when
                // both are blank.
                var title = string.IsNullOrWhiteSpace(proc.Headline)
                    ? (string.IsNullOrWhiteSpace(proc.Command) ? "Background command" : proc.Command!)
                    : proc.Headline!;
                textStack.Children.Add(new TextBlock
                {
                    Text = title,
                    FontFamily = mono,
                    FontSize = 12.5,
                    MaxLines = 2,
                    TextWrapping = TextWrapping.Wrap,
                    TextTrimming = TextTrimming.CharacterEllipsis
                });
                var detail = FormatCommandDetail(proc);
                var tail = FormatCommandTail(proc.OutputTail);
                // For example, "Running · 2m" followed by up to two tail lines, with the whole
                // block capped at three lines.
                var detailLine = string.IsNullOrEmpty(tail) ? detail : $"{detail}\n{tail}";
                textStack.Children.Add(new TextBlock
                {
                    Text = detailLine,
                    FontFamily = mono,
                    FontSize = 11.5,
                    Foreground = dim,
                    MaxLines = 3,
                    TextWrapping = TextWrapping.Wrap,
                    TextTrimming = TextTrimming.CharacterEllipsis
                });
                rowGrid.Children.Add(textStack);

                var captured = proc;
                // Each Stop button captures its own process, so a rebuild that reorders rows
                // cannot stop the wrong one.
                var stop = new Button
                {
                    Content = "Stop",
                    FontSize = 12,
                    Foreground = stopBrush,
                    Padding = new Thickness(8, 3, 8, 3),
                    VerticalAlignment = VerticalAlignment.Top
                };
                AutomationProperties.SetAutomationId(stop, $"info.command.{k}.stop");
                AutomationProperties.SetName(stop, "Stop " + title);
                // The discarded task swallows its own errors inside StopCommandAsync.
                stop.Click += (_, _) => _ = StopCommandAsync(captured);
                Grid.SetColumn(stop, 1);
                rowGrid.Children.Add(stop);

                AutomationProperties.SetAutomationId(rowGrid, $"info.command.{k}");
                panel.Children.Add(rowGrid);
                panel.Children.Add(new Border { Height = 1, Background = divider, Margin = new Thickness(16, 0, 16, 0) });
            }
        }

        var copy = new Button { Content = "Copy Chat Info", Margin = new Thickness(16, 14, 0, 0) };
        AutomationProperties.SetAutomationId(copy, "info.copy-all");
        // Copies ChatInfoPanel's full text, not just the rows built here.
        copy.Click += (_, _) => MessageView.CopyText(content.CopyText);
        panel.Children.Add(copy);

        return new ScrollViewer { Content = panel };
    }

    // Refreshes this chat's PR status, then opens its card at the chosen row.
    async Task OpenPRCardFromInspectorAsync(SessionPRStatus pr, PullRequestCardFocus focus)
    {
        // Falls back to the shared store when none is attached.
        var store = _codingStore ?? CodingFeature.GetStore();

        // The card's host row: this chat as a session summary.
        var summary = new SessionSummary
        {
            Id = _session.StoredId,
            Profile = _session.Profile,
            Title = _session.Title,
            Cwd = _session.Cwd,
            IsRunning = _session.Busy,
            Status = _session.Busy ? SessionStatus.Working : SessionStatus.Idle,
            PullRequest = pr,
        };

        // Refresh before opening so the card shows the current status.
        await store.RefreshPRStatusAsync(new[] { (summary.Profile, summary.Id) }, true, true);
      // Keeps the status the row was built with when the refresh left nothing in the store.
      var fresh = store.StatusFor(summary.Profile + ":" + summary.Id) ?? pr;
      // Opens on this inspector's XamlRoot with the focus the clicked row carried.
      await CodingFeature.OpenPullRequestCardAsync(_root.XamlRoot, summary, fresh, store, initialFocus: focus);
    }

    /// <summary>
    /// A single item yields one lead row. A chat closed by hand with items, or any chat with
    /// several items, yields an optional "Code Changes" lead and then one row per item. For
    /// example, a manually closed chat with one item yields two rows: the lead and item 0.
    /// </summary>
    static List<(string Caption, SessionPRStatus PR, string Line, PullRequestCardFocus Focus)> BuildPRInfoRows(SessionPRStatus pr)
    {
        var items = pr.AllItems;

        // Single PR: one row with the status summary.
        if (items.Count <= 1 && !(pr.Manual && items.Count > 0))
        {
            // The caption reads "Branch" when there is no PR number and "Pull Request" otherwise;
            // item rows use the same rule.
            static string Caption(SessionPRStatus p) => p.Number is null ? "Branch" : "Pull Request";
            return new()
            {
                (Caption(pr), pr, pr.Summary, new PullRequestCardFocus.Lead()),
            };
        }

        // Multiple PRs: a lead row for a chat marked closed by hand, then one row per item.
        var rows = new List<(string, SessionPRStatus, string, PullRequestCardFocus)>();
        static string ItemCaption(SessionPRItem i) => i.Number is null ? "Branch" : "Pull Request";
        // The lead row opens the card at its lead, while item rows below focus item i.
        if (pr.Manual) rows.Add(("Code Changes", pr, "Closed, marked by you", new PullRequestCardFocus.Lead()));
        for (var i = 0; i < items.Count; i++)
        {
            var item = items[i];
            // ToStatus receives the chat's manual flag, so each item's verdict is read with that
            // flag carried over.
            rows.Add((ItemCaption(item), item.ToStatus(pr.Manual), item.Label, new PullRequestCardFocus.Item(i)));
        }
        return rows;
    }

    static string FormatCommandDetail(BackgroundProcess proc)
    {
        // A process with no exit code shows just "Exited".
        if (!proc.IsRunning)
            return proc.ExitCode is { } code ? $"Exited (code {code})" : "Exited";
        // For example, an uptime of 4000 seconds reads "Running · 1h 6m", and a missing uptime
        // reads plain "Running".
        var uptime = FormatUptime(proc.UptimeSeconds);
        return uptime is null ? "Running" : "Running · " + uptime;
    }

    static string? FormatUptime(double? seconds)
    {
        // Null, NaN and infinities give no uptime at all; negative values clamp to zero.
        if (!seconds.HasValue || !double.IsFinite(seconds.Value)) return null;
        // The cast truncates the fraction, so 59.9 becomes 59 and reads "59s".
        return FormatDuration((int)System.Math.Max(0, seconds.Value));
    }

    /// <summary>
    /// Worked examples: 150 gives "2m" with the seconds dropped; 3725 gives m = (3725 % 3600) / 60
    /// = 125 / 60 = 2, so "1h 2m"; 7200 gives m = 0, so "2h".
    /// </summary>
    static string FormatDuration(int seconds)
    {
        var s = System.Math.Max(0, seconds);
        if (s < 60) return $"{s}s";
        if (s < 3600) return $"{s / 60}m";
        var m = (s % 3600) / 60;
        return m == 0 ? $"{s / 3600}h" : $"{s / 3600}h {m}m";
    }

    /// <summary>
    /// Keeps the last two non-blank lines after trimming, and cuts any line over 160 characters to
    /// 159 plus an ellipsis. For example, "a\r\n\r\nb\n c " becomes "b\nc".
    /// </summary>
    static string FormatCommandTail(string? rawTail)
    {
        if (string.IsNullOrWhiteSpace(rawTail)) return "";
        var lines = rawTail!
            .Replace("\r\n", "\n")
            .Split('\n')
            .Select(l => l.Trim())
            .Where(l => l.Length > 0)
            .TakeLast(2)
            .Select(l => l.Length <= 160 ? l : l[..159] + "…");
        return string.Join("\n", lines);
    }

    FrameworkElement Steps()
    {
        // LatestSteps pairs each tool call of the latest reply with its message, so the step list
        // never shows earlier replies.
        var latest = LatestSteps.Of(_session.Messages);
        if (latest.Count == 0)
            return Note("\uE713", "No Steps in the Latest Reply", "The tools a bot runs for its latest reply are listed here as it works. An earlier reply’s steps stay with that reply in the chat.");

        var panel = new StackPanel { Spacing = 0, Padding = new Thickness(10, 10, 10, 10) };
        panel.Children.Add(new TextBlock { Text = latest.Count == 1 ? "1 step" : $"{latest.Count} steps", FontSize = 12, Margin = new Thickness(6, 0, 0, 6), Foreground = Res<Brush>("TextFillColorSecondaryBrush") });

        foreach (var (message, call) in latest)
        {
            panel.Children.Add(MessageView.StepRow(null, call, () =>
            {
                // Records the clicked step; the unforced Refresh then rebuilds because the
                // fingerprint changes from the "steps|" form to the "step|" form.
                _step = (message.Id, call.Id);
                Refresh();
            }));
            panel.Children.Add(new Border { Height = 1, Margin = new Thickness(6, 0, 0, 0), Background = Res<Brush>("CardStrokeColorDefaultBrush") });
        }

        return new ScrollViewer { Content = panel };
    }

    FrameworkElement StepSheet(ToolCall call)
    {
        var stack = new StackPanel { Spacing = 6, Padding = new Thickness(14, 10, 14, 16) };

        var head = new Grid();
        var back = new HyperlinkButton { Content = "‹ Back", Padding = new Thickness(0) };
        // Clearing the step switches the fingerprint back to the list form, so an unforced Refresh
        // is enough to rebuild.
        back.Click += (_, _) => { _step = null; Refresh(); };
        head.Children.Add(back);
        // The side margins keep the centered title clear of the Back link on the left.
        head.Children.Add(new TextBlock { Text = StepWords.SheetTitle(call), FontWeight = Microsoft.UI.Text.FontWeights.SemiBold, HorizontalAlignment = HorizontalAlignment.Center, TextTrimming = TextTrimming.CharacterEllipsis, Margin = new Thickness(60, 0, 60, 0) });
        stack.Children.Add(head);

        // A run summary heading appears only when StepWords treats the call as finished.
        if (StepWords.IsTerminal(call))
            stack.Children.Add(new TextBlock { Text = RunSummary.Summarize(new[] { call }, call.State == ToolState.Running), FontSize = 15, FontWeight = Microsoft.UI.Text.FontWeights.SemiBold, Margin = new Thickness(0, 8, 0, 0) });

        if (StepWords.Subtitle(call) is { } sub)
            stack.Children.Add(new TextBlock { Text = sub, FontSize = 12, TextWrapping = TextWrapping.Wrap, Foreground = Res<Brush>(call.State == ToolState.Failed ? "SystemFillColorCriticalBrush" : "TextFillColorSecondaryBrush") });

        // Every fact shown on its own: command, output, the parameters themselves.
        foreach (var (heading, content, mono) in StepWords.Sections(call))
        {
            stack.Children.Add(new TextBlock { Text = heading, FontSize = 12, Margin = new Thickness(0, 8, 0, 0), Foreground = Res<Brush>("TextFillColorSecondaryBrush") });
            // Shows at most the first 20000 characters of a section; the Copy button builds its
            // own text through StepWords.CopyText.
            var body = new TextBlock { Text = content.Length > 20000 ? content[..20000] : content, TextWrapping = TextWrapping.Wrap, IsTextSelectionEnabled = true, FontSize = mono ? 12.5 : 14 };
            if (mono) body.FontFamily = Res<FontFamily>("CodeFont");
            stack.Children.Add(new Border { Child = body, Padding = new Thickness(10, 8, 10, 8), CornerRadius = new CornerRadius(6), Background = Res<Brush>("SubtleFillColorSecondaryBrush") });
        }

        // The whole step, to paste into a bug report.
        var copy = new Button { Content = "Copy", Margin = new Thickness(0, 10, 0, 0) };
        copy.Click += (_, _) => MessageView.CopyText(StepWords.CopyText(call));
        stack.Children.Add(copy);

        return new ScrollViewer { Content = stack };
    }

    FrameworkElement Helpers()
    {
        // Read fresh from the activity delegate, so the page matches the fingerprint computed just
        // before.
        var list = _activity().Subagents;
        if (list.Count == 0)
            return Note("\uE716", "No Helpers", "Helpers the bot starts for this chat show here.");

        var panel = new StackPanel { Spacing = 8, Padding = new Thickness(14, 12, 14, 12) };
        panel.Children.Add(new TextBlock { Text = SubagentWords.CountLine(list), FontSize = 12, Foreground = Res<Brush>("TextFillColorSecondaryBrush") });
        // Each helper row comes from ActivityShelf.HelperRow for this chat.
        foreach (var h in list) panel.Children.Add(ActivityShelf.HelperRow(_session, h, false, null));
        return new ScrollViewer { Content = panel };
    }

    // Centered glyph/title/hint, drawn straight on the inspector (not in a card).
    static FrameworkElement Note(string glyph, string title, string hint)
    {
        var stack = new StackPanel { Spacing = 6, VerticalAlignment = VerticalAlignment.Center, HorizontalAlignment = HorizontalAlignment.Center, Padding = new Thickness(24) };
        stack.Children.Add(new FontIcon { Glyph = glyph, FontSize = 28, Foreground = Res<Brush>("TextFillColorTertiaryBrush") });
        // An empty title is skipped, leaving only the glyph and the hint.
        if (title.Length > 0)
            stack.Children.Add(new TextBlock { Text = title, FontWeight = Microsoft.UI.Text.FontWeights.SemiBold, HorizontalAlignment = HorizontalAlignment.Center });
        stack.Children.Add(new TextBlock { Text = hint, TextWrapping = TextWrapping.Wrap, TextAlignment = TextAlignment.Left, FontSize = 12, Foreground = Res<Brush>("TextFillColorSecondaryBrush") });
        return stack;
    }

    /// <summary>
    /// All theme resources are looked up through ThemeBrushes by key.
    /// </summary>
    static T Res<T>(string key) => ThemeBrushes.Res<T>(key);
}
