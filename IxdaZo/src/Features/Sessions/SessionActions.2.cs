/*
 * Builds the chat-row context menu and the toolbar filter menu, and runs each chosen item against
 * the hub's session store. Store calls go through Prompts.RunAsync with a "Couldn’t …" title,
 * using the XamlRoot the delegate returns at that moment. Rename, delete, new project and chat
 * info first show a dialog and touch the store only when it is confirmed. Branch and new chat
 * navigate only once the store hands back an id. The filter menu is rebuilt from SessionFilterMenu
 * nodes, and Pick applies the chosen action, then refreshes or loads projects when the new state
 * needs it.
 */
using Taltedex.Core.Sessions;
using IxdaZo.Features.Bots;
using IxdaZo.Shell;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using WinRT.Interop;
using Windows.ApplicationModel.DataTransfer;
using Windows.Storage.Pickers;

namespace IxdaZo.Features.Sessions;

/// <summary>
/// Chat row actions and toolbar filter menus, against ListsHub.Sessions. Destructive items go red.
/// </summary>
public sealed class SessionActions
{
    private ListsHub hub;
    /// <summary>
    /// A delegate rather than a stored XamlRoot, so each dialog and prompt asks for the current
    /// root when it opens; it may return null.
    /// </summary>
    private Func<XamlRoot?> root;
    /// <summary>
    /// The panel that hosts the undo pill shown after a successful archive.
    /// </summary>
    private Panel pillHost;

    /// <summary>
    /// Read through hub on every access instead of being cached in the constructor.
    /// </summary>
    private SessionStore Store => hub.Sessions;

    public SessionActions(ListsHub hub, Func<XamlRoot?> root, Panel pillHost)
    {
        this.hub = hub;
        this.root = root;
        this.pillHost = pillHost;
    }

    /// <summary>
    /// An empty glyph leaves the item without an icon. Because run is an Action, a task returned by
    /// the lambda is started but not awaited by the click handler.
    /// </summary>
    private static MenuFlyoutItem Item(string text, string glyph, Action run, bool enabled = true)
    {
        MenuFlyoutItem item = new() { Text = text, IsEnabled = enabled };
        if (glyph.Length > 0) item.Icon = new FontIcon { Glyph = glyph };
        item.Click += (_, _) => run();
        return item;
    }

    /// <summary>Fill a row's flyout with the chat-row menu: pin/project/info/branch/move/archive/delete.</summary>
    public void FillRowMenu(IList<MenuFlyoutItemBase> items, SessionSummary s)
    {
        // Clearing first lets the same flyout be refilled on each open, so labels follow the
        // chat's current pinned, unread and archived state.
        items.Clear();
        items.Add(Item(s.Pinned ? "Unpin" : "Pin", s.Pinned ? "\uE77A" : "\uE718", () => Pin(s)));
        // The label reflects the current state and the call passes the opposite, so an unread chat
        // shows Mark Read and sends false.
        items.Add(Item(s.Unread ? "Mark Read" : "Mark Unread", s.Unread ? "\uE8C3" : "\uE715",
            () => Prompts.RunAsync(root(), s.Unread ? "Couldn’t Mark Chat as Read" : "Couldn’t Mark Chat as Unread", () => Store.SetUnreadAsync(s, !s.Unread))));
        items.Add(new MenuFlyoutSeparator());
        items.Add(Item("Rename…", "\uE8AC", () => RenameAsync(s)));
        items.Add(Item("Branch in New Chat", "\uE8A9", () => BranchAsync(s)));
        SessionProject? project = Store.ProjectOf(s);
        // Offered only when the chat belongs to a project; the new chat starts in that project's
        // root folder.
        if (project != null) items.Add(Item("New Chat in " + project.Label, "\uE8BD", () => NewChatAsync(s.Profile, project.Root)));
        items.Add(MoveMenu(s));
        items.Add(new MenuFlyoutSeparator());
        items.Add(Item("Chat Info", "\uE946", () => InfoAsync(s)));
        items.Add(Item("Copy Chat ID", "\uE8C8", () => Copy(s.Id)));
        items.Add(new MenuFlyoutSeparator());
        items.Add(Item(s.Archived ? "Unarchive" : "Archive", "\uE7B8", () => ArchiveAsync(s)));
        items.Add(new MenuFlyoutSeparator());
        MenuFlyoutItem delete = Item("Delete Chat", "\uE74D", () => DeleteAsync(s));
        // The critical brush marks the destructive item in red.
        delete.Foreground = ThemeBrushes.Get("SystemFillColorCriticalBrush");
        items.Add(delete);
    }

