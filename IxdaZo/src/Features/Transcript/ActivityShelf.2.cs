using Taltedex.Core.Activity;
using Taltedex.Core.Chat;
using Taltedex.Core.Net;
using IxdaZo.Services;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;

namespace IxdaZo.Features.Transcript;

/// <summary>
/// The transcript-column status shelf for one session: a collapsible chip
/// over the todo rows, the background helper rows (goal + live Details),
/// and the goal row with its actions menu. Hidden when empty.
/// </summary>
public sealed class ActivityShelf
{
    /// <summary>
    /// Read only by the helper rows (RuntimeId, Profile) and for the gateway calls that goal
    /// actions make.
    /// </summary>
    private readonly ChatSession _session;
    private readonly ActivityStore _store;

    /// <summary>
    /// The same Border instance is returned for the shelf's whole life, because Refresh only swaps
    /// its Child, so the host can place it once.
    /// </summary>
    public FrameworkElement View => _card;

    private readonly Microsoft.UI.Xaml.Controls.Border _card = new();
    /// <summary>
    /// Expanded state, starting open; the chip toggles it. It lives on the shelf rather than in the
    /// rebuilt tree, so it survives every Refresh.
    /// </summary>
    private bool _open = true;

    public ActivityShelf(ChatSession session, ActivityStore store)
    {
        _session = session;
        _store = store;
        _card.Padding = new Microsoft.UI.Xaml.Thickness(12, 8, 12, 8);
        _card.CornerRadius = new Microsoft.UI.Xaml.CornerRadius(10);
        _card.Background = Res<Microsoft.UI.Xaml.Media.Brush>("CardBackgroundFillColorDefaultBrush");
        _card.BorderBrush = Res<Microsoft.UI.Xaml.Media.Brush>("CardStrokeColorDefaultBrush");
        _card.BorderThickness = new Microsoft.UI.Xaml.Thickness(1);
        // Hidden until a Refresh finds a non-empty snapshot.
        _card.Visibility = Microsoft.UI.Xaml.Visibility.Collapsed;
    }

    public void Refresh()
    {
        // Read once into a local so the chip text and all rows in this build come from the same
        // snapshot reference.
        var snap = _store.Snapshot;
        // Clearing Child as well as hiding the card drops the old rows and their handlers instead
        // of keeping them in a collapsed card.
        if (snap.IsEmpty) { _card.Visibility = Microsoft.UI.Xaml.Visibility.Collapsed; _card.Child = null; return; }
        _card.Visibility = Microsoft.UI.Xaml.Visibility.Visible;
        var parts = new List<string>();
        if (snap.LiveTodos is { } todos)
            parts.Add(TodoRules.ChipWords(todos, false));
        else if (snap.RetainedTodos.Count > 0)
            parts.Add(TodoRules.ChipWords(snap.RetainedTodos, true));
        // With any live helper the segment counts only the live ones. For example, 4 helpers with
        // 1 live gives ChipWords(1); with none live, CountLine covers all 4.
        if (snap.Subagents.Count > 0)
            parts.Add(snap.HasLiveSubagents
                ? SubagentRules.ChipWords(snap.LiveSubagents.Count)
                : SubagentWords.CountLine(snap.Subagents));
        if (snap.Goal is { } goal) parts.Add(ControlRules.ChipWords(goal));

        // The whole chip is a borderless, transparent button, so clicking anywhere on the summary
        // toggles the shelf.
        var stack = new Microsoft.UI.Xaml.Controls.StackPanel { Spacing = 6 };
        var chip = new Microsoft.UI.Xaml.Controls.Button
        {
            Background = new Microsoft.UI.Xaml.Media.SolidColorBrush(Microsoft.UI.Colors.Transparent),
            BorderThickness = new Microsoft.UI.Xaml.Thickness(0), Padding = new Microsoft.UI.Xaml.Thickness(0),
            HorizontalAlignment = Microsoft.UI.Xaml.HorizontalAlignment.Stretch,
            HorizontalContentAlignment = Microsoft.UI.Xaml.HorizontalAlignment.Left,
        };
        var headerRow = new Microsoft.UI.Xaml.Controls.StackPanel
        {
            Orientation = Microsoft.UI.Xaml.Controls.Orientation.Horizontal, Spacing = 6,
        };
        // The spinner appears only while at least one helper is live.
        if (snap.HasLiveSubagents)
            headerRow.Children.Add(new Microsoft.UI.Xaml.Controls.ProgressRing
                { IsActive = true, Width = 12, Height = 12 });
        headerRow.Children.Add(new Microsoft.UI.Xaml.Controls.TextBlock
        {
            Text = string.Join(" · ", parts), FontSize = 12.5,
            FontWeight = Microsoft.UI.Text.FontWeights.SemiBold,
        });
        // The glyph is picked from _open, so it flips each time the chip toggles the shelf.
        headerRow.Children.Add(new Microsoft.UI.Xaml.Controls.FontIcon
        {
            Glyph = _open ? "\uE70E" : "\uE70D", FontSize = 9,
        });
        chip.Content = headerRow;
        // Toggling rebuilds the whole card, including a new chip with the other glyph; this
        // handler goes away with the old chip.
        chip.Click += (_, _) => { _open = !_open; Refresh(); };
        stack.Children.Add(chip);

        if (_open)
        {
            foreach (var t in snap.LiveTodos ?? snap.RetainedTodos) stack.Children.Add(TodoRow(t));
            // Every helper gets a compact row, finished ones as well as live ones.
            foreach (var child in snap.Subagents)
                stack.Children.Add(HelperRow(_session, child, compact: true, _store));
            // A pending control action disables every goal menu item until the store clears it.
            if (snap.Goal is { } g)
                stack.Children.Add(GoalRow(g, pending: snap.Control.PendingAction != null));
        }
        _card.Child = stack;
    }

