using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Taltedex.Core.Model;
using Taltedex.Core.Tasks;
using IxdaZo.Features.Kanban;

namespace IxdaZo.Features.Tasks;

/// <summary>New to-do dialog.</summary>
internal static class NewTodoDialog
{
    /// <summary>
    /// Builds and shows the new-task dialog and completes once the dialog closes. Local functions
    /// share its mutable locals (helper, alone, due, priority, list), and every change goes through
    /// Refresh, which redraws the buttons and menus from those values. Adding a task for yourself
    /// keeps the dialog open for the next entry, while adding one with a helper lets it close.
    /// </summary>
    public static async Task PresentAsync(XamlRoot root, TasksStore store, string section, DateTimeOffset? startDay, Action<TodoTask> created)
    {
        var zone = TimeZoneInfo.Local;
        var dialog = new ContentDialog { Title = "New Task", PrimaryButtonText = "Add", CloseButtonText = "Done", DefaultButton = ContentDialogButton.Primary, IsPrimaryButtonEnabled = false };
        var title = new TextBox { PlaceholderText = "What needs to be done?" };
        AutomationProperties.SetAutomationId(title, "tasks.new.title");
        // A null helper means "You" is selected. alone is true only when the "give" radio button
        // is checked.
        string? helper = null; bool alone = false;
        var status = PageKit.Text("", 13, tone: PageKit.Secondary, wrap: true);
        DateTimeOffset? due = startDay;
        int priority = 0; string? list = section;
        var dateButton = new DropDownButton();
        AutomationProperties.SetAutomationId(dateButton, "tasks.new.due");
        var priorityButton = new DropDownButton();
        AutomationProperties.SetAutomationId(priorityButton, "tasks.new.priority");
        var listButton = new DropDownButton();
        AutomationProperties.SetAutomationId(listButton, "tasks.new.section");
        // Pairs each person's id with the border that Refresh tints to mark the current selection.
        var buttons = new List<(string? Id, Border Ring)>();
        var mode = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 16 };
        var anyone = new RadioButton { Content = "Work together", GroupName = "mode", IsChecked = true };
        var give = new RadioButton { GroupName = "mode" };
        anyone.Checked += (_, _) => { alone = false; Refresh(); };
        give.Checked += (_, _) => { alone = true; Refresh(); };
        mode.Children.Add(anyone); mode.Children.Add(give);
        AutomationProperties.SetAutomationId(mode, "tasks.new.mode");
        var people = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 12 };
        // Rebuilds all three flyouts on every call so that their options match the current state.
        // For example, "No Date" and "No Priority" are offered only once a value has been set.
        void Refresh()
        {
            foreach (var (id, ring) in buttons)
                ring.Background = id == helper ? PageKit.AccentWash(0.14) : PageKit.Solid(Microsoft.UI.Colors.Transparent);
            mode.Visibility = helper is not null ? Visibility.Visible : Visibility.Collapsed;
            if (helper is not null) give.Content = TasksCopy.GiveTo(PageKit.BotName(helper));
            var now = DateTimeOffset.Now;
            dateButton.Content = due is { } d ? TodoWords.NewTaskDue(d, false, now, zone) : "Date";
            var dateMenu = new MenuFlyout();
            // now is read when Refresh runs, so "Today" stores the time of the last refresh, not
            // the time of the click.
            dateMenu.Items.Add(Option("Today", () => due = now));
            dateMenu.Items.Add(Option("Tomorrow", () => due = now.AddDays(1)));
            dateMenu.Items.Add(Option("Next Week", () => due = now.AddDays(7)));
            if (due is not null) dateMenu.Items.Add(Option("No Date", () => due = null));
            dateButton.Flyout = dateMenu;
            priorityButton.Content = priority > 0 ? TodoViews.PriorityWord(priority) : "Priority";
            var priorityMenu = new MenuFlyout();
            foreach (var p in new[] { 1, 2, 3 })
                { int level = p; priorityMenu.Items.Add(Option(TodoViews.PriorityWord(level), () => priority = level)); }
            if (priority > 0) priorityMenu.Items.Add(Option("No Priority", () => priority = 0));
            priorityButton.Flyout = priorityMenu;
            // If the chosen section id is no longer among store.Sections, the button falls back to
            // "List".
            listButton.Content = list is { } shownId ? (store.Sections.FirstOrDefault(x => x.Id == shownId)?.Name ?? "List") : "List";
            var listMenu = new MenuFlyout();
            listMenu.Items.Add(Option("No List", () => list = null));
            foreach (var existing in store.Sections) { var sid = existing.Id; listMenu.Items.Add(Option(existing.Name, () => list = sid)); }
            listButton.Flyout = listMenu;
            // A tag of "added" or "failed" keeps that result message from being overwritten by the
            // helper note. Selecting a person clears the tag.
            if (status.Tag as string != "added" && status.Tag as string != "failed")
            {
                status.Text = helper is null ? "" : alone ? TasksCopy.StartsRightAway(PageKit.BotName(helper)) : TodoWords.NewTaskHelpNote(PageKit.BotName(helper));
                status.Foreground = PageKit.Secondary;
            }
        }
        // Runs the action and then calls Refresh, so a menu pick updates the button labels and
        // rebuilds the menus straight away.
        MenuFlyoutItem Option(string text, Action run)
        {
            var item = new MenuFlyoutItem { Text = text }; item.Click += (_, _) => { run(); Refresh(); }; return item;
        }
        // Adds one selectable tile to the people row. A null id stands for the user, shown with a
        // generic icon and given the automation id suffix "you".
        void Person(string name, string? id)
        {
            var stack = new StackPanel { Spacing = 5 };
            FrameworkElement face = id is not null ? PageKit.Face(id, size: 40) : new FontIcon { Glyph = "\uE77B", FontSize = 32, Foreground = PageKit.Tertiary };
            face.HorizontalAlignment = HorizontalAlignment.Center; stack.Children.Add(face);
            var label = PageKit.Text(name, 12, tone: PageKit.Secondary, wrap: false); label.HorizontalAlignment = HorizontalAlignment.Center; stack.Children.Add(label);
            var ring = new Border { Child = stack, Padding = new Thickness(6), CornerRadius = new CornerRadius(12), MinWidth = 60 };
            var button = new Button { Content = ring, Padding = new Thickness(0), Style = PageKit.Style("QuietButtonStyle") };
            AutomationProperties.SetName(button, name); AutomationProperties.SetAutomationId(button, "tasks.new.person." + (id ?? "you"));
            // Choosing "You" also resets the mode to "Work together", because the mode choice is
            // hidden while there is no helper.
            button.Click += (_, _) => { helper = id; if (id is null) { alone = false; anyone.IsChecked = true; } status.Tag = null; Refresh(); };
            buttons.Add((id, ring)); people.Children.Add(button);
        }
        // The bot named "default" sorts first. OrderBy is stable, so the other bots keep their
        // order from PageKit.Bots.
        Person("You", null); foreach (var bot in PageKit.Bots.OrderBy(b => b.Name == "default" ? 0 : 1)) Person(bot.DisplayName, bot.Name);
        var notes = new TextBox { PlaceholderText = "Notes", AcceptsReturn = true, TextWrapping = TextWrapping.Wrap, MinHeight = 48 };
        AutomationProperties.SetAutomationId(notes, "tasks.new.notes");
        var options = new StackPanel { Spacing = 8 };
        options.Children.Add(notes); options.Children.Add(Row("Date", dateButton));
        // The priority row appears only when the store supports extra fields. The list row appears
        // only when at least one section exists.
        if (store.FieldsSupported) options.Children.Add(Row("Priority", priorityButton));
        if (store.Sections.Count > 0) options.Children.Add(Row("List", listButton));
        var details = new Expander { Header = "Details", Content = options, HorizontalAlignment = HorizontalAlignment.Stretch, HorizontalContentAlignment = HorizontalAlignment.Stretch };
        AutomationProperties.SetAutomationId(details, "tasks.new.details");
        var form = new StackPanel { Spacing = 8, Width = 460 };
        form.Children.Add(PageKit.Header("Task title")); form.Children.Add(title);
        form.Children.Add(PageKit.Header("Who's involved"));
        form.Children.Add(new ScrollViewer { Content = people, HorizontalScrollMode = Microsoft.UI.Xaml.Controls.ScrollMode.Auto, HorizontalScrollBarVisibility = Microsoft.UI.Xaml.Controls.ScrollBarVisibility.Auto, VerticalScrollMode = Microsoft.UI.Xaml.Controls.ScrollMode.Disabled });
        form.Children.Add(mode); form.Children.Add(details);
        form.Children.Add(PageKit.Text("Notes, date, priority and list", 12, tone: PageKit.Secondary, wrap: true));
        form.Children.Add(status); Refresh();
        dialog.Content = new ScrollViewer { Content = form, MaxHeight = 560 };
        // Add starts disabled and is enabled only while the trimmed title is non-empty.
        title.TextChanged += (_, _) => dialog.IsPrimaryButtonEnabled = title.Text.Trim().Length > 0;
        dialog.PrimaryButtonClick += async (_, e) =>
        {
            // The deferral holds the dialog open until AddAsync finishes. Disabling Add and hit
            // testing blocks a second submission while the first is pending.
            var deferral = e.GetDeferral(); dialog.IsPrimaryButtonEnabled = false; form.IsHitTestVisible = false;
            // No helper maps to Anyone. A helper with "give" checked maps to Me, and a helper with
            // "Work together" maps to Helper.
            var who = helper is null ? TodoWho.Anyone : alone ? TodoWho.Me : TodoWho.Helper;
            var wire = TodoWire.NewTask(title.Text.Trim(), who, helper, due is { } d ? TodoDates.Wire(d, false, zone) : null, null, false, notes.Text.Trim(), null, "app");
            // Priority is written only when the store supports fields and a level from 1 to 3 was
            // picked, so 0 never reaches the payload.
            if (store.FieldsSupported && priority > 0) wire["priority"] = priority;
            if (list is not null) wire["section"] = list;
            var added = await store.AddAsync(wire, true);
            form.IsHitTestVisible = true;
            // A null result means the add failed. The dialog stays open with the store's failure
            // text, or a default message, and Add is enabled again so the user can retry.
            if (added is null) { e.Cancel = true; status.Tag = "failed"; status.Text = store.AddFailure ?? "Check your connection, then try again."; status.Foreground = PageKit.Critical; dialog.IsPrimaryButtonEnabled = true; AutomationProperties.SetAutomationId(status, "tasks.new.failure"); }
            else if (added.Helper is null)
            {
                // For a task with no helper, the dialog stays open for another entry. Title,
                // notes, due date and priority reset, with due going back to startDay, while the
                // chosen list and person are kept. Clearing the title fires TextChanged, which
                // disables Add again.
                e.Cancel = true; created(added); title.Text = ""; notes.Text = ""; due = startDay; priority = 0; status.Tag = "added"; status.Text = "✓ " + TasksCopy.Added(added.Title); status.Foreground = PageKit.Secondary; Refresh(); title.Focus(FocusState.Programmatic);
            }
            else { created(added); }
            deferral.Complete();
        };
        // Focus is set on Loaded because the text box cannot take focus before it is in the visual
        // tree.
        title.Loaded += (_, _) => title.Focus(FocusState.Programmatic);
        await PageKit.ShowAsync(root, dialog);
    }

    /// <summary>
    /// Lays out a label in a stretching column and the control in an auto-width column, so controls
    /// line up at the right edge.
    /// </summary>
    private static FrameworkElement Row(string label, FrameworkElement control)
    {
        var grid = new Grid { ColumnSpacing = 12 };
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        var text = PageKit.Text(label, 14, tone: null, wrap: true); text.VerticalAlignment = VerticalAlignment.Center; grid.Children.Add(text);
        Grid.SetColumn(control, 1); grid.Children.Add(control); return grid;
    }
}
