using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using IxdaZo.Features.Bots;
using IxdaZo.Features.OpenQuickly;
using IxdaZo.Features.QuickActions;
using IxdaZo.Features.Transcript;
using IxdaZo.Pages;
using IxdaZo.Shell;
using Taltedex.Core;
using Taltedex.Core.Bots;
using Taltedex.Core.Composer;
using Taltedex.Core.Net;
using Taltedex.Core.QuickActions;
using Taltedex.Core.Shell;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Automation.Peers;
using Microsoft.UI.Xaml.Automation.Provider;
using Microsoft.UI.Xaml.Controls;

namespace IxdaZo.Services;

/// <summary>
/// The walks that drive keys rather than the pointer. Every walk in this file is the one a person would do and
/// check the same way: these tasks run on the UI thread through `RunOnUiAsync`, so a key has to arrive as a
/// window message, and each key press falls back to the pointer or UI Automation when it doesn't land.
/// </summary>
internal static partial class ProofWalks
{
    /// <summary>
    /// Settings' switch for `DetailedLogging` reads through to <see cref="AppLog"/>, which is read per line: the
    /// app log shows the detailed line for <c>/api/config</c> while the switch is on and stops the moment it's
    /// off, with no restart either way. The switch is found through the Settings search and flipped from the
    /// keyboard. The choice is left on (its stored default) since the logging default is on.
    /// </summary>
    private static async Task AboutDetailedLogAsync(Func<string, Task> shot)
    {
        var client = AppState.Client ?? throw new InvalidOperationException("not signed in");
        // The walk ends with the switch on, so it needs the switch on at the start to leave the
        // stored default as it found it.
        if (!Taltedex.Core.Settings.DetailedLogging.Enabled)
            throw new InvalidOperationException("Detailed Logging was already off (it starts on)");

        Navigator.Open("settings");

        var search = (TextBox)await Until(() => Find("settings.search"), "Search Settings");
        Mouse.Click(search);
        // A click doesn't always move focus into the box, so focus is set directly when it didn't.
        if (FocusedIn() != search) search.Focus(FocusState.Keyboard);
        await Until(() => FocusedIn() == search ? search : null, "the caret in Search Settings");
        // Typed through when the caret took them (~1 s), written otherwise — a TextBox handles typing on its
        // own, and the page's filter rebuild re-lays out what's drawn under the pointer mid-flight.
        if (!await KeysAsync(() => Keys.Type("verbose"), () => search.Text == "verbose", "typing verbose"))
        {
            search.Text = "verbose";
            // This puts the caret after the query, where typing would have left it.
            search.SelectionStart = search.Text.Length; // the caret after the query, where typing left it
        }
        var result = await Until(() => Find("search.app:detailed-log"),
            "Detailed Logging in the results");
        // This checks ranking, not just presence: the first "search." id in the shown tree has to
        // be Detailed Logging.
        var first = Shown(Root).Select(Id).FirstOrDefault(i => i.StartsWith("search.", StringComparison.Ordinal));
        if (first != "search.app:detailed-log")
            throw new InvalidOperationException("the first result is " + first);
        await shot("about-detailed-log-search");

        // Enter has to go to the search box, so focus is put back there first.
        search.Focus(FocusState.Keyboard);
        if (!await KeysAsync(() => Keys.Press(13), () => LogSwitch() != null, "Enter on the results"))
            Mouse.Click(result); // the result's click lands on About scrolled to the section
        var toggle = await Until(() => LogSwitch(), "Detailed Logging on About");
        if (!toggle.IsOn) throw new InvalidOperationException("Detailed Logging shows off");

        // Off from the keyboard: the app log stops writing the detailed line for /api/config the moment this
        // lands; on again writes it again. A probe before, between and after gives each state its own line.
        await ProbeAsync(client);
        await SwitchAsync(toggle, false);
        await ProbeAsync(client);
        await SwitchAsync(toggle, true);
        await ProbeAsync(client);
        // On top of each probe's own 300 ms wait, this gives the logger thread a last beat before
        // the file is read.
        await Task.Delay(500);
        // The log is read off the UI thread, which the walk runs on. The text must show the
        // detailed GET line for the on, off and on probes as three separate states.
        var reason = WalkProof.DetailedLogToggled(await Task.Run(ReadLog), "GET " + LogProbe);
        if (reason != null) throw new InvalidOperationException(reason);
        await shot("about-detailed-log");

        await AboutBackAsync(shot, false); // the named way back
    }

