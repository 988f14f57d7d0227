/*
 * Builds and rebuilds the collapsible activity card above the prompt. It turns an ActivityStore
 * snapshot, the background panel's running processes and a teammate-wait listing into one header
 * pill plus optional expanded rows. Refresh is the single render path: it folds everything it
 * would display into a string key and skips work when that key is unchanged; otherwise it unhooks
 * the shared background panel, drops the old tree and builds a new one. Every toggle, dismissal,
 * process change and finished teammate poll calls Refresh with force, so new open or closed states
 * show at once. Helper steer and stop requests and goal actions go out as RPCs through the
 * session, and goal actions are bracketed by the store's BeginControl and EndControl or
 * FailControl.
 */
using Taltedex.Core;
using Taltedex.Core.Activity;
using Taltedex.Core.Chat;
using Taltedex.Core.Net;
using IxdaZo.Services;
using Microsoft.UI;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Media;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace IxdaZo.Features.Transcript;

// The flat attached shelf above the prompt (04 §38.7.4): one shared container for
// goal, todos, helpers and background work — no nested expanders in normal use, so
// the answer transcript keeps one vertical rhythm. Goal/todo/helpers and completed
// background work ride ActivityStore from the wire (authoritative); the only store
// this attached card owns is the live /processes.list poll, below.
public sealed class ActivityShelf
{
    /// <summary>
    /// Unsent steer text, keyed by helper id. The field is static, so a draft outlives the
    /// HelperRow it was typed in: every rebuild makes new helper rows, and each new TextBox is
    /// seeded from here. An entry is removed only when a steer comes back Queued.
    /// </summary>
    private static readonly Dictionary<string, string> SteerDrafts = [];

    readonly ChatSession _session;
    readonly ActivityStore _store;
    /// <summary>
    /// The single element handed out by View. Its Child is replaced wholesale on each rebuild and
    /// set to null when there is nothing to show.
    /// </summary>
    readonly Border _card = new();
    /// <summary>
    /// Captured at construction, so the shelf must be created on a UI thread. The teammate poll
    /// posts its Refresh through this queue, so the rebuild runs on that thread whichever thread
    /// the awaited listing resumes on.
    /// </summary>
    readonly DispatcherQueue _ui = DispatcherQueue.GetForCurrentThread();
    readonly BackgroundTasksPanel _backgroundPanel;
    /// <summary>
    /// Expanded by default and flipped by the header button. Because it is part of the render key,
    /// flipping it always changes the key.
    /// </summary>
    bool _open = true;
    /// <summary>
    /// Latches once a listing reports unsupported. From then on this instance never polls again and
    /// has no teammate rows.
    /// </summary>
    bool _teammatesUnsupported;
    /// <summary>
    /// True while a listing is in flight, so a Loaded that fires during that time starts no second
    /// call.
    /// </summary>
    bool _teammatesPolling;
    /// <summary>
    /// Both disclosure flags are reset to false by Refresh whenever their section has no rows, so a
    /// section that comes back starts folded.
    /// </summary>
    bool _teammatesOpen;
    bool _backgroundOpen;
    /// <summary>
    /// Fingerprint of the last rendered state. Null means the card was collapsed, and the next
    /// non-empty Refresh must rebuild.
    /// </summary>
    string? _lastKey;
    /// <summary>
    /// The last successful listing, before any filtering. A failed listing leaves it as it was.
    /// </summary>
    IReadOnlyList<BotDeliveryRow> _teammates = [];
    /// <summary>
    /// Maps a delivery id to the state it had when dismissed. It is never pruned, and an entry
    /// hides a row only while that row still reports the same state.
    /// </summary>
    readonly Dictionary<string, BotDeliveryState> _dismissedTeammates = [];

    public FrameworkElement View => _card;

    public BackgroundTasksPanel BackgroundPanel => _backgroundPanel;

