/*
 * Builds the task page's row of view and list pills and runs the list dialogs behind them, then
 * supplies colours, labels and the done circle for task cards. RenderPills rebuilds the whole row
 * from a TasksStore on every call. Each pill gets a count, an automation name and id, and a click
 * that switches view; a list pill also gets a context menu from ListMenu when the store edits
 * lists. ContrastPair and ContrastPill restyle pills with system brushes only under high contrast.
 * The menu's actions reach the store through AskNameAsync, PromptNewListAsync, RenameListAsync,
 * EditListAsync and DeleteListAsync, which each read _store first and return if it is null.
 */
using Taltedex.Core.Settings;
using Taltedex.Core.Tasks;
using IxdaZo.Features.Kanban;
using IxdaZo.Features.Settings;
using IxdaZo.Shell;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Documents;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;

namespace IxdaZo.Features.Tasks;

public sealed partial class TasksPage : Page, IKeyRefreshing
{
    // The saved views and the lists, as one row of pills
    void RenderPills(TasksStore store, DateTimeOffset now)
    {
        // Clearing first means each call replaces the row, so a pill's checked state comes only
        // from comparing its view with _view below.
        _pills.Children.Clear();
        // With no list, or while an add-on is needed, the row stays empty, without even the New
        // List button.
        if (!store.HasList || store.NeedsAddOn) return;

        var sections = store.Sections;

        var goalsPill = GoalsAddOn.Pill(store.GoalsSupported, store.GoalsNeedAddOn, store.Goals);
        var views = new List<(TodoView View, string Text)>
        {
            (TodoView.Today, "Today"),
            (TodoView.Upcoming, "Upcoming"),
            (TodoView.Inbox, "Inbox"),
        };
        // Goals goes in front of Today only when the first element of the add-on's pill result is
        // true. With goals on, the order is Goals, Today, Upcoming, Inbox, then each section in
        // store order, then Suggested and Bots when they qualify.
        if (goalsPill.Item1) views.Insert(0, (TodoView.Goals, "Goals"));
        views.AddRange(sections.Select(s => (TodoView.List(s.Id), s.Name)));
        // Suggested needs an ideas store plus any one of: an ideas setting with a value, the ideas
        // page switched on, or at least one visible idea.
        if (_ideasStore is not null &&
            (store.Settings.Ideas.HasValue || _ideasStore.Page.On || _ideasStore.VisibleIdeas.Count > 0))
        {
            views.Add((TodoView.Suggested, "Suggested"));
        }
        // Bots only appears when there's someone for it to show
        if (TodoViews.ShowsBots(store.Tasks)) views.Add((TodoView.Bots, "Bots"));

        foreach (var (view, text) in views)
        {
            var current = view == _view;
            var word = new TextBlock { FontSize = 14 };
            word.Inlines.Add(new Run { Text = text, FontWeight = FontWeights.SemiBold });
            // The same count feeds the visible detail and the screen-reader name, so the two
            // always agree.
            var count = PillCount(store, view);
            var pair = ContrastPair(ContrastTheme.PillSurface(current));
            // When PillDetail gives null, no second run is added and the pill shows its name
            // alone. The detail takes the contrast ink when there is one; otherwise its brush
            // depends on whether the pill is current.
            if (TasksCopy.PillDetail(count) is {} detail)
                word.Inlines.Add(new Run
                {
                    Text = "  " + detail,
                    Foreground = pair?.ink
                                 ?? (current ? PageKit.Brush("TextOnAccentFillColorSecondaryBrush") : PageKit.Secondary),
                });

            var pill = new ToggleButton
            {
                Content = word,
                IsChecked = current,
                CornerRadius = new CornerRadius(16),
                Padding = new Thickness(12, 5, 12, 6),
            };
            // A pair exists only under high contrast; the current pill overrides the Checked-state
            // resources, and the others override the plain ones.
            if (pair is { } pillPair)
                ContrastPill(pill, "ToggleButton", current ? "Checked" : "", pillPair, word);
            AutomationProperties.SetName(pill, TasksCopy.PillName(text, count));
            AutomationProperties.SetAutomationId(pill, "tasks.view." + view.Key);
            // The foreach variable is fresh on each pass, so each handler switches to its own
            // view.
            pill.Click += (_, _) => SwitchView(view);
            // Only list pills get a menu, and only when the store edits lists; Today, Inbox and
            // the other views have none.
            if (view.ListId is { } listId && store.EditsLists) pill.ContextFlyout = ListMenu(store, listId);
            _pills.Children.Add(pill);
        }

        if (store.EditsLists)
        {
            var icon = new FontIcon { Glyph = "\uE710", FontSize = 12, Foreground = PageKit.Secondary };
            var label = new TextBlock { Text = "New List", FontSize = 14, FontWeight = FontWeights.SemiBold };
            var row = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 };
            row.Children.Add(icon);
            row.Children.Add(label);
            var add = new Button
            {
                Content = row,
                CornerRadius = new CornerRadius(16),
                Padding = new Thickness(10, 5, 12, 6),
            };
            // Under high contrast the icon takes the same ink as the label so the button reads as
            // one colour.
            if (ContrastPair(ContrastTheme.Surface.Pill) is { } controlPair)
            {
                icon.Foreground = controlPair.ink;
                ContrastPill(add, "Button", "", controlPair, label);
            }
            AutomationProperties.SetName(add, "New List");
            AutomationProperties.SetAutomationId(add, "tasks.view.new-list");
            // An empty id list makes an empty new list, because PromptNewListAsync moves nothing
            // when no ids are given.
            add.Click += async (_, _) => await PromptNewListAsync([]);
            _pills.Children.Add(add);
        }
    }

    // In high contrast, the surface's colours resolved as system brushes. Off, or when any of them
    // doesn't resolve: no override, the plain look stays
    internal static (SolidColorBrush fill, SolidColorBrush ink, SolidColorBrush edge)? ContrastPair(ContrastTheme.Surface surface)
    {
        if (!ThemeService.SystemHighContrast) return null;
        var colours = ContrastTheme.For(surface);
        // All three brushes must resolve. A single missing one gives null, so the caller keeps the
        // default look instead of a partial override.
        return ThemeService.SystemBrush(colours.Fill) is { } fill
               && ThemeService.SystemBrush(colours.Ink) is { } ink
               && ThemeService.SystemBrush(colours.Edge) is { } edge
            ? (fill, ink, edge)
            : null;
    }

    static void ContrastPill(Control pill, string kind, string state,
        (SolidColorBrush fill, SolidColorBrush ink, SolidColorBrush edge) pair, TextBlock words)
    {
        // Keys are kind, part, state and suffix joined, e.g. ToggleButton, Background, Checked and
        // PointerOver give ToggleButtonBackgroundCheckedPointerOver. Setting these on the
        // control's own resources keeps the colours through hover and press, not just at rest.
        foreach (string suffix in new[] { "", "PointerOver", "Pressed" })
        {
            pill.Resources[$"{kind}Background{state}{suffix}"] = pair.fill;
            pill.Resources[$"{kind}Foreground{state}{suffix}"] = pair.ink;
            pill.Resources[$"{kind}BorderBrush{state}{suffix}"] = pair.edge;
        }
        // The direct properties cover the resting look, which the resource keys alone may not
        // reach.
        pill.Background = pair.fill;
        pill.Foreground = pair.ink;
        pill.BorderBrush = pair.edge;
        words.Foreground = pair.ink;
        ThemeService.ContrastWords(words);
    }

    MenuFlyout ListMenu(TasksStore store, string id)
    {
        var flyout = new MenuFlyout();
        // FindIndex gives -1 for an unknown id, and Math.Max turns that into 0, so the menu is
        // built as if the list were first.
        var position = store.Sections.ToList().FindIndex(s => s.Id == id);
        // The name is only the label for the pin action; "List" stands in when the id is not
        // found.
        var name = store.Sections.FirstOrDefault(s => s.Id == id)?.Name ?? "List";
        foreach (var item in TodoListCopy.Menu(Math.Max(position, 0), store.Sections.Count))
        {
            // The divider becomes a pin action followed by a separator rather than a glyph-and-action
            // button, and skips the rest of the loop.
            if (item == TodoListMenuItem.Divider)
            {
                flyout.Items.Add(Features.QuickActions.FavoritesPinAction.ForTaskView(
                    TodoView.List(id).Key, name, null));
                flyout.Items.Add(new MenuFlyoutSeparator());
                continue;
            }
            // The Action cast on the first arm gives every arm one type. The tasks from the async
            // calls are dropped, so the menu does not wait for them. Move Left and Move Right shift
            // the section by -1 and +1.
            var (glyph, run) = item switch
            {
                TodoListMenuItem.EditList => ("\uE9E9", (Action)(() => EditListAsync(id))),
                TodoListMenuItem.Rename => ("\uE8AC", () => RenameListAsync(id)),
                TodoListMenuItem.MoveLeft => ("\uE72B", () => store.MoveSectionAsync(id, -1)),
                TodoListMenuItem.MoveRight => ("\uE72A", () => store.MoveSectionAsync(id, 1)),
                _ => ("\uE74D", () => DeleteListAsync(id)),
            };
            var button = Item(TodoListCopy.Title(item), glyph, run);
            // The id comes from the enum name in lower case, e.g. MoveLeft gives
            // tasks.list-menu.moveleft.
            AutomationProperties.SetAutomationId(button, "tasks.list-menu." + item.ToString().ToLowerInvariant());
            if (item == TodoListMenuItem.DeleteList) button.Foreground = PageKit.Critical;
            flyout.Items.Add(button);
        }
        return flyout;
    }

    // A list's name, given twice: once when making one, once for changing its mind
    async Task<string?> AskNameAsync(string title, string? message, string name, string action)
    {
        var field = new TextBox { Text = name, PlaceholderText = "List Name" };
        AutomationProperties.SetAutomationId(field, "tasks.list-name");
        var words = new StackPanel { Spacing = 10, MinWidth = 300 };
        if (message is not null) words.Children.Add(PageKit.Text(message, 14, wrap: true));
        words.Children.Add(field);

        // Add or Save starts enabled only when the starting name survives CleanName.
        var dialog = new ContentDialog
        {
            Title = title,
            Content = words,
            PrimaryButtonText = action,
            CloseButtonText = "Cancel",
            DefaultButton = ContentDialogButton.Primary,
            IsPrimaryButtonEnabled = TodoListCopy.CleanName(name) is not null,
        };
        // This is re-checked on every keystroke, so the primary button is only enabled while the
        // text cleans to a name.
        field.TextChanged += (_, _) => dialog.IsPrimaryButtonEnabled = TodoListCopy.CleanName(field.Text) is not null;
        // Focus and selection wait for Loaded, when the field is in the tree; typing then replaces
        // the old name whole.
        field.Loaded += (_, _) =>
        {
            field.Focus(FocusState.Programmatic);
            field.SelectAll();
        };

        // Cancel or a dismissal gives null. Otherwise the caller gets the cleaned name, not the
        // raw text.
        return await PageKit.ShowAsync(XamlRoot, dialog) != ContentDialogResult.Primary
            ? null
            : TodoListCopy.CleanName(field.Text);
    }

    // A name, and the ids to move into the new list
    async Task PromptNewListAsync(List<string> ids, Action? after = null)
    {
        // A local copy keeps the whole flow on one store even if _store changes during the awaits.
        var store = _store;
        if (store is null) return;
        // A read-only gateway gets an error notice before any dialog opens.
        if (store.ReadOnlyGateway)
        {
            _notice.Show("Changes are off for this gateway.");
            return;
        }
        var name = await AskNameAsync("New List",
            "Group your tasks your way, like Home, Work or Errands.", "", "Add");
        if (name is null) return;

        // If no list comes back, nothing else happens. Otherwise the ids move only once the list
        // exists, then the callback runs, then the page shows the new list.
        if (await store.AddSectionAsync(name) is not { } created) return;
        if (ids.Count > 0) await store.MoveAsync(ids, created.Id);

        after?.Invoke();
        SwitchView(TodoView.List(created.Id));
    }

    async Task RenameListAsync(string id)
    {
        var store = _store;
        if (store is null) return;
        // An id that is not among the sections ends the rename silently.
        if (store.Sections.FirstOrDefault(s => s.Id == id) is not { } section) return;

        var name = await AskNameAsync("Rename List", null, section.Name, "Save");
        if (name is null) return;
        await store.RenameSectionAsync(id, name);
    }

    // The full editor for a list; a delete chosen there runs once the page has redrawn
    async Task EditListAsync(string id)
    {
        var store = _store;
        if (store is null) return;
        // A refusal is shown as an error notice, and no editor opens.
        if (TaskListEditModel.Refusal(store, id) is { } reason)
        {
            _notice.Show(reason);
            return;
        }

        // Each bot is paired as its raw name with its display label for the editor.
        var bots = PageKit.Bots.Select(b => (name: b.Name, label: PageKit.BotName(b.Name))).ToList();
        if (TaskListEditModel.Open(store, id, bots) is not { } edit) return;

        var deleted = await TaskListEditDialog.PresentAsync(this.XamlRoot!, edit);
        // Render runs before the delete, so the delete confirmation opens over the redrawn page.
        Render();
        if (deleted) await DeleteListAsync(id);
    }

    async Task DeleteListAsync(string id)
    {
        var store = _store;
        if (store is null) return;
        // RunAsync gets a confirm callback that takes a title and an optional message. It returns
        // true only when Delete List is pressed; Cancel is the default button.
        await TodoListDelete.RunAsync(store, id, async (title, message) =>
        {
            var dialog = new ContentDialog
            {
                Title = title,
                Content = message is null ? null : PageKit.Text(message, wrap: true),
                PrimaryButtonText = "Delete List",
                CloseButtonText = "Cancel",
                DefaultButton = ContentDialogButton.Close,
            };
            return await PageKit.ShowAsync(XamlRoot, dialog) == ContentDialogResult.Primary;
        });
    }

    /// <summary>
    /// Working and Ready share one grey, and any tone not listed falls to another grey.
    /// </summary>
    /// <summary>The count a view's pill shows: its open tasks; for Goals the goals under way, for
    /// Suggested the ideas waiting.</summary>
    int? PillCount(TasksStore store, TodoView view)
    {
        if (view == TodoView.Goals) return store.Goals.Count(g => g.State == GoalState.Active);
        if (view == TodoView.Suggested) return _ideasStore?.VisibleIdeas.Count;
        return TodoViews.OpenCount(store.Tasks, view, store.Sections, DateTimeOffset.Now, Zone);
    }

    static Windows.UI.Color ToneColor(TodoTone tone) => tone switch
    {
        TodoTone.NeedsYou => PageKit.Rgb(217, 119, 6),
        TodoTone.Overdue => PageKit.Red,
        TodoTone.Working or TodoTone.Ready => PageKit.Rgb(110, 110, 115),
        _ => PageKit.Rgb(142, 142, 147),
    };

    /////////////////////////// CALM LAYOUT ///////////////////////////

    // Needs you, Ready or Working Bot, taken from what the card already knows, nothing out of thin air
    static string? CalmStatusLabel(TodoTask task, TodoRowWords words)
        => task.Status switch
        {
            "needs_you" => "Needs you",
            "ready" => "Ready",
            "working" => task.Helper is { } h ? PageKit.BotName(h) + " is on it" : "Working",
            _ => null,
        };

    // The note, with the Bot's label off the front, and left empty when there is no note
    static string CalmDetailText(TodoTask task, TodoRowWords words)
    {
        // A missing or empty note gives an empty string, not null.
        if (words.Note is not { Length: > 0 } text) return "";
        if (task.Helper is { } helper)
        {
            // The two prefixes are tried in order, ignoring case. If BotName gives X, the note "x
            // asks: Which file?" becomes "Which file?".
            foreach (var label in new[] { PageKit.BotName(helper) + ": ", PageKit.BotName(helper) + " asks: " })
            {
                if (text.StartsWith(label, StringComparison.OrdinalIgnoreCase))
                    return text[label.Length..];
            }
        }
        return text;
    }

    // A priority's colour; none when the task has no priority
    internal static Windows.UI.Color? PriorityColor(int priority) => priority switch
    {
        1 => PageKit.Red,
        2 => PageKit.Rgb(238, 148, 0),
        3 => PageKit.Blue,
        _ => null,
    };

    // One tap Ticks or un-ticks, and it doesn't also click the rest of the card
    internal static Button Circle(TodoTask task, Func<Task> toggle)
    {
        // Priorities 1 to 3 colour the ring only while the task is open; any other priority, or a
        // done task, gets the tertiary brush.
        var ring = new Microsoft.UI.Xaml.Shapes.Ellipse
        {
            Width = 20, Height = 20, StrokeThickness = 1.5,
            Stroke = PriorityColor(task.Priority) is {} priority && !task.IsDone
                ? PageKit.Solid(priority) : PageKit.Tertiary,
        };
        var mark = new Grid();
        mark.Children.Add(ring);
        if (task.IsDone)
        {
            // A done task drops its priority colour: the ring is filled and stroked with the
            // accent, and a glyph sits on top.
            ring.Fill = ring.Stroke = PageKit.Accent;
            mark.Children.Add(new FontIcon
            {
                Glyph = "\uE73E",
                FontSize = 11,
                Foreground = PageKit.Brush("TextOnAccentFillColorPrimaryBrush"),
            });
        }

        var button = new Button
        {
            Content = mark,
            Padding = new Thickness(2),
            Style = PageKit.Style("QuietButtonStyle"),
            VerticalAlignment = VerticalAlignment.Top,
        };
        AutomationProperties.SetName(button, task.IsDone ? "Done. Open it again" : "Mark Done");
        // The task returned by toggle is not awaited, so the click handler returns at once.
        button.Click += (_, _) => toggle();
        // The Tick is its own control, so a tap on it doesn't also count as a tap on the row
        button.Tapped += (_, e) => e.Handled = true;
        return button;
    }
}
