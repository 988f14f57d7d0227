/*
 * Builds the two Kanban dialogs: a read-only guide to the task statuses, and a New Task form that
 * adds a task to a KanbanStore. The form's choices are mirrored into a KanbanNewTaskDraft, which
 * owns the rules for when Add is enabled, whether closing may proceed, and the actual add. The
 * form is shown in a loop of fresh ContentDialog instances that reuse one set of controls. The
 * loop hides the dialog to run a second prompt, either a custom priority or a discard question,
 * and then reopens it. Local variables captured by the event handlers carry state between passes.
 */
using IxdaZo.Core;
using Taltedex.Core.Kanban;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Windows.Foundation;
using C = Microsoft.UI.Colors;

namespace IxdaZo.Features.Kanban;

internal static class KanbanDialogs
{
    /// <summary>Explains the statuses.</summary>
    public static async Task ShowAboutAsync(XamlRoot root)
    {
        // The fixed 440 width makes the wrapping text lines wrap at a stable width inside the
        // dialog.
        var panel = new StackPanel { Spacing = 12, Width = 440 };
        panel.Children.Add(PageKit.Text("You don’t run the tasks; your bots do. Put a task in Ready with someone assigned and that bot picks it up within a minute.", 14, false, null, true));

        var rows = new StackPanel { Spacing = 8 };
        // Each status in StatusOrder gets one row, in that order, so the guide lists statuses in
        // the same sequence as the board model.
        foreach (var status in Taltedex.Core.Kanban.KanbanModel.StatusOrder)
        {
            // Two columns: an auto-width column for the colored dot and a star column for the
            // label and help text, so long help text wraps beside the dot.
            var row = new Grid { ColumnSpacing = 10 };
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            var dot = PageKit.Dot(PageKit.Tone(status), 8);
            dot.VerticalAlignment = VerticalAlignment.Top;
            // The top margin of 6 nudges the 8-pixel dot down to line up with the first line of
            // the 14-point label rather than the top of the block.
            dot.Margin = new Thickness(0, 6, 0, 0);
            row.Children.Add(dot);
            var text = new StackPanel { Spacing = 2 };
            text.Children.Add(PageKit.Text(Taltedex.Core.Kanban.KanbanModel.Label(status), 14, true, null, true));
            text.Children.Add(PageKit.Text(Taltedex.Core.Kanban.KanbanModel.Help(status), 13, false, PageKit.Secondary, true));
            Grid.SetColumn(text, 1);
            row.Children.Add(text);
            rows.Children.Add(row);
        }
        panel.Children.Add(PageKit.Card(rows, 12));
        panel.Children.Add(PageKit.Text("Right‑click a task for Move To, Assign To and Delete.", 13, false, PageKit.Secondary, true));
        // The ScrollViewer caps the content at 520 pixels, so the dialog can still fit if the
        // status list or help text grows.
        await PageKit.ShowAsync(root, new ContentDialog
        {
            Title = "How Kanban Works",
            Content = new ScrollViewer { Content = panel, MaxHeight = 520 },
            CloseButtonText = "Done",
            DefaultButton = ContentDialogButton.Close
        });
    }