    /// <summary>Space on the switch until it lands on <paramref name="on"/>, checked where it's read from first.</summary>
    private static async Task SwitchAsync(ToggleSwitch toggle, bool on)
    {
        var what = "Space on Detailed Logging (" + (on ? "on" : "off") + ")";
        // The keyboard has to be on the switch before Space is sent, or the press lands elsewhere.
        toggle.Focus(FocusState.Keyboard);
        await Until(() => FocusedIn() == toggle ? toggle : null, "the keyboard on Detailed Logging");
        if (!await KeysAsync(() => Keys.Press(32), () => toggle.IsOn == on, what))
            Pattern<IToggleProvider>(toggle, PatternInterface.Toggle).Toggle();
        if (toggle.IsOn != on) throw new InvalidOperationException("Detailed Logging shows " + (toggle.IsOn ? "on" : "off"));
        await Until(() => Taltedex.Core.Settings.DetailedLogging.Enabled != on ? null : toggle, "Detailed Logging " + (on ? "on" : "off") + " in the app");
        // That the change is stored, not just drawn: re-read from disk.
        var store = new FilePreferences(Path.Combine(AppPaths.Root, "preferences.json"));
        // Both the typed value and the raw stored string must agree with the switch. A missing key
        // counts as a mismatch.
        if (Taltedex.Core.Settings.DetailedLogging.Load(store) != on || store.Get("hqn.log.detailed") != (on ? "true" : "false"))
            throw new InvalidOperationException($"preferences.json keeps {"hqn.log.detailed"} = "
                                                + $"{store.Get("hqn.log.detailed") ?? "nothing"}, not {(on ? "true" : "false")}");
    }

    /// <summary>
    /// One cheap authenticated GET whose answer doesn't matter, with a beat after it for the line to be flushed
    /// (<see cref="AppLog"/>'s <c>Log</c> queues on its logger thread).
    /// </summary>
    private static async Task ProbeAsync(TaltedexClient client)
    {
        // Any gateway error still makes a request and so a log line, so only the code is noted.
        // Other exceptions end the walk.
        try { await client.Session.GetJsonAsync(LogProbe); }
        catch (GatewayException e) { AppLog.Note("automation", "walk about-detailed-log: the probe answered " + e.Code); }
        await Task.Delay(300);
    }

