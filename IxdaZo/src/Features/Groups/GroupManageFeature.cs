/*
 * Builds the group-chat menu entries and dialogs on top of the shared ListsHub. Register hooks
 * FillRoomMenu into the room list and adds the two entry builders to the Bots menus, and each
 * entry opens one of the async dialog methods below. Every write goes through hub.Groups, hub.Bots
 * or hub.GroupManager and is only offered while Writable holds. WinUI shows one ContentDialog at a
 * time, so a dialog that leads to another closes first, the next one opens after it, and Info is
 * often reopened on return. Each open dialog is published in a static property, which a finally
 * clears only if it still holds that dialog.
 */
using Taltedex.Core;
using Taltedex.Core.Attachments;
using Taltedex.Core.Bots;
using Taltedex.Core.BotPages;
using Taltedex.Core.Groups;
using Taltedex.Core.Model;
using Taltedex.Core.Net;
using Taltedex.Core.Sessions;
using IxdaZo.Controls;
using IxdaZo.Features.Bots;
using IxdaZo.Pages;
using IxdaZo.Services;
using IxdaZo.Shell;
using Microsoft.UI;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Windows.Storage;
using Windows.Storage.Streams;

namespace IxdaZo.Features.Groups;

/// <summary>
/// The controls for managing group chats: the "New Group Chat" and "Add to Group Chat" entries the
/// Bots menus carry, the group actions the room list's menu carries (Info, Pin, Mute, Mark as Read,
/// Show in Bots, Delete), and the dialogs behind them.
///
/// Changes need a writable hub, so the dialogs disable them and say why while the gateway is down.
/// </summary>
public static class GroupManageFeature
{
    /// <summary>
    /// Hooks the feature into the shell. RoomMenu is replaced outright, but the two builders are
    /// appended to BotActions' lists, so a second call would list each Bots menu entry twice.
    /// </summary>
    public static void Register()
    {
        ShellExtensions.RoomMenu = FillRoomMenu;
        BotActions.PlaceItems.Add(AddToGroupItem);
        BotActions.AddItems.Add(NewGroupItem);
    }

    /// <summary>
    /// Read on every access rather than cached, so each entry and dialog sees the current hub and
    /// can bail out when there is none.
    /// </summary>
    private static ListsHub? Hub => ListsHub.Current;

    /// <summary>
    /// Writes need the group store online and the bot store not read-only. Every menu action, Save
    /// and toggle that changes data is enabled from this one test.
    /// </summary>
    internal static bool Writable(ListsHub hub) => hub.Groups.IsOnline() && !hub.Bots.ReadOnly;

    /// <summary>
    /// Shared builder for flyout entries. It sets the icon glyph and an automation id for UI tests,
    /// and runs the action on Click; a disabled item keeps its handler but can't be clicked.
    /// </summary>
    private static MenuFlyoutItem Item(string text, string glyph, string id, Action run, bool enabled = true)
    {
        var item = new MenuFlyoutItem { Text = text, Icon = new FontIcon { Glyph = glyph }, IsEnabled = enabled };
        AutomationProperties.SetAutomationId(item, id);
        item.Click += (_, _) => run();
        return item;
    }

    /// <summary>
    /// Resolved through ThemeBrushes on every access, so a theme switch between builds is picked
    /// up.
    /// </summary>
    private static Brush Critical => ThemeBrushes.Get("SystemFillColorCriticalBrush");
    private static Brush Secondary => ThemeBrushes.Get("TextFillColorSecondaryBrush");

    /// <summary>The room list's menu items for a group chat.</summary>
    public static void FillRoomMenu(IList<MenuFlyoutItemBase> items, GroupRowModel room, XamlRoot root)
    {
        // The caller passes its item list back in, so it is cleared first; with no hub the menu
        // ends up empty.
        items.Clear();
        if (Hub is not { } hub) return;
        var key = room.Id;
        // GroupRowMenu decides which entries exist, their titles and order, given whether writes
        // are possible. This loop only turns each entry into a control and wires it up.
        foreach (var entry in GroupRowMenu.Items(room, Writable(hub)))
        {
            // A flagged entry gets its separator above it, keeping the action groups split in the
            // order GroupRowMenu returns.
            if (entry.Separated) items.Add(new MenuFlyoutSeparator());
            var id = $"room.menu.{entry.Id}";
            switch (entry.Id)
            {
                case "info":
                    items.Add(Item(entry.Title, "\uE946", id, () => _ = ShowInfoAsync(root, key)));
                    break;
                case "pin":
                    // The new state is the opposite of room.Pinned as it was when the menu was
                    // built, so the click applies what the glyph and title showed.
                    items.Add(Item(entry.Title, room.Pinned ? "\uE77A" : "\uE718", id,
                                   () => hub.Groups.SetPinned(key, !room.Pinned)));
                    break;
                // An entry with no durations becomes a single item that sets MuteChoice.Off,
                // lifting the mute. Mutes live in hub.Bots under the key GroupKeys.MuteKey
                // derives, not in the group store.
                case "mute" when entry.Durations.Count == 0:
                    items.Add(Item(entry.Title, "\uEA8F", id, () =>
                        hub.Bots.SetMute(GroupKeys.MuteKey(key), MuteChoice.Off, DateTimeOffset.UtcNow)));
                    break;
                // Otherwise a submenu holds one item per offered duration, each with its id
                // suffixed by the choice. Each click stamps the mute with the current UTC time, so
                // a timed mute counts from the click.
                case "mute":
                    var submenu = new MenuFlyoutSubItem { Text = entry.Title, Icon = new FontIcon { Glyph = "\uE7ED" } };
                    AutomationProperties.SetAutomationId(submenu, id);
                    foreach (var choice in entry.Durations)
                        submenu.Items.Add(Item(BotMutes.Title(choice), "", $"{id}.{choice}",
                            () => hub.Bots.SetMute(GroupKeys.MuteKey(key), choice, DateTimeOffset.UtcNow)));
                    items.Add(submenu);
                    break;
                case "unread":
                    items.Add(Item(entry.Title, room.Unread ? "\uE8C3" : "\uE715", id,
                                   () => hub.Groups.SetUnread(key, !hub.Groups.IsUnread(key))));
                    break;
                case "hide":
                    items.Add(Item(entry.Title, room.Hidden ? "\uE7B3" : "\uED1A", id,
                                   () => hub.Groups.SetHidden(key, !room.Hidden)));
                    break;
                case "delete":
                    // A disabled delete keeps the default foreground and shows GroupRowMenu's
                    // Subtitle as a tooltip giving the reason. Only an enabled delete is drawn in
                    // the critical brush.
                    var delete = Item(entry.Title, "\uE74D", id, () => _ = ConfirmDeleteAsync(root, key), entry.Enabled);
                    if (entry.Enabled) delete.Foreground = Critical;
                    if (entry.Subtitle is { } why) ToolTipService.SetToolTip(delete, why);
                    items.Add(delete);
                    break;
            }
        }
    }

