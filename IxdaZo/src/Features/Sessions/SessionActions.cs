/*
 * Builds a chat row's context menu and the Filter and Sort flyout, and runs their commands against
 * the hub's session store. Items capture the chat summary they were built for, so labels and
 * toggled values reflect its state at build time. Most store calls go through Prompts.RunAsync
 * with a failure title, and navigation or the undo pill follow only once that call succeeds.
 */
using Taltedex.Core.Sessions;
using IxdaZo.Features.Bots;
using IxdaZo.Services;
using IxdaZo.Shell;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;

namespace IxdaZo.Features.Sessions;

/// <summary>Everything a session row's context menu or the list's filter button can do.</summary>
public sealed class SessionActions(ListsHub hub, Func<XamlRoot> root, Panel pillHost)
{
    /// <summary>
    /// Read through the hub on every use, so actions always use the store the hub holds now.
    /// </summary>
    private SessionStore Store => hub.Sessions;

    /// <summary>A menu row with a leading glyph.</summary>
    private static MenuFlyoutItem Item(string text, string glyph, Action run, bool enabled = true)
    {
        var i = new MenuFlyoutItem { Text = text, IsEnabled = enabled };
        if (glyph.Length > 0) i.Icon = new FontIcon { Glyph = glyph };
        i.Click += (_, _) => run();
        return i;
    }

    /// <summary>Pin, rename, branch, move, info, archive or delete.</summary>
    public void FillRowMenu(IList<MenuFlyoutItemBase> items, SessionSummary s)
    {
        // Clears first so the same flyout can be refilled each time it opens without stacking
        // duplicate rows.
        items.Clear();
        // Label, glyph and the value sent to the store all come from s at build time; choosing Pin
        // on an unpinned chat sends true.
        items.Add(Item(s.Pinned ? "Unpin" : "Pin", s.Pinned ? "\uE77A" : "\uE718", () => Pin(s)));
        items.Add(Item(s.Unread ? "Mark Read" : "Mark Unread", s.Unread ? "\uE8C3" : "\uE715", () => Prompts.RunAsync(root(), s.Unread ? "Couldn’t Mark Chat as Read" : "Couldn’t Mark Chat as Unread", () => Store.SetUnreadAsync(s, !s.Unread))));
        items.Add(new MenuFlyoutSeparator());
        items.Add(Item("Rename…", "\uE8AC", () => RenameAsync(s)));
        items.Add(Item("Branch in New Chat", "\uE8A9", () => BranchAsync(s)));
        var project = Store.ProjectOf(s);
        // Shown only when the chat belongs to a project; the new chat opens in that project's root
        // folder under the same profile.
        if (project is not null) items.Add(Item("New Chat in " + project.Label, "\uE8BD", () => NewChatAsync(s.Profile, project.Root)));
        items.Add(MoveMenu(s));
        items.Add(new MenuFlyoutSeparator());
        items.Add(Item("Chat Info", "\uE946", () => InfoAsync(s)));
        items.Add(Item("Copy Chat ID", "\uE8C8", () => Copy(s.Id)));
        items.Add(new MenuFlyoutSeparator());
        items.Add(Item(s.Archived ? "Unarchive" : "Archive", "\uE7B8", () => ArchiveAsync(s)));
        items.Add(new MenuFlyoutSeparator());
        var delete = Item("Delete Chat", "\uE74D", () => DeleteAsync(s));
        delete.Foreground = ThemeBrushes.Get("SystemFillColorCriticalBrush");
        items.Add(delete);
    }

    /// <summary>The projects a chat can move to, the current one checked, then a way to make a new one.</summary>
    private MenuFlyoutSubItem MoveMenu(SessionSummary s)
    {
        var menu = new MenuFlyoutSubItem { Text = "Move to Project", Icon = new FontIcon { Glyph = "\uE8B7" } };
        var current = Store.ProjectOf(s);
        foreach (var p in Store.MoveTargets(s))
        {
            // The chat's current project is shown checked; a chat with no project leaves every
            // target unchecked because current is null.
            var item = new ToggleMenuFlyoutItem { Text = p.Label, IsChecked = current?.Id == p.Id };
            item.Click += (_, _) =>
            {
                // Choosing the current project does nothing, so only a real change reaches the
                // store.
                if (current?.Id != p.Id) Prompts.RunAsync(root(), "Couldn’t Move Chat", () => Store.MoveAsync(s, p));
            };
            menu.Items.Add(item);
        }
        // The separator is added only after at least one target, so an empty list doesn't open
        // with a stray divider.
        if (menu.Items.Count > 0) menu.Items.Add(new MenuFlyoutSeparator());
        // Passes the chat along so the new project is created and the chat moved into it in one
        // step.
        menu.Items.Add(Item("New Project…", "\uE8F4", () => NewProjectAsync(s.Profile, s)));
        return menu;
    }

    private static void Copy(string text) => SafeClipboard.TrySetText(text);

    // MARK: - Actions

    public Task Pin(SessionSummary s) => Prompts.RunAsync(root(), s.Pinned ? "Couldn’t Unpin Chat" : "Couldn’t Pin Chat", () => Store.SetPinnedAsync(s, !s.Pinned));