    private static FrameworkElement TodoRow(TodoItem t)
    {
        // Any status other than the three listed, including plain pending items, gets the default
        // glyph.
        string glyph = t.Status switch
        {
            TodoStatus.Completed => "\uE73E",
            TodoStatus.InProgress => "\uE768",
            TodoStatus.Cancelled => "\uE711",
            _ => "\uEA3A",
        };
        var row = new Microsoft.UI.Xaml.Controls.StackPanel
        {
            Orientation = Microsoft.UI.Xaml.Controls.Orientation.Horizontal, Spacing = 8,
            Margin = new Microsoft.UI.Xaml.Thickness(t.Parent == null ? 0 : 18, 0, 0, 0),
        };
        row.Children.Add(new Microsoft.UI.Xaml.Controls.FontIcon
            { Glyph = glyph, FontSize = 12, Foreground = Res<Microsoft.UI.Xaml.Media.Brush>("TextFillColorSecondaryBrush") });
        var text = new Microsoft.UI.Xaml.Controls.TextBlock
        {
            Text = t.Content, FontSize = 13, TextWrapping = Microsoft.UI.Xaml.TextWrapping.Wrap,
        };
        // Finished and cancelled items are dimmed and struck through but stay in the list.
        if (t.Status is TodoStatus.Completed or TodoStatus.Cancelled)
        {
            text.Foreground = Res<Microsoft.UI.Xaml.Media.Brush>("TextFillColorTertiaryBrush");
            text.TextDecorations = Windows.UI.Text.TextDecorations.Strikethrough;
        }
        row.Children.Add(text);
        return row;
    }