    /// <summary>The Move submenu: every move target, the current one marked; New
    /// Project at the bottom.</summary>
    private MenuFlyoutSubItem MoveMenu(SessionSummary s)
    {
        MenuFlyoutSubItem sub = new()
        {
            Text = "Move to Project",
            Icon = new FontIcon { Glyph = "\uE8B7" },
        };
        SessionProject? current = Store.ProjectOf(s);
        foreach (SessionProject p in Store.MoveTargets(s))
        {
            // A target is checked only when its id matches the chat's current project; with no
            // current project nothing is checked.
            ToggleMenuFlyoutItem target = new() { Text = p.Label, IsChecked = current?.Id == p.Id };
            target.Click += (_, _) =>
            {
                // Picking the project the chat is already in makes no store call.
                if (current?.Id != p.Id)
                    _ = Prompts.RunAsync(root(), "Couldn’t Move Chat", () => Store.MoveAsync(s, p));
            };
            sub.Items.Add(target);
        }
        // The separator appears only when there are targets, so New Project is never preceded by a
        // lone separator.
        if (sub.Items.Count > 0) sub.Items.Add(new MenuFlyoutSeparator());
        // Passing the chat makes the new project also receive it once created.
        sub.Items.Add(Item("New Project…", "\uE8F4", () => NewProjectAsync(s.Profile, s)));
        return sub;
    }

    private static void Copy(string text)
    {
        DataPackage data = new();
        data.SetText(text);
        Clipboard.SetContent(data);
    }

    public Task Pin(SessionSummary s) => Prompts.RunAsync(root(), s.Pinned ? "Couldn’t Unpin Chat" : "Couldn’t Pin Chat", () => Store.SetPinnedAsync(s, !s.Pinned));

    private async Task RenameAsync(SessionSummary s)
    {
        // A null title means the dialog was cancelled and nothing is renamed.
        string? title = await Prompts.TextAsync(root(), "Rename Chat", s.Title, "Untitled Chat", "Save");
        if (title != null) await Prompts.RunAsync(root(), "Couldn’t Rename Chat", () => Store.RenameAsync(s, title));
    }

    private async Task ArchiveAsync(SessionSummary s)
    {
        // Unarchiving shows no pill; archiving shows it only when RunAsync reports success.
        if (s.Archived)
        {
            await Prompts.RunAsync(root(), "Couldn’t Unarchive Chat", () => Store.SetArchivedAsync(s, false));
        }
        else if (await Prompts.RunAsync(root(), "Couldn’t Archive Chat", () => Store.SetArchivedAsync(s, true)))
        {
            // an archived chat leaves the sidebar, so offer the Show > Archived recovery path
            UndoPill.Show(pillHost, "Archived", "Find it in Filter and Sort › Show › Archived.", ArchiveUndoRoute.For(root, Store, s));
        }
    }

    private async Task DeleteAsync(SessionSummary s)
    {
        // Returns before any store call unless the user confirms.
        bool go = await Prompts.ConfirmAsync(root(), "Delete “" + s.Title + "”?", "This chat and its history will be deleted from the computer running Taltedex.", "Delete Chat", true);
        if (!go) return;
        await Prompts.RunAsync(root(), "Couldn’t Delete Chat", () => Store.DeleteAsync(s));
    }

    private async Task BranchAsync(SessionSummary s)
    {
        // Set inside the prompt's lambda; it stays null when branching fails, so no navigation
        // happens.
        string? id = null;
        await Prompts.RunAsync(root(), "Couldn’t Branch Chat", async () => id = await Store.BranchAsync(s));
        if (id != null) Navigator.Go(new ChatDestination(s.Profile, id, s.Title));
    }