    public ActivityShelf(ChatSession session, ActivityStore store)
    {
        _session = session;
        _store = store;
        // The panel gets the same session and store. It owns the process polling and the process
        // rows; this shelf only hosts it.
        _backgroundPanel = new(session, store);
        // A changed process list forces a rebuild, so the pill words, count and spinner follow the
        // panel without waiting for a store change.
        _backgroundPanel.ProcessesChanged += () => Refresh(force: true);
        _card.Padding = new(12, 8, 12, 8);
        _card.CornerRadius = new(10);
        _card.Background = Res<Brush>("HQPromptCardBrush");
        _card.BorderBrush = Res<Brush>("HQPromptEdgeBrush");
        _card.BorderThickness = new(1);
        // Stays collapsed until the first Refresh finds something to show.
        _card.Visibility = Visibility.Collapsed;
        // Each time the card enters the visual tree, the panel is marked attached and one teammate
        // listing is requested. Unloading only detaches the panel and keeps the last listing.
        _card.Loaded += (_, _) =>
        {
            _backgroundPanel.SetAttached(true);
            _ = RefreshTeammateWaitsAsync();
        };
        _card.Unloaded += (_, _) => _backgroundPanel.SetAttached(false);
    }

    // Teammate-wait poll when the shelf loads: at most one in-flight, no
    // parallel RPC fan-out.
    async System.Threading.Tasks.Task RefreshTeammateWaitsAsync()
    {
        // Both guards return before any state changes: unsupported is permanent, and polling means
        // another call is still awaiting.
        if (_teammatesUnsupported || _teammatesPolling) return;
        _teammatesPolling = true;
        try
        {
            TeammateWaitsResult result = await TeammateWaitsApi.ListAsync(_session.Client.Rpc, _session.Profile);
            if (result.Unsupported)
            {
                // Clears the rows without scheduling a Refresh, so the card changes only at its
                // next rebuild.
                _teammatesUnsupported = true;
                _teammates = [];
                return;
            }
            // Stored before the UI post, so the queued Refresh reads the new rows through
            // VisibleTeammates.
            _teammates = result.Rows;
            // If the queue refuses the callback, the new rows simply appear at the next Refresh
            // triggered elsewhere.
            _ui.TryEnqueue(() =>
            {
                // Skipped once the app is shutting down, so no new UI is built during teardown.
                if (!AppShutdown.Stopping) Refresh(force: true);
            });
        }
        catch (Exception)
        {
            // a failed listing simply omits this pill
        }
        finally
        {
            // Cleared on every path, including unsupported and failure, so a later Loaded can poll
            // again unless the unsupported latch is set.
            _teammatesPolling = false;
        }
    }

    // local dismiss (session-only, re-offered only for a newer state),
    // stale hidden
    IReadOnlyList<BotDeliveryRow> VisibleTeammates()
    {
        // Unix seconds for IsStale. It is recomputed on each call, so a row can age out between
        // refreshes without a new listing.
        long now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        var rows = new List<BotDeliveryRow>();
        // Example: row d1 dismissed while in state A stays hidden as long as listings report d1 in
        // A. If d1 arrives in any other state it shows again, and dismissing it then records the
        // new state.
        rows.AddRange(_teammates.Where(r => !r.IsStale(now)
            && (!_dismissedTeammates.TryGetValue(r.DeliveryId, out BotDeliveryState dismissed)
                || dismissed != r.State)));
        return rows;
    }