    /// <summary>The confirmation behind the Info dialog's Delete and the row menu's Delete.
    /// False when cancelled or when the group chat is gone.</summary>
    public static async Task<bool> ConfirmDeleteAsync(XamlRoot root, string key)
    {
        // Looks the room up first so its name can go into the title and the failure text. A
        // missing hub or room returns false without asking.
        if (Hub is not { } hub || hub.Groups.Room(key) is not { } room) return false;
        if (!await Prompts.ConfirmAsync(root, GroupManageWords.DeleteTitle(room.Name),
                "The group chat and its messages are removed. The bots and their own chats are kept. This can’t be undone.",
                "Delete Group Chat", destructive: true))
            return false;
        // Leaves the room's own page for the sessions page before deleting, so that page isn't
        // left on a room about to vanish. Once confirmed the result is true; the delete's outcome
        // goes to Prompts.RunAsync with the could-not-delete text and does not change the result.
        if (GroupRoomPageOpen(key)) Navigator.Open("sessions");
        await Prompts.RunAsync(root, GroupManageWords.CouldNotDelete(room.Name),
                               () => hub.GroupManager.DeleteAsync(key));
        return true;
    }

    /// <summary>
    /// True only when the group room page showing now is on this key; a null Current counts as not
    /// open.
    /// </summary>
    private static bool GroupRoomPageOpen(string key) => GroupRoomPage.Current?.RoomKey == key;

    /// <summary>The open group Info dialog, null when none is showing.</summary>
    public static ContentDialog? InfoDialog { get; private set; }

    /// <summary>
    /// Shows the Info dialog for one room and keeps it live: build redraws the content from the
    /// hub, and rebuild is subscribed to both stores' Changed events while the dialog is up. A
    /// button that opens another dialog passes it through then, which stores it in next and hides
    /// this dialog. next runs only after ShowAsync returns, because only one ContentDialog can be
    /// open at a time.
    /// </summary>
    public static async Task ShowInfoAsync(XamlRoot root, string key)
    {
        if (Hub is not { } hub || hub.Groups.Room(key) is null) return;
        var dialog = new ContentDialog { Title = "Group Info", CloseButtonText = "Done", XamlRoot = root,
                                         DefaultButton = ContentDialogButton.Close };
        AutomationProperties.SetAutomationId(dialog, "group-info");
        Func<Task>? next = null;
        void build()
        {
            // If the room is deleted while the dialog is open, the next build closes the dialog
            // instead of drawing stale content.
            if (hub.Groups.Room(key) is not { } room) { dialog.Hide(); return; }
            dialog.Content = InfoContent(hub, room, then => { next = then; dialog.Hide(); });
        }
        build();
        // Both handlers are removed in the finally below, however the dialog closes, so store
        // events stop reaching a closed dialog.
        hub.Groups.Changed += rebuild;
        hub.Bots.Changed += rebuild;
        InfoDialog = dialog;
        try { await SafeDialog.ShowAsync(root, dialog); }
        finally { hub.Groups.Changed -= rebuild; hub.Bots.Changed -= rebuild; if (InfoDialog == dialog) InfoDialog = null; }
        // The queued action runs after the dialog has closed and the handlers are removed. Each
        // queued flow decides for itself whether to reopen Info afterwards.
        if (next is not null) await next();

        // Posts build to the dialog's dispatcher queue instead of running it inside the Changed
        // handler, so the controls are rebuilt on the dialog's UI thread.
        void rebuild() => dialog.DispatcherQueue.TryEnqueue(build);
    }

    /// <summary>
    /// Builds the Info content from a snapshot: the room's row model if the room list has one, the
    /// seated members, and whether writes are possible. then hands a follow-up dialog to
    /// ShowInfoAsync, which closes this one before running it.
    /// </summary>
    private static UIElement InfoContent(ListsHub hub, GroupRoom room, Action<Func<Task>> then)
    {
        var key = room.Key;
        var root = new StackPanel { Spacing = 10, MinWidth = 420, MaxWidth = 478 };
        // The row model supplies the avatar, the subtitle data and the mute state. When it is
        // missing, the avatar is left out, the subtitle gets null and mute reads as off.
        var matches = hub.Groups.Rows().FirstOrDefault(r => r.Id == key);
        var seats = hub.Groups.Seated(room);
        var online = Writable(hub);
        // GroupInfoWords.IsFloor decides from the seat count whether the room is at its minimum.
        // The footer below states that minimum as two bots, and the Edit Bots tile title changes
        // with it.
        var atFloor = GroupInfoWords.IsFloor(seats.Count);

        if (matches is not null)
            root.Children.Add(new GroupAvatar(matches, 80, p => hub.Bots.Bot(p)?.Model) { HorizontalAlignment = HorizontalAlignment.Center });
        root.Children.Add(Named(new TextBlock { Text = room.Name, FontSize = 20, FontWeight = FontWeights.SemiBold,
                                                HorizontalAlignment = HorizontalAlignment.Center }, "group-info.name"));
        root.Children.Add(Named(new TextBlock { Text = GroupInfoWords.Subtitle(matches, seats.Count),
                                                Foreground = Secondary, HorizontalAlignment = HorizontalAlignment.Center,
                                                TextWrapping = TextWrapping.Wrap }, "group-info.subtitle"));

        var muted = matches?.Muted ?? false;
        var tiles = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, HorizontalAlignment = HorizontalAlignment.Center };
        // Editing members is off for hosted rooms and while offline. It opens ShowPickerAsync with
        // no root, so the picker uses the shell's XamlRoot.
        tiles.Children.Add(Button(GroupInfoWords.EditBots(atFloor), "group-info.tile.add", enabled: online && !room.IsHosted,
                                  () => then(() => ShowPickerAsync(hub, null, key))));
        tiles.Children.Add(Button("Activity", "group-info.tile.activity", enabled: true,
                                  () => then(async () =>
                                  {
                                      // Info follows the Activity dialog only if the room still
                                      // exists by then. XamlRootOf is used because the Info dialog
                                      // that owned root has already closed.
                                      await GroupActivityDialog.ShowAsync(XamlRootOf(), hub, key);
                                      if (hub.Groups.Room(key) is not null) await ShowInfoAsync(XamlRootOf(), key);
                                  })));
        // A one-tap toggle: a muted room is set to Off and an unmuted one to Always, based on
        // muted as read when this content was built. It stays enabled offline, because the mute is
        // written to hub.Bots.
        tiles.Children.Add(Button(GroupInfoWords.MuteTile(muted), "group-info.tile.mute", enabled: true,
                                  () => hub.Bots.SetMute(GroupKeys.MuteKey(key),
                                                         muted ? MuteChoice.Off : MuteChoice.Always, DateTimeOffset.UtcNow)));
        root.Children.Add(tiles);

        root.Children.Add(Header("Members"));
        foreach (var seat in seats) root.Children.Add(MemberRow(hub, room, seat));
        if (atFloor) root.Children.Add(Named(Footer("A group chat needs at least 2 bots, so none can be removed."), "group-info.floor"));