    /// <summary>
    /// Asks for a new task and adds it to the board. The draft stays alive while
    /// the dialog is reopened for another priority or a discard question.
    /// </summary>
    public static async Task NewTaskAsync(
        XamlRoot root,
        KanbanStore store,
        Action<string> created,
        string startIn = "triage")
    {
        // The draft starts from the store's slug, its resolved default assignee and the requested
        // starting column; every control below writes into it.
        var draft = new KanbanNewTaskDraft(store.Slug, store.ResolvedDefault, startIn);
        var title = new TextBox { PlaceholderText = "What needs doing?" };
        AutomationProperties.SetAutomationId(title, "kanban.new.title");
        var details = new TextBox { PlaceholderText = "Details (optional)", AcceptsReturn = true, TextWrapping = TextWrapping.Wrap, MinHeight = 64, MaxHeight = 160 };
        var failure = PageKit.Text("", 13, false, PageKit.Critical, true);
        failure.Visibility = Visibility.Collapsed;
        AutomationProperties.SetAutomationId(failure, "kanban.new.failure");

        var seen = new HashSet<string>();
        // The candidates are the default assignee first, then each profile name; empty names are
        // dropped and HashSet.Add removes repeats. For example, a default of "alpha" and profiles
        // "alpha", "beta" and "" give "alpha", "beta".
        var people = new[] { store.ResolvedDefault }.Concat(store.Profiles.Select(p => p.Name))
            .Where(n => n.Length > 0 && seen.Add(n)).ToList();
        // The trailing empty string becomes the "No One Yet" tile; an empty assignee means the
        // task waits unassigned.
        people.Add("");

        string who = draft.Who;
        var whoFooter = PageKit.Text("The task waits until you assign it.", 12, false, PageKit.Secondary, true);
        var tiles = new VariableSizedWrapGrid { Orientation = Orientation.Horizontal, ItemWidth = 84, ItemHeight = 84 };
        var tileBorders = new List<(string Name, Border Tile)>();
        // Highlights only the tile whose name equals the current choice. It shows the "waits until
        // you assign it" footer only while that choice is empty.
        void RefreshWho()
        {
            foreach (var item in tileBorders)
                item.Tile.Background = item.Name == who ? PageKit.AccentWash(0.14) : PageKit.Solid(C.Transparent);
            whoFooter.Visibility = who.Length == 0 ? Visibility.Visible : Visibility.Collapsed;
        }
        foreach (var person in people)
        {
            // The click handler below captures this per-tile copy, so each button assigns its own
            // name.
            var p = person;
            var tile = new StackPanel { Spacing = 6, HorizontalAlignment = HorizontalAlignment.Center };
            var tileFace = PageKit.Face(p.Length == 0 ? null : p, 40);
            tileFace.HorizontalAlignment = HorizontalAlignment.Center;
            tile.Children.Add(tileFace);
            var tileName = PageKit.Text(p.Length == 0 ? "No One Yet" : PageKit.BotName(p), 12, false, PageKit.Secondary, true);
            tileName.TextAlignment = TextAlignment.Center;
            tileName.MaxLines = 2;
            tile.Children.Add(tileName);
            var tileBorder = new Border { Child = tile, Padding = new Thickness(4, 6, 4, 4), CornerRadius = new CornerRadius(14), Margin = new Thickness(2) };
            var button = new Button { Content = tileBorder, Padding = new Thickness(0), Style = PageKit.Style("QuietButtonStyle") };
            AutomationProperties.SetName(button, p.Length == 0 ? "No One Yet" : PageKit.BotName(p));
            // Automation IDs embed the raw name, for example "kanban.new.who.beta", so UI tests
            // can pick a specific bot.
            AutomationProperties.SetAutomationId(button, p.Length == 0 ? "kanban.new.nobody" : "kanban.new.who." + p);
            // Updates both the local copy used for highlighting and the draft, then repaints all
            // tiles.
            button.Click += (_, _) => { who = draft.Who = p; RefreshWho(); };
            tileBorders.Add((p, tileBorder));
            tiles.Children.Add(button);
        }
        // Runs once before any click so the draft's initial assignee is highlighted from the
        // start.
        RefreshWho();

        string start = draft.Start;
        var startHelp = PageKit.Text(Taltedex.Core.Kanban.KanbanModel.Help(start), 12, false, PageKit.Secondary, true);
        var triageRadio = new RadioButton { Content = "Triage", GroupName = "start", IsChecked = start == "triage" };
        var readyRadio = new RadioButton { Content = "Ready", GroupName = "start", IsChecked = start == "ready" };
        // Each radio updates the draft's start column and swaps the help text to describe the
        // newly chosen status.
        triageRadio.Checked += (_, _) => { start = draft.Start = "triage"; startHelp.Text = Taltedex.Core.Kanban.KanbanModel.Help(start); };
        readyRadio.Checked += (_, _) => { start = draft.Start = "ready"; startHelp.Text = Taltedex.Core.Kanban.KanbanModel.Help(start); };
        var startRow = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 16 };
        startRow.Children.Add(triageRadio);
        startRow.Children.Add(readyRadio);
        AutomationProperties.SetAutomationId(startRow, "kanban.new.start");

        int priority = draft.Priority;
        bool pendingOther = false;
        ContentDialog? dialogRef = null;
        DropDownButton priorityButton = new DropDownButton { Content = "None" };
        AutomationProperties.SetAutomationId(priorityButton, "kanban.new.priority");
        // Rebuilds the whole flyout on every change, because the current value is merged into the
        // preset list. With priority 7, the items are None, 1, 2, 3, 5, 7, 10, and 7 is checked.
        void RefreshPriority()
        {
            var flyout = new MenuFlyout();
            foreach (var n in new[] { 0, 1, 2, 3, 5, 10, priority }.Distinct().OrderBy(x => x))
            {
                var v = n;
                var item = new RadioMenuFlyoutItem
                {
                    Text = v == 0 ? "None" : v.ToString(),
                    IsChecked = v == priority,
                    GroupName = "p"
                };
                // Picking a preset stores it in the draft, relabels the button (0 shows as "None")
                // and rebuilds the menu so the check mark moves.
                item.Click += (_, _) => { priority = draft.Priority = v; ((Button)priorityButton).Content = v == 0 ? "None" : v.ToString(); RefreshPriority(); };
                flyout.Items.Add(item);
            }
            flyout.Items.Add(new MenuFlyoutSeparator());
            var other = new MenuFlyoutItem { Text = "Other Number…" };
            // A number can't be typed inside the open dialog, so this flags the request and hides
            // the dialog. The loop after ShowAsync then runs the number prompt and reopens the
            // form.
            other.Click += (_, _) => { pendingOther = true; dialogRef?.Hide(); };
            flyout.Items.Add(other);
            ((Button)priorityButton).Flyout = flyout;
        }
        RefreshPriority();

