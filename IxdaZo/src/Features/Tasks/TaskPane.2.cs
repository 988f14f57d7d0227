/*
 * Shows the detail pane for one task, with a fixed top bar and a scrolling body that Render clears
 * and rebuilds from the store's current copy of the task. Every edit sends a partial JSON object
 * of changed fields through Patch and leaves the controls as they are. The shown display therefore
 * changes only when Render runs again. Render does nothing while the title, notes or add-step box
 * has focus, so a rebuild cannot throw away text being typed. The _notes draft lets an empty notes
 * editor exist before the task has notes. Dialogs for dates, tags, links, files and detaching all
 * go back to the store rather than changing the task locally.
 */
using System;

using System.Collections.Generic;

using System.Diagnostics.CodeAnalysis;

using System.IO;

using System.Linq;

using System.Text.Json.Nodes;

using System.Threading.Tasks;

using Taltedex.Core.Tasks;

using IxdaZo.Features.Kanban;

using IxdaZo.Features.PhoneCalls;

using IxdaZo.Features.Settings;

using Microsoft.UI.Text;

using Microsoft.UI.Xaml;

using Microsoft.UI.Xaml.Automation;

using Microsoft.UI.Xaml.Controls;



using Windows.Storage.Pickers;

using WinRT.Interop;



namespace IxdaZo.Features.Tasks;



/// <summary>
/// User control for the task named by _id. It keeps no copy of the task and looks it up again on
/// every Render, so a task that has vanished from the store shows a notice instead of old data.
/// </summary>
[SuppressMessage("Microsoft.Design", "CA1031:Do not catch general exception types", Justification = "Task actions and attachments fail as recoverable UI messages.")]

/// <summary>The right task detail.</summary>
internal sealed class TaskPane : UserControl
{
    /// <summary>
    /// Captured once for the type. Every date label, due patch and date-picker conversion in this
    /// class goes through this one zone, so they agree with each other.
    /// </summary>
    private static readonly TimeZoneInfo Zone = TimeZoneInfo.Local;

    /// <summary>
    /// Source of task data and target of every patch, step toggle, attach and detach call.
    /// </summary>
    private readonly TasksStore _store;

    /// <summary>
    /// The only link to the task; each lookup goes through _store.Find with this id.
    /// </summary>
    private readonly string _id;

    /// <summary>
    /// Owning page, which handles closing the pane, confirming deletes and toggling done.
    /// </summary>
    private readonly TasksPage _page;

    /// <summary>
    /// Holds everything below the bar; each Render clears it and fills it again.
    /// </summary>
    private readonly StackPanel _body = new() { Spacing = 8, Padding = new Thickness(16, 4, 16, 24) };

    /// <summary>
    /// Sits in the fixed bar outside _body, so Render sets its Text instead of recreating it.
    /// </summary>
    private readonly TextBlock _barTitle = PageKit.Text("", 14, true, null, false);

    /// <summary>
    /// Notes draft: null means no draft. The "+ Notes" button sets it to "" so the notes editor
    /// appears for a task whose notes are empty, and the editor's LostFocus sets it back to null.
    /// </summary>
    private string? _notes;

    /// <summary>
    /// Each of these three box fields is replaced on every Render and read by Typing to decide
    /// whether a rebuild must wait.
    /// </summary>
    private TextBox? _titleBox;

    private TextBox? _notesBox;

    private TextBox? _stepBox;



