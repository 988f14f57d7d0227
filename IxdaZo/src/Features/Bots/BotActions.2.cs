/*
 * Builds the bot command menus, the New Bot and Edit Bot dialogs and the Bot Info card, and turns
 * each choice into a call on the bot store reached through the hub. FillBotMenu, FillSectionMenu
 * and FillAddMenu fill a caller-supplied item list through Group, which puts a divider before
 * every non-empty group except the first. Pin, move, hide, duplicate, bot delete and section
 * rename and delete run inside Prompts.RunAsync with a failure title, while mute and read-state
 * changes call the store directly. Hiding a bot and deleting a section show an undo pill in the
 * host panel. Static hooks (ChangeFace, PlaceItems, AddItems) let other displays add commands, and
 * the XamlRoot is fetched through a delegate each time a dialog or menu needs it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using IxdaZo.Features.Screen;
using Taltedex.Core;
using Taltedex.Core.Bots;
using Taltedex.Core.Sessions;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;

namespace IxdaZo.Features.Bots;

/// The one command set every bot-shaped object carries: its row in Chats, its tile
/// on the Bots page, its avatar.
public sealed class BotActions
{
    /// <summary>
    /// Source of the bot store, the live sessions and the client session shown in the info card
    /// footer.
    /// </summary>
    private ListsHub _hub;
    /// <summary>
    /// Called on every use rather than stored as a value, so each dialog and flyout attaches to
    /// whatever root the delegate returns at that moment.
    /// </summary>
    private Func<Microsoft.UI.Xaml.XamlRoot> _root;
    /// <summary>
    /// Panel that receives the undo pills shown by Hide and DeleteSectionAsync.
    /// </summary>
    private Panel _pillHost;

    public BotActions(ListsHub hub, Func<XamlRoot> root, Panel pillHost)
    {
        _hub = hub;
        _root = root;
        _pillHost = pillHost;
    }

    /// <summary>
    /// Re-reads _hub.Bots on each access, so every call below goes to the store the hub holds at
    /// that moment.
    /// </summary>
    BotStore Store => _hub.Bots;

    /// Pages are wired in. Bot Info can open them, and Ctrl+K and Trigger Actions reach the
    /// same commands from the keyboard.
    public Action<string> ViewSessions { get; set; }
    /// <summary>
    /// Called with the bot id; when unset, the New Chat command and link do nothing because they
    /// invoke it null-safely.
    /// </summary>
    public Action<string> NewChat { get; set; }

    /// <summary>
    /// Static hook; when it is null, FillBotMenu leaves Change Face… out of the menu entirely.
    /// </summary>
    public static Action<BotRow, XamlRoot> ChangeFace { get; set; }

    // MARK: - The menu

    public static readonly List<Func<BotRow, XamlRoot, MenuFlyoutItemBase>> PlaceItems = new();

    /// MARK: - Add bot / section

    /// Commands other displays add so + offers them here.
    public static readonly List<Func<XamlRoot, MenuFlyoutItemBase>> AddItems = new();

    /// <summary>
    /// Shows the New Bot dialog, keeps the Create button in step with the typed name, and creates
    /// the bot when Create is pressed.
    /// </summary>
    public async Task NewBotAsync()
    {
        var name = new TextBox { Header = "Name", PlaceholderText = "inbox-triage",
            Description = "Lowercase letters, numbers and dashes. Spaces become dashes." };
        var title = new TextBox { Header = "Display Name", PlaceholderText = "Inbox Triage",
            Description = "The name shown in lists. Leave it blank to use the Name." };
        var about = new TextBox { Header = "Description", PlaceholderText = "What should this bot help with?",
            AcceptsReturn = true, TextWrapping = TextWrapping.Wrap, MinHeight = 72 };
        var note = new TextBlock { TextWrapping = TextWrapping.Wrap, FontSize = 12,
            Foreground = ThemeBrushes.Get("SystemFillColorCriticalBrush") };
        var face = new TextBlock
        {
            Text = "The bot gets a shape from its name. You can change it once the bot is created.",
            TextWrapping = TextWrapping.Wrap, FontSize = 12,
            Foreground = ThemeBrushes.Get("TextFillColorSecondaryBrush"),
        };

        var dialog = new ContentDialog
        {
            Title = "New Bot",
            PrimaryButtonText = "Create",
            CloseButtonText = "Cancel",
            XamlRoot = _root(),
            DefaultButton = ContentDialogButton.Primary,
            Content = new StackPanel
            {
                Spacing = 12, MinWidth = 360,
                Children = { name, note, title, about, face },
            },
        };

        void Check()
        {
            // The id is derived from both the name and the display name, which is why edits to
            // either box re-run this check; only the id part of the result is used.
            var (id, _, _) = BotIdentity.ProfileIdentity(name.Text, title.Text);
            // An empty id skips the store lookup, so no "already exists" note appears while the
            // box is blank.
            var taken = id.Length > 0 && Store.IsTaken(id);

            // Clearing the note on every non-taken pass also removes an earlier error from a
            // failed create.
            note.Text = taken ? $"A bot named “{id}” already exists." : "";
            // Create stays disabled until the id is valid and free, so a taken name can only fail
            // later if the store rejects it during creation.
            dialog.IsPrimaryButtonEnabled = BotIdentity.IsValidProfileId(id) && !taken;
        }

        name.TextChanged += (_, _) => Check();
        title.TextChanged += (_, _) => Check();
        // Runs once before the dialog opens so the button state matches the empty fields from the
        // start.
        Check();

        // A gateway probe can take seconds. Keep the dialog open until creation
        // finishes, otherwise a second click can create twice.
        dialog.PrimaryButtonClick += async (d, e) =>
        {
            // The deferral keeps the dialog waiting until Complete in finally; without it the
            // async handler would return at its first await and the dialog would close with
            // creation still running.
            var deferral = e.GetDeferral();
            d.PrimaryButtonText = "Creating…";
            d.IsPrimaryButtonEnabled = false;
            try
            {
                // The raw texts go to the store, which may still reject the name with
                // NewBotNameException even though Check allowed it.
                var made = await Store.CreateBotAsync(name.Text, title.Text, about.Text);
                // Makes the new bot the visible one, then navigates only if the store can return
                // it by name; a null lookup just lets the dialog close.
                _hub.Bots.VisibleBot = made.Name;
                // Land in the new bot's first conversation.
                var created = Store.Bot(made.Name);
                if (created != null) Shell.Navigator.Go(new Shell.BotChatDestination(created.Model));
            }
            catch (BotStore.NewBotNameException ex)
            {
                note.Text = ex.Message;
                e.Cancel = true;           // keep the dialog open to fix it
            }
            catch (BotWriteException ex)
            {
                // A write failure also keeps the dialog open, showing the store's reason in the
                // same note used for name problems.
                e.Cancel = true;
                note.Text = ex.Reason;
            }
            finally
            {
                // Runs on success too; when e.Cancel stays false, Complete lets the dialog close
                // after the button is restored.
                d.PrimaryButtonText = "Create";
                d.IsPrimaryButtonEnabled = true;
                deferral.Complete();
            }
        };

        // Returns once the dialog closes, either from Cancel or after a create that did not cancel
        // the close.
        await dialog.ShowAsync();
    }

    /// <summary>
    /// Returns false when the user declines the confirmation; otherwise returns what
    /// Prompts.RunAsync returns for the store delete.
    /// </summary>
    public async Task<bool> DeleteAsync(BotRow bot)
    {
        if (!await Prompts.ConfirmAsync(_root(), $"Delete “{bot.Name}”?",
            $"{bot.Name}’s memory, skills, settings and chats are deleted from the computer running Taltedex. This can’t be undone.",
            "Delete Bot", true)) return false;
        return await Prompts.RunAsync(_root(), $"Couldn’t Delete {bot.Name}", () => Store.DeleteAsync(bot.Id, bot.Name));
    }

    /// <summary>
    /// Builds one flyout item; when the action wraps an async method, the click starts it and does
    /// not wait for it.
    /// </summary>
    static MenuFlyoutItem Item(string text, string glyph, Action run, bool enabled = true)
    {
        var item = new MenuFlyoutItem
        {
            Text = text,
            Icon = new FontIcon { Glyph = glyph },
            IsEnabled = enabled,
        };
        item.Click += (_, _) => run();
        return item;
    }

    /// <summary>
    /// Adds a divider only when the list already holds items and the group is non-empty, so there
    /// is never a leading divider or an empty group. Example: Group([Pin]) then Group([Info, Edit])
    /// gives Pin, divider, Info, Edit.
    /// </summary>
    static void Group(IList<MenuFlyoutItemBase> items, params MenuFlyoutItemBase[] group)
    {
        if (group.Length == 0) return;
        if (items.Count > 0) items.Add(new MenuFlyoutSeparator());
        foreach (var i in group) items.Add(i);
    }

    /// The bot's command set, in groups separated by dividers.
    public void FillBotMenu(IList<MenuFlyoutItemBase> items, BotRow bot)
    {
        // Clearing first lets the same flyout be refilled from current state on each open instead
        // of piling up items.
        items.Clear();
        // Captured once to decide between Unmute and the Mute submenu; the click handlers read a
        // fresh time when they run.
        var now = DateTimeOffset.UtcNow;

        // A hidden bot still offers Unpin when it is pinned.
        if (!bot.Hidden || bot.Pinned)
            Group(items, Item(bot.Pinned ? "Unpin" : "Pin",
                bot.Pinned ? "\uE77A" : "\uE718", () => Pin(bot, !bot.Pinned)));

        // Bot Info and Edit always lead the quick group; the optional commands follow in a fixed
        // order.
        var quick = new List<MenuFlyoutItemBase>
        {
            Item("Bot Info", "\uE946", () => ShowInfoAsync(bot)),
            Item("Edit Bot…", "\uE70F", () => EditAsync(bot)),
        };
        if (ChangeFace != null)
            quick.Add(Item("Change Face…", "\uE76E", () => ChangeFace(bot, _root())));
        quick.Add(Item("New Chat", "\uE8BD", () => NewChat?.Invoke(bot.Id)));
        // View Sessions is offered only for bots shown in Bots.
        if (!bot.Hidden) quick.Add(Item("View Sessions", "\uE8F2", () => ViewSessions?.Invoke(bot.Id)));
        // Each feature returns an item or null, and a null adds nothing.
        if (ScreenFeature.MenuItem(bot) is { } screen) quick.Add(screen);
        if (Browser.BrowserFeature.MenuItem(bot) is { } browser)
            quick.Add(browser);
        if (Browser.BrowserFeature.ChoiceMenuItem(bot, _root) is { } browserChoice)
            quick.Add(browserChoice);
        Group(items, quick.ToArray());

        var commands = new List<MenuFlyoutItemBase>();
        // A bot that is muted right now gets a single Unmute command; otherwise a Mute submenu
        // lists every choice except Off.
        if (Store.MuteOf(bot.Id, now) != null)
            commands.Add(Item("Unmute", "\uE767", () => Store.SetMute(bot.Id, MuteChoice.Off, DateTimeOffset.UtcNow)));
        else
        {
            var mute = new MenuFlyoutSubItem { Text = "Mute", Icon = new FontIcon { Glyph = "\uE74F" } };
            // The foreach variable is fresh on each pass, so each submenu item's lambda sets its
            // own choice.
            foreach (var c in Enum.GetValues<MuteChoice>().Where(c => c != MuteChoice.Off))
                mute.Items.Add(Item(BotMutes.Title(c), "", () => Store.SetMute(bot.Id, c, DateTimeOffset.UtcNow)));
            commands.Add(mute);
        }

        if (bot.Hidden) commands.Add(Item("Show in Bots", "\uE7B3", () => Hide(bot, false)));
        // Mark as Unread is shown but disabled when the bot has no open conversation id.
        commands.Add(bot.Unread
            ? Item("Mark as Read", "\uE8C3", () => Store.MarkRead(bot.Id))
            : Item("Mark as Unread", "\uE715", () => Store.MarkUnread(bot.Id), bot.OpenId != null));
        // The Chats Under submenu is offered only for bots shown in Bots.
        if (!bot.Hidden) commands.Add(ChatsUnderMenu(bot));
        Group(items, commands.ToArray());

        // Move to Section always heads this group, so the group is never empty.
        var moves = new List<MenuFlyoutItemBase> { MoveMenu(bot) };
        // Pin moves appear only for pinned bots and depend on the index compared with the tile
        // count. Example: with 3 tiles, index 0 offers only Move Pin Down, index 2 only Move Pin
        // Up.
        if (bot.PinOrder is { } p)
        {
            if (p > 0) moves.Add(Item("Move Pin Up", "\uE70E", () => Store.MovePin(bot.Id, -1)));
            if (p < Store.Layout.Tiles.Count - 1) moves.Add(Item("Move Pin Down", "\uE70D", () => Store.MovePin(bot.Id, 1)));
        }
        // Each registered factory runs on every menu build with the current root, and a null
        // result adds nothing.
        foreach (var make in PlaceItems)
            if (make(bot, _root()) is { } placed) moves.Add(placed);
        moves.Add(Item("Duplicate Bot", "\uE8C8", () => DuplicateAsync(bot)));
        Group(items, moves.ToArray());

        // Hide from Bots appears only for shown bots; hidden bots got Show in Bots in the commands
        // group instead.
        if (!bot.Hidden) Group(items, Item("Hide from Bots", "\uED1A", () => Hide(bot, true)));
        if (!Store.IsDefaultBot(bot.Id))
        {
            // The default root never gets a delete command.
            var delete = Item("Delete Bot…", "\uE74D", () => DeleteAsync(bot));
            delete.Foreground = ThemeBrushes.Get("SystemFillColorCriticalBrush");
            Group(items, delete);
        }
    }

    /// <summary>
    /// Builds the per-bot chats submenu plus an All Bots submenu; Device.ChatsUnder is keyed by bot
    /// id for overrides and by "*" for the setting shared by all bots.
    /// </summary>
    MenuFlyoutSubItem ChatsUnderMenu(BotRow bot)
    {
        var menu = new MenuFlyoutSubItem
        {
            Text = $"Chats Under {bot.Name}",
            Icon = new FontIcon { Glyph = "\uE8F2" },
        };

        // A missing key gives null, and a null parse result is treated as no override, which
        // checks "Same as All Bots".
        var override_ = BotChatsChoice.Parse(Store.Device.ChatsUnder.GetValueOrDefault(bot.Id));
        // The all-bots value falls back to BotChatsChoice.Initial, so `all` is never null when its
        // Mode is read below.
        var all = BotChatsChoice.Parse(Store.Device.ChatsUnder.GetValueOrDefault("*"))
                  ?? BotChatsChoice.Initial;

        var preset = new ToggleMenuFlyoutItem
        {
            Text = "Same as All Bots",
            IsChecked = override_ == null,
        };
        // Writes null under this bot's key.
        preset.Click += (_, _) => Store.SetChatsUnder(bot.Id, null);
        menu.Items.Add(preset);

        menu.Items.Add(new MenuFlyoutSeparator());

        // These three modes are written with a fixed count of 2 and are checked by mode alone.
        foreach (var mode in new[] { BotChatsMode.NoChats, BotChatsMode.LatestChat, BotChatsMode.RecentChats })
        {
            var item = new ToggleMenuFlyoutItem
            {
                Text = BotChatsChoice.Title(mode),
                IsChecked = override_?.Mode == mode,
            };
            item.Click += (_, _) => Store.SetChatsUnder(bot.Id, new BotChatsChoice(mode, 2).Stored);
            menu.Items.Add(item);
        }

        // One Pinned + N Recent item per allowed count; an item is checked only when both mode and
        // count match the override.
        foreach (var count in BotChatsChoice.Counts)
        {
            var item = new ToggleMenuFlyoutItem
            {
                Text = $"Pinned + {count} Recent",
                IsChecked = override_?.Mode == BotChatsMode.PinnedRecent && override_.Count == count,
            };
            item.Click += (_, _) => Store.SetChatsUnder(bot.Id,
                new BotChatsChoice(BotChatsMode.PinnedRecent, count).Stored);
            menu.Items.Add(item);
        }

        menu.Items.Add(new MenuFlyoutSeparator());
        var allRows = new MenuFlyoutSubItem { Text = "All Bots" };
        // In All Bots, Pinned + Recent writes BotChatsChoice.Standard and the other modes use
        // count 2; items are checked by mode only, so any stored count marks Pinned + Recent.
        foreach (var mode in new[] { BotChatsMode.NoChats, BotChatsMode.LatestChat, BotChatsMode.RecentChats, BotChatsMode.PinnedRecent })
        {
            var choice = mode == BotChatsMode.PinnedRecent
                ? BotChatsChoice.Standard
                : new BotChatsChoice(mode, 2);
            var item = new ToggleMenuFlyoutItem { Text = BotChatsChoice.Title(mode), IsChecked = all.Mode == mode };
            // Writes under "*", which changes every bot that has no override of its own.
            item.Click += (_, _) => Store.SetChatsUnder("*", choice.Stored);
            allRows.Items.Add(item);
        }

        menu.Items.Add(allRows);
        return menu;
    }

    /// <summary>
    /// Lists the sections a bot can be moved to, with the current one checked, plus New Section
    /// and, when filed, Remove from Section.
    /// </summary>
    MenuFlyoutSubItem MoveMenu(BotRow bot)
    {
        var menu = new MenuFlyoutSubItem
        {
            Text = "Move to Section",
            Icon = new FontIcon { Glyph = "\uE8B7" },
        };

        // A null result means the bot is in no section, which leaves out Remove from Section.
        var current = PinnedSection.ShownSectionId(Store.CurrentMeta(bot.Id), PinnedSection.Current(Store.CurrentMeta(bot.Id)));
        // The "ixdazo-pinned" section is not offered as a move target here.
        foreach (var record in Store.Device.Sections.Where(s => s.Id != "ixdazo-pinned"))
        {
            var item = new ToggleMenuFlyoutItem { Text = record.Name, IsChecked = record.Id == current };
            // Clicking the section the bot is already in does nothing.
            item.Click += (_, _) => { if (record.Id != current) Move(bot, record.Id); };
            menu.Items.Add(item);
        }

        // The divider is added only when at least one section was listed.
        if (menu.Items.Count > 0) menu.Items.Add(new MenuFlyoutSeparator());
        // Passing the bot makes NewSectionAsync file it into the section it creates.
        menu.Items.Add(Item("New Section…", "\uE8F4", () => NewSectionAsync(bot)));
        if (current != null)
            menu.Items.Add(Item("Remove from Section", "\uE7B8", () => Move(bot, null)));
        return menu;
    }

    /// <summary>
    /// Builds the section header menu in three groups; Move Up and Move Down are disabled where
    /// CanMoveSection says the move is not possible.
    /// </summary>
    public void FillSectionMenu(IList<MenuFlyoutItemBase> items, string sectionId)
    {
        items.Clear();
        Group(items, Item("Rename…", "\uE8AC", () => RenameSectionAsync(sectionId)));
        Group(items, Item("Move Up", "\uE70E", () => Store.MoveSection(sectionId, -1), Store.CanMoveSection(sectionId, -1)),
              Item("Move Down", "\uE70D", () => Store.MoveSection(sectionId, 1), Store.CanMoveSection(sectionId, 1)));
        var delete = Item("Delete Section", "\uE74D", () => DeleteSectionAsync(sectionId));
        delete.Foreground = ThemeBrushes.Get("SystemFillColorCriticalBrush");
        Group(items, delete);
    }

    /// New Bot, then whatever the page added, then New Section, and below them the
    /// Show Hidden Bots toggle.
    public void FillAddMenu(IList<MenuFlyoutItemBase> items)
    {
        // The same list as items, so both Group calls below add to the caller's flyout without
        // clearing it first.
        var trigger = items;
        var added = new List<MenuFlyoutItemBase>
        {
            Item("New Bot", "\uE710", () => NewBotAsync()),
        };
        // Each registered factory is called on every fill with the current root.
        added.AddRange(AddItems.Select(f => f(_root())));
        added.Add(Item("New Section…", "\uE8F4", () => NewSectionAsync(null)));
        Group(trigger, added.ToArray());

        // The label shows the hidden count, and the toggle stays enabled while hidden bots are
        // showing so the setting can be switched off even at zero.
        var hidden = new ToggleMenuFlyoutItem
        {
            Text = $"Show Hidden Bots ({Store.Layout.Hidden.Count})",
            IsChecked = Store.Device.ShowHidden,
            IsEnabled = Store.Layout.Hidden.Count > 0 || Store.Device.ShowHidden,
        };
        // Flips the device setting based on its value at click time, not on IsChecked.
        hidden.Click += (_, _) => Store.SetShowHidden(!Store.Device.ShowHidden);
        Group(items, hidden);
    }

    /// <summary>
    /// Returns the RunAsync task; a failure is reported under a Pin or Unpin title matching the
    /// requested state.
    /// </summary>
    public Task Pin(BotRow bot, bool pinned) =>
        Prompts.RunAsync(_root(), pinned ? $"Couldn’t Pin {bot.Name}" : $"Couldn’t Unpin {bot.Name}",
            () => Store.SetPinnedAsync(bot.Id, bot.Name, pinned));

    /// <summary>
    /// A null section removes the bot from its section.
    /// </summary>
    public Task Move(BotRow bot, string section) =>
        Prompts.RunAsync(_root(), $"Couldn’t Move {bot.Name}",
            () => Store.MoveAsync(bot.Id, bot.Name, section));

    /// <summary>
    /// Hides or shows a bot; when hiding, the undo pill appears before the write so it shows at
    /// once.
    /// </summary>
    public async Task Hide(BotRow bot, bool hidden)
    {
        Action dismiss = null;
        // The pill is skipped when showing a bot or when the store is read-only; its undo calls
        // Hide(bot, false), which shows no pill of its own.
        if (hidden && !Store.ReadOnly)
            dismiss = UndoPill.Show(_pillHost, "Hidden", "Find it under Hidden, below your bots.",
                () => Hide(bot, false), 4);
        // When RunAsync reports failure, the pill is dismissed so it does not offer to undo a hide
        // that never happened.
        if (!await Prompts.RunAsync(_root(), hidden ? $"Couldn’t Hide {bot.Name}" : $"Couldn’t Show {bot.Name}",
            () => Store.SetHiddenAsync(bot.Id, bot.Name, hidden)))
            dismiss?.Invoke();
    }

    /// <summary>
    /// Asks for a name of at most 40 characters that must pass SectionNameProblem against existing
    /// names; a null result means the prompt was cancelled.
    /// </summary>
    public async Task NewSectionAsync(BotRow filing)
    {
        var name = await Prompts.TextAsync(_root(), "New Section", "", "e.g. Clients", "Create", max: 40,
            validate: n => BotList.SectionNameProblem(n,
                Store.Device.Sections.Select(s => s.Name)));
        if (name == null) return;
        // The section is added synchronously, and its returned Id is the move target for the bot
        // being filed.
        var made = Store.AppendSection(name);
        if (filing != null) await Move(filing, made.Id);
    }

    async Task RenameSectionAsync(string id)
    {
        // An id with no matching section ends quietly.
        if (Store.Device.Sections.FirstOrDefault(s => s.Id == id) is not { } record) return;
        // Validation leaves this section's own name out of the list, so keeping the current name
        // is not reported as a clash.
        var name = await Prompts.TextAsync(_root(), "Rename Section", record.Name, record.Name, "Save", max: 40,
            validate: n => BotList.SectionNameProblem(n,
                Store.Device.Sections.Where(s => s.Id != id).Select(s => s.Name)));
        // Cancel or an unchanged name returns without any store write.
        if (name == null || name == record.Name) return;
        await Prompts.RunAsync(_root(), $"Couldn’t Rename {record.Name}",
            () => Store.RenameSectionAsync(id, name));
    }

    /// Says what will happen before asking; the deletion can be undone from the pill.
    async Task DeleteSectionAsync(string id)
    {
        // An id with no matching section ends quietly.
        if (Store.Device.Sections.FirstOrDefault(s => s.Id == id) is not { } record) return;
        // The message depends on how many bots the section holds; when it is null the section is
        // deleted without asking.
        var message = BotList.DeleteSectionMessage(Store.Members(id).Count);
        if (message != null && !await Prompts.ConfirmAsync(_root(), $"Delete “{record.Name}”?",
            message, "Delete Section", true)) return;

        await Prompts.RunAsync(_root(), $"Couldn’t Delete “{record.Name}”", async () =>
        {
            // A null deletion means there is nothing to delete, and no pill is shown.
            if (Store.BeginDeleteSection(id) is not { } deletion) return;
            var dismiss = UndoPill.Show(_pillHost, $"Deleted “{record.Name}”", null,
                () => Store.UndoDeleteSection(deletion), 8);
            // If finishing fails, the pill is dismissed and the exception rethrown so RunAsync
            // reports it under the delete title.
            try { await Store.FinishDeleteSectionAsync(deletion); }
            catch { dismiss(); throw; }
        });
    }

    /// <summary>
    /// Refreshes the store after the duplicate attempt, whether or not RunAsync reported success.
    /// </summary>
    async Task DuplicateAsync(BotRow bot)
    {
        await Prompts.RunAsync(_root(), $"Couldn’t Duplicate {bot.Name}", () => Store.DuplicateAsync(bot.Id, bot.Name));
        Store.RefreshAsync();
    }

    /// <summary>
    /// Shows the Edit Bot dialog and saves only the fields whose trimmed text differs from the
    /// current values.
    /// </summary>
    public async Task EditAsync(BotRow bot)
    {
        var name = new TextBox { Header = "Display Name", Text = bot.Name, PlaceholderText = bot.Name };
        var about = new TextBox
        {
            Header = "Description", Text = bot.Role ?? "",
            PlaceholderText = "What should this bot help with?",
            AcceptsReturn = true, TextWrapping = TextWrapping.Wrap, MinHeight = 72,
        };
        var dialog = await new ContentDialog
        {
            Title = "Edit Bot", PrimaryButtonText = "Save", CloseButtonText = "Cancel",
            XamlRoot = _root(), DefaultButton = ContentDialogButton.Primary,
            Content = new StackPanel
            {
                Spacing = 12, MinWidth = 360,
                Children =
                {
                    new TextBlock { Text = $"Appearance and role for {bot.Name}.",
                        Foreground = ThemeBrushes.Get("TextFillColorSecondaryBrush") },
                    name,
                    about,
                },
            },
        }.ShowAsync();
        // Anything but Save leaves the bot unchanged.
        if (dialog != ContentDialogResult.Primary) return;

        // A field equal to its current value becomes null, meaning not changed. Example: with Role
        // null, a description of "  " trims to "" and also gives null.
        var nn = name.Text.Trim() == bot.Name ? null : name.Text.Trim();
        var na = about.Text.Trim() == (bot.Role ?? "") ? null : about.Text.Trim();
        // With both fields unchanged, nothing is sent to the store.
        if (nn == null && na == null) return;
        try
        {
            // A failed outcome uses the "Changes" title only when TitleApplied is exactly false;
            // true or null gives the description title, and a missing reason gets a default text.
            var outcome = await Store.SaveEditAsync(bot.Id, nn, na);
            if (!outcome.Succeeded)
                await Prompts.FailureAsync(_root(),
                    outcome.TitleApplied == false ? "Couldn’t Save Changes" : "Couldn’t Save the Description",
                    outcome.Reason ?? "Your gateway didn’t save the change.");
        }
        catch (BotWriteException ex)
        {
            // Write exceptions carry their own title and reason.
            await Prompts.FailureAsync(_root(), ex.Title, ex.Reason);
        }
    }

    // MARK: - Info (information architecture, one place)

    /// The bot's card: a header, then About, Chats and Settings tabs.
    public async Task ShowInfoAsync(BotRow bot)
    {
        // Builds the Bot Info card: header, then About, Chats and Settings tabs; Edit closes it
        // and opens EditAsync.
        var secondary = ThemeBrushes.Get("TextFillColorSecondaryBrush");
        var header = new StackPanel
        {
            Spacing = 4, HorizontalAlignment = HorizontalAlignment.Center,
            Children =
            {
                new IxdaZo.Controls.BotHead { Bot = bot.Model, Width = 72, Height = 72, HorizontalAlignment = HorizontalAlignment.Center },
                new TextBlock { Text = bot.Name, FontSize = 20, FontWeight = Microsoft.UI.Text.FontWeights.SemiBold,
                    HorizontalAlignment = HorizontalAlignment.Center },
            },
        };
        if (bot.Role is { } role)
            header.Children.Add(new TextBlock { Text = role, Foreground = secondary,
                HorizontalAlignment = HorizontalAlignment.Center, TextWrapping = TextWrapping.Wrap });
        // The status line appears only when InfoStatus returns text for the current time.
        if (BotList.InfoStatus(bot, DateTimeOffset.UtcNow) is { } now)
            header.Children.Add(new TextBlock { Text = now, FontSize = 12, Foreground = secondary,
                HorizontalAlignment = HorizontalAlignment.Center });

        // Declared before the links that close it; it is assigned before ShowAsync, so no click
        // can see it unset.
        ContentDialog dialog = null!;

        // Builds a full-width row button with the label on the left and an optional value in an
        // auto-sized right column; the accessible name joins both as "label, value".
        Button Link(string text, Action run, string value = null)
        {
            var grid = new Grid();
            grid.ColumnDefinitions.Add(new ColumnDefinition());
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            grid.Children.Add(new TextBlock { Text = text });
            if (value is { } v)
            {
                var right = new TextBlock { Text = v, Foreground = secondary };
                Grid.SetColumn(right, 1);
                grid.Children.Add(right);
            }
            var button = new Button { Content = grid, HorizontalAlignment = HorizontalAlignment.Stretch,
                HorizontalContentAlignment = HorizontalAlignment.Stretch };
            AutomationProperties.SetName(button, value == null ? text : $"{text}, {value}");
            button.Click += (_, _) => run();
            return button;
        }

        TextBlock Section(string text) => new()
        {
            Text = text, FontSize = 12, FontWeight = Microsoft.UI.Text.FontWeights.SemiBold,
            Foreground = secondary, Margin = new Thickness(0, 8, 0, 0),
        };

        var about = new StackPanel { Spacing = 6 };
        // The description line is added only for a non-empty role.
        if (bot.Role is { Length: > 0 } described) about.Children.Add(new TextBlock { Text = described, TextWrapping = TextWrapping.Wrap });
        // Handle and Model rows have empty actions, so they only display their values.
        about.Children.Add(Link($"Handle", () => { }, $"@{bot.Handle}"));
        if (bot.ModelName is { } model) about.Children.Add(Link("Model", () => { }, model));

        var activity = new StackPanel { Spacing = 6 };
        activity.Children.Add(Link("Bot Chat", () => { dialog?.Hide(); Shell.Navigator.Go(new Shell.BotChatDestination(bot.Model)); }));
        // Lists up to three live sessions of this bot, newest first, each closing the card before
        // opening that chat.
        foreach (var s in _hub.Sessions.LiveSummaries()
            .Where(s => s.Profile == bot.Id)
            .OrderByDescending(s => s.LastActive).Take(3))
            activity.Children.Add(Link(s.Title, () =>
            {
                dialog?.Hide();
                Shell.Navigator.Go(new Shell.ChatDestination(s.Profile, s.Id, s.Title, ""));
            }, Taltedex.Core.Bots.ListTime.Format(s.LastActive)));
        activity.Children.Add(Link("New Chat", () => { dialog?.Hide(); NewChat?.Invoke(bot.Id); }));
        // Shown when the bot has an open conversation or is unread; the read state is taken from
        // when the card opened, and the card closes after the change.
        if (bot.OpenId != null || bot.Unread)
            activity.Children.Add(Link(bot.Unread ? "Mark Bot Chat as Read" : "Mark Bot Chat as Unread",
                () => { if (bot.Unread) Store.MarkRead(bot.Id); else Store.MarkUnread(bot.Id); dialog?.Hide(); }));

        var settings = new StackPanel { Spacing = 6 };
        settings.Children.Add(Section("Notifications"));
        // The label shows the current mute value and is rewritten in place after each choice,
        // without closing the card.
        var muteButton = new DropDownButton
        {
            Content = $"Mute Notifications · {BotMutes.Value(Store.MuteOf(bot.Id, DateTimeOffset.UtcNow), DateTimeOffset.UtcNow)}",
            HorizontalAlignment = HorizontalAlignment.Stretch,
        };
        var chooser = new MenuFlyout();
        // Unlike the bot menu, this list includes Off, so unmuting happens here too.
        foreach (var c in Enum.GetValues<MuteChoice>())
        {
            var item = new MenuFlyoutItem { Text = BotMutes.Title(c) };
            item.Click += (_, _) =>
            {
                Store.SetMute(bot.Id, c, DateTimeOffset.UtcNow);
                muteButton.Content = "Mute Notifications · "
                    + BotMutes.Value(Store.MuteOf(bot.Id, DateTimeOffset.UtcNow), DateTimeOffset.UtcNow);
            };
            chooser.Items.Add(item);
        }
        muteButton.Flyout = chooser;
        settings.Children.Add(muteButton);
        settings.Children.Add(new TextBlock { Text = "Only on this PC. Approval requests still notify you.",
            FontSize = 12, Foreground = secondary, TextWrapping = TextWrapping.Wrap });

        settings.Children.Add(Section("Organize"));
        var pinned = new ToggleSwitch { Header = "Pinned", IsOn = bot.Pinned };
        var pinnedNow = bot.Pinned;
        // pinnedNow starts as the value from when the card opened and follows each write. The
        // write happens only when the switch disagrees with it.
        pinned.Toggled += (_, _) => { if (pinned.IsOn != pinnedNow) { pinnedNow = pinned.IsOn; Pin(bot, pinnedNow); } };
        // The switch shows the opposite of Hidden, so hiddenNow is compared against IsOn directly.
        // Example: with hiddenNow false, switching off gives IsOn false equal to hiddenNow, so
        // hiddenNow becomes true and Hide(bot, true) runs.
        var shown = new ToggleSwitch { Header = "Show in Bots", IsOn = !bot.Hidden };
        var hiddenNow = bot.Hidden;
        shown.Toggled += (_, _) => { if (shown.IsOn == hiddenNow) { hiddenNow = !shown.IsOn; Hide(bot, hiddenNow); } };
        settings.Children.Add(pinned);
        settings.Children.Add(shown);

        // The section chooser — a dropdown, never a free-text field. Unassigned is always first.
        var current = PinnedSection.ShownSectionId(Store.CurrentMeta(bot.Id), PinnedSection.Current(Store.CurrentMeta(bot.Id)));
        // A current id missing from Sections, or null, shows as Unassigned.
        var sectionButton = new DropDownButton
        {
            Content = $"Section · {Store.Device.Sections.FirstOrDefault(s => s.Id == current)?.Name ?? "Unassigned"}",
            HorizontalAlignment = HorizontalAlignment.Stretch,
        };
        var flyout = new MenuFlyout();
        var unassigned = new ToggleMenuFlyoutItem { Text = "Unassigned", IsChecked = current == null };
        // Every section choice closes the card before the move starts.
        unassigned.Click += (_, _) => { dialog?.Hide(); Move(bot, null); };
        flyout.Items.Add(unassigned);
        foreach (var r in Store.Device.Sections.Where(s => s.Id != "ixdazo-pinned"))
        {
            var item = new ToggleMenuFlyoutItem { Text = r.Name, IsChecked = r.Id == current };
            item.Click += (_, _) => { dialog?.Hide(); Move(bot, r.Id); };
            flyout.Items.Add(item);
        }
        flyout.Items.Add(new MenuFlyoutSeparator());
        var newSection = new MenuFlyoutItem { Text = "New Section…" };
        newSection.Click += (_, _) => { dialog?.Hide(); NewSectionAsync(bot); };
        flyout.Items.Add(newSection);
        sectionButton.Flyout = flyout;
        settings.Children.Add(sectionButton);

        settings.Children.Add(Link("Duplicate Bot", () => { dialog?.Hide(); DuplicateAsync(bot); }));
        // The default bot gets no delete link here, matching the bot menu.
        if (!Store.IsDefaultBot(bot.Id))
        {
            var delete = Link("Delete Bot", () => { dialog?.Hide(); DeleteAsync(bot); });
            delete.Foreground = ThemeBrushes.Get("SystemFillColorCriticalBrush");
            settings.Children.Add(delete);
        }

        // The footer names the account label, or the gateway host when the label is null.
        settings.Children.Add(new TextBlock
        {
            Text = $"Bot ID {bot.Id} · {_hub.Client.Session.Account.Label ?? _hub.Client.Session.Address.Base.Host}",
            FontSize = 12, Foreground = secondary,
        });

        // Each tab scrolls within a height of 360 so long lists do not stretch the dialog.
        var tabs = new Pivot();
        tabs.Items.Add(new PivotItem { Header = "About", Content = new ScrollViewer { Content = about, MaxHeight = 360 } });
        tabs.Items.Add(new PivotItem { Header = "Chats", Content = new ScrollViewer { Content = activity, MaxHeight = 360 } });
        tabs.Items.Add(new PivotItem { Header = "Settings", Content = new ScrollViewer { Content = settings, MaxHeight = 360 } });

        dialog = new ContentDialog
        {
            Title = "Bot Info",
            CloseButtonText = "Done", PrimaryButtonText = "Edit", // Edit opens editing
            XamlRoot = _root(),
            Content = new StackPanel { Spacing = 12, MinWidth = 420, Children = { header, tabs } },
        };

        // Edit closes the card first; EditAsync then opens its own dialog.
        if (await dialog.ShowAsync() == ContentDialogResult.Primary)
            await EditAsync(bot);
    }
}
