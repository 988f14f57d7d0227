/*
 * Builds and shows the Kanban modal dialogs: a status guide, a new-task form, and board rename and
 * delete prompts. Each one builds its controls, awaits PageKit.ShowAsync, and hands back only its
 * result. The new-task form writes every edit into a KanbanNewTaskDraft, which decides whether Add
 * is enabled, performs the add, and rules on closing. Its single set of controls is reused across
 * a loop of fresh ContentDialog instances. That loop lets the form close for a custom priority
 * prompt or a discard question and then reopen with every edit, the focused field and the
 * selection intact.
 */
using IxdaZo.Services;
using Taltedex.Core.Kanban;
using Microsoft.UI;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Shapes;
using Windows.Foundation;
using System.Linq;
namespace IxdaZo.Features.Kanban;

/// <summary>The modal dialogs Kanban shows over its own content — a guide, a new task, and a board's
/// name or deletion. Stateless: every dialog reads what it needs and hands its result back, so Kanban
/// itself holds no leftover dialog state.</summary>
internal static class KanbanDialogs
{
    /// <summary>A short description of every status, pulled from the core so this stays in step with
    /// what those statuses mean.</summary>
    public static async Task ShowAboutAsync(XamlRoot root)
    {
        // The width is fixed so the rows wrap the same way every time; the ScrollViewer built
        // below caps the height at 520 and scrolls the rest.
        var list = new StackPanel { Spacing = 12, Width = 440 };
        list.Children.Add(PageKit.Text(
            "You don’t run the tasks; your bots do. Put a task in Ready with someone assigned and that bot picks it up within a minute.",
            14));

        var guide = new StackPanel { Spacing = 8 };
        // Builds one row per status in the core's order: a tone-coloured dot, the label with an
        // icon for locked statuses, and the status help text underneath.
        foreach (var status in KanbanModel.StatusOrder)
        {
            var row = new Grid { ColumnSpacing = 10 };
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            var dot = PageKit.Dot(PageKit.Tone(status), 8);
            dot.VerticalAlignment = VerticalAlignment.Top;
            // The top margin pushes the 8-pixel dot down beside the first line of the label rather
            // than the top edge of the row.
            dot.Margin = new Thickness(0, 6, 0, 0);
            row.Children.Add(dot);
            var text = new StackPanel { Spacing = 2 };
            var name = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 };
            name.Children.Add(PageKit.Text(KanbanModel.Label(status), 14, bold: true));
            if (KanbanModel.IsLocked(status))
            {
                name.Children.Add(new FontIcon
                {
                    Glyph = "\uE72E", FontSize = 10, Foreground = PageKit.Tertiary,
                    VerticalAlignment = VerticalAlignment.Center,
                });
            }
            text.Children.Add(name);
            text.Children.Add(PageKit.Text(KanbanModel.Help(status), 13, color: PageKit.Secondary));
            // The text goes in the star column, so it takes whatever width the auto-sized dot
            // leaves.
            Grid.SetColumn(text, 1);
            row.Children.Add(text);
            guide.Children.Add(row);
        }
        list.Children.Add(PageKit.Card(guide));

        list.Children.Add(PageKit.Text("Right‑click a task for Move To, Assign To and Delete.",
            13, color: PageKit.Secondary));

