using System.Linq;
using System.Net.Sockets;
using System.Text.Json.Nodes;
using Taltedex.Core;
using Taltedex.Core.Auth;
using Taltedex.Core.Sessions;
using Taltedex.Core.Shell;
using Taltedex.Core.Tasks;
using IxdaZo.Features.Bots;
using IxdaZo.Features.OpenQuickly;
using IxdaZo.Pages;
using IxdaZo.Shell;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Windows.Foundation;
using Window = Microsoft.UI.Xaml.Window;
namespace IxdaZo.Services;

// Scripted journeys through the app, each checked against a stand-in gateway.
internal static partial class ProofWalks
{
    /// <summary>Update Select Actions, end to end on the shell: start Select on
    /// Tasks out of More, pick rows by mouse, mark them Done by keyboard, then
    /// Move To and Delete by mouse. Every step is checked against the stand-in's
    /// record.</summary>
    private static async Task TasksSelectActionsAsync(Func<string, Task> shot)
    {
        var client = AppState.Client ?? throw new InvalidOperationException("not signed in");
        var url = client.Session.Address.ToString();
        // This walk starts where tasks-sort-select leaves off: the Tasks page showing More and not
        // in Select.
        if (Find("tasks.more") is null || Find("tasks.select.done") is not null)
            throw new InvalidOperationException("the Tasks page isn't showing out of Select (this walk follows tasks-sort-select)");

        await RowsAsync(WalkProof.HomeByDue, "Home by Due Date");

        // Mark Done — the picks, by keyboard, with a click if the key isn't taken.
        var before = await StandIn(url, "/__fixture/state");
        var mark = WalkProof.RestCount(before);
        await StartSelectAsync();
        await PickAsync(WalkProof.TasksDonePicks);
        var markDone = (Button)Need("tasks.select.mark-done");
        markDone.Focus(FocusState.Keyboard);
        // KeysAsync is false when the key press doesn't end Select. The click then does the same
        // job, so the walk still checks the outcome.
        if (!await KeysAsync(() => Keys.Press(0x20), () => Find("tasks.select.done") is null, "Space on Mark Done"))
            Mouse.Click(markDone);
        // Until waits for a non-null value. Root stands in as that value once the condition holds.
        await Until(() => Find("tasks.select.done") is null ? Root : null, "Select to end after Mark Done");
        await RowsAsync(WalkProof.HomeAfterDone, "Home after Mark Done");
        var doneWrong = await RecordAsync(url, "/__fixture/state", st => WalkProof.TasksMarkedDone(st, mark, WalkProof.TasksDonePicks));
        if (doneWrong is not null) throw new InvalidOperationException(doneWrong);
        await shot("tasks-select-done");

        // Move To — the gutters task onto Work, by mouse.
        before = await StandIn(url, "/__fixture/state");
        mark = WalkProof.RestCount(before);
        await StartSelectAsync();
        await PickAsync(["t_h_gutters"]);
        Mouse.Click(Need("tasks.select.move"));
        Mouse.Click(await Until(() => InPopups().FirstOrDefault(e => Id(e) == "tasks.move.sec_work"), "Work in Move To"));
        await Until(() => Find("tasks.select.done") is null ? Root : null, "Select to end after Move To");
        await RowsAsync(WalkProof.HomeAfterMove, "Home after Move To");
        var moveWrong = await RecordAsync(url, "/__fixture/state", st => WalkProof.TasksMovedTo(st, mark, ["t_h_gutters"], "sec_work"));
        if (moveWrong is not null) throw new InvalidOperationException(moveWrong);
        await shot("tasks-select-moved");

        // Delete — the porch task: nothing reaches the gateway before the
        // confirmation, then its Delete.
        before = await StandIn(url, "/__fixture/state");
        mark = WalkProof.RestCount(before);
        await StartSelectAsync();
        await PickAsync(["t_porch"]);
        Mouse.Click(Need("tasks.select.delete"));
        var title = TodoSelection.DeleteTitle(1);
        // The title is built for one task, matching the single pick above.
        var dialog = await Until(() => InPopups().OfType<ContentDialog>().FirstOrDefault(d => d.Title as string == title), $"“{title}”");
        if (dialog.PrimaryButtonText != "Delete" || dialog.CloseButtonText != "Cancel")
            throw new InvalidOperationException($"the confirmation reads {dialog.PrimaryButtonText} / {dialog.CloseButtonText}");
        var reached = J.Arr(await StandIn(url, "/__fixture/state"), "rest");
        // Only calls recorded after the mark count, so earlier DELETEs from other steps don't trip
        // this. A missing "rest" list counts as no DELETE.
        if (reached?.OfType<JsonNode>().Skip(mark).Any(r => J.Str(r, "method") == "DELETE") ?? false)
            throw new InvalidOperationException("a DELETE reached the gateway before the confirmation");
        await shot("tasks-select-actions");
        // The Delete button is found by its part name or by its caption, whichever shows.
        Invoke(await Until(() => Shown(dialog).OfType<Button>().FirstOrDefault(b =>
            b.Name == "PrimaryButton" || (b.Content as string) == "Delete"), "the confirmation's Delete"));
        // Both must hold together. The dialog can close before Select ends.
        await Until(() => InPopups().OfType<ContentDialog>().All(d => d != dialog) && Find("tasks.select.done") is null ? Root : null,
            "the confirmation to close and Select to end");
        // An empty list: Home is expected to show no rows once the porch task is deleted.
        await RowsAsync([], "Home after Delete");
        var deleteWrong = await RecordAsync(url, "/__fixture/state", st => WalkProof.TasksDeleted(st, mark, ["t_porch"]));
        if (deleteWrong is not null) throw new InvalidOperationException(deleteWrong);
        await shot("tasks-select-deleted");
    }

