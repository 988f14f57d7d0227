/*
 * Builds the group chat UI: the room row menu, the Group Info dialog, the Name & Photo dialog, the
 * bots picker for new or edited group chats, and the Add to Group Chat box. Each action is routed
 * to ListsHub's Groups, Bots and GroupManager. Register hooks the room menu and two bot-list
 * entries into the shell, and every other entry point starts from those hooks. Only one
 * ContentDialog can be shown at a time, so a dialog that leads to another stores the next step,
 * hides itself, and runs that step once ShowAsync has returned. While a dialog is open it is
 * published in a static property for automation, and that property is cleared only if it still
 * holds the same dialog.
 */
#nullable enable

using Taltedex.Core.Attachments;
using Taltedex.Core.Bots;
using Taltedex.Core.Groups;
using Taltedex.Core.Sessions;
using Microsoft.UI;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Automation.Peers;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Windows.Storage;
using Windows.Storage.Pickers;
using Windows.Storage.Streams;
using WinRT.Interop;
using IxdaZo.Controls;
using IxdaZo.Features.Bots;
using IxdaZo.Pages;
using IxdaZo.Services;
using IxdaZo.Shell;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace IxdaZo.Features.Groups;

/// <summary>
/// Wires the group chat room menu and the group chat dialogs into the shared bot lists: the
/// room menu, Group Info, Name &amp; Photo, the bots picker for a new or edited group chat, and
/// adding one bot to or removing it from group chats.
/// </summary>
public static class GroupManageFeature
{
    /// <summary>Wires group chat actions into the shell and the bot lists.</summary>
    public static void Register()
    {
        // The room menu hook is replaced by assignment, but the bot entries are appended, so a
        // second call would add each bot entry again.
        ShellExtensions.RoomMenu = FillRoomMenu;
        BotActions.PlaceItems.Add(AddToGroupItem);
        BotActions.AddItems.Add(NewGroupItem);
    }

    /// <summary>
    /// Read on every use, so each entry point checks it for null and works with the hub that is
    /// current at that moment.
    /// </summary>
    private static ListsHub? Hub => ListsHub.Current;

    /// <summary>Whether group chats can be changed: the gateway is online and the bots aren't read-only.</summary>
    internal static bool Writable(ListsHub hub) =>
        hub.Groups.IsOnline() && !hub.Bots.ReadOnly;

    /// <summary>A flyout entry. Automation ids let a test click a menu item.</summary>
    private static MenuFlyoutItem Item(string text, string glyph, string id,
                                       Action run, bool enabled = true)
    {
        // The enabled flag only sets IsEnabled. The Click handler is attached either way, and a
        // disabled item doesn't raise Click.
        var item = new MenuFlyoutItem { Text = text, Icon = new FontIcon { Glyph = glyph }, IsEnabled = enabled };
        AutomationProperties.SetAutomationId(item, id);
        // The action's result is discarded, so async actions such as ShowInfoAsync start here and
        // are not awaited by the menu.
        item.Click += (_, _) => run();
        return item;
    }

    /// <summary>Colors used by info dialogs and menu items for destructive actions.</summary>
    private static Brush Critical => ThemeBrushes.Get("SystemFillColorCriticalBrush");
    /// <summary>
    /// Both brushes are looked up through ThemeBrushes on every read instead of being cached.
    /// </summary>
    private static Brush Secondary => ThemeBrushes.Get("TextFillColorSecondaryBrush");

    /// <summary>
    /// Rebuilds the room menu for one group chat row.
    /// </summary>
    public static void FillRoomMenu(IList<MenuFlyoutItemBase> items, GroupRowModel room, XamlRoot root)
    {
        // The menu is rebuilt on each fill from the row's current state. Without Clear, entries
        // from earlier fills would pile up.
        items.Clear();
        // Without a hub the menu stays empty.
        if (Hub is not { } hub) return;
        // The lambdas capture the id and the row as they were when the menu was built. For
        // example, with Pinned false, the pin entry calls SetPinned(key, true).
        string key = room.Id;
        // GroupRowMenu decides which entries appear, their order, separators, titles, enabled
        // flags and mute durations; this loop only maps each id to a control. An id not handled
        // below still gets its separator but adds no item.
        foreach (var item in GroupRowMenu.Items(room, Writable(hub)))
        {
            if (item.Separated) items.Add(new MenuFlyoutSeparator());
            // For example, "room.menu.mute". Submenu entries append the mute choice, as in
            // "room.menu.mute.Off".
            var automationId = "room.menu." + item.Id;
            switch (item.Id)
            {
                case "info":
                    items.Add(Item(item.Title, "\uE946", automationId, () => ShowInfoAsync(root, key)));
                    break;

                case "pin":
                    // The glyph reflects the pinned state captured when the menu was built.
                    items.Add(Item(item.Title, room.Pinned ? "\uE77A" : "\uE718", automationId,
                                   () => hub.Groups.SetPinned(key, !room.Pinned)));
                    break;

                case "mute":
                    // With no durations offered, the entry is a single item that sets the mute to
                    // MuteChoice.Off.
                    if (item.Durations.Count == 0)
                    {
                        items.Add(Item(item.Title, "\uEA8F", automationId,
                                       () => hub.Bots.SetMute(GroupKeys.MuteKey(key), MuteChoice.Off, DateTimeOffset.UtcNow)));
                    }
                    else
                    {
                        // Otherwise the entry becomes a submenu with one item per offered
                        // duration, and the submenu carries the entry's automation id.
                        var submenu = new MenuFlyoutSubItem
                        {
                            Text = item.Title, Icon = new FontIcon { Glyph = "\uE7ED" },
                        };
                        AutomationProperties.SetAutomationId(submenu, automationId);
                        foreach (var choice in item.Durations)
                        {
                            // Each iteration captures its own choice, so each item sets its own
                            // duration. Concatenating the enum uses its name in the automation id.
                            submenu.Items.Add(Item(BotMutes.Title(choice), "", automationId + "." + choice,
                                                   () => hub.Bots.SetMute(GroupKeys.MuteKey(key), choice, DateTimeOffset.UtcNow)));
                        }
                        items.Add(submenu);
                    }
                    break;

                case "unread":
                    // Unlike pin and hide, which flip the captured row state, this reads the live
                    // unread state at click time and flips that.
                    items.Add(Item(item.Title, room.Unread ? "\uE8C3" : "\uE715", automationId,
                                   () => hub.Groups.SetUnread(key, !hub.Groups.IsUnread(key))));
                    break;

                case "hide":
                    items.Add(Item(item.Title, room.Hidden ? "\uE7B3" : "\uED1A", automationId,
                                   () => hub.Groups.SetHidden(key, !room.Hidden)));
                    break;

                case "delete":
                    // The delete entry takes its enabled flag from the row menu. The critical
                    // color is applied only while it is enabled, and the row's subtitle becomes
                    // its tooltip.
                    var delete = Item(item.Title, "\uE74D", automationId, () => ConfirmDeleteAsync(root, key),
                                      item.Enabled);
                    if (item.Enabled) delete.Foreground = Critical;
                    if (item.Subtitle is not null) ToolTipService.SetToolTip(delete, item.Subtitle);
                    items.Add(delete);
                    break;
            }
        }
    }