        root.Children.Add(Header("Group Chat"));
        root.Children.Add(Button("Name & Photo", "group-info.name-photo", online,
                                 () => then(() => NamePhotoAsync(hub, key))));
        // Hosted rooms get two more editors, which call the hosting side through HostedRoomsApi
        // rather than the group store.
        if (room.Hosted is { } hosted)
        {
            root.Children.Add(Button("Shared Context…", "group-info.hosted-context", online,
                                     () => then(() => EditHostedContextAsync(hub, hosted))));
            root.Children.Add(Button("Member Approval Modes…", "group-info.hosted-approvals", online,
                                     () => then(() => EditHostedApprovalModesAsync(hub, seats))));
        }
        // The label shows the unread state as read here, and a click sets its opposite.
        var unread = hub.Groups.IsUnread(key);
        root.Children.Add(Button(GroupInfoWords.Unread(unread), "group-info.unread", enabled: true,
                                 () => hub.Groups.SetUnread(key, !unread)));

        root.Children.Add(Header("Notifications"));
        // The button shows the current mute as BotMutes.Value renders it at this moment, so a
        // timed mute reads relative to now.
        var mute = new DropDownButton { Content = "Mute Notifications: " + BotMutes.Value(hub.Bots.MuteOf(
                    GroupKeys.MuteKey(key), DateTimeOffset.UtcNow), DateTimeOffset.UtcNow) };
        AutomationProperties.SetAutomationId(mute, "group-info.mute");
        var flyout = new MenuFlyout();
        // Every MuteChoice value is offered, Off included, and each item writes its choice
        // directly.
        foreach (var choice in Enum.GetValues<MuteChoice>())
        {
            var item = new MenuFlyoutItem { Text = BotMutes.Title(choice) };
            item.Click += (_, _) => hub.Bots.SetMute(GroupKeys.MuteKey(key), choice, DateTimeOffset.UtcNow);
            flyout.Items.Add(item);
        }
        mute.Flyout = flyout;
        root.Children.Add(mute);

        root.Children.Add(Header("Organize"));
        // Applied only on a change the user made: Toggled also fires when a roster refresh sets
        // IsOn, which would stamp every open window's write over whatever landed between them.
        var pinned = new ToggleSwitch { Header = "Pinned", IsOn = room.Pinned };
        AutomationProperties.SetAutomationId(pinned, "group-info.pinned");
        // Example: the room is pinned and a refresh sets IsOn to true. IsOn then equals the stored
        // Pinned, so nothing is written; only a flip by the user makes them differ and calls
        // SetPinned.
        pinned.Toggled += (_, _) => { if (pinned.IsOn != hub.Groups.Room(key)?.Pinned) hub.Groups.SetPinned(key, pinned.IsOn); };
        root.Children.Add(pinned);
        var shown = new ToggleSwitch { Header = "Show in Bots", IsOn = !room.Hidden };
        AutomationProperties.SetAutomationId(shown, "group-info.shown");
        // The switch shows the inverse of Hidden, so a user change shows up as IsOn equal to
        // Hidden. Example: switching on a hidden room makes IsOn true equal Hidden true, so
        // SetHidden(key, false) runs; a refresh that sets IsOn to false on that room leaves them
        // unequal and writes nothing.
        shown.Toggled += (_, _) => { if (shown.IsOn == hub.Groups.Room(key)?.Hidden) hub.Groups.SetHidden(key, !shown.IsOn); };
        root.Children.Add(shown);

