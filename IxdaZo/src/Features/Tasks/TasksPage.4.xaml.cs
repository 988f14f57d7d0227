/*
 * Builds the task page's visible content from the store. Render first resets the current view when
 * its list, its bot tasks or its goals access has gone, then redraws the view pills. It then fills
 * the list panel with either one state message (add-on update, load error, loading, locked goals,
 * no tasks) or grouped task rows. Clicks on pills, fold toggles and more-links change _view or
 * _doneOpen and call Render again, which clears both panels before drawing. Under system high
 * contrast, pills and the New List button get matched fill, ink and edge brushes, also written
 * into their visual-state resources so hover and press keep them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Taltedex.Core.Tasks;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Automation.Peers;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Shapes;
using Microsoft.UI.Xaml.Controls.Primitives;
using IxdaZo.Features.Kanban;
using IxdaZo.Shell;

namespace IxdaZo.Features.Tasks;

public sealed partial class TasksPage : Page, IKeyRefreshing
{
    private void Render()
    {
        // Without a store nothing is redrawn, and the panels keep whatever they held.
        if (_store is not { } store) return;
        var now = DateTimeOffset.Now;
        var sections = store.Sections;
        if (_view.ListId is string gone && !sections.Any(s => s.Id == gone)) _view = TodoView.Today;      // that list's deleted
        if (_view == TodoView.Bots && !TodoViews.ShowsBots(store.Tasks)) _view = TodoView.Today;           // that filed its last one away
        if (GoalsAddOn.FallsBack(_view, store.GoalsSupported, store.GoalsNeedAddOn)) _view = TodoView.Today; // the add-on left while looking at goals

        // Pills are drawn after the view fallbacks above, so the checked pill matches the view
        // rendered below.
        RenderPills(store, now);
        RenderBar(store);
        _list.Children.Clear();
        // _openIds is emptied on every render and refilled only for an open group of a list view
        // with no query.
        _openIds = [];

        // The add-on notice replaces everything, even a loaded list, and RenderPills hides the
        // pills in this case too.
        if (store.NeedsAddOn)
        {
            _list.Children.Add(State("\uEA86", "Update the Add-on", TasksCopy.UpdateAddOnText(Taltedex.Core.Gateways.HostWord.UpdateTarget)));
            return;
        }

        if (!store.HasList)
        {
            // The error shows only once loading has stopped; while a refresh runs, the spinner
            // shows even if an earlier error remains.
            if (!store.Loading && store.Error is { } err)
            {
                _list.Children.Add(State("\uE783", "Couldn’t Load Tasks", err,
                    "Try Again", () => store.RefreshAsync(force: true)));
            }
            else
            {
                var loading = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8,
                    HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(0, 40, 0, 0) };
                loading.Children.Add(new ProgressRing { IsActive = true, Width = 18, Height = 18 });
                loading.Children.Add(PageKit.Text("Loading…", 14, false, PageKit.Secondary, wrap: true));
                _list.Children.Add(loading);
            }
            return;
        }

        // A query of only spaces counts as no search, here and in the checks below.
        var searching = _query.Trim().Length > 0;
        if (GoalsAddOn.Locked(_view, searching, store.GoalsSupported))
        {
            _list.Children.Add(GoalsLockedState(store));
            return;
        }

        // Thanks to the short-circuit, goal matches render only while searching; goalsFound later
        // suppresses the No Tasks and No Results messages.
        var goalsFound = searching && RenderFoundGoals(store, now);

        // The Goals view without a query shows goals only and skips every task group.
        if (_view == TodoView.Goals && !searching) { RenderGoals(store, now); return; }
        if (_view == TodoView.Today && !searching)
        {
            RenderTodayCheckInStrip(store, now);
            RenderTodayOffers(store, now);
        }
        if (GoalShelf.Shows(_view, searching, "all", store.GoalsSupported, store.Goals))
            _list.Children.Add(GoalShelfView(store, now));
        // An empty store shows the New Task prompt instead of groups, unless goals already matched
        // the query.
        if (store.Tasks.Count == 0 && !goalsFound)
        {
            _list.Children.Add(State("\uE762", "No Tasks",
                "Add what you need to do. Bots add tasks from your chats too, and get their part ready for you.",
                "New Task", NewTask));
            return;
        }

        var keep = TodoSections.Filtered(store.Tasks, _query, store.Goals);
        // While searching, grouping ignores the current view, the sections and the sort setting.
        var groups = searching ? TodoViews.SearchGroups(keep, Zone)
            : TodoViews.Groups(keep, _view, sections, BotOrder, now, Zone, store.Settings.Sort);

        if (groups.Count == 0)
        {
            // Goals above may already have the words covered
            if (goalsFound) return;
            // A search quotes the trimmed query, so "  milk " gives No Results for “milk”;
            // otherwise the view supplies its empty text, with the list's name for list views.
            var text = _query.Trim().Length > 0
                ? "No Results for “" + _query.Trim() + "”"
                : TodoViews.EmptyText(_view, ListName(_view.ListId));
            var empty = PageKit.Text(text, 14, false, PageKit.Secondary, wrap: true);
            empty.Margin = new Thickness(4, 16, 4, 0);
            _list.Children.Add(empty);
            // Inbox ideas still show under an empty inbox, but never during a search.
            if (_view == TodoView.Inbox && !searching) RenderInboxIdeas(store, now);
            return;
        }

        foreach (var group in groups)
        {
            // A group with no heading from PageHeading still shows its rows.
            if (TodoViews.PageHeading(group.Kind, _view, searching, now, Zone, sections, PageKit.BotName) is { } head)
                _list.Children.Add(GroupHeading(group, head.Title, head.Detail,
                    TodoViews.DoneFold(group.Kind, _doneOpen, searching)));
            // A folded done group keeps its heading and toggle but skips its rows.
            if (!TodoViews.ShowsRows(group.Kind, _doneOpen, searching)) continue;
            // Only an open group in a list view with no query marks its rows as in view; a later
            // such group would replace _openIds.
            var inView = group.Kind == TodoGroupKind.Open && _view.ListId != null && _query.Trim().Length == 0;
            if (inView) _openIds = group.Tasks.Select(t => t.Id).ToList();
            foreach (var task in group.Tasks)
                _list.Children.Add(RowView(task, group.Kind, now, inView));

            // Past the Next cap, link the rest
            if (group.Kind.IsNext && group.More > 0 && group.Kind.Arg is { } list)
            {
                var more = new HyperlinkButton { Content = TodoViews.MoreLine(group.More, ListName(list) ?? "List") + " ›" };
                // Clicking switches to that list's own view and redraws the page.
                more.Click += (_, _) => { _view = TodoView.List(list); Render(); };
                _list.Children.Add(more);
            }
        }
        if (_view == TodoView.Inbox && !searching) RenderInboxIdeas(store, now);
    }

    private FrameworkElement GroupHeading(TodoGroup group, string title, string? detail, string? fold)
    {
        var label = new TextBlock { FontSize = 11.5, CharacterSpacing = 45, VerticalAlignment = VerticalAlignment.Center };
        label.Inlines.Add(new Microsoft.UI.Xaml.Documents.Run
        {
            Text = title.ToUpperInvariant(), FontWeight = Microsoft.UI.Text.FontWeights.SemiBold,
            Foreground = TodoViews.HeadingIsRed(group.Kind) ? PageKit.Brush("HQRedBrush") : PageKit.Secondary
        });
        if (detail is { } d)
            label.Inlines.Add(new Microsoft.UI.Xaml.Documents.Run { Text = "  ·  " + d.ToUpperInvariant(), Foreground = PageKit.Secondary, FontSize = 11.5 });
        // Day groups show no count; others count shown rows plus those past the cap, so 5 rows
        // with 3 more reads "· 8".
        if (!group.Kind.IsDay)
            label.Inlines.Add(new Microsoft.UI.Xaml.Documents.Run { Text = "  ·  " + (group.Tasks.Count + group.More), Foreground = PageKit.Secondary });
        // Screen readers announce the label as a level-2 heading.
        AutomationProperties.SetHeadingLevel(label, AutomationHeadingLevel.Level2);

        var row = new Grid { Margin = new Thickness(6, 18, 8, 6) };
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        row.Children.Add(label);
        // The automation id is derived from the title as given, not its upper-cased display text.
        AutomationProperties.SetAutomationId(row, TodoViews.SectionAutomationId(title));

        // With no fold text from DoneFold, the heading has no toggle.
        if (fold != null)
        {
            var reveal = new HyperlinkButton { Content = fold, Padding = new Thickness(12, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center };
            AutomationProperties.SetAutomationId(reveal, "tasks.show-done");
            // The toggle flips _doneOpen for every done group at once and redraws the whole page.
            reveal.Click += (_, _) => { _doneOpen = !_doneOpen; Render(); };
            Grid.SetColumn(reveal, 1);
            row.Children.Add(reveal);
        }
        return row;
    }

    /// <summary>
    /// Null when there is no store or no section carries that id.
    /// </summary>
    private string? ListName(string? id) =>
        _store?.Sections.FirstOrDefault(s => s.Id == id)?.Name;

    private void RenderPills(TasksStore store, DateTimeOffset now)
    {
        _pills.Children.Clear();
        // No pills while the first load is pending or the add-on needs updating, matching the
        // states Render shows alone.
        if (!store.HasList || store.NeedsAddOn) return;

        var sections = store.Sections;
        var goalsPill = GoalsAddOn.Pill(store.GoalsSupported, store.GoalsNeedAddOn, store.Goals);
        var views = new List<(TodoView View, string Label)>
        {
            (TodoView.Today, "Today"), (TodoView.Upcoming, "Upcoming"), (TodoView.Inbox, "Inbox")
        };
        // The Goals pill goes first, ahead of Today, only when GoalsAddOn says to show it.
        if (goalsPill.Show) views.Insert(0, (TodoView.Goals, "Goals"));
        // One pill per section in store order, then Bots only while ShowsBots finds bot tasks.
        views.AddRange(sections.Select(s => (TodoView.List(s.Id), s.Name)));
        if (TodoViews.ShowsBots(store.Tasks)) views.Add((TodoView.Bots, "Bots"));

        foreach (var (view, label) in views)
        {
            // Name and count share the pill
            var active = view == _view;
            var words = new TextBlock { FontSize = 14 };
            words.Inlines.Add(new Microsoft.UI.Xaml.Documents.Run { Text = label, FontWeight = Microsoft.UI.Text.FontWeights.SemiBold });
            var count = PillCount(view, store, goalsPill, now);
            // Contrast passes paint the pill and its words together, or not at all
            var pair = ContrastPair(Taltedex.Core.Settings.ContrastTheme.PillSurface(active));
            // When PillDetail gives nothing for a count, the pill shows its name alone.
            if (TasksCopy.PillDetail(count) is { } detail)
                words.Inlines.Add(new Microsoft.UI.Xaml.Documents.Run { Text = "  " + detail,
                    Foreground = pair?.Ink ?? (active ? PageKit.Brush("TextOnAccentFillColorSecondaryBrush") : PageKit.Secondary) });

            var pill = new ToggleButton
            {
                Content = words, IsChecked = active,
                CornerRadius = new CornerRadius(16),
                Padding = new Thickness(12, 5, 12, 6)
            };
            // Passing "Checked" makes ContrastPill write the ToggleButton's checked-state keys; an
            // unchecked pill writes the plain keys.
            if (pair is { } p) ContrastPill(pill, "ToggleButton", active ? "Checked" : "", p, words);
            AutomationProperties.SetName(pill, TasksCopy.PillName(label, count));
            AutomationProperties.SetAutomationId(pill, "tasks.view." + view.Key);
            // Each handler captures its own view; clicking sets it and redraws both the pills and
            // the list.
            pill.Click += (_, _) => { _view = view; Render(); };
            if (view.ListId is { } listId && store.EditsLists)   // sidebar lists edit from their pills
                pill.ContextFlyout = ListMenu(store, listId);
            _pills.Children.Add(pill);
        }

        // New List appears only where the store allows editing lists.
        if (store.EditsLists)
        {
            var content = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 };
            var plus = new FontIcon { Glyph = "\uE710", FontSize = 12, Foreground = PageKit.Secondary };
            var add = new TextBlock { Text = "New List", FontSize = 14, FontWeight = Microsoft.UI.Text.FontWeights.SemiBold };
            content.Children.Add(plus);
            content.Children.Add(add);
            var button = new Button
            {
                Content = content, CornerRadius = new CornerRadius(16),
                Padding = new Thickness(10, 5, 12, 6)
            };
            var pair = ContrastPair(Taltedex.Core.Settings.ContrastTheme.Surface.Button);
            if (pair is { } p)
            {
                // The icon is recoloured here because ContrastPill only recolours the TextBlock
                // passed to it.
                plus.Foreground = p.Ink;
                ContrastPill(button, "Button", "", p, add);
            }
            AutomationProperties.SetName(button, "New List");
            AutomationProperties.SetAutomationId(button, "tasks.view.new-list");
            button.Click += (_, _) => CreateList();
            _pills.Children.Add(button);
        }
    }

    internal static (Microsoft.UI.Xaml.Media.SolidColorBrush Fill,
        Microsoft.UI.Xaml.Media.SolidColorBrush Ink, Microsoft.UI.Xaml.Media.SolidColorBrush Edge)? ContrastPair(
        Taltedex.Core.Settings.ContrastTheme.Surface surface)
    {
        // Outside system high contrast this returns null, so callers keep their theme brushes.
        if (!Features.Settings.ThemeService.SystemHighContrast) return null;
        var c = Taltedex.Core.Settings.ContrastTheme.For(surface);
        // A missing system brush for any of the three parts drops the whole pair.
        if (Features.Settings.ThemeService.SystemBrush(c.Fill) is not { } fill
            || Features.Settings.ThemeService.SystemBrush(c.Ink) is not { } ink
            || Features.Settings.ThemeService.SystemBrush(c.Edge) is not { } edge) return null;
        return (fill, ink, edge);
    }

    // Sweep the visual states, whose brushes outscore a local Background alone
    private static void ContrastPill(Control pill, string kind, string state, (
        Microsoft.UI.Xaml.Media.SolidColorBrush Fill,
        Microsoft.UI.Xaml.Media.SolidColorBrush Ink, Microsoft.UI.Xaml.Media.SolidColorBrush Edge) pair,
        TextBlock words)
    {
        // Keys are built as kind, part, state and phase, so ToggleButton, Background, Checked and
        // PointerOver give ToggleButtonBackgroundCheckedPointerOver.
        foreach (var phase in new[] { "", "PointerOver", "Pressed" })
        {
            pill.Resources[kind + "Background" + state + phase] = pair.Fill;
            pill.Resources[kind + "Foreground" + state + phase] = pair.Ink;
            pill.Resources[kind + "BorderBrush" + state + phase] = pair.Edge;
        }
        // The local properties cover the resting look, alongside the state resources above.
        pill.Background = pair.Fill;
        pill.Foreground = pair.Ink;
        pill.BorderBrush = pair.Edge;
        words.Foreground = pair.Ink;            // themed text sets its own colour over the pill's
        Features.Settings.ThemeService.ContrastWords(words);
    }
}