    public void Refresh(bool force = false)
    {
        // Read once, so every part of the card and of the key comes from the same store state.
        ChatActivity snapshot = _store.Snapshot;
        IReadOnlyList<BackgroundProcess> running = _backgroundPanel.RunningProcesses;
        IReadOnlyList<BotDeliveryRow> teammates = VisibleTeammates();
        // Poll /processes.list only while this shelf is actually visible/in the
        // tree; a hidden shelf leaves the flag false and reads the
        // retained result instead of duplicating the poll here.
        if (_card.IsLoaded && (_session.Busy || running.Count > 0))
            _backgroundPanel.EnsurePolling();
        // A section with no rows closes its disclosure, so reappearing rows start folded and the
        // key carries no stale open flag.
        if (running.Count == 0) _backgroundOpen = false;
        if (teammates.Count == 0) _teammatesOpen = false;

        // Nothing to show: tear the card down instead of building an empty one.
        if (snapshot.IsEmpty && running.Count == 0 && teammates.Count == 0)
        {
            // Clearing the key makes the next non-empty Refresh rebuild, even when its content
            // matches what was shown before.
            _lastKey = null;
            // The panel may still be a child of the stack about to be dropped. A XAML element can
            // have only one parent, so it is unhooked first and can be added again later.
            UiTree.DetachFromParent(_backgroundPanel);
            // every shelf ring arrived active; collection counts only
            // gate the row below, so explicitly inactive any still-on
            // ring before the card (and its subtree) drops
            UiTree.DeactivateProgressRings(_card);
            _card.Visibility = Visibility.Collapsed;
            _card.Child = null;
            return;
        }

        ValueList<TodoItem> todos = snapshot.LiveTodos ?? snapshot.RetainedTodos;
        string key = $"{_open}|{_backgroundOpen}|{_teammatesOpen}|{snapshot.HasLiveSubagents}|{snapshot.Control.PendingAction}|{snapshot.Goal?.Title}|{snapshot.Goal?.Status}|"
            + $"{string.Join(";", todos.Select(t => $"{t.Status}:{t.Content}"))}|"
            + $"{string.Join(";", snapshot.Subagents.Select(c => $"{c.Id}:{c.Status}:{c.Goal}:{SubagentWords.RowLine(c)}"))}|"
            + $"{string.Join(";", running.Select(b => $"{b.Id}:{b.Headline}:{b.StatusLine}"))}|"
            + $"{string.Join(";", teammates.Select(t => $"{t.DeliveryId}:{t.State}:{t.StatusLine}"))}";
        // An unforced call with an unchanged key keeps the current tree. It also requires a
        // non-null Child, so after a collapse the tree is always rebuilt.
        if (!force && key == _lastKey && _card.Child is not null) return;
        _lastKey = key;
        _card.Visibility = Visibility.Visible;

        // content-derived pill words (04 §38.7.4): completed rows honestly
        // trail as "N done" (never "all done" / X/N for a prompt this session missed)
        ValueList<TodoItem>? todosForPill = snapshot.LiveTodos;
        var pillWords = new List<string>();
        if (todosForPill is not null)
            pillWords.Add(TodoRules.ChipWords(todosForPill, previous: false));
        else if (snapshot.RetainedTodos.Count > 0)
            pillWords.Add(TodoRules.ChipWords(snapshot.RetainedTodos, previous: true));
        // While any helper is live, the pill counts only the live ones; otherwise it summarizes
        // all helpers.
        if (snapshot.Subagents.Count > 0)
            pillWords.Add(snapshot.HasLiveSubagents
                ? SubagentRules.ChipWords(snapshot.LiveSubagents.Count)
                : SubagentWords.CountLine(snapshot.Subagents));
        if (running.Count > 0)
        {
            // May return null, in which case the background part is left out of the pill.
            string? background = BackgroundProcess.FormatChipWords(running);
            if (background is not null) pillWords.Add(background);
        }
        if (teammates.Count > 0)
            pillWords.Add(TeammateWaitsSummary.From(teammates).PillWords);
        if (snapshot.Goal is { } goalForPill) pillWords.Add(ControlRules.ChipWords(goalForPill));

        var pill = pillWords;
        // Same unhooking as the empty path. The panel is added back below only when both the shelf
        // and the background section are open.
        UiTree.DetachFromParent(_backgroundPanel);
        // discarded budget: the previous card tree and its rings arrive
        // active while rebuilds recur; drop -> shutdown sweep
        UiTree.DeactivateProgressRings(_card);
        var stack = new StackPanel { Spacing = 6 };
        var header = new Button { Background = new SolidColorBrush(Colors.Transparent), BorderThickness = new(0), Padding = new(0), HorizontalAlignment = HorizontalAlignment.Stretch, HorizontalContentAlignment = HorizontalAlignment.Left };
        var headerText = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 };
        // The header spinner shows while any helper is live, any process is running or any
        // teammate reports working.
        if (snapshot.HasLiveSubagents || running.Count > 0 || teammates.Any(t => t.IsWorking))
            headerText.Children.Add(new ProgressRing { IsActive = true, Width = 12, Height = 12 });
        // pill + disclosure arrow live INSIDE the header button's frame: the
        // whole frame is the hit target, and the arrow can no longer land on
        // (and steal clicks from) the goal actions menu at the card's far right
        headerText.Children.Add(new TextBlock { Text = string.Join(" · ", pill), FontSize = 12.5, FontWeight = FontWeights.SemiBold });
        // The arrow glyph follows _open, so it always matches the rows shown below it.
        headerText.Children.Add(new FontIcon { Glyph = _open ? "\uE70E" : "\uE70D", FontSize = 9 });
        header.Content = headerText;
        header.Click += (_, _) => { _open = !_open; Refresh(force: true); };
        stack.Children.Add(header);

