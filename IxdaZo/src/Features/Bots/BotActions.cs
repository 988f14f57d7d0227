/*
 * Builds the menus and the Bot Info dialog through which a user acts on one bot, on a section or
 * from the add button, and sends every choice into the BotStore reached through the hub.
 * FillBotMenu and FillSectionMenu clear the caller's item list and refill it, while FillAddMenu
 * appends to it; all three pass their items through Group, so a divider only falls between groups
 * that have items. ShowInfoAsync lays the same actions out as three tabs in a ContentDialog,
 * reusing Pin, Hide, Move, NewSectionAsync, DuplicateAsync, DeleteAsync and EditAsync. Saves go
 * through Prompts.RunAsync, which shows a titled prompt when a save fails. Hiding a bot or
 * deleting a section shows an UndoPill on the panel given to the constructor, and other code can
 * add entries through the static ChangeFace, PlaceItems and AddItems.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using IxdaZo.Controls;
using IxdaZo.Services;
using IxdaZo.Shell;
using Taltedex.Core.Bots;
using Taltedex.Core.BotPages;
using Taltedex.Core.Sessions;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using AutomationProperties = Microsoft.UI.Xaml.Automation.AutomationProperties;

namespace IxdaZo.Features.Bots;

/// <summary>
/// Actions on bots and sections, by where they're offered: per bot for the overflow menu and the bot
/// info panel, per section for the section menus, and for the add menu (New Bot first). The menus and
/// the panel build from the same builders, so a bot's actions match everywhere. Every mutation, guard
/// and undo is the BotStore's.
/// </summary>
public sealed class BotActions
{
    /// <summary>
    /// The hub passed to the constructor. Store, the Bot Info session list and the gateway label
    /// all read through it.
    /// </summary>
    private readonly ListsHub _hub;
    /// <summary>
    /// Called each time a dialog or prompt opens, so every dialog takes the root current at that
    /// moment instead of one fixed when the actions were built.
    /// </summary>
    private readonly Func<XamlRoot> _root;
    /// <summary>
    /// The panel UndoPill.Show draws its pills on, both for a hidden bot and for a deleted section.
    /// </summary>
    private readonly Microsoft.UI.Xaml.Controls.Panel _pillHost;

    public BotActions(ListsHub hub, Func<XamlRoot> root, Microsoft.UI.Xaml.Controls.Panel pillHost)
    {
        _hub = hub;
        _root = root;
        _pillHost = pillHost;
    }

    /// <summary>
    /// Read through the hub on every use, so each call sees the hub's current BotStore.
    /// </summary>
    private BotStore Store => _hub.Bots;

    /// <summary>Opens View Sessions for the bot.</summary>
    public System.Action<string>? ViewSessions { get; set; }

    /// <summary>Opens a new chat on the bot.</summary>
    public System.Action<string>? NewChat { get; set; }

    /// <summary>Change Face…, shown only where it is set. The root is for the dialog when the menu
    /// has closed.</summary>
    public static Action<BotRow, XamlRoot>? ChangeFace { get; set; }

    // MARK: Menus

    private static MenuFlyoutItem Item(string text, string glyph, Action run, bool enabled = true)
    {
        // With enabled set to false the item stays in the menu but can't be clicked, as Move Up
        // and Move Down are when a move isn't possible.
        var item = new MenuFlyoutItem { Text = text, Icon = new FontIcon { Glyph = glyph }, IsEnabled = enabled };
        // The handler ignores the sender and the arguments and just runs the action. Any state the
        // action tests was captured when the menu was built.
        item.Click += (_, _) => run();
        return item;
    }

    /// <summary>Puts items in one group, with a divider before it when there are items already. An
    /// empty group adds nothing, so every menu shapes the same way.</summary>
    private static void Group(IList<MenuFlyoutItemBase> items, params MenuFlyoutItemBase[] group)
    {
        // An empty group is a no-op, so a caller can pass a group that filtered down to nothing
        // without leaving a stray divider.
        if (group.Length == 0) return;
        // The divider goes before a group, never after it, so the list never starts or ends with
        // one. For groups A, empty, B the result is A, divider, B.
        if (items.Count > 0) items.Add(new MenuFlyoutSeparator());
        foreach (var i in group) items.Add(i);
    }

    /// <summary>
    /// Rebuilds the whole menu from the bot's current row on every call. The groups come in a fixed
    /// order: pin; actions; alerts, read state and chats; organize; hide; delete.
    /// </summary>
    public void FillBotMenu(IList<MenuFlyoutItemBase> items, BotRow bot)
    {
        items.Clear();
        // One timestamp for the mute check below. The click handlers take a fresh UtcNow when they
        // run, since that can be long after the menu was built.
        var now = DateTimeOffset.UtcNow;
        // A hidden bot that isn't pinned offers no Pin. A hidden bot that is pinned still offers
        // Unpin, so its pin can be removed.
        if (!bot.Hidden || bot.Pinned)
            Group(items, Item(
                bot.Pinned ? "Unpin" : "Pin",
                bot.Pinned ? "\uE77A" : "\uE718",
                () => _ = Pin(bot, !bot.Pinned)));
        var actions = new List<MenuFlyoutItemBase>
        {
            Item("Bot Info", "\uE946", () => _ = ShowInfoAsync(bot)),
            Item("Edit Bot…", "\uE70F", () => _ = EditAsync(bot)),
        };
        // Change Face… appears only while some other code has set the static hook, and the root is
        // fetched when the item is clicked.
        if (ChangeFace is { } changeFace)
            actions.Add(Item("Change Face…", "\uE76E", () => changeFace(bot, _root())));
        actions.Add(Item("New Chat", "\uE8BD", () => NewChat?.Invoke(bot.Id)));
        // Hidden bots get New Chat but not View Sessions.
        if (!bot.Hidden)
            actions.Add(Item("View Sessions", "\uE8F2", () => ViewSessions?.Invoke(bot.Id)));
        {
            // The bot's screen and browser, and choosing or changing its browser.
            if (Screen.ScreenFeature.MenuItem(bot) is { } screenItem) actions.Add(screenItem);
            // Each feature returns null when it has nothing for this bot, and a null adds no
            // entry.
            if (Browser.BrowserFeature.MenuItem(bot) is { } browserItem) actions.Add(browserItem);
            if (Browser.BrowserFeature.ChoiceMenuItem(bot, _root) is { } choice) actions.Add(choice);
        }
        Group(items, actions.ToArray());
        var changes = new List<MenuFlyoutItemBase>();
        // Alerts
        if (Store.MuteOf(bot.Id, now) != null)
            changes.Add(Item("Unmute", "\uE767", () => Store.SetMute(bot.Id, MuteChoice.Off, DateTimeOffset.UtcNow)));
        else
        {
            // With no active mute, the Mute submenu lists every MuteChoice except Off, because Off
            // is what Unmute sets. With a mute active, a single Unmute item replaces the submenu.
            var mute = new MenuFlyoutSubItem { Text = "Mute", Icon = new FontIcon { Glyph = "\uE74F" } };
            // foreach gives each pass its own choice variable, so each item's handler keeps its
            // own MuteChoice.
            foreach (var choice in Enum.GetValues<MuteChoice>().Where(c => c != MuteChoice.Off))
                mute.Items.Add(Item(BotMutes.Title(choice), "", () => Store.SetMute(bot.Id, choice, DateTimeOffset.UtcNow)));
            changes.Add(mute);
        }
        // Mark as Unread is disabled when the bot has no OpenId. Mark as Read is offered enabled
        // whenever the bot is unread.
        var markItem = bot.Unread
            ? Item("Mark as Read", "\uE8C3", () => Store.MarkRead(bot.Id))
            : Item("Mark as Unread", "\uE715", () => Store.MarkUnread(bot.Id), enabled: bot.OpenId != null);
        // A hidden bot gets Show in Bots ahead of the read item and no Chats Under submenu. A
        // shown bot gets the submenu last in this group.
        if (bot.Hidden)
            changes.Add(Item("Show in Bots", "\uE7B3", () => _ = Hide(bot, false)));
        changes.Add(markItem);
        if (!bot.Hidden)
            changes.Add(ChatsUnderMenu(bot));
        Group(items, changes.ToArray());
        // Move to Section always leads the organize group, whatever else is added after it.
        var organize = new List<MenuFlyoutItemBase> { MoveMenu(bot) };
        // Pin moves exist only for pinned bots, bounded by the first and last index of
        // Layout.Tiles. With three tiles, order 0 gets only Move Pin Down, order 2 only Move Pin
        // Up, and order 1 gets both.
        if (bot.PinOrder is { } order)
        {
            if (order > 0) organize.Add(Item("Move Pin Up", "\uE70E", () => Store.MovePin(bot.Id, -1)));
            if (order < Store.Layout.Tiles.Count - 1) organize.Add(Item("Move Pin Down", "\uE70D", () => Store.MovePin(bot.Id, 1)));
        }
        // _root is called once for each registered provider, and a provider that returns null adds
        // nothing.
        foreach (var extra in PlaceItems)
            if (extra(bot, _root()) is { } placeItem) organize.Add(placeItem);
        organize.Add(QuickActions.FavoritesPinAction.ForBot(bot.Id, bot.Name, null));
        organize.Add(Item("Duplicate Bot", "\uE8C8", () => _ = DuplicateAsync(bot)));
        Group(items, organize.ToArray());
        // Hide from Bots sits alone in its own group and is offered only on a shown bot. Hidden
        // bots got Show in Bots above instead.
        if (!bot.Hidden)
            Group(items, Item("Hide from Bots", "\uED1A", () => _ = Hide(bot, true)));
        // The default bot has no delete group at all.
        if (!Store.IsDefaultBot(bot.Id))
        {
            var delete = Item("Delete Bot…", "\uE74D", () => _ = DeleteAsync(bot));
            // The critical brush sets Delete apart as the destructive entry.
            delete.Foreground = ThemeBrushes.Get("SystemFillColorCriticalBrush");
            Group(items, delete);
        }
    }

    /// <summary>
    /// Builds the bot's Chats Under submenu from the device's ChatsUnder map. The bot's id holds
    /// its own choice, and the key "*" holds the choice shared by All Bots.
    /// </summary>
    private MenuFlyoutSubItem ChatsUnderMenu(BotRow bot)
    {
        var menu = new MenuFlyoutSubItem { Text = "Chats Under " + bot.Name, Icon = new FontIcon { Glyph = "\uE8F2" } };
        // A missing entry parses to null for the bot, which means it follows All Bots.
        var current = BotChatsChoice.Parse(Store.Device.ChatsUnder.GetValueOrDefault(bot.Id));
        // For All Bots, a null parse falls back to BotChatsChoice.Initial, so the All Bots submenu
        // always has a mode to check.
        var elsewhere = BotChatsChoice.Parse(Store.Device.ChatsUnder.GetValueOrDefault("*")) ?? BotChatsChoice.Initial;
        // Same as All Bots is checked exactly when the bot has no choice of its own. Clicking it
        // stores null for the bot.
        var same = new ToggleMenuFlyoutItem { Text = "Same as All Bots", IsChecked = current == null };
        same.Click += (_, _) => Store.SetChatsUnder(bot.Id, null);
        menu.Items.Add(same);
        menu.Items.Add(new MenuFlyoutSeparator());
        // These mode rows compare only Mode. The Recent rows below also compare Count, so a stored
        // Recent choice with count N checks only the row reading Pinned + N Recent.
        foreach (var mode in new[] { BotChatsMode.Off, BotChatsMode.Active, BotChatsMode.Pinned })
        {
            var item = new ToggleMenuFlyoutItem
            {
                Text = BotChatsChoice.Title(mode),
                IsChecked = current?.Mode == mode,
            };
            item.Click += (_, _) => Store.SetChatsUnder(bot.Id, new BotChatsChoice(mode, BotChatsChoice.Standard.Count).Stored);
            menu.Items.Add(item);
        }
        // Recent gets one row for each entry in BotChatsChoice.Counts instead of a single mode
        // row.
        foreach (var count in BotChatsChoice.Counts)
        {
            var item = new ToggleMenuFlyoutItem
            {
                Text = $"Pinned + {count} Recent",
                IsChecked = current?.Mode == BotChatsMode.Recent && current.Count == count,
            };
            item.Click += (_, _) => Store.SetChatsUnder(bot.Id, new BotChatsChoice(BotChatsMode.Recent, count).Stored);
            menu.Items.Add(item);
        }
        menu.Items.Add(new MenuFlyoutSeparator());
        // The All Bots submenu writes the "*" entry, which Same as All Bots follows.
        var everyone = new MenuFlyoutSubItem { Text = "All Bots" };
        foreach (var mode in new[] { BotChatsMode.Off, BotChatsMode.Active, BotChatsMode.Pinned, BotChatsMode.Recent })
        {
            // Here Recent has a single row that stores BotChatsChoice.Standard. Its check compares
            // Mode only, so any stored Recent count checks it.
            var choice = mode == BotChatsMode.Recent ? BotChatsChoice.Standard : new BotChatsChoice(mode, BotChatsChoice.Standard.Count);
            var item = new ToggleMenuFlyoutItem
            {
                Text = BotChatsChoice.Title(mode),
                IsChecked = elsewhere.Mode == mode,
            };
            item.Click += (_, _) => Store.SetChatsUnder("*", choice.Stored);
            everyone.Items.Add(item);
        }
        menu.Items.Add(everyone);
        return menu;
    }

    private MenuFlyoutSubItem MoveMenu(BotRow bot)
    {
        // Lists the device's sections and checks the one that currently shows the bot.
        var sub = new MenuFlyoutSubItem { Text = "Move to Section", Icon = new FontIcon { Glyph = "\uE8B7" } };
        // Null when no section holds the bot, else the one that does.
        var current = PinnedSection.Current(Store.CurrentMeta(bot.Id));
        // The "ixdazo-pinned" section is left out of this list.
        foreach (var s in Store.Device.Sections.Where(s => s.Id != "ixdazo-pinned"))
        {
            var item = new ToggleMenuFlyoutItem { Text = s.Name, IsChecked = s.Id == current };
            // Clicking the already checked section does nothing, so choosing the current section
            // again starts no save.
            item.Click += (_, _) => { if (s.Id != current) _ = Move(bot, s.Id); };
            sub.Items.Add(item);
        }
        // The divider appears only when sections are listed above it. With none, New Section… is
        // the first entry.
        if (sub.Items.Count > 0) sub.Items.Add(new MenuFlyoutSeparator());
        sub.Items.Add(Item("New Section…", "\uE8F4", () => _ = NewSectionAsync(bot)));
        // Remove from Section is offered only when a section holds the bot. It moves the bot to a
        // null section.
        if (current != null)
            sub.Items.Add(Item("Remove from Section", "\uE7B8", () => _ = Move(bot, null)));
        return sub;
    }

    /// <summary>A section's own menu: Rename, then Move Up and Move Down, then Delete, alone in its
    /// group in the critical color.</summary>
    public void FillSectionMenu(IList<MenuFlyoutItemBase> items, string sectionId)
    {
        // Delete starts DeleteSectionAsync, which asks for confirmation only when the member count
        // gives it something to say.
        items.Clear();
        Group(items, Item("Rename…", "\uE8AC", () => _ = RenameSectionAsync(sectionId)));
        // Both moves stay in the menu, and each is enabled only when Store.CanMoveSection allows
        // that direction.
        Group(items,
            Item("Move Up", "\uE70E", () => Store.MoveSection(sectionId, -1), Store.CanMoveSection(sectionId, -1)),
            Item("Move Down", "\uE70D", () => Store.MoveSection(sectionId, 1), Store.CanMoveSection(sectionId, 1)));
        var delete = Item("Delete Section", "\uE74D", () => _ = DeleteSectionAsync(sectionId));
        delete.Foreground = ThemeBrushes.Get("SystemFillColorCriticalBrush");
        Group(items, delete);
    }

    /// <summary>The plus: New Bot first, anything others registered, New Section…, then the one-click
    /// reveal of hidden bots.</summary>
    public void FillAddMenu(IList<MenuFlyoutItemBase> items)
    {
        // Unlike the other fills, this one appends without clearing. Items already in the list
        // stay above a divider.
        var add = new List<MenuFlyoutItemBase> { Item("New Bot", "\uE710", () => _ = NewBotAsync()) };
        // Each registered provider gets the current root, and its item goes after New Bot and
        // before New Section….
        add.AddRange(AddItems.Select(a => a(_root())));
        // New Section… from here passes no bot, so the new section starts empty.
        add.Add(Item("New Section…", "\uE8F4", () => _ = NewSectionAsync(null)));
        Group(items, add.ToArray());
        // The label carries Layout.Hidden.Count, for example Show Hidden Bots (2). The toggle is
        // enabled while anything is hidden or while it is already on, so with zero hidden bots and
        // the toggle on, the user can still turn it off.
        var show = new ToggleMenuFlyoutItem
        {
            Text = $"Show Hidden Bots ({Store.Layout.Hidden.Count})",
            IsChecked = Store.Device.ShowHidden,
            IsEnabled = Store.Layout.Hidden.Count > 0 || Store.Device.ShowHidden,
        };
        // The new value is the negation of the store's value at click time, not the value read
        // when the menu was built.
        show.Click += (_, _) => Store.SetShowHidden(!Store.Device.ShowHidden);
        Group(items, show);
    }

    // MARK: Placement (each reports a failed save)

    public Task Pin(BotRow bot, bool pinned) => Prompts.RunAsync(_root(),
        pinned ? "Couldn’t Pin " + bot.Name : "Couldn’t Unpin " + bot.Name,
        () => Store.SetPinnedAsync(bot.Id, bot.Name, pinned));

    /// <summary>
    /// A null section removes the bot from its section. The failure title names the bot.
    /// </summary>
    public Task Move(BotRow bot, string? section) => Prompts.RunAsync(_root(),
        "Couldn’t Move " + bot.Name, () => Store.MoveAsync(bot.Id, bot.Name, section));

    public async Task Hide(BotRow bot, bool hidden)
    {
        // Hiding shows a pill with Undo, on the host the list's chats use; a failed save takes it away.
        Action? dismiss = null;
        // A pill appears only when hiding and only when the store isn't read-only. The pill's Undo
        // calls Hide with false, which shows no pill of its own.
        if (hidden && !Store.ReadOnly)
            dismiss = UndoPill.Show(_pillHost, "Hidden", "Find it under Hidden, below your bots.", () => _ = Hide(bot, false), 4);
        // The pill is already on screen before the save starts, so it is taken down only when
        // RunAsync reports that the save failed.
        var ok = await Prompts.RunAsync(_root(), hidden ? "Couldn’t Hide " + bot.Name : "Couldn’t Show " + bot.Name,
            () => Store.SetHiddenAsync(bot.Id, bot.Name, hidden));
        if (!ok) dismiss?.Invoke();
    }

    // MARK: Sections

    /// <summary>Adds a section. With a filing (the bot the menu acted from) the new section takes it,
    /// so it leaves the one it was in. An empty section is normal.</summary>
    public async Task NewSectionAsync(BotRow? filing)
    {
        // The name is checked against every existing section name. A null result means the user
        // cancelled, and nothing is created.
        var name = await Prompts.TextAsync(_root(), "New Section", "", "e.g. Clients", "Create", 40,
            n => Taltedex.Core.Bots.BotList.SectionNameProblem(n, Store.Device.Sections.Select(s => s.Name)));
        if (name == null) return;
        // The section is appended before the bot is moved, so if the move fails, the new section
        // stays, empty.
        var section = Store.AppendSection(name);
        if (filing != null) await Move(filing, section.Id);
    }

    private async Task RenameSectionAsync(string id)
    {
        // If the section no longer exists, the rename ends quietly.
        var section = Store.Device.Sections.FirstOrDefault(s => s.Id == id);
        if (section == null) return;
        // The section's own name is left out of the clash check, so the current name isn't
        // flagged. An unchanged name then returns without a save.
        var name = await Prompts.TextAsync(_root(), "Rename Section", section.Name, section.Name, "Save", 40,
            n => Taltedex.Core.Bots.BotList.SectionNameProblem(n, Store.Device.Sections.Where(s => s.Id != id).Select(s => s.Name)));
        if (name == null || name == section.Name) return;
        await Prompts.RunAsync(_root(), "Couldn’t Rename " + section.Name,
            () => Store.RenameSectionAsync(id, name));
    }

    private async Task DeleteSectionAsync(string id)
    {
        var section = Store.Device.Sections.FirstOrDefault(s => s.Id == id);
        if (section == null) return;
        // The prompt only shows when there is something to say about the members.
        var detail = Taltedex.Core.Bots.BotList.DeleteSectionMessage(Store.Members(id).Count);
        if (detail != null && !await Prompts.ConfirmAsync(_root(), "Delete “" + section.Name + "”?",
                detail, "Delete Section", destructive: true)) return;
        await Prompts.RunAsync(_root(), "Couldn’t Delete “" + section.Name + "”", async () =>
        {
            // A null from BeginDeleteSection ends quietly. Otherwise the returned deletion drives
            // both the pill's Undo and the finishing save.
            if (Store.BeginDeleteSection(id) is not { } deletion) return;
            var dismiss = UndoPill.Show(_pillHost, "Deleted “" + section.Name + "”", null,
                () => Store.UndoDeleteSection(deletion), 8);
            // If finishing throws, the pill is dismissed so its Undo isn't left showing, and the
            // rethrow lets RunAsync report the failure.
            try { await Store.FinishDeleteSectionAsync(deletion); }
            catch { dismiss(); throw; }
        });
    }

    // MARK: List actions

    private async Task DuplicateAsync(BotRow bot)
    {
        // The duplicate's failure is reported under the source bot's name.
        await Prompts.RunAsync(_root(), "Couldn’t Duplicate " + bot.Name,
            () => Store.DuplicateAsync(bot.Id, bot.Name));
        // The store is refreshed after the attempt whether or not it succeeded, and the refresh
        // isn't awaited.
        _ = Store.RefreshAsync();
    }

    /// <summary>
    /// Returns false when the user cancels the confirmation, otherwise RunAsync's result for the
    /// delete, so callers can tell whether the bot is gone.
    /// </summary>
    public async Task<bool> DeleteAsync(BotRow bot)
    {
        if (!await Prompts.ConfirmAsync(_root(), "Delete “" + bot.Name + "”?",
                bot.Name + "’s memory, skills, settings and chats are deleted from the computer running Taltedex. This can’t be undone.",
                "Delete Bot", destructive: true)) return false;
        return await Prompts.RunAsync(_root(), "Couldn’t Delete " + bot.Name,
            () => Store.DeleteAsync(bot.Id, bot.Name));
    }

    // MARK: Creating and editing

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
        var hint = new TextBlock { Text = "The bot gets a shape from its name. You can change it once the bot is created.",
            TextWrapping = TextWrapping.Wrap, FontSize = 12,
            Foreground = ThemeBrushes.Get("TextFillColorSecondaryBrush") };
        var dialog = new ContentDialog
        {
            Title = "New Bot",
            PrimaryButtonText = "Create",
            CloseButtonText = "Cancel",
            XamlRoot = _root(),
            DefaultButton = ContentDialogButton.Primary,
            Content = new StackPanel { Spacing = 12, MinWidth = 360, Children = { name, note, title, about, hint } },
        };

        // Runs on every change to Name or Display Name. The profile id is derived from both
        // fields, and Create is enabled only for a valid id that no bot has taken.
        void Validate()
        {
            var profile = Taltedex.Core.Bots.BotIdentity.ProfileIdentity(name.Text, title.Text).Item1;
            // An empty profile skips the IsTaken lookup and shows no clash note, leaving the
            // decision to IsValidProfileId.
            var clash = profile.Length > 0 && Store.IsTaken(profile);
            note.Text = clash ? "A bot named “" + profile + "” already exists." : "";
            dialog.IsPrimaryButtonEnabled =
                Taltedex.Core.Bots.BotIdentity.IsValidProfileId(profile) && !clash;
        }
        name.TextChanged += (_, _) => Validate();
        title.TextChanged += (_, _) => Validate();
        // Runs once before the dialog shows, so the Create button already matches the empty form.
        Validate();

        // The deferral holds the dialog open while the create is awaited. Each failure sets
        // e.Cancel, so the dialog stays open with the reason in the note under Name.
        dialog.PrimaryButtonClick += async (d, e) =>
        {
            var deferral = e.GetDeferral();
            // The button reads Creating… and is disabled for the duration of the call, so a second
            // click can't start another create.
            dialog.PrimaryButtonText = "Creating…";
            dialog.IsPrimaryButtonEnabled = false;
            try
            {
                var created = await Store.CreateBotAsync(name.Text, title.Text, about.Text);
                // VisibleBot is set to the created name first. Navigation happens only if the
                // store already returns a row for that name.
                _hub.Bots.VisibleBot = created.Name;
                if (Store.Bot(created.Name) is { } made)
                    Navigator.Go(new BotChatDestination(made.Model));
            }
            catch (Taltedex.Core.Bots.BotStore.NewBotNameException ex) { note.Text = ex.Message; e.Cancel = true; }
            catch (BotWriteException ex) { e.Cancel = true; note.Text = ex.Reason; }
            catch (Exception ex)
            {
                e.Cancel = true;
                // Unexpected failures are logged under "bots", and the user gets a generic message
                // instead of the exception text.
                AppLog.Error("bots", ex);
                note.Text = "Couldn’t create bot. Try again.";
            }
            finally
            {
                // Runs after success and failure alike, restoring the label and the button before
                // the deferral completes.
                dialog.PrimaryButtonText = "Create";
                dialog.IsPrimaryButtonEnabled = true;
                deferral.Complete();
            }
        };
        await SafeDialog.ShowAsync(_root(), dialog);
    }

    public async Task EditAsync(BotRow bot)
    {
        var title = new TextBox { Header = "Display Name", Text = bot.Name, PlaceholderText = bot.Name };
        var about = new TextBox { Header = "Description", AcceptsReturn = true, Text = bot.Role ?? "",
            PlaceholderText = "What should this bot help with?",
            TextWrapping = TextWrapping.Wrap, MinHeight = 72 };
        var dialog = new ContentDialog
        {
            Title = "Edit Bot",
            PrimaryButtonText = "Save",
            CloseButtonText = "Cancel",
            XamlRoot = _root(),
            DefaultButton = ContentDialogButton.Primary,
            Content = new StackPanel { Spacing = 12, MinWidth = 360, Children =
            {
                new TextBlock { Text = "Appearance and role for " + bot.Name + ".",
                    Foreground = ThemeBrushes.Get("TextFillColorSecondaryBrush") },
                title, about,
            } },
        };
        // Anything but Save, including closing the dialog, leaves the bot unchanged.
        if (await SafeDialog.ShowAsync(_root(), dialog) != ContentDialogResult.Primary) return;
        // Each field is trimmed and compared with its current value, and an unchanged field
        // becomes null. Changing only the description passes a null name; with both null, nothing
        // is saved.
        var name = title.Text.Trim() == bot.Name ? null : title.Text.Trim();
        var description = about.Text.Trim() == (bot.Role ?? "") ? null : about.Text.Trim();
        if (name == null && description == null) return;
        try
        {
            var outcome = await Store.SaveEditAsync(bot.Id, name, description);
            // The title depends on TitleApplied. False gives Couldn’t Save Changes, while true or
            // null gives Couldn’t Save the Description.
            if (!outcome.Succeeded)
                await Prompts.FailureAsync(_root(), outcome.TitleApplied == false ? "Couldn’t Save Changes" : "Couldn’t Save the Description",
                    outcome.Reason ?? "Your gateway didn’t save the change.", null);
        }
        catch (BotWriteException e) { await Prompts.FailureAsync(_root(), e.Title, e.Reason, null); }
    }

    // MARK: Bot Info

    public async Task ShowInfoAsync(BotRow bot)
    {
        var secondary = ThemeBrushes.Get("TextFillColorSecondaryBrush");
        var head = new BotHead { Bot = bot.Model, Width = 72, Height = 72, HorizontalAlignment = HorizontalAlignment.Center };
        var header = new StackPanel { Spacing = 4, HorizontalAlignment = HorizontalAlignment.Center, Children =
        {
            head,
            new TextBlock { Text = bot.Name, FontSize = 20, FontWeight = FontWeights.SemiBold,
                HorizontalAlignment = HorizontalAlignment.Center },
        } };
        // The role appears in the header whenever it isn't null, even when it is empty. The About
        // tab shows it only when it has text.
        if (bot.Role is { } r) header.Children.Add(new TextBlock { Text = r, Foreground = secondary,
            HorizontalAlignment = HorizontalAlignment.Center, TextWrapping = TextWrapping.Wrap });
        // A status line appears only when InfoStatus returns one for the current time.
        if (Taltedex.Core.Bots.BotList.InfoStatus(bot, DateTimeOffset.UtcNow) is { } status)
            header.Children.Add(new TextBlock { Text = status, FontSize = 12, Foreground = secondary,
                HorizontalAlignment = HorizontalAlignment.Center });
        // Declared before the rows so their handlers can close the dialog, which is only created
        // near the end. Close is a no-op while it is still null.
        ContentDialog? dialog = null;
        // A button row in the panel, with an optional value at its right.
        Button Row(string text, Action run, string? value = null)
        {
            // The label fills the star column and the value sits in the auto column at the right.
            var content = new Grid { ColumnDefinitions = { new ColumnDefinition(), new ColumnDefinition { Width = GridLength.Auto } } };
            content.Children.Add(new TextBlock { Text = text });
            if (value != null) { var v = new TextBlock { Text = value, Foreground = secondary };
                Grid.SetColumn(v, 1); content.Children.Add(v); }
            var button = new Button { Content = content, HorizontalAlignment = HorizontalAlignment.Stretch,
                HorizontalContentAlignment = HorizontalAlignment.Stretch };
            // The automation name joins label and value, for example Handle, @inbox-triage, so a
            // screen reader hears both columns.
            AutomationProperties.SetName(button, value == null ? text : text + ", " + value);
            button.Click += (_, _) => run();
            return button;
        }
        void Close() => dialog?.Hide();
        TextBlock Header(string text) => new()
        {
            Text = text, FontSize = 12, FontWeight = FontWeights.SemiBold,
            Foreground = secondary,
            Margin = new Thickness(0, 8, 0, 0),
        };
        // The panel's tabs: About, Chats and Settings.
        var about = new StackPanel { Spacing = 6 };
        if (bot.Role is { Length: > 0 } r2) about.Children.Add(new TextBlock { Text = r2, TextWrapping = TextWrapping.Wrap });
        // The About rows do nothing when clicked. They use Row only for its label-and-value
        // layout.
        about.Children.Add(Row("Handle", () => { }, "@" + bot.Handle));
        if (bot.ModelName is { } model) about.Children.Add(Row("Model", () => { }, model));

        var chats = new StackPanel { Spacing = 6 };
        chats.Children.Add(Row("Bot Chat", () => { Close(); Navigator.Go(new BotChatDestination(bot.Model)); }));
        // Up to three of the bot's live sessions, newest LastActive first, each with its formatted
        // time on the right. Opening one closes the panel first.
        foreach (var s in _hub.Sessions.LiveSummaries()
                     .Where(s => s.Profile == bot.Id)
                     .OrderByDescending(s => s.LastActive)
                     .Take(3))
            chats.Children.Add(Row(s.Title, () =>
            { Close(); Navigator.Go(new ChatDestination(s.Profile, s.Id, s.Title, "")); },
                Taltedex.Core.Bots.ListTime.Format(s.LastActive)));
        chats.Children.Add(Row("New Chat", () => { Close(); NewChat?.Invoke(bot.Id); }));
        // Shown when there is a chat to mark or the bot is unread. Both the label and the action
        // follow Unread as it was when the panel was built.
        if (bot.OpenId != null || bot.Unread)
            chats.Children.Add(Row(bot.Unread ? "Mark Bot Chat as Read" : "Mark Bot Chat as Unread",
                () => { if (bot.Unread) Store.MarkRead(bot.Id); else Store.MarkUnread(bot.Id); Close(); }));

        var settings = new StackPanel { Spacing = 6 };
        settings.Children.Add(Header("Notifications"));
        var muteButton = new DropDownButton {
            Content = "Mute Notifications · " + BotMutes.Value(Store.MuteOf(bot.Id, DateTimeOffset.UtcNow), DateTimeOffset.UtcNow),
            HorizontalAlignment = HorizontalAlignment.Stretch,
        };
        var muteMenu = new MenuFlyout();
        // Unlike the overflow menu, this lists every MuteChoice, Off included. After each choice
        // the button text is rebuilt from the store, so it shows the new mute.
        foreach (var c in Enum.GetValues<MuteChoice>())
        {
            var item = new MenuFlyoutItem { Text = BotMutes.Title(c) };
            item.Click += (_, _) =>
            {
                Store.SetMute(bot.Id, c, DateTimeOffset.UtcNow);
                muteButton.Content = "Mute Notifications · " + BotMutes.Value(Store.MuteOf(bot.Id, DateTimeOffset.UtcNow), DateTimeOffset.UtcNow);
            };
            muteMenu.Items.Add(item);
        }
        muteButton.Flyout = muteMenu;
        settings.Children.Add(muteButton);
        settings.Children.Add(new TextBlock { Text = "Only on this PC. Approval requests still notify you.",
            FontSize = 12, Foreground = secondary, TextWrapping = TextWrapping.Wrap });
        settings.Children.Add(Header("Organize"));
        // The switches apply as the user toggles them.
        var pinned = new ToggleSwitch { Header = "Pinned", IsOn = bot.Pinned };
        // Saves only when the switch differs from the last value this panel applied, which starts
        // as bot.Pinned when the panel is built.
        var pinnedNow = bot.Pinned;
        pinned.Toggled += (_, _) => { if (pinned.IsOn != pinnedNow) { pinnedNow = pinned.IsOn; _ = Pin(bot, pinned.IsOn); } };
        var shown = new ToggleSwitch { Header = "Show in Bots", IsOn = !bot.Hidden };
        // Show in Bots is on when the bot isn't hidden, so IsOn equal to Hidden means the user
        // wants a change.
        var hiddenNow = bot.Hidden;
        shown.Toggled += (_, _) => { if (shown.IsOn == hiddenNow) { hiddenNow = !shown.IsOn; _ = Hide(bot, hiddenNow); } };
        settings.Children.Add(pinned);
        settings.Children.Add(shown);
        var current = PinnedSection.Current(Store.CurrentMeta(bot.Id));
        // Reads Unassigned when no section holds the bot or when the id matches no device section.
        var sections = new DropDownButton {
            Content = "Section · " + (Store.Device.Sections.FirstOrDefault(s => s.Id == current)?.Name ?? "Unassigned"),
            HorizontalAlignment = HorizontalAlignment.Stretch,
        };
        var sectionsMenu = new MenuFlyout();
        var none = new ToggleMenuFlyoutItem { Text = "Unassigned", IsChecked = current == null };
        // Each choice in this menu closes the panel first, then starts the move without awaiting
        // it.
        none.Click += (_, _) => { Close(); _ = Move(bot, null); };
        sectionsMenu.Items.Add(none);
        foreach (var section in Store.Device.Sections.Where(s => s.Id != "ixdazo-pinned"))
        {
            var item = new ToggleMenuFlyoutItem { Text = section.Name, IsChecked = section.Id == current };
            item.Click += (_, _) => { Close(); _ = Move(bot, section.Id); };
            sectionsMenu.Items.Add(item);
        }
        sectionsMenu.Items.Add(new MenuFlyoutSeparator());
        var sectionAdd = new MenuFlyoutItem { Text = "New Section…" };
        sectionAdd.Click += (_, _) => { Close(); _ = NewSectionAsync(bot); };
        sectionsMenu.Items.Add(sectionAdd);
        sections.Flyout = sectionsMenu;
        settings.Children.Add(sections);
        settings.Children.Add(Row("Duplicate Bot", () => { Close(); _ = DuplicateAsync(bot); }));
        // As in the overflow menu, the default bot gets no delete row.
        if (!Store.IsDefaultBot(bot.Id))
        {
            var delete = Row("Delete Bot", () => { Close(); _ = DeleteAsync(bot); });
            delete.Foreground = ThemeBrushes.Get("SystemFillColorCriticalBrush");
            settings.Children.Add(delete);
        }
        // The bot's id and its gateway.
        settings.Children.Add(new TextBlock { Text = "Bot ID " + bot.Id + " · " + (_hub.Client.Session.Account.Label ?? _hub.Client.Session.Address.Base.Host),
            FontSize = 12, Foreground = secondary });

        // Each tab scrolls inside a 360 maximum height, so a long tab doesn't stretch the dialog.
        var tabs = new Microsoft.UI.Xaml.Controls.Pivot();
        tabs.Items.Add(new PivotItem { Header = "About", Content = new ScrollViewer { Content = about, MaxHeight = 360 } });
        tabs.Items.Add(new PivotItem { Header = "Chats", Content = new ScrollViewer { Content = chats, MaxHeight = 360 } });
        tabs.Items.Add(new PivotItem { Header = "Settings", Content = new ScrollViewer { Content = settings, MaxHeight = 360 } });

        dialog = new ContentDialog
        {
            Title = "Bot Info",
            CloseButtonText = "Done", PrimaryButtonText = "Edit", XamlRoot = _root(),
            Content = new StackPanel { Spacing = 12, MinWidth = 420, Children = { header, tabs } },
        };
        // Only the Edit button goes on to EditAsync. Done, or a row that closed the panel through
        // Close, ends here.
        if (await SafeDialog.ShowAsync(_root(), dialog) == ContentDialogResult.Primary)
            await EditAsync(bot);
    }

    // MARK: Add menu services

    /// <summary>Extra items for a bot's Organize group. Each returns an item or null; null adds nothing.</summary>
    public static readonly List<Func<BotRow, XamlRoot, MenuFlyoutItemBase>> PlaceItems = [];

    /// <summary>Items the add menu offers after New Bot.</summary>
    public static readonly List<Func<XamlRoot, MenuFlyoutItemBase>> AddItems = [];
}