        if (!online)
            root.Children.Add(Named(Footer("You can change this group chat again once your gateway is back."), "group-info.offline"));
        // Delete closes Info first and asks. If ConfirmDeleteAsync returns false, Info is
        // reopened; ShowInfoAsync itself does nothing when the room is gone.
        var delete = Button("Delete Group Chat", "group-info.delete", online,
                            () => then(async () => { if (!await ConfirmDeleteAsync(XamlRootOf(), key)) await ShowInfoAsync(XamlRootOf(), key); }));
        delete.Foreground = Critical;
        root.Children.Add(delete);
        // The viewer caps the dialog at 560 pixels tall, so long member lists scroll instead of
        // stretching it.
        return new ScrollViewer { Content = root, MaxHeight = 560 };
    }

    /// The shell page's XamlRoot, for the dialogs a closed one queued.
    private static XamlRoot XamlRootOf()
        => ShellPage.Current?.XamlRoot ?? throw new InvalidOperationException("the shell isn't showing");

    /// <summary>
    /// Edits a hosted room's shared purpose and notes, and on Save sends both with one
    /// SetContextAsync call. Cancel sends nothing, a failed call is only logged, and the dialog is
    /// not reopened either way.
    /// </summary>
    private static async Task EditHostedContextAsync(ListsHub hub, HostedRoomRef hosted)
    {
        var api = new HostedRoomsApi(hub.Client.Rpc);
        // MaxLength caps the purpose at 500 characters while typing. The notes box has no such
        // cap, because its limit is in UTF-8 bytes and is checked below.
        var purposeBox = new TextBox { Header = "Shared Purpose (up to 500 characters)", PlaceholderText = "What this room is for…", MaxLength = 500 };
        var notesBox = new TextBox { Header = "Shared Notes (up to 4 KB)", PlaceholderText = "Standing facts and guidelines for every bot in this room…", AcceptsReturn = true, TextWrapping = TextWrapping.Wrap, MinHeight = 100 };
        var status = new TextBlock { FontSize = 12, Foreground = Secondary, TextWrapping = TextWrapping.Wrap };
        var body = new StackPanel { Spacing = 10, MinWidth = 420 };
        body.Children.Add(purposeBox);
        body.Children.Add(notesBox);
        body.Children.Add(status);
        var dialog = new ContentDialog { Title = "Shared Context", Content = body, PrimaryButtonText = "Save", CloseButtonText = "Cancel", DefaultButton = ContentDialogButton.Primary };
        notesBox.TextChanged += (_, _) =>
        {
            // Counts bytes, not characters, so multi-byte text reaches the limit sooner. Example:
            // notes of 4100 bytes show "Notes exceed 4096 bytes (4100 bytes)." and disable Save;
            // trimming them to 4000 shows "4000 / 4096 bytes" and enables Save again.
            var size = HostedRoomContext.NotesUtf8Count(notesBox.Text);
            var over = size > 4096;
            status.Text = over ? $"Notes exceed 4096 bytes ({size} bytes)." : $"{size} / 4096 bytes";
            dialog.IsPrimaryButtonEnabled = !over;
        };
        // Any result other than primary, including a dismissed dialog, leaves the hosted room
        // untouched.
        if (await SafeDialog.ShowAsync(XamlRootOf(), dialog) != ContentDialogResult.Primary) return;
        try { await api.SetContextAsync(hosted.Owner, hosted.RoomId, purposeBox.Text, notesBox.Text); }
        catch (Exception e) { AppLog.Note("groups", $"hosted context update failed: {e.Message}"); }
    }

    /// <summary>
    /// Shows one approval-mode combo per seat, reading each current mode one request at a time
    /// before the dialog appears; a failed read leaves that combo on manual. A new selection is
    /// sent straight away with SetApprovalModeAsync, and Done only closes.
    /// </summary>
    private static async Task EditHostedApprovalModesAsync(ListsHub hub, IReadOnlyList<GroupSeat> seats)
    {
        var api = new HostedRoomsApi(hub.Client.Rpc);
        var body = new StackPanel { Spacing = 10, MinWidth = 380 };
        foreach (var seat in seats)
        {
            // The seat's Name is the profile the hosting API is keyed by; Display is only the
            // combo's header.
            var profile = seat.Name;
            var current = "manual";
            try { current = await api.GetApprovalModeAsync(profile); } catch (Exception) { }
            var combo = new ComboBox
            {
                Header = seat.Display,
                ItemsSource = new[] { "manual", "smart", "off" },
                SelectedItem = current,
                MinWidth = 180,
            };
            // SelectedItem is set above before this handler is attached, so loading the current
            // mode doesn't send it back.
            var stored = current;
            combo.SelectionChanged += async (_, _) =>
            {
                if (combo.SelectedItem is not string mode || mode == stored) return;
                try { await api.SetApprovalModeAsync(profile, mode); stored = mode; }
                catch (Exception e)
                {
                    AppLog.Note("groups", $"approval mode update failed: {e.Message}");
                    combo.SelectedItem = stored;
                }
            };
            body.Children.Add(combo);
        }
        var dialog = new ContentDialog { Title = "Member Approval Modes", Content = body, CloseButtonText = "Done" };
        await SafeDialog.ShowAsync(XamlRootOf(), dialog);
    }

    /// <summary>
    /// Tags an element with an automation id and returns the same element, so it can be added
    /// inline.
    /// </summary>
    private static T Named<T>(T element, string id) where T : FrameworkElement
    {
        AutomationProperties.SetAutomationId(element, id);
        return element;
    }

    /// <summary>
    /// Section heading; its top margin sets each section apart from the one above.
    /// </summary>
    private static TextBlock Header(string text) => new()
    { Text = text, FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 8, 0, 0) };

    private static TextBlock Footer(string text) => new() { Text = text, FontSize = 12, Foreground = Secondary, TextWrapping = TextWrapping.Wrap };

    /// <summary>
    /// Same pattern as Item, for buttons: an automation id plus a Click that runs the action.
    /// </summary>
    private static Button Button(string text, string id, bool enabled, Action run)
    {
        var button = new Button { Content = text, IsEnabled = enabled };
        AutomationProperties.SetAutomationId(button, id);
        button.Click += (_, _) => run();
        return button;
    }

    /// One member, announced whole — the head is accessibility-hidden, the portrait can't be labelled.
    private static Grid MemberRow(ListsHub hub, GroupRoom room, GroupSeat seat)
    {
        // The bot store may not know this seat. The role is then null and the head falls back to
        // the seat's display name.
        var bot = hub.Bots.Bot(seat.Name);
        var line = GroupInfoWords.MemberLine(seat, room, bot?.Role);
        var row = new Grid { ColumnSpacing = 12, Padding = new Thickness(0, 4, 0, 4) };
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        var head = new BotHead { Width = 40, Height = 40, VerticalAlignment = VerticalAlignment.Center };
        if (bot?.Model is { } model) head.Bot = model; else head.DisplayName = seat.Display;
        // The head is hidden from assistive technology and the row gets a combined name instead,
        // so a screen reader announces the member once, with name and status line.
        AutomationProperties.SetAccessibilityView(head, Microsoft.UI.Xaml.Automation.Peers.AccessibilityView.Raw);
        row.Children.Add(head);
        var lines = new StackPanel { Spacing = 2, VerticalAlignment = VerticalAlignment.Center };
        lines.Children.Add(new TextBlock { Text = seat.Display });
        if (line is not null)
            lines.Children.Add(new TextBlock { Text = line, FontSize = 13, MaxLines = 2, TextWrapping = TextWrapping.Wrap,
                                               TextTrimming = TextTrimming.CharacterEllipsis,
                                               Foreground = line == "Replying…" ? ThemeBrushes.Get("AccentTextFillColorPrimaryBrush") : Secondary });
        Grid.SetColumn(lines, 1);
        row.Children.Add(lines);
        // Example: seat "Nova" with the line "Replying…" is announced as "Nova, Replying…"; with
        // no line it is announced as "Nova" alone.
        AutomationProperties.SetName(row, line is null ? seat.Display : $"{seat.Display}, {line}");
        return Named(row, $"group-info.member.{seat.Name}");
    }

    /// The open name-and-photo editor.
    public static ContentDialog? NamePhotoDialog { get; private set; }
    /// Swaps the open editor's group photo in place — the same GroupNamePhotoDraft change this
    /// dialog's own Choose Photo applies. Null when no such dialog is open.
    public static Action<string?>? NamePhotoSetImage { get; private set; }

    /// <summary>
    /// Edits a room's name and photo through a GroupNamePhotoDraft, which holds the edits and
    /// decides what can be saved; rebuild copies the draft onto the controls after every change.
    /// The dialog is shown in a loop, so an unreadable photo or a Keep Editing answer reopens it
    /// with the draft intact. Afterwards a failed save is reported with a retry, and Info is
    /// reopened.
    /// </summary>
    private static async Task NamePhotoAsync(ListsHub hub, string key)
    {
        if (hub.Groups.Room(key) is not { } room) return;
        var root = XamlRootOf();
        // The room is tracked by Uid from here on; after the dialog closes, KeyOf maps the Uid
        // back to whatever key the room has then.
        var uid = room.Uid;
        var draft = new GroupNamePhotoDraft(room.Name, room.Image);
        var dialog = new ContentDialog { Title = "Name & Photo", PrimaryButtonText = draft.SaveTitle,
                                         CloseButtonText = "Cancel", XamlRoot = root,
                                         DefaultButton = ContentDialogButton.Primary };
        AutomationProperties.SetAutomationId(dialog, "group-settings");

        var panel = new StackPanel { Spacing = 10, MinWidth = 380 };
        panel.Children.Add(Named(new TextBlock { Text = "Rename the group chat or change its group photo. Members and history are kept.",
                                                 Foreground = Secondary, TextWrapping = TextWrapping.Wrap },
                                 "group-settings.intro"));
        panel.Children.Add(Header("Photo"));
        var photo = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 16, Padding = new Thickness(0, 12, 0, 12) };
        var avatar = new Border { Width = 64, Height = 64, VerticalAlignment = VerticalAlignment.Center };
        AutomationProperties.SetAutomationId(avatar, "group-settings.photo");
        photo.Children.Add(avatar);
        var actions = new StackPanel { Spacing = 8, VerticalAlignment = VerticalAlignment.Center };
        // The Click actions are empty here because the real handlers are attached further down,
        // once draft and rebuild exist.
        var choose = Button("Choose Photo", "group-settings.choose-photo", true, () => { });
        actions.Children.Add(choose);
        var remove = Button("Remove Photo", "group-settings.remove-photo", true, () => { });
        remove.Foreground = Critical;
        actions.Children.Add(remove);
        photo.Children.Add(actions);
        panel.Children.Add(photo);
        panel.Children.Add(Header("Group name"));
        // MaxLength caps the name at 64 characters. When the name changed, the draft's CleanName
        // is what gets sent.
        var name = new TextBox { Text = draft.Name, PlaceholderText = "Group name", MaxLength = 64 };
        AutomationProperties.SetName(name, "Group name");
        AutomationProperties.SetAutomationId(name, "group-settings.name");
        panel.Children.Add(name);
        var problem = Named(new TextBlock { Foreground = Critical, TextWrapping = TextWrapping.Wrap, FontSize = 12 },
                            "group-settings.problem");
        panel.Children.Add(problem);
        dialog.Content = new ScrollViewer { Content = panel, MaxHeight = 560 };

        // What's on screen now, so a rebuild redraws the preview only when the photo actually changed.
        string? drawnImage = "\0";
        // Set when the photo picker returns null. The dialog is then hidden so the show loop can
        // report the failure and reopen the editor.
        var failed = false;
        void rebuild()
        {
            if (draft.Image != drawnImage)
            {
                drawnImage = draft.Image;
                // Uses the room's current row for the avatar's member faces, or a plain fallback
                // row when the room list has none. Only the image is replaced with the draft's.
                var preview = hub.Groups.Rows().FirstOrDefault(r => r.Id == key)
                              ?? new GroupRowModel(key, draft.OriginalName, "", GroupRowWords.Tone.Secondary);
                avatar.Child = new GroupAvatar(preview with { Image = draft.Image }, 64,
                                               p => hub.Bots.Bot(p)?.Model);
            }
            // The rest is cheap to set and is reapplied on every rebuild: the Remove button, the
            // problem text, Save's title and enablement, and the input block while a save runs.
            remove.Visibility = draft.ShowsRemove ? Visibility.Visible : Visibility.Collapsed;
            problem.Text = draft.Problem ?? "";
            problem.Visibility = draft.Problem is null ? Visibility.Collapsed : Visibility.Visible;
            dialog.PrimaryButtonText = draft.SaveTitle;
            dialog.IsPrimaryButtonEnabled = draft.CanSave;
            panel.IsHitTestVisible = !draft.Saving;
        }
        choose.Click += async (_, _) =>
        {
            try
            {
                var image = await PickPhotoAsync();
                if (image is "") return;                          // the picker was walked away from
                // A null result closes the editor through failed, because the failure prompt can't
                // show over this dialog. The loop below reopens the editor with the draft
                // unchanged.
                if (image is null) { failed = true; dialog.Hide(); return; }
                draft.Image = image;
                rebuild();
            }
            catch (Exception e) { AppLog.Error("groups", e); }
        };
        // Removing sets the draft image to null; whether the button shows at all is up to the
        // draft's ShowsRemove.
        remove.Click += (_, _) => { draft.Image = null; rebuild(); };
        // Any edit clears a name-taken problem from an earlier Save, so the message doesn't
        // outlive the name it was about.
        name.TextChanged += (_, _) => { draft.Name = name.Text; draft.Problem = null; rebuild(); };
        Exception? failure = null;
        // Save runs inside the button's deferral, which keeps the dialog open while the write is
        // in progress. Meanwhile Saving blocks input and Save.
        dialog.PrimaryButtonClick += async (_, args) =>
        {
            // A save the draft doesn't allow is cancelled, which keeps the dialog open.
            if (!draft.CanSave) { args.Cancel = true; return; }
            var deferral = args.GetDeferral();
            draft.Problem = null;
            draft.Saving = true;
            rebuild();
            try
            {
                // A null name tells SaveNameAndPhotoAsync to keep the current name. The photo
                // comes with a flag saying whether it changed, because null is also a valid new
                // image, meaning removed.
                await hub.GroupManager.SaveNameAndPhotoAsync(key,
                    draft.NameChanged ? draft.CleanName : null,
                    draft.ImageChanged, draft.Image);
            }
            catch (GroupNameTakenException e)
            {
                // Stay in the editor, say so, keep the draft.
                draft.Problem = e.Message;
                args.Cancel = true;
            }
            catch (Exception e) when (e is BotWriteException or GatewayException) { failure = e; }
            catch (Exception e) { AppLog.Error("groups", e); failure = e; }
            finally { draft.Saving = false; rebuild(); deferral.Complete(); }
        };
        rebuild();
        NamePhotoDialog = dialog;
        NamePhotoSetImage = image => { draft.Image = image; rebuild(); };
        try
        {
            while (true)
            {
                // Reset on each pass, so a failure from an earlier pass isn't reported again.
                failure = null;
                var result = await SafeDialog.ShowAsync(root, dialog);
                // An unreadable photo is reported only after the editor is hidden, and then the
                // editor shows again with the same draft.
                if (failed)
                {
                    failed = false;
                    await Prompts.FailureAsync(root, "Couldn’t Use That Photo", "The photo could not be read. Choose another one.");
                    continue;
                }
                if (result is ContentDialogResult.Primary) break;
                // The loop continues only when no save failed, the draft has unsaved changes and
                // the user chose Keep Editing. A cancel with no changes, or Discard, ends it.
                // Example: the name is edited, Cancel is pressed and Keep Editing chosen, so the
                // editor reopens.
                if (!(failure is null && draft.HasChanges && !await DiscardAsync(root))) break;
                // Keep Editing reopens the editor, unless the group chat was deleted meanwhile.
                if (!hub.Groups.Rooms.Any(r => r.Uid == uid)) break;
            }
        }
        finally { if (NamePhotoDialog == dialog) { NamePhotoDialog = null; NamePhotoSetImage = null; } }
        // The failure message uses the exception's own title when it has one. Its retry reruns the
        // same save against the room's key found by Uid, falling back to the original key.
        if (failure is not null)
            await Prompts.FailureAsync(root, (failure as BotWriteException)?.Title is { Length: > 0 } t ? t
                                      : GroupManageWords.CouldNotRename(draft.OriginalName),
                                     (failure as BotWriteException)?.Reason ?? SessionStore.ReasonOf(failure),
                                     () => Prompts.RunAsync(root, GroupManageWords.CouldNotRename(draft.OriginalName),
                                         () => hub.GroupManager.SaveNameAndPhotoAsync(
                                             KeyOf(hub, uid) ?? key,
                                             draft.NameChanged ? draft.CleanName : null,
                                             draft.ImageChanged, draft.Image)));
        // Info reopens on the key found by Uid, so a room deleted in the meantime gets no Info
        // dialog.
        if (KeyOf(hub, uid) is { } current) await ShowInfoAsync(root, current);
    }

    /// Asks before a changed draft is dropped; false keeps editing.
    private static async Task<bool> DiscardAsync(XamlRoot root)
    {
        // Close is the default button, so pressing Enter keeps editing rather than discarding.
        var confirm = new ContentDialog { Title = "Discard Changes?", PrimaryButtonText = "Discard Changes",
                                          CloseButtonText = "Keep Editing", DefaultButton = ContentDialogButton.Close };
        AutomationProperties.SetAutomationId(confirm, "group-settings.discard");
        return await SafeDialog.ShowAsync(root, confirm) == ContentDialogResult.Primary;
    }

    /// <summary>
    /// Null when no room with that Uid remains, which the callers treat as the room having been
    /// deleted.
    /// </summary>
    private static string? KeyOf(ListsHub hub, Guid uid)
        => hub.Groups.Rooms.FirstOrDefault(r => r.Uid == uid)?.Key;

    /// A chosen group photo as a data URL — "" when the user walked away, null when there was no
    /// window or the photo couldn't be picked or read.
    private static async Task<string?> PickPhotoAsync()
    {
        // Without a main window there is no AppWindow id to parent the picker to, so the result is
        // null.
        if (App.Window is not { } window) return null;
        var picker = new Microsoft.Windows.Storage.Pickers.FileOpenPicker(window.AppWindow.Id)
            { ViewMode = Microsoft.Windows.Storage.Pickers.PickerViewMode.Thumbnail,
              SuggestedStartLocation = Microsoft.Windows.Storage.Pickers.PickerLocationId.PicturesLibrary };
        // Limits the picker to MediaKinds' image extensions, adding the leading dot the filter
        // expects.
        foreach (var extension in MediaKinds.ImageExtensions) picker.FileTypeFilter.Add("." + extension);
        Microsoft.Windows.Storage.Pickers.PickFileResult? file;
        try { file = await picker.PickSingleFileAsync(); }
        catch (Exception e) { AppLog.Error("groups", e); return null; }
        // A null result or an empty path means no file was chosen, which is reported as the
        // walked-away result.
        if (file is not { Path.Length: > 0 }) return "";
        try
        {
            // Opens the file for async reads while letting other programs keep writing or deleting
            // it, so a file open elsewhere can still be read.
            await using var source = new FileStream(file.Path, FileMode.Open, FileAccess.Read,
                                                    FileShare.ReadWrite | FileShare.Delete, 65536, true);
            using var stream = source.AsRandomAccessStream();
            // GroupPhotoImaging turns the stream into the data URL kept as the group image. Any
            // failure here is logged and returns null.
            return await GroupPhotoImaging.DataUrlAsync(stream);
        }
        catch (Exception e) { AppLog.Error("groups", e); return null; }
    }


    /// <summary>The open add/remove bots dialog, cleared once it closes.</summary>
    public static ContentDialog? PickerDialog { get; private set; }

    /// The Bots add menu's "New Group Chat" entry, disabled with its reason as a tooltip when a
    /// group chat can't be made.
    private static MenuFlyoutItemBase NewGroupItem(XamlRoot root)
    {
        // The hub is captured once to decide the item's state. The click reads Hub again, so it
        // acts on the hub that is current at that moment.
        var hub = Hub;
        // The reason comes from the visible bot count and Writable, and null means a group chat
        // can be made. With no hub there is no reason text, but the item is still disabled.
        var unavailable = hub is null
            ? null
            : GroupManageWords.NewGroupDisabledReason(
                hub.Bots.Rows.Count(r => !r.Hidden), Writable(hub));
        var item = Item("New Group Chat", "\uE902", "bots.add.new-group",
                        () => { if (Hub is { } current) _ = ShowPickerAsync(current, root, null); },
                        enabled: hub is not null && unavailable is null);
        if (unavailable is not null) ToolTipService.SetToolTip(item, unavailable);
        return item;
    }

    /// No <paramref name="editing"/>: a form creating a new group chat.
    /// With one: the same list checking its roster, applied on Save.
    public static async Task ShowPickerAsync(ListsHub hub, XamlRoot? root, string? editing)
    {
        // Callers coming from the Info dialog pass no root, because that dialog has already
        // closed; the shell's root is used instead.
        root ??= XamlRootOf();
        var existing = editing is null ? null : hub.Groups.Room(editing);
        // Editing a room that has vanished shows nothing.
        if (editing is not null && existing is null) return;
        // Seats marked Remote are left out of picked, so only local bots start checked and are
        // sent to SetMembersAsync.
        var picked = existing is null ? new List<string>()
                     : hub.Groups.Seated(existing).Where(s => !s.Remote).Select(s => s.Name).ToList();
        // A snapshot of the starting roster, compared as a set so that order doesn't matter when
        // deciding whether Save is enabled.
        var initial = picked.ToHashSet(StringComparer.Ordinal);

        var dialog = new ContentDialog { Title = GroupPickRules.Title(existing?.Name),
                                         PrimaryButtonText = GroupPickRules.Save(existing is not null),
                                         CloseButtonText = "Cancel", XamlRoot = root,
                                         DefaultButton = ContentDialogButton.Primary };
        AutomationProperties.SetAutomationId(dialog, "group-bots-picker");
        var panel = new StackPanel { Spacing = 8, MinWidth = 420, MaxWidth = 478 };
        panel.Children.Add(Named(new TextBlock { Text = GroupPickRules.Line(existing?.Name), TextWrapping = TextWrapping.Wrap,
                                                 Foreground = Secondary }, "group-picker.line"));

        var chips = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6, Padding = new Thickness(0, 2, 0, 2) };
        var chipsScroll = new ScrollViewer { HorizontalScrollBarVisibility = ScrollBarVisibility.Auto,
                                             VerticalScrollMode = ScrollMode.Disabled, Content = chips,
                                             Visibility = Visibility.Collapsed };
        panel.Children.Add(chipsScroll);

        var name = new TextBox { MaxLength = 64 };
        AutomationProperties.SetName(name, "Group name");
        AutomationProperties.SetAutomationId(name, "group-picker.name");
        // The name box is added only when creating. When editing it stays off-screen but still
        // receives the placeholder.
        if (existing is null) panel.Children.Add(name);

        var search = new TextBox { PlaceholderText = "Search bots to add…" };
        AutomationProperties.SetAutomationId(search, "group-picker.search");
        panel.Children.Add(search);
        var list = new StackPanel { Spacing = 4 };
        panel.Children.Add(new ScrollViewer { Content = list, MaxHeight = 360 });
        var footer = Named(Footer(""), "group-picker.footer");
        panel.Children.Add(footer);
        dialog.Content = panel;

        // A bot missing from the store is shown by its id.
        string Seat(string id) => hub.Bots.Bot(id)?.Name ?? id;

        // Redraws the chips, the bot list, the footer, the name placeholder and Save from picked
        // and the search text. It runs on every search keystroke and every checkbox click.
        void draw()
        {
            chips.Children.Clear();
            foreach (var id in picked)
            {
                var row = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 };
                var head = new BotHead { Width = 18, Height = 18, VerticalAlignment = VerticalAlignment.Center };
                if (hub.Bots.Bot(id)?.Model is { } model) head.Bot = model; else head.DisplayName = Seat(id);
                row.Children.Add(head);
                row.Children.Add(new TextBlock { Text = Seat(id), FontSize = 12, VerticalAlignment = VerticalAlignment.Center });
                chips.Children.Add(new Border { Child = row, CornerRadius = new CornerRadius(12),
                                                Padding = new Thickness(8, 3, 10, 3),
                                                Background = ThemeBrushes.Get("HQBotBubbleBrush") });
            }
            chipsScroll.Visibility = picked.Count > 0 ? Visibility.Visible : Visibility.Collapsed;

            list.Children.Clear();
            // Hidden bots are listed only when already picked, so a hidden member can still be
            // unchecked. The search then filters by name, id or role.
            var rows = hub.Bots.Rows.Where(b => !b.Hidden || picked.Contains(b.Id))
                                    .Where(b => GroupPickRules.Matches(b.Name, b.Id, b.Role, search.Text)).ToList();
            foreach (var bot in rows)
            {
                var kept = picked.Contains(bot.Id);
                // While editing, checked bots are locked once the roster is down to two or fewer.
                // Example: a two-bot room shows both checked and disabled; checking a third raises
                // the count to 3 and unlocks all three.
                var lockedMember = kept && existing is not null && picked.Count <= 2;
                var row = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 10 };
                var head = new BotHead { Width = 32, Height = 32, VerticalAlignment = VerticalAlignment.Center };
                if (bot.Model is { } model) head.Bot = model; else head.DisplayName = bot.Name;
                AutomationProperties.SetAccessibilityView(head, Microsoft.UI.Xaml.Automation.Peers.AccessibilityView.Raw);
                row.Children.Add(head);
                var lines = new StackPanel { VerticalAlignment = VerticalAlignment.Center, Spacing = 1 };
                lines.Children.Add(new TextBlock { Text = bot.Name, FontSize = 14 });
                if (!string.IsNullOrWhiteSpace(bot.Role))
                    lines.Children.Add(new TextBlock { Text = bot.Role, FontSize = 12, Foreground = Secondary,
                                                       MaxLines = 1, TextTrimming = TextTrimming.CharacterEllipsis });
                row.Children.Add(lines);
                var check = new CheckBox { Content = row, IsChecked = kept, IsEnabled = !lockedMember,
                                           HorizontalAlignment = HorizontalAlignment.Stretch,
                                           Padding = new Thickness(8, 4, 8, 4) };
                AutomationProperties.SetName(check, string.IsNullOrWhiteSpace(bot.Role) ? bot.Name : $"{bot.Name}, {bot.Role}");
                AutomationProperties.SetAutomationId(check, $"group-picker.bot.{bot.Id}");
                // Click fires for the user's clicks but not when IsChecked is set above, so
                // drawing doesn't toggle anything. GroupPickRules.Toggle returns the new list as
                // Item1, and the whole dialog is redrawn from it.
                check.Click += (_, _) => { picked = GroupPickRules.Toggle(bot.Id, picked, existing is not null).Item1; draw(); };
                list.Children.Add(check);
            }
            if (rows.Count == 0) list.Children.Add(Named(Footer(GroupPickRules.None(search.Text)), "group-picker.none"));

            var tip = GroupPickRules.Footer(picked.Count, existing is not null);
            footer.Text = tip ?? "";
            footer.Visibility = tip is null ? Visibility.Collapsed : Visibility.Visible;
            // The placeholder suggests a name built from the picked bots; the same text becomes
            // the title if the box is left empty.
            name.PlaceholderText = GroupPickRules.Placeholder(picked.Select(Seat).ToList());
            // Unchanged members is a no-op, so Save stays off until the roster differs.
            var changed = existing is null || !initial.SetEquals(picked);
            // Save also needs GroupPickRules.CanCreate to accept the count and a writable hub,
            // both rechecked on every draw.
            dialog.IsPrimaryButtonEnabled = GroupPickRules.CanCreate(picked.Count) && changed && Writable(hub);
        }
        search.TextChanged += (_, _) => draw();
        draw();
        PickerDialog = dialog;

        ContentDialogResult result;
        try { result = await SafeDialog.ShowAsync(root, dialog); }
        finally { if (PickerDialog == dialog) PickerDialog = null; }
        // Cancelling an edit goes back to Info; cancelling a new group just ends.
        if (result is not ContentDialogResult.Primary)
        {
            if (existing is not null) await ShowInfoAsync(root, existing.Key);
            return;
        }
        if (existing is not null)
        {
            // Sends the whole new roster in one call, then returns to Info whatever the outcome.
            await Prompts.RunAsync(root, GroupManageWords.CouldNotChangeBots(existing.Name),
                                   () => hub.GroupManager.SetMembersAsync(existing.Key, picked.ToList()));
            await ShowInfoAsync(root, existing.Key);
            return;
        }
        // The typed name is cleaned first. If nothing is left, the placeholder built from the
        // picked bots is cleaned and used instead, so a new group chat always gets a title
        // attempt.
        var title = GroupKeys.CleanName(name.Text);
        var titled = title.Length > 0
                     ? title
                     : GroupKeys.CleanName(GroupPickRules.Placeholder(picked.Select(Seat).ToList()));
        string? key = null;
        // Navigates to the new room only when RunAsync reports success and CreateAsync returned a
        // key.
        if (await Prompts.RunAsync(root, GroupManageWords.CouldNotCreate(titled),
                                   async () => key = await hub.GroupManager.CreateAsync(titled, picked.ToList())) && key is not null)
            Navigator.Go(new RoomDestination(key));
    }

    /// The open Add to Group Chat dialog — null when none is showing.
    public static ContentDialog? AddToGroupDialog { get; private set; }

    /// The bot context flyout's "Add to Group Chat…" entry. Null without a hub; disabled while
    /// the hub can't write.
    private static MenuFlyoutItemBase? AddToGroupItem(BotRow bot, XamlRoot root)
    {
        // With no hub the bot menu leaves the entry out entirely, instead of showing it disabled.
        if (Hub is not { } hub) return null;
        return Item("Add to Group Chat…", "\uE902", "bot.add-to-group",
                    () => _ = ShowAddToGroupAsync(hub, root, bot.Id), enabled: Writable(hub));
    }

    /// <summary>
    /// Lets one bot join or leave each group chat through a switch per room, or create a new group
    /// chat holding just that bot. Each change is written at once; busy holds the rooms being
    /// written, plus "+create" during a create, and while it is non-empty every writing control is
    /// disabled. Remove from All closes the dialog, asks, removes the bot from each room in turn,
    /// then shows this dialog again.
    /// </summary>
    public static async Task ShowAddToGroupAsync(ListsHub hub, XamlRoot root, string profile)
    {
        // Falls back to the profile id when the bot store doesn't know the bot.
        var botName = hub.Bots.Bot(profile)?.Name ?? profile;
        var dialog = new ContentDialog { Title = GroupJoinRules.Title(botName), CloseButtonText = "Done",
                                         XamlRoot = root, DefaultButton = ContentDialogButton.Close };
        AutomationProperties.SetAutomationId(dialog, "add-to-group");
        var busy = new HashSet<string>();
        // These live outside build, so a rebuild keeps the typed new-group name and the last
        // problem message.
        string? problem = null, newName = "";
        var removeAll = false;

        void build()
        {
            // Membership is read fresh on every build, and the rooms are sorted by name, ignoring
            // case under the current culture.
            var mine = hub.Groups.RoomsOf(profile).Select(r => r.Key).ToHashSet();
            var rows = hub.Groups.Rooms.Select(r => (Room: r,
                                     Member: mine.Contains(r.Key),
                                     Seats: hub.Groups.Seated(r).Count))
                          .OrderBy(x => x.Room.Name, StringComparer.CurrentCultureIgnoreCase)
                          .ToList();
            var online = Writable(hub);
            var working = busy.Count > 0;

            var column = new StackPanel { Spacing = 8, MinWidth = 380 };
            column.Children.Add(new TextBlock { Text = "A bot can be in several group chats.", Foreground = Secondary, TextWrapping = TextWrapping.Wrap });
            foreach (var (r, member, seats) in rows)
            {
                var row = new Grid { ColumnSpacing = 12 };
                row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                var stack = new StackPanel();
                stack.Children.Add(new TextBlock { Text = r.Name });
                stack.Children.Add(new TextBlock { Text = GroupJoinRules.Subtitle(member, seats), FontSize = 12, Foreground = Secondary });
                row.Children.Add(stack);
                var toggle = new ToggleSwitch { IsOn = member, OnContent = "", OffContent = "",
                                                IsEnabled = GroupJoinRules.Of(member, seats) == GroupJoinRules.State.Open && online && !working };
                AutomationProperties.SetName(toggle, r.Name);
                AutomationProperties.SetAutomationId(toggle, $"add-to-group.switch.{r.Name}");
                Grid.SetColumn(toggle, 1);
                var key = r.Key;
                toggle.Toggled += async (_, _) =>
                {
                    // A value equal to the stored membership needs no write, and a room already
                    // being written is skipped. build replaces the content, so the switch the user
                    // touched is discarded and the redrawn one shows the store's state.
                    if (toggle.IsOn == member || busy.Contains(key)) return;
                    busy.Add(key);
                    build();
                    // A failed write keeps its reason in problem for the next build; unexpected
                    // errors are logged and get a generic message.
                    try { await hub.GroupManager.SetMembershipAsync(profile, key, toggle.IsOn, botName); }
                    catch (BotWriteException e) { problem = e.Reason; }
                    catch (Exception e) { AppLog.Error("groups", e); problem = "Couldn’t update group membership."; }
                    finally { busy.Remove(key); build(); }
                };
                row.Children.Add(toggle);
                column.Children.Add(row);
            }
            // With no memberships a footer line is shown, and its text differs when there are no
            // group chats at all.
            if (!rows.Any(x => x.Member)) column.Children.Add(Named(Footer(GroupJoinRules.EmptyLine(botName, rows.Count > 0)), "add-to-group.empty"));

            var name = new TextBox { PlaceholderText = "New group chat…", Text = newName, MaxLength = 64 };
            AutomationProperties.SetAutomationId(name, "add-to-group.name");
            var create = Button("Create and Join", "add-to-group.create",
                                GroupKeys.CleanName(newName).Length > 0 && online && !working,
                                async () =>
                                {
                                    busy.Add("+create"); build();
                                    // newName is cleared only after a successful create, so on
                                    // failure the typed name stays for another try.
                                    try { await hub.GroupManager.CreateSoloAsync(newName, profile, botName); newName = ""; }
                                    catch (GroupNameTakenException e) { problem = e.Message; }
                                    catch (BotWriteException e) { problem = e.Reason; }
                                    catch (Exception e) { AppLog.Error("groups", e); problem = "Couldn’t create group chat."; }
                                    finally { busy.Remove("+create"); build(); }
                                });
            // Updates the button in place rather than rebuilding, because a build would replace
            // the box being typed in. Typing also clears the last problem, which disappears at the
            // next build.
            name.TextChanged += (_, _) => { newName = name.Text; problem = null;
                                            create.IsEnabled = GroupKeys.CleanName(newName).Length > 0 && online && busy.Count == 0; };
            column.Children.Add(name);
            column.Children.Add(create);

            // A failed create or membership change.
            if (problem is not null) column.Children.Add(Named(new TextBlock { Text = problem, Foreground = Critical, TextWrapping = TextWrapping.Wrap }, "add-to-group.problem"));

            // Last: "Remove from All Group Chats", when the rules allow it.
            if (GroupJoinRules.CanRemoveAll(rows.Where(x => x.Member).Select(x => x.Seats).ToList()))
            {
                // The button removes nothing itself: it flags removeAll and closes the dialog, so
                // the confirmation can show once this dialog is gone.
                var removeButton = Button("Remove from All Group Chats", "add-to-group.remove-all", online && !working, () =>
                {
                    removeAll = true;
                    dialog.Hide();
                });
                removeButton.Foreground = Critical;
                column.Children.Add(removeButton);
            }
            dialog.Content = new ScrollViewer { Content = column, MaxHeight = 560 };
        }
        build();
        // Store changes are ignored while a write is in progress, because each write's finally
        // rebuilds once it ends.
        void rebuild() => dialog.DispatcherQueue.TryEnqueue(() => { if (busy.Count == 0) build(); });
        hub.Groups.Changed += rebuild;
        AddToGroupDialog = dialog;
        try { await SafeDialog.ShowAsync(root, dialog); }
        finally { hub.Groups.Changed -= rebuild; if (AddToGroupDialog == dialog) AddToGroupDialog = null; }

        // Closing with Done ends the flow here.
        if (!removeAll) return;
        if (await Prompts.ConfirmAsync(root, GroupJoinRules.RemoveAllTitle(botName),
            "The group chats and their history are kept.", "Remove from All Group Chats", destructive: true))
        {
            // The room list is read after confirming, so it reflects memberships as they stand
            // then. Rooms are left one at a time, and an exception from one room ends the loop.
            var keys = hub.Groups.RoomsOf(profile).Select(r => r.Key).ToList();
            await Prompts.RunAsync(root, GroupManageWords.CouldNotChangeGroupChats(botName),
                async () => { foreach (var key in keys) await hub.GroupManager.SetMembershipAsync(profile, key, false, botName); });
        }
        // The dialog is shown again whether or not the removal was confirmed, so the switches show
        // the new state.
        await ShowAddToGroupAsync(hub, root, profile);
    }
}