    /// <summary>The app log's lines, the rotated predecessor first, then the current file.</summary>
    private static string ReadLog()
    {
        var path = Path.Combine(AppPaths.Root, "logs", "ixdazo.log");
        var text = new System.Text.StringBuilder();
        // The rotated ".1" file is read before the current one so the three probe lines stay in
        // time order even when rotation falls between probes. A missing file is skipped, and no
        // file at all yields an empty string.
        foreach (var file in new[] { path + ".1", path })
            if (File.Exists(file))
                using (var stream = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
                using (var reader = new StreamReader(stream))
                    text.Append(reader.ReadToEnd());
        return text.ToString();
    }

    /// <summary>
    /// Quick Actions end to end: Ctrl+Shift+K opens it as a page (the Open Quickly panel still reads closed),
    /// the starter tiles lay out in the exact order the store hands out with their names and values, Edit mode
    /// moves Memo down through its menu and removes Search, and Done has rewritten <c>hqn.quickActions</c>;
    /// Add Task then opens the Tasks page.
    /// </summary>
    private static async Task QuickActionsAsync(Func<string, Task> shot)
    {
        if (AppState.Client is null) throw new InvalidOperationException("not signed in");

        // The starter tiles name the first bot of the roster. What's in the store now is cleared first so the
        // starter set seeds.
        var hub = await Until(() =>
        {
            var current = IxdaZo.Features.Bots.ListsHub.Current;
            return current != null && current.Bots.HasRoster && current.Bots.Rows.Count > 0 ? current : null;
        }, "the roster");
        var first = hub.Bots.Rows[0];
        var store = QuickActionsFeature.Store;
        // Setting the key to null clears the list, so the page falls back to the starter set.
        if (store.Get("hqn.quickActions") != null)
        {
            AppLog.Note("automation", "walk quick-actions: cleared an earlier list so the starter set seeds");
            store.Set("hqn.quickActions", null);
        }
        // If the page were already up, the Ctrl+Shift+K check below would pass without the key
        // doing anything.
        if (Find("quick-actions.page") != null) throw new InvalidOperationException("Quick Actions was already showing");

        // The accelerator only answers when the app window has focus.
        FocusInWindow();
        // The app's own accelerators answer a key arriving as a window message, and a walk task runs on the UI
        // thread through `RunOnUiAsync`, so the press is sent right here; the walk fails when it doesn't land.
        if (!await KeysAsync(() => Keys.Press(75, ctrl: true, shift: true),
                () => Find("quick-actions.page") != null, "Ctrl+Shift+K"))
            throw new InvalidOperationException("Ctrl+Shift+K didn't open Quick Actions");
        // And it is the page, not the panel.
        if (OpenQuicklyPanel.IsOpen) throw new InvalidOperationException("Ctrl+Shift+K opened Open Quickly too");
        var page = await Until(() => Find("quick-actions.page"), "quick-actions.page");

        // The expected names and subtitles use the first roster row, so that row must be the bot
        // the starter tiles name.
        var starter = QuickTileStore.Starter(first.Id, first.Model.DisplayName);
        await TilesAsync(page, WalkProof.QuickStarterIds, "the starter set");
        foreach (var tile in starter)
        {
            var name = global::Microsoft.UI.Xaml.Automation.AutomationProperties.GetName(Need(page, WalkProof.QuickTileAutomationId(tile.Id)));
            // The automation name reads "Name, Subtitle", for example "Memo, " followed by the
            // bot's subtitle.
            var expected = tile.Name + ", " + tile.Subtitle(first.Model.DisplayName);
            if (name != expected) throw new InvalidOperationException($"a starter tile reads “{name}”, not “{expected}”");
        }
        var edit = (Button)Need(page, "quick-actions.edit");
        if (edit.Content as string != "Edit") throw new InvalidOperationException($"the page's button reads {edit.Content}, not Edit");
        await shot("quick-actions");

        Mouse.Click(edit);
        // Edit must keep the same page instance, not navigate away, while the button turns to
        // Done.
        await Until(() => Find("quick-actions.page") == page && edit.Content as string == "Done" ? edit : null, "Edit mode");
        // Memo moves down by its own menu: Shift+F10 opens the tile's context flyout, ↓ reaches Move Down and
        // Enter runs it; the flyout is opened and the item invoked through UI Automation where a key didn't land.
        var moved = new List<string>(WalkProof.QuickStarterIds);
        // The expected order swaps Memo with the tile after it. This assumes Memo is in the
        // starter ids and isn't the last one, or the swap throws.
        var memo = moved.IndexOf("starter-memo");
        (moved[memo], moved[memo + 1]) = (moved[memo + 1], moved[memo]);
        var memoTile = (Control)Need(page, WalkProof.QuickTileAutomationId("starter-memo"));
        memoTile.Focus(FocusState.Keyboard);
        if (!await KeysAsync(() => Keys.Press(121, shift: true),
                () => MenuItem("Move Down") != null, "Shift+F10 on Memo"))
            memoTile.ContextFlyout.ShowAt(memoTile);
        var moveDown = await Until(() => MenuItem("Move Down"), "Move Down in the tile's menu");
        var reached = await KeyToItemAsync("Move Down", KeyMoves, 5);
        // When the arrow keys never reached Move Down, Enter isn't sent at all and the item is
        // invoked through UI Automation instead.
        if (!reached || !await KeysAsync(() => Keys.Press(13),
                () => TileIds(page).SequenceEqual(moved), "Enter on Move Down"))
            Invoke(moveDown);
        await TilesAsync(page, moved, "the tiles after Move Down");

        // Search is removed by its badge, clicked with the pointer.
        var removed = starter.Single(t => t.Id == "starter-search");
        // The removal badge has a "quick-tile." id with a dot. TileIds only takes the
        // "quick-tile-" prefix with a hyphen, so badges never count as tiles.
        Mouse.Click(await Until(() => Find(WalkProof.QuickTileAutomationId(removed.Id)) is { } tile
                && Microsoft.UI.Xaml.Media.VisualTreeHelper.GetParent(tile) is Panel layer
                ? layer.Children.OfType<Button>().FirstOrDefault(b => Id(b) == "quick-tile.remove") : null,
            "Remove " + removed.Name + " laid out"));
        await TilesAsync(page, WalkProof.QuickEditedIds, "the tiles after Remove");
        await shot("quick-actions-editing");

        edit.Focus(FocusState.Keyboard);
        if (!await KeysAsync(() => Keys.Press(32), () => edit.Content as string == "Edit", "Space on Done"))
            Mouse.Click(edit);
        await Until(() => Find("quick-actions.page") == page && edit.Content as string == "Edit" ? edit : null, "Edit mode to end");
        // Once Done has taken, no removal badge may remain drawn.
        if (Shown(page).Any(e => Id(e) == "quick-tile.remove")) throw new InvalidOperationException("− badges stayed after Done");

        // Persisted as the user edited, in the product's own key: first in the store the page reads, then in a
        // store rebuilt from the same file.
        var reason2 = WalkProof.QuickTilesSaved(store, WalkProof.QuickEditedIds);
        if (reason2 != null) throw new InvalidOperationException(reason2);
        // A store rebuilt from the file proves the edit reached disk and isn't only held in
        // memory.
        var reason = WalkProof.QuickTilesSaved(new JsonFileStore(Path.Combine(AppPaths.Root, "quick-actions.json")),
            WalkProof.QuickEditedIds);
        if (reason != null) throw new InvalidOperationException("quick-actions.json: " + reason);
        await shot("quick-actions-edit");

        // Add Task raises a navigation request to the Tasks page.
        Destination? went = null;
        // The handler only records the request. Unsubscribing in finally keeps a failed wait from
        // leaving it attached for later walks.
        void Seen(Destination signal) => went = signal;
        Navigator.Requested += Seen;
        try
        {
            Mouse.Click(Need(page, WalkProof.QuickTileAutomationId("starter-add-task")));
            // Root serves only as a non-null value that ends the wait.
            await Until(() => went != null ? Root : null, "Add Task to open something");
        }
        finally
        {
            Navigator.Requested -= Seen;
        }
        if (went is not PlaceDestination open || open.PlaceId != "tasks")
            throw new InvalidOperationException($"Add Task went to {went}, not the {"tasks"} page");
        // Beyond the request, the navigation has to take effect: Quick Actions goes away and the
        // Tasks page shows.
        await Until(() => Find("quick-actions.page") == null && Find("tasks.more") != null ? Root : null,
            "the Tasks page from Add Task");
    }

    /// <summary>The tile ids in laid-out order, with the <c>quick-tile-</c> prefix of their automation ids cut.</summary>
    private static List<string> TileIds(FrameworkElement page) => Shown(page).Select(Id)
        .Where(i => i.StartsWith("quick-tile-", StringComparison.Ordinal)).Select(i => i["quick-tile-".Length..]).ToList();

    /// <summary>
    /// This polls the laid-out tile order every 200 ms for up to 15 s, since layout can lag an
    /// edit. On timeout it throws the last mismatch reason.
    /// </summary>
    private static async Task TilesAsync(FrameworkElement page, IReadOnlyList<string> expected, string what)
    {
        var until = DateTime.UtcNow.AddSeconds(15);
        while (true)
        {
            var wrong = WalkProof.Order(TileIds(page), expected, what);
            if (wrong == null) return;
            if (DateTime.UtcNow > until) throw new InvalidOperationException(wrong);
            await Task.Delay(200);
        }
    }

    /// <summary>The first flyout item that reads <paramref name="text"/>, opened or not.</summary>
    private static MenuFlyoutItem? MenuItem(string text) => InPopups().OfType<MenuFlyoutItem>().FirstOrDefault(i => i.Text == text);

    /// <summary>
    /// <paramref name="key"/> once at a time until the focused flyout item reads <paramref name="text"/>, for up
    /// to <paramref name="presses"/> presses. <c>false</c> when the focus never got there.
    /// </summary>
    private static async Task<bool> KeyToItemAsync(string text, ushort key, int presses)
    {
        // The range is inclusive, so with 5 presses there are six checks and five presses. The
        // first check waits 2 s before any press in case focus already sits on the item, and each
        // later check waits up to 10 s after a press.
        for (var i = 0; i <= presses; i++)
        {
            var until = DateTime.UtcNow.AddSeconds(i == 0 ? 2 : 10);
            while (DateTime.UtcNow < until)
            {
                if (FocusedIn() is MenuFlyoutItem item && item.Text == text) return true;
                await Task.Delay(100);
            }
            if (i < presses) { Keys.Front(); Keys.Press(key); }
        }
        AppLog.Note("automation", "walk keys: ↓ didn't reach " + text + "; using UI Automation");
        return false;
    }

    /// <summary>
    /// Saves a two-tile list (Send a Message to <paramref name="sendBotName"/>, and Run Job) as the quick actions,
    /// opens the page with Ctrl+Shift+K and checks that both tiles are laid out and that the tile
    /// <paramref name="run"/> isn't drawn switched off. Returns the page.
    /// </summary>
    private static async Task<FrameworkElement> QuickTilesPageAsync(string sendBotName, string run)
    {
        // If the page were already up, the key check would pass on a stale page, and the new list
        // would not be read on open.
        if (Find("quick-actions.page") != null) throw new InvalidOperationException("Quick Actions was already showing");
        var store = QuickActionsFeature.Store;
        // This replaces the whole list before the page opens, so the page starts with exactly
        // these two tiles.
        QuickTileStore.Save(new QuickTileList(new[] { WalkProof.QuickSendTile(sendBotName), WalkProof.QuickRunTile() }), store);
        var ids = new[] { "walk-send", "walk-run-job" };
        var failure = WalkProof.QuickTilesSaved(store, ids);
        if (failure != null) throw new InvalidOperationException(failure);
        AppLog.Note("automation", "walk quick-action: saved the walk's Send a Message and Run Job tiles as the list");

        // The accelerator only answers when the app window has focus.
        FocusInWindow();
        // The walk fails when the binding doesn't land.
        if (!await KeysAsync(() => Keys.Press(75, ctrl: true, shift: true),
                () => Find("quick-actions.page") != null, "Ctrl+Shift+K"))
            throw new InvalidOperationException("Ctrl+Shift+K didn't open Quick Actions");
        var page = await Until(() => Find("quick-actions.page"), "quick-actions.page");
        await TilesAsync(page, ids, "the walk's tiles");
        // The tile the walk activates must be drawn switched on.
        if (global::Microsoft.UI.Xaml.Automation.AutomationProperties.GetItemStatus(Need(page, WalkProof.QuickTileAutomationId(run))) == "Unavailable")
            throw new InvalidOperationException($"{run} is drawn switched off");
        return page;
    }

    /// <summary>
    /// Send a Message: clicking the tile opens the chat of the bot it names and sends its prompt, which the
    /// stand-in server records; the reply settles and the prompt doesn't stay in the message box.
    /// </summary>
    private static async Task QuickActionSendAsync(Func<string, Task> shot)
    {
        var client = AppState.Client ?? throw new InvalidOperationException("not signed in");
        var url = client.Session.Address.ToString();

        // Needs the default bot in the roster.
        var hub = await Until(() =>
        {
            var current = IxdaZo.Features.Bots.ListsHub.Current;
            return current != null && current.Bots.HasRoster && current.Bots.Bot("default") != null ? current : null;
        }, "the roster");
        var bot = hub.Bots.Bot("default")!;
        // The stored chat id is read before the click, so the chat that opens has to be the
        // conversation the bot already had.
        var storedId = await hub.Bots.BotChatIdAsync("default");
        var page = await QuickTilesPageAsync(bot.Model.DisplayName, "walk-send");
        await shot("quick-action-tiles");

        // Only calls recorded after this mark count.
        var mark = WalkProof.LastCallAt(await StandIn(url, "/__menus/state"));
        // The mark is taken before the click, so records left by earlier walks don't satisfy the
        // check.
        Mouse.Click(Need(page, WalkProof.QuickTileAutomationId("walk-send")));
        // The chat for the right bot settles: Current is the loaded chat of the bot's stored conversation.
        var chat = await Until(() =>
        {
            var current = ChatPage.Current;
            return current != null && current.IsLoaded && current.StoredId == storedId
                ? current : null;
        }, "the bot's chat from the tile");
        // The send reaches the stand-in a few awaits after the click, so its record is polled.
        var reason = await RecordAsync(url, "/__menus/state",
            state => WalkProof.QuickSentInChat(state, mark, "What is on my plate this afternoon?"));
        if (reason != null) throw new InvalidOperationException(reason);
        // Reply settled and the prompt left the box.
        await Until(() => chat.IsBusy ? null : chat, "the reply to settle", 60);
        var box = (TextBox)Need(chat, "chat.composer");
        // After a send the box must be empty of the prompt. If the prompt stays, the send didn't
        // go through the composer.
        if (box.Text == "What is on my plate this afternoon?") throw new InvalidOperationException("the words stayed in the message box");
        await shot("quick-action-send");
    }

    /// <summary>
    /// Run Job: one activation shows the run's notice on the page, stays on the page, and the stand-in server
    /// records the job's run.
    /// </summary>
    private static async Task QuickActionRunAsync(Func<string, Task> shot)
    {
        var client = AppState.Client ?? throw new InvalidOperationException("not signed in");
        var url = client.Session.Address.ToString();
        // The send tile names the default bot, or "default" where the roster has none.
        var hub = await Until(() =>
        {
            var current = IxdaZo.Features.Bots.ListsHub.Current;
            return current != null && current.Bots.HasRoster && current.Bots.Rows.Count > 0 ? current : null;
        }, "the roster");
        // When the roster has no "default" bot, the send tile is named "default" so the two-tile
        // list can still be saved.
        var page = await QuickTilesPageAsync(hub.Bots.Bot("default")?.Model.DisplayName ?? "default", "walk-run-job");
        var fixture = await StandIn(url, "/__fixture/state");
        // This run count is taken before the click. Only a run beyond it proves this activation
        // reached the server.
        var mark = WalkProof.RestCount(fixture);

        Mouse.Click(Need(page, WalkProof.QuickTileAutomationId("walk-run-job")));
        var notice = WalkProof.QuickRunNotice("Morning inbox triage");
        await Until(() => Shown(page).OfType<InfoBar>().FirstOrDefault(b => b.IsOpen && b.Message == notice), $"“{notice}”");
        await shot("quick-action-run");
        // The notice landed on the page and only the walk leaves it.
        if (Find("quick-actions.page") != page) throw new InvalidOperationException("Run Job left the Quick Actions page");

        // The round-trip: /__fixture/state counts the run of the job.
        var reason = await RecordAsync(url, "/__fixture/state",
            state => WalkProof.QuickJobTriggered(state, mark, "j-triage", "inbox"));
        if (reason != null) throw new InvalidOperationException(reason);
    }
}