    private async Task RenameAsync(SessionSummary s)
    {
        // A null result is taken as the dialog being dismissed, and nothing is saved.
        var title = await Prompts.TextAsync(root(), "Rename Chat", s.Title, "Untitled Chat", "Save");
        if (title is not null) await Prompts.RunAsync(root(), "Couldn’t Rename Chat", () => Store.RenameAsync(s, title));
    }

    private async Task ArchiveAsync(SessionSummary s)
    {
        // Unarchiving offers no undo pill; only the archive path below does.
        if (s.Archived)
        {
            await Prompts.RunAsync(root(), "Couldn’t Unarchive Chat", () => Store.SetArchivedAsync(s, false));
            return;
        }
        // RunAsync's boolean result gates the pill, so a failed archive never offers an undo;
        // ArchiveUndoRoute.For also records this undo as Last.
        var done = await Prompts.RunAsync(root(), "Couldn’t Archive Chat", () => Store.SetArchivedAsync(s, true));
        if (done)
            UndoPill.Show(pillHost, "Archived", "Find it in Filter and Sort › Show › Archived.",
                ArchiveUndoRoute.For(root, Store, s));
    }

    private async Task DeleteAsync(SessionSummary s)
    {
        // Nothing is deleted unless the confirmation returns true.
        if (!await Prompts.ConfirmAsync(root(), "Delete “" + s.Title + "”?", "This chat and its history will be deleted from the computer running Taltedex.", "Delete Chat", true)) return;
        await Prompts.RunAsync(root(), "Couldn’t Delete Chat", () => Store.DeleteAsync(s));
    }

    private async Task BranchAsync(SessionSummary s)
    {
        // id is set inside the prompt-wrapped lambda; if the branch doesn't complete it stays null
        // and no navigation happens.
        string? id = null;
        await Prompts.RunAsync(root(), "Couldn’t Branch Chat", async () => id = await Store.BranchAsync(s));
        if (id is not null) Navigator.Go(new ChatDestination(s.Profile, id, s.Title));
    }

    public async Task NewChatAsync(string profile, string? folder = null)
    {
        // Same capture pattern as BranchAsync: navigation happens only when the store returned an
        // id.
        string? id = null;
        await Prompts.RunAsync(root(), "Couldn’t Start a New Chat", async () => id = await Store.NewChatAsync(profile, folder));
        if (id is not null) Navigator.Go(new ChatDestination(profile, id, "New Chat"));
    }

    public async Task NewProjectAsync(string profile, SessionSummary? moving)
    {
        var name = new TextBox { Header = "Name", PlaceholderText = "Project Name", MinWidth = 320 };
        var folder = new TextBox { Header = "Folder", PlaceholderText = "~/Projects/…", Description = "Leave it blank to make a new folder named after the project." };
        var dialog = new ContentDialog
        {
            Title = "New Project", PrimaryButtonText = "Create", CloseButtonText = "Cancel",
            XamlRoot = root(), DefaultButton = ContentDialogButton.Primary,
            Content = new StackPanel { Spacing = 12, Children = { name, folder } },
            IsPrimaryButtonEnabled = false,
        };
        // Create stays disabled until the name has a non-whitespace character; the folder may stay
        // empty.
        name.TextChanged += (_, _) => dialog.IsPrimaryButtonEnabled = name.Text.Trim().Length > 0;
        if (await SafeDialog.ShowAsync(root(), dialog) != ContentDialogResult.Primary) return;
        await Prompts.RunAsync(root(), "Couldn’t Create Project", async () =>
        {
            // Name and folder are passed untrimmed, as typed, with a blank folder arriving as an
            // empty string.
            var project = await Store.CreateProjectAsync(name.Text, folder.Text, profile);
            // Create and move share one prompt, so if creation throws the move is skipped and only
            // the Couldn't Create Project message shows.
            if (moving is not null) await Store.MoveAsync(moving, project);
        });
    }

