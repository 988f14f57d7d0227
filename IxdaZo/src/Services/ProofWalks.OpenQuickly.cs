/*
 * Walks that drive the real window with key presses and then check both the UI and the state
 * endpoints read through StandIn. Each walk polls with Until for an element or condition, tries
 * keys through KeysAsync, and when that reports its condition unmet, most walks fall back to
 * setting text directly or invoking a control; Ctrl+K and some typing in Open Quickly have no
 * fallback and throw instead. Results are judged by WalkProof against a baseline read before the
 * action, and each walk ends with a named shot. They share AppState.Client, Navigator and the
 * current page or popup, so each walk assumes the app starts signed in with no sheet or panel
 * already up.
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
using Taltedex.Core;
using Taltedex.Core.BotPages;
using Taltedex.Core.Model;
using Taltedex.Core.Shell;
using IxdaZo.Features.Bots;
using IxdaZo.Features.OpenQuickly;
using IxdaZo.Features.Settings;
using IxdaZo.Features.Shortcuts;
using IxdaZo.Pages;
using IxdaZo.Shell;

namespace IxdaZo.Services;

/// <summary>
/// Walks that press real keys on the real window, most with a fallback path
/// when no keys reach it.
/// </summary>
internal static partial class ProofWalks
{
    // ---- a bot's chat, bare + "/new" → a fresh chat ----

    /// From a bot's empty chat, types "/new", picks it in the slash drawer with
    /// Enter and sends it: a fresh, empty chat titled "New Chat" opens, and the
    /// pick itself sends nothing.
    private static async Task NewChatBareAsync(Func<string, Task> shot)
    {
        var client = AppState.Client ?? throw new InvalidOperationException("not signed in");
        var bots = await client.BotsAsync(default);
        // Prefers the bot named "default", else the first one; an empty list throws.
        var bot = bots.FirstOrDefault(b => b.Name == "default") ?? bots.FirstOrDefault()
            ?? throw new InvalidOperationException("no bots");
        // The stored chat id tells the bot's current chat apart from the fresh one later, since
        // the fresh chat must have a different StoredId.
        var storedId = await client.BotChatIdAsync(bot);
        Navigator.Go(new ChatDestination(bot.Name, storedId, bot.DisplayName, ""));
        // Keeps the loaded page as bare so every later check can tell whether the page has
        // changed.
        var bare = await Until(() => ChatPage.Current is { IsLoaded: true } c && c.StoredId == storedId
            ? c : null, "the bot's chat");
        // /new is a client command the roster answers locally: wait for the
        // roster, or the drawer below has nothing to offer.
        await Until(() => IxdaZo.Features.Bots.ListsHub.Current?.Bots.Bot(bot.Name) != null
            ? bare : null, "the roster");
        await Task.Delay(1500);
        var url = client.Session.Address.ToString();
        // Baseline of the menus state before anything is typed; both later checks compare against
        // it to show that nothing was sent by the pick.
        var empty = WalkProof.LastCallAt(await StandIn(url, "/__menus/state"));

        var textBox = (TextBox)await Until(() => FindIn(bare, "chat.composer"), "the message box");
        // The box must start empty, or typed text could never read exactly "/new".
        if (textBox.Text.Length != 0) throw new InvalidOperationException(
            "the bot's chat's box already reads \"" + textBox.Text + "\"");
        textBox.Focus(FocusState.Keyboard);
        // When keys don't reach the box, the text is set directly with the caret after the fourth
        // character, where typing would have left it.
        if (!await KeysAsync(() => Keys.Type("/new"), () => textBox.Text == "/new", "typing"))
        {
            textBox.Text = "/new";
            textBox.SelectionStart = "/new".Length;
        }
        // Checked after either path, so a fallback that left other text still fails here.
        if (textBox.Text != "/new") throw new InvalidOperationException(
            "the box reads \"" + textBox.Text + "\"");
        // Enter on the drawer should pick /new and leave "/new " in the box;
        // a second Enter sends it and opens the chat.
        if (await KeysAsync(() => Keys.Press(13), () => textBox.Text == "/new " ||
            ChatPage.Current != bare, "Enter on the drawer"))
        {
            // The first Enter either picked in the drawer or already changed the page; a changed
            // page means the drawer was skipped, which fails.
            if (ChatPage.Current != bare)
                throw new InvalidOperationException("Enter on \"/new\" opened a chat without the drawer's pick first");
            AppLog.Note("automation", "walk new-chat-bare: Enter picked /new in the drawer; the box reads \"/new \"");
            await Task.Delay(500);
            // Half a second after the pick, the state must still show nothing sent since the
            // baseline; a non-null result is the reason.
            var e = WalkProof.NewChatPickSentNothing(await StandIn(url, "/__menus/state"), empty);
            if (e != null) throw new InvalidOperationException(e);
            // A second Enter sends; when keys don't reach, the send button is invoked.
            if (!await KeysAsync(() => Keys.Press(13), () => ChatPage.Current != bare,
                "Enter")) Invoke(Need(bare, "chat.send"));
        }
        else Invoke(Need(bare, "chat.send"));
        // The fresh chat must be loaded, differ from bare and have a different StoredId than the
        // bot's stored chat.
        var fresh = await Until(() => ChatPage.Current is { IsLoaded: true } c && c != bare && c.StoredId != storedId
            ? c : null, "the new chat");
        if (fresh.ChatTitle != "New Chat") throw new InvalidOperationException(
            "the new chat is titled " + fresh.ChatTitle);
        var newBox = (TextBox)Need(fresh, "chat.composer");
        await Task.Delay(1000);
        // After a second's wait, checks against the baseline that nothing was sent for this bot.
        var note = WalkProof.NewChatSentNothing(await StandIn(url, "/__menus/state"), empty, bot.Name);
        if (note != null) throw new InvalidOperationException(note);
        if (newBox.Text.Length != 0) throw new InvalidOperationException(
            "the new chat's box reads \"" + newBox.Text + "\"");
        await shot("new-chat-bare");
    }

    // ---- the auto-archive settings, both saves ----

    /// Turns Settings' auto-archive switch on and sets its days to 14 from the
    /// keyboard, then waits until the settings state shows the save and the
    /// page shows both.
    private static async Task AutoArchiveOnAsync(Func<string, Task> shot)
    {
        var client = AppState.Client ?? throw new InvalidOperationException("not signed in");
        var url = client.Session.Address.ToString();
        Navigator.Open("settings", "sessions");
        // Until polls the automation id; the second argument labels what was awaited.
        var box = await Until(() => Find("sessions.auto-archive"), "Auto-Archive Stale Chats");
        var toggle = (ToggleSwitch)box;
        // The walk starts from the switch off; give the page's own reads time
        // to settle before marking the last write.
        if (toggle.IsOn) throw new InvalidOperationException("Auto-Archive Stale Chats was already on");
        await Task.Delay(800);
        // The last write time before any change; SavedAsync only accepts a save made after this
        // mark.
        var mark = WalkProof.LastWriteAt(await StandIn(url, "/__settings/state"));
        // Toggled through the UI Automation toggle pattern, so this step works even when no keys
        // reach the window.
        Pattern<IToggleProvider>(toggle, PatternInterface.Toggle).Toggle();
        box = await Until(() => Find("sessions.auto-archive-days"), "Archive After");
        var days = (TextBox)box;
        days.Focus(FocusState.Keyboard);
        // Selecting all lets the typed "14" replace whatever days the field held.
        days.SelectAll();
        // Enter is pressed only after typing worked; otherwise the text is set without any key.
        if (await KeysAsync(() => Keys.Type("14"), () => days.Text == "14", "typing the days"))
            Keys.Press(13);
        else days.Text = "14";
        if (days.Text != "14") throw new InvalidOperationException("Archive After reads \"" + days.Text + "\"");
        // Leaving the field is what saves its days.
        toggle.Focus(FocusState.Keyboard);
        // With no save yet, leave the page and come back so the field commits.
        var why = await SavedAsync(url, mark, 10);
        if (why != null)
        {
            AppLog.Note("automation", "walk auto-archive: " + why +
                " after leaving the field; leaving the page to commit");
            Navigator.Open("settings", "about");
            // Root is returned only as a non-null value once the switch is gone, meaning the
            // sessions page has unloaded.
            await Until(() => Find("sessions.auto-archive") == null ? Root : null, "the page to go");
            Navigator.Open("settings", "sessions");
            why = await SavedAsync(url, mark, 15);
            // The page is rebuilt on return, so the switch and field are found again; the old
            // references would point at the unloaded page.
            box = await Until(() => Find("sessions.auto-archive"), "Auto-Archive Stale Chats again");
            toggle = (ToggleSwitch)box;
            box = await Until(() => Find("sessions.auto-archive-days"), "Archive After again");
            days = (TextBox)box;
        }
        if (why != null) throw new InvalidOperationException(why);
        // Both the switch and the days must show the saved values on the page itself.
        await Until(() => toggle.IsOn && days.Text == "14" ? toggle : null, "the page to show on and 14 days");
        await shot("settings-auto-archive-on");
    }

    /// Why no 14-day save has shown since the mark, or null once one has; keeps
    /// asking until the deadline (at least 10 seconds).
    private static async Task<string> SavedAsync(string url, double mark, int seconds)
    {
        // Math.Max floors the wait: 5 gives 10 seconds, 15 gives 15.
        var deadline = DateTime.UtcNow.AddSeconds(Math.Max(10, seconds));
        while (true)
        {
            var why = WalkProof.AutoArchiveSaved(await StandIn(url, "/__settings/state"), mark, 14L);
            // Returns null on the first successful check, or the latest reason once past the
            // deadline; at least one check always runs.
            if (why == null || DateTime.UtcNow > deadline) return why;
            await Task.Delay(250);
        }
    }

    // ---- the shortcuts sheet, Ctrl+/ and Esc ----

    private static async Task ShortcutsSheetAsync(Func<string, Task> shot)
    {
        if (ShortcutsSheet.IsOpen) throw new InvalidOperationException("the sheet was already up");
        // Give the keyboard a focused field when a chat is up. Ctrl+/ opens the
        // sheet; when no keys reach the window, the account menu's row does.
        if (ChatPage.Current is { } chat && FindIn(chat, "chat.composer") is TextBox chatBox)
            chatBox.Focus(FocusState.Keyboard);
        // byKeyboard records which way the sheet opened; it decides below whether a failed Esc is
        // an error.
        var byKeyboard = await KeysAsync(() => Keys.Press(191, ctrl: true), () => SheetShowing() != null, "Ctrl+/");
        // Fallback opens the account button's flyout and invokes its Keyboard Shortcuts entry from
        // the popups.
        if (!byKeyboard) { var b = (Button)Need("shell.account"); b.Flyout.ShowAt(b);
            Invoke(await Until(() => InPopups().FirstOrDefault(e => Id(e) == "shell.keyboardShortcuts"),
                "Keyboard Shortcuts in the account menu")); }
        var sheet = await Until(SheetShowing, "shortcuts.sheet");
        // The sheet counts as ready only once at least one shortcuts.row. element is shown.
        await Until(() => Shown(sheet).Any(e => Id(e).StartsWith("shortcuts.row.", StringComparison.Ordinal))
            ? sheet : null, "the sheet's rows");
        await shot("shortcuts-sheet");
        if (await KeysAsync(() => Keys.Press(27),
            () => SheetShowing() == null && !ShortcutsSheet.IsOpen, "Esc")) return;
        // If keys opened the sheet, keys do reach the window, so Esc failing is a real failure
        // rather than an unreachable key.
        if (byKeyboard) throw new InvalidOperationException("Esc didn't close shortcuts.sheet");
        AppLog.Note("automation", "walk keys: Esc unproven (no keys reach the window); closing shortcuts.sheet with Done");
        // Hide closes the dialog the way its Done button would.
        sheet.Hide();
        await Until(() => SheetShowing() == null && !ShortcutsSheet.IsOpen ? sheet : null, "the sheet to close");
    }

    /// <summary>
    /// Null when no content dialog with that id is in the popups, which is how closing is detected.
    /// </summary>
    private static ContentDialog? SheetShowing() => InPopups().OfType<ContentDialog>()
        .FirstOrDefault(d => Id(d) == "shortcuts.sheet");

    // ---- Open Quickly, Ctrl+K and its caret ----

    private static async Task OpenQuicklyAsync(Func<string, Task> shot)
    {
        var client = AppState.Client ?? throw new InvalidOperationException("not signed in");
        if (OpenQuicklyPanel.IsOpen) throw new InvalidOperationException("Open Quickly was already up");
        var bots = await client.BotsAsync();
        // Prefers a bot not named "default", else the first one.
        var bot = bots.FirstOrDefault(b => b.Name != "default") ?? bots.FirstOrDefault()
            ?? throw new InvalidOperationException("no bots");
        await Until(() => ListsHub.Current, "the sidebar's bots and chats");
        FocusInWindow();
        // Ctrl+K has no fallback, so a window that gets no keys fails this walk.
        if (!await KeysAsync(() => Keys.Press(75, ctrl: true),
            () => OpenQuicklyPanel.IsOpen, "Ctrl+K"))
            throw new InvalidOperationException("Ctrl+K didn't open Open Quickly (no keys reach the window; it has no other door)");
        var (field, list) = await PanelAsync();
        // Before typing, the first heading must be the Recent title.
        await Until(() => Headings(list).FirstOrDefault() == OpenQuickly.RecentTitle ? list : null,
            "Recent with the latest chats");
        // Recent may list at most 8 chats.
        if (RowIds(list).Count > 8) throw new InvalidOperationException($"Recent shows {RowIds(list).Count} chats");
        if (FocusedIn() != field) throw new InvalidOperationException(
            "the panel's field doesn't have the keyboard");
        await shot("open-quickly-recent");

        var name = bot.DisplayName;
        if (!await KeysAsync(() => Keys.Type(name), () => field.Text == name, "typing in Open Quickly"))
        { field.Text = name; field.SelectionStart = name.Length; }
        // The row id uses the bot's Name while the typed query is its DisplayName.
        var botRow = "openquickly.bots." + bot.Name;
        // Waits until results have replaced Recent and the bot's row carries the mark.
        await Until(() => Headings(list).FirstOrDefault() != OpenQuickly.RecentTitle &&
            Marked(list) == botRow ? list : null, botRow + " marked");
        var headings = Headings(list);
        // Every heading must be one of the MoreSearch kinds' titles, and Sessions must be among
        // them.
        var groups = Enum.GetValues<MoreSearch.Kind>().Select(MoreSearch.Title).ToArray();
        if (!headings.Contains(MoreSearch.Title(MoreSearch.Kind.Sessions)) ||
            headings.Any(h => !groups.Contains(h))) throw new InvalidOperationException(
            "the results' headings read " + string.Join(", ", headings));
        await shot("open-quickly-results");

        // ↓ moves the mark to the next row, and Enter opens it.
        var sequence = RowIds(list);
        // Picks the row after the bot's, clamped to the last: rows [bots.a, sessions.x] with the
        // bot at 0 give sessions.x; if the bot's row is last, the target is the bot's row itself.
        var target = sequence[Math.Min(sequence.IndexOf(botRow) + 1, sequence.Count - 1)];
        if (!await KeysAsync(() => Keys.Press(KeyMoves), () => Marked(list) == target, "↓"))
            throw new InvalidOperationException("↓ left the mark on " + Marked(list) + ", not " + target);
        // Logs the group part of the id, e.g. "sessions".
        AppLog.Note("automation", "walk open-quickly: ↓ marked " + target.Split('.')[1]);
        await OpenRowAsync(target, null);

        FocusInWindow();
        if (!await KeysAsync(() => Keys.Press(75, ctrl: true),
            () => OpenQuicklyPanel.IsOpen, "Ctrl+K again"))
            throw new InvalidOperationException("Ctrl+K didn't open Open Quickly again");

        (field, list) = await PanelAsync();
        // This typing has no fallback; it throws instead.
        if (!await KeysAsync(() => Keys.Type("default project folder"), () =>
            field.Text == "default project folder", "typing a setting's name"))
            throw new InvalidOperationException("The setting's name didn't reach the Open Quickly field");
        var settingRow = "openquickly.settings.app:default-folder";
        await Until(() => Headings(list).FirstOrDefault() != OpenQuickly.RecentTitle &&
            Marked(list) == settingRow ? list : null, settingRow + " marked");
        if (!Headings(list).Contains(MoreSearch.Title(MoreSearch.Kind.Settings)))
            throw new InvalidOperationException("The Settings heading is missing");
        await shot("open-quickly-settings");
        // Opening a Settings row hands over its window, which is closed so Ctrl+K can be tried on
        // the main window again.
        await OpenRowAsync(settingRow, settings => { settings.Close(); return Task.CompletedTask; });

        FocusInWindow();
        if (!await KeysAsync(() => Keys.Press(75, ctrl: true),
            () => OpenQuicklyPanel.IsOpen, "Ctrl+K after Settings"))
            throw new InvalidOperationException(
                "Ctrl+K didn't reopen Open Quickly after Settings closed");
        (field, list) = await PanelAsync();
        if (!await KeysAsync(() => Keys.Type("zzqx"), () => field.Text == "zzqx", "typing zzqx"))
        { field.Text = "zzqx"; field.SelectionStart = "zzqx".Length; }
        // The no-results text for the query is built by the same OpenQuickly.NoResults the panel
        // uses.
        var note = OpenQuickly.NoResults("zzqx");
        await Until(() => InPopups().OfType<TextBlock>().FirstOrDefault(t => t.Text == note),
            "“" + note + "”");
        await shot("open-quickly");

        // Esc must close the panel and leave no popup element with the panel's id.
        if (!await KeysAsync(() => Keys.Press(27),
            () => !OpenQuicklyPanel.IsOpen && InPopups().All(e => Id(e) != "openquickly"), "Esc"))
            throw new InvalidOperationException("Esc didn't close Open Quickly");

        // Enter on the marked row, then check where it went; a Settings row
        // hands the window it opened to then.
        async Task OpenRowAsync(string row, Func<SettingsWindow, Task>? then)
        {
            // The first destination asked for while Enter is handled is the one the row went to.
            Destination? went = null;
            // ??= keeps only the first destination requested.
            void Took(Destination d) => went ??= d;
            // Subscribed before Enter and removed in finally, so a throw from KeysAsync never
            // leaves the handler attached.
            Navigator.Requested += Took;
            try
            {
                if (!await KeysAsync(() => Keys.Press(13), () => !OpenQuicklyPanel.IsOpen, "Enter on " + row))
                    throw new InvalidOperationException("Enter on " + row + " didn't close Open Quickly");
            }
            finally { Navigator.Requested -= Took; }
            if (then == null)
            {
                // A place row is checked against the destination recorded while Enter was handled.
                await OpenedAsync(client, bots, row, went!);
                return;
            }
            // Waits for SettingsWindow.Showing before handing it over.
            await then(await Until(() => SettingsWindow.Showing, "the Settings window"));
        }
    }

    private static async Task<(TextBox field, ListView panel)> PanelAsync()
    {
        var field = (TextBox)await Until(() => InPopups().FirstOrDefault(e => Id(e) == "openquickly.field"),
            "openquickly.field");
        var list = (ListView)await Until(() => All(PopupRoots(), "openquickly.results"), "openquickly.results");
        // The panel is usable only once the caret sits in its field.
        await Until(() => FocusedIn() == field ? field : null,
            "the caret in the panel's field");
        return (field, list);
    }

    /// <summary>
    /// Rows are ListViewItem instances held in ItemsSource; any other source yields an empty list.
    /// </summary>
    private static List<ListViewItem> Items(ListView list) => (list.ItemsSource as IEnumerable<object>)?
        .OfType<ListViewItem>().ToList() ?? [];

    /// <summary>
    /// Headings are the items with a header id, read by their automation name.
    /// </summary>
    private static List<string> Headings(ListView list) =>
        Items(list).Where(i => Id(i).StartsWith("openquickly.header.", StringComparison.Ordinal))
            .Select(AutomationProperties.GetName).ToList();

    private static List<string> RowIds(ListView list) =>
        Items(list).Select(Id).Where(id => !id.StartsWith("openquickly.header.", StringComparison.Ordinal)).ToList();

    /// <summary>
    /// Null when nothing is selected.
    /// </summary>
    private static string Marked(ListView list) =>
        (list.SelectedItem as ListViewItem) is { } m ? Id(m) : null;

    /// Checks that Enter on a row went to that row's place and, for chats, that
    /// its page loaded.
    private static async Task OpenedAsync(TaltedexClient client, IReadOnlyList<Bot> bots, string row, Destination went)
    {
        // Splitting into at most three parts keeps later dots in the id:
        // "openquickly.settings.app:default-folder" gives group "settings" and id
        // "app:default-folder".
        var parts = row.Split('.', 3);
        var id = parts[2];
        switch (parts[1])
        {
            case "bots":
                if (went is not BotChatDestination b || b.Bot.Name != id)
                    throw new InvalidOperationException($"Enter on {row} went to {went}");
                // The bot's stored chat id is the page the destination must load.
                var stored = await client.BotChatIdAsync(bots.First(x => x.Name == id));
                await Until(() => ChatPage.Current is { IsLoaded: true } c && c.StoredId == stored ? c : null, id + "'s chat");
                break;
            case "sessions":
                // Session ids pack profile and stored id around '|': "work|abc" gives cut 4,
                // profile "work", stored id "abc".
                var cut = id.IndexOf('|');
                if (went is not ChatDestination c || c.Profile != id[..cut] || c.StoredId != id[(cut + 1)..])
                    throw new InvalidOperationException($"Enter on a chat went to {went}");
                await Until(() => ChatPage.Current is { IsLoaded: true } x && x.StoredId == c.StoredId ? x : null, "the chat");
                break;
            case "goTo":
                if (went is not PlaceDestination pl || pl.PlaceId != id)
                    throw new InvalidOperationException($"Enter on {row} went to {went}");
                // A place has no page id to wait for, so a fixed pause follows instead.
                await Task.Delay(1500);
                break;
            default:
                // Any other group is treated as an action row rather than a place, and fails the
                // walk.
                throw new InvalidOperationException($"↓ landed on {row}, an action, not a place to open");
        }
    }
}
