/*
 * Shows a dialog of completed tasks, built as a list of cards that is rebuilt from the store
 * whenever the search text changes or the store raises Changed. Rebuild reads shared locals
 * (query, zone, dialog) captured by the handlers, and a tapped card records its task id and hides
 * the dialog. Only after the dialog has closed does PresentAsync call openTask with that id. The
 * Changed subscription lasts exactly as long as the dialog is shown.
 */
using Taltedex.Core.Tasks;
using IxdaZo.Features.Kanban;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Automation.Peers;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;

namespace IxdaZo.Features.Tasks;

/// <summary>
/// Completed tasks grouped by local completion day. Each row reopens from the
/// logbook directly; tapping a row closes the dialog and opens its task.
/// </summary>
internal static class TaskLogbookDialog
{
    public static async Task PresentAsync(XamlRoot root, TasksStore store, Action<string> openTask)
    {
        // Captured once so day grouping and each row's clock time use the same zone for the
        // dialog's lifetime.
        var zone = TimeZoneInfo.Local;
        // Taken from the calling thread; CatchUp queues Rebuild here so list changes happen on
        // this dispatcher.
        var ui = DispatcherQueue.GetForCurrentThread();
        var query = "";
        string? taskToOpen = null;
        // Starts null because rows are built before the dialog exists; the tap handlers read it
        // later, after it is assigned.
        ContentDialog? dialog = null;

        var list = new StackPanel { Spacing = 6 };
        var search = new TextBox { PlaceholderText = "Search completed tasks" };
        AutomationProperties.SetName(search, "Search completed tasks");
        AutomationProperties.SetAutomationId(search, "tasks.logbook.search");
        var scroll = new ScrollViewer { Content = list, VerticalScrollBarVisibility = ScrollBarVisibility.Auto, HorizontalScrollMode = ScrollMode.Disabled, MaxHeight = 460 };
        void Rebuild()
        {
            list.Children.Clear();
            var now = DateTimeOffset.Now;
            var groups = TodoViews.Logbook(store.Tasks, query, now, zone);
            if (groups.Count == 0)
            {
                // The message depends on whether a query is active, and the trimmed query is
                // echoed back.
                list.Children.Add(PageKit.Text(string.IsNullOrWhiteSpace(query) ? "No completed tasks yet." : "No completed tasks matching “" + query.Trim() + "”.", 14, false, PageKit.Secondary, true));
                ((TextBlock)list.Children[^1]).Margin = new Thickness(4, 24, 4, 24);
                ((TextBlock)list.Children[^1]).HorizontalAlignment = HorizontalAlignment.Center;
                return;
            }
            foreach (var g in groups)
            {
                // A group of three tasks gets a header of its title in capitals followed by "  ·
                // 3".
                var head = new TextBlock { Text = g.Title.ToUpperInvariant() + "  ·  " + g.Tasks.Count, FontSize = 11.5, FontWeight = FontWeights.SemiBold, CharacterSpacing = 45, Foreground = PageKit.Secondary, Margin = new Thickness(4, 12, 4, 4) };
                AutomationProperties.SetHeadingLevel(head, AutomationHeadingLevel.Level2);
                list.Children.Add(head);
                foreach (var t in g.Tasks)
                {
                    var task = t;
                    var grid = new Grid { ColumnSpacing = 10 };
                    grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                    grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                    grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                    var check = new FontIcon { Glyph = "\uE73E", FontSize = 13, Foreground = PageKit.Accent, VerticalAlignment = VerticalAlignment.Center };
                    grid.Children.Add(check);
                    var texts = new StackPanel { Spacing = 2, VerticalAlignment = VerticalAlignment.Center };
                    // An empty title is shown as "Untitled Task".
                    texts.Children.Add(PageKit.Text(task.Title.Length == 0 ? "Untitled Task" : task.Title, 14, false, PageKit.Secondary, false));
                    var bits = new List<string>();
                    // The section name is added only when the id matches a section in the store;
                    // unknown ids add nothing.
                    if (task.Section is {} s0 && store.Sections.FirstOrDefault(s => s.Id == s0) is {} section) bits.Add(section.Name);
                    if (task.Goal is {} g0 && store.FindGoal(g0) is {} goal) bits.Add(goal.Shown);
                    if (task.Helper is not null) bits.Add(TodoViews.Who(task, PageKit.BotName));
                    // UpdatedAt stands in when DoneAt is null, and the time is left out if Moment
                    // returns null.
                    if (TodoDates.Moment(task.DoneAt ?? task.UpdatedAt) is {} done) bits.Add(TodoWords.Clock(done, zone));
                    if (bits.Count > 0) texts.Children.Add(PageKit.Text(string.Join(" · ", bits), 12, false, PageKit.Tertiary, false));
                    Grid.SetColumn(texts, 1);
                    grid.Children.Add(texts);
                    // The row is not removed here; the list only changes on the next Rebuild.
                    var reopen = PageKit.Quiet("Reopen", () => store.SetDoneAsync(task.Id, false));
                    // Read-only connections still list tasks but cannot reopen them.
                    reopen.IsEnabled = !store.ReadOnlyGateway;
                    reopen.VerticalAlignment = VerticalAlignment.Center;
                    AutomationProperties.SetName(reopen, "Reopen " + task.Title);
                    AutomationProperties.SetAutomationId(reopen, "tasks.logbook.reopen." + task.Id);
                    Grid.SetColumn(reopen, 2);
                    grid.Children.Add(reopen);
                    var host = PageKit.Card(grid, 10);
                    // Records the id instead of opening at once, so openTask runs only after
                    // ShowAsync has returned.
                    host.Tapped += (_, _) => { taskToOpen = task.Id; dialog?.Hide(); };
                    AutomationProperties.SetAutomationId(host, "tasks.logbook.row." + task.Id);
                    list.Children.Add(host);
                }
            }
        }
        // Subscribed before showing so changes made while the dialog is open refresh it.
        store.Changed += CatchUp;
        // Every keystroke rebuilds the full list with the new text.
        search.TextChanged += (_, _) => { query = search.Text; Rebuild(); };
        var panel = new StackPanel { Spacing = 10, Width = 500 };
        panel.Children.Add(search);
        panel.Children.Add(scroll);
        // Fills the list once before the dialog first appears.
        Rebuild();
        dialog = new ContentDialog
        {
            Title = "Completed Logbook",
            Content = panel,
            CloseButtonText = "Done",
            DefaultButton = ContentDialogButton.Close,
        };
        try
        {
            await PageKit.ShowAsync(root, dialog);
        }
        finally
        {
            // Unsubscribing in finally means no rebuilds run after close, even if ShowAsync
            // throws.
            store.Changed -= CatchUp;
        }
        // Null when the dialog closed through Done rather than a row tap.
        if (taskToOpen is not null) openTask(taskToOpen);
        // TryEnqueue keeps Rebuild on the captured dispatcher whichever thread raises Changed.
        void CatchUp() => ui.TryEnqueue(Rebuild);
    }
}