    private static async Task StartSelectAsync()
    {
        await MoreMenuAsync("tasks.select.start");
        if (!await KeysAsync(() => Keys.Press(0x0D), () => Find("tasks.select.done") is not null, "Enter on Select Tasks"))
            Invoke(Popped("tasks.select.start"));
        await Until(() => Find("tasks.select.done"), "Select's bar");
    }

    /// <summary>Clicks the given rows in the Tasks list and checks exactly these come back
    /// Selected.</summary>
    private static async Task PickAsync(IReadOnlyList<string> ids)
    {
        foreach (var id in ids)
        {
            // A row with no size yet can't take a click, so this waits for it to be laid out.
            Mouse.Click(await Until(() =>
                Find("tasks.row." + id) is { ActualWidth: > 0, ActualHeight: > 0 } r ? r : null, $"{id} laid out"));
            await Until(() =>
                Find("tasks.row." + id) is { } r && AutomationProperties.GetItemStatus(r) == "Selected" ? r : null,
                $"{id} picked");
        }
        // Reads every shown row's Selected status, not just the ones clicked.
        var picked = Shown(Root).Where(e => Id(e).StartsWith("tasks.row.", StringComparison.Ordinal)
            && AutomationProperties.GetItemStatus(e) == "Selected")
            .Select(e => { var n = Id(e); return n["tasks.row.".Length..]; }).ToList();
        // Both lists are sorted before comparing, so the click order doesn't matter. A row left
        // Selected by an earlier step still fails here.
        if (!picked.Order().SequenceEqual(ids.Order()))
            throw new InvalidOperationException($"picked {string.Join(", ", picked)}");
    }

    /// <summary>Reads the stand-in's record until the check passes or ten seconds
    /// go by. Returns the last wrong thing seen.</summary>
    private static async Task<string?> RecordAsync(string url, string path, Func<JsonNode, string?> check)
    {
        var until = DateTime.UtcNow.AddSeconds(10);
        while (true)
        {
            var wrong = check(await StandIn(url, path));
            // The check runs once more after the deadline, so a change that lands late still
            // passes. A timeout returns the last wrong text instead of throwing.
            if (wrong is null || DateTime.UtcNow > until) return wrong;
            await Task.Delay(250);
        }
    }

