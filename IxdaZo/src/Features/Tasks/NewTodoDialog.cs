/*
 * Builds and shows a modal dialog that collects one new to-do and sends it to the store. Every
 * menu pick, tile click, toggle or edit changes locals captured by closures and then calls
 * Refresh. Refresh re-parses the title, merges the parsed values under the manual choices, and
 * rebuilds each drop-down's label and flyout. The Add handler repeats that merge with a fresh
 * clock and builds a JSON body for the store. Tasks the user owns clear the draft and keep the
 * dialog open for the next one, while helper tasks close it. Closing with a non-empty draft is
 * cancelled and replaced by a discard prompt.
 */
using System.Text.Json.Nodes;
using Taltedex.Core.Model;
using Taltedex.Core.Tasks;
using IxdaZo.Features.Kanban;
using IxdaZo.Services;
using Microsoft.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Input = Windows.System;
using Windows.UI.Text;

namespace IxdaZo.Features.Tasks;

/// <summary>
/// Keeps no state between calls: each call to PresentAsync starts a fresh draft held in its own
/// locals.
/// </summary>
internal static class NewTodoDialog
{
    /// <summary>
    /// Caps the combined tag list, both for manual picks and after merging with tags parsed from
    /// the title. For example, 8 manual tags plus 4 new parsed ones keep only the first 2 parsed.
    /// </summary>
    private const int MaxTags = 10;

    /// <summary>
    /// Completes only when the dialog closes, and created can run several times in one session
    /// because self-owned adds keep the dialog open. A non-null startDay seeds the due date and
    /// counts as an explicit choice, so the title parser never overrides it, and the same seed is
    /// restored after each batched add.
    /// </summary>
    public static async Task PresentAsync(
        XamlRoot root, TasksStore store, string? section, DateTimeOffset? startDay,
        Action<TodoTask> created,
        string? initialGoal = null, string? initialMilestone = null)
    {
        // Captured once, so parsing, labels, picker offsets and wire dates all use the same zone.
        var zone = TimeZoneInfo.Local;
        var title = new TextBox { PlaceholderText = "What needs to be done?" };
        AutomationProperties.SetAutomationId(title, "tasks.new.title");
        var notes = new TextBox { AcceptsReturn = true, Text = "", PlaceholderText = "Notes", TextWrapping = TextWrapping.Wrap, MinHeight = 56 };
        AutomationProperties.SetName(notes, "Notes");
        AutomationProperties.SetAutomationId(notes, "tasks.new.notes");

        // A null helper means the "You" tile is selected. The alone flag only matters once a
        // helper is set: true hands the task off, false means working together.
        string? helper = null;
        bool alone = false;
        // Each *ExplicitlySet flag records a menu choice, including choosing none. While it is
        // set, parsing of that field is switched off and the manual value wins even when it is
        // null.
        DateTimeOffset? manualDue = startDay;
        bool manualDueHasTime = false;
        bool dueExplicitlySet = startDay != null;
        DateTimeOffset? startsDate = null;
        string manualRepeat = null;
        bool repeatExplicitlySet = false;
        // Null means not chosen, so the parser may supply a priority. Zero means the user
        // explicitly picked none.
        int? manualPriority = null;
        string list = section;
        var manualTags = new List<string>();
        string goalId = initialGoal;
        string milestoneId = initialMilestone;
        bool keepLiteral = false;
        // Shows what the parser found in the title, next to a toggle that switches literal mode on
        // or off.
        var parsePreviewBar = new Grid { ColumnSpacing = 8, Visibility = Visibility.Collapsed };
        parsePreviewBar.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        parsePreviewBar.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        var parsePreviewText = PageKit.Text("", 12, false, PageKit.Accent, true);
        parsePreviewText.VerticalAlignment = VerticalAlignment.Center;
        parsePreviewBar.Children.Add(parsePreviewText);
        var literalToggle = new Button { Content = "Keep literal", Style = PageKit.Style("QuietButtonStyle"), Padding = new Thickness(8, 2, 8, 2) };
        AutomationProperties.SetAutomationId(literalToggle, "tasks.new.literal");
        Grid.SetColumn(literalToggle, 1);
        parsePreviewBar.Children.Add(literalToggle);
        // The Tag of status acts as a sticky flag ("added" or "failed") that Refresh checks before
        // writing its helper note.
        var status = PageKit.Text("", 13, false, PageKit.Secondary, true);

        // The deliberate unsaved-draft state. A first scrim click can no longer
        // destroy work; this bar offers keeping editors distinct from discarding.
        bool allowDiscard = false;
        // The Closing handler shows this bar, and any typing in the title or notes collapses it
        // again.
        var discardBar = new Border
        {
            Visibility = Visibility.Collapsed,
            CornerRadius = new CornerRadius(8),
            Padding = new Thickness(10, 8, 10, 8),
            Background = PageKit.Brush("SystemFillColorCautionBackgroundBrush"),
            BorderBrush = PageKit.Brush("CardStrokeColorDefaultBrush"),
            BorderThickness = new Thickness(1)
        };
        // Stays null until the dialog is built further down, which is why Discard uses a
        // null-conditional. Discard sets allowDiscard before calling Hide so the Closing handler
        // lets this close through.
        ContentDialog dialog = null;
        void KeepEditing() => discardBar.Visibility = Visibility.Collapsed;
        void Discard() { allowDiscard = true; dialog?.Hide(); }
        {
            // The scoped block keeps the bar's helper locals out of the rest of the method.
            var bar = new Grid { ColumnSpacing = 8 };
            bar.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            bar.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            var note = PageKit.Text("Discard this draft?", 13, true);
            note.VerticalAlignment = VerticalAlignment.Center;
            bar.Children.Add(note);
            var actions = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 };
            actions.Children.Add(PageKit.Quiet("Keep Editing", KeepEditing));
            var discard = PageKit.Push("Discard", Discard, false);
            discard.Foreground = PageKit.Critical;
            actions.Children.Add(discard);
            Grid.SetColumn(actions, 1);
            bar.Children.Add(actions);
            discardBar.Child = bar;
        }