        await PageKit.ShowAsync(root, new ContentDialog
        {
            Title = "How Kanban Works",
            Content = new ScrollViewer { Content = list, MaxHeight = 520 },
            CloseButtonText = "Done",
            DefaultButton = ContentDialogButton.Close,
        });
    }


    /// <summary>
    /// Builds the form once, then shows it in a loop of dialogs until the task is added or the user
    /// leaves. The created callback runs only on a successful add and receives the new task id.
    /// Cancelling returns without calling it. startIn seeds the Start In choice.
    /// </summary>
    public static async Task NewTaskAsync(XamlRoot root, KanbanStore store, Action<string> created,
        string startIn = "triage")
    {
        // The draft is the single source of truth: the controls below only mirror it, and every
        // change is written back into it.
        var draft = new KanbanNewTaskDraft(store.Slug, store.ResolvedDefault, startIn);

        // ---- The Task ----
        var title = new TextBox { PlaceholderText = "What needs doing?" };
        AutomationProperties.SetAutomationId(title, "kanban.new.title");
        var details = new TextBox
        {
            PlaceholderText = "Details (optional)", AcceptsReturn = true,
            TextWrapping = TextWrapping.Wrap, MinHeight = 64, MaxHeight = 160,
        };
        // The failure line stays hidden until an add attempt reports a message.
        var failure = PageKit.Text("", 13, color: PageKit.Critical);
        failure.Visibility = Visibility.Collapsed;
        AutomationProperties.SetAutomationId(failure, "kanban.new.failure");

        // ---- Who Does It ----
        var seen = new HashSet<string>();
        // Lists the board's resolved default first, then profile names, dropping empty and
        // repeated names through the set. With a default of "a" and profiles "a" and "b", the list
        // is "a", "b", "" (nobody).
        var candidates = new[] { store.ResolvedDefault }
            .Concat(store.Profiles.Select(p => p.Name))
            .Where(n => n.Length > 0 && seen.Add(n))
            .Append("") // Nobody is always available, and always last.
            .ToList();

        // A local copy of the draft's assignee, which the tile highlighting compares against; each
        // tile click updates both.
        var who = draft.Who;
        var tiles = new List<(string Name, Border Card, TextBlock Caption)>();
        var whoFooter = PageKit.Text("The task waits until you assign it.", 12,
            color: PageKit.Secondary);

        var avatars = new VariableSizedWrapGrid { Orientation = Orientation.Horizontal, ItemWidth = 84, ItemHeight = 84 };
        foreach (var name in candidates)
        {
            var stack = new StackPanel { Spacing = 6, HorizontalAlignment = HorizontalAlignment.Center };
            // An empty name stands for nobody, so it gets a blank face and the caption "No One
            // Yet".
            var face = PageKit.Face(name.Length == 0 ? null : name, 40);
            face.HorizontalAlignment = HorizontalAlignment.Center;
            stack.Children.Add(face);
            var caption = PageKit.Text(name.Length == 0 ? "No One Yet" : PageKit.BotName(name), 12, color: PageKit.Secondary);
            caption.TextAlignment = TextAlignment.Center;
            caption.MaxLines = 2;
            stack.Children.Add(caption);

            var card = new Border
            {
                Child = stack,
                Padding = new Thickness(4, 6, 4, 4),
                CornerRadius = new CornerRadius(14),
                BorderThickness = new Thickness(1),
                Margin = new Thickness(2),
            };
            var tile = new Button { Content = card, Padding = new Thickness(0), Style = PageKit.Style("QuietButtonStyle") };
            AutomationProperties.SetName(tile, name.Length == 0 ? "No One Yet" : PageKit.BotName(name));
            // The bot name is embedded in the automation id, so each tile can be found by the bot
            // it stands for.
            AutomationProperties.SetAutomationId(tile, name.Length == 0 ? "kanban.new.nobody" : $"kanban.new.who.{name}");
            tile.Click += (_, _) =>
            {
                who = draft.Who = name;
                RecolourPickers();
            };
            tiles.Add((name, card, caption));
            avatars.Children.Add(tile);
        }
        // An initial paint, so the draft's starting assignee is highlighted before any click.
        RecolourPickers();

        void RecolourPickers()
        {
            foreach (var (name, card, caption) in tiles)
            {
                // Matching is by exact name, so the "" tile is the one highlighted when nobody is
                // assigned.
                var selected = name == who;
                card.Background = selected ? PageKit.AccentWash(0.14) : PageKit.Solid(Colors.Transparent);
                card.BorderBrush = selected ? PageKit.AccentWash(0.42) : PageKit.Solid(Colors.Transparent);
                caption.FontWeight = selected ? FontWeights.SemiBold : FontWeights.Normal;
                caption.Foreground = selected ? PageKit.Accent : PageKit.Secondary;
            }
            // The waiting hint shows only while nobody is assigned.
            whoFooter.Visibility = who.Length == 0 ? Visibility.Visible : Visibility.Collapsed;
        }

        // ---- Start In ----
        var start = draft.Start;
        var startHelp = PageKit.Text(KanbanModel.Help(start), 12, color: PageKit.Secondary);
        // Each button is checked only if the draft starts in its status; for any other start
        // value, neither button is checked at first.
        var triage = new RadioButton { Content = "Triage", GroupName = "start", IsChecked = start == "triage" };
        var ready = new RadioButton { Content = "Ready", GroupName = "start", IsChecked = start == "ready" };
        triage.Checked += (_, _) => { start = draft.Start = "triage"; startHelp.Text = KanbanModel.Help(start); };
        ready.Checked += (_, _) => { start = draft.Start = "ready"; startHelp.Text = KanbanModel.Help(start); };
        var startPicker = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 16 };
        startPicker.Children.Add(triage);
        startPicker.Children.Add(ready);
        AutomationProperties.SetAutomationId(startPicker, "kanban.new.start");

        // ---- More Options ----
        var priority = draft.Priority;
        var priorityButton = new DropDownButton { Content = "None" };
        AutomationProperties.SetAutomationId(priorityButton, "kanban.new.priority");
        // Set when "Other Number…" closes the form. The closing handler and the loop both read it
        // to prompt for a number and reopen the form instead of treating the close as a cancel.
        var pendingOther = false;
        // Points at whichever dialog is open now, because each pass of the loop creates a new one.
        ContentDialog? dialogRef = null;

        void RebuildPriorityMenu()
        {
            var menu = new MenuFlyout();
            // The current priority is merged into the presets, de-duplicated and sorted, so a
            // custom value still appears checked. A priority of 7 gives 0, 1, 2, 3, 5, 7, 10.
            foreach (var preset in new[] { 0, 1, 2, 3, 5, 10, priority }.Distinct().Order())
            {
                var v = preset;
                var item = new RadioMenuFlyoutItem
                {
                    Text = v == 0 ? "None" : v.ToString(), IsChecked = v == priority, GroupName = "p",
                };
                item.Click += (_, _) =>
                {
                    priority = draft.Priority = v;
                    priorityButton.Content = v == 0 ? "None" : v.ToString();
                    // The menu is rebuilt so that both the check mark and the merged preset list
                    // follow the new value.
                    RebuildPriorityMenu();
                };
                menu.Items.Add(item);
            }
            menu.Items.Add(new MenuFlyoutSeparator());
            var other = new MenuFlyoutItem { Text = "Other Number…" };
            // Only one ContentDialog can be open at a time, so the form is hidden first; the loop
            // then shows the number prompt and reopens the form.
            other.Click += (_, _) => { pendingOther = true; dialogRef?.Hide(); };
            menu.Items.Add(other);
            priorityButton.Flyout = menu;
        }

        RebuildPriorityMenu();
        var skills = new TextBox { PlaceholderText = "translation, github", Width = 220 };
        AutomationProperties.SetAutomationId(skills, "kanban.new.skills");
        AutomationProperties.SetAutomationId(details, "kanban.new.details");
        var goal = new ToggleSwitch { Header = "Goal Mode" };
        goal.Toggled += (_, _) => { draft.GoalMode = goal.IsOn; };

        // Bind every field to the draft.
        title.TextChanged += (_, _) => { draft.Title = title.Text; };
        details.TextChanged += (_, _) => { draft.Details = details.Text; };
        skills.TextChanged += (_, _) => { draft.Skills = skills.Text; };

        // Remembers which of the three text boxes last had focus, starting with the title. The
        // caret and selection are saved on close and restored on reopen.
        var lastField = title;
        int caret = 0, selected = 0;
        foreach (var control in new[] { title, details, skills })
        {
            control.GotFocus += (_, _) => lastField = control;
        }

        var moreOptions = new StackPanel { Spacing = 10 };
        moreOptions.Children.Add(Labeled("Priority", priorityButton, "Higher goes first."));
        moreOptions.Children.Add(Labeled("Skills", skills, "Skills the bot loads for this task, separated by commas."));
        var loop = new StackPanel { Spacing = 2 };
        loop.Children.Add(goal);
        loop.Children.Add(PageKit.Text("The bot keeps working until a judge agrees the task is done.",
            12, color: PageKit.Secondary));
        moreOptions.Children.Add(loop);
        moreOptions.Children.Add(PageKit.Text(
            "The task uses this board’s workspace and the bot’s own model. Change those on the desktop board.",
            12, color: PageKit.Secondary));
        var expander = new Expander
        {
            Header = "More Options", Content = moreOptions,
            HorizontalAlignment = HorizontalAlignment.Stretch,
            HorizontalContentAlignment = HorizontalAlignment.Stretch,
        };

        // ---- The Form ----
        var form = new StackPanel { Spacing = 8, Width = 460 };
        form.Children.Add(failure);
        form.Children.Add(title);
        form.Children.Add(details);
        form.Children.Add(PageKit.Header("Who Does It"));
        form.Children.Add(avatars);
        form.Children.Add(whoFooter);
        form.Children.Add(PageKit.Header("Start In"));
        form.Children.Add(startPicker);
        form.Children.Add(startHelp);
        form.Children.Add(expander);

        var added = false;
        var askDiscard = false;
        TypedEventHandler<ContentDialog, ContentDialogClosingEventArgs>? onClosing = null;
        TypedEventHandler<ContentDialog, ContentDialogOpenedEventArgs>? onOpened = null;
        while (true)
        {
            // Each pass wraps the form in a new ScrollViewer, because the previous one releases it
            // once its dialog closes.
            var fields = new ScrollViewer { Content = form, MaxHeight = 560 };

            ContentDialog? dialog = null;
            // Add starts enabled only if the draft can already be added, which matters when the
            // form reopens with a title already filled in.
            dialog = new ContentDialog
            {
                Title = "New Task", Content = fields,
                PrimaryButtonText = "Add", CloseButtonText = "Cancel", DefaultButton = ContentDialogButton.Primary,
                IsPrimaryButtonEnabled = draft.CanAdd,
            };
            dialogRef = dialog;
            AutomationProperties.SetAutomationId(dialog, "kanban.new");
            // Attached to each dialog and removed once it closes, so title edits only ever update
            // the dialog that is showing.
            title.TextChanged += OnTitleChanged;

            void OnTitleChanged(object s, TextChangedEventArgs e) =>
                dialog.IsPrimaryButtonEnabled = draft.CanAdd;

            dialog.PrimaryButtonClick += async (d, e) =>
            {
                // The deferral keeps the dialog open while the add runs. Every path completes it,
                // including the success return, which still passes through finally.
                var deferral = e.GetDeferral();
                if (!draft.CanAdd)
                {
                    e.Cancel = true;
                    deferral.Complete();
                    return;
                }
                // Add and the fields are disabled during the add so no second add can start and no
                // edits can land meanwhile.
                dialog.IsPrimaryButtonEnabled = false;
                fields.IsEnabled = false;
                failure.Visibility = Visibility.Collapsed;
                try
                {
                    var (result, taskId) = await draft.AddAsync(store);
                    if (result == KanbanNewTaskDraft.AddResult.Added)
                    {
                        added = true;
                        created(taskId!);
                        return;
                    }
                    // Any result other than Added cancels the close, so the user can correct the
                    // task. The draft's failure message is shown only when there is one.
                    e.Cancel = true;
                    var message = draft.Failure;
                    if (message is not null)
                    {
                        failure.Text = KanbanCopy.CouldNotAdd(message);
                        failure.Visibility = Visibility.Visible;
                    }
                }
                catch (Exception ex)
                {
                    // An exception keeps the dialog open and is logged; no failure text is shown
                    // for it.
                    e.Cancel = true;
                    AppLog.Error("kanban", ex);
                }
                finally
                {
                    fields.IsEnabled = true;
                    dialog.IsPrimaryButtonEnabled = draft.CanAdd;
                    deferral.Complete();
                }
            };
            // The closing and opened handlers are created once and attached to every dialog in
            // turn; they share state only through the captured locals.
            dialog.Closing += onClosing ??= new TypedEventHandler<ContentDialog, ContentDialogClosingEventArgs>((d, e) =>
            {
                // A close that follows a successful add is let through without asking the draft.
                if (e.Result == ContentDialogResult.Primary && added) return;
                // The draft decides how the close goes. DiscardFirst lets the dialog close and
                // marks the discard question for the loop. KeepEditing cancels the close and drops
                // any pending priority prompt. Any other decision simply closes.
                switch (draft.Close(pendingOther ? KanbanNewTaskDraft.CloseReason.OtherNumber : KanbanNewTaskDraft.CloseReason.Dismiss))
                {
                    case KanbanNewTaskDraft.CloseDecision.AskToDiscard:
                        askDiscard = true;
                        break;
                    case KanbanNewTaskDraft.CloseDecision.Hold:
                        e.Cancel = true;
                        pendingOther = false;
                        return;
                }
                // Saves the last field's caret and selection so the next dialog can put them back.
                var at = lastField.SelectionStart;
                selected = lastField.SelectionLength;
                caret = at;
            });
            dialog.Opened += onOpened ??= (d, e) =>
            {
                lastField.Focus(FocusState.Programmatic);
                // Restores the selection only if it still fits inside the field's current text.
                if (caret + selected <= lastField.Text.Length) lastField.Select(caret, selected);
            };
            await PageKit.ShowAsync(root, dialog);

            title.TextChanged -= OnTitleChanged;
            // Pull the field panels back into the caller's hands before this one dialog goes away,
            // so the next pass can hand them to a new ScrollViewer.
            if (dialog.Content is ScrollViewer shown) shown.Content = null;
            dialog.Content = null;

            // The add succeeded and the created callback has already run, so nothing is left to
            // do.
            if (added) return;
            if (pendingOther)
            {
                pendingOther = false;
                var text = await PageKit.PromptAsync(root, "Priority",
                    "Higher numbers are picked up first.", priority.ToString(), "Set", "0");
                // Only a whole number of zero or more is accepted; anything else leaves the
                // priority unchanged. Either way, the form reopens.
                if (int.TryParse(text?.Trim(), out var p) && p >= 0)
                {
                    priority = draft.Priority = p;
                    priorityButton.Content = p == 0 ? "None" : p.ToString();
                    RebuildPriorityMenu();
                }
                continue;
            }
            // A close the draft did not flag for discarding ends the form without a question.
            if (!askDiscard) return;
            askDiscard = false;
            var managed = draft;
            // If ConfirmDiscard returns true the form ends; otherwise the loop reopens it with
            // every edit kept.
            if (managed.ConfirmDiscard(await AskToDiscardAsync(root))) return;
        }
    }

    private static async Task<bool> AskToDiscardAsync(XamlRoot root)
    {
        // Keep Editing is the default button, so pressing Enter does not throw work away.
        var confirm = new ContentDialog
        {
            Title = "Discard Changes?",
            PrimaryButtonText = "Discard Changes", CloseButtonText = "Keep Editing",
            DefaultButton = ContentDialogButton.Close,
        };
        AutomationProperties.SetAutomationId(confirm, "kanban.new.discard");
        // Whatever this returns is advisory only — NewTaskAsync hands it to draft.ConfirmDiscard,
        // which makes the final call.
        return await PageKit.ShowAsync(root, confirm) == ContentDialogResult.Primary;
    }

    /// <summary>Asks for a new name; returns it, or null if cancelled.</summary>
    public static async Task<string?> RenameBoardAsync(XamlRoot root, string currentTitle)
    {
        // The field is prefilled with the current name and limited to 80 characters.
        var field = new TextBox { PlaceholderText = "Board name", MaxLength = 80, Text = currentTitle };
        AutomationProperties.SetName(field, "Board name");
        AutomationProperties.SetAutomationId(field, "kanban.board.rename.field");

        var dialog = new ContentDialog
        {
            Title = "Rename Board", Content = field,
            PrimaryButtonText = "Rename", CloseButtonText = "Cancel", DefaultButton = ContentDialogButton.Primary,
            IsPrimaryButtonEnabled = false,
        };
        AutomationProperties.SetAutomationId(dialog, "kanban.board.rename");

        void Refresh()
        {
            var text = field.Text.Trim();
            // Rename is enabled only for a non-empty name that differs from the current one after
            // trimming. "Roadmap " against "Roadmap" stays disabled.
            dialog.IsPrimaryButtonEnabled = text.Length > 0 && text != currentTitle.Trim();
        }
        field.TextChanged += (_, _) => Refresh();
        // Focusing and selecting everything on open lets typing replace the old name at once.
        dialog.Opened += (_, _) => { field.Focus(FocusState.Programmatic); field.SelectAll(); };
        Refresh();

        var result = await PageKit.ShowAsync(root, dialog);
        // The trimmed text is returned, the same value the enable check compared.
        return result == ContentDialogResult.Primary ? field.Text.Trim() : null;
    }


    /// <summary>Asks before deleting a board; returns true only once Delete is confirmed.</summary>
    public static async Task<bool> ConfirmDeleteBoardAsync(XamlRoot root, string title, int? total)
    {
        // The message comes from the core and is built from the title and the task count, which
        // may be null. Cancel is the default button.
        var dialog = new ContentDialog
        {
            Title = "Delete Board?",
            Content = new TextBlock { Text = KanbanModel.DeleteBoardMessage(title, total), TextWrapping = TextWrapping.Wrap },
            PrimaryButtonText = "Delete", CloseButtonText = "Cancel", DefaultButton = ContentDialogButton.Close,
        };
        AutomationProperties.SetAutomationId(dialog, "kanban.board.delete");
        return await PageKit.ShowAsync(root, dialog) == ContentDialogResult.Primary;
    }

    /// <summary>
    /// Puts the label in a stretching left column and the control in an auto-sized right column,
    /// with the help text on a line beneath both.
    /// </summary>
    private static FrameworkElement Labeled(string label, FrameworkElement control, string help)
    {
        var row = new Grid { ColumnSpacing = 12 };
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        var labeled = PageKit.Text(label, 14);
        labeled.VerticalAlignment = VerticalAlignment.Center;
        row.Children.Add(labeled);
        Grid.SetColumn(control, 1);
        row.Children.Add(control);

        return new StackPanel
        {
            Spacing = 2,
            Children = { row, PageKit.Text(help, 12, color: PageKit.Secondary) },
        };
    }
}
