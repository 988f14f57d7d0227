/*
 * Builds the list-management and task-row pieces of the tasks page. A per-list context menu starts
 * the rename, move, edit and delete flows, one name prompt serves both creating and renaming, and
 * the row visuals cover status, notes, priority and completion. Each list flow reads _store once
 * into a local and returns quietly when there is no store. It then awaits a dialog before writing
 * to the store. Rows wrap their body in a focusable control, so Enter and Space either toggle
 * picking or open the detail, depending on _selection.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Taltedex.Core.Tasks;
using IxdaZo.Features.Kanban;
using IxdaZo.Shell;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Shapes;
using Windows.System;

namespace IxdaZo.Features.Tasks;

/// <summary>
/// Taltedex Tasks powered by Taltedex Kanban. The view controls are native declarations; the
/// row, search, and detail logic lives in Taltedex.Core.Tasks.
/// </summary>
public sealed partial class TasksPage : Page, IKeyRefreshing
{
    MenuFlyout ListMenu(TasksStore store, string id)
    {
        var menu = new MenuFlyout();
        // FindIndex gives -1 for an id not among the sections, and Math.Max lifts that to 0. For
        // example, an unknown id among 3 lists builds Menu(0, 3), as if for the first list.
        var index = Math.Max(store.Sections.ToList().FindIndex(s => s.Id == id), 0);
        foreach (var item in TodoListCopy.Menu(index, store.Sections.Count))
        {
            // Separators carry no action, so they are added as plain dividers and skip the glyph
            // mapping.
            if (item == TodoListMenuItem.Separator) { menu.Items.Add(new MenuFlyoutSeparator()); continue; }
            var (glyph, action) = item switch
            {
                TodoListMenuItem.Rename  => ("\uE9E9", new System.Action(() => _ = RenameListAsync(id))),
                TodoListMenuItem.MoveUp  => ("\uE8AC", new System.Action(() => _ = MoveListAsync(id, -1))),
                TodoListMenuItem.MoveDown=> ("\uE72B", new System.Action(() => _ = MoveListAsync(id,  1))),
                TodoListMenuItem.Edit    => ("\uE72A", new System.Action(() => _ = EditListAsync(id))),
                _                        => ("\uE74D", new System.Action(() => _ = DeleteListAsync(id)))
            };
            var row = Item(TodoListCopy.Title(item), glyph, action);
            // The automation id comes from the enum name, so MoveUp becomes
            // "tasks.list-menu.moveup".
            AutomationProperties.SetAutomationId(row, "tasks.list-menu." + item.ToString().ToLowerInvariant());
            // Only the Delete entry gets the critical foreground.
            if (item == TodoListMenuItem.Delete) row.Foreground = PageKit.Critical;
            menu.Items.Add(row);
        }
        return menu;
    }

    /// <summary>Lets the person name a list, or declines. Null means declined.</summary>
    async Task<string?> AskNameAsync(string title, string? message, string name, string action)
    {
        // The same one-line entry serves creating and renaming; only a clean name enables the action.
        var box = new TextBox { Text = name, PlaceholderText = "List Name" };
        Microsoft.UI.Xaml.Automation.AutomationProperties.SetAutomationId(box, "tasks.list-name");
        var panel = new StackPanel { Spacing = 10, MinWidth = 300 };
        if (message is not null) panel.Children.Add(PageKit.Text(message, 14, false, muted: true));
        panel.Children.Add(box);
        var dialog = new ContentDialog
        {
            Title = title,
            Content = panel,
            PrimaryButtonText = action,
            CloseButtonText = "Cancel",
            DefaultButton = ContentDialogButton.Primary,
            IsPrimaryButtonEnabled = TodoListCopy.CleanName(name) != null
        };
        // The primary button is re-checked on every edit with the same CleanName rule used for its
        // starting state. It stays disabled while CleanName rejects the text.
        box.TextChanged += (_, _) => dialog.IsPrimaryButtonEnabled = TodoListCopy.CleanName(box.Text) != null;
        // Focus and select-all wait for Loaded, because the box only joins the visual tree once
        // the dialog shows. Typing then replaces the prefilled name.
        box.Loaded += (_, _) => { box.Focus(FocusState.Programmatic); box.SelectAll(); };
        // Any result other than Primary, such as Cancel, returns null. On Primary the text is
        // cleaned again, so the caller gets the cleaned form rather than the raw box text.
        if (await PageKit.ShowAsync(XamlRoot, dialog) != ContentDialogResult.Primary) return null;
        return TodoListCopy.CleanName(box.Text);
    }

    /// <summary>Creates a list and moves the given tasks into it, keeping their order.</summary>
    async Task PromptNewListAsync(List<string> ids, System.Action? after = null)
    {
        // Taking a local copy keeps the whole flow on one store even if _store changes across the
        // awaits.
        var store = _store;
        if (store is null) return;
        // A gateway the person has only looked at cannot be written to, so say so here
        // instead of offering to create the list.
        if (store.ReadOnlyGateway)
        {
            _notice.Show("Changes are off for this gateway.");
            return;
        }
        var name = await AskNameAsync("New List", "Group your tasks your way, like Home, Work or Errands.", "", "Add");
        if (name is null) return;
        var made = await store.AddSectionAsync(name);
        // A null from AddSectionAsync ends the flow without moving tasks, running after, or
        // changing the view.
        if (made is null) return;
        // Tasks are moved only once the section exists, so they target its new id. An empty ids
        // list just creates the list.
        if (ids.Count > 0) await store.MoveAsync(ids, made.Id);
        // The after callback runs before the view switches to the new list and Render redraws.
        after?.Invoke();
        _view = TodoView.List(made.Id);
        Render();
    }

    async Task RenameListAsync(string id)
    {
        var store = _store;
        if (store is null) return;
        // An id no longer among the sections ends the flow silently; otherwise the current name
        // prefills the prompt.
        var section = store.Sections.FirstOrDefault(s => s.Id == id);
        if (section is null) return;
        var name = await AskNameAsync("Rename List", null, section.Name, "Save");
        if (name is null) return;
        await store.RenameSectionAsync(id, name);
    }

    async Task EditListAsync(string id)
    {
        var store = _store;
        if (store is null) return;
        // A non-null refusal is shown as a notice in place of the edit dialog.
        var refusal = TaskListEditModel.Refusal(store, id);
        if (refusal is not null) { _notice.Show(refusal); return; }
        // Each bot contributes its Name paired with the display name from PageKit.BotName.
        var profiles = PageKit.Bots.Select(b => (b.Name, PageKit.BotName(b.Name))).ToList();
        var model = TaskListEditModel.Open(store, id, profiles);
        if (model is null) return;
        // Render runs whatever the dialog returns, so edits appear. A true result then chains into
        // the delete flow, which asks for its own confirmation.
        var declined = await TaskListEditDialog.PresentAsync(XamlRoot, model);
        Render();
        if (declined) await DeleteListAsync(id);
    }

    async Task DeleteListAsync(string id)
    {
        var store = _store;
        if (store is null) return;
        // RunAsync receives a confirm callback taking a title and an optional message. It yields
        // true only when "Delete List" is pressed, and the Close default means Enter cancels.
        await TodoListDelete.RunAsync(store, id, async (title, message) =>
        {
            var dialog = new ContentDialog
            {
                Title = title,
                Content = message == null ? null : PageKit.Text(message, 14, false, muted: true),
                PrimaryButtonText = "Delete List",
                CloseButtonText = "Cancel",
                DefaultButton = ContentDialogButton.Close
            };
            return await PageKit.ShowAsync(XamlRoot, dialog) == ContentDialogResult.Primary;
        });
    }

    /// <summary>
    /// Ready, Alert, and Working or Need get their own colors; every other tone falls to the last
    /// arm.
    /// </summary>
    static Windows.UI.Color ToneColor(TodoTone tone) => tone switch
    {
        TodoTone.Ready => PageKit.Rgb(217, 119, 6),
        TodoTone.Alert => PageKit.Red,
        TodoTone.Working or TodoTone.Need => PageKit.Rgb(110, 110, 115),
        _ => PageKit.Rgb(142, 142, 147)
    };

    /// <summary>Calm row labels for the task's status.</summary>
    static string? CalmStatusLabel(TodoTask task, TodoRowWords words)
    {
        // Only three status strings get a label and any other status yields null. A working task
        // with a helper reads like "Bot is on it", and one without reads "Working".
        return task.Status switch
        {
            "needs_you" => "Needs you",
            "ready" => "Ready",
            "working" => task.Helper is { } helper ? PageKit.BotName(helper) + " is on it" : "Working",
            _ => null
        };
    }

    /// <summary>The row note without a leading "Name: " or "Name asks: " prefix.</summary>
    static string CalmDetailText(TodoTask task, TodoRowWords words)
    {
        var note = words.Note;
        // With no note or no helper, the note is returned unchanged, and a null note becomes "".
        if (string.IsNullOrEmpty(note) || task.Helper is not { } helper) return note ?? "";
        var prefix = PageKit.BotName(helper) + ": ";
        // Prefixes use the helper's display name and ignore case. With display name "Bot" and note
        // "bot asks: pick a time", the "Bot: " check fails, the second check matches, and "pick a
        // time" is returned.
        if (note.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
            return note[prefix.Length..];
        prefix = PageKit.BotName(helper) + " asks: ";
        if (note.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
            return note[prefix.Length..];
        return note;
    }

    /// <summary>
    /// Only priorities 1 to 3 have a tint; any other value, including 0, gives null, and the ring
    /// falls back to the tertiary brush.
    /// </summary>
    internal static Windows.UI.Color? PriorityColor(int priority) => priority switch
    {
        1 => PageKit.Red,
        2 => PageKit.Rgb(238, 148, 0),
        3 => PageKit.Blue,
        _ => null
    };

    /// <summary>The completion circle, with priority tint preserved.</summary>
    internal static Button Circle(TodoTask task, System.Func<Task> toggle)
    {
        var priority = PriorityColor(task.Priority);
        // The priority tint shows only while the task is open.
        var ring = new Ellipse { Width = 20, Height = 20, StrokeThickness = 1.5,
            Stroke = priority is { } p && !task.IsDone ? PageKit.Solid(p) : PageKit.Tertiary };
        var content = new Grid();
        content.Children.Add(ring);
        // A done task has its ring filled and stroked with the accent, replacing any tint, and an
        // icon is layered on top.
        if (task.IsDone)
        {
            ring.Fill = PageKit.Accent;
            ring.Stroke = PageKit.Accent;
            content.Children.Add(new FontIcon { Glyph = "\uE73E", FontSize = 11, Foreground = PageKit.Brush("TextOnAccentFillColorPrimaryBrush") });
        }
        var button = new Button
        {
            Content = content,
            Padding = new Thickness(2),
            Style = PageKit.Style("QuietButtonStyle"),
            VerticalAlignment = VerticalAlignment.Top
        };
        // The accessible name describes what a click will do, which depends on the current done
        // state.
        AutomationProperties.SetName(button, task.IsDone ? "Done. Open it again" : "Mark Done");
        button.Click += (_, _) => toggle();
        // The row's own tapped gesture is the path to the detail. A toggle that also bubbled up
        // would activate that same gesture and reopen the task it just finished.
        button.Tapped += (_, e) => e.Handled = true;
        return button;
    }

    FrameworkElement RowView(TodoTask task, TodoGroupKind kind, DateTimeOffset now, bool arranging = false)
    {
        var body = RowBody(task, kind, now, arranging);
        // The row's tapped gesture never reaches the keyboard. A focusable wrapper handles Enter
        // and Space the same way: while picking it toggles the task, otherwise it opens the detail.
        var wrap = new ContentControl
        {
            Content = body,
            IsTabStop = true,
            UseSystemFocusVisuals = true,
            HorizontalContentAlignment = HorizontalAlignment.Stretch,
            VerticalContentAlignment = VerticalAlignment.Stretch
        };
        AutomationProperties.SetAutomationId(wrap, "tasks.key." + task.Id);
        // The body's accessible name is copied once, so the focusable wrapper announces the row
        // rather than an unnamed container.
        AutomationProperties.SetName(wrap, AutomationProperties.GetName(body));
        wrap.KeyDown += (_, e) =>
        {
            if (e.Key != VirtualKey.Enter && e.Key != VirtualKey.Space) return;
            // Marking the key handled before branching keeps Enter and Space from being processed
            // further up the tree.
            e.Handled = true;
            if (_selection.Active) { TogglePicked(task.Id); return; }
            OpenTask(task.Id);
        };
        return wrap;
    }
}