    public async Task NewChatAsync(string profile, string? folder = null)
    {
        string? id = null;
        // Same pattern as branching: navigation only follows a store call that produced an id.
        await Prompts.RunAsync(root(), "Couldn’t Start a New Chat", async () => id = await Store.NewChatAsync(profile, folder));
        if (id != null) Navigator.Go(new ChatDestination(profile, id, "New Chat"));
    }

    /// <summary>The new-project dialog, and finishing the Move to Project › New Project… submenu.</summary>
    public async Task NewProjectAsync(string profile, SessionSummary? moving)
    {
        TextBox name = new() { Header = "Name", PlaceholderText = "Project Name", MinWidth = 320 };
        TextBox folder = new() { Header = "Folder", PlaceholderText = "~/Projects/…", Description = "Leave it blank to make a new folder named after the project." };
        ContentDialog dialog = new()
        {
            Title = "New Project",
            PrimaryButtonText = "Create",
            CloseButtonText = "Cancel",
            XamlRoot = root(),
            DefaultButton = ContentDialogButton.Primary,
            Content = new StackPanel { Spacing = 12, Children = { name, folder } },
            IsPrimaryButtonEnabled = false,
        };
        // Create starts disabled and is enabled only while the name holds a non-whitespace
        // character.
        name.TextChanged += (_, _) => dialog.IsPrimaryButtonEnabled = name.Text.Trim().Length > 0;
        if (await dialog.ShowAsync() != ContentDialogResult.Primary) return;
        // Creating and moving share one prompt, so a failed move is reported under the same title,
        // and the move runs only after the project exists.
        await Prompts.RunAsync(root(), "Couldn’t Create Project", async () =>
        {
            SessionProject project = await Store.CreateProjectAsync(name.Text, folder.Text, profile);
            if (moving != null) await Store.MoveAsync(moving, project);
        });
    }