        var skills = new TextBox { PlaceholderText = "translation, github", Width = 220 };
        AutomationProperties.SetAutomationId(skills, "kanban.new.skills");
        AutomationProperties.SetAutomationId(details, "kanban.new.details");
        var goal = new ToggleSwitch { Header = "Goal Mode" };
        goal.Toggled += (_, _) => draft.GoalMode = goal.IsOn;
        title.TextChanged += (_, _) => draft.Title = title.Text;
        details.TextChanged += (_, _) => draft.Details = details.Text;
        skills.TextChanged += (_, _) => draft.Skills = skills.Text;

        // Remembers the last focused text box so focus and selection can be put back after the
        // dialog is hidden and reopened.
        TextBox lastField = title;
        int caret = 0;
        int selected = 0;
        // Only these three boxes are tracked; focus on other controls leaves lastField unchanged.
        foreach (var box in new[] { title, details, skills })
            box.GotFocus += (_, _) => lastField = box;

        var more = new Expander
        {
            Header = "More Options",
            Content = new StackPanel
            {
                Spacing = 10,
                Children =
                {
                    Labeled("Priority", priorityButton, "Higher goes first."),
                    Labeled("Skills", skills, "Skills the bot loads for this task, separated by commas."),
                    new StackPanel
                    {
                        Spacing = 2,
                        Children =
                        {
                            goal,
                            PageKit.Text("The bot keeps working until a judge agrees the task is done.", 12, false, PageKit.Secondary, true)
                        }
                    },
                    PageKit.Text("The task uses this board’s workspace and the bot’s own model. Change those on the desktop board.", 12, false, PageKit.Secondary, true)
                }
            },
            HorizontalAlignment = HorizontalAlignment.Stretch,
            HorizontalContentAlignment = HorizontalAlignment.Stretch
        };

        var form = new StackPanel { Spacing = 8, Width = 460 };
        form.Children.Add(failure);
        form.Children.Add(title);
        form.Children.Add(details);
        form.Children.Add(PageKit.Header("Who Does It"));
        form.Children.Add(tiles);
        form.Children.Add(whoFooter);
        form.Children.Add(PageKit.Header("Start In"));
        form.Children.Add(startRow);
        form.Children.Add(startHelp);
        form.Children.Add(more);

        // Set only after AddAsync reports success; it ends the loop and lets the closing handler
        // skip the draft's checks.
        bool added = false;
        bool askDiscard = false;

        TypedEventHandler<ContentDialog, ContentDialogClosingEventArgs> closing = (d, e) =>
        {
            // A successful Add must close unconditionally. Otherwise the draft could ask about
            // discarding a task that was just saved.
            if (e.Result == ContentDialogResult.Primary && added) return;
            // The draft decides by close reason: a hide for the Other Number prompt is reported
            // differently from an ordinary close.
            switch (draft.Close(pendingOther ? KanbanNewTaskDraft.CloseReason.OtherPriority : KanbanNewTaskDraft.CloseReason.Pointer))
            {
                case KanbanNewTaskDraft.CloseDecision.Allow: break;
                case KanbanNewTaskDraft.CloseDecision.AskBeforeDiscarding:
                    {
                        askDiscard = true;
                        break;
                    }
                case KanbanNewTaskDraft.CloseDecision.Stay:
                    // Stay keeps the dialog open and drops any pending priority request, so the
                    // loop won't run the prompt later.
                    e.Cancel = true;
                    pendingOther = false;
                    return;
            }
            (var b, var s) = (lastField.SelectionStart, lastField.SelectionLength);
            selected = s;
            caret = b;
        };

        TypedEventHandler<ContentDialog, ContentDialogOpenedEventArgs> opened = (d, e) =>
        {
            lastField.Focus(FocusState.Programmatic);
            // The bounds check keeps Select within the current text of the box.
            if (caret + selected <= lastField.Text.Length) lastField.Select(caret, selected);
        };

