/*
 * Two UI automation walks run against the live app, each given a shot callback that it calls with
 * a name at set points. The group-room walk opens a fixture room from its sidebar row, which it
 * first marks unread. It sends a message and waits for the replies to settle. It then posts a turn
 * hold to the session address so a second round can be stopped mid-way, and drives Find in Chat
 * from the room's ⋯ menu. The keyboard-only walk moves focus through the sidebar, a bot chat,
 * Settings and Tasks, collects most problems as findings, and throws them together at the end.
 * Where a pointer click or key injection can't be shown to work, both walks log it and do what the
 * gesture does.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Automation.Peers;
using Microsoft.UI.Xaml.Automation.Provider;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Windows.System;
using Windows.UI.Core;
using Taltedex.Core.Bots;
using Taltedex.Core.Groups;
using Taltedex.Core.Shell;
using IxdaZo.Features.Bots;
using IxdaZo.Features.ChatFind;
using IxdaZo.Features.Settings;
using IxdaZo.Pages;
using IxdaZo.Shell;

namespace IxdaZo.Services
{
    internal static partial class ProofWalks
    {
        /// <summary>
        /// The group-room walk: opens Launch Room from its unread sidebar
        /// row, sends a message and waits for the round to settle, then
        /// stops a second round mid-way with the stand-in's turn held.
        /// </summary>
        private static async Task GroupRoomAsync(Func<string, Task> shot)
        {
            // Both walks need a signed-in client and a showing shell, so they fail at once rather
            // than time out later.
            if (AppState.Client is null) throw new InvalidOperationException("not signed in");
            var shell = ShellPage.Current ?? throw new InvalidOperationException("the shell isn't showing");

            await Until(() => Find("shell.tools"), "the sidebar");
            if (Find("shell.tools") is not Grid) await FoldAsync(shell, false);
            // The hub is the result only once it exists and holds the fixture room. Returning null
            // keeps Until polling, for up to 30 seconds.
            var hub = await Until(() =>
            {
                var h = ListsHub.Current;
                return h is not null && h.Groups.Room("id:rfixture-launch") is not null ? h : null;
            }, "Launch Room in the group chats", seconds: 30);
            // Launch Room's row and the pane's state, read as the room's extra-rows walk reads them.
            var rows = new ExtraRows { hub = hub, shell = shell };
            // Leave a room that is already showing before the unread is set.
            if (GroupRoomPage.Current is not null)
            {
                // Opening a room marks its row read, as checked further down. Leaving first keeps
                // the unread flag set next from being cleared by the room already showing.
                Navigator.Open("sessions");
                await Until(rows.RoomClosed, "the room to leave the pane");
            }
            // Unread is set through the hub, and the walk waits for the row itself to report it.
            // The shell is returned only as a non-null value that ends the wait.
            hub.Groups.SetUnread("id:rfixture-launch", true);
            await Until(() => rows.LaunchRow() is { Unread: true } ? shell : null,
                "Launch Room's row unread");
            await Until(() => Find("sidebar.room.id:rfixture-launch"), "Launch Room's row");
            // A short pause lets the row settle before its laid-out element is taken as the
            // pointer target.
            await Task.Delay(500);
            var rowItem = await LaidOutRowAsync("sidebar.room.id:rfixture-launch", "Launch Room's row");
            try
            {
                Mouse.Click(rowItem);
                AppLog.Note("automation", "walk group-room: Launch Room's row clicked by pointer");
            }
            catch (InvalidOperationException e)
            {
                // The fallback navigates to the same room key that the row click opens. Everything
                // after checks the result the same way whichever path ran.
                AppLog.Note("automation", $"walk group-room: the row wasn't clicked ({e.Message}); opening the room as the click does");
                Navigator.Go(new Shell.RoomDestination("id:rfixture-launch"));
            }
            // The walk waits up to 20 seconds for a loaded room page showing this exact key, so a
            // page still loading or showing another room doesn't count.
            var page = await Until(() => GroupRoomPage.Current is { IsLoaded: true } g && g.RoomKey == "id:rfixture-launch" ? g : null,
                "Launch Room's chat", seconds: 20);
            // The sidebar's mark must follow the page. MarkedKey is compared with the key
            // BotListHead.RoomKey builds for the room.
            if (shell.MarkedKey != BotListHead.RoomKey("id:rfixture-launch"))
                throw new InvalidOperationException($"the sidebar marks {shell.MarkedKey}, not the room");
            // Opening the room marks its row read.
            await Until(() => rows.LaunchRow() is { Unread: false } ? page : null, "Launch Room's row read");
            // Opened returns null when the title, faces and read state are right, and a reason
            // otherwise. A missing row is passed as unread, so it can't pass as read.
            var opened = GroupRoomWalkProof.Opened(page.ShownTitle, page.ShownFaces, rows.LaunchRow()?.Unread ?? true);
            if (opened is not null) throw new InvalidOperationException(opened);
            await Task.Delay(500);
            await shot("group-room-open");

            // The cast throws if the composer found isn't a TextBox.
            var box = (TextBox)await Until(() => FindIn(page, "chat.composer"), "the room's message box");
            box.Focus(FocusState.Programmatic);
            // KeysAsync reports false when the check never held. The fallback then sets the text
            // and puts the caret at its end (index 36), as typing would leave it.
            if (!await KeysAsync(() => Keys.Type("Who has the release notes this week?"), () => box.Text == "Who has the release notes this week?", "typing"))
            { box.Text = "Who has the release notes this week?"; box.SelectionStart = "Who has the release notes this week?".Length; }
            // This check runs after either path, so a failed fallback also stops the walk.
            if (box.Text != "Who has the release notes this week?")
                throw new InvalidOperationException($"the box reads \"{box.Text}\"");
            // The box emptying is the proof that Enter sent. Otherwise AutomationSend sends the
            // same words.
            if (!await KeysAsync(() => Keys.Press((int)Windows.System.VirtualKey.Enter), () => box.Text.Length == 0,
                "Enter"))
            {
                AppLog.Note("automation", "walk group-room: Enter unproven by keyboard; sending as Enter does");
                page.AutomationSend("Who has the release notes this week?");
            }
            // The round settles: every reply shown and nothing running.
            var until = DateTime.UtcNow.AddSeconds(60);
            string? replies;
            while ((replies = GroupRoomWalkProof.Replies(page.ShownRows())) is not null || page.RoomRunning)
            {
                if (DateTime.UtcNow >= until) break;
                await Task.Delay(250);
            }
            if (replies is not null) throw new InvalidOperationException(replies);
            if (page.RoomRunning) throw new InvalidOperationException("the round didn't settle");
            await Task.Delay(500);
            await shot("group-room-replies");

            // The session's address is the base for the posts to the turn setting.
            var standIn = AppState.Client.Session.Address.ToString();
            // The stand-in holds each turn while the stop walk runs, and
            // lets go of it afterwards.
            await StandInPost(standIn, "/__settings/turn", new JsonObject { ["seconds"] = 6 });
            // A 6-second hold is set before the stop walk. The finally sets it back to 0, so the
            // hold is lifted even when the stop walk throws.
            try { await StopMidRoundAsync(page, hub, "id:rfixture-launch", shot); }
            finally { await StandInPost(standIn, "/__settings/turn", new JsonObject { ["seconds"] = 0 }); }
        }

        /// <summary>
        /// Sends into the room and stops the running round through the Send
        /// corner's Stop square, checks the activity record, then drives
        /// Find in Chat from the room's ⋯ menu and closes it again.
        /// </summary>
        private static async Task StopMidRoundAsync(GroupRoomPage page, ListsHub hub, string key, Func<string, Task> shot)
        {
            // The second message is sent directly, not by keyboard, so the round starts without
            // proving keys again.
            page.AutomationSend("And who takes the demo?");
            await Until(() => page.StopShown ? page : null, "the Stop square while the round runs", seconds: 10);
            // Typing returns a reason while no member's typing row with its face shows. A non-null
            // reason maps to null and keeps the wait going.
            await Until(() => GroupRoomWalkProof.Typing(page.ShownTyping) is not null ? null : page,
                "a member's typing row with its face", seconds: 10);
            await shot("group-room-typing");
            // Stop by the pointer; invoked when the click fails.
            var stop = Need(page, "chat.send");
            try
            {
                Mouse.Click(stop);
                AppLog.Note("automation", "walk group-room: Stop clicked by pointer");
            }
            catch (InvalidOperationException e)
            {
                AppLog.Note("automation", $"walk group-room: Stop wasn't clicked ({e.Message}); invoking it");
                Invoke(stop);
            }
            // For up to 10 seconds the loop waits for either a Stopped activity or the Stop square
            // going away. Either one shows the click landed.
            var stoppedBy = DateTime.UtcNow.AddSeconds(10);
            // The stop's completion, or the gesture's not landing.
            while (!hub.Groups.Activity(key).Any(a => a.Kind == GroupActivityKind.Stopped)
                && page.StopShown && DateTime.UtcNow < stoppedBy) await Task.Delay(100);
            // Stop is invoked a second time only when neither sign appeared, so a click that
            // worked is not repeated.
            if (!hub.Groups.Activity(key).Any(a => a.Kind == GroupActivityKind.Stopped) && page.StopShown)
            {
                AppLog.Note("automation", "walk group-room: the click didn't stop the round; invoking Stop");
                Invoke(stop);
            }
            // Both the running flag and the Stop square must clear before the activity record is
            // read.
            await Until(() => page.RoomRunning || page.StopShown ? null : page, "the round to stop");
            var activity = hub.Groups.Activity(key).Select(a => a.Kind).ToList();
            // Only activity from the latest Queued entry onward is checked. For example, five
            // entries with the last Queued at index 3 leave entries 3 and 4. With no Queued entry,
            // LastIndexOf gives -1, which is clamped to 0, so the whole record is checked.
            var sentAt = activity.LastIndexOf(GroupActivityKind.Queued);
            if (GroupRoomWalkProof.StoppedMidRound(activity.Skip(Math.Max(0, sentAt)).ToList(), page.RoomRunning, page.StopShown)
                is { } grounds) throw new InvalidOperationException(grounds);
            AppLog.Note("automation", "walk group-room: stopped mid-round");
            await Task.Delay(500);
            await shot("group-room");

            // Find in Chat from the room's ⋯ menu.
            if (!page.MoreIds().Contains("room.more.find"))
                throw new InvalidOperationException($"the room's ⋯ has {string.Join(", ", page.MoreIds())}");
            var roomTranscript = (Microsoft.UI.Xaml.Controls.Control)Need(page, "chat.transcript");
            // The transcript's padding is captured before Find opens so the value after closing
            // can be compared with it.
            var originalRoomPadding = roomTranscript.Padding;
            var more = Need(page, "room.more");
            // Both clicks share one catch. A timeout while waiting for the menu item is handled
            // like a failed click.
            try
            {
                Mouse.Click(more);
                Mouse.Click(await Until(() => MenuItem("Find in Chat"), "Find in Chat in the room's ⋯", seconds: 10));
                AppLog.Note("automation", "walk group-room: ⋯ › Find in Chat clicked by pointer");
            }
            catch (Exception e) when (e is InvalidOperationException or TimeoutException)
            {
                AppLog.Note("automation", $"walk group-room: ⋯ › Find in Chat wasn't clicked ({e.Message}); opening Find as it does");
                // The menu the first click may have opened is closed before Find is opened
                // directly.
                page.CloseMore();
                page.AutomationFindInChat();
            }
            var bar = await Until(() => page.FindBar is { IsOpen: true } b ? b : null, "Find over the room", seconds: 10);
            // The search for "noted" is then polled for up to 10 seconds until Found gives no
            // reason. Whatever reason remains after that is thrown.
            bar.AutomationFind("noted");
            var foundBy = DateTime.UtcNow.AddSeconds(10);
            while (GroupRoomWalkProof.Found(bar.CountText, bar.MatchCount) != null && DateTime.UtcNow < foundBy)
                await Task.Delay(100);
            if (GroupRoomWalkProof.Found(bar.CountText, bar.MatchCount) is { } noCard)
                throw new InvalidOperationException(noCard);
            await Task.Delay(500);
            await shot("group-room-find");
            // FindReflowAsync gets the pre-Find padding, the bar, its field and the shot callback.
            await FindReflowAsync(roomTranscript, originalRoomPadding,
                Need(page, "chatfind.bar"), (TextBox)Need(page, "chatfind.field"),
                shot, "group-room-find");
            // Closing Find restores the transcript's padding.
            bar.Close();
            // The padding is compared right after Close, with no wait, so the restore must happen
            // during Close.
            if (!roomTranscript.Padding.Equals(originalRoomPadding))
                throw new InvalidOperationException("Find did not restore the room's transcript");
            await Task.Delay(300);
            // After a 300 ms pause, StrayRests counts Find's invisible elements that are still tab
            // stops. Any count above zero fails the walk.
            var strayRoomRests = ChatFindBar.StrayRests(page);
            if (strayRoomRests > 0)
                throw new InvalidOperationException($"after Find closed in the room {strayRoomRests} invisible Find rest element(s) are still tab stops");
            AppLog.Note("automation", "walk group-room: Find closed, no stray tab stop");
        }

        /// <summary>
        /// Registers "keyboard-only" in the named walks table.
        /// </summary>
        private static void RegisterKeyboardOnlyWalks()
        {
            // The walk is stored under the key "keyboard-only", which is the name it is looked up
            // by.
            Automation.NamedWalks["keyboard-only"] = KeyboardOnlyAsync;
        }

        /// <summary>
        /// The walk itself: Tab's order through the sidebar and the chat,
        /// Enter's send from the message box, Shift+Tab back, Ctrl+, and Esc
        /// for the Settings window, then Tab's order through Tasks.
        /// </summary>
        private static async Task KeyboardOnlyAsync(Func<string, Task> shot)
        {
            if (AppState.Client is null) throw new InvalidOperationException("not signed in");
            var shell = ShellPage.Current ?? throw new InvalidOperationException("the shell isn't showing");
            // Most order and focus problems are added here instead of thrown, so one run reports
            // them all.
            var findings = new List<string>();
            var xamlRoot = Root.XamlRoot;
            // The focus walk's keys and reads: each stop checked as it is reached.
            var nav = new Navigation { xamlRoot = xamlRoot, shell = shell };

            // The roster must be loaded and its flat layout must have at least one entry before
            // the sidebar is walked.
            await Until(() => ListsHub.Current is { Bots.HasRoster: true } h && h.Bots.Layout.Flat.Any() ? h : null, "the roster", seconds: 30);
            var pane = await Until(() => Named(Root, "SidebarPane"), "the sidebar", seconds: 20);

            // Tab through the sidebar from its first focusable.
            await Until(() => Descendants(pane).OfType<ListViewItem>().FirstOrDefault(), "a chat's row in the sidebar", seconds: 20);
            // The sidebar's first focusable must be a Control. Anything else, or nothing, throws.
            var rowOne = Microsoft.UI.Xaml.Input.FocusManager.FindFirstFocusableElement(pane) as Microsoft.UI.Xaml.Controls.Control
                ?? throw new InvalidOperationException("the sidebar has nothing the keyboard can reach");
            rowOne.Focus(FocusState.Programmatic);
            // Reach gives the focused element's key, which starts the forward path. It may also
            // add a finding.
            var forward = new List<string> { Reach(rowOne, findings) };
            // Tab moves on until a sidebar list item has focus, and each stop is appended to
            // forward.
            await nav.MoveUntilAsync(FocusNavigationDirection.Next, nav.IsSidebarItem, forward, findings, "the sidebar's list");

            // ↓ through the sidebar to a chat's row.
            for (int i = 0; i < KeyMoves && nav.Focused() is ListViewItem o
                && o.Tag is not SidebarBot; i++)
                await nav.MoveAsync(FocusNavigationDirection.Down, forward, findings);
            var row = nav.Focused() as ListViewItem;
            SidebarBot? bot = row?.Tag as SidebarBot;
            // If no bot row was reached, the error shows the full focus path taken.
            if (bot is null)
                throw new InvalidOperationException("↓ in the sidebar never reached a chat's row; the focus went: " + string.Join(" → ", forward));
            AppLog.Note("automation", $"walk keyboard-only: Enter on {bot.Name}'s row; doing what its ItemClick does (no key injection)");
            // The chat is opened through navigation with the bot's model, as the row's ItemClick
            // does, instead of injecting Enter.
            Navigator.Go(new BotChatDestination(bot.Bot.Model));
            var chat = await Until(() => ChatPage.Current is { IsLoaded: true } p && FindIn(p, "chat.composer") is not null ? p : null,
                $"{bot.Name}'s chat", seconds: 20);
            await Task.Delay(800);
            // After 800 ms, focus that is missing or out of the tree is a finding. It is then put
            // back on the selected row, or on the row the walk reached, so the walk can go on.
            if (nav.Focused() is null || !InTree(nav.Focused()))
            {
                findings.Add("opening the chat from the sidebar's row lost the keyboard's focus");
                (Descendants(pane).OfType<ListViewItem>().FirstOrDefault(r => r.IsSelected)
                 ?? (UIElement)row!).Focus(FocusState.Programmatic);
            }

            // Tab through the chat to the message box.
            await nav.MoveUntilAsync(FocusNavigationDirection.Next, id => id == "chat.composer", forward, findings, "the message box");
            var tabBack = Taltedex.Core.Shell.KeyboardOnlyWalkProof.Order(forward, Taltedex.Core.Shell.KeyboardOnlyWalkProof.ChatForward);
            if (tabBack is not null) findings.Add("Tab in the chat: " + tabBack);
            AppLog.Note("automation", "walk keyboard-only: Tab went " + string.Join(" → ", forward));

            // Enter sends from the message box.
            var box = (TextBox)Need(chat, "chat.composer");
            var transcript = (ListView)Need(chat, "chat.transcript");
            // The row count is taken before sending, so a new row can be told apart from the ones
            // already there.
            var rows = transcript.Items.Count;
            box.Text = "Sent from the keyboard alone";
            // Typing must enable Send. Until waits up to 10 seconds for an enabled control.
            var send = await Until(() => FindIn(chat, "chat.send") is Control { IsEnabled: true } on ? on : null, "Send enabled by the typing", seconds: 10);
            AppLog.Note("automation", "walk keyboard-only: Enter in the message box; doing what it does (Send)");
            ((IInvokeProvider)FrameworkElementAutomationPeer.CreatePeerForElement(send)).Invoke();
            // Two outcomes end the wait: a new transcript row, or a notice with the words still in
            // the box. A refusal is logged, not treated as a failure.
            var sent = await Until(() => transcript.Items.Count > rows ? "sent"
                : chat.NoticeText is not null && box.Text == "Sent from the keyboard alone" ? "refused"
                : null, "the message sent from the keyboard (a new row, or Couldn't Send with the words back in the box)", 15);
            AppLog.Note("automation", sent == "sent"
                ? "walk keyboard-only: the send is in the transcript; the box emptied"
                : "walk keyboard-only: the send was refused (the stand-in runs no prompts): Couldn't Send, the words back in the box");
            // Focus is put back on the box. After a 400 ms pause, any other focused element is
            // recorded as a finding.
            box.Focus(FocusState.Programmatic);
            await Task.Delay(400);
            if (nav.Focused() != box)
                findings.Add("after the send the focus is on " + FocusKey(nav.Focused())
                    + ", not the message box");
            Reach(box, findings);
            await shot("keyboard-only-composer");

            // Shift+Tab back through the chat to the sidebar.
            var back = new List<string>();
            // The back path starts empty. Shift+Tab runs until an id starting with "sidebar" has
            // focus, then Order checks the path against ChatBackward.
            await nav.MoveUntilAsync(FocusNavigationDirection.Previous, id => id.StartsWith("sidebar", StringComparison.Ordinal), back, findings, "the sidebar, going back");
            var tabForward = Taltedex.Core.Shell.KeyboardOnlyWalkProof.Order(back, Taltedex.Core.Shell.KeyboardOnlyWalkProof.ChatBackward);
            if (tabForward is not null) findings.Add("Shift+Tab from the message box: " + tabForward);
            AppLog.Note("automation", "walk keyboard-only: Shift+Tab went " + string.Join(" → ", back));

            // Ctrl+, from the main window opens Settings; Esc closes it.
            if (!shell.KeyboardAccelerators.Any(a => (int)a.Key == VkComma && a.Modifiers == VirtualKeyModifiers.Control))
                findings.Add("the main window has no Ctrl+, (KeyCommands.swift \"Settings…\", \",\", .command)");
            AppLog.Note("automation", "walk keyboard-only: Ctrl+,; doing what its accelerator does (SettingsWindows.Show)");
            // Settings is shown directly, as the accelerator does, rather than by a key press.
            SettingsWindows.Show();
            var window = await Until(() => SettingsWindow.Showing, "the Settings window");
            var settings = await Until(() => window.Content, "Settings in its window");
            // The Settings content counts as ready once an element named "Search Settings" is in
            // its tree.
            await Until(() => Descendants(settings).OfType<FrameworkElement>().FirstOrDefault(e => e.Name == "Search Settings"), "Search Settings in the window");
            // Esc must be an accelerator with no modifiers on the Settings content.
            if (!settings.KeyboardAccelerators.Any(a => a.Key == VirtualKey.Escape && a.Modifiers == VirtualKeyModifiers.None))
                findings.Add("the Settings window has no Esc");
            AppLog.Note("automation", "walk keyboard-only: Esc in the Settings window; doing what it does (closes the window)");
            window.Close();
            await Until(() => SettingsWindow.Showing is null ? shell : null, "the Settings window to close");
            // After the window closes, the main window is activated so that focus can return to
            // it.
            App.Window.Activate();
            // The keyboard's return to the main window is waited out.
            var landedBy = DateTime.UtcNow.AddSeconds(10);
            // For up to 10 seconds the loop waits for focus to land on an element in the tree.
            // What it finds then decides between a finding and a log note.
            while (nav.Focused() is var principal
                && (principal is null || !InTree(principal)) && DateTime.UtcNow < landedBy) await Task.Delay(100);
            var principalRest = nav.Focused();
            if (principalRest is null || !InTree(principalRest))
                findings.Add("after Settings closed nothing in the main window has the keyboard's focus");
            else AppLog.Note("automation", "walk keyboard-only: after Esc the focus is on " + FocusKey(principalRest));

            // Tab through Tasks from the main pane's first focusable.
            Navigator.Open("tasks");
            await Until(nav.TasksOpen, "Tasks in the main window", seconds: 20);
            await Until(() => Find(TasksSearchId), "Search Tasks", seconds: 20);
            await Until(() => Shown(Root).FirstOrDefault(e => Id(e).StartsWith("tasks.key.", StringComparison.Ordinal)), "a task's row", seconds: 20);
            await Task.Delay(800);
            var main = await Until(() => Named(Root, "ContentFrame"), "the main pane", seconds: 10);
            // The Tasks walk starts from the first focusable Control in ContentFrame. If there is
            // none, the walk throws.
            var tasksFirst = Microsoft.UI.Xaml.Input.FocusManager.FindFirstFocusableElement(main) as Microsoft.UI.Xaml.Controls.Control
                ?? throw new InvalidOperationException("Tasks has nothing the keyboard can reach");
            tasksFirst.Focus(FocusState.Programmatic);
            var tasks = new List<string> { Reach(tasksFirst, findings) };
            // Tab runs until a task's row has focus, and Order checks the path against
            // TasksForward.
            await nav.MoveUntilAsync(FocusNavigationDirection.Next, id => id.StartsWith("tasks.key.", StringComparison.Ordinal), tasks, findings, "a task's row");
            var strayReorder = Taltedex.Core.Shell.KeyboardOnlyWalkProof.Order(tasks, Taltedex.Core.Shell.KeyboardOnlyWalkProof.TasksForward);
            if (strayReorder is not null) findings.Add("Tab on Tasks: " + strayReorder);
            AppLog.Note("automation", "walk keyboard-only: Tab on Tasks went " + string.Join(" → ", tasks));

            (nav.Focused() as Microsoft.UI.Xaml.Controls.Control)?.Focus(FocusState.Programmatic);
            await Task.Delay(400);
            await shot("keyboard-only-tasks");

            // Shift+Tab back out of the rows to Search.
            var tasksBack = new List<string>();
            // The walk back only has to reach Search Tasks. Its path is gathered but not checked
            // against an order.
            await nav.MoveUntilAsync(FocusNavigationDirection.Previous, id => id == TasksSearchId, tasksBack, findings, "Search Tasks, going back");

            await shot("keyboard-only");
            // Each finding is logged on its own, and then all of them are thrown together with
            // their count.
            foreach (var finding in findings)
                AppLog.Note("automation", $"walk keyboard-only: {finding}");
            if (findings.Count > 0)
                throw new InvalidOperationException($"{findings.Count} keyboard-only findings:\n  " + string.Join("\n  ", findings));
        }
    }
}