    // Delete Group Chat confirm

    /// <summary>
    /// Asks first, then deletes the group chat. Leaves its room page if that is open. Returns
    /// false when the group chat is gone or the user cancels.
    /// </summary>
    public static async Task<bool> ConfirmDeleteAsync(XamlRoot root, string key)
    {
        // Returns false without asking when there is no hub or the group chat no longer exists.
        if (Hub is not { } hub || hub.Groups.Room(key) is not { } rm) return false;
        // A cancelled confirmation returns false. Group Info's delete step uses that result to
        // show Group Info again.
        if (!await Prompts.ConfirmAsync(root, GroupManageWords.DeleteTitle(rm.Name),
                "The group chat and its messages are removed. The bots and their own chats are kept. This can’t be undone.",
                "Delete Group Chat", destructive: true)) return false;
        // A group chat whose room is open ends, so the shell goes back to the sessions.
        if (GroupRoomPageOpen(key)) Navigator.Open("sessions", null);
        // RunAsync handles a failed delete. This method still returns true once the user has
        // confirmed, whatever RunAsync reports.
        await Prompts.RunAsync(root, GroupManageWords.CouldNotDelete(rm.Name),
                               () => hub.GroupManager.DeleteAsync(key));
        // Returns true once the user has confirmed, even when the delete itself failed.
        return true;
    }

    /// <summary>
    /// Compares the open room page's key with ordinary string equality; with no room page open it
    /// is false.
    /// </summary>
    private static bool GroupRoomPageOpen(string key) =>
        GroupRoomPage.Current is { } page && page.RoomKey == key;

    // Group Info

    /// <summary>
    /// The open Group Info dialog, so an automation can drive it; null while none is open.
    /// </summary>
    public static ContentDialog? InfoDialog { get; private set; }

    /// <param name="root">Anchors the dialog.</param>
    public static async Task ShowInfoAsync(XamlRoot? root, string key)
    {
        // Shows nothing when there is no hub or the group chat is gone.
        if (Hub is not { } hub || hub.Groups.Room(key) is null) return;
        // Close is the default button, so Enter dismisses the dialog.
        var dialog = new ContentDialog
        {
            Title = "Group Info", CloseButtonText = "Done", XamlRoot = root,
            DefaultButton = ContentDialogButton.Close,
        };
        // The dialog's automation id lets a test find the open Group Info box.
        AutomationProperties.SetAutomationId(dialog, "group-info");
        // A step that opens another dialog closes this one first and runs after it is gone.
        Func<Task>? next = null;
        // Each render replaces the whole content. If the group chat vanished while the dialog was
        // open, the dialog hides itself instead.
        void Render()
        {
            if (hub.Groups.Room(key) is not { } room) { dialog.Hide(); return; }
            // The callback given to the content stores the follow-up step and hides the dialog. If
            // several clicks land before the dialog closes, the last stored step is the one that
            // runs.
            dialog.Content = InfoContent(hub, room, (after) => { next = after; dialog.Hide(); });
        }
        // Re-render while the dialog is open when group chats or bots change.
        void OnChanged() => dialog.DispatcherQueue.TryEnqueue(Render);
        // The first render runs before subscribing and before ShowAsync, so the dialog opens with
        // content.
        Render();
        // Both group and bot changes re-render, because the content shows bot names, roles and
        // mute state as well as group data.
        hub.Groups.Changed += OnChanged;
        hub.Bots.Changed += OnChanged;
        // Published before ShowAsync, so automation can reach the dialog while it is open.
        InfoDialog = dialog;
        // The finally block unsubscribes even if ShowAsync throws, so a closed dialog is never
        // re-rendered.
        try { await dialog.ShowAsync(); }
        finally
        {
            hub.Groups.Changed -= OnChanged;
            hub.Bots.Changed -= OnChanged;
            // A newer Group Info that was published meanwhile keeps its slot; only this dialog's
            // own entry is cleared.
            if (ReferenceEquals(InfoDialog, dialog)) InfoDialog = null;
        }
        // The stored step runs after this dialog is closed and unsubscribed. This is where the
        // picker, Activity, Name & Photo or the delete confirmation open, and most of them show
        // Group Info again when they finish.
        if (next is { } then) await then();
    }