    /// <summary>Shows the chat's details in a dialog; each row copies on its own, the primary button copies them all.</summary>
    public async Task InfoAsync(SessionSummary s)
    {
        var row = Store.Row(s.Profile, s.Id);
        // Returns without a dialog when the store has no row for this profile and id.
        if (row is null) return;
        var owner = SessionRules.OwnerName(s.Profile, Store.BotNames);
        var note = Taltedex.Core.Sessions.ChatInfoPanel.GatewayNote(hub.Client.Rpc.State);
        var rows = ChatInfoRows.Rows(row, owner, hub.Client.Session.Address.Base.Host, note);
        var muted = ThemeBrushes.Get("TextFillColorSecondaryBrush");
        var stack = new StackPanel { Spacing = 10, MinWidth = 380 };
        // A blank or whitespace title falls back to This chat.
        stack.Children.Add(new TextBlock { Text = string.IsNullOrWhiteSpace(s.Title) ? "This chat" : s.Title, FontWeight = Microsoft.UI.Text.FontWeights.SemiBold, TextWrapping = TextWrapping.Wrap });
        foreach (var r in rows)
        {
            var line = new Grid { ColumnSpacing = 12 };
            line.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(90) });
            line.ColumnDefinitions.Add(new ColumnDefinition());
            line.Children.Add(new TextBlock { Text = r.Label, Foreground = muted });
            var value = new StackPanel();
            // Mono values use the app's CodeFont resource; others use the default XAML font.
            value.Children.Add(new TextBlock { Text = r.Value, IsTextSelectionEnabled = true, TextWrapping = TextWrapping.Wrap, FontFamily = r.Mono ? (FontFamily)Microsoft.UI.Xaml.Application.Current.Resources["CodeFont"] : FontFamily.XamlAutoFontFamily });
            if (r.Note is not null) value.Children.Add(new TextBlock { Text = r.Note, FontSize = 12, Foreground = muted });
            Grid.SetColumn(value, 1); line.Children.Add(value);
            var copyOne = new MenuFlyout();
            // Copies Label: Value, or Label: Value (Note) when a note exists; a row labelled ID
            // with value abc and no note copies ID: abc.
            copyOne.Items.Add(Item("Copy", "\uE8C8", () => Copy(r.Note is null ? r.Label + ": " + r.Value : $"{r.Label}: {r.Value} ({r.Note})")));
            line.ContextFlyout = copyOne;
            stack.Children.Add(line);
        }
        var dialog = new ContentDialog { Title = "Chat Info", CloseButtonText = "Done", PrimaryButtonText = "Copy Chat Info", Content = new ScrollViewer { Content = stack, MaxHeight = 480 } };
        if (await SafeDialog.ShowAsync(root(), dialog) == ContentDialogResult.Primary)
        {
            // The primary button copies every row at once, with the profile also passed to
            // CopyText.
            Copy(ChatInfoRows.CopyText(rows, s.Profile));
        }
    }

    // MARK: - Filter and sort

    /// <summary>The Filter and Sort flyout.</summary>
    public MenuFlyout FilterMenu(string homeBot)
    {
        var menu = new MenuFlyout();
        // The menu is a snapshot of the store's filter state when built; top-level nodes start
        // outside any radio group.
        foreach (var node in SessionFilterMenu.Nodes(Store.FilterState()))
            Item(menu.Items, node, radioGroup: null);
        return menu;

        // This local Item hides the row-menu helper of the same name inside FilterMenu and
        // recurses through the node tree.
        void Item(IList<MenuFlyoutItemBase> into, SessionFilterNode node, string? radioGroup)
        {
            // Inline nodes add no submenu: their children join the current list behind a
            // separator, skipped while the list is empty, and never form a radio group.
            if (node.Inline)
            {
                if (into.Count > 0) into.Add(new MenuFlyoutSeparator());
                foreach (var child in node.Children ?? []) Item(into, child, null);
                return;
            }
            if (node.Children is not null)
            {
                var sub = new MenuFlyoutSubItem { Text = node.Title };
                // A Single submenu makes its direct children radio items grouped by the submenu's
                // Id, so only one can be checked.
                foreach (var child in node.Children) Item(sub.Items, child, node.Single ? node.Id : null);
                into.Add(sub);
                return;
            }
            // Leaf kind: a radio item inside a Single group, a plain command for new project, mark
            // all read and refresh, otherwise a checkable toggle.
            MenuFlyoutItem item = radioGroup is not null
                ? new RadioMenuFlyoutItem { GroupName = radioGroup, IsChecked = node.Checked }
                : node.Action?.Kind is SessionFilterActionKind.NewProject or SessionFilterActionKind.MarkAllRead or SessionFilterActionKind.Refresh
                    ? new MenuFlyoutItem() : new ToggleMenuFlyoutItem { IsChecked = node.Checked };
            item.Text = node.Title;
            item.IsEnabled = !node.Disabled;
            if (node.Action is { } action)
                item.Click += (_, _) => Pick(action, homeBot);
            into.Add(item);
        }
    }

    /// <summary>Runs the action of a filter menu item.</summary>
    private void Pick(SessionFilterAction action, string homeBot)
    {
        switch (action.Kind)
        {
            case SessionFilterActionKind.NewProject:
                // A project made from the filter menu belongs to the filtered bot, or homeBot when
                // no bot filter is set, and moves no chat.
                NewProjectAsync(Store.BotFilter ?? homeBot, moving: null);
                break;
            case SessionFilterActionKind.MarkAllRead:
                Store.MarkAllReadAsync();
                break;
            default:
                // RecentsLimit is read before applying so only a larger limit triggers a refresh;
                // going from 50 to 100 refreshes, while 100 to 50 does not.
                var was = Store.RecentsLimit;
                Store.ApplyFilter(action, homeBot);
                if (Store.RecentsLimit > was) Store.RefreshAsync();
                // Only a Group action that leaves grouping on Project loads the projects.
                if (action.Kind == SessionFilterActionKind.Group && Store.Prefs.GroupBy == SessionGroupBy.Project)
                    Store.LoadProjectsAsync();
                break;
        }
    }
}
