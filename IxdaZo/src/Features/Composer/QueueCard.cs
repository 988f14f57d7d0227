/*
 * Shows the composer's queued messages as a card with a header, an optional Resume button and one
 * row per message, hidden while the queue is empty. Each call to Update reads the queue and the
 * running flag, then rebuilds the header, the Resume button's visibility and every row from
 * scratch. Each row and its "more" button share one menu flyout, whose entries call back into the
 * queue or raise OnEdit. The constructor leaves the card collapsed, so nothing appears until the
 * first Update. Only the show-more toggle refreshes the card by itself; other queue changes appear
 * on the next Update.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Taltedex.Core.Composer;

namespace IxdaZo.Features.Composer;

/// <summary>A card above the composer listing queued messages, one row per
/// message. Each row has a menu with Send Now, Stop and Send, Edit and
/// Delete, reachable by click or by its "more" button. Past three rows a
/// toggle shows the rest or hides them again.</summary>
internal sealed class QueueCard
{
    /// <summary>
    /// Rows shown while collapsed: with 5 queued items, 3 rows appear along with a "Show 2 More"
    /// toggle.
    /// </summary>
    public const int ShownRows = 3;

    private readonly ComposerQueue _queue;
    /// <summary>
    /// Asked once per Update whether a reply is running; that one answer is passed to every row and
    /// menu built in that pass.
    /// </summary>
    private readonly Func<bool> _running;
    private readonly StackPanel _rows = new() { Spacing = 2 };
    private readonly Button _resume;
    private readonly TextBlock _header = Ui.Text("", 13, secondary: true, wrap: true);
    /// <summary>
    /// True while all rows are shown; it is reset whenever the queue empties or drops to ShownRows
    /// or fewer, so later growth starts collapsed again.
    /// </summary>
    private bool _expanded;

    /// Raised when the user asks to edit a queued message.
    public Action<string>? OnEdit { get; set; }

    public Border View { get; }

    public QueueCard(ComposerQueue queue, Func<bool> running)
    {
        _queue = queue;
        _running = running;
        _resume = new Button
        {
            Content = "Resume",
            Padding = new(10, 3, 10, 3),
            Visibility = Visibility.Collapsed
        };
        AutomationProperties.SetName(_resume, "Resume queue");
        // The click only calls Resume on the queue, so the header and the button itself change on
        // the next Update.
        _resume.Click += (_, _) => _queue.Resume();
        var head = new Grid { ColumnSpacing = 8 };
        head.ColumnDefinitions.Add(new() { Width = new(1, GridUnitType.Star) });
        head.ColumnDefinitions.Add(new() { Width = GridLength.Auto });
        _header.VerticalAlignment = VerticalAlignment.Center;
        head.Children.Add(_header);
        Grid.SetColumn(_resume, 1);
        head.Children.Add(_resume);
        var stack = new StackPanel { Spacing = 4 };
        stack.Children.Add(head);
        stack.Children.Add(_rows);
        View = new Border
        {
            Child = stack,
            Padding = new(12, 8, 6, 8),
            CornerRadius = new(12),
            Background = Ui.Res<Microsoft.UI.Xaml.Media.Brush>("CardBackgroundFillColorDefaultBrush"),
            BorderBrush = Ui.Res<Microsoft.UI.Xaml.Media.Brush>("CardStrokeColorDefaultBrush"),
            BorderThickness = new(1),
            Visibility = Visibility.Collapsed
        };
    }

    /// <summary>
    /// Everything is rebuilt each time, so buttons and menus reflect the queue state at this call,
    /// not at the time a row was first added.
    /// </summary>
    public void Update()
    {
        var items = _queue.Items;
        var running = _running();
        View.Visibility = items.Count == 0 ? Visibility.Collapsed : Visibility.Visible;
        if (items.Count == 0)
        {
            _expanded = false;
            return;
        }
        _header.Text = QueueWords.Header(items.Count, _queue.Parked, running);
        AutomationProperties.SetName(_header, QueueWords.SpokenHeader(items.Count, _queue.Parked, running));
        _resume.Visibility = QueueWords.ShowsResume(items.Count, _queue.Parked) ? Visibility.Visible : Visibility.Collapsed;
        _rows.Children.Clear();
        // Collapsing here means the toggle text is correct if the queue later grows past ShownRows
        // again.
        if (items.Count <= ShownRows) _expanded = false;
        foreach (var item in _expanded ? items : items.Take(ShownRows))
            _rows.Children.Add(Row(item, running));
        if (items.Count > ShownRows)
        {
            var toggle = new HyperlinkButton
            {
                Content = _expanded ? "Show Less" : $"Show {items.Count - ShownRows} More",
                Padding = new(0, 4, 0, 2)
            };
            // The toggle flips the flag and calls Update itself, so expanding or collapsing needs
            // no outside refresh.
            toggle.Click += (_, _) => { _expanded = !_expanded; Update(); };
            _rows.Children.Add(toggle);
        }
    }

    /// <summary>
    /// Builds one row: text plus an optional caption, an optional Send Now button and a "more"
    /// button; clicking the row and the "more" button open the same flyout.
    /// </summary>
    private FrameworkElement Row(QueuedMessage item, bool running)
    {
        var sending = _queue.IsSending(item.Id);
        var editing = _queue.EditingId;
        var (text, quiet) = QueueWords.RowWords(item);
        var caption = QueueWords.Caption(sending, editing == item.Id, item.AttachedLabel);
        var content = new StackPanel { Spacing = 3, VerticalAlignment = VerticalAlignment.Center };
        // Limited to one line; the tooltip below carries the full text.
        var line = Ui.Text(text, 14, secondary: quiet, wrap: false);
        line.MaxLines = 1;
        content.Children.Add(line);
        if (caption != null)
            content.Children.Add(Ui.Text(caption, 12, secondary: true, wrap: false));
        var menu = Menu(item, running, sending, editing);
        var whole = Ui.Row(content, (sender, _) => menu.ShowAt((FrameworkElement)sender));
        // The caption is appended to the accessible name so screen readers also hear the row's
        // state.
        AutomationProperties.SetName(whole, caption == null ? text : text + ", " + caption);
        // Display is preferred, and Text is the fallback when Display is null.
        ToolTipService.SetToolTip(whole, item.Display ?? item.Text);
        var grid = new Grid { ColumnSpacing = 2 };
        grid.ColumnDefinitions.Add(new() { Width = new(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new() { Width = GridLength.Auto });
        grid.ColumnDefinitions.Add(new() { Width = GridLength.Auto });
        grid.Children.Add(whole);
        // Uses the same conditions as the menu's Send Now entry, so the button and that entry
        // appear together.
        if (editing == null && !sending && _queue.CanSendNow(item))
        {
            var send = new Button
            {
                Content = "Send Now",
                Padding = new(10, 3, 10, 3),
                VerticalAlignment = VerticalAlignment.Center
            };
            if (running) ToolTipService.SetToolTip(send, "Adds it to the current reply");
            send.Click += (_, _) => _queue.SendNowFromCard(item.Id);
            Grid.SetColumn(send, 1);
            grid.Children.Add(send);
        }
        var more = new Button
        {
            Content = Ui.Glyph("\uE712", 14),
            Style = Ui.Res<Microsoft.UI.Xaml.Style>("QuietButtonStyle"),
            Flyout = menu,
            VerticalAlignment = VerticalAlignment.Center
        };
        AutomationProperties.SetName(more, QueueWords.MoreLabel(text));
        Grid.SetColumn(more, 2);
        grid.Children.Add(more);
        return grid;
    }

    /// <summary>
    /// Each entry is shown or enabled according to whether a reply is running, whether this item is
    /// sending and which item, if any, is being edited.
    /// </summary>
    private MenuFlyout Menu(QueuedMessage item, bool running, bool sending, string? editing)
    {
        var menu = new MenuFlyout();
        var canSendNow = _queue.CanSendNow(item);
        if (canSendNow && editing == null && !sending)
        {
            var now = new MenuFlyoutItem { Text = "Send Now", Icon = Ui.Glyph("\uE74A", 14) };
            if (running) now.KeyboardAcceleratorTextOverride = "Adds it to the current reply";
            now.Click += (_, _) => _queue.SendNowFromCard(item.Id);
            menu.Items.Add(now);
        }
        // Offered only while a reply runs, and calls SendNow rather than SendNowFromCard.
        if (running && editing == null && !sending)
        {
            var all = new MenuFlyoutItem
            {
                Text = "Stop and Send",
                Icon = Ui.Glyph("\uE71A", 14),
                KeyboardAcceleratorTextOverride = "Stops the reply, then sends this"
            };
            all.Click += (_, _) => _queue.SendNow(item.Id);
            menu.Items.Add(all);
        }
        // Hidden for the item already being edited; disabled while another item is edited or this
        // one is sending.
        if (_queue.CanEdit(item.Id) && editing != item.Id)
        {
            var edit = new MenuFlyoutItem { Text = "Edit", Icon = Ui.Glyph("\uE70F", 14), IsEnabled = editing == null && !sending };
            edit.Click += (_, _) => OnEdit?.Invoke(item.Id);
            menu.Items.Add(edit);
        }
        // Always present, but disabled while the item is sending.
        var delete = new MenuFlyoutItem
        {
            Text = "Delete",
            Icon = Ui.Glyph("\uE74D", 14),
            IsEnabled = !sending,
            Foreground = Ui.Res<Microsoft.UI.Xaml.Media.Brush>("SystemFillColorCriticalBrush")
        };
        delete.Click += (_, _) => _queue.Discard(item.Id);
        menu.Items.Add(delete);
        // Inserted at index 0 after the other entries are built, so this disabled note heads the
        // menu whenever Send Now is absent because the item can't be sent during a running reply.
        if (running && !canSendNow && editing == null)
            menu.Items.Insert(0, new MenuFlyoutItem { Text = "This can’t be added to the current reply", IsEnabled = false });
        return menu;
    }
}
