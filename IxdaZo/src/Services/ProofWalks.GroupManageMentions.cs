/*
 * Runs automated walks through one group room, the fixture keyed "id:rfixture-launch".
 * GroupManageAsync opens the room's sidebar menu, then Group Info, the bots picker and Name &
 * Photo, in that order. GroupMentionsAsync types into the room's message box and steps through the
 * @ list with ↓, Return, Esc and Tab, then sends a tagged line and waits for the round to settle.
 * Each screen is checked by a GroupManageWalkProof or GroupMentionsWalkProof method, and any text
 * it returns is thrown as an InvalidOperationException. Named screenshots go through the shot
 * callback. A pointer click that throws falls back to invoking the element, or for the room row to
 * navigating straight to the room.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Windows.System;
using IxdaZo.Pages;

namespace IxdaZo.Services;

internal static partial class ProofWalks
{
    /// <summary>The group rooms' sidebar and Group Info, walked through what the body runs — not a copy.</summary>
    private static async Task GroupManageAsync(Func<string, Task> shot)
    {
        // Both preconditions fail at once, before any waiting, so a walk never starts against a
        // signed-out client or a missing shell.
        if (AppState.Client is null) throw new InvalidOperationException("not signed in");
        var shell = ShellPage.Current ?? throw new InvalidOperationException("the shell isn't showing");
        await Until(() => Find("shell.tools"), "the sidebar");
        // When "shell.tools" is found but isn't a Grid, FoldAsync is called with fold false before
        // any sidebar row is looked up.
        if (Find("shell.tools") is not Grid) await FoldAsync(shell, fold: false);

        // The lambda yields the hub only once it exists and already knows the fixture room, so
        // every later hub call uses that same instance.
        var hub = await Until(() =>
            IxdaZo.Features.Bots.ListsHub.Current is { } h && h.Groups.Room("id:rfixture-launch") is not null ? h : null,
            "Launch Room in the group chats", 30);
        // The walk reads as read whatever it left behind — the unread badge is information in a sidebar row.
        hub.Groups.SetUnread("id:rfixture-launch", false);

        // Holder climbs from the found element to the nearest element, itself included, that has a
        // ContextFlyout. Null means nothing on that path has a menu, and the walk stops.
        var row = Holder(await Until(() => Find("sidebar.room.id:rfixture-launch"), "Launch Room's row"))
            ?? throw new InvalidOperationException("Launch Room's row has no menu");
        AppLog.Note("automation", "walk group-manage: opening the room's menu as a right-click does");
        // ShowAt opens the row's own flyout without pointer input, so the menu shown is the one
        // bound to the row.
        row.ContextFlyout.ShowAt(row);
        var info = await Until(() => MenuItem("Group Info"), "Group Info in the room's menu");
        // RowMenu gets every popup menu item that has a string Tag, as (tag, enabled) pairs;
        // untagged items are dropped before the check.
        if (Taltedex.Core.Shell.GroupManageWalkProof.RowMenu(
                InPopups().OfType<MenuFlyoutItemBase>().Select(item => (Tag: item.Tag as string, Enabled: item.IsEnabled))
                    .Where(e => e.Tag is not null)
                    .Select(e => (e.Tag!, e.Enabled))
                    .ToList())
            is { } menuProblem)
            throw new InvalidOperationException(menuProblem);
        // Each 400 ms pause before a shot gives the just-opened popup or dialog time to draw.
        await Task.Delay(400);
        await shot("group-row-menu");
        // A pointer click that throws InvalidOperationException is logged, then replaced by
        // invoking the item directly.
        try { Mouse.Click(info); }
        catch (InvalidOperationException e)
        {
            AppLog.Note("automation", $"walk group-manage: Group Info wasn't clicked ({e.Message}); invoking it");
            Invoke(info);
        }

        // The dialog must be loaded, not merely assigned, before its parts are searched.
        var sheet = await Until(
            () => IxdaZo.Features.Groups.GroupManageFeature.InfoDialog is { } c && c.IsLoaded ? c : null,
            "Group Info");
        await Until(() => FindIn(sheet, "group-info.name"), "Group Info's name");
        // Member ids lose their prefix through the range slice, so "group-info.member.ivy" becomes
        // "ivy" in the list passed to Info.
        var shown = Shown(sheet).Select(Id).Where(id => id.StartsWith("group-info.member.", StringComparison.Ordinal))
            .Select(id => id[ "group-info.member.".Length ..]).ToList();
        if (Taltedex.Core.Shell.GroupManageWalkProof.Info(sheet.Title as string,
                (FindIn(sheet, "group-info.name") as TextBlock)?.Text,
                (FindIn(sheet, "group-info.subtitle") as TextBlock)?.Text, shown) is { } problem)
            throw new InvalidOperationException(problem);
        // In the faces check just above, a member row counts as drawn only when some BotHead
        // inside it is at least 32 wide and has content.
        await Task.Delay(400);
        await shot("group-info");

        // and one showing the faces: each member row is checked for a drawn BotHead.
        if (Taltedex.Core.Shell.GroupManageWalkProof.Faces(
                Shown(sheet).Where(e => Id(e).StartsWith("group-info.member.", StringComparison.Ordinal))
                    .Select(e => (Id(e)[ "group-info.member.".Length ..],
                        Shown(e).OfType<IxdaZo.Controls.BotHead>().Any(h => h.ActualWidth >= 32 && h.Content is not null)))
                    .ToList())
            is { } facesProblem)
            throw new InvalidOperationException(facesProblem);

        // If ivy's row is absent, no scrolling is done and no error is raised; the shot then shows
        // the sheet as it stands.
        var ivy = FindIn(sheet, "group-info.member.ivy");
        if (ivy is not null) ivy.StartBringIntoView();
        await Task.Delay(400);
        await shot("group-info-faces");

        var add = Need(sheet, "group-info.tile.add");
        try { Mouse.Click(add); } catch (InvalidOperationException e)
        {
            AppLog.Note("automation", $"walk group-manage: Edit Bots wasn't clicked ({e.Message}); invoking it");
            Invoke(add);
        }
        var picker = await Until(
            () => IxdaZo.Features.Groups.GroupManageFeature.PickerDialog is { } p && p.IsLoaded ? p : null, "the bots picker");
        // Waiting for ivy's box means the picker's list has been filled before it is read.
        await Until(() => FindIn(picker, "group-picker.bot.ivy"), "the picker's bots");
        // name, checked, and whether a bot's box can be changed — so what's offered is what this room truly has.
        var listed = Shown(picker).OfType<CheckBox>().Where(b => Id(b).StartsWith("group-picker.bot.", StringComparison.Ordinal))
            .Select(b => (Id(b)[ "group-picker.bot.".Length ..], b.IsChecked ?? false, b.IsEnabled)).ToList();
        // In listed, a box whose IsChecked is null counts as unchecked, and IsEnabled records
        // whether that bot's box can be changed.
        if (Taltedex.Core.Shell.GroupManageWalkProof.Picker(picker.Title as string,
                (FindIn(picker, "group-picker.line") as TextBlock)?.Text,
                listed,
                (FindIn(picker, "group-picker.footer") as TextBlock)?.Text) is { } pickerProblem)
            throw new InvalidOperationException(pickerProblem);
        await Task.Delay(400);
        await shot("group-bots-picker");
        // After the picker hides, Info must be loaded and be the very sheet opened before; a newly
        // created Info dialog would not satisfy the wait.
        picker.Hide();
        var again = await Until(
            () => IxdaZo.Features.Groups.GroupManageFeature.InfoDialog is { } aga && aga.IsLoaded && aga == sheet ? aga : null,
            "Group Info again");
        // The button is brought into view and given 400 ms before the click, so the pointer aims
        // at its laid-out place.
        var namePhoto = Need(again, "group-info.name-photo");
        namePhoto.StartBringIntoView();
        await Task.Delay(400);
        try { Mouse.Click(namePhoto); } catch (InvalidOperationException e)
        {
            AppLog.Note("automation", $"walk group-manage: Name & Photo wasn't clicked ({e.Message}); invoking it");
            Invoke(namePhoto);
        }
        var page = await Until(
            () => IxdaZo.Features.Groups.GroupManageFeature.NamePhotoDialog is { } ct && ct.IsLoaded ? ct : null,
            "Name & Photo");
        await Until(() => FindIn(page, "group-settings.name"), "Name & Photo's name field");

        // Each call wraps page in a fresh ManageFollow; photo says whether the page is expected to
        // show a photo.
        string? NamePhotoProblem(bool photo) => new ManageFollow { page = page }.NamePhotoRead(photo);

        // the room's real name: the page belongs to one room, and the wording below is that room's.
        if (NamePhotoProblem(false) is { } nameProblem) throw new InvalidOperationException(nameProblem);
        // a synthetic picture, made into the room's photo the way a picked one is, then cleared.
        string? url;
        // The 640×400 synthetic picture is disposed by the using block once DataUrlAsync has
        // produced the URL from it.
        using (var picture = await IxdaZo.Features.Groups.GroupPhotoImaging.SyntheticPngAsync(640, 400))
            url = await IxdaZo.Features.Groups.GroupPhotoImaging.DataUrlAsync(picture);
        // The URL must carry the JPEG data prefix and be at most 24,000 characters. The error
        // reports its length, or 0 when it is null.
        if (url is not { } pictureUrl || !pictureUrl.StartsWith("data:image/jpeg;base64,", StringComparison.Ordinal) || pictureUrl.Length > 24_000)
            throw new InvalidOperationException($"the synthetic picture made no room photo ({url?.Length ?? 0} characters)");
        AppLog.Note("automation", $"walk group-manage: the synthetic picture is a {pictureUrl.Length}-character photo");
        (IxdaZo.Features.Groups.GroupManageFeature.NamePhotoSetImage
            ?? throw new InvalidOperationException("Name & Photo takes no photo")).Invoke(pictureUrl);
        // Both the Remove Photo button and the avatar's photo must appear before the page is read
        // with a photo expected.
        await Until(() => FindIn(page, "group-settings.remove-photo"), "Remove Photo");
        await Until(() => FindIn(page, "group-settings.photo"), "the photo in Name & Photo's avatar");
        if (NamePhotoProblem(true) is { } offerProblem) throw new InvalidOperationException(offerProblem);
        await Task.Delay(400);
        await shot("group-photo");
        var remove = Need(page, "group-settings.remove-photo");
        try { Mouse.Click(remove); } catch (InvalidOperationException e)
        {
            AppLog.Note("automation", $"walk group-manage: Remove Photo wasn't clicked ({e.Message}); invoking it");
            Invoke(remove);
        }
        // The lambda returns page only as a non-null signal that the set-photo button is back,
        // that is, the photo is gone.
        await Until(() => FindIn(page, "group-settings.set-photo") is not null ? page : null, "Remove Photo to go");
        if (NamePhotoProblem(false) is { } goneProblem) throw new InvalidOperationException(goneProblem);
        // the dialog is for this walk alone: the room keeps its real name and no photo afterwards, and Info behind it.
        page.Hide();
        // After the page closes, the hub's copy of the room must have no Image, so setting and
        // removing the photo leaves none stored.
        if (IxdaZo.Features.Bots.ListsHub.Current?.Groups.Room("id:rfixture-launch")?.Image is not null)
            throw new InvalidOperationException("Name & Photo wrote a photo");
        // The lambda compares against before, a fixed reference to the earlier dialog, while again
        // is being reassigned.
        var before = again;
        again = await Until(
            () => IxdaZo.Features.Groups.GroupManageFeature.InfoDialog is { } dialog && dialog.IsLoaded && dialog == before ? dialog : null,
            "Group Info after Name & Photo");
        again.Hide();
        // The condition is inverted: the lambda yields shell only when no loaded Info dialog
        // remains, so the wait ends once Info has closed.
        await Until(() => IxdaZo.Features.Groups.GroupManageFeature.InfoDialog is { IsLoaded: true } ? null : shell,
            "Group Info to close", 10);
        await Task.Delay(400);
        await shot("group-manage");
    }

    /// <summary>
    /// The loop checks node itself before each parent and returns null after passing the root.
    /// </summary>
    private static FrameworkElement? Holder(DependencyObject? node)
    {
        for (; node is not null; node = VisualTreeHelper.GetParent(node))
            if (node is FrameworkElement { ContextFlyout: not null } holder) return holder;
        return null;
    }

    /// <summary>
    /// Adds the mentions walk to Automation.NamedWalks under "group-mentions", replacing any
    /// earlier entry with that name.
    /// </summary>
    private static void RegisterGroupMentionsWalks() => Automation.NamedWalks["group-mentions"] = GroupMentionsAsync;

    /// <summary>
    /// The @-mentions picker: typed in the room's message box, its rows walked with the keyboard (↓ and Return, Esc, Tab),
    /// then a tagged line sent and the round's answers checked against the rows the room shows.
    /// </summary>
    private static async Task GroupMentionsAsync(Func<string, Task> shot)
    {
        if (AppState.Client is null) throw new InvalidOperationException("not signed in");
        var shell = ShellPage.Current ?? throw new InvalidOperationException("the shell isn't showing");
        await Until(() => Find("shell.tools"), "the sidebar");
        if (Find("shell.tools") is not Grid) await FoldAsync(shell, fold: false);

        var hub = await Until(() =>
            IxdaZo.Features.Bots.ListsHub.Current is { } h && h.Groups.Room("id:rfixture-launch") is not null ? h : null,
            "Launch Room in the group chats", 30);
        // The row is looked up again after 300 ms because layout may have moved it; the first
        // result is kept if it has gone.
        var row = await Until(() => Find("sidebar.room.id:rfixture-launch"), "Launch Room's row");
        // give the pointer the row's laid-out place, then click it as the pointer would
        await Task.Delay(300);
        row = Find("sidebar.room.id:rfixture-launch") ?? row;
        try { Mouse.Click(row); AppLog.Note("automation", "walk group-mentions: Launch Room's row clicked by pointer"); }
        catch (InvalidOperationException e)
        {
            AppLog.Note("automation", $"walk group-mentions: the row wasn't clicked ({e.Message}); opening the room as the click does");
            // Navigating to the room's destination opens the same room when the pointer click
            // fails.
            IxdaZo.Shell.Navigator.Go(new IxdaZo.Shell.RoomDestination("id:rfixture-launch"));
        }
        // The page must be loaded and bound to this room's key, so a page left over from another
        // room is not used.
        var page = await Until(() => IxdaZo.Pages.GroupRoomPage.Current is { IsLoaded: true, RoomKey: "id:rfixture-launch" } p ? p : null,
            "Launch Room's chat", 20);
        // The cast throws if the element found under "group-room.box" isn't a TextBox.
        var box = (TextBox)await Until(() => FindIn(page, "group-room.box"), "the room's message box");
        // The box's typing, clearing and picks, and the room's activity, read the way the picker's walk reads them.
        var picker = new PickerShot { page = page, hub = hub, box = box };

        // start at the end of an empty box.
        if (box.Text.Length > 0) await picker.ClearAsync();
        await picker.TypeAsync("@Re", null);

        // Drawer is polled every 100 ms for up to 10 seconds until it reports no problem, then
        // called once more so the last problem is the one thrown.
        var drawerBy = DateTime.UtcNow.AddSeconds(10);
        while (Taltedex.Core.Shell.GroupMentionsWalkProof.Drawer(page.MentionsOpen, page.MentionRows, page.MentionFaces) is not null && DateTime.UtcNow < drawerBy) await Task.Delay(100);
        if (Taltedex.Core.Shell.GroupMentionsWalkProof.Drawer(page.MentionsOpen, page.MentionRows, page.MentionFaces) is { } drawerProblem)
            throw new InvalidOperationException(drawerProblem);
        await Task.Delay(400);   // a beat for the list to show, as the picker walk does
        await shot("group-mention-drawer");

        // AutomationKey returns whether the page took the key. After ↓, Marked checks which row is
        // marked against the rows and what is drawn.
        if (!page.AutomationKey(VirtualKey.Down)) throw new InvalidOperationException("the page didn't take ↓ with the @ list open");
        if (Taltedex.Core.Shell.GroupMentionsWalkProof.Marked(page.MentionMarked, page.MentionRows, page.MentionMarkedDrawn) is { } marked) throw new InvalidOperationException(marked);
        if (!page.AutomationKey(VirtualKey.Enter)) throw new InvalidOperationException("the page didn't take Return with a row marked");
        // PickedAsync is given the key's name, here "Return" and later "Tab".
        await picker.PickedAsync("Return");
        await Task.Delay(400);
        await shot("group-mention-picked");

        // a fresh round for the rest of the walk
        await picker.ClearAsync();
        // Esc and Tab each get their own round, starting from a cleared box with "@Re" typed.
        await picker.TypeAsync("@Re", null);
        await Until(() => page.MentionsOpen ? page : null, "the @ list again", 10);
        if (!page.AutomationKey(VirtualKey.Escape)) throw new InvalidOperationException("the page didn't take Esc with the @ list open");
        await Task.Delay(300);
        // The text and the list's state are captured right after Esc, before "s" is typed, so
        // Escaped can compare the state after Esc with the state after typing.
        var escText = box.Text;
        var openAfterEsc = page.MentionsOpen;
        page.AutomationType("s");
        // This wait does not throw on its own; if the list never reopens within 10 seconds,
        // Escaped decides what that means.
        var openBy = DateTime.UtcNow.AddSeconds(10);
        while (!page.MentionsOpen && DateTime.UtcNow < openBy) await Task.Delay(100);
        if (Taltedex.Core.Shell.GroupMentionsWalkProof.Escaped(escText, openAfterEsc, page.MentionsOpen) is { } escProblem)
            throw new InvalidOperationException(escProblem);
        AppLog.Note("automation", "walk group-mentions: Esc closed the @ list; typing opened it again");
        await picker.ClearAsync();
        await picker.TypeAsync("@Re", null);
        await Until(() => page.MentionsOpen ? page : null, "the @ list for Tab", 10);
        if (!page.AutomationKey(VirtualKey.Tab)) throw new InvalidOperationException("the page didn't take Tab with the @ list open");
        await picker.PickedAsync("Tab");

        // The question is typed after the Tab pick, so the list must already be closed when the
        // line ends.
        await picker.TypeAsync("what's left before launch?", "@research what's left before launch?");
        if (page.MentionsOpen) throw new InvalidOperationException("the @ list shows over a finished tag");
        if (!page.AutomationKey(VirtualKey.Enter)) throw new InvalidOperationException("the page didn't take Return to send");
        // Polls every 250 ms for up to 60 seconds while Addressed still reports a problem or the
        // room is still running. failed holds the result of the last pass.
        var until = DateTime.UtcNow.AddSeconds(60);
        string? failed;
        while (((failed = Taltedex.Core.Shell.GroupMentionsWalkProof.Addressed(picker.ActivityTail(), page.ShownRows())) is not null
               || page.RoomRunning) && DateTime.UtcNow < until) await Task.Delay(250);
        if (failed is not null) throw new InvalidOperationException(failed);
        // A round still running at the deadline fails even when Addressed found nothing wrong.
        if (page.RoomRunning) throw new InvalidOperationException("the round didn't settle");
        // Logs each distinct non-empty second item of the activity tail once, comma-separated.
        AppLog.Note("automation", $"walk group-mentions: the line asked {string.Join(", ", picker.ActivityTail().Where(a => a.Item2.Length > 0).Select(a => a.Item2).Distinct())}");
        await Task.Delay(500);
        await shot("group-mentions");
    }

    /// <summary>
    /// Adds GroupRoomAsync to Automation.NamedWalks under "group-room".
    /// </summary>
    private static void RegisterGroupRoomWalks() => Automation.NamedWalks["group-room"] = GroupRoomAsync;

    /// <summary>A row once it is laid out under the sidebar's tools and has held the same place for two looks.</summary>
    private static async Task<FrameworkElement> LaidOutRowAsync(string id, string what)
    {
        // last holds the previous pass's placement. A row is returned only when two consecutive
        // passes, 150 ms apart, find the same box.
        Taltedex.Core.Shell.WalkProof.Box? last = null;
        var until = DateTime.UtcNow.AddSeconds(10);
        while (DateTime.UtcNow < until)
        {
            Taltedex.Core.Shell.WalkProof.Box? placed = null;
            // A row counts only with nonzero size and while the tools element is also found.
            if (Find(id) is { ActualWidth: > 0, ActualHeight: > 0 } row && Find("shell.tools") is { } tools)
            {
                var at = BoxOf(row);
                var bar = BoxOf(tools);
                // The row's top must be at or below the tools' bottom edge. For example, with the
                // tools at y 0 and 48 tall, a row at y 40 is rejected and one at y 48 is accepted.
                if (at.Y >= bar.Y + bar.Height) placed = at;
                if (placed is not null && placed == last)
                {
                    AppLog.Note("automation", $"walk pointer: {what} laid out at ({at.X:0},{at.Y:0}) {at.Width:0}x{at.Height:0}, under the tools at y {bar.Y + bar.Height:0}");
                    return row;
                }
            }
            // A pass that finds no valid placement resets last to null, so stability must start
            // over from two fresh matching looks.
            last = placed;
            await Task.Delay(150);
        }
        // After 10 seconds a TimeoutException reports the last placement seen, or "none".
        throw new TimeoutException($"waited too long for {what} to be laid out under the sidebar's tools (last {last?.ToString() ?? "none"})");
    }
}