    /// <summary>A helper row: goal on top, status + timer + Details,
    /// the row line, then the steer/stop controls and a note while the
    /// helper is live.</summary>
    internal static FrameworkElement HelperRow(ChatSession session, SubagentProgress child,
                                               bool compact, ActivityStore? store = null)
    {
        // Kept static so rows can be built without a shelf. Everything it shows comes from the
        // session and child passed in.
        var wrap = new Microsoft.UI.Xaml.Controls.StackPanel { Spacing = 2 };
        var top = new Microsoft.UI.Xaml.Controls.Grid();
        top.ColumnDefinitions.Add(new Microsoft.UI.Xaml.Controls.ColumnDefinition
            { Width = new Microsoft.UI.Xaml.GridLength(1, Microsoft.UI.Xaml.GridUnitType.Star) });
        top.ColumnDefinitions.Add(new Microsoft.UI.Xaml.Controls.ColumnDefinition
            { Width = Microsoft.UI.Xaml.GridLength.Auto });
        top.Children.Add(new Microsoft.UI.Xaml.Controls.TextBlock
        {
            Text = child.Goal, FontSize = 13, FontWeight = Microsoft.UI.Text.FontWeights.SemiBold,
            TextTrimming = Microsoft.UI.Xaml.TextTrimming.CharacterEllipsis,
        });
        // Unix time in seconds as a double, e.g. 5500 ms becomes 5.5. It is taken once at build
        // time, so the row's timer stays fixed until the next Refresh.
        double now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() / 1000.0;
        var meta = new Microsoft.UI.Xaml.Controls.TextBlock
        {
            Text = SubagentWords.Status(child.Status) + " · " + SubagentWords.Timer(child, now),
            FontSize = 12,
            Foreground = Res<Microsoft.UI.Xaml.Media.Brush>(child.Status == SubagentStatus.Failed
                ? "SystemFillColorCriticalBrush" : "TextFillColorSecondaryBrush"),
        };
        var metaRow = new Microsoft.UI.Xaml.Controls.StackPanel
        {
            Orientation = Microsoft.UI.Xaml.Controls.Orientation.Horizontal, Spacing = 8,
            VerticalAlignment = Microsoft.UI.Xaml.VerticalAlignment.Center,
        };
        metaRow.Children.Add(meta);
        var detailsBtn = new Microsoft.UI.Xaml.Controls.Button
        {
            Content = "Details", FontSize = 11, Padding = new Microsoft.UI.Xaml.Thickness(8, 2, 8, 2),
            Background = new Microsoft.UI.Xaml.Media.SolidColorBrush(Microsoft.UI.Colors.Transparent),
            BorderThickness = new Microsoft.UI.Xaml.Thickness(1),
            BorderBrush = Res<Microsoft.UI.Xaml.Media.Brush>("CardStrokeColorDefaultBrush"),
            CornerRadius = new Microsoft.UI.Xaml.CornerRadius(6),
        };
        // The helper's Id makes each Details button's automation id distinct within the shelf.
        AutomationProperties.SetAutomationId(detailsBtn, "activity.helper.details." + child.Id);
        detailsBtn.Click += async (_, _) =>
        {
            // A ContentDialog needs a XamlRoot, so a click on a button that is not in a live tree
            // does nothing.
            if (detailsBtn.XamlRoot == null) return;
            var panel = new Microsoft.UI.Xaml.Controls.StackPanel { Spacing = 8, MinWidth = 420 };
            panel.Children.Add(new Microsoft.UI.Xaml.Controls.TextBlock
            {
                Text = SubagentWords.Status(child.Status) + " · "
                     + SubagentWords.Timer(child, DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() / 1000.0),
                FontSize = 12, Foreground = Res<Microsoft.UI.Xaml.Media.Brush>("TextFillColorSecondaryBrush"),
            });
            panel.Children.Add(new Microsoft.UI.Xaml.Controls.TextBlock
            {
                Text = child.Goal, FontWeight = Microsoft.UI.Text.FontWeights.SemiBold,
                TextWrapping = Microsoft.UI.Xaml.TextWrapping.Wrap,
            });
            var body = new Microsoft.UI.Xaml.Controls.TextBox
            {
                AcceptsReturn = true, TextWrapping = Microsoft.UI.Xaml.TextWrapping.Wrap, IsReadOnly = true,
                Text = SubagentWords.RowLine(child), MaxHeight = 320,
                FontFamily = Res<Microsoft.UI.Xaml.Media.FontFamily>("CodeFont"), FontSize = 12,
            };
            panel.Children.Add(body);
            var dialog = new Microsoft.UI.Xaml.Controls.ContentDialog
            {
                Title = "Background Worker", Content = panel, CloseButtonText = "Done",
                DefaultButton = Microsoft.UI.Xaml.Controls.ContentDialogButton.Close, XamlRoot = detailsBtn.XamlRoot,
            };
            // WinUI throws when a second ContentDialog is opened in the same window. That
            // exception and any other from ShowAsync are swallowed, so the click simply shows
            // nothing.
            try { await dialog.ShowAsync(); } catch { }
        };
        metaRow.Children.Add(detailsBtn);
        // Status, timer and Details sit in the auto-width column, and the star column gives the
        // goal text the rest, where it is trimmed with an ellipsis.
        Microsoft.UI.Xaml.Controls.Grid.SetColumn(metaRow, 1);
        top.Children.Add(metaRow);
        wrap.Children.Add(top);

        // Compact rows clip the line to one line and full rows to three; the Details dialog shows
        // the same text untrimmed.
        wrap.Children.Add(new Microsoft.UI.Xaml.Controls.TextBlock
        {
            Text = SubagentWords.RowLine(child), FontSize = 12,
            TextTrimming = Microsoft.UI.Xaml.TextTrimming.CharacterEllipsis,
            MaxLines = compact ? 1 : 3, TextWrapping = Microsoft.UI.Xaml.TextWrapping.Wrap,
            Foreground = Res<Microsoft.UI.Xaml.Media.Brush>("TextFillColorSecondaryBrush"),
        });
        // The accessible name goes on the whole row container, not on its individual text blocks.
        AutomationProperties.SetName(wrap, SubagentWords.RowAccessibilityLabel(child));

        // Steer and stop controls exist only for a live helper in a session that has a RuntimeId.
        // The runtime is captured now, so a later change needs a Refresh to take effect.
        if (child.IsLive && session.RuntimeId is { } runtime)
        {
            var note = new Microsoft.UI.Xaml.Controls.TextBlock
            {
                FontSize = 11, Foreground = Res<Microsoft.UI.Xaml.Media.Brush>("TextFillColorTertiaryBrush"),
                Visibility = Microsoft.UI.Xaml.Visibility.Collapsed,
            };
            var actions = new Microsoft.UI.Xaml.Controls.Grid
                { ColumnSpacing = 6, Margin = new Microsoft.UI.Xaml.Thickness(0, 4, 0, 0) };
            actions.ColumnDefinitions.Add(new Microsoft.UI.Xaml.Controls.ColumnDefinition
                { Width = new Microsoft.UI.Xaml.GridLength(1, Microsoft.UI.Xaml.GridUnitType.Star) });
            actions.ColumnDefinitions.Add(new Microsoft.UI.Xaml.Controls.ColumnDefinition
                { Width = Microsoft.UI.Xaml.GridLength.Auto });
            actions.ColumnDefinitions.Add(new Microsoft.UI.Xaml.Controls.ColumnDefinition
                { Width = Microsoft.UI.Xaml.GridLength.Auto });
            var box = new Microsoft.UI.Xaml.Controls.TextBox
                { PlaceholderText = "Steer this helper…", FontSize = 12 };
            var send = new Microsoft.UI.Xaml.Controls.Button { Content = "Steer", FontSize = 12 };
            var stop = new Microsoft.UI.Xaml.Controls.Button { Content = "Stop", FontSize = 12 };
            Microsoft.UI.Xaml.Controls.Grid.SetColumn(send, 1);
            Microsoft.UI.Xaml.Controls.Grid.SetColumn(stop, 2);
            actions.Children.Add(box);
            actions.Children.Add(send);
            actions.Children.Add(stop);
            send.Click += async (_, _) =>
            {
                // A null result means no request was built, and the click ends with no call and no
                // note.
                var queued = ActivityStore.Steer(runtime, session.Profile, child.Id, box.Text);
                if (queued == null) return;
                try
                {
                    var reply = await session.CallAsync(queued.Value.Event, queued.Value.Frame,
                        ActivityStore.ReadTimeout);
                    // Only a Queued outcome counts as success. The box is cleared only then, so
                    // rejected text stays there to edit and resend.
                    bool ok = ActivityStore.ReadSteer(reply) == SteerOutcome.Queued;
                    note.Text = ok ? "Queued for the next checkpoint"
                                   : "The helper didn’t accept your message.";
                    if (ok) box.Text = "";
                }
                catch (GatewayException ex) { note.Text = ex.Message; }
                note.Visibility = Microsoft.UI.Xaml.Visibility.Visible;
            };
            stop.Click += async (_, _) =>
            {
                // StopChild's frame is used directly, with no null check as Steer has.
                var f = ActivityStore.StopChild(runtime, session.Profile, child.Id);
                try
                {
                    bool ok = ActivityStore.ReadInterrupt(await session.CallAsync(f.Event, f.Frame,
                        ActivityStore.ReadTimeout));
                    // A reply that ReadInterrupt rejects leaves the note as it was, so the user
                    // sees no change.
                    if (ok)
                    {
                        note.Text = "Stop requested";
                        note.Visibility = Microsoft.UI.Xaml.Visibility.Visible;
                    }
                }
                catch (GatewayException ex)
                {
                    note.Text = ex.Message;
                    note.Visibility = Microsoft.UI.Xaml.Visibility.Visible;
                }
            };
            wrap.Children.Add(actions);
            wrap.Children.Add(note);
        }
        return new Microsoft.UI.Xaml.Controls.Border
        {
            Child = wrap, Padding = new Microsoft.UI.Xaml.Thickness(10, 6, 10, 6),
            CornerRadius = new Microsoft.UI.Xaml.CornerRadius(8),
            Background = Res<Microsoft.UI.Xaml.Media.Brush>("SubtleFillColorSecondaryBrush"),
        };
    }