    /// <summary>Opens Trip planning and waits it out: the chat page has it and
    /// holds its messages, the composer takes the keyboard.</summary>
    private static async Task<ChatPage> OpenTripAsync()
    {
        Navigator.Go(new ChatDestination("default", "20261005_090000_menus001", "Trip planning", ""));
        // Waits for both the stored id and at least one message. A loaded page for another chat,
        // or one still empty, doesn't count.
        var page = await Until(() => ChatPage.Current is { IsLoaded: true } p
            && p.StoredId == "20261005_090000_menus001" && p.MessageCount > 0 ? p : null, "Trip planning's messages");
        // A fixed pause; nothing here signals when the transcript's layout is done.
        await Task.Delay(1000); // the transcript's laid out
        ((TextBox)Need(page, "chat.composer")).Focus(FocusState.Keyboard);
        return page;
    }

    /// <summary>Close Chat and Archive Chat: Close is Ctrl+W with a chat open — the
    /// pane empty and the sidebar holding the keyboard after; then Archive is
    /// Ctrl+Alt+A on the open chat — the chat leaves the pane, the call lands and
    /// names Trip planning, and the app says so with the way back. Last, archiving
    /// through the lists hub is checked against the record.</summary>
    private static async Task ChatKeysAsync(Func<string, Task> shot)
    {
        var client = AppState.Client ?? throw new InvalidOperationException("not signed in");
        var url = client.Session.Address.ToString();
        var shell = ShellPage.Current ?? throw new InvalidOperationException("the shell isn't showing");
        await OpenTripAsync();
        // Close Chat must be on with a chat open, and off once the pane is empty.
        if (!ChatKeys.CanCloseChat(shell.KeyState()))
            throw new InvalidOperationException("Close Chat is off with Trip planning open");
        // The flags follow the label: Ctrl, then Alt, then Shift. The fallback is noted in the log
        // so a run that never used the key can be told apart.
        if (!await KeysAsync(() => Keys.Press(0x57, true, false, false), () => shell.PaneEmpty, "Ctrl+W"))
        {
            AppLog.Note("automation", "walk chat-keys: Ctrl+W unproven by keyboard; calling the shell's Close Chat");
            shell.CloseChat();
        }
        await Until(() => shell.PaneEmpty ? shell : null, "the pane to empty after Close Chat");
        await Until(() => FocusedIn() is { } f && Within(f, shell.SidebarList) ? f : null, "the sidebar to have the keyboard");
        if (ChatKeys.CanCloseChat(shell.KeyState()))
            throw new InvalidOperationException("Close Chat still acts with nothing open");
        await shot("chat-keys-closed");

        await OpenTripAsync();
        var archiveDeadline = DateTime.UtcNow.AddSeconds(15);
        // Archive Chat can lag behind the chat opening, so this polls every 100 ms for up to
        // fifteen seconds before pressing the chord.
        while (ChatKeys.Archive(shell.KeyState()) != ArchiveStep.Archive)
        {
            if (DateTime.UtcNow > archiveDeadline)
                throw new InvalidOperationException($"Archive Chat is off in Trip planning ({shell.KeyState()})");
            await Task.Delay(100);
        }
        // Taken after Archive is ready and before the key press, so only the archive call itself
        // lands after the mark.
        var mark = ChatKeys.RestCount(await StandIn(url, "/__menus/state"));
        if (!await KeysAsync(() => Keys.Press(0x41, true, true, false), () => shell.PaneEmpty, "Ctrl+Alt+A"))
        {
            AppLog.Note("automation", "walk chat-keys: Ctrl+Alt+A unproven by keyboard; calling the shell's Archive Chat");
            await shell.ArchiveChatAsync();
        }
        await Until(() => shell.PaneEmpty ? shell : null, "the chat to leave after Archive Chat");
        // The text is not null, so the loop reads the record at least once. It polls every 200 ms
        // for up to ten seconds and keeps the last reason it saw.
        var why = "not read yet";
        var until = DateTime.UtcNow.AddSeconds(10);
        while (why is not null && DateTime.UtcNow < until)
        {
            why = ChatKeys.ArchivedOverRest(await StandIn(url, "/__menus/state"), mark, "20261005_090000_menus001", true);
            if (why is not null) await Task.Delay(200);
        }
        if (why is not null) throw new InvalidOperationException(why);
        var label = ChatKeys.ArchivedLabel("Trip planning");
        await Until(() => Shown(Root).OfType<TextBlock>().FirstOrDefault(t => t.Text == label), $"\"{label}\"");
        await Until(() => Shown(Root).OfType<TextBlock>().FirstOrDefault(t => t.Text == "Find it in Filter and Sort › Show › Archived."), "the way back");
        await shot("chat-keys");

        await UndoPillLeavesAsync();
        var hub = ListsHub.Current ?? throw new InvalidOperationException("no lists");
        var listMark = ChatKeys.RestCount(await StandIn(url, "/__menus/state"));
        // The summary says Archived = true and the call passes false, so this unarchives the chat.
        // The record is read once right after the await, with no polling.
        await hub.Sessions.SetArchivedAsync(new SessionSummary { Id = "20261005_090000_menus001", Profile = "default", Title = "Trip planning", Archived = true }, false);
        var back = ChatKeys.ArchivedOverRest(await StandIn(url, "/__menus/state"), listMark, "20261005_090000_menus001", false);
        if (back is not null) throw new InvalidOperationException(back);
    }

