/*
 * Drives the running app through three scripted UI checks (a chat's Find bar, typing from a chat's
 * transcript into its message box, and the Tasks page's sort and multi-select), throwing
 * InvalidOperationException with a readable reason at the first thing that doesn't hold. Each walk
 * navigates, waits for controls by automation id, tries the real keyboard first and falls back to
 * a mouse click, Invoke or a UI Automation pattern when KeysAsync reports the key had no effect.
 * Screenshots go through the caller's shot callback at set points. MoreMenuAsync, KeyToAsync,
 * RowsAsync and TasksSavedAsync are shared polling helpers with their own deadlines.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Automation.Peers;
using Microsoft.UI.Xaml.Automation.Provider;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Media;
using Taltedex.Core;
using Taltedex.Core.Shell;
using Taltedex.Core.Tasks;
using Taltedex.Core.Transcripts;
using IxdaZo.Features.ChatFind;
using IxdaZo.Pages;
using IxdaZo.Shell;

namespace IxdaZo.Services;

/// <summary>
/// Proof walks for the chat's Find bar, typing into a chat from its transcript, and the Tasks
/// page's sort and Select.
/// </summary>
internal static partial class ProofWalks
{
    /// Open Find in a fixture chat with Ctrl+F, type a word, step its matches with F3, Shift+F3
    /// and Ctrl+Shift+G, then close it with Esc and check nothing of it stays behind.
    private static async Task ChatFindAsync(Func<string, Task> shot)
    {
        if (AppState.Client is null) throw new InvalidOperationException("not signed in");
        Navigator.Go(new ChatDestination("default", "20261005_090000_menus001", "Trip planning", ""));
        // The probe returns null until the fixture chat is loaded with at least six messages, so
        // Until keeps waiting on a half-loaded page.
        var page = await Until(() =>
        {
            var current = ChatPage.Current;
            if (current is null || !current.IsLoaded || current.StoredId != "20261005_090000_menus001" || current.MessageCount < 6)
                return null;
            return current;
        }, "Trip planning's messages");
        await Task.Delay(1000);
        var transcript = (Control)Need(page, "chat.transcript");
        // Captured before Find opens so that, after Esc, the transcript's padding can be compared
        // against its state before Find touched it.
        var originalPadding = transcript.Padding;
        // When the bar is missing, the message names the transcript's logical and visual parents
        // to show where the bar was expected.
        var bar = All([page], "chatfind.bar") ?? throw new InvalidOperationException(
            $"chatfind.bar isn't in the chat (the transcript's parent: {transcript.Parent?.GetType().Name ?? "none"}, visual parent: {VisualTreeHelper.GetParent(transcript)?.GetType().Name ?? "none"})");
        if (bar.Visibility == Visibility.Visible) throw new InvalidOperationException("Find was already open");
        var box = (TextBox)Need(page, "chat.composer");
        // The message box holds the keyboard first, so Ctrl+F is tried from the place a user would
        // normally press it.
        box.Focus(FocusState.Keyboard);
        if (!await KeysAsync(() => Keys.Press(0x46, true), () => bar.Visibility == Visibility.Visible, "Ctrl+F"))
            throw new InvalidOperationException("Ctrl+F didn't open Find (no keys reach the window; it has no other door)");
        var field = (TextBox)Need(page, "chatfind.field");
        await Until(() => FocusedIn() == field ? field : null, "the caret in Find's field");
        // If typed keys don't land, the text is set directly with the caret after the fourth
        // letter, so the count checks still run.
        if (!await KeysAsync(() => Keys.Type("food"), () => field.Text == "food", "typing in Find"))
        {
            field.Text = "food";
            field.SelectionStart = "food".Length;
        }
        var count = (TextBlock)await Until(() => FindIn(page, "chatfind.count"), "chatfind.count");
        // With two matches the count index only toggles: it starts at 1, F3 moves it to 0, F3
        // again back to 1, Shift+F3 to 0, and Ctrl+Shift+G from 0 must come round to 1.
        await Until(() => count.Text == ChatFind.CountText(1, 2, "food", false) ? count : null, "“2 of 2”");
        if (!await KeysAsync(() => Keys.Press(0x72), () => count.Text == ChatFind.CountText(0, 2, "food", false), "F3"))
            throw new InvalidOperationException("F3 left the count at “" + count.Text + "”");
        if (!await KeysAsync(() => Keys.Press(0x72), () => count.Text == ChatFind.CountText(1, 2, "food", false), "F3 again"))
            throw new InvalidOperationException("F3 again left the count at “" + count.Text + "”");
        await shot("chat-find");
        // Runs with the padding captured before Find opened, between the forward and backward
        // steps, while the bar is still open.
        await FindReflowAsync(transcript, originalPadding, bar, field, shot, "chat-find");
        if (!await KeysAsync(() => Keys.Press(0x72, false, false, true), () => count.Text == ChatFind.CountText(0, 2, "food", false), "Shift+F3"))
            throw new InvalidOperationException("Shift+F3 left the count at “" + count.Text + "”");
        if (!await KeysAsync(() => Keys.Press(0x47, true, false, true), () => count.Text == ChatFind.CountText(1, 2, "food", false), "Ctrl+Shift+G"))
            throw new InvalidOperationException("Ctrl+Shift+G left the count at “" + count.Text + "” (no wrap to the newest)");
        if (ChatFindBar.Highlights(transcript) == 0)
            throw new InvalidOperationException("Find is open on two matches and nothing is highlighted");
        if (!await KeysAsync(() => Keys.Press(0x1B), () => bar.Visibility == Visibility.Collapsed, "Esc"))
            throw new InvalidOperationException("Esc didn't close Find");
        if (field.Text.Length > 0) throw new InvalidOperationException("Find kept its words after closing");
        if (!transcript.Padding.Equals(originalPadding))
            throw new InvalidOperationException("Find did not restore the transcript's original padding");
        await Task.Delay(500);
        var focused = FocusedIn();
        // After Esc, the keyboard must be neither on the message box nor anywhere inside Find's
        // field.
        if (focused == box || focused == field || focused != null && Within(focused, field))
            throw new InvalidOperationException("after Esc the keyboard is on " + (focused == box ? "the message box" : "Find's field") + ", not nothing");
        if (focused is TextBox or RichEditBox or PasswordBox)
            throw new InvalidOperationException("after Esc the keyboard is in a text field (" + Id(focused) + ")");
        AppLog.Note("automation", "walk chat-find: after Esc the keyboard is on " + (focused?.GetType().Name ?? "nothing"));
        // Counts Find elements left as tab stops after closing; any count above zero fails the
        // walk.
        var strays = ChatFindBar.StrayRests(page);
        if (strays > 0)
            throw new InvalidOperationException($"after Esc {strays} invisible Find rest element(s) are tab stops without the keyboard");
        var highlights = ChatFindBar.Highlights(transcript);
        if (highlights > 0)
            throw new InvalidOperationException($"{highlights} Find highlights left after Esc");
        await shot("chat-find-closed");
        // An X pressed after closing has to reach the message box as "x" and move the keyboard
        // there; the box is then emptied so later walks start clean.
        if (!await KeysAsync(() => Keys.Press(0x58), () => box.Text == "x" && FocusedIn() == box, "X"))
            throw new InvalidOperationException("after Esc, X left the box reading “" + box.Text + "” and the keyboard on " + (FocusedIn()?.GetType().Name ?? "nothing"));
        box.Text = "";
    }

    /// Put the keyboard on a bot chat's transcript and type H I: the letters have to land in the
    /// message box, with the keyboard moved there.
    private static async Task TypeToChatAsync(Func<string, Task> shot)
    {
        var client = AppState.Client ?? throw new InvalidOperationException("not signed in");
        var bots = await client.BotsAsync();
        // Prefers the first bot not named "default", falls back to the first bot of any name, and
        // throws only when the list is empty.
        var bot = bots.FirstOrDefault(b => b.Name != "default") ?? bots.FirstOrDefault() ?? throw new InvalidOperationException("no bots");
        var storedId = await client.BotChatIdAsync(bot);
        Navigator.Go(new ChatDestination(bot.Name, storedId, bot.DisplayName, ""));
        var page = await Until(() =>
        {
            var current = ChatPage.Current;
            if (current is null || !current.IsLoaded || current.StoredId != storedId || current.MessageCount <= 0)
                return null;
            return current;
        }, "the bot's chat");
        await Task.Delay(1500);
        var box = (TextBox)Need(page, "chat.composer");
        // Leftover text would make the later "hi" comparison fail, so the box is emptied first and
        // that is logged.
        if (box.Text.Length > 0)
        {
            AppLog.Note("automation", "walk type-to-chat: emptied the message box first");
            box.Text = "";
        }
        Keys.Front();
        var transcript = (ListView)Need(page, "chat.transcript");
        // If focusing the list fails, leaves nothing focused, lands outside the transcript or on a
        // text-writing element, focus goes to the last item's container instead; Math.Max keeps
        // the index at 0 for an empty list, and the null-conditional skips a missing container.
        if (!transcript.Focus(FocusState.Keyboard) || FocusedIn() is not { } first || !Within(first, transcript) || Writes(first))
            (transcript.ContainerFromIndex(Math.Max(0, transcript.Items.Count - 1)) as Control)?.Focus(FocusState.Keyboard);
        var onList = await Until(() => FocusedIn() is { } f && Within(f, transcript) ? f : null, "the transcript to have the keyboard");
        if (Writes(onList))
            throw new InvalidOperationException("the transcript's focus is text (" + onList.GetType().Name + "), not the list");
        AppLog.Note("automation", "walk type-to-chat: the keyboard on the transcript's " + onList.GetType().Name);
        if (!await KeysAsync(() => Keys.Press(0x48) && Keys.Press(0x49), () => box.Text == "hi" && FocusedIn() == box, "H I"))
            throw new InvalidOperationException("after H and I the box reads “" + box.Text + "” and the keyboard is on " + (FocusedIn()?.GetType().Name ?? "nothing"));
        await shot("type-to-chat");
        box.Text = "";
    }

    /// Pick the Home list, sort it by Due Date through the More menu's Sort By submenu and check
    /// the sort was saved; then pick two rows in Select with the mouse, check Esc keeps Select
    /// and the picks, end it with Done and check the sort held.
    private static async Task TasksSortSelectAsync(Func<string, Task> shot)
    {
        var client = AppState.Client ?? throw new InvalidOperationException("not signed in");
        var url = client.Session.Address.ToString();
        Navigator.Open("tasks", null);
        var pillId = "tasks.view." + TodoView.List("sec_home").Key;
        var pill = (ToggleButton)await Until(() => Find(pillId), "the Home list's pill");
        pill.Focus(FocusState.Keyboard);
        if (!await KeysAsync(() => Keys.Press(0x20), () => Find(pillId) is ToggleButton b && b.IsChecked == true, "Space on Home"))
        {
            Mouse.Click(pill);
            await Until(() => Find(pillId) is ToggleButton b && b.IsChecked == true ? b : null, "Home picked");
        }
        await RowsAsync(WalkProof.HomeMyOrder, "Home in My Order");
        // A count read from the fixture state before sorting; TasksSortSaved later receives it so
        // the saved-sort verdict is judged against the state as it stood here.
        var mark = WalkProof.RestCount(await StandIn(url, "/__fixture/state"));
        await MoreMenuAsync("tasks.sort.menu");
        // If → doesn't open the Sort By submenu, the submenu item is expanded through its
        // ExpandCollapse pattern instead.
        if (!await KeysAsync(() => Keys.Press(0x27), () => InPopups().Any(e => Id(e) == "tasks.sort.due"), "→ on Sort By"))
            Pattern<IExpandCollapseProvider>(Popped("tasks.sort.menu"), PatternInterface.ExpandCollapse).Expand();
        var due = await Until(
            () => InPopups().FirstOrDefault(e => Id(e) == "tasks.sort.due"), "Due Date");
        // Up to 5 presses of KeyMoves; Enter is tried only when the keyboard actually reached Due
        // Date, and success means the item has left the popups.
        var keyed = await KeyToAsync("tasks.sort.due", KeyMoves, 5);
        if (keyed)
            keyed = await KeysAsync(() => Keys.Press(0x0D), () => InPopups().All(e => Id(e) != "tasks.sort.due"), "Enter on Due Date");
        // Falls back to invoking the Due Date element found above when the keyboard path failed at
        // either step.
        if (!keyed) Invoke(due);
        await RowsAsync(WalkProof.HomeByDue, "Home by Due Date");
        if (await TasksSavedAsync(url, mark) is { } stored) throw new InvalidOperationException(stored);
        await shot("tasks-sorted-due");
        await MoreMenuAsync("tasks.select.start");
        if (!await KeysAsync(() => Keys.Press(0x0D),
            () => Find("tasks.select.done") != null, "Enter on Select Tasks")) Invoke(Popped("tasks.select.start"));
        await Until(() => Find("tasks.select.done"), "Select's bar");
        // The first two rows of the due-date order are the ones picked with the mouse.
        string[] picks = [WalkProof.HomeByDue[0], WalkProof.HomeByDue[1]];
        foreach (var id in picks)
        {
            // Waits for a non-zero laid-out size so the click lands on a row that is actually on
            // screen, then waits for its item status to read "Selected".
            Mouse.Click(await Until(() => Find("tasks.row." + id) is { } r && r.ActualWidth > 0 && r.ActualHeight > 0 ? r : null, id + " laid out"));
            await Until(() => Find("tasks.row." + id) is { } r && AutomationProperties.GetItemStatus(r) == "Selected" ? r : null,
                id + " picked");
        }
        // Row ids are stripped of their "tasks.row." prefix; the comparison below sorts both
        // sides, so the order rows were picked in doesn't matter.
        var selected = Shown(Root).Where(e => Id(e).StartsWith("tasks.row.", StringComparison.Ordinal)
                && AutomationProperties.GetItemStatus(e) == "Selected")
            .Select(e => Id(e)["tasks.row.".Length..]).ToList();
        if (!selected.Order().SequenceEqual(picks.Order())) throw new InvalidOperationException("picked " + string.Join(", ", selected));
        if (Need("tasks.select.mark-done") is not Button markDone || !markDone.IsEnabled)
            throw new InvalidOperationException("Mark Done is greyed with two picked");
        await shot("tasks-select");
        // Esc from the Done button's focus must leave Select running.
        Need("tasks.select.done").Focus(FocusState.Keyboard);
        // Esc gets a fixed 400 ms; Select counts as still running while its Done button is present
        // and the More button is absent.
        Keys.Press(0x1B);
        await Task.Delay(400);
        if (Find("tasks.select.done") is null || Find("tasks.more") is not null)
            throw new InvalidOperationException("Esc ended Select");
        selected = Shown(Root).Where(e => Id(e).StartsWith("tasks.row.", StringComparison.Ordinal)
                && AutomationProperties.GetItemStatus(e) == "Selected")
            .Select(e => Id(e)["tasks.row.".Length..]).ToList();
        if (!selected.Order().SequenceEqual(picks.Order())) throw new InvalidOperationException("after Esc picked " + string.Join(", ", selected));
        if (!await KeysAsync(() => Keys.Press(0x20),
                () => Find("tasks.select.done") is null && Find("tasks.more") is not null,
                "Space on Done"))
            Invoke(Need("tasks.select.done"));
        // Until needs a non-null result, so Root is returned as the token once Done is gone and
        // More is back.
        await Until(() => Find("tasks.select.done") is null && Find("tasks.more") is not null ? Root : null,
            "Done to end Select");
        if (Shown(Root).Any(e => Id(e).StartsWith("tasks.row.", StringComparison.Ordinal)
                && AutomationProperties.GetItemStatus(e) == "Selected"))
            throw new InvalidOperationException("rows stayed picked after Select ended");
        await RowsAsync(WalkProof.HomeByDue, "Home after Select");
        // The held sort is still Due Date.
        if (WalkProof.TasksSortSaved(await StandIn(url, "/__fixture/state"), mark, "due") is { } setting)
            throw new InvalidOperationException(setting);
        await shot("tasks-sort-select");
    }

    /// Open the More button's menu with Enter (or by showing its flyout when the key doesn't),
    /// wait for "id" to show, then walk the keyboard down to it.
    private static async Task MoreMenuAsync(string id)
    {
        // If Enter doesn't bring the item up, the button's flyout is shown directly.
        var more = (Button)Need("tasks.more");
        more.Focus(FocusState.Keyboard);
        if (!await KeysAsync(() => Keys.Press(0x0D), () => InPopups().Any(e => Id(e) == id), "Enter on ⋯"))
            more.Flyout.ShowAt(more);
        await Until(() => InPopups().FirstOrDefault(e => Id(e) == id), id);
        // Not reaching the item is only logged; callers then fall back to Invoke or UI Automation
        // on the item.
        if (!await KeyToAsync(id, KeyMoves, 4)) AppLog.Note("automation", "walk keys: ↓ didn't reach " + id + "; using UI Automation");
    }

    /// Whether the keyboard reaches "id": waits for it, pressing "key" up to "presses" times in
    /// between.
    private static async Task<bool> KeyToAsync(string id, ushort key, int presses)
    {
        // Runs presses + 1 waits and presses the key after each wait except the last; the first
        // wait is 2 s and the rest 10 s each, so with presses = 4 the key is pressed four times
        // and the longest wait is 2 + 4 × 10 = 42 s.
        for (var i = 0; i <= presses; i++)
        {
            var until = DateTime.UtcNow.AddSeconds(i == 0 ? 2 : 10);
            while (DateTime.UtcNow < until)
            {
                // Focus is polled every 100 ms, and a match on any pass returns true at once.
                if (FocusedIn() is { } focused && Id(focused) == id) return true;
                await Task.Delay(100);
            }
            if (i < presses)
            {
                // Keys.Front is called before every press.
                Keys.Front();
                Keys.Press(key);
            }
        }
        return false;
    }

    /// <summary>
    /// Throws with the id when no popup element carries it, so fallbacks fail with a named reason
    /// instead of a null.
    /// </summary>
    private static FrameworkElement Popped(string id) =>
        InPopups().FirstOrDefault(e => Id(e) == id) ?? throw new InvalidOperationException(id + " isn't showing");

    /// Wait up to 15 seconds for the shown task rows to read in the expected order.
    private static async Task RowsAsync(IReadOnlyList<string> expected, string what)
    {
        var until = DateTime.UtcNow.AddSeconds(15);
        while (true)
        {
            // WalkProof.Order returns null when the shown row ids match the expected list,
            // otherwise a message; rows are re-read every 200 ms.
            var wrong = WalkProof.Order(Shown(Root).Select(e => Id(e))
                .Where(id => id.StartsWith("tasks.row.", StringComparison.Ordinal))
                .Select(id => id["tasks.row.".Length..]).ToList(), expected, what);
            if (wrong is null) return;
            // The check runs at least once; its last message is thrown after 15 seconds.
            if (DateTime.UtcNow > until) throw new InvalidOperationException(wrong);
            await Task.Delay(200);
        }
    }

    /// The stand-in's verdict on the saved Due Date sort, read again for up to 10 seconds while
    /// it still disagrees.
    private static async Task<string> TasksSavedAsync(string url, int mark)
    {
        var until = DateTime.UtcNow.AddSeconds(10);
        while (true)
        {
            var wrong = WalkProof.TasksSortSaved(await StandIn(url, "/__fixture/state"), mark, "due");
            // Returns null as soon as the fixture state agrees, or the last disagreement after 10
            // seconds; polls every 250 ms and leaves throwing to the caller.
            if (wrong is null || DateTime.UtcNow > until) return wrong;
            await Task.Delay(250);
        }
    }
}