    /// <summary>One version of the Group Info dialog's content.</summary>
    private static UIElement InfoContent(ListsHub hub, GroupRoom room,
                                         Action<Func<Task>> then)
    {
        // The key ties the room to its list row, its mute key and every action built below.
        string key = room.Key;
        var stack = new StackPanel { Spacing = 10, MinWidth = 420, MaxWidth = 478 };
        // The row can be missing. Then no avatar is drawn, the subtitle gets null, and mute reads
        // as off.
        var row = hub.Groups.Rows().FirstOrDefault(r => r.Id == key);
        // The seated list drives the member rows, the subtitle count and the floor check below.
        var seated = hub.Groups.Seated(room);
        bool writable = Writable(hub);
        // The floor of two bots: below it no bot can be removed.
        bool atFloor = GroupInfoWords.IsFloor(seated.Count);

        // The 80-pixel avatar is drawn only when the group chat has a list row.
        if (row is not null)
            stack.Children.Add(new GroupAvatar(row, 80) { HorizontalAlignment = HorizontalAlignment.Center });
        stack.Children.Add(Named(new TextBlock
        {
            Text = room.Name, FontSize = 20, FontWeight = FontWeights.SemiBold,
            HorizontalAlignment = HorizontalAlignment.Center,
        }, "group-info.name"));
        stack.Children.Add(Named(new TextBlock
        {
            Text = GroupInfoWords.Subtitle(row, seated.Count),
            Foreground = Secondary, HorizontalAlignment = HorizontalAlignment.Center,
            TextWrapping = TextWrapping.Wrap,
        }, "group-info.subtitle"));

        // The mute tile flips this snapshot. For example, muted true makes the tile set
        // MuteChoice.Off, and muted false makes it set Forever.
        bool muted = row?.Muted ?? false;
        var tiles = new StackPanel
        {
            Orientation = Orientation.Horizontal, Spacing = 8,
            HorizontalAlignment = HorizontalAlignment.Center,
        };
        // Editing bots needs a writable gateway and a group chat that isn't hosted. The picker
        // gets a null root, so it falls back to the shell's root once this dialog has closed.
        tiles.Children.Add(Button(GroupInfoWords.EditBots(atFloor), "group-info.tile.add",
                                  writable && !room.IsHosted, () => then(() => ShowPickerAsync(hub, null, key))));
        // Activity is always enabled. After it closes, Group Info reopens only if the group chat
        // still exists.
        tiles.Children.Add(Button("Activity", "group-info.tile.activity", true,
                                  () => then(async () =>
                                  {
                                      await GroupActivityDialog.ShowAsync(XamlRootOf(), hub, key);
                                      if (hub.Groups.Room(key) is not null) await ShowInfoAsync(XamlRootOf(), key);
                                  })));
        // The mute tile acts in place without closing the dialog. It doesn't pass through then.
        tiles.Children.Add(Button(GroupInfoWords.MuteTile(muted), "group-info.tile.mute", true,
                                  () => hub.Bots.SetMute(GroupKeys.MuteKey(key),
                                                         muted ? MuteChoice.Off : MuteChoice.Forever,
                                                         DateTimeOffset.UtcNow)));
        stack.Children.Add(tiles);

        stack.Children.Add(Header("Members"));
        // One row per seated bot, in the order Seated returns.
        foreach (var seat in seated) stack.Children.Add(MemberRow(hub, room, seat));
        // At the floor, the footer explains why removal isn't offered.
        if (atFloor)
            stack.Children.Add(Named(Footer("A group chat needs at least 2 bots, so none can be removed."), "group-info.floor"));

        stack.Children.Add(Header("Group Chat"));
        // Name & Photo needs a writable gateway and opens only after this dialog has closed.
        stack.Children.Add(Button("Name & Photo", "group-info.name-photo", writable,
                                  () => then(() => NamePhotoAsync(hub, key))));
        // Snapshot taken at render time; the button sets the opposite of this value.
        bool unread = hub.Groups.IsUnread(key);
        stack.Children.Add(Button(GroupInfoWords.Unread(unread), "group-info.unread", true,
                                  () => hub.Groups.SetUnread(key, !unread)));
        stack.Children.Add(Header("Notifications"));
        // The label shows the mute value as of this render, computed against the current time.
        var muteButton = new DropDownButton
        {
            Content = $"Mute Notifications: {BotMutes.Value(hub.Bots.MuteOf(GroupKeys.MuteKey(key), DateTimeOffset.UtcNow), DateTimeOffset.UtcNow)}",
        };
        AutomationProperties.SetAutomationId(muteButton, "group-info.mute");
        var muteFlyout = new MenuFlyout();
        // One option per MuteChoice value, in the enum's value order, whatever the current mute
        // is.
        foreach (var choice in Enum.GetValues<MuteChoice>())
        {
            var option = new MenuFlyoutItem { Text = BotMutes.Title(choice) };
            // Each option captures its own choice and applies it at click time.
            option.Click += (_, _) => hub.Bots.SetMute(GroupKeys.MuteKey(key), choice, DateTimeOffset.UtcNow);
            muteFlyout.Items.Add(option);
        }
        muteButton.Flyout = muteFlyout;
        stack.Children.Add(muteButton);
        stack.Children.Add(Header("Organize"));
        var pinned = new ToggleSwitch { Header = "Pinned", IsOn = room.Pinned };
        AutomationProperties.SetAutomationId(pinned, "group-info.pinned");
        // Writes only when the switch disagrees with the stored value. For example, switching on a
        // group chat that is already pinned makes no call.
        pinned.Toggled += (_, _) => { if (pinned.IsOn != hub.Groups.Room(key)?.Pinned) hub.Groups.SetPinned(key, pinned.IsOn); };
        stack.Children.Add(pinned);
        var shown = new ToggleSwitch { Header = "Show in Bots", IsOn = !room.Hidden };
        AutomationProperties.SetAutomationId(shown, "group-info.shown");
        // The switch shows the inverse of Hidden, so a match between IsOn and Hidden means they
        // disagree in meaning. For example, IsOn true with Hidden true calls SetHidden(key,
        // false).
        shown.Toggled += (_, _) => { if (shown.IsOn == hub.Groups.Room(key)?.Hidden) hub.Groups.SetHidden(key, !shown.IsOn); };
        stack.Children.Add(shown);

        // The footer appears while writes are blocked, matching the disabled buttons above.
        if (!writable)
            stack.Children.Add(Named(Footer("You can change this group chat again once your gateway is back."), "group-info.offline"));

        // Delete closes Group Info first. If the confirmation returns false (cancelled or already
        // gone), Group Info is shown again, and ShowInfoAsync returns at once when the group chat
        // has disappeared.
        var delete = Button("Delete Group Chat", "group-info.delete", writable,
                            () => then(async () =>
                            {
                                if (!await ConfirmDeleteAsync(XamlRootOf(), key)) await ShowInfoAsync(XamlRootOf(), key);
                            }));
        // The delete button is colored critical whether or not it is enabled.
        delete.Foreground = Critical;
        stack.Children.Add(delete);

        // The height cap makes a long member list scroll instead of growing the dialog.
        return new ScrollViewer { Content = stack, MaxHeight = 560 };
    }

    /// <summary>The shell page's root, for dialogs opened after another one closed.</summary>
    private static XamlRoot XamlRootOf()
        => ShellPage.Current?.XamlRoot ?? throw new InvalidOperationException("the shell isn't showing");

    /// <summary>A control an automation can find by its automation id.</summary>
    private static T Named<T>(T element, string id) where T : FrameworkElement
    {
        // Returns the same element, so an initializer can be wrapped inline.
        AutomationProperties.SetAutomationId(element, id);
        return element;
    }