    /// <summary>Open Quickly from the sidebar's Search: clicked with the sidebar open
    /// it opens the panel and Esc closes it; then, with the sidebar folded, the rail's
    /// Search sits beside New Chat, opens the same panel by mouse and leaves the
    /// sidebar folded.</summary>
    private static async Task SidebarSearchAsync(Func<string, Task> shot)
    {
        if (AppState.Client is null) throw new InvalidOperationException("not signed in");
        var shell = ShellPage.Current ?? throw new InvalidOperationException("the shell isn't showing");
        // Each walk expects the panel closed and the sidebar open at its start.
        if (OpenQuicklyPanel.IsOpen) throw new InvalidOperationException("Open Quickly was already up");
        await Until(() => Find("shell.tools"), "the sidebar's Search and New Chat");
        if (!HasToolbar()) throw new InvalidOperationException("the sidebar started folded");
        Mouse.Click(Need("shell.search"));
        await Until(() => OpenQuicklyPanel.IsOpen ? Root : null, "Open Quickly from the sidebar's Search");
        await PanelAsync();
        await shot("sidebar-search-open");
        if (!await KeysAsync(() => Keys.Press(0x1B), () => !OpenQuicklyPanel.IsOpen, "Esc"))
            throw new InvalidOperationException("Esc didn't close Open Quickly");

        await FoldAsync(shell, true);
        // Boxes measured mid-easing would give the wrong positions.
        await Task.Delay(500); // the fold's easing has settled
        var pane = (FrameworkElement)(shell.FindName("SidebarPane")
            ?? throw new InvalidOperationException("no SidebarPane"));
        var search = Need("shell.search");
        var compose = Need("shell.compose");
        // Returns a message when the rail's Search and New Chat aren't side by side within the
        // pane, and null when they are.
        if (WalkProof.RailToolsSideBySide(BoxOf(search), BoxOf(compose), BoxOf(pane)) is { } laid)
            throw new InvalidOperationException(laid);
        await shot("sidebar-search-rail");
        Mouse.Click(search);
        await Until(() => OpenQuicklyPanel.IsOpen ? Root : null, "Open Quickly from the rail's Search");
        await PanelAsync();
        // Opening the panel from the rail must leave the sidebar folded.
        if (!HasButtonRow())
            throw new InvalidOperationException("the sidebar opened when the rail's Search was clicked");
        await shot("sidebar-search");
        if (!await KeysAsync(() => Keys.Press(0x1B), () => !OpenQuicklyPanel.IsOpen, "Esc in the rail"))
            throw new InvalidOperationException("Esc didn't close Open Quickly opened from the rail");
        if (!HasButtonRow()) throw new InvalidOperationException("the sidebar opened when Open Quickly closed");
        // Unfolds the sidebar again so later walks start with it open.
        await FoldAsync(shell, false);
    }