        var dateButton = new DropDownButton();
        AutomationProperties.SetAutomationId(dateButton, "tasks.new.due");
        var startButton = new DropDownButton();
        AutomationProperties.SetAutomationId(startButton, "tasks.new.starts");
        var repeatButton = new DropDownButton();
        AutomationProperties.SetAutomationId(repeatButton, "tasks.new.repeat");
        // Held as a variable so Refresh can collapse the whole Repeat row when a repeat is not
        // allowed.
        var repeatRowHost = Row("Repeat", repeatButton);
        var listButton = new DropDownButton();
        AutomationProperties.SetAutomationId(listButton, "tasks.new.section");
        var priorityButton = new DropDownButton();
        AutomationProperties.SetAutomationId(priorityButton, "tasks.new.priority");
        var tagsButton = new DropDownButton();
        AutomationProperties.SetAutomationId(tagsButton, "tasks.new.tags");
        var goalButton = new DropDownButton();
        AutomationProperties.SetAutomationId(goalButton, "tasks.new.goal");
        // Pairs each tile's helper id (null for "You") with its ring, so Refresh can highlight the
        // current pick.
        var buttons = new List<(string id, Border ring)>();

        var mode = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 16 };
        var work = new RadioButton { Content = "Work together", GroupName = "mode", IsChecked = true };
        var give = new RadioButton { GroupName = "mode" };
        // Checked fires only on a change of selection, so each handler updates alone and then
        // redraws.
        work.Checked += (_, _) => { alone = false; Refresh(); };
        give.Checked += (_, _) => { alone = true; Refresh(); };
        mode.Children.Add(work); mode.Children.Add(give);
        AutomationProperties.SetAutomationId(mode, "tasks.new.mode");

        var people = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 12 };

        // Adds one person tile. A null id gets a generic glyph and the automation id suffix "you".
        // Clicking clears status.Tag, so a sticky added or failed message gives way to the note
        // for the new helper.
        void Select(string name, string id)
        {
            var stack = new StackPanel { Spacing = 5 };
            FrameworkElement face = id != null
                ? PageKit.Face(id, 40)
                : new FontIcon { Glyph = "\uE77B", FontSize = 32, Foreground = PageKit.Tertiary };
            face.HorizontalAlignment = HorizontalAlignment.Center;
            stack.Children.Add(face);
            var label = PageKit.Text(name, 12, false, PageKit.Secondary, false);
            label.HorizontalAlignment = HorizontalAlignment.Center;
            stack.Children.Add(label);
            var ring = new Border { Child = stack, Padding = new Thickness(6), CornerRadius = new CornerRadius(12), MinWidth = 60 };
            var tile = new Button { Content = ring, Padding = new Thickness(0), Style = PageKit.Style("QuietButtonStyle") };
            AutomationProperties.SetName(tile, name);
            AutomationProperties.SetAutomationId(tile, "tasks.new.person." + (id ?? "you"));
            tile.Click += (_, _) => { helper = id; if (id == null) { alone = false; work.IsChecked = true; } status.Tag = null; Refresh(); };
            buttons.Add((id, ring));
            people.Children.Add(tile);
        }

        Select("You", null);
        // The bot named "default" sorts first. OrderBy is stable, so the other bots keep the order
        // PageKit.Bots gives them.
        foreach (var b in PageKit.Bots.OrderBy(b => b.Name == "default" ? 0 : 1))
            Select(b.DisplayName, b.Name);
        literalToggle.Click += (_, _) => { keepLiteral = !keepLiteral; Refresh(); };

        var form = new StackPanel { Spacing = 8, Width = 480 };
        form.Children.Add(discardBar);
        form.Children.Add(PageKit.Header("Task title"));
        form.Children.Add(title);
        form.Children.Add(parsePreviewBar);
        form.Children.Add(notes);
        form.Children.Add(PageKit.Header("Who's involved"));
        form.Children.Add(new ScrollViewer { Content = people, HorizontalScrollMode = ScrollMode.Auto, HorizontalScrollBarVisibility = ScrollBarVisibility.Auto, VerticalScrollMode = ScrollMode.Disabled });
        form.Children.Add(mode);
        form.Children.Add(PageKit.Header("Schedule"));
        var schedule = new StackPanel { Spacing = 8 };
        schedule.Children.Add(Row("Due", dateButton));
        // The start row appears only when fields are supported, which matches the Add handler
        // writing "starts" only in that case.
        if (store.FieldsSupported) schedule.Children.Add(Row("Start Date", startButton));
        schedule.Children.Add(repeatRowHost);
        form.Children.Add(PageKit.Card(schedule, 10));
        var activeGoals = GoalViews.Groups(store.Goals).Active;
        // The Organize card appears only when at least one of its rows would, and each row below
        // is gated by the same check.
        if (store.Sections.Count > 0 || store.FieldsSupported || (store.GoalsSupported && activeGoals.Count > 0))
        {
            form.Children.Add(PageKit.Header("Organize"));
            var organize = new StackPanel { Spacing = 8 };
            if (store.Sections.Count > 0) organize.Children.Add(Row("List", listButton));
            if (store.FieldsSupported)
            {
                organize.Children.Add(Row("Priority", priorityButton));
                organize.Children.Add(Row("Tags", tagsButton));
            }
            if (store.GoalsSupported && activeGoals.Count > 0)
                organize.Children.Add(Row("Goal", goalButton));
            form.Children.Add(PageKit.Card(organize, 10));
        }
        form.Children.Add(status);

        bool HelperAllowed()
        {
            var who = helper == null ? TodoWho.Me : alone ? TodoWho.Bot : TodoWho.Together;
            return who == TodoWho.Me || (who == TodoWho.Together && store.FieldsSupported);
        }

        // Rebuilds every flyout on each call, so menu closures capture the current time and
        // effective values rather than stale ones. It is called after every state change and does
        // not touch dialog, so it can run before the dialog exists.
        void Refresh()
        {
            var now = DateTimeOffset.Now;
            // This parse honours keepLiteral and supplies the values that are shown and saved.
            var quickRead = TodoQuickParse.Read(
                title.Text,
                now,
                zone,
                detectDate: !dueExplicitlySet,
                detectTime: false,
                detectFields: store.FieldsSupported,
                detectRepeat: !repeatExplicitlySet && HelperAllowed(),
                detectPriority: manualPriority == null && store.FieldsSupported,
                explicitModeOnly: keepLiteral);
            // A second parse ignores literal mode and only decides whether the preview bar shows.
            // The bar, and with it the "Read details" toggle, therefore stays visible while
            // literal mode hides what was found.
            var anyDetails = TodoQuickParse.Read(
                title.Text,
                now,
                zone,
                detectDate: !dueExplicitlySet,
                detectTime: false,
                detectFields: store.FieldsSupported,
                detectRepeat: !repeatExplicitlySet && HelperAllowed(),
                detectPriority: manualPriority == null && store.FieldsSupported,
                explicitModeOnly: false).HasParsedDetails;
            if (anyDetails)
            {
                parsePreviewBar.Visibility = Visibility.Visible;
                if (keepLiteral)
                {
                    parsePreviewText.Text = "Keeping text literal";
                    parsePreviewText.Foreground = PageKit.Secondary;
                    literalToggle.Content = "Read details";
                }
                else
                {
                    var details = new List<string>();
                    // Lists each detected field in the order due, repeat, priority, tags, joined
                    // with a middle dot.
                    if (quickRead.Due is DateTimeOffset dueExplained)
                        details.Add("Due " + TodoWords.NewTaskDue(dueExplained, quickRead.HasTime, now, zone));
                    if (quickRead.RepeatRule is { } repeatExplained)
                        details.Add(TodoWords.RepeatLabel(repeatExplained));
                    if (quickRead.Priority is int priorityExplained)
                        details.Add(priorityExplained == 0 ? "No Priority" : TodoViews.PriorityWord(priorityExplained) + " priority");
                    foreach (var tagExplained in quickRead.Tags)
                        details.Add("#" + tagExplained);
                    parsePreviewText.Text = "Detected: " + string.Join(" · ", details);
                    parsePreviewText.Foreground = PageKit.Accent;
                    literalToggle.Content = "Keep literal";
                }
            }
            else
            {
                parsePreviewBar.Visibility = Visibility.Collapsed;
            }
            foreach (var (id, ring) in buttons)
                ring.Background = id == helper ? PageKit.AccentWash(0.14) : PageKit.Solid(Colors.Transparent);
            // Work-together and hand-off only make sense with a helper, so the radio row is hidden
            // for "You".
            mode.Visibility = helper != null ? Visibility.Visible : Visibility.Collapsed;
            if (helper != null)
                give.Content = TasksCopy.GiveTo(PageKit.BotName(helper));

            // Explicit choices beat parsed values, even a null one, and priority falls back to 0.
            // Tags put the manual ones first, drop case-insensitive duplicates and cap the rest.
            // For example, manual ["Work"] with parsed ["work","home"] gives ["Work","home"].
            var effectiveDue = dueExplicitlySet ? manualDue : quickRead.Due;
            var effectiveHasTime = dueExplicitlySet ? manualDueHasTime : quickRead.HasTime;
            var effectiveRepeat = repeatExplicitlySet ? manualRepeat : quickRead.RepeatRule;
            var effectivePriority = manualPriority ?? quickRead.Priority ?? 0;
            var effectiveTags = manualTags
                .Concat(quickRead.Tags)
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .Take(MaxTags)
                .ToList();

            dateButton.Content = effectiveDue is DateTimeOffset due
                ? TodoWords.NewTaskDue(due, effectiveHasTime, now, zone)
                : "No date";
            var today = new MenuFlyout();
            // The presets add whole days to this refresh's now and mark the date as having no
            // time, so only the day counts.
            today.Items.Add(Item("Today", () => { manualDue = now; manualDueHasTime = false; dueExplicitlySet = true; }));
            today.Items.Add(Item("Tomorrow", () => { manualDue = now.AddDays(1); manualDueHasTime = false; dueExplicitlySet = true; }));
            today.Items.Add(Item("Next Week", () => { manualDue = now.AddDays(7); manualDueHasTime = false; dueExplicitlySet = true; }));
            // Opens the picker, anchored at the button, with the current effective due and time
            // state.
            today.Items.Add(Item("Choose Date & Time…", () => PickDate(dateButton, effectiveDue, effectiveHasTime, allowTime: true,
                (dt, ht) => { manualDue = dt; manualDueHasTime = ht; dueExplicitlySet = true; })));
            // "No Due Date" is offered only when a date exists. It stores null with the explicit
            // flag set, so the parser stops finding a date in the title.
            if (effectiveDue != null)
            {
                today.Items.Add(new MenuFlyoutSeparator());
                today.Items.Add(Item("No Due Date", () => { manualDue = null; manualDueHasTime = false; dueExplicitlySet = true; }));
            }
            dateButton.Flyout = today;

            // The start date is never parsed from the title and is set only through this menu.
            startButton.Content = startsDate is { } starts
                ? TodoWords.NewTaskDue(starts, false, now, zone)
                : "None";
            var starting = new MenuFlyout();
            starting.Items.Add(Item("Today", () => startsDate = now));
            starting.Items.Add(Item("Tomorrow", () => startsDate = now.AddDays(1)));
            starting.Items.Add(Item("Next Week", () => startsDate = now.AddDays(7)));
            starting.Items.Add(Item("Choose Date…", () => PickDate(startButton, startsDate, false, allowTime: false,
                (dt, _) => startsDate = dt)));
            if (startsDate != null)
            {
                starting.Items.Add(new MenuFlyoutSeparator());
                starting.Items.Add(Item("Clear Start Date", () => startsDate = null));
            }
            startButton.Flyout = starting;

            repeatRowHost.Visibility = HelperAllowed() ? Visibility.Visible : Visibility.Collapsed;
            repeatButton.Content = effectiveRepeat is null ? "Never" : TodoWords.RepeatLabel(effectiveRepeat);
            var rep = new MenuFlyout();
            void RepeatItem(string text, string repeatValue)
                => rep.Items.Add(Item(text, () => { manualRepeat = repeatValue; repeatExplicitlySet = true; }));
            // Standard rules are always listed, while the custom presets appear only when the
            // store supports them.
            foreach (var rule in TodoWords.RepeatRules)
                RepeatItem(TodoWords.RepeatLabel(rule), rule);
            if (store.CustomRepeatSupported)
            {
                rep.Items.Add(new MenuFlyoutSeparator());
                foreach (var preset in TodoWords.CustomRepeatPresets)
                    RepeatItem(TodoWords.RepeatLabel(preset), preset);
            }
            if (effectiveRepeat != null)
            {
                rep.Items.Add(new MenuFlyoutSeparator());
                // Stores an explicit null, which also stops repeat parsing from the title.
                rep.Items.Add(Item("Don’t Repeat", () => { manualRepeat = null; repeatExplicitlySet = true; }));
            }
            repeatButton.Flyout = rep;

            priorityButton.Content = effectivePriority > 0 ? TodoViews.PriorityWord(effectivePriority) : "None";
            var pri = new MenuFlyout();
            // Offers levels 1 to 3. "No Priority" stores 0 rather than null, so priority parsing
            // stays off afterwards.
            foreach (var level in new[] { 1, 2, 3 })
                pri.Items.Add(Item(TodoViews.PriorityWord(level), () => manualPriority = level));
            if (effectivePriority > 0 || manualPriority != null)
                pri.Items.Add(Item("No Priority", () => manualPriority = 0));
            priorityButton.Flyout = pri;

            // Shows the name of the matching section. When the list id matches no section, the
            // label reads "No List", but the id itself is kept.
            listButton.Content = list is { } lid && store.Sections.FirstOrDefault(x => x.Id == lid) is { } sec
                ? sec.Name : "No List";
            var secs = new MenuFlyout();
            secs.Items.Add(Item("No List", () => list = null));
            foreach (var s in store.Sections)
            {
                var sid = s.Id;
                secs.Items.Add(Item(s.Name, () => list = sid));
            }
            listButton.Flyout = secs;

            // The label shows the merged tags, parsed ones included, while the flyout only edits
            // manualTags.
            tagsButton.Content = effectiveTags.Count > 0 ? string.Join(", ", effectiveTags.Select(t => "#" + t)) : "Add tags";
            RefreshTagFlyout();

            // The assigned goal is found by id through FindGoal, so a preset goal shows its name
            // even when it is not among the active goals offered below. A milestone id the goal
            // lacks shows just the goal.
            var liveGoals = GoalViews.Groups(store.Goals).Active;
            var assignedGoal = goalId != null ? store.FindGoal(goalId) : null;
            var assignedMilestone = assignedGoal?.Milestone(milestoneId);
            goalButton.Content = assignedGoal == null ? "No Goal" :
                assignedMilestone != null ? assignedGoal.Shown + " · " + assignedMilestone.Title : assignedGoal.Shown;
            var goalFlyout = new MenuFlyout();
            goalFlyout.Items.Add(Item("No Goal", () => { goalId = null; milestoneId = null; }));
            // Goals with open milestones get a submenu, where done milestones are left out. Goals
            // without open milestones are a single item that clears the milestone.
            foreach (var gg in liveGoals)
            {
                var open = gg.Milestones.Where(m => !m.Done).ToList();
                if (open.Count > 0)
                {
                    var sub = new MenuFlyoutSubItem { Text = gg.Shown };
                    sub.Items.Add(Item("No Milestone", () => { goalId = gg.Id; milestoneId = null; }));
                    foreach (var m in open) sub.Items.Add(Item(m.Title, () => { goalId = gg.Id; milestoneId = m.Id; }));
                    goalFlyout.Items.Add(sub);
                }
                else
                    goalFlyout.Items.Add(Item(gg.Shown, () => { goalId = gg.Id; milestoneId = null; }));
            }
            goalButton.Flyout = goalFlyout;

            // Keep the success / failure beacon until the next intentional add
            // or real edit; layout refresh must not erase the result.
            if (status.Tag as string is not ("added" or "failed"))
            {
                // Empty for "You". Otherwise the note depends on whether the task is handed off or
                // shared.
                status.Text = helper == null ? "" :
                    alone ? TasksCopy.StartsRightAway(PageKit.BotName(helper)) : TodoWords.NewTaskHelpNote(PageKit.BotName(helper));
                status.Foreground = PageKit.Secondary;
            }
        }

        // Wraps every menu action so each pick is followed by a full Refresh.
        MenuFlyoutItem Item(string text, Action run)
        {
            var item = new MenuFlyoutItem { Text = text };
            item.Click += (_, _) => { run(); Refresh(); };
            return item;
        }
        // Builds a new tag flyout on each Refresh. The known tags come from all existing tasks,
        // and the header shows only the manual count against the cap.
        void RefreshTagFlyout()
        {
            var allKnown = Taltedex.Core.Tasks.TodoViews.AllTags(store.Tasks);
            var tagFlyout = new Flyout();
            var flyoutBlock = new StackPanel { Spacing = 8, Width = 320 };
            var input = new TextBox { PlaceholderText = "Add tag (Enter or comma)" };
            AutomationProperties.SetName(input, "Add tag");
            var wrap = new TaskWrapPanel { HorizontalSpacing = 6, VerticalSpacing = 6 };
            input.TextChanged += (_, _) =>
            {
                // A comma commits at once, so typing or pasting "a, b" adds both tags. Any other
                // text only filters the chips.
                if (input.Text.Contains(','))
                    CommitTags(allKnown, input, wrap);
                else
                    BuildTagWrap(allKnown, input, wrap);
            };
            input.KeyDown += (_, e) => { if (e.Key == Input.VirtualKey.Enter) { e.Handled = true; CommitTags(allKnown, input, wrap); } };
            flyoutBlock.Children.Add(PageKit.Text($"Tags ({manualTags.Count}/{MaxTags})", 12, true, PageKit.Secondary));
            flyoutBlock.Children.Add(input);
            flyoutBlock.Children.Add(new ScrollViewer { Content = wrap, MaxHeight = 180, VerticalScrollBarVisibility = ScrollBarVisibility.Auto });
            BuildTagWrap(allKnown, input, wrap);
            tagFlyout.Content = flyoutBlock;
            tagsButton.Flyout = tagFlyout;
        }

        // Shows a date flyout and hands the picked value to apply. Without an existing value it
        // starts from tomorrow, and the time picker shows 9:00 unless the existing value carries a
        // time.
        void PickDate(FrameworkElement anchor, DateTimeOffset? existing, bool existingHasTime, bool allowTime,
            Action<DateTimeOffset, bool> apply)
        {
            var initial = existing ?? DateTimeOffset.Now.AddDays(1);
            var datePicker = new CalendarDatePicker
            {
                Date = initial,
                HorizontalAlignment = HorizontalAlignment.Stretch
            };
            var timeCheck = new CheckBox { Content = "Include time", IsChecked = existingHasTime };
            var timePicker = new TimePicker
            {
                Time = existingHasTime ? TimeZoneInfo.ConvertTime(initial, zone).TimeOfDay : new TimeSpan(9, 0, 0),
                IsEnabled = existingHasTime
            };
            timeCheck.Checked += (_, _) => timePicker.IsEnabled = true;
            timeCheck.Unchecked += (_, _) => timePicker.IsEnabled = false;
            var flyout = new Flyout();
            var panel = new StackPanel { Spacing = 8, Width = 280 };
            panel.Children.Add(datePicker);
            if (allowTime) { panel.Children.Add(timeCheck); panel.Children.Add(timePicker); }
            var set = PageKit.Push("Set", () =>
            {
                if (datePicker.Date is DateTimeOffset d)
                {
                    // Taking the date part drops the picker's time and offset. The offset is then
                    // derived from zone for that exact wall time, so a date past a daylight-saving
                    // change gets that day's offset rather than today's.
                    var local = d.Date; // wall clock
                    var useTime = allowTime && timeCheck.IsChecked == true;
                    var dt = useTime ? local + timePicker.Time : local;
                    // Apply runs before Refresh so the labels show the new value. The flyout hides
                    // even when no date was chosen.
                    apply(new DateTimeOffset(dt, zone.GetUtcOffset(dt)), useTime);
                    Refresh();
                }
                flyout.Hide();
            }, true);
            set.HorizontalAlignment = HorizontalAlignment.Right;
            panel.Children.Add(set);
            flyout.Content = panel;
            flyout.ShowAt(anchor);
        }

        // Redraws the chips. Manual tags are merged in so a newly typed tag appears, and the
        // filter is a case-insensitive substring with any leading "#" stripped. Once the cap is
        // reached, only chips already applied stay enabled, so they can still be removed.
        void BuildTagWrap(List<string> allKnown, TextBox input, TaskWrapPanel wrap)
        {
            wrap.Children.Clear();
            var known = allKnown.Concat(manualTags).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
            string filter = input.Text.Trim().TrimStart('#').ToLowerInvariant();
            foreach (var tag in known.Where(x => filter.Length == 0 || x.ToLowerInvariant().Contains(filter)))
            {
                bool applied = manualTags.Any(x => string.Equals(x, tag, StringComparison.OrdinalIgnoreCase));
                var chip = new Button
                {
                    Content = (applied ? "✓ #" : "#") + tag,
                    Padding = new Thickness(8, 3, 8, 4),
                    CornerRadius = new CornerRadius(12),
                    Background = applied ? PageKit.Brush("AccentFillColorDefaultBrush")
                                         : PageKit.Brush("ControlFillColorDefaultBrush"),
                    Foreground = applied ? PageKit.Brush("TextOnAccentFillColorPrimaryBrush")
                                         : PageKit.Brush("TextFillColorPrimaryBrush"),
                    IsEnabled = applied || manualTags.Count < MaxTags
                };
                chip.Click += (_, _) =>
                {
                    // Toggles the tag case-insensitively, re-checking the cap in case the chip was
                    // enabled before the list filled.
                    int i = manualTags.FindIndex(x => string.Equals(x, tag, StringComparison.OrdinalIgnoreCase));
                    if (i >= 0) manualTags.RemoveAt(i);
                    else if (manualTags.Count < MaxTags) manualTags.Add(tag);
                    BuildTagWrap(allKnown, input, wrap);
                    Refresh();
                };
                wrap.Children.Add(chip);
            }
        }
        // Adds tags split from the input, skipping case-insensitive duplicates and stopping at the
        // cap. Clearing the input also fires TextChanged, which redraws the chips unfiltered.
        void CommitTags(List<string> allKnown, TextBox input, TaskWrapPanel wrap)
        {
            foreach (var t in Taltedex.Core.Tasks.TodoViews.TagsFrom(input.Text))
            {
                if (manualTags.Count >= MaxTags) break;
                if (!manualTags.Contains(t, StringComparer.OrdinalIgnoreCase))
                    manualTags.Add(t);
            }
            input.Text = "";
            BuildTagWrap(allKnown, input, wrap);
            Refresh();
        }

        // The first Refresh fills every label before the dialog is shown.
        Refresh();

        // Add stays disabled until the title has non-blank text, and "Done" is the close button.
        dialog = new ContentDialog
        {
            Title = "New Task",
            Content = new ScrollViewer { Content = form, MaxHeight = 600, VerticalScrollBarVisibility = ScrollBarVisibility.Auto },
            PrimaryButtonText = "Add",
            CloseButtonText = "Done",
            DefaultButton = ContentDialogButton.Primary,
            IsPrimaryButtonEnabled = false,
        };
        // Only title edits refresh, because only the title is parsed. Notes edits just collapse
        // the discard bar.
        title.TextChanged += (_, _) =>
        {
            dialog.IsPrimaryButtonEnabled = title.Text.Trim().Length > 0;
            discardBar.Visibility = Visibility.Collapsed;
            Refresh();
        };
        notes.TextChanged += (_, _) => discardBar.Visibility = Visibility.Collapsed;
        // The close goes ahead for Add, after Discard, or when the title and notes are both blank
        // or whitespace. Otherwise it is cancelled and the discard bar appears.
        dialog.Closing += (_, e) =>
        {
            if (e.Result == ContentDialogResult.Primary || allowDiscard) return;
            var dirty = title.Text.Trim().Length > 0 || notes.Text.Trim().Length > 0;
            if (!dirty) return;
            e.Cancel = true;
            discardBar.Visibility = Visibility.Visible;
        };
        dialog.PrimaryButtonClick += async (_, e) =>
        {
            // The deferral keeps the dialog waiting while the add is awaited. Disabling Add and
            // hit testing blocks a second submit, and the finally block always restores input and
            // completes the deferral.
            var deferral = e.GetDeferral();
            dialog.IsPrimaryButtonEnabled = false;
            form.IsHitTestVisible = false;
            try
            {
                var now = DateTimeOffset.Now;
                // Re-parses with a fresh clock and the same flags as Refresh, so the saved values
                // match the preview at the moment of submit.
                var quickRead = TodoQuickParse.Read(
                    title.Text,
                    now,
                    zone,
                    detectDate: !dueExplicitlySet,
                    detectTime: false,
                    detectFields: store.FieldsSupported,
                    detectRepeat: !repeatExplicitlySet && HelperAllowed(),
                    detectPriority: manualPriority == null && store.FieldsSupported,
                    explicitModeOnly: keepLiteral);
                var who = helper == null ? TodoWho.Me : alone ? TodoWho.Bot : TodoWho.Together;
                // Falls back to the raw trimmed title when the parsed title comes back empty.
                var titleText = keepLiteral ? title.Text.Trim() : quickRead.Title.Length > 0 ? quickRead.Title : title.Text.Trim();
                var effectiveDue = dueExplicitlySet ? manualDue : quickRead.Due;
                var effectiveHasTime = dueExplicitlySet ? manualDueHasTime : quickRead.HasTime;
                var effectiveRepeat = repeatExplicitlySet ? manualRepeat : quickRead.RepeatRule;
                var effectivePriority = manualPriority ?? quickRead.Priority ?? 0;
                var effectiveTags = manualTags
                    .Concat(quickRead.Tags)
                    .Distinct(StringComparer.OrdinalIgnoreCase)
                    .Take(MaxTags)
                    .ToList();
                // Goal and milestone are sent only when the store supports goals.
                var body = TodoWire.NewTask(titleText, who, helper,
                    effectiveDue is DateTimeOffset due ? TodoDates.Wire(due, effectiveHasTime, zone) : null,
                    effectiveRepeat,
                    false, notes.Text.Trim(), null, "app",
                    store.FieldsSupported,
                    store.GoalsSupported ? goalId : null,
                    store.GoalsSupported ? milestoneId : null);
                // Priority, tags and start date are added only when fields are supported, and a
                // priority of 0 is left out.
                if (store.FieldsSupported)
                {
                    if (effectivePriority > 0) body["priority"] = effectivePriority;
                    if (effectiveTags.Count > 0)
                        body["tags"] = new JsonArray(effectiveTags.Select(t => (JsonNode)t).ToArray());
                    if (startsDate is DateTimeOffset starts)
                        body["starts"] = TodoDates.Wire(starts, false, zone);
                }
                if (list != null) body["section"] = list;

                // A null result means the add failed, and the store's AddFailure text is preferred
                // when present.
                var created_ = await store.AddAsync(body, true);
                if (created_ == null)
                {
                    // The draft stays put and the reason stays visible,
                    // beside the action that failed.
                    e.Cancel = true;
                    // The "failed" tag keeps later Refresh calls from overwriting the message. The
                    // status also takes a failure automation id.
                    status.Tag = "failed";
                    status.Text = store.AddFailure ?? "Check your connection, then try again.";
                    status.Foreground = PageKit.Critical;
                    dialog.IsPrimaryButtonEnabled = true;
                    AutomationProperties.SetAutomationId(status, "tasks.new.failure");
                    return;
                }
                // Decided from the returned task. After a self-owned add, the draft resets to its
                // opening state, but helper, mode, list and goal stay for the next task. Clearing
                // the title also disables Add through its TextChanged handler.
                if (created_.Helper == null)
                {
                    // Self-owned adds keep the dialog open for batching.
                    e.Cancel = true;
                    created(created_);
                    title.Text = "";
                    notes.Text = "";
                    manualDue = startDay;
                    manualDueHasTime = false;
                    dueExplicitlySet = startDay != null;
                    startsDate = null;
                    manualRepeat = null;
                    repeatExplicitlySet = false;
                    manualPriority = null;
                    manualTags.Clear();
                    keepLiteral = false;
                    status.Tag = "added";
                    status.Text = "✓ " + TasksCopy.Added(created_.Title);
                    status.Foreground = PageKit.Secondary;
                    Refresh();
                    title.Focus(FocusState.Programmatic);
                }
                else
                {
                    // A task with a helper lets the dialog close with the Primary result.
                    allowDiscard = true;
                    created(created_);
                }
            }
            catch (Exception ex)
            {
                e.Cancel = true;
                AppLog.Error("tasks", ex);
                status.Tag = "failed";
                status.Text = "Check your connection, then try again.";
                status.Foreground = PageKit.Critical;
                dialog.IsPrimaryButtonEnabled = true;
            }
            finally
            {
                form.IsHitTestVisible = true;
                deferral.Complete();
            }
        };
        // Focus waits for Loaded because the box cannot take focus before it is in the visual
        // tree.
        title.Loaded += (_, _) => title.Focus(FocusState.Programmatic); // Ready to type

        await PageKit.ShowAsync(root, dialog);
    }

    /// <summary>
    /// Lays out a label in a stretching column with the control right-aligned in an auto-width
    /// column.
    /// </summary>
    static FrameworkElement Row(string label, FrameworkElement control)
    {
        var g = new Grid { ColumnSpacing = 12 };
        g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        g.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        var l = PageKit.Text(label, 14);
        l.VerticalAlignment = VerticalAlignment.Center;
        g.Children.Add(l);
        Grid.SetColumn(control, 1);
        g.Children.Add(control);
        return g;
    }
}
