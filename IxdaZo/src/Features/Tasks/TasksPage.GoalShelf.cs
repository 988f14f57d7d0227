/*
 * Builds the goal shelf above the task list and runs the New Goal dialog. GoalShelfView takes card
 * data from GoalShelf and draws a heading button that flips the shared fold flag and re-renders.
 * When the shelf is unfolded, it also lays the cards out in a horizontal scroller, each with a
 * context menu and tap-to-open. NewGoalAsync builds a dialog whose local functions (Reread,
 * Refresh, FillDateMenu, ChooseMeasureAsync) share its captured state: the manual date, the
 * measure, the keep-literal flag and the team. On Add it saves the goal, then its bots, then
 * remembers the team; once the dialog closes it re-renders and opens the planning chat. The fold
 * state and the remembered team are both kept in one JSON file store.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Taltedex.Core.Composer;
using Taltedex.Core.Model;
using Taltedex.Core.Tasks;
using IxdaZo.Features.Kanban;
using IxdaZo.Services;
using IxdaZo.Shell;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using XVisibility = Microsoft.UI.Xaml.Visibility;

namespace IxdaZo.Features.Tasks;

public sealed partial class TasksPage : Page, IKeyRefreshing
{
    /// <summary>
    /// Read once when the class is first used, then shared by the shelf cards, the date shortcuts
    /// and the date button label.
    /// </summary>
    private static readonly TimeZoneInfo Zone = TimeZoneInfo.Local;
    /// <summary>
    /// One preference file serves both the shelf fold state and the remembered goal team, so both
    /// are shared by every instance of this page.
    /// </summary>
    private static readonly IKeyValueStore GoalsPrefs = new JsonFileStore(Path.Combine(AppPaths.Root, "tasks-goals.json"));
    private static readonly GoalShelfFold ShelfFold = new GoalShelfFold(GoalsPrefs);

    // Goal shelf: a horizontal rail of every goal. Each card is a ring, the title, today's line,
    // and the next step.
    #region Goal shelf

    private FrameworkElement GoalShelfView(TasksStore store, DateTimeOffset now)
    {
        // The cards are rebuilt from the current goals and tasks on every render, judged at the
        // given moment in the local zone.
        var cards = GoalShelf.Cards(store.Goals, store.Tasks, now, Zone);
        var folded = ShelfFold.Folded;
        var shelf = new StackPanel { Spacing = 6, Margin = new Thickness(0, 8, 0, 4) };
        AutomationProperties.SetAutomationId(shelf, "goals.shelf");

        var head = new Grid { Margin = new Thickness(0, 0, 8, 0) };
        head.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        head.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        var label = new TextBlock { FontSize = 15 };
        label.Inlines.Add(new Microsoft.UI.Xaml.Documents.Run { Text = "Goals", FontWeight = Microsoft.UI.Text.FontWeights.SemiBold });
        // HeadingCount can return null, and then the heading shows only "Goals" with no count run
        // after it.
        if (GoalShelf.HeadingCount(cards.Count, folded) is { } count)
            label.Inlines.Add(new Microsoft.UI.Xaml.Documents.Run { Text = "  " + count, Foreground = PageKit.Secondary });
        var heading = new Button
        {
            Content = label,
            Style = PageKit.Style("QuietButtonStyle"),
            Padding = new Thickness(6, 4, 6, 4)
        };
        AutomationProperties.SetName(heading, "Goals");
        // The item status comes from HeadingValue so a screen reader hears the count or fold
        // state, not only the name.
        AutomationProperties.SetItemStatus(heading, GoalShelf.HeadingValue(cards.Count, folded));
        AutomationProperties.SetHelpText(heading, folded ? "Shows your goals" : "Folds your goals to this line");
        AutomationProperties.SetAutomationId(heading, "goals.shelf.heading");
        // ShelfFold is static, so the flip applies to every instance of this page; Render redraws
        // the whole page so the shelf picks up the new state.
        heading.Click += (_, _) => { ShelfFold.Folded = !ShelfFold.Folded; Render(); };
        head.Children.Add(heading);
        var all = new HyperlinkButton { Content = GoalShelf.AllWords(cards.Count) + " ›", VerticalAlignment = VerticalAlignment.Center };
        AutomationProperties.SetName(all, "All Goals");
        AutomationProperties.SetItemStatus(all, cards.Count.ToString(System.Globalization.CultureInfo.InvariantCulture));
        AutomationProperties.SetHelpText(all, "Opens the Goals view");
        AutomationProperties.SetAutomationId(all, "goals.shelf.all");
        // Switches the page to the Goals view; the next Render draws that view instead.
        all.Click += (_, _) => { _view = TodoView.Goals; Render(); };
        Grid.SetColumn(all, 1);
        head.Children.Add(all);
        shelf.Children.Add(head);

        // A folded shelf is only the heading row; no cards, context menus or tap handlers are
        // built.
        if (folded)
            return shelf;

        var row = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 10 };
        AutomationProperties.SetAutomationId(row, "goals.shelf.cards");
        foreach (var card in cards)
        {
            var view = ShelfCardView(card);
            // If the store has no goal for a card's id, the card still opens on tap but gets no
            // context menu.
            var goal = store.FindGoal(card.Id);
            if (goal != null) view.ContextFlyout = GoalContextMenu(store, goal);
            var id = card.Id;
            view.Tapped += (_, _) => OpenGoal(id);
            row.Children.Add(view);
        }
        // The scroller is horizontal only, so a long row of cards scrolls sideways and never grows
        // the page height.
        shelf.Children.Add(new ScrollViewer
        {
            Content = row,
            HorizontalScrollMode = ScrollMode.Enabled,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Auto,
            VerticalScrollMode = ScrollMode.Disabled,
            VerticalScrollBarVisibility = ScrollBarVisibility.Disabled,
            Padding = new Thickness(0, 0, 0, 6),
        });
        return shelf;
    }

    /// <summary>
    /// Every card is a fixed 280 wide, with the ring and title on one row, then today's line, then
    /// the next step.
    /// </summary>
    private static FrameworkElement ShelfCardView(GoalShelfCard card)
    {
        var panel = new StackPanel { Spacing = 4, Width = 280 };
        var top = new Grid { ColumnSpacing = 8 };
        top.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        top.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        // The fraction can be null (see the item status below); Ring receives it as is.
        top.Children.Add(Ring(card.Fraction, Tint(card.Color), 22));
        var title = PageKit.Text(card.Title, 14, bold: true);
        title.VerticalAlignment = VerticalAlignment.Center;
        Grid.SetColumn(title, 1);
        top.Children.Add(title);
        panel.Children.Add(top);
        // An empty line is shown as a single space rather than as empty text.
        panel.Children.Add(PageKit.Text(card.Line.Length == 0 ? " " : card.Line, 12, color: PageKit.Secondary));
        // The webapp's greyed "Next:" prefix.
        var next = new TextBlock { FontSize = 13, TextWrapping = TextWrapping.Wrap, TextTrimming = TextTrimming.CharacterEllipsis };
        // The text is split only when there is a next step and it starts with the six-character
        // "Next: ". For example, "Next: Buy shoes" becomes a grey "Next: " followed by "Buy shoes"
        // in normal colour. Any other text is shown whole in grey.
        if (card.NextId != null && card.Next.StartsWith("Next: ", StringComparison.Ordinal))
        {
            next.Inlines.Add(new Microsoft.UI.Xaml.Documents.Run { Text = "Next: ", Foreground = PageKit.Secondary });
            next.Inlines.Add(new Microsoft.UI.Xaml.Documents.Run { Text = card.Next[6..] });
        }
        else next.Inlines.Add(new Microsoft.UI.Xaml.Documents.Run { Text = card.Next, Foreground = PageKit.Secondary });
        // The spoken name keeps the full text, prefix included, whatever the visual split.
        AutomationProperties.SetName(next, card.Next);
        panel.Children.Add(next);
        var border = PageKit.Card(panel);
        AutomationProperties.SetName(border, card.Spoken);
        // The percent is floored, so 0.678 reads "67 percent". A null fraction reads "No plan
        // yet".
        AutomationProperties.SetItemStatus(border, card.Fraction is { } fraction ? $"{(int)Math.Floor(Math.Round(fraction * 100, 6))} percent" : "No plan yet");
        AutomationProperties.SetAutomationId(border, card.AutomationId);
        return border;
    }
    #endregion

    // --- the Goals window --------------------------------------------

    /// The teammates from the last time the user made a goal, in order — or none, if the last goal had
    /// no one else. Nothing remembered defaults to the default bot, or the first one, leading alone.
    private static List<string> LoadRememberedGoalTeam(IReadOnlyList<string> availableBots)
    {
        // A null value means nothing was ever saved, which differs from an empty string.
        var saved = GoalsPrefs.Get(LastGoalTeamKey);
        if (saved == null)
            return availableBots.FirstOrDefault(b => b == "default") is { } defaultBot
                ? [defaultBot]
                : availableBots.Count > 0 ? [availableBots[0]] : [];
        // An empty string means the last goal was saved with no teammates, so the dialog starts
        // with none.
        if (saved.Length == 0) return [];
        // Saved names are kept only if that bot still exists, duplicates are dropped, and the
        // first occurrence keeps its place. For example, "a,,b,a,gone" with bots a and b gives [a,
        // b].
        var names = availableBots.ToHashSet(StringComparer.Ordinal);
        return saved.Split(',', StringSplitOptions.RemoveEmptyEntries)
            .Where(names.Contains)
            .Distinct(StringComparer.Ordinal)
            .ToList();
    }

    /// <summary>
    /// An empty team is saved as "", which the loader reads back as an explicit "no one".
    /// </summary>
    private static void SaveRememberedGoalTeam(IReadOnlyList<string> team) =>
        GoalsPrefs.Set(LastGoalTeamKey, string.Join(",", team));

    /// <summary>
    /// The first bot is the lead and the rest are listed after it. For example, [x, y, z] gives "X
    /// leads and drafts the plan; Y, Z helps." with names mapped through botName.
    /// </summary>
    private static string GoalTeamNote(IReadOnlyList<string> team, Func<string, string> botName)
    {
        if (team.Count == 0)
            return "Just you on this goal. You can add bots later.";
        var lead = botName(team[0]);
        if (team.Count == 1)
            return lead + " will lead this goal and draft a setup plan with you.";
        var helpers = string.Join(", ", team.Skip(1).Select(b => botName(b)));
        return lead + " leads and drafts the plan; " + helpers + " helps.";
    }

    private void NewGoal()
    {
        // The store is read once here so the dialog keeps working with the same store even if the
        // field changes.
        var store = _store;
        if (store == null) return;
        if (store.ReadOnlyGateway)
        {
            _notice.Show("Changes are off for this gateway.");
            return;
        }
        // The dialog runs without being awaited; NewGoal returns at once.
        _ = NewGoalAsync(store);
    }

    private async Task NewGoalAsync(TasksStore store)
    {
        // The bot list is read once per dialog, so chips and the remembered team are checked
        // against this snapshot.
        var bots = PageKit.Bots.ToList();
        // The plan needs both gateway support and at least one bot; otherwise the team stays empty
        // and the "Who's helping?" panel is collapsed.
        var offersPlan = store.GoalBotsSupported && bots.Count > 0;
        var team = offersPlan ? LoadRememberedGoalTeam(bots.Select(b => b.Name).ToList()) : [];
        // manualDue is set only by the date menu and cleared by every Reread. So editing the title
        // after picking a date drops the pick, while manualDate keeps its old value.
        var manualDue = false;
        // "Keep literal" pins the title as typed and stops re-reading, until the next edit.
        var keepLiteral = false;
        DateTimeOffset? manualDate = null;
        IReadOnlyList<GoalMeasure>? measure = null;
        // These two are set inside the Add handler and read only after the dialog has closed.
        Goal? createdGoal = null;
        string? createdLead = null;
        var title = new TextBox { PlaceholderText = "What's your goal? Like “Run a 5K”" };
        AutomationProperties.SetAutomationId(title, "goals.new.title");
        AutomationProperties.SetName(title, "New goal");
        // The line under the title that shows what was read out of it — or why nothing was.
        var parseRow = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, Visibility = XVisibility.Collapsed };
        var parseText = PageKit.Text("", 12, color: PageKit.Secondary, wrap: true);
        parseText.VerticalAlignment = VerticalAlignment.Center;
        AutomationProperties.SetAutomationId(parseText, "goals.new.read");
        var keepBtn = new HyperlinkButton { Content = "Keep literal", Padding = new Thickness(4, 0, 4, 0), FontSize = 12 };
        parseRow.Children.Add(parseText);
        parseRow.Children.Add(keepBtn);
        var why = new TextBox
        {
            AcceptsReturn = false,
            Text = "",
            PlaceholderText = "Why it matters to you (optional)",
            TextWrapping = TextWrapping.Wrap
        };
        AutomationProperties.SetAutomationId(why, "goals.new.why");
        AutomationProperties.SetName(why, "Why it matters");
        var whoPanel = new StackPanel { Spacing = 6, Visibility = offersPlan ? XVisibility.Visible : XVisibility.Collapsed };
        var whoLabel = PageKit.Text("Who's helping?", 12, bold: true, color: PageKit.Secondary, wrap: true);
        AutomationProperties.SetAutomationId(whoLabel, "goals.new.who");
        var whoChips = new TaskWrapPanel { HorizontalSpacing = 6, VerticalSpacing = 6 };
        var whoNote = PageKit.Text("", 12, color: PageKit.Secondary, wrap: true);
        AutomationProperties.SetAutomationId(whoNote, "goals.new.who.note");
        whoPanel.Children.Add(whoLabel);
        whoPanel.Children.Add(whoChips);
        whoPanel.Children.Add(whoNote);
        var placeButtons = new TaskWrapPanel { HorizontalSpacing = 8, VerticalSpacing = 6 };
        var dateBtn = new DropDownButton { Content = "Date" };
        AutomationProperties.SetAutomationId(dateBtn, "goals.new.due");
        var numberBtn = new Button { Content = "Number" };
        AutomationProperties.SetAutomationId(numberBtn, "goals.new.number");
        placeButtons.Children.Add(dateBtn);
        placeButtons.Children.Add(numberBtn);
        var failure = PageKit.Text("", 13, color: PageKit.Critical, wrap: true);
        failure.Visibility = XVisibility.Collapsed;
        var panel = new StackPanel { Spacing = 10, MinWidth = 400 };
        panel.Children.Add(title);
        panel.Children.Add(parseRow);
        panel.Children.Add(why);
        panel.Children.Add(whoPanel);
        panel.Children.Add(placeButtons);
        panel.Children.Add(failure);
        // Add starts disabled; Refresh enables it through the result of GoalTeamChips.Present.
        var dialog = new ContentDialog
        {
            Title = "New Goal",
            Content = new ScrollViewer { Content = panel, MaxHeight = 520, VerticalScrollBarVisibility = ScrollBarVisibility.Auto },
            PrimaryButtonText = "Add",
            CloseButtonText = "Cancel",
            DefaultButton = ContentDialogButton.Primary,
            IsPrimaryButtonEnabled = false
        };

        // Rereading shows "Keeping your words as typed." and focus goes back to the title. The
        // next keystroke clears the flag again through TextChanged.
        keepBtn.Click += (_, _) => { keepLiteral = true; Reread(); title.Focus(FocusState.Programmatic); };
        title.TextChanged += (_, _) => { keepLiteral = false; Reread(); };
        title.KeyDown += (_, args) =>
        {
            // Enter is marked handled in the title box, so the key press stops there instead of
            // going on to the dialog's default Add button.
            if (args.Key == Windows.System.VirtualKey.Enter) args.Handled = true;
        };
        var dateMenu = new MenuFlyout();
        // The menu is rebuilt on every opening, so the date shortcuts are always relative to the
        // moment it opens.
        dateMenu.Opening += (_, _) => FillDateMenu(dateMenu);
        dateBtn.Flyout = dateMenu;
        numberBtn.Click += async (_, _) => await ChooseMeasureAsync();
        // Runs once before the dialog shows, so the labels, chips and Add state are right from the
        // start.
        Refresh();

        dialog.PrimaryButtonClick += (_, args) =>
        {
            // Keep the dialog open when saving fails, so nothing typed is lost.
            var error = store.AddGoal(TasksStore.NewGoal(title.Text, why.Text, manualDue ? manualDate : null, measure, keepLiteral));
            if (error != null)
            {
                failure.Text = error;
                failure.Visibility = XVisibility.Visible;
                args.Cancel = true;
                return;
            }
            // Bots are attached only when there is a team; the goal just added is looked up by
            // its saved title.
            var add = team.Count > 0
                ? store.UpdateGoalBots(store.Goals[0].Title, team)
                : null;
            // The dialog stays open and shows the message, with the goal already saved.
            if (add != null)
            {
                // The goal saved; its teammates didn't.
                failure.Text = add;
                failure.Visibility = XVisibility.Visible;
                args.Cancel = true;
                return;
            }
            GoalBots.PendingPlan = true;
            var lead = team.FirstOrDefault();
            // The code reads store.Goals[0] as the goal just added. createdGoal stays null when
            // there is no lead.
            createdGoal = lead is null ? null : store.FindGoal(store.Goals[0].Id);
            createdLead = lead;
            var asked = lead is not null && createdGoal is not null
                ? $" {lead} is planning it." + (team.Count == 1 ? "" : $" I also asked {string.Join(" and ", team.Skip(1))} to look before the plan.")
                : "";
            // This note appears when there is a lead but FindGoal found no goal, so no chat will
            // open.
            var who = lead is not null && createdGoal is null
                ? $" {lead} couldn't be reached to help." + (team.Count == 1 ? "" : " The others can still be asked.")
                : "";
            _notice.Show($"Added \"{store.Goals[0].Shown}\".{asked}{who}");
            // Remember the picked teammates for the next goal now it has actually been set up.
            if (offersPlan) SaveRememberedGoalTeam(team);
        };
        // Render runs after the dialog closes, whether the user added a goal or cancelled.
        await PageKit.ShowAsync(XamlRoot, dialog);
        Render();
        if (createdGoal != null)
        {
            if (createdLead != null) OpenGoalChatForPlan(createdGoal, createdLead);
            else OpenGoal(createdGoal.Id);
        }
        return;

        // Every reread clears the manual date pick. parseText.Text also feeds the date button
        // label in Refresh, so its wording matters beyond display. The row is hidden whenever the
        // trimmed title is empty.
        void Reread()
        {
            manualDue = false;
            var literal = Phrasing.Trim(title.Text);
            var read = keepLiteral ? null : TasksStore.ParseSuccess(title.Text);
            parseText.Text = read is { } r ? "From that: " + Phrasing.ReadWords(r)
                : keepLiteral ? "Keeping your words as typed."
                : literal.Length == 0 ? "I'll read the date and the number out as you type."
                : "Nothing in those words to read as a date or a number — tap or dial to fill those in.";
            parseRow.Visibility = literal.Length == 0 ? XVisibility.Collapsed : XVisibility.Visible;
            Refresh();
        }

        async Task ChooseMeasureAsync()
        {
            // Any non-null result is taken, and a null Chosen clears the measure. A null result,
            // such as a cancel, leaves the measure as it was.
            var result = await GoalMeasureDialog.ChooseAsync(XamlRoot, measure);
            if (result is { Chosen: var chosen })
            {
                measure = chosen;
                Refresh();
            }
        }

        void FillDateMenu(MenuFlyout menu)
        {
            // Both the date shortcuts and the nudge actions are capped at MaximumShortcuts − 1
            // entries.
            menu.Items.Clear();
            foreach (var shortcut in NaturalDate.Adjacent(DateTimeOffset.Now, DateNudge.MaximumShortcuts - 1, Zone))
            {
                var label = KitMenus.Item(shortcut.Display, () =>
                {
                    manualDue = true;
                    manualDate = shortcut.DateTime;
                    Refresh();
                });
                AutomationProperties.SetAutomationId(label, shortcut.AutomationId);
                menu.Items.Add(label);
            }
            foreach (var action in DateNudge.Actions(DateNudge.MaximumShortcuts - 1))
            {
                // A value picked through a nudge sets the date and marks it manual, just like a
                // shortcut.
                var item = KitMenus.Item(action.Label, () => DateNudge.Open(action, XamlRoot, manualDate, value =>
                {
                    manualDate = value;
                    manualDue = true;
                    Refresh();
                }));
                AutomationProperties.SetAutomationId(item, action.AutomationId);
                menu.Items.Add(item);
            }
        }

        void Refresh()
        {
            // The Add button's enabled state and the note come from GoalTeamChips.Present. Its
            // callback replaces team with a fresh copy of the picked list, so the Add handler
            // reads the latest pick. The chips are rebuilt from scratch on each Refresh.
            dateBtn.Content = GoalDateLabel(manualDate, manualDue, parseText.Text, Zone);
            numberBtn.Content = measure is null ? "Number" : GoalMeasureDialog.MeasureLabel(measure);
            (_, var chips, whoNote.Text, PageKit.Primary(dialog).IsEnabled) =
                GoalTeamChips.Present(offersPlan, bots.Select(b => b.Name).ToList(), team, b => team = [.. b], failure.Text, title.Text.Trim());
            whoChips.Children.Clear();
            foreach (var chip in chips) whoChips.Children.Add(chip);
        }
    }

    private static void OpenGoalChatForPlan(Goal goal, string leadId)
    {
        // A goal that already names a chat opens that profile's session with the plan prompt.
        var prompt = GoalBots.PlanRequest(goal);
        // We know which profile's session the goal names, so open exactly that one.
        if (goal.Chat is { } linked)
        {
            Navigator.Go(new ChatDestination(linked.Profile, linked.SessionId, TaskChatLinks.GoalSessionTitle(goal), prompt));
            return;
        }
        // Otherwise the lead bot is used, falling back to the first bot; with no bots at all,
        // nothing opens.
        var bot = PageKit.Bots.FirstOrDefault(b => b.Name == leadId) ?? PageKit.Bots.FirstOrDefault();
        if (bot == null) return;
        // Only a bot with a non-empty OpenId gets the titled session with the prompt; any other
        // bot opens its plain chat without the prompt.
        if (bot.Canonical?.OpenId is { Length: > 0 } openId)
            Navigator.Go(new ChatDestination(bot.Name, openId, TaskChatLinks.GoalSessionTitle(goal), prompt));
        else
            Navigator.Go(new BotChatDestination(bot));
    }

    private void ToggleSidebar(object sender, RoutedEventArgs e)
    {
        _sidebarCollapsed = !_sidebarCollapsed;
        Render();
    }

    private void AddItem(object sender, RoutedEventArgs e) => NewTask();

    private void SearchChanged(object sender, TextChangedEventArgs e)
    {
        // Every keystroke updates the query and redraws the page.
        _query = _search.Text;
        Render();
    }

    /// <summary>
    /// The dropdowns refill their flyouts on each opening, so their items match the current
    /// selection.
    /// </summary>
    private void ScheduleDropdown(object sender, object e) =>
        FillSelectSchedule((MenuFlyout)_selectSchedule.Flyout);

    private void PriorityDropdown(object sender, object e) =>
        FillSelectPriority((MenuFlyout)_selectPriority.Flyout);

    private void MoveDropdown(object sender, object e) =>
        FillSelectMove((MenuFlyout)_selectMove.Flyout);

    private void DoneSelected(object sender, RoutedEventArgs e) => MarkSelectedDone();

    /// <summary>
    /// Deleting runs without being awaited; the handler returns at once.
    /// </summary>
    private void CancelSelected(object sender, RoutedEventArgs e) => _ = DeleteSelectedAsync();

    private void CloseSelection(object sender, RoutedEventArgs e) => SetSelecting(false);

    private void ChooseView(TodoView v) => SwitchView(v);
}