        if (_open)
        {
            // expanded rows ride the shelf's own design language (04 §38.7.4):
            // flat children of the card — checkbox glyph (never a radio),
            // status tint, current task — no user/assistant bubble chrome
            foreach (TodoItem todo in todos)
                stack.Children.Add(TodoRow(todo));
            // The grouped disclosure row appears only with two or more helpers. A single helper is
            // shown by its own row alone.
            if (snapshot.Subagents.Count > 1)
                stack.Children.Add(HelperStatusRows.BuildDisclosureRow(_session, snapshot.Subagents, _store));
            // Shelf helper rows are built compact, so each keeps its detail line to one line.
            foreach (SubagentProgress child in snapshot.Subagents)
                stack.Children.Add(HelperRow(_session, child, compact: true, store: _store));
            if (running.Count > 0)
            {
                stack.Children.Add(BackgroundPiece(running));
                if (_backgroundOpen)
                {
                    // Rebuilt just before it is added back, so its rows match the current process
                    // list.
                    _backgroundPanel.Rebuild();
                    stack.Children.Add(_backgroundPanel);
                }
            }
            if (teammates.Count > 0)
            {
                // the attention-first overview IS the pill disclosure —
                // exactly one summary, never a pill-row duplicate (04 §38.7.4)
                stack.Children.Add(TeammatesPiece(teammates));
                // The detailed rows appear only after the teammates pill is opened.
                if (_teammatesOpen) stack.Children.Add(TeammatesBody(teammates));
            }
            if (snapshot.Goal is { } goal)
                stack.Children.Add(GoalRow(goal, snapshot.Control.PendingAction is not null));
        }
        // Assigning Child replaces the whole previous tree in one step.
        _card.Child = stack;
    }

    // compact, attention-first overview in the same pill language as the
    // helpers/background pills: the disclosure pill IS the single per-row
    // summary (no duplicated second row, north star §19)
    FrameworkElement TeammatesPiece(IReadOnlyList<BotDeliveryRow> rows)
    {
        // Computed from the same filtered rows as the header pill, so the overview and the pill
        // agree.
        TeammateWaitsSummary overview = TeammateWaitsSummary.From(rows);

        // The label column stretches; the overview value and the chevron size to their content.
        var piece = new Grid { ColumnSpacing = 8 };
        piece.ColumnDefinitions.Add(new() { Width = new(1, GridUnitType.Star) });
        piece.ColumnDefinitions.Add(new() { Width = GridLength.Auto });
        piece.ColumnDefinitions.Add(new() { Width = GridLength.Auto });
        var label = new TextBlock { Text = "Waiting on Teammates", FontSize = 13, FontWeight = FontWeights.SemiBold, VerticalAlignment = VerticalAlignment.Center };
        piece.Children.Add(label);
        // The caution brush marks the value when the summary needs attention; otherwise it uses
        // the secondary text brush.
        var status = new TextBlock
        {
            Text = overview.OverviewValue,
            FontSize = 12,
            Foreground = Res<Brush>(overview.NeedsAttention ? "SystemFillColorCautionBrush" : "TextFillColorSecondaryBrush"),
            VerticalAlignment = VerticalAlignment.Center,
        };
        Grid.SetColumn(status, 1);
        piece.Children.Add(status);
        var chevron = new FontIcon { Glyph = _teammatesOpen ? "\uE70E" : "\uE70D", FontSize = 10, Foreground = Res<Brush>("TextFillColorSecondaryBrush"), VerticalAlignment = VerticalAlignment.Center };
        Grid.SetColumn(chevron, 2);
        piece.Children.Add(chevron);
        var button = new Button
        {
            Content = piece,
            Background = Res<Brush>("SubtleFillColorSecondaryBrush"),
            BorderThickness = new(0),
            CornerRadius = new(8),
            Padding = new(10, 6, 10, 6),
            HorizontalAlignment = HorizontalAlignment.Stretch,
            HorizontalContentAlignment = HorizontalAlignment.Stretch,
        };
        AutomationProperties.SetAutomationId(button, "chat.shelf.teammates");
        // Toggles the detailed rows and rebuilds at once.
        button.Click += (_, _) => { _teammatesOpen = !_teammatesOpen; Refresh(force: true); };
        return button;
    }

    FrameworkElement TeammatesBody(IReadOnlyList<BotDeliveryRow> rows)
    {
        // One row per visible teammate, followed by a fixed notice.
        var stack = new StackPanel { Spacing = 6, Padding = new(4, 2, 4, 2) };
        foreach (BotDeliveryRow row in rows)
        {
            var grid = new Grid { ColumnSpacing = 8 };
            grid.ColumnDefinitions.Add(new() { Width = new(1, GridUnitType.Star) });
            grid.ColumnDefinitions.Add(new() { Width = GridLength.Auto });
            var text = new StackPanel { Spacing = 2 };
            text.Children.Add(new TextBlock { Text = $"{row.Target} · {row.StatusLine}", FontSize = 12.5, FontWeight = FontWeights.SemiBold, TextWrapping = TextWrapping.Wrap });
            // The preview line is added only when non-empty and is capped at two lines.
            if (row.Preview.Length > 0)
                text.Children.Add(new TextBlock { Text = row.Preview, FontSize = 11.5, Foreground = Res<Brush>("TextFillColorSecondaryBrush"), MaxLines = 2, TextTrimming = TextTrimming.CharacterEllipsis });
            grid.Children.Add(text);
            var dismiss = new Button { Content = "Dismiss", Padding = new(8, 2, 8, 2), FontSize = 11.5 };
            BotDeliveryRow captured = row;
            dismiss.Click += (_, _) =>
            {
                // Records the state seen now. The forced Refresh then filters this row out through
                // VisibleTeammates, and if it was the last row, the section closes.
                _dismissedTeammates[captured.DeliveryId] = captured.State;
                Refresh(force: true);
            };
            Grid.SetColumn(dismiss, 1);
            grid.Children.Add(dismiss);
            stack.Children.Add(grid);
        }
        // The notice is appended after the rows every time the body is built.
        stack.Children.Add(new TextBlock
        {
            Text = "Items here are never resent automatically. Outcome unknown means the teammate may already have acted — open its chat before asking again.",
            FontSize = 11,
            Foreground = Res<Brush>("TextFillColorSecondaryBrush"),
            TextWrapping = TextWrapping.Wrap,
        });
        return stack;
    }

    // live pill for the attached shelf's own /processes.list polling (see
    // ChatWindowModel.cs). Rows stay in the shared BackgroundTasksPanel —
    // unchanged no matter which container hosts it — and the panel re-parents
    // into this shelf from Refresh only while the shelf is open.
    FrameworkElement BackgroundPiece(IReadOnlyList<BackgroundProcess> running)
    {
        // Four columns: spinner, stretching label, running count, chevron.
        var piece = new Grid { ColumnSpacing = 8 };
        piece.ColumnDefinitions.Add(new() { Width = GridLength.Auto });
        piece.ColumnDefinitions.Add(new() { Width = new(1, GridUnitType.Star) });
        piece.ColumnDefinitions.Add(new() { Width = GridLength.Auto });
        piece.ColumnDefinitions.Add(new() { Width = GridLength.Auto });
        // Always spinning, because this piece is built only while at least one process is running.
        var spinner = new ProgressRing { IsActive = true, Width = 12, Height = 12, VerticalAlignment = VerticalAlignment.Center };
        piece.Children.Add(spinner);
        var label = new TextBlock { Text = "Background", FontSize = 13, FontWeight = FontWeights.SemiBold, VerticalAlignment = VerticalAlignment.Center };
        Grid.SetColumn(label, 1);
        piece.Children.Add(label);
        var count = new TextBlock { Text = $"{running.Count} running", FontSize = 12, Foreground = Res<Brush>("TextFillColorSecondaryBrush"), VerticalAlignment = VerticalAlignment.Center };
        Grid.SetColumn(count, 2);
        piece.Children.Add(count);
        var chevron = new FontIcon { Glyph = _backgroundOpen ? "\uE70E" : "\uE70D", FontSize = 10, Foreground = Res<Brush>("TextFillColorSecondaryBrush"), VerticalAlignment = VerticalAlignment.Center };
        Grid.SetColumn(chevron, 3);
        piece.Children.Add(chevron);
        var button = new Button
        {
            Content = piece,
            Background = Res<Brush>("SubtleFillColorSecondaryBrush"),
            BorderThickness = new(0),
            CornerRadius = new(8),
            Padding = new(10, 6, 10, 6),
            HorizontalAlignment = HorizontalAlignment.Stretch,
            HorizontalContentAlignment = HorizontalAlignment.Stretch,
        };
        AutomationProperties.SetAutomationId(button, "chat.shelf.background");
        // The accessible name falls back to a fixed label when FormatChipWords gives null.
        AutomationProperties.SetName(button, BackgroundProcess.FormatChipWords(running) ?? "Background task");
        // Toggles whether the next Refresh adds the panel under this piece.
        button.Click += (_, _) => { _backgroundOpen = !_backgroundOpen; Refresh(force: true); };
        return button;
    }

    static FrameworkElement TodoRow(TodoItem todo)
    {
        string glyph = todo.Status switch
        {
            // complete (check), in progress (in-circle), cancelled (x-circle),
            // pending (hollow circle) — status tint on the glyph only
            TodoStatus.Completed => "\uE73E",
            TodoStatus.InProgress => "\uE768",
            TodoStatus.Cancelled => "\uE711",
            _ => "\uEA3A",
        };
        var row = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, Margin = new(todo.Parent is null ? 0 : 18, 0, 0, 0) };
        row.Children.Add(new FontIcon { Glyph = glyph, FontSize = 12, Foreground = Res<Brush>("TextFillColorSecondaryBrush") });
        var text = new TextBlock { Text = todo.Content, FontSize = 13, TextWrapping = TextWrapping.Wrap };
        // Completed and cancelled items are dimmed and struck through; pending and in-progress
        // items keep the default text.
        if (todo.Status is TodoStatus.Completed or TodoStatus.Cancelled)
        {
            text.Foreground = Res<Brush>("TextFillColorTertiaryBrush");
            text.TextDecorations = Windows.UI.Text.TextDecorations.Strikethrough;
        }
        row.Children.Add(text);
        return row;
    }

    /// <summary>
    /// Static and internal with no shelf state, so it renders a row from the session, progress and
    /// optional store alone. compact picks one detail line instead of three.
    /// </summary>
    internal static FrameworkElement HelperRow(ChatSession session, SubagentProgress child, bool compact, ActivityStore? store = null)
    {
        // one composed frame: title, status/timer and Details share the first
        // row, then the task detail line(s) under it
        var rowAccessibilityName = SubagentWords.RowAccessibilityLabel(child);
        var detail = new StackPanel { Spacing = 2 };
        var header = new Grid();
        header.ColumnDefinitions.Add(new() { Width = new(1, GridUnitType.Star) });
        header.ColumnDefinitions.Add(new() { Width = GridLength.Auto });
        var titleBtn = new Button
        {
            Content = new TextBlock { Text = child.Goal, FontSize = 13, FontWeight = FontWeights.SemiBold, TextTrimming = TextTrimming.CharacterEllipsis },
            Background = new SolidColorBrush(Colors.Transparent),
            BorderThickness = new(0),
            Padding = new(0),
            HorizontalAlignment = HorizontalAlignment.Stretch,
            HorizontalContentAlignment = HorizontalAlignment.Left,
        };
        // The title and Details both open the same tail dialog, passing the store when the caller
        // supplied one.
        titleBtn.Click += async (_, _) => await HelperStatusRows.ShowTailDialogAsync(titleBtn.XamlRoot, session, child, store);
        header.Children.Add(titleBtn);
        // Seconds with a millisecond fraction. The timer text is fixed when the row is built and
        // changes only when the row is rebuilt.
        double now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() / 1000.0;
        var rightRow = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, VerticalAlignment = VerticalAlignment.Center };
        // Interrupted helpers get the critical tint on their status text.
        var statusText = new TextBlock
        {
            Text = $"{SubagentWords.Status(child.Status)} · {SubagentWords.Timer(child, now)}",
            FontSize = 12,
            Foreground = Res<Brush>(child.Status == SubagentStatus.Interrupted ? "SystemFillColorCriticalBrush" : "TextFillColorSecondaryBrush"),
        };
        rightRow.Children.Add(statusText);
        var detailsBtn = new Button
        {
            Content = "Details",
            FontSize = 11,
            Padding = new(8, 2, 8, 2),
            Background = new SolidColorBrush(Colors.Transparent),
            BorderThickness = new(1),
            BorderBrush = Res<Brush>("CardStrokeColorDefaultBrush"),
            CornerRadius = new(6),
        };
        // The automation id includes the helper id, so each row's Details button is distinct.
        AutomationProperties.SetAutomationId(detailsBtn, $"activity.helper.details.{child.Id}");
        detailsBtn.Click += async (_, _) => await HelperStatusRows.ShowTailDialogAsync(detailsBtn.XamlRoot, session, child, store);
        rightRow.Children.Add(detailsBtn);
        Grid.SetColumn(rightRow, 1);
        header.Children.Add(rightRow);
        detail.Children.Add(header);
        // current task first in the two-line copy: each row also states its own
        // phase so its handling choice is unmistakable beside its siblings
        detail.Children.Add(new TextBlock { Text = SubagentWords.RowLine(child), FontSize = 12, TextTrimming = TextTrimming.CharacterEllipsis, MaxLines = compact ? 1 : 3, TextWrapping = TextWrapping.Wrap, Foreground = Res<Brush>("TextFillColorSecondaryBrush") });
        // The accessible label, computed at the top, names the whole detail stack rather than a
        // single control.
        AutomationProperties.SetName(detail, rowAccessibilityName);

        // Steer and Stop are offered only for a live helper, and only when the session has a
        // runtime id to address it.
        if (child.IsLive && session.RuntimeId is { } runtimeId)
        {
            // respond before log: one obvious, never-silently-dropped steer box
            // (§15.2) above a calm mid-tool Stop, both through the owning
            // session's proven helper-steer RPCs (§251). The box carries its
            // own Send affordance — no keyboard-only path, no second enabling.
            var note = new TextBlock { FontSize = 11, Foreground = Res<Brush>("TextFillColorTertiaryBrush"), Visibility = Visibility.Collapsed };
            var actionRow = new Grid { ColumnSpacing = 6, Margin = new(0, 4, 0, 0) };
            actionRow.ColumnDefinitions.Add(new() { Width = new(1, GridUnitType.Star) });
            actionRow.ColumnDefinitions.Add(new() { Width = GridLength.Auto });
            actionRow.ColumnDefinitions.Add(new() { Width = GridLength.Auto });
            // Restores any draft typed before the last rebuild.
            SteerDrafts.TryGetValue(child.Id, out string? preservedDraft);
            var box = new TextBox { PlaceholderText = "Steer this helper…", FontSize = 12, Text = preservedDraft ?? "" };
            // Every keystroke is written through, so a rebuild never loses the draft.
            box.TextChanged += (_, _) => SteerDrafts[child.Id] = box.Text;
            var steer = new Button { Content = "Steer", FontSize = 12 };
            var stop = new Button { Content = "Stop", FontSize = 12 };
            Grid.SetColumn(steer, 1);
            Grid.SetColumn(stop, 2);
            actionRow.Children.Add(box);
            actionRow.Children.Add(steer);
            actionRow.Children.Add(stop);

            steer.Click += async (_, _) =>
            {
                (string method, JsonObject args)? request = ActivityStore.Steer(runtimeId, session.Profile, child.Id, box.Text);
                // A null request sends nothing and leaves the note hidden.
                if (request is null) return;
                try
                {
                    JsonNode? reply = await session.CallAsync(request.Value.method, request.Value.args, ActivityStore.ReadTimeout);
                    // Only Queued counts as accepted. Any other outcome keeps the typed text so it
                    // can be sent again.
                    bool accepted = ActivityStore.ReadSteer(reply) == SteerOutcome.Queued;
                    note.Text = accepted ? "Queued for the next checkpoint" : "The helper didn’t accept your message.";
                    // Setting the box to empty fires TextChanged, which stores an empty draft for
                    // this id again.
                    if (accepted) { SteerDrafts.Remove(child.Id); box.Text = ""; }
                }
                catch (GatewayException ex) { note.Text = ex.Message; }
                // The note is shown after a reply or a gateway error, and the error's message
                // replaces the note text.
                note.Visibility = Visibility.Visible;
            };
            stop.Click += async (_, _) =>
            {
                (string method, JsonObject args) = ActivityStore.StopChild(runtimeId, session.Profile, child.Id);
                // StopChild always yields a request, unlike Steer, so Stop always makes the call.
                try
                {
                    // Only a confirmed interrupt shows a note. A false reply leaves the row
                    // unchanged, and a gateway error shows its message instead.
                    if (ActivityStore.ReadInterrupt(await session.CallAsync(method, args, ActivityStore.ReadTimeout)))
                    {
                        note.Text = "Stop requested";
                        note.Visibility = Visibility.Visible;
                    }
                }
                catch (GatewayException ex) { note.Text = ex.Message; note.Visibility = Visibility.Visible; }
            };
            detail.Children.Add(actionRow);
            // The note belongs to this row instance, so the next rebuild drops it.
            detail.Children.Add(note);
        }
        return new Border { Child = detail, Padding = new(10, 6, 10, 6), CornerRadius = new(8), Background = Res<Brush>("SubtleFillColorSecondaryBrush") };
    }

    FrameworkElement GoalRow(GoalSnapshot goal, bool pending)
    {
        // Two columns: goal text on the left and the actions button on the right.
        var row = new Grid { ColumnSpacing = 8 };
        row.ColumnDefinitions.Add(new() { Width = new(1, GridUnitType.Star) });
        row.ColumnDefinitions.Add(new() { Width = GridLength.Auto });
        var stack = new StackPanel();
        stack.Children.Add(new TextBlock { Text = goal.Title, FontSize = 13, FontWeight = FontWeights.SemiBold, TextWrapping = TextWrapping.Wrap });
        // The status line uses the same words as the goal's part of the header pill.
        stack.Children.Add(new TextBlock { Text = ControlRules.ChipWords(goal), FontSize = 12, Foreground = Res<Brush>("TextFillColorSecondaryBrush") });
        row.Children.Add(stack);

        var menu = new MenuFlyout();
        // goal actions ride the shared product catalogue (04 §38.7.6 "menu
        // below the goal body") — the menu is requested from the
        // existing Button (Flyout), never raw text; the wire action is the
        // same opaque token the dashboard sends, and destructive entries
        // (clear) confirm here exactly as desktop-ui's confirmClearGoal
        foreach (GoalMenuItem item in GoalWords.Menu(goal))
        {
            // An item is enabled only when no control action is pending and it carries a wire
            // action.
            var menuItem = new MenuFlyoutItem { Text = item.Title, IsEnabled = !pending && item.Action is not null };
            if (item.Destructive)
                menuItem.Foreground = Res<Brush>("SystemFillColorCriticalBrush");
            // Copied into locals, so each handler keeps its own item's values.
            string? action = item.Action;
            GoalConfirm? confirm = item.Confirm;
            menuItem.Click += async (_, _) =>
            {
                if (action is null) return;
                // Confirmation runs only when the item has one and the card has a XamlRoot to host
                // the dialog. Any result other than Primary stops the action.
                if (confirm is not null && _card.XamlRoot is not null)
                {
                    var dialog = new ContentDialog
                    {
                        Title = confirm.Title,
                        Content = confirm.Message,
                        PrimaryButtonText = confirm.Action,
                        CloseButtonText = "Cancel",
                    };
                    if (await SafeDialog.ShowAsync(_card.XamlRoot, dialog) != ContentDialogResult.Primary)
                        return;
                }
                // Goes through RunGoalAction, so the store tracks the action as pending.
                await RunGoalAction(action);
            };
            menu.Items.Add(menuItem);
        }

        // The Flyout makes a click on the button open the menu.
        FrameworkElement button = new Button
        {
            Content = new FontIcon { Glyph = "\uE712", FontSize = 12 },
            Flyout = menu,
            Padding = new(6, 4, 6, 4),
        };
        AutomationProperties.SetName(button, "Goal Actions");
        Grid.SetColumn(button, 1);
        row.Children.Add(button);
        return row;
    }

    async System.Threading.Tasks.Task RunGoalAction(string action)
    {
        (string method, JsonObject args)? request = _store.Control(action);
        // Control maps the action token to an RPC. A null result means nothing is sent and the
        // store is untouched.
        if (request is null) return;
        // Marks the action pending before awaiting. The unforced Refresh still rebuilds because
        // PendingAction is part of the key, which disables the goal menu during the call.
        _store.BeginControl(action);
        Refresh();
        try
        {
            // The store decides the outcome from the reply.
            _store.EndControl(await _session.CallAsync(request.Value.method, request.Value.args, ActivityStore.ReadTimeout));
        }
        catch (GatewayException ex)
        {
            // The failure message is kept in the store; only the error code is logged.
            _store.FailControl(ex.Message);
            AppLog.Note("activity", $"goal action failed: {ex.Code}");
        }
        // The second Refresh shows the cleared pending state and any result.
        Refresh();
    }

    /// <summary>
    /// Every brush in this class comes through this one lookup.
    /// </summary>
    static T Res<T>(string key) => ThemeBrushes.Res<T>(key);
}