    /// <summary>
    /// Builds the bar and the scroll host once, then fills the body through Render.
    /// </summary>
    public TaskPane(TasksStore store, string id, TasksPage page)
    {
        _store = store; _id = id; _page = page;
        AutomationProperties.SetAutomationId(this, "tasks.task");
        Button close = new()
        {
            Content = new FontIcon { Glyph = "\uE711", FontSize = 14 },
            Style = PageKit.Style("QuietButtonStyle"),
        };
        AutomationProperties.SetName(close, "Close Task");
        // Closing is left to the page; the pane does not remove itself.
        close.Click += (_, _) => _page.CloseTask();
        MenuFlyout menu = new();
        MenuFlyoutItem delete = new()
        {
            Text = "Delete",
            Icon = new FontIcon { Glyph = "\uE74D" },
            Foreground = PageKit.Critical,
        };
        // Passes only the id, so the page confirms and deletes whatever task currently has it.
        delete.Click += (_, _) => _page.ConfirmDeleteAsync(_id);
        menu.Items.Add(delete);
        Button more = new()
        {
            Content = new FontIcon { Glyph = "\uE712", FontSize = 14 },
            Style = PageKit.Style("QuietButtonStyle"),
            Flyout = menu,
        };
        AutomationProperties.SetName(more, "More");

        _barTitle.HorizontalAlignment = HorizontalAlignment.Center;

        _barTitle.VerticalAlignment = VerticalAlignment.Center;

        // Three columns: close on the left, the title taking the remaining width in the middle,
        // and the menu on the right.
        Grid bar = new() { Padding = new Thickness(8, 8, 8, 4) };

        bar.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        bar.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

        bar.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        bar.Children.Add(close);

        Grid.SetColumn(_barTitle, 1);

        bar.Children.Add(_barTitle);

        Grid.SetColumn(more, 2);

        bar.Children.Add(more);

        // Row 0 sizes to the bar and row 1 takes the rest, so only the body scrolls and the bar
        // stays visible.
        Grid root = new();

        root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

        root.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });

        root.Children.Add(bar);

        // Horizontal scrolling is off, so wide content wraps to the pane width instead of
        // scrolling sideways.
        ScrollViewer scroll = new()
        {
            Content = _body,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            HorizontalScrollMode = Microsoft.UI.Xaml.Controls.ScrollMode.Disabled,
        };

        Grid.SetRow(scroll, 1);

        root.Children.Add(scroll);

        Content = root;

        Render();
    }



    /// <summary>
    /// True while any of the three text boxes has focus in any way. Boxes that are null before the
    /// first Render are skipped.
    /// </summary>
    private bool Typing => new TextBox?[] { _titleBox, _notesBox, _stepBox }

        .Any(b => b is not null && b.FocusState != FocusState.Unfocused);



    /// <summary>Patch and let the change stream bring the row back.</summary>
    private Task<bool> Patch(JsonObject fields) => _store.PatchAsync(_id, fields);



    /// <summary>
    /// Rebuilds the body from scratch, in order: header, detail rows, quick-add buttons, status
    /// cards, actions, notes, steps and attachments. It returns early when a box has focus, when
    /// the task is gone, or after the empty-attachments message.
    /// </summary>
    public void Render()
    {
        if (Typing)
        {
            return;
        }

        // Clearing comes before the lookup, so a deleted task leaves only the notice below.
        _body.Children.Clear();



        TodoTask? task = _store.Find(_id);

        if (task is null)
        {
            _barTitle.Text = "Tasks";

            _body.Children.Add(PageKit.Text(
                "This task was deleted.", 14, tone: PageKit.Secondary));

            return;
        }



        // One instant for the whole rebuild, so the completed text, due label and row note all use
        // the same time.
        DateTimeOffset now = DateTimeOffset.Now;

        _barTitle.Text = TodoViews.ListTitle(task, _store.Sections);

        Grid top = new() { ColumnSpacing = 10 };

        top.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        top.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

        // The done circle asks the page to toggle done, the same path the offer card's Mark Done
        // button uses.
        top.Children.Add(TasksPage.Circle(task, () => _page.ToggleDone(task)));

        TextBox title = new()
        {
            Text = task.Title,
            FontSize = 20,
            FontWeight = FontWeights.SemiBold,
            TextWrapping = TextWrapping.Wrap,
            PlaceholderText = "Untitled Task",
            BorderThickness = new Thickness(0),
            Background = PageKit.Solid(Microsoft.UI.Colors.Transparent),
        };

        // Remembered so Typing can see when the title is being edited.
        _titleBox = title;

        // Sends a title patch only when the trimmed text is non-empty and differs from the task.
        // For example, "  Buy milk " against the title "Buy milk" sends nothing, and a cleared box
        // never sends an empty title.
        void CommitTitle()
        {
            string value = title.Text.Trim();
            if (value.Length > 0 && value != task.Title)
            {
                _ = Patch(new JsonObject { ["title"] = value });
            }
        }

        AutomationProperties.SetName(title, "Title");

        // Leaving the box commits, so clicking elsewhere saves the title without pressing Enter.
        title.LostFocus += (_, _) => CommitTitle();

        // Enter is marked handled and moves focus to the pane itself, which ends Typing so later
        // renders can rebuild the body.
        title.KeyDown += (_, e) =>
        {
            if (e.Key == Windows.System.VirtualKey.Enter)
            {
                e.Handled = true;
                CommitTitle();
                Focus(FocusState.Programmatic);
            }
        };

        Grid.SetColumn(title, 1);

        top.Children.Add(title);

        _body.Children.Add(top);

        // Finished tasks get a line of completion wording under the title.
        if (task.IsDone)
        {
            _body.Children.Add(PageKit.Text(
                TodoWords.Completed(task, now, Zone),
                13, tone: PageKit.Secondary));
        }

        // Due and who rows always appear; the repeat, priority and tag rows below appear only when
        // the task has a value.
        _body.Children.Add(Line("\uE787", DueButton(task, now)));

        _body.Children.Add(Line("\uE77B", WhoButton(task)));

        // A task without a repeat rule gets the "+ Repeat" quick button further down instead of
        // this row.
        if (task.RepeatRule is not null)
        {
            _body.Children.Add(Line(
                "\uE8EE", RepeatButton(task, TodoWords.RepeatLabel(task.RepeatRule))));
        }

        if (task.Priority > 0)
        {
            _body.Children.Add(Line(
                "\uE7C1", PriorityButton(task, TodoViews.PriorityWord(task.Priority))));
        }

        // Tags are shown with a leading '#' and joined by commas; clicking opens the same editor
        // as "+ Tags".
        if (task.Tags.Count > 0)
        {
            _body.Children.Add(Line(
                "\uE8EC",
                PageKit.Quiet(
                    string.Join(", ", task.Tags.Select(t => "#" + t)),
                    () => _ = EditTagsAsync(task))));
        }

        // The left margin of 30 equals Line's 20-pixel icon column plus its 10-pixel spacing, so
        // these buttons line up with the values in the rows above.
        StackPanel quick = new()

        {

            Orientation = Orientation.Horizontal,

            Spacing = 2,

            Margin = new Thickness(30, 0, 0, 0),

        };

        // Offered only when there are no notes and no draft. The click sets an empty draft and
        // renders, which creates the notes box, and only then focuses the new _notesBox.
        if (task.Notes.Length == 0 && _notes is null)
        {
            quick.Children.Add(PageKit.Quiet("+ Notes", () =>

            {

                _notes = "";

                Render();

                _notesBox?.Focus(FocusState.Programmatic);

            }));

        }

        // Repeat is not offered for tasks whose who kind is Bot.
        if (task.RepeatRule is null && task.WhoKind != TodoWho.Bot)
        {
            quick.Children.Add(RepeatButton(task, "+ Repeat"));
        }

        // Priority and tags are offered only when the store reports FieldsSupported; existing
        // values still show in their rows above.
        if (task.Priority == 0 && _store.FieldsSupported)
        {
            quick.Children.Add(PriorityButton(task, "+ Priority"));
        }

        if (task.Tags.Count == 0 && _store.FieldsSupported)

        {

            quick.Children.Add(PageKit.Quiet("+ Tags", () => _ = EditTagsAsync(task)));

        }

        // The quick row is added only when at least one button went into it, which avoids an empty
        // strip.
        if (quick.Children.Count > 0)
        {
            _body.Children.Add(quick);
        }

        // Only Note and Tone from this row wording are used here; the Open group kind is passed
        // whatever state the task is in.
        TodoRowWords rows = TodoViews.Row(task, TodoGroupKind.Open, now, Zone, PageKit.BotName);

        // The note is hidden once the task is done. Its colour comes from the tone: Ready is
        // green, Working is red, and any other tone is blue.
        if (rows.Note is not null && !task.IsDone)
        {
            Border note = PageKit.Card(PageKit.Text(
                rows.Note, 13,
                tone: PageKit.Solid(rows.Tone switch
                {
                    TodoTone.Ready => PageKit.Green,
                    TodoTone.Working => PageKit.Red,
                    _ => PageKit.Blue,
                })), 12);

            _body.Children.Add(note);
        }

        TodoCloseOffer? offer = task.Offer;
        // The offer card shows only while the offer has not been kept and the task is still open.
        // Keep Open goes straight to the store, and Mark Done goes through the page.
        if (offer is not null && !offer.Kept && !task.IsDone)
        {
            StackPanel panel = new() { Spacing = 6 };
            panel.Children.Add(PageKit.Text(
                PageKit.BotName(offer.By) + " thinks this looks done",
                13, emphasized: true, tone: PageKit.Solid(PageKit.Green)));

            if (!string.IsNullOrWhiteSpace(offer.Text))
            {
                panel.Children.Add(PageKit.Text(offer.Text, 13));
            }

            StackPanel buttons = new() { Orientation = Orientation.Horizontal, Spacing = 8 };

            buttons.Children.Add(PageKit.Push("Mark Done", () => _page.ToggleDone(task), true));

            buttons.Children.Add(PageKit.Quiet(
                "Keep Open", () => _store.KeepTaskOpenAsync(task.Id)));

            panel.Children.Add(buttons);

            _body.Children.Add(PageKit.Card(panel, 10));
        }

        // The page card shows Summary and Next when they are not blank. It is still added,
        // possibly empty, when both are blank.
        TodoPageGist? gist = task.Page;
        if (gist is not null)
        {
            StackPanel gt = new() { Spacing = 4 };
            if (!string.IsNullOrWhiteSpace(gist.Summary))
            {
                gt.Children.Add(PageKit.Text(gist.Summary, 13));
            }

            if (!string.IsNullOrWhiteSpace(gist.Next))
            {
                gt.Children.Add(PageKit.Text("Next: " + gist.Next, 12,
                    tone: PageKit.Accent));
            }

            _body.Children.Add(PageKit.Card(gt, 10));
        }

        // TaskNow.Pick supplies one optional primary action and a list of secondary ones for this
        // task.
        TaskNowPlan plan = TaskNow.Pick(task, PageKit.BotName);

        StackPanel actions = new()
        {

            Orientation = Orientation.Horizontal,

            Spacing = 6,

            Margin = new Thickness(0, 4, 0, 4),

        };

        TaskNowAction? primaryAct = plan.Primary;

        if (primaryAct is not null)
        {
            actions.Children.Add(PageKit.Push(
                primaryAct.Title, () => ExecuteNowAction(task, primaryAct), true));
        }

        // The chat button is always present; its label shows whether the task already has a chat.
        actions.Children.Add(PageKit.Quiet(
            task.Chat is null ? "Task Chat" : "Open Task Chat", () => OpenTaskChat(task)));

        // Task Page is shown when the store supports pages, or when the task already has a page
        // time or gist.
        if (_store.PagesSupported || task.PageAt is not null || task.Page is not null)
        {
            actions.Children.Add(PageKit.Quiet(
                "Task Page", () => _ = OpenTaskPageAsync(task)));
        }

        // At most two secondary actions get buttons; any further ones are not shown.
        foreach (TaskNowAction s in plan.Secondary.Take(2))
        {
            actions.Children.Add(PageKit.Quiet(s.Title, () => ExecuteNowAction(task, s)));
        }

        // Actions sit in a horizontal scroller with a hidden bar, so extra buttons scroll sideways
        // instead of wrapping.
        _body.Children.Add(new ScrollViewer

        {

            Content = actions,

            HorizontalScrollMode = Microsoft.UI.Xaml.Controls.ScrollMode.Auto,

            HorizontalScrollBarVisibility = ScrollBarVisibility.Hidden,

            VerticalScrollMode = Microsoft.UI.Xaml.Controls.ScrollMode.Disabled,

        });

        // Shown only when the source produces a non-empty line for this time and zone.
        string? from = task.SourceFrom?.Line(now, Zone);
        if (from is not null && from.Length > 0)
        {
            _body.Children.Add(Line(
                "\uE71B", PageKit.Text("From " + from, 12, tone: PageKit.Secondary)));
        }

        // The editor exists when the task has notes or a draft is open.
        if (task.Notes.Length > 0 || _notes is not null)
        {
            _body.Children.Add(PageKit.Header("Notes"));

            TextBox notes = new()
            {
                Text = _notes ?? task.Notes,
                AcceptsReturn = true,
                TextWrapping = TextWrapping.Wrap,
                MinHeight = 60,
                PlaceholderText = "Notes",
            };

            // Remembered so Typing blocks rebuilds while notes are being edited, and so "+ Notes"
            // can focus it.
            _notesBox = notes;

            // On leaving the box the draft is cleared first. A changed value is patched; an
            // unchanged one triggers no store change, so Render is called directly. For example,
            // opening "+ Notes" and leaving without typing compares "" with "", renders again, and
            // the empty editor disappears.
            notes.LostFocus += (_, _) =>
            {
                string value = notes.Text.Trim();
                _notes = null;
                // Both sides are trimmed, so edits that only add or remove surrounding whitespace
                // send no patch.
                if (value != task.Notes.Trim())
                {
                    _ = Patch(new JsonObject { ["notes"] = value });
                }
                else
                {
                    Render();
                }
            };

            _body.Children.Add(notes);
        }

        int done = task.Steps.Count(s => s.Done);

        TextBlock stepsHeading = new() { Margin = new Thickness(0, 14, 0, 4), FontSize = 15 };

        stepsHeading.Inlines.Add(new Microsoft.UI.Xaml.Documents.Run
        {
            Text = "Steps",
            FontWeight = FontWeights.SemiBold,
        });

        // The counter appears only when there are steps; for example, 2 of 5 steps done gives "
        // 2/5".
        if (task.Steps.Count > 0)
        {
            stepsHeading.Inlines.Add(new Microsoft.UI.Xaml.Documents.Run
            {
                Text = $"  {done}/{task.Steps.Count}",
                Foreground = PageKit.Secondary,
            });
        }

        _body.Children.Add(stepsHeading);

        foreach (TodoStep step in task.Steps)
        {
            CheckBox check = new() { IsChecked = step.Done, MinWidth = 0 };

            TextBlock label = new() { TextWrapping = TextWrapping.Wrap };

            label.Inlines.Add(new Microsoft.UI.Xaml.Documents.Run { Text = step.Title });

            // For shared tasks each step shows its owner: "me" reads as "You", and any other value
            // shows the task helper's bot name.
            if (task.WhoKind == TodoWho.Together)
            {
                label.Inlines.Add(new Microsoft.UI.Xaml.Documents.Run
                {
                    Text = "  " + (step.Who == "me" ? "You" : PageKit.BotName(task.Helper)),
                    Foreground = PageKit.Secondary,
                    FontSize = 12,
                });
            }

            check.Content = label;

            // Sends the box's new checked state, with an indeterminate null treated as not done.
            check.Click += (_, _) => _ = _store.SetStepAsync(
                _id, step.Id, check.IsChecked ?? false);

            MenuFlyout stepMenu = new();

            MenuFlyoutItem delete = new()
            {
                Text = "Delete Step",
                Icon = new FontIcon { Glyph = "\uE74D" },
                Foreground = PageKit.Critical,
            };

            // Deleting sends the whole step list without this step, built from the task captured
            // when this render ran.
            delete.Click += (_, _) => Patch(new JsonObject
            {
                ["steps"] = TodoWire.Steps(task.Steps.Where(x => x.Id != step.Id)),
            });

            stepMenu.Items.Add(delete);

            check.ContextFlyout = stepMenu;

            _body.Children.Add(check);
        }

        TextBox add = new() { PlaceholderText = "Add step" };

        _stepBox = add;

        AutomationProperties.SetName(add, "Add a Step");

        // Enter with non-blank text adds a step; other keys and blank text are ignored and left
        // unhandled.
        add.KeyDown += (_, e) =>
        {

            if (e.Key != Windows.System.VirtualKey.Enter || add.Text.Trim().Length == 0)
            {
                return;
            }

            e.Handled = true;

            // The new step goes to the user and starts not done. The whole list is sent, built
            // from the store's latest copy of the task.
            IEnumerable<TodoStep> steps = (_store.Find(_id) ?? task).Steps.Append(new TodoStep(
                TodoIds.Make(), add.Text.Trim(), "me", false));

            // The box is cleared before the patch goes out, so the text cannot be submitted twice
            // by pressing Enter again.
            add.Text = "";

            _ = Patch(new JsonObject { ["steps"] = TodoWire.Steps(steps) });
        };

        _body.Children.Add(add);

        Grid attachmentsHead = new() { Margin = new Thickness(0, 14, 0, 4) };

        attachmentsHead.ColumnDefinitions.Add(new ColumnDefinition
        {
            Width = new GridLength(1, GridUnitType.Star),
        });

        attachmentsHead.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        // The count appears only when there are attachments; for example, three items give
        // "Attachments  3".
        attachmentsHead.Children.Add(PageKit.Text(
            task.Made.Count > 0 ? $"Attachments  {task.Made.Count}" : "Attachments",
            15, emphasized: true));

        StackPanel attachButtons = new() { Orientation = Orientation.Horizontal, Spacing = 4 };

        attachButtons.Children.Add(PageKit.Quiet("+ File", () => _ = PickAndAttachFileAsync(task)));

        attachButtons.Children.Add(PageKit.Quiet("+ Link", () => _ = PromptAttachLinkAsync(task)));

        Grid.SetColumn(attachButtons, 1);

        attachmentsHead.Children.Add(attachButtons);

        _body.Children.Add(attachmentsHead);

        // No files or links means the placeholder is the last element and Render ends here.
        if (task.Made.Count == 0)
        {
            _body.Children.Add(PageKit.Text(
                "No files or links attached yet.", 12,
                tone: PageKit.Tertiary));

            return;
        }

        foreach (TodoMade item in task.Made)
        {
            Grid entry = new() { ColumnSpacing = 8 };

            entry.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            entry.ColumnDefinitions.Add(new ColumnDefinition
            {
                Width = new GridLength(1, GridUnitType.Star),
            });

            entry.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            // The icon depends on the kind: links, then files, then a third icon for anything
            // else.
            string glyph = item.IsLink ? "\uE71B" : item.IsFile ? "\uE8A5" : "\uE70B";

            entry.Children.Add(new FontIcon
            {
                Glyph = glyph,
                FontSize = 14,
                Foreground = PageKit.Secondary,
                VerticalAlignment = VerticalAlignment.Center,
            });

            StackPanel label = new() { Spacing = 1 };

            // Title falls back to Ref when blank. The second line repeats Ref only when both are
            // present and differ.
            label.Children.Add(
                PageKit.Text(string.IsNullOrWhiteSpace(item.Title) ? item.Ref : item.Title, 13, true, null, false));

            if (!string.IsNullOrWhiteSpace(item.Ref) && !string.IsNullOrWhiteSpace(item.Title) && item.Ref != item.Title)
            {
                label.Children.Add(PageKit.Text(item.Ref, 11, false, PageKit.Secondary, false));
            }

            Grid.SetColumn(label, 1);

            entry.Children.Add(label);

            StackPanel actionsRow = new() { Orientation = Orientation.Horizontal, Spacing = 4 };

            string? fileLink = item.LinkUrl;

            // Open appears when LinkUrl parses as an absolute URI. Otherwise Copy appears when Ref
            // is not blank, and an item with neither gets only the remove button.
            if (fileLink is not null && Uri.TryCreate(fileLink, UriKind.Absolute, out Uri? fileUri))

            {
                actionsRow.Children.Add(PageKit.Quiet(
                    "Open", () => Windows.System.Launcher.LaunchUriAsync(fileUri)));
            }

            else if (!string.IsNullOrWhiteSpace(item.Ref))

            {
                actionsRow.Children.Add(PageKit.Quiet("Copy", () => PageKit.Copy(item.Ref)));
            }

            Button remove = new()
            {
                Content = new FontIcon { Glyph = "\uE74D", FontSize = 12 },
                Style = PageKit.Style("QuietButtonStyle"),
            };
            AutomationProperties.SetName(remove, "Remove Attachment");
            // Removal always asks for confirmation first; see ConfirmDetachAsync.
            remove.Click += (_, _) => _ = ConfirmDetachAsync(task.Id, item);
            actionsRow.Children.Add(remove);

            Grid.SetColumn(actionsRow, 2);

            entry.Children.Add(actionsRow);

            _body.Children.Add(PageKit.Card(entry, 8));
        }
    }



    /// <summary>Run an action from this task's specific Now line.</summary>
    private void ExecuteNowAction(TodoTask task, TaskNowAction action)
    {
        // Maps each plan kind to one effect. Reopen clears done in the store directly, MarkDone
        // goes through the page toggle, and the four chat kinds open the task chat with a fixed
        // drafted line. Kinds not listed here do nothing.
        switch (action.Kind)
        {
            case TaskNowKind.Reopen:
                _ = _store.SetDoneAsync(task.Id, false);
                break;
            case TaskNowKind.MarkDone:
                _ = _page.ToggleDone(task);
                break;
            case TaskNowKind.OpenLink:
                // OpenLink and Call act only when Target is a string, and a link must also parse
                // as an absolute URI.
                if (action.Target is string link
                    && Uri.TryCreate(link, UriKind.Absolute, out Uri? linkUri))
                {
                    _ = Windows.System.Launcher.LaunchUriAsync(linkUri);
                }

                break;
            case TaskNowKind.Call:
                if (action.Target is string phone)
                {
                    PhoneCallsFeature.OpenCallWindow(new Taltedex.Core.PhoneCalls.PhoneStartIntent(
                        phone, task.Title, null,
                        Taltedex.Core.PhoneCalls.PhoneVoicemailChoice.Unspecified, null, null));
                }

                break;
            case TaskNowKind.Copy:
                // Trim drops the trailing newline when notes are empty, so only the title is
                // copied.
                PageKit.Copy((task.Title + "\n" + task.Notes).Trim());
                break;
            case TaskNowKind.Answer:
                OpenTaskChat(task, "Answering your question:");
                break;
            case TaskNowKind.Update:
                OpenTaskChat(task, "Can you share a quick update on this task?");
                break;
            case TaskNowKind.Start:
                OpenTaskChat(task, "Please start on this task and let me know what you need.");
                break;
            case TaskNowKind.Help:
                OpenTaskChat(task, "Can you help me break down and tackle this task?");
                break;
            case TaskNowKind.Preview:
                // Preview copies the target text rather than opening it, and does nothing when
                // Target is blank.
                if (!string.IsNullOrWhiteSpace(action.Target))
                {
                    PageKit.Copy(action.Target);
                }

                break;
        }
    }



    /// <summary>
    /// An existing chat is opened with a drafted prompt only when a note is given. Otherwise the
    /// helper's bot, or "default", is looked up and the first bot is used if none matches. No bots
    /// at all means nothing happens.
    /// </summary>
    private void OpenTaskChat(TodoTask task, string? note = null)
    {
        TodoChat? chat = task.Chat;
        if (chat is not null)
        {
            string drafted = note is null ? "" : TaskChatLinks.OutgoingTaskPrompt(task, note);
            Shell.Navigator.Go(new Shell.ChatDestination(
                chat.Profile, chat.SessionId, TaskChatLinks.SessionTitle(task), drafted));

            return;
        }

        // "default" is used as the profile name when the task has no helper.
        string profile = task.Helper ?? "default";

        Taltedex.Core.Model.Bot? bot = PageKit.Bots.FirstOrDefault(b => b.Name == profile)
            ?? PageKit.Bots.FirstOrDefault();

        if (bot is null)
        {
            return;
        }

        // On this path the prompt is built even when note is null, unlike the existing-chat path,
        // which drafts nothing without a note.
        string q = TaskChatLinks.OutgoingTaskPrompt(task, note);
        string? directSessionId = bot.Canonical?.OpenId;
        // A bot with a non-empty canonical open id gets that session with the title and prompt.
        // Any other bot falls back to its plain bot chat, which carries no task text.
        if (directSessionId is not null && directSessionId.Length > 0)
        {
            Shell.Navigator.Go(new Shell.ChatDestination(
                bot.Name, directSessionId, TaskChatLinks.SessionTitle(task), q));
            return;
        }

        Shell.Navigator.Go(new Shell.BotChatDestination(bot));
    }



    /// <summary>Show the optional long-form Task Page.</summary>
    private async Task OpenTaskPageAsync(TodoTask task)
    {
        string? html = null;

        // Any failure to fetch leaves html null, and the fallback text below is used instead.
        try
        {
            html = await _store.Api.GetTaskPageHtmlAsync(task.Id);
        }
        catch (Exception)
        {
            // No page yet is normal.

        }

        // The fallback is the title, then the summary or else the notes, then "Next: …" when set,
        // joined by blank lines. Trim removes trailing blank lines when later parts are empty, so
        // a task with no page or notes shows just its title.
        string content = string.IsNullOrWhiteSpace(html)

            ? (task.Title + "\n\n" + (task.Page?.Summary ?? task.Notes) + "\n\n"

                + (task.Page?.Next is { Length: > 0 } next ? "Next: " + next : "")).Trim()

            : html;



        // The dialog title falls back to "Task Page" for an untitled task; content longer than 480
        // pixels scrolls.
        ContentDialog dialog = new()

        {

            Title = task.Title.Length == 0 ? "Task Page" : task.Title,

            Content = new ScrollViewer

            {

                Content = PageKit.Text(content, 13),

                MaxHeight = 480,

            },

            CloseButtonText = "Done",

            DefaultButton = ContentDialogButton.Close,

        };



        await PageKit.ShowAsync(XamlRoot, dialog);

    }



    /// <summary>Attach a local file through a bounded byte upload.</summary>
    [SuppressMessage("Design", "CA1031:Do not catch general exception types", Justification = "Task actions and attachments fail as recoverable UI messages.")]

    private async Task PickAndAttachFileAsync(TodoTask task)

    {

        try

        {

            // The "*" filter lets the picker offer every file type.
            FileOpenPicker picker = new() { FileTypeFilter = { "*" } };

            // Desktop WinUI pickers need the owner window handle before they can be shown.
            InitializeWithWindow.Initialize(picker, PageKit.WindowHandle());

            Windows.Storage.StorageFile? file = await picker.PickSingleFileAsync();

            // A cancelled pick returns null and ends quietly.
            if (file is null)
            {
                return;
            }



            FileInfo info = new(file.Path);

            // The limit is 10 × 1024 × 1024 = 10,485,760 bytes. A file of exactly that size
            // passes; one byte more is refused.
            if (info.Length > 10 * 1024 * 1024)
            {
                await PageKit.FailedAsync(
                    XamlRoot, "File Too Large", "Task attachments can be up to 10 MB.");

                return;
            }



            // The whole file is read into memory and sent as a single byte array.
            byte[] bytes = await File.ReadAllBytesAsync(file.Path);

            _ = await _store.AttachFileAsync(task.Id, file.Name, bytes);
        }

        catch (Exception exception)

        {

            // Any failure in picking, sizing, reading or uploading is shown as a message dialog
            // instead of propagating.
            await PageKit.FailedAsync(XamlRoot, "Couldn’t Attach File", exception.Message);

        }

    }



    private async Task PromptAttachLinkAsync(TodoTask task)

    {

        TextBox urlBox = new() { PlaceholderText = "https://example.com/doc" };

        TextBox titleBox = new() { PlaceholderText = "Title (optional)" };

        StackPanel panel = new() { Spacing = 8, MinWidth = 340 };

        panel.Children.Add(urlBox);

        panel.Children.Add(titleBox);

        ContentDialog dialog = new()

        {

            Title = "Attach Link",

            Content = panel,

            PrimaryButtonText = "Attach",

            CloseButtonText = "Cancel",

            DefaultButton = ContentDialogButton.Primary,

            IsPrimaryButtonEnabled = false,

        };

        urlBox.TextChanged += (_, _) =>
            dialog.IsPrimaryButtonEnabled = TodoMade.ValidLinkUrl(urlBox.Text) is not null;

        if (await PageKit.ShowAsync(XamlRoot, dialog) != ContentDialogResult.Primary)
        {
            return;
        }



        // Both values are trimmed; an empty title is passed as is.
        _ = await _store.AttachLinkAsync(
            task.Id, titleBox.Text.Trim(), urlBox.Text.Trim());

    }



    /// <summary>Confirm detach; the table row quietly disappears, the file
    /// stays where it lived.</summary>
    private async Task ConfirmDetachAsync(string taskId, TodoMade item)
    {
        // Quotes the title when there is one, otherwise uses "this attachment".
        string label = string.IsNullOrWhiteSpace(item.Title)
            ? "this attachment" : "“" + item.Title + "”";
        if (!await PageKit.ConfirmAsync(
            XamlRoot, "Remove Attachment?",
            "Remove " + label + " from this task?", "Remove"))
        {
            return;
        }

        // Only the attachment's id is sent; the result is not used.
        _ = await _store.DetachMadeAsync(taskId, item.Id);
    }

    /// <summary>
    /// Builds a detail row: a fixed 20-pixel icon column, 10 pixels of spacing, then the value. The
    /// value is left-aligned so buttons keep their natural width.
    /// </summary>
    private static FrameworkElement Line(string glyph, FrameworkElement value)

    {

        Grid grid = new() { ColumnSpacing = 10 };

        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(20) });

        grid.ColumnDefinitions.Add(new ColumnDefinition
        {
            Width = new GridLength(1, GridUnitType.Star),
        });

        grid.Children.Add(new FontIcon

        {

            Glyph = glyph,

            FontSize = 14,

            Foreground = PageKit.Secondary,

            VerticalAlignment = VerticalAlignment.Center,

        });

        value.HorizontalAlignment = HorizontalAlignment.Left;

        Grid.SetColumn(value, 1);

        grid.Children.Add(value);

        return grid;

    }



    /// <summary>
    /// The button text comes from the parsed due value. Presets patch relative to now without a
    /// time; "Choose Date…" opens the dialog seeded from the current due.
    /// </summary>
    private FrameworkElement DueButton(TodoTask task, DateTimeOffset now)
    {
        TodoDue? due = TodoDates.Due(task.Due, Zone);
        string words = due is null ? "No date" : TodoWords.DueTile(task, now, Zone);

        MenuFlyout menu = new();
        menu.Items.Add(MenuItem("Today", () =>
            _ = Patch(new JsonObject { ["due"] = TodoDates.Wire(now, false, Zone) })));
        menu.Items.Add(MenuItem("Tomorrow", () =>
            _ = Patch(new JsonObject { ["due"] = TodoDates.Wire(now.AddDays(1), false, Zone) })));
        menu.Items.Add(MenuItem("Next Week", () =>
            _ = Patch(new JsonObject { ["due"] = TodoDates.Wire(now.AddDays(7), false, Zone) })));
        menu.Items.Add(MenuItem("Choose Date…", () => _ = ChooseDateAsync(due)));
        // Clearing is offered only when a due exists, and sends a JSON null for "due".
        if (due is not null)
        {
            menu.Items.Add(new MenuFlyoutSeparator());
            MenuFlyoutItem noDue = MenuItem("No Due Date", () =>
                _ = Patch(new JsonObject { ["due"] = null }));
            noDue.Foreground = PageKit.Critical;
            menu.Items.Add(noDue);
        }

        DropDownButton button = new() { Content = words, Flyout = menu };
        // A task with no date shows its label dimmed.
        if (due is null)
        {
            button.Foreground = PageKit.Tertiary;
        }

        AutomationProperties.SetName(button, "Due: " + words + ". Change");
        return button;
    }

    /// <summary>A picker for a specific date and optional time.</summary>
    private async Task ChooseDateAsync(TodoDue? due)
    {
        // Seeds the dialog with the current due date, or with tomorrow when there is none.
        DateTimeOffset seed = due?.Date ?? DateTimeOffset.Now.AddDays(1);
        CalendarDatePicker date = new() { Date = seed, HorizontalAlignment = HorizontalAlignment.Stretch };
        CheckBox hasTime = new() { Content = "Time", IsChecked = due?.HasTime == true };
        // An existing timed due shows its time in the zone; otherwise the picker starts at 9:00.
        TimePicker time = new()
        {
            Time = due?.HasTime == true
                ? TimeZoneInfo.ConvertTime(seed, Zone).TimeOfDay
                : new TimeSpan(9, 0, 0),
        };
        StackPanel content = new() { Spacing = 8 };
        content.Children.Add(date);
        content.Children.Add(hasTime);
        content.Children.Add(time);

        ContentDialog dialog = new()
        {
            Title = "Date",
            Content = content,
            PrimaryButtonText = "Set",
            CloseButtonText = "Cancel",
            DefaultButton = ContentDialogButton.Primary,
        };
        // Cancel, or a dialog closed with no date picked, changes nothing.
        if (await PageKit.ShowAsync(XamlRoot, dialog) != ContentDialogResult.Primary
            || date.Date is not { } day)
        {
            return;
        }

        // Preserve the selected wall clock and its possibly different offset.
        DateTime local = day.Date;
        DateTime combined = hasTime.IsChecked == true ? local + time.Time : local;
        // The offset is looked up for the chosen wall-clock moment itself. A date on the other
        // side of a daylight-saving change gets that day's offset, not today's.
        DateTimeOffset result = new(combined, Zone.GetUtcOffset(combined));
        _ = await Patch(new JsonObject
        {
            ["due"] = TodoDates.Wire(result, hasTime.IsChecked == true, Zone),
        });
    }

    /// <summary>
    /// The label stacks the helper's face, the who text, an optional watcher, the bot's state in
    /// its tone colour and an "Assign" hint. The menu has one toggle for Just Me and one submenu
    /// for each sharing mode.
    /// </summary>
    private FrameworkElement WhoButton(TodoTask task)
    {
        StackPanel label = new() { Orientation = Orientation.Horizontal, Spacing = 6 };
        if (task.Helper is string helper)
        {
            label.Children.Add(PageKit.Face(helper, 18));
        }

        label.Children.Add(PageKit.Text(
            TodoViews.Who(task, PageKit.BotName), 14, false, null, false));
        // The watcher shown is the helper's name, and only when Watch is non-empty.
        if (task.Watch.Length > 0 && task.Helper is string watcher)
        {
            label.Children.Add(PageKit.Text(
                "· watched by " + PageKit.BotName(watcher),
                14, false, PageKit.Secondary, false));
        }

        (string State, TodoTone Tone)? working = TodoViews.BotState(task);
        if (working is not null)
        {
            label.Children.Add(PageKit.Text(
                "· " + working.Value.State, 14, false,
                PageKit.Solid(working.Value.Tone switch
                {
                    TodoTone.Ready => PageKit.Green,
                    TodoTone.Working => PageKit.Red,
                    _ => PageKit.Blue,
                }), false));
        }

        if (task.WhoKind == TodoWho.Me)
        {
            label.Children.Add(PageKit.Text("  Assign", 13, false, PageKit.Secondary, false));
        }

        MenuFlyout menu = new();
        // Just Me clears the bot and reassigns every step to "me", so shared steps no longer name
        // a bot.
        menu.Items.Add(new ToggleMenuFlyoutItem
        {
            Text = "Just Me",
            IsChecked = task.WhoKind == TodoWho.Me,
            Command = new Do(() => _ = Patch(new JsonObject
            {
                ["who"] = "me",
                ["bot"] = null,
                ["steps"] = TodoWire.Steps(task.Steps.Select(s => s with { Who = "me" })),
            })),
        });
        MenuFlyoutSubItem withMe = new() { Text = "With Me" };
        MenuFlyoutSubItem onItsOwn = new() { Text = "By Itself" };
        // Each bot appears in both submenus, each toggle carrying its own captured name.
        foreach (Taltedex.Core.Model.Bot bot in PageKit.Bots)
        {
            string name = bot.Name;
            withMe.Items.Add(new ToggleMenuFlyoutItem
            {
                Text = bot.DisplayName,
                IsChecked = task.WhoKind == TodoWho.Together && task.Helper == name,
                Command = new Do(() => _ = Patch(new JsonObject
                {
                    ["who"] = "together",
                    ["bot"] = name,
                })),
            });
            onItsOwn.Items.Add(new ToggleMenuFlyoutItem
            {
                Text = bot.DisplayName,
                IsChecked = task.WhoKind == TodoWho.Bot && task.Helper == name,
                Command = new Do(() => _ = Patch(new JsonObject
                {
                    ["who"] = "bot",
                    ["bot"] = name,
                })),
            });
        }

        // The submenus are added only when there is at least one bot, so with no bots the menu
        // holds just "Just Me".
        if (withMe.Items.Count > 0)
        {
            menu.Items.Add(withMe);
            menu.Items.Add(onItsOwn);
        }

        DropDownButton button = new() { Content = label, Flyout = menu };
        AutomationProperties.SetName(button, "Who: " + TodoViews.Who(task, PageKit.BotName) + ". Change");
        return button;
    }

    /// <summary>
    /// Serves both as the repeat row and as the "+ Repeat" quick button; only the label text
    /// differs. Each known rule gets a toggle, and the current rule is checked.
    /// </summary>
    private FrameworkElement RepeatButton(TodoTask task, string words)
    {
        MenuFlyout menu = new();
        foreach (string rule in TodoWords.RepeatRules)
        {
            string item = rule;
            menu.Items.Add(new ToggleMenuFlyoutItem
            {
                Text = TodoWords.RepeatLabel(item),
                IsChecked = task.RepeatRule == item,
                Command = new Do(() => _ = Patch(new JsonObject { ["repeat"] = item })),
            });
        }

        // Stopping is offered only when a rule exists, and sends a JSON null for "repeat".
        if (task.RepeatRule is not null)
        {
            menu.Items.Add(new MenuFlyoutSeparator());
            MenuFlyoutItem stop = MenuItem("Don’t Repeat", () =>
                _ = Patch(new JsonObject { ["repeat"] = null }));
            stop.Foreground = PageKit.Critical;
            menu.Items.Add(stop);
        }

        Button button = new()
        {
            Content = words,
            Flyout = menu,
            Style = PageKit.Style("QuietButtonStyle"),
        };
        AutomationProperties.SetName(button,
            task.RepeatRule is null
                ? "Repeat" : "Repeats: " + words + ". Change");
        return button;
    }

    private FrameworkElement PriorityButton(TodoTask task, string words)
    {
        MenuFlyout menu = new();
        // Levels 1 to 3 are selectable; 0 means no priority and is what "No Priority" sends.
        foreach (int priority in new[] { 1, 2, 3 })
        {
            int value = priority;
            menu.Items.Add(new ToggleMenuFlyoutItem
            {
                Text = TodoViews.PriorityWord(value),
                IsChecked = task.Priority == value,
                Command = new Do(() => _ = Patch(new JsonObject { ["priority"] = value })),
            });
        }

        if (task.Priority > 0)
        {
            menu.Items.Add(new MenuFlyoutSeparator());
            MenuFlyoutItem none = MenuItem("No Priority", () =>
                _ = Patch(new JsonObject { ["priority"] = 0 }));
            none.Foreground = PageKit.Critical;
            menu.Items.Add(none);
        }

        Button button = new()
        {
            Content = words,
            Flyout = menu,
            Style = PageKit.Style("QuietButtonStyle"),
        };
        // Colours the label only when the page returns a colour for this priority.
        if (TasksPage.PriorityColor(task.Priority) is { } tone)
        {
            button.Foreground = ThemeService.Ink(tone);
        }

        AutomationProperties.SetName(button,
            task.Priority > 0 ? words + " priority. Change" : "Priority");
        return button;
    }

    private async Task EditTagsAsync(TodoTask task)
    {
        string? edited = await PageKit.PromptAsync(
            XamlRoot, "Tags", "",
            string.Join(", ", task.Tags), placeholder: "hiring, q4");

        if (edited is null)
        {
            return;
        }

        _ = await Patch(new JsonObject
        {
            ["tags"] = new JsonArray(TodoViews.TagsFrom(edited)

                .Select(t => (JsonNode?)t).ToArray()),
        });
    }



    /// <summary>
    /// Wraps an action as a plain menu item that runs it on click.
    /// </summary>
    private static MenuFlyoutItem MenuItem(string text, Action run)
    {
        MenuFlyoutItem item = new() { Text = text };
        item.Click += (_, _) => run();
        return item;
    }

}