    /// <summary>
    /// An instance method because its confirm dialog needs the card's XamlRoot and its actions run
    /// through RunGoalAction.
    /// </summary>
    private FrameworkElement GoalRow(GoalSnapshot goal, bool pending)
    {
        var row = new Microsoft.UI.Xaml.Controls.Grid { ColumnSpacing = 8 };
        row.ColumnDefinitions.Add(new Microsoft.UI.Xaml.Controls.ColumnDefinition
            { Width = new Microsoft.UI.Xaml.GridLength(1, Microsoft.UI.Xaml.GridUnitType.Star) });
        row.ColumnDefinitions.Add(new Microsoft.UI.Xaml.Controls.ColumnDefinition
            { Width = Microsoft.UI.Xaml.GridLength.Auto });
        var left = new Microsoft.UI.Xaml.Controls.StackPanel();
        left.Children.Add(new Microsoft.UI.Xaml.Controls.TextBlock
        {
            Text = goal.Title, FontSize = 13, FontWeight = Microsoft.UI.Text.FontWeights.SemiBold,
            TextWrapping = Microsoft.UI.Xaml.TextWrapping.Wrap,
        });
        left.Children.Add(new Microsoft.UI.Xaml.Controls.TextBlock
        {
            Text = ControlRules.ChipWords(goal), FontSize = 12,
            Foreground = Res<Microsoft.UI.Xaml.Media.Brush>("TextFillColorSecondaryBrush"),
        });
        row.Children.Add(left);

        var menu = new Microsoft.UI.Xaml.Controls.MenuFlyout();
        foreach (var item in GoalWords.Menu(goal))
        {
            var mi = new Microsoft.UI.Xaml.Controls.MenuFlyoutItem
                { Text = item.Title, IsEnabled = !pending && item.Action != null };
            if (item.Destructive)
                mi.Foreground = Res<Microsoft.UI.Xaml.Media.Brush>("SystemFillColorCriticalBrush");
            // Copied into locals so each click handler closes over its own item's values.
            string? action = item.Action;
            var confirm = item.Confirm;
            mi.Click += async (_, _) =>
            {
                if (action == null) return;
                // The confirm step runs only when the card is in a live tree. Without a XamlRoot,
                // an item that asks for confirmation runs its action at once.
                if (confirm != null && ((Microsoft.UI.Xaml.UIElement)_card).XamlRoot != null)
                {
                    var dialog = new Microsoft.UI.Xaml.Controls.ContentDialog
                    {
                        Title = confirm.Title, Content = confirm.Message,
                        PrimaryButtonText = confirm.Action, CloseButtonText = "Cancel",
                        XamlRoot = ((Microsoft.UI.Xaml.UIElement)_card).XamlRoot,
                    };
                    // Cancel, closing the dialog, or any result other than Primary aborts the
                    // action.
                    if (await dialog.ShowAsync() !=
                        Microsoft.UI.Xaml.Controls.ContentDialogResult.Primary) return;
                }
                await RunGoalAction(action);
            };
            menu.Items.Add(mi);
        }
        var menuButton = new Microsoft.UI.Xaml.Controls.Button
        {
            Content = new Microsoft.UI.Xaml.Controls.FontIcon { Glyph = "\uE712", FontSize = 12 },
            Flyout = menu,
            Padding = new Microsoft.UI.Xaml.Thickness(6, 4, 6, 4),
        };
        AutomationProperties.SetName(menuButton, "Goal Actions");
        Microsoft.UI.Xaml.Controls.Grid.SetColumn(menuButton, 1);
        row.Children.Add(menuButton);
        return row;
    }

    private async System.Threading.Tasks.Task RunGoalAction(string action)
    {
        // A null frame from the store means this action cannot be sent, and nothing is recorded or
        // refreshed.
        var frame = _store.Control(action);
        if (frame == null) return;
        // Refreshing right after BeginControl shows the store's begun state before the call
        // awaits; while PendingAction is set, the goal menu is built disabled.
        _store.BeginControl(action);
        Refresh();
        try
        {
            var reply = await _session.CallAsync(frame.Value.Event, frame.Value.Frame,
                ActivityStore.ReadTimeout);
            // The raw reply goes back to the store, which decides how the control state ends.
            _store.EndControl(reply);
        }
        catch (GatewayException ex)
        {
            // Failures are recorded in the store and logged with the exception's Code rather than
            // its message.
            _store.FailControl(ex.Message);
            AppLog.Note("activity", "goal action failed: " + ex.Code);
        }
        // The second Refresh shows the state left by EndControl or FailControl.
        Refresh();
    }

    /// <summary>
    /// Every theme lookup in the shelf goes through this wrapper.
    /// </summary>
    private static T Res<T>(string key) => ThemeBrushes.Res<T>(key);
}