    /// <summary>
    /// The top margin separates each section header from the section above it.
    /// </summary>
    private static TextBlock Header(string text) => new()
    {
        Text = text, FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 8, 0, 0),
    };
    /// <summary>
    /// Footers use smaller secondary text that wraps.
    /// </summary>
    private static TextBlock Footer(string text) => new()
    {
        Text = text, FontSize = 12, Foreground = Secondary, TextWrapping = TextWrapping.Wrap,
    };

    /// <summary>
    /// A button counterpart of Item, without a glyph. A disabled button doesn't raise Click.
    /// </summary>
    private static Button Button(string text, string id, bool enabled, Action run)
    {
        var button = new Button { Content = text, IsEnabled = enabled };
        AutomationProperties.SetAutomationId(button, id);
        button.Click += (_, _) => run();
        return button;
    }

    private static Grid MemberRow(ListsHub hub, GroupRoom room, GroupSeat seat)
    {
        // The seat's bot may be unknown to the bot list. Then there is no role or model, and the
        // head falls back to the seat's display name.
        var state = hub.Bots.Bot(seat.Name);
        // A null line leaves only the name in the row and in its accessible name.
        var line = GroupInfoWords.MemberLine(seat, room, state?.Role);
        var grid = new Grid { ColumnSpacing = 12, Padding = new Thickness(0, 4, 0, 4) };
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        // The avatar is kept out of the accessibility tree; the row carries the name instead.
        var head = new BotHead { Width = 40, Height = 40, VerticalAlignment = VerticalAlignment.Center };
        // The head draws the bot's model when one is known and falls back to the seat's display
        // name otherwise.
        if (state?.Model is { } model) head.Bot = model; else head.DisplayName = seat.Display;
        AutomationProperties.SetAccessibilityView(head, AccessibilityView.Raw);
        grid.Children.Add(head);
        var text = new StackPanel { Spacing = 2, VerticalAlignment = VerticalAlignment.Center };
        text.Children.Add(new TextBlock { Text = seat.Display });
        // The second line is accented only when it is exactly "Replying…"; any other line uses the
        // secondary brush.
        if (line is not null)
            text.Children.Add(new TextBlock
            {
                Text = line, FontSize = 13, MaxLines = 2, TextWrapping = TextWrapping.Wrap,
                TextTrimming = TextTrimming.CharacterEllipsis,
                Foreground = line == "Replying…" ? ThemeBrushes.Get("AccentTextFillColorPrimaryBrush") : Secondary,
            });
        Grid.SetColumn(text, 1);
        grid.Children.Add(text);
        // For example, display "Helper" with line "Replying…" gives the accessible name "Helper,
        // Replying…".
        AutomationProperties.SetName(grid, line is null ? seat.Display : $"{seat.Display}, {line}");
        // The automation id is built from the seat name, so a test can address a member row.
        return Named(grid, "group-info.member." + seat.Name);
    }

    // Name & Photo

    /// <summary>
    /// The open Name &amp; Photo dialog, so an automation can drive it; null while none is open.
    /// <see cref="NamePhotoSetImage"/> sets the picked image without the file picker.
    /// </summary>
    public static ContentDialog? NamePhotoDialog { get; private set; }
    /// <summary>
    /// Set only while the Name &amp; Photo dialog is open. It replaces the draft image and
    /// re-renders, as a pick would.
    /// </summary>
    public static Action<string?>? NamePhotoSetImage { get; private set; }

    /// <summary>
    /// The Name &amp; Photo box: renames the group chat and changes or removes its photo in one
    /// save. Closing with unsaved edits asks to discard them first.
    /// </summary>
    private static async Task NamePhotoAsync(ListsHub hub, string key)
    {
        // A group chat that is already gone shows nothing.
        if (hub.Groups.Room(key) is not { } room) return;
        // Throws if the shell isn't showing; the caller runs this only after Group Info has
        // closed.
        var root = XamlRootOf();
        // The uid is kept because a saved rename may change the key. KeyOf finds the group chat
        // again by uid after the save.
        var uid = room.Uid;
        // The draft holds the original and edited values and supplies the save title, CanSave,
        // Problem, Saving and change flags that Render shows.
        var draft = new GroupNamePhotoDraft(room.Name, room.Image);
        var dialog = new ContentDialog
        {
            Title = "Name & Photo", PrimaryButtonText = draft.SaveTitle, CloseButtonText = "Cancel",
            XamlRoot = root, DefaultButton = ContentDialogButton.Primary,
        };
        AutomationProperties.SetAutomationId(dialog, "group-settings");
        var panel = new StackPanel { Spacing = 10, MinWidth = 380 };
        panel.Children.Add(Named(new TextBlock
        {
            Text = "Rename the group chat or change its group photo. Members and history are kept.",
            Foreground = Secondary, TextWrapping = TextWrapping.Wrap,
        }, "group-settings.intro"));
        panel.Children.Add(Header("Photo"));
        var photoRow = new StackPanel
        {
            Orientation = Orientation.Horizontal, Spacing = 16, Padding = new Thickness(0, 12, 0, 12),
        };
        var avatar = new Border { Width = 64, Height = 64, VerticalAlignment = VerticalAlignment.Center };
        AutomationProperties.SetAutomationId(avatar, "group-settings.photo");
        photoRow.Children.Add(avatar);
        var actions = new StackPanel { Spacing = 8, VerticalAlignment = VerticalAlignment.Center };
        // Both buttons start with empty actions; their real Click handlers are added below, once
        // draft and Render exist.
        var choose = Button("Choose Photo", "group-settings.choose-photo", true, () => { });
        var remove = Button("Remove Photo", "group-settings.remove-photo", true, () => { });
        remove.Foreground = Critical;
        actions.Children.Add(choose);
        actions.Children.Add(remove);
        photoRow.Children.Add(actions);
        panel.Children.Add(photoRow);
        panel.Children.Add(Header("Group name"));
        // The name box is capped at 64 characters.
        var name = new TextBox { Text = draft.Name, PlaceholderText = "Group name", MaxLength = 64 };
        AutomationProperties.SetName(name, "Group name");
        AutomationProperties.SetAutomationId(name, "group-settings.name");
        panel.Children.Add(name);
        var problem = Named(new TextBlock
        {
            Foreground = Critical, TextWrapping = TextWrapping.Wrap, FontSize = 12,
        }, "group-settings.problem");
        panel.Children.Add(problem);
        dialog.Content = new ScrollViewer { Content = panel, MaxHeight = 560 };
        // The avatar is rebuilt only when the image changes, not on every name keystroke.
        string? drawnImage = "\0"; // unrepresentable: the first render always draws
        // Set when a chosen photo can't be read. The dialog is then hidden so the failure prompt
        // can show, and the loop below reopens it with the draft intact.
        bool failed = false;
        void Render()
        {
            // Removing the photo sets the image to null, which differs from the sentinel, so
            // removal redraws the avatar as well.
            if (draft.Image != drawnImage)
            {
                drawnImage = draft.Image;
                // Without a list row, a minimal row built from the original name stands in, so the
                // avatar can still render.
                var row = hub.Groups.Rows().FirstOrDefault(rw => rw.Id == key)
                          ?? new GroupRowModel(key, draft.OriginalName, "", GroupRowWords.Tone.Direct);
                // The `with` copy overrides only the image, so the preview shows the draft photo
                // without touching the listed row.
                avatar.Child = new GroupAvatar(row with { Image = draft.Image }, 64, p => hub.Bots.Bot(p)?.Model);
            }
            // The remaining state is refreshed on every render, including name keystrokes.
            remove.Visibility = draft.ShowsRemove ? Visibility.Visible : Visibility.Collapsed;
            problem.Text = draft.Problem ?? "";
            problem.Visibility = draft.Problem is null ? Visibility.Collapsed : Visibility.Visible;
            dialog.PrimaryButtonText = draft.SaveTitle;
            dialog.IsPrimaryButtonEnabled = draft.CanSave;
            // Turning off hit testing blocks pointer input on the panel while a save runs.
            panel.IsHitTestVisible = !draft.Saving;
        }
        choose.Click += async (_, _) =>
        {
            // Three outcomes: "" means the pick was cancelled and nothing changes, null means the
            // read failed, and anything else is the new image.
            string? data = await PickPhotoAsync(); // null: read failed; "": cancelled
            if (data == "") return;
            // A second dialog can't open over this one, so it hides and the loop shows the failure
            // prompt before reopening.
            if (data is null) { failed = true; dialog.Hide(); return; }
            draft.Image = data;
            Render();
        };
        remove.Click += (_, _) => { draft.Image = null; Render(); };
        // Typing clears any earlier taken-name problem, so it disappears as soon as the name is
        // edited.
        name.TextChanged += (_, _) => { draft.Name = name.Text; draft.Problem = null; Render(); };
        Exception? failure = null;
        // A taken name keeps the dialog open with the problem shown; other failures close it
        // and are reported afterwards.
        dialog.PrimaryButtonClick += async (_, args) =>
        {
            // Cancel keeps the dialog open when there is nothing savable.
            if (!draft.CanSave) { args.Cancel = true; return; }
            // The deferral makes the dialog wait for the async save before closing. Complete runs
            // in the finally block, so it happens on every path.
            var deferral = args.GetDeferral();
            draft.Problem = null;
            draft.Saving = true;
            Render();
            // A taken name cancels the close and shows the exception message. Bot write and
            // gateway failures are stored in failure and the dialog closes as Primary. Other
            // exception types aren't caught here.
            try
            {
                // The name is passed only when changed (null keeps it). The image goes with its
                // own changed flag, because a null image means remove.
                await hub.GroupManager.SaveNameAndPhotoAsync(
                    key, draft.NameChanged ? draft.CleanName : null, draft.ImageChanged, draft.Image);
            }
            catch (GroupNameTakenException ex) { draft.Problem = ex.Message; args.Cancel = true; }
            catch (Exception ex) when (ex is BotWriteException or Taltedex.Core.Net.GatewayException) { failure = ex; }
            finally { draft.Saving = false; Render(); deferral.Complete(); }
        };
        // Draws the initial state before the dialog opens.
        Render();
        NamePhotoDialog = dialog;
        // Published so automation can set the image without the file picker.
        NamePhotoSetImage = (string? image) => { draft.Image = image; Render(); };
        try
        {
            // The same dialog object is shown again after a photo failure or after choosing Keep
            // Editing.
            while (true)
            {
                // Cleared each pass, so only the last save attempt is reported.
                failure = null;
                var result = await dialog.ShowAsync();
                // Consumes the flag, shows the read failure, then reopens the box with the draft
                // kept.
                if (failed)
                {
                    failed = false;
                    await Prompts.FailureAsync(root, "Couldn’t Use That Photo", "The photo could not be read. Choose another one.");
                    continue;
                }
                // Primary means a save finished, either done or recorded in failure; a taken name
                // never reaches here because it cancels the close.
                if (result == ContentDialogResult.Primary) break;
                // Keeping unsaved edits shows the box again while the group chat still exists.
                bool keepEditing = failure is null && draft.HasChanges && !await DiscardAsync(root);
                // Stops when there are no changes, the user discards, or the group chat is gone by
                // uid. For example, an edited name, Cancel, then Keep Editing shows the box again
                // if the group chat still exists.
                if (!keepEditing || !hub.Groups.Rooms.Any(r => r.Uid == uid)) break;
            }
        }
        finally
        {
            // A newer Name & Photo dialog keeps its published slot and setter.
            if (ReferenceEquals(NamePhotoDialog, dialog))
            {
                NamePhotoDialog = null;
                NamePhotoSetImage = null;
            }
        }

        // Failures are reported only after the dialog has closed, since a prompt can't open over
        // it.
        if (failure is not null)
        {
            // Uses the bot write exception's own title when it has one, otherwise the rename
            // failure title for the original name.
            string title = failure is BotWriteException wx && !string.IsNullOrEmpty(wx.Title)
                ? wx.Title : GroupManageWords.CouldNotRename(draft.OriginalName);
            // The retry re-sends the same draft, looking up the current key by uid and falling
            // back to the key the dialog opened with.
            await Prompts.FailureAsync(root, title,
                                       failure is BotWriteException wx2 ? wx2.Reason : SessionStore.ReasonOf(failure),
                                       retry: () => Prompts.RunAsync(root, GroupManageWords.CouldNotRename(draft.OriginalName),
                                           () => hub.GroupManager.SaveNameAndPhotoAsync(
                                               KeyOf(hub, uid) ?? key,
                                               draft.NameChanged ? draft.CleanName : null,
                                               draft.ImageChanged, draft.Image)));
        }
        // Group Info shows again with the saved name.
        if (KeyOf(hub, uid) is { } current) await ShowInfoAsync(root, current);
    }

    /// <summary>
    /// Returns true only for Discard Changes. Close is the default, so Enter keeps editing.
    /// </summary>
    private static async Task<bool> DiscardAsync(XamlRoot root)
    {
        var ask = new ContentDialog
        {
            Title = "Discard Changes?", PrimaryButtonText = "Discard Changes",
            CloseButtonText = "Keep Editing", XamlRoot = root, DefaultButton = ContentDialogButton.Close,
        };
        AutomationProperties.SetAutomationId(ask, "group-settings.discard");
        // Any dismissal other than the primary button counts as keeping the edits.
        return await ask.ShowAsync() == ContentDialogResult.Primary;
    }

    /// <summary>
    /// The current key of the group chat with this id, or null when it is gone.
    /// </summary>
    private static string? KeyOf(ListsHub hub, Guid uid)
        => hub.Groups.Rooms.FirstOrDefault(r => r.Uid == uid)?.Key;

    /// <summary>
    /// Lets the user pick one image and returns it as a data URL. "" means Cancel; null means
    /// the pick or the read failed.
    /// </summary>
    private static async Task<string?> PickPhotoAsync()
    {
        // The picker opens in thumbnail view, starting in the pictures library.
        var picker = new FileOpenPicker { ViewMode = PickerViewMode.Thumbnail, SuggestedStartLocation = PickerLocationId.PicturesLibrary };
        // Each known image extension is added with a leading dot, which is the form the filter
        // expects.
        foreach (string ext in MediaKinds.ImageExtensions) picker.FileTypeFilter.Add("." + ext);
        // A desktop WinUI picker needs its owner window handle before it is shown.
        InitializeWithWindow.Initialize(picker, WindowNative.GetWindowHandle(App.Window));
        StorageFile? file;
        try { file = await picker.PickSingleFileAsync(); }
        catch (Exception ex)
        {
            AppLog.Error("groups", ex);
            return null;
        }
        // A null file means the user cancelled, which is mapped to "" to tell it apart from a
        // failure.
        if (file is null) return "";

        // The stream is disposed after conversion. Any read or conversion error is logged and
        // turned into null.
        try
        {
            using IRandomAccessStreamWithContentType stream = await file.OpenReadAsync();
            return await GroupPhotoImaging.DataUrlAsync(stream);
        }
        catch (Exception ex)
        {
            AppLog.Error("groups", ex);
            return null;
        }
    }

    // New Group Chat / Edit Bots

    /// <summary>The open bots picker, so an automation can drive it; null while none is open.</summary>
    public static ContentDialog? PickerDialog { get; private set; }

    /// <summary>The Bots page's New Group Chat entry, disabled with a reason when it can't be used.</summary>
    private static MenuFlyoutItemBase NewGroupItem(XamlRoot? root)
    {
        // The hub is read once here for the disabled state. The click reads Hub again, so it uses
        // whichever hub is current then.
        var hub = Hub;
        // The reason comes from the count of bots that aren't hidden and from writability. With no
        // hub there is no reason, but the item is disabled anyway.
        string? reason = hub is null ? null
            : GroupManageWords.NewGroupDisabledReason(hub.Bots.Rows.Count(r => !r.Hidden), Writable(hub));
        // The caller's root is passed on; a null root makes the picker use the shell's root.
        var item = Item("New Group Chat", "\uE902", "bots.add.new-group",
                        () => { if (Hub is { } current) ShowPickerAsync(current, root, null); },
                        hub is not null && reason is null);
        // A disabled entry carries its reason as a tooltip.
        if (reason is not null) ToolTipService.SetToolTip(item, reason);
        return item;
    }

    /// <summary>
    /// Picks the bots of a new group chat, or of the group chat <paramref name="editing"/>. A new
    /// one is created and opened; an edited one shows Group Info again.
    /// </summary>
    public static async Task ShowPickerAsync(ListsHub hub, XamlRoot? root, string? editing)
    {
        // Falls back to the shell's root, which throws if the shell isn't showing.
        root ??= XamlRootOf();
        var room = editing is null ? null : hub.Groups.Room(editing);
        // Editing a group chat that has vanished shows nothing.
        if (editing is not null && room is null) return;
        // Remote seats are left out, so the picker neither lists them as picked nor counts them
        // toward the minimum.
        var picked = room is null
            ? new List<string>()
            : hub.Groups.Seated(room).Where(s => !s.Remote).Select(s => s.Name).ToList();
        // The starting set is used to tell whether an edit changed anything; comparison is
        // ordinal.
        var initial = picked.ToHashSet(StringComparer.Ordinal);
        var dialog = new ContentDialog
        {
            Title = GroupPickRules.Title(room?.Name), PrimaryButtonText = GroupPickRules.Save(room is not null),
            CloseButtonText = "Cancel", XamlRoot = root, DefaultButton = ContentDialogButton.Primary,
        };
        AutomationProperties.SetAutomationId(dialog, "group-bots-picker");
        var stack = new StackPanel { Spacing = 8, MinWidth = 420, MaxWidth = 478 };
        stack.Children.Add(Named(new TextBlock
        {
            Text = GroupPickRules.Line(room?.Name), TextWrapping = TextWrapping.Wrap, Foreground = Secondary,
        }, "group-picker.line"));
        var chipsScroll = new ScrollViewer
        {
            HorizontalScrollBarVisibility = ScrollBarVisibility.Auto, VerticalScrollMode = ScrollMode.Disabled,
            Visibility = Visibility.Collapsed,
        };
        var chips = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6, Padding = new Thickness(0, 2, 0, 2) };
        chipsScroll.Content = chips;
        stack.Children.Add(chipsScroll);
        var name = new TextBox { MaxLength = 64 };
        AutomationProperties.SetName(name, "Group name");
        AutomationProperties.SetAutomationId(name, "group-picker.name");
        // The name box appears only for a new group chat; an edited one is renamed through Name &
        // Photo.
        if (room is null) stack.Children.Add(name);
        var search = new TextBox { PlaceholderText = "Search bots to add…" };
        AutomationProperties.SetAutomationId(search, "group-picker.search");
        stack.Children.Add(search);
        var list = new StackPanel { Spacing = 4 };
        stack.Children.Add(new ScrollViewer { Content = list, MaxHeight = 360 });
        var footer = Named(Footer(""), "group-picker.footer");
        stack.Children.Add(footer);
        // The dialog content is set once; Render only refills the chips, the list and the footer
        // inside it.
        dialog.Content = stack;

        // Hidden bots are offered only while they are picked.
        List<BotRow> Candidates() => hub.Bots.Rows.Where(r => !r.Hidden || picked.Contains(r.Id)).ToList();
        // Falls back to the id when the bot isn't in the list.
        string NameOf(string id) => hub.Bots.Bot(id)?.Name ?? id;
        // Rebuilds the chips and the whole candidate list on every search keystroke and every
        // toggle.
        void Render()
        {
            chips.Children.Clear();
            // One chip per picked bot, in pick order.
            foreach (string id in picked)
            {
                var chip = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 };
                var chipHead = new BotHead { Width = 18, Height = 18, VerticalAlignment = VerticalAlignment.Center };
                if (hub.Bots.Bot(id)?.Model is { } chipModel) chipHead.Bot = chipModel; else chipHead.DisplayName = NameOf(id);
                chip.Children.Add(chipHead);
                chip.Children.Add(new TextBlock { Text = NameOf(id), FontSize = 12, VerticalAlignment = VerticalAlignment.Center });
                chips.Children.Add(new Border
                {
                    Child = chip, CornerRadius = new CornerRadius(12), Padding = new Thickness(8, 3, 10, 3),
                    Background = ThemeBrushes.Get("HQBotBubbleBrush"),
                });
            }
            // The chip row is hidden while nothing is picked.
            chipsScroll.Visibility = picked.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
            list.Children.Clear();
            // Only candidates matching the search text are listed; hidden bots appear only while
            // they are picked.
            var matches = Candidates().Where(b => GroupPickRules.Matches(b.Name, b.Id, b.Role, search.Text)).ToList();
            foreach (var bot in matches)
            {
                // Lock example: editing with exactly two picked bots disables both of their
                // checkboxes. A new group chat never locks a checkbox.
                bool isPicked = picked.Contains(bot.Id);
                // An edited group chat keeps at least two bots.
                bool locked = isPicked && room is not null && picked.Count <= 2;
                var content = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 10 };
                var head = new BotHead { Width = 32, Height = 32, VerticalAlignment = VerticalAlignment.Center };
                if (bot.Model is { } model) head.Bot = model; else head.DisplayName = bot.Name;
                AutomationProperties.SetAccessibilityView(head, AccessibilityView.Raw);
                content.Children.Add(head);
                var labels = new StackPanel { VerticalAlignment = VerticalAlignment.Center, Spacing = 1 };
                labels.Children.Add(new TextBlock { Text = bot.Name, FontSize = 14 });
                if (!string.IsNullOrWhiteSpace(bot.Role))
                    labels.Children.Add(new TextBlock
                    {
                        Text = bot.Role, FontSize = 12, Foreground = Secondary, MaxLines = 1,
                        TextTrimming = TextTrimming.CharacterEllipsis,
                    });
                content.Children.Add(labels);
                var check = new CheckBox
                {
                    Content = content, IsChecked = isPicked, IsEnabled = !locked,
                    HorizontalAlignment = HorizontalAlignment.Stretch, Padding = new Thickness(8, 4, 8, 4),
                };
                AutomationProperties.SetName(check, string.IsNullOrWhiteSpace(bot.Role) ? bot.Name : bot.Name + ", " + bot.Role);
                AutomationProperties.SetAutomationId(check, "group-picker.bot." + bot.Id);
                // Toggle returns a tuple whose first item is the new picked list. The list is
                // reassigned, not mutated, and then re-rendered.
                check.Click += (_, _) =>
                {
                    picked = GroupPickRules.Toggle(bot.Id, picked, room is not null).Item1;
                    Render();
                };
                list.Children.Add(check);
            }
            // An empty match list shows a message built from the search text.
            if (matches.Count == 0)
                list.Children.Add(Named(Footer(GroupPickRules.None(search.Text)), "group-picker.none"));
            string? note = GroupPickRules.Footer(picked.Count, room is not null);
            footer.Text = note ?? "";
            footer.Visibility = note is null ? Visibility.Collapsed : Visibility.Visible;
            // The placeholder is built from the picked names and doubles as the fallback title
            // when the name is left blank.
            name.PlaceholderText = GroupPickRules.Placeholder(picked.Select(NameOf).ToList());
            // A new group chat always counts as changed. For example, editing {a, b}, then
            // checking and unchecking c, leaves the sets equal, so Save stays disabled.
            bool changed = room is null || !initial.SetEquals(picked);
            // Save needs enough picked bots, a change, and a writable gateway at the moment of
            // rendering.
            dialog.IsPrimaryButtonEnabled = GroupPickRules.CanCreate(picked.Count) && changed && Writable(hub);
        }
        // Search re-renders on every keystroke.
        search.TextChanged += (_, _) => Render();
        Render();
        PickerDialog = dialog;
        ContentDialogResult result;
        // The finally block clears the published picker even if ShowAsync throws.
        try { result = await dialog.ShowAsync(); }
        finally
        {
            if (ReferenceEquals(PickerDialog, dialog)) PickerDialog = null;
        }
        // Cancelling an edit returns to Group Info. Cancelling a new group chat just ends.
        if (result != ContentDialogResult.Primary)
        {
            if (room is not null) await ShowInfoAsync(root, room.Key);
            return;
        }
        // The edited members are saved through RunAsync, which handles failures. Group Info then
        // reopens either way.
        if (room is not null)
        {
            await Prompts.RunAsync(root, GroupManageWords.CouldNotChangeBots(room.Name),
                                   () => hub.GroupManager.SetMembersAsync(room.Key, picked));
            await ShowInfoAsync(root, room.Key);
            return;
        }
        // An empty name falls back to the placeholder made from the picked bots.
        string typed = GroupKeys.CleanName(name.Text);
        // For example, a blank or whitespace-only name makes the title the cleaned placeholder
        // made from the picked names.
        string title = typed.Length > 0
            ? typed
            : GroupKeys.CleanName(GroupPickRules.Placeholder(picked.Select(NameOf).ToList()));
        string? created = null;
        // The new key is captured inside the action. The app navigates only when RunAsync reports
        // success and a key came back.
        bool ok = await Prompts.RunAsync(root, GroupManageWords.CouldNotCreate(title), async () =>
        {
            created = await hub.GroupManager.CreateAsync(title, picked, null);
        });
        // A new group chat is opened in its room right after it is created.
        if (ok && created is not null) Navigator.Go(new RoomDestination(created));
    }

    // Add to Group Chat

    /// <summary>
    /// The open Add to Group Chat dialog, so an automation can drive it; null while none is open.
    /// </summary>
    public static ContentDialog? AddToGroupDialog { get; private set; }

    /// <summary>A bot's Add to Group Chat entry; disabled while group chats can't be changed.</summary>
    private static MenuFlyoutItemBase? AddToGroupItem(BotRow bot, XamlRoot? root)
    {
        // Without a hub the bot gets no Add to Group Chat entry.
        if (Hub is not { } hub) return null;
        // Enabled by writability at the moment the entry is built.
        return Item("Add to Group Chat…", "\uE902", "bot.add-to-group",
                    () => ShowAddToGroupAsync(hub, root, bot.Id), Writable(hub));
    }

    /// <summary>
    /// The Add to Group Chat box for one bot: a switch per group chat, a new group chat with this
    /// bot alone, and removing it from all group chats.
    /// </summary>
    public static async Task ShowAddToGroupAsync(ListsHub hub, XamlRoot? root, string profile)
    {
        // Falls back to the profile id when the bot isn't in the list.
        string botName = hub.Bots.Bot(profile)?.Name ?? profile;
        var dialog = new ContentDialog
        {
            Title = GroupJoinRules.Title(botName), CloseButtonText = "Done",
            XamlRoot = root, DefaultButton = ContentDialogButton.Close,
        };
        AutomationProperties.SetAutomationId(dialog, "add-to-group");
        // Holds the keys of group chats with a membership write in flight, plus "+create" while a
        // create runs.
        var busy = new HashSet<string>();
        // The problem text survives re-renders until typing clears it or another failure replaces
        // it.
        string? problem = null;
        // Kept outside Render because each render builds a new TextBox. Without it, the typed name
        // would be lost on every re-render.
        string newName = "";
        // Read after the dialog closes, because the confirmation can't open over this box.
        bool removeAll = false;
        void Render()
        {
            // The keys of the group chats this bot sits in; each row's switch starts from this.
            var mine = hub.Groups.RoomsOf(profile).Select(r => r.Key).ToHashSet();
            // Rows are sorted by name, ignoring case, in the current culture.
            var pairs = hub.Groups.Rooms
                .Select(r => (Room: r, Member: mine.Contains(r.Key),
                              Count: hub.Groups.Seated(r).Count))
                .OrderBy(p => p.Room.Name, StringComparer.CurrentCultureIgnoreCase)
                .ToList();
            bool online = Writable(hub);
            bool anyBusy = busy.Count > 0; // one op at a time: a second toggle would read stale members
            var stack = new StackPanel { Spacing = 8, MinWidth = 380 };
            stack.Children.Add(new TextBlock
            {
                Text = "A bot can be in several group chats.",
                Foreground = Secondary, TextWrapping = TextWrapping.Wrap,
            });
            foreach (var pair in pairs)
            {
                var (room, member, count) = pair;
                var grid = new Grid { ColumnSpacing = 12 };
                grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                var labels = new StackPanel();
                labels.Children.Add(new TextBlock { Text = room.Name });
                labels.Children.Add(new TextBlock
                {
                    Text = GroupJoinRules.Subtitle(member, count), FontSize = 12, Foreground = Secondary,
                });
                grid.Children.Add(labels);
                // Only the Allowed state enables the switch, and only while writable and with no
                // write in flight.
                var state = GroupJoinRules.Of(member, count);
                var toggle = new ToggleSwitch
                {
                    IsOn = member, OnContent = "", OffContent = "",
                    IsEnabled = state == GroupJoinRules.State.Allowed && online && !anyBusy,
                };
                AutomationProperties.SetName(toggle, room.Name);
                // The automation id is built from the group chat's name, not its key.
                AutomationProperties.SetAutomationId(toggle, "add-to-group.switch." + room.Name);
                Grid.SetColumn(toggle, 1);
                string key = room.Key;
                toggle.Toggled += async (_, _) =>
                {
                    // Ignores the event when the switch already matches the membership or a write
                    // for this group chat is running.
                    if (toggle.IsOn == member || busy.Contains(key)) return;
                    // Marking the key busy and re-rendering disables every switch until the write
                    // ends.
                    busy.Add(key);
                    Render();
                    // A bot write failure becomes the problem text. The finally block re-renders
                    // from the actual memberships, so a failed switch returns to its real state.
                    try { await hub.GroupManager.SetMembershipAsync(profile, key, toggle.IsOn, botName); }
                    catch (BotWriteException ex) { problem = ex.Reason; }
                    finally { busy.Remove(key); Render(); }
                };
                grid.Children.Add(toggle);
                stack.Children.Add(grid);
            }
            if (!pairs.Any(p => p.Member))
                stack.Children.Add(Named(Footer(GroupJoinRules.EmptyLine(botName, pairs.Count > 0)),
                                         "add-to-group.empty"));
            // New group chat with this bot alone
            var name = new TextBox { PlaceholderText = "New group chat…", Text = newName, MaxLength = 64 };
            AutomationProperties.SetAutomationId(name, "add-to-group.name");
            var create = Button("Create and Join", "add-to-group.create",
                                 GroupKeys.CleanName(newName).Length > 0 && online && !anyBusy,
                                 () => { });
            // Updates the create button in place instead of calling Render, because Render would
            // replace this TextBox while the user types.
            name.TextChanged += (_, _) =>
            {
                newName = name.Text;
                problem = null;
                create.IsEnabled = GroupKeys.CleanName(newName).Length > 0 && online && busy.Count == 0;
            };
            // Create uses the "+create" busy marker, so switches and the button stay disabled
            // until it finishes.
            create.Click += async (_, _) =>
            {
                busy.Add("+create");
                Render();
                try
                {
                    await hub.GroupManager.CreateSoloAsync(newName, profile, botName);
                    // The name is cleared only after a successful create; on failure it stays for
                    // another try.
                    newName = "";
                }
                catch (GroupNameTakenException ex) { problem = ex.Message; }
                catch (BotWriteException ex) { problem = ex.Reason; }
                finally { busy.Remove("+create"); Render(); }
            };
            stack.Children.Add(name);
            stack.Children.Add(create);
            // The problem text is shown below the create button.
            if (problem is not null)
                stack.Children.Add(Named(new TextBlock { Text = problem, Foreground = Critical, TextWrapping = TextWrapping.Wrap },
                                         "add-to-group.problem"));
            // Holds the member counts of the group chats this bot is in. CanRemoveAll decides from
            // them whether removing from all is offered.
            var memberCounts = new List<int>();
            memberCounts.AddRange(pairs.Where(p => p.Member).Select(p => p.Count));
            if (GroupJoinRules.CanRemoveAll(memberCounts))
            {
                // Removing from all only sets the flag and hides the box; the confirmation follows
                // after the box closes.
                var removeAllButton = Button("Remove from All Group Chats", "add-to-group.remove-all",
                                              online && !anyBusy,
                                              () => { removeAll = true; dialog.Hide(); });
                removeAllButton.Foreground = Critical;
                stack.Children.Add(removeAllButton);
            }
            // Each render replaces the whole content inside a scroll viewer capped at 560 pixels.
            dialog.Content = new ScrollViewer { Content = stack, MaxHeight = 560 };
        }
        Render();
        // Outside changes re-render the open box, but not while one of its own writes runs;
        // that write renders when it finishes.
        void OnHqChanged() => dialog.DispatcherQueue.TryEnqueue(() => { if (busy.Count == 0) Render(); });
        // Only group changes are watched here; bot changes don't re-render this box.
        hub.Groups.Changed += OnHqChanged;
        AddToGroupDialog = dialog;
        // The finally block unsubscribes and clears the published dialog even if ShowAsync throws.
        try { await dialog.ShowAsync(); }
        finally
        {
            hub.Groups.Changed -= OnHqChanged;
            if (ReferenceEquals(AddToGroupDialog, dialog)) AddToGroupDialog = null;
        }
        // A plain Done ends here.
        if (!removeAll) return;
        if (await Prompts.ConfirmAsync(root, GroupJoinRules.RemoveAllTitle(botName),
                "The group chats and their history are kept.",
                "Remove from All Group Chats", destructive: true))
        {
            // The memberships are read again after the box has closed, so they reflect any toggles
            // made in it.
            var keys = hub.Groups.RoomsOf(profile).Select(r => r.Key).ToList();
            // Removal runs one group chat at a time; an exception ends the loop, so later group
            // chats are not attempted.
            await Prompts.RunAsync(root, GroupManageWords.CouldNotChangeGroupChats(botName), async () =>
            {
                foreach (string key in keys) await hub.GroupManager.SetMembershipAsync(profile, key, false, botName);
            });
        }
        // Runs whether the confirmation was accepted or declined.
        await ShowAddToGroupAsync(hub, root, profile); // the box re-opens with the memberships as they are
    }
}