    /// <summary>Native "Chat Info" dialog: identity, owner, gateway, source.</summary>
    public async Task InfoAsync(SessionSummary s)
    {
        // Without a sidebar row for this profile and id the dialog is not shown at all.
        SidebarSessionRow? row = Store.Row(s.Profile, s.Id);
        if (row == null) return;
        string owner = SessionRules.OwnerName(s.Profile, Store.BotNames);
        string? note = ChatInfoPanel.GatewayNote(hub.Client.Rpc.State);
        List<ChatInfoRow> rows = ChatInfoRows.Rows(
            row, owner, hub.Client.Session.Address.Base.Host, note);
        Brush secondary = ThemeBrushes.Get("TextFillColorSecondaryBrush");
        StackPanel stack = new() { Spacing = 10, MinWidth = 380 };
        stack.Children.Add(new TextBlock { Text = string.IsNullOrWhiteSpace(s.Title) ? "This chat" : s.Title, FontWeight = FontWeights.SemiBold, TextWrapping = TextWrapping.Wrap });
        foreach (ChatInfoRow r in rows)
        {
            Grid line = new() { ColumnSpacing = 12 };
            // A fixed 90-pixel label column keeps values aligned across rows.
            line.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(90) });
            line.ColumnDefinitions.Add(new ColumnDefinition());
            line.Children.Add(new TextBlock { Text = r.Label, Foreground = secondary });
            StackPanel value = new();
            // Rows flagged Mono use the app's CodeFont resource; others use the default XAML font.
            value.Children.Add(new TextBlock { Text = r.Value, IsTextSelectionEnabled = true, TextWrapping = TextWrapping.Wrap, FontFamily = r.Mono ? (Microsoft.UI.Xaml.Media.FontFamily)Application.Current.Resources["CodeFont"] : Microsoft.UI.Xaml.Media.FontFamily.XamlAutoFontFamily });
            if (r.Note != null) value.Children.Add(new TextBlock { Text = r.Note, FontSize = 12, Foreground = secondary });
            Grid.SetColumn(value, 1);
            line.Children.Add(value);
            MenuFlyout menu = new();
            menu.Items.Add(Item("Copy", "\uE8C8", () =>
            {
                // Each row's copy text is "Label: Value (Note)", or "Label: Value" without a note;
                // a row labelled Host with value a.local and no note copies "Host: a.local".
                string? note = r.Note;
                Copy(note != null ? $"{r.Label}: {r.Value} ({note})" : r.Label + ": " + r.Value);
            }));
            line.ContextFlyout = menu;
            stack.Children.Add(line);
        }
        ContentDialogResult result = await new ContentDialog
        {
            Title = "Chat Info",
            CloseButtonText = "Done",
            PrimaryButtonText = "Copy Chat Info",
            XamlRoot = root(),
            Content = new ScrollViewer { Content = stack, MaxHeight = 480 },
        }.ShowAsync();
        // The primary button copies every row together in the format ChatInfoRows.CopyText builds
        // for this profile.
        if (result == ContentDialogResult.Primary)
            Copy(ChatInfoRows.CopyText(rows, s.Profile));
    }

    // MARK: - Toolbar filter menus

    /// <summary>The toolbar's filter funnel: submenus and radio groups. Built fresh on each
    /// open so its checks reflect the current prefs.</summary>
    public MenuFlyout FilterMenu(string? homeBot)
    {
        MenuFlyout menu = new();
        // Nodes come from the store's current filter state, which is why a fresh menu shows
        // current checks.
        foreach (SessionFilterNode node in SessionFilterMenu.Nodes(Store.FilterState()))
            AddNode(menu.Items, node, null, homeBot);
        return menu;
    }

    private void AddNode(IList<MenuFlyoutItemBase> into, SessionFilterNode node, string? radioGroup, string? homeBot)
    {
        // Inline nodes add no submenu: their children go straight into the parent list, after a
        // separator unless the list is still empty, and they leave any radio group.
        if (node.Inline)
        {
            if (into.Count > 0) into.Add(new MenuFlyoutSeparator());
            foreach (SessionFilterNode child in node.Children ?? new List<SessionFilterNode>())
                AddNode(into, child, null, homeBot);
            return;
        }
        if (node.Children != null)
        {
            MenuFlyoutSubItem sub = new() { Text = node.Title };
            foreach (SessionFilterNode child in node.Children)
                AddNode(sub.Items, child, node.Single ? node.Id : null, homeBot);
            into.Add(sub);
            return;
        }
        // Radio items are chosen inside a radio group; NewProject, Clear and ReadAll are one-shot
        // commands with no check; every other leaf is a toggle.
        MenuFlyoutItem item = radioGroup != null
            ? new RadioMenuFlyoutItem { GroupName = radioGroup, IsChecked = node.Checked }
            : node.Action?.Kind is SessionFilterActionKind.NewProject or SessionFilterActionKind.Clear or SessionFilterActionKind.ReadAll
                ? new MenuFlyoutItem()
                : new ToggleMenuFlyoutItem { IsChecked = node.Checked };
        item.Text = node.Title;
        item.IsEnabled = !node.Disabled;
        SessionFilterAction? action = node.Action;
        // Nodes without an action are added but do nothing when clicked.
        if (action != null) item.Click += (_, _) => Pick(action, homeBot);
        into.Add(item);
    }

    private void Pick(SessionFilterAction action, string? homeBot)
    {
        if (action.Kind == SessionFilterActionKind.NewProject)
        {
            // The project goes to the bot currently filtered, falling back to homeBot, and no chat
            // is moved into it.
            _ = NewProjectAsync(Store.BotFilter ?? homeBot, null);
            return;
        }
        if (action.Kind == SessionFilterActionKind.ReadAll)
        {
            // Started without waiting for completion or handling failure here.
            _ = Store.MarkAllReadAsync();
            return;
        }
        // The limit is compared before and after so only a larger limit fetches more rows; going
        // from 20 to 40 refreshes, going from 40 to 20 does not.
        int recentsBefore = Store.RecentsLimit;
        Store.ApplyFilter(action, homeBot);
        if (Store.RecentsLimit > recentsBefore) _ = Store.RefreshAsync();
        // Grouping by project needs the project list, so it is loaded when that grouping is
        // chosen.
        if (action.Kind == SessionFilterActionKind.Group && Store.Prefs.GroupBy == SessionGroupBy.Project)
            _ = Store.LoadProjectsAsync();
    }
}