        // Each pass builds a new dialog around the same form. It repeats after the priority prompt
        // or a declined discard, and it exits after a successful add, a confirmed discard or a
        // plain close.
        while (true)
        {
            // A new ScrollViewer is needed each pass because the form was detached from the
            // previous one.
            var fields = new ScrollViewer { Content = form, MaxHeight = 560 };
            var dialog = new ContentDialog
            {
                Title = "New Task", Content = fields,
                PrimaryButtonText = "Add", CloseButtonText = "Cancel",
                DefaultButton = ContentDialogButton.Primary,
                IsPrimaryButtonEnabled = draft.CanAdd
            };
            dialogRef = dialog;
            AutomationProperties.SetAutomationId(dialog, "kanban.new");

            // Add is enabled only while the draft says it can be added. This title handler is
            // attached per dialog and removed after it closes, so a stale dialog is never updated.
            void SyncAdd() => dialog.IsPrimaryButtonEnabled = draft.CanAdd;
            TextChangedEventHandler syncAdd = (_, _) => SyncAdd();
            title.TextChanged += syncAdd;

            dialog.PrimaryButtonClick += async (d, e) =>
            {
                // The deferral keeps the dialog waiting on the async add. It is completed on every
                // path, including the early return.
                var defer = e.GetDeferral();
                if (!draft.CanAdd)
                {
                    e.Cancel = true;
                    defer.Complete();
                    return;
                }
                // The fields and the Add button are disabled during the await, so the form can't
                // be edited and Add can't be pressed twice.
                dialog.IsPrimaryButtonEnabled = false;
                fields.IsEnabled = false;
                failure.Visibility = Visibility.Collapsed;
                try
                {
                    var (result, id) = await draft.AddAsync(store);
                    if (result == KanbanNewTaskDraft.AddResult.Added)
                    {
                        added = true;
                        created(id);
                    }
                    else
                    {
                        // A failed add cancels the close so the user can correct the form. The
                        // reason is shown above the title only when the draft recorded one.
                        e.Cancel = true;
                        if (draft.Failure is { } why)
                        {
                            failure.Text = KanbanCopy.CouldNotAdd(why);
                            failure.Visibility = Visibility.Visible;
                        }
                    }
                }
                finally
                {
                    // Runs after success or failure, so the form is usable again and Add reflects
                    // the draft's current state.
                    fields.IsEnabled = true;
                    dialog.IsPrimaryButtonEnabled = draft.CanAdd;
                    defer.Complete();
                }
            };

            dialog.Closing += closing;

            dialog.Opened += opened;

            await PageKit.ShowAsync(root, dialog);
            title.TextChanged -= syncAdd;
            // Detach the form so the next dialog can host it.
            if (dialog.Content is ScrollViewer returned) returned.Content = null;
            // Clearing both the inner and outer content frees the form to be parented by the next
            // dialog; reusing an attached element would fail.
            dialog.Content = null;

            if (added) return;
            if (pendingOther)
            {
                pendingOther = false;
                // The prompt is prefilled with the current priority.
                var text = await PageKit.PromptAsync(root, "Priority", "Higher numbers are picked up first.", priority.ToString(), "Set", "0");
                // Only a non-negative integer, after trimming, is accepted. Any other input, or a
                // cancelled prompt, leaves the priority unchanged, and the form reopens either
                // way.
                if (int.TryParse(text?.Trim(), out var n) && n >= 0)
                {
                    priority = draft.Priority = n;
                    ((Button)priorityButton).Content = n == 0 ? "None" : n.ToString();
                    RefreshPriority();
                }
                continue;
            }
            if (askDiscard)
            {
                askDiscard = false;
                // The draft gets the user's answer. If it confirms the discard, the loop ends;
                // otherwise the form reopens with its contents intact.
                if (draft.ConfirmDiscard(await AskToDiscardAsync(root))) break;
                continue;
            }
            break;
        }
    }

    /// <summary>
    /// Returns true only for the Discard Changes button. Close is the default button, so pressing
    /// Enter keeps editing.
    /// </summary>
    private static async Task<bool> AskToDiscardAsync(XamlRoot root)
    {
        var dialog = new ContentDialog
        {
            Title = "Discard Changes?", PrimaryButtonText = "Discard Changes",
            CloseButtonText = "Keep Editing", DefaultButton = ContentDialogButton.Close
        };
        AutomationProperties.SetAutomationId(dialog, "kanban.new.discard");
        return await PageKit.ShowAsync(root, dialog) == ContentDialogResult.Primary;
    }

    /// <summary>
    /// Lays out a label on the left (star column) with its control pushed to the right (auto
    /// column), and puts a smaller secondary help line beneath them.
    /// </summary>
    private static FrameworkElement Labeled(string label, FrameworkElement control, string help)
    {
        var row = new Grid { ColumnSpacing = 12 };
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        var name = PageKit.Text(label, 14, false, null, true);
        name.VerticalAlignment = VerticalAlignment.Center;
        row.Children.Add(name);
        Grid.SetColumn(control, 1);
        row.Children.Add(control);
        return new StackPanel { Spacing = 2, Children = { row, PageKit.Text(help, 12, false, PageKit.Secondary, true) } };
    }
}