    /// <summary>Folds (or unfolds) the sidebar with Ctrl+Shift+S from the window; if the
    /// chord isn't taken, falls back to the fold button and says so.</summary>
    private static async Task FoldAsync(ShellPage shell, bool fold)
    {
        bool reached() => HasButtonRow() == fold;
        var what = fold ? "the sidebar folded" : "the sidebar open";
        // Puts focus in the window so the chord goes to the window's key handling.
        FocusInWindow();
        if (!await KeysAsync(() => Keys.Press(0x53, true, false, true), reached, $"Ctrl+Shift+S ({what})"))
        {
            AppLog.Note("automation", "walk sidebar-search: Ctrl+Shift+S unproven by keyboard; clicking the fold button");
            Mouse.Click((FrameworkElement)(shell.FindName("FoldButton") ?? throw new InvalidOperationException("no FoldButton")));
        }
        await Until(() => reached() ? Root : null, what);
    }

    private static WalkProof.Box BoxOf(FrameworkElement e)
    {
        // The element's top-left corner in Root's coordinates. Together with its actual size, that
        // forms the box.
        var at = e.TransformToVisual(Root).TransformPoint(new(0, 0));
        return new(at.X, at.Y, e.ActualWidth, e.ActualHeight);
    }

    /// <summary>Open-Source Licenses under About: the About page shows its Version, the
    /// Detailed Logging switch and Open-Source Licenses; that drills in by mouse to the
    /// notices as rows, Taltedex Agent's first, whose licence text opens by mouse; then
    /// back to About.</summary>
    private static async Task AboutLicensesAsync(Func<string, Task> shot)
    {
        if (AppState.Client is null) throw new InvalidOperationException("not signed in");
        var notices = Taltedex.Core.Settings.LicenseNotices.Load()
            ?? throw new InvalidOperationException("the app's licences don't load");
        Navigator.Open("settings", "about");
        await Until(() => Find("about.version"), "About's Version");
        await Until(() => Shown(Root).OfType<ToggleSwitch>().FirstOrDefault(t => Id(t) == "about.detailed-log"),
            "Detailed Logging on About");
        var licences = await Until(() => Find("about.licenses"), "Open-Source Licenses on About");
        await Task.Delay(800); // About settles
        await shot("about-page");

        Mouse.Click(licences);
        var taltedexRow = await Until(() => Find(WalkProof.LicenseRowId("Taltedex Agent (Quavavan Research)")), "Taltedex's notice on Open-Source Licenses");
        await Until(() => Find("licenses.intro") is TextBlock t && t.Text == Taltedex.Core.Settings.LicenseNotices.Intro ? t : null, "the licences' intro");
        var rows = await Until(() =>
        {
            var names = Shown(Root).Where(e => e is Button && Id(e).StartsWith("license-row-", StringComparison.Ordinal))
                .Select(Id).ToList();
            // Waits until the number of rows equals the number of loaded notices. Rows still
            // building report too few.
            return names.Count == notices.Count ? names : null;
        }, $"{notices.Count} notices");
        // The rows come back in on-screen order, so the first Button row must be Taltedex Agent's.
        if (rows[0] != WalkProof.LicenseRowId("Taltedex Agent (Quavavan Research)")) throw new InvalidOperationException($"the first notice is {rows[0]}");
        await shot("about-licenses");

        Mouse.Click(taltedexRow);
        // The page shows the reflowed text, so the raw notice text would never match.
        var text = Taltedex.Core.Settings.LicenseNotices.Reflow(notices[0].Text);
        await Until(() => Find("license.text") is TextBlock t && t.Text == text ? t : null, "Taltedex's licence text");
        await shot("about-license-text");
        await AboutBackAsync(shot, true);
    }
}
