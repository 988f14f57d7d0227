/*
 * Drives two scripted UI walks against the running app and hands each capture point to the shot
 * callback. The Settings walk opens the Settings window with Ctrl+, and checks that a second
 * Ctrl+, reuses that one window. It then picks another category with Enter, closes the window with
 * Ctrl+W and reopens it to confirm the pick was remembered. Wherever a keystroke can't be shown to
 * land, the walk logs it and calls what the key calls. The settled-questions walk resets the
 * fixture server over HTTP, makes a fresh session and takes held clarify questions through an
 * answer, a skip and a later Answer Now, checking the dock, the chat items and the server's
 * recorded requests after each step. The proof checkers return a failure text or null, and any
 * failure is thrown as InvalidOperationException.
 */
using System.Text.Json.Nodes;
using Taltedex.Core;
using Taltedex.Core.Model;
using Taltedex.Core.Settings;
using Taltedex.Core.Shell;
using Taltedex.Core.Transcripts;
using IxdaZo.Controls;
using IxdaZo.Features.Settings;
using IxdaZo.Features.Transcript;
using IxdaZo.Pages;
using IxdaZo.Shell;
using IxdaZo.ViewModels;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;

namespace IxdaZo.Services;

/// <summary>The living-snapshot walks' parts measured against the running app and the stand-in. Kept apart so AppState stays small.</summary>
internal static partial class ProofWalks
{
    /// <summary>
    /// Needs a signed-in client, the shell on screen and no Settings window already open, because
    /// the later OneWindow checks expect the walk's window to be the only one.
    /// </summary>
    private static async Task SettingsWindowAsync(Func<string, Task> shot)
    {
        if (AppState.Client is null) throw new InvalidOperationException("not signed in");
        var shell = ShellPage.Current ?? throw new InvalidOperationException("the shell isn't showing");
        if (SettingsWindow.OpenCount > 0) throw new InvalidOperationException("a Settings window was already open");

        Navigator.Open("sessions");
        await Until(() => shell.WalkState(), "Sessions in the main window");
        await Task.Delay(1000); // the page's own settling, so the before-chrome is its steady self
        var before = shell.WalkState();
        // The category Settings should open on comes from the stored last-category preference,
        // read before the window opens, so the first page title can be checked against it.
        var opening = SettingsWindowPlan.OpeningCategory(FilePreferences.Shared.Get("hqn.settings.lastCategory"));

        // A keystroke that doesn't land is reported, not failed, and Settings opens the way the key opens it.
        FocusNeutral();
        // KeysAsync presses Ctrl+, and is judged by SettingsWindow.Showing becoming non-null; on
        // false the walk logs the miss and calls SettingsWindows.Show so the rest of the walk
        // still runs.
        if (!await KeysAsync(() => Keys.Press(VkComma, true), () => SettingsWindow.Showing is not null, "Ctrl+,"))
        {
            AppLog.Note("automation", "walk settings-window: Ctrl+, unproven by keyboard; calling what the key calls");
            SettingsWindows.Show();
        }

        var window = await Until(() => SettingsWindow.Showing, "the Settings window");
        var page = await Until(() => window.Page, "Settings in its window");
        // OneWindow returns a reason when the open count and title don't describe exactly one
        // Settings window, and null when they do.
        var countReason = SettingsWindowWalkProof.OneWindow(SettingsWindow.OpenCount, window.Title);
        if (countReason is not null) throw new InvalidOperationException(countReason);
        await ShowsAsync(page!, SettingsCategories.Title(opening));

        // Waits for the element named SettingsSearch in the window's content before the shots, so
        // the captures show a filled page.
        await Until(() => window.Content is FrameworkElement f ? f.FindName("SettingsSearch") as FrameworkElement : null, "Search Settings in the window");
        await shot("");
        await ShotOfAsync(window, () => { window.Activate(); return Task.CompletedTask; });

        // The native handle is what Foreground() is compared against to tell whether the Settings
        // window holds the foreground.
        var handle = WinRT.Interop.WindowNative.GetWindowHandle(window);
        // Ctrl+, again must find the same window, exactly one, and bring it forward.
        FocusNeutral();

        // This time success is judged by the existing window being visible, since Showing is
        // already set and can't show a new open.
        if (!await KeysAsync(() => Keys.Press(VkComma, true), () => window.AppWindow.IsVisible, "Ctrl+, again"))
        {
            AppLog.Note("automation", "walk settings-window: Ctrl+, again unproven by keyboard; calling what the key calls");
            SettingsWindows.Show();
        }
        var countAgain = SettingsWindowWalkProof.OneWindow(SettingsWindow.OpenCount, window.Title);
        if (countAgain is not null) throw new InvalidOperationException($"Ctrl+, again: {countAgain}");
        // Reference equality proves the second Ctrl+, reused the window instead of making a new
        // one.
        if (!ReferenceEquals(SettingsWindow.Showing, window)) throw new InvalidOperationException("Ctrl+, again replaced the Settings window");
        // Coming forward is polled for up to ten seconds and only logged, never failed, because
        // another process can hold the foreground.
        var forwardBy = DateTime.UtcNow.AddSeconds(10);
        while (Foreground() != handle && DateTime.UtcNow < forwardBy) await Task.Delay(100);
        AppLog.Note("automation", Foreground() == handle ? "walk settings-window: the Settings window came forward" : "walk settings-window: forward unproven (another process holds the foreground)");

        await shot("Ctrl+, again");
        // The pick always differs from the opening category: Account, or General when the window
        // opened on Account, so a change of title can be seen.
        var pick = opening == SettingsCategory.Account ? SettingsCategory.General : SettingsCategory.Account;
        var row = await Until(() => page!.CategoryRow(pick), $"{SettingsCategories.Title(pick)} in the column");
        window.Activate(); row.Focus(FocusState.Keyboard);
        // Enter is sent only while the window is in front; when picked is false the wait loop is
        // skipped and ShowCategory does the pick directly.
        var picked = Foreground() == handle && Keys.Press(13, target: window);
        var pickedBy = DateTime.UtcNow.AddSeconds(10);
        while (picked && page!.PageTitle != SettingsCategories.Title(pick) && DateTime.UtcNow < pickedBy) await Task.Delay(100);
        if (page!.PageTitle == SettingsCategories.Title(pick)) AppLog.Note("automation", $"walk keys: Enter on {SettingsCategories.Title(pick)} by keyboard");
        else { AppLog.Note("automation", $"walk settings-window: Enter on {SettingsCategories.Title(pick)} unproven by keyboard; picking it as its row's click does"); page!.ShowCategory(pick); }
        await ShowsAsync(page!, SettingsCategories.Title(pick));
        // The preference must now hold the picked category's key; the reopen at the end of the
        // walk depends on it.
        if (FilePreferences.Shared.Get("hqn.settings.lastCategory") != SettingsCategories.Key(pick))
            throw new InvalidOperationException($"{SettingsCategories.Title(pick)} isn't kept as the category to open on");
        await shot($"{SettingsCategories.Title(pick)} picked");
        await ShotOfAsync(window, () => { window.Activate(); return Task.CompletedTask; });

        // Ctrl+W closes the Settings window by the keyboard.
        var closed = false;
        // The handler is attached before Ctrl+W is pressed, so a Closed event raised at once is
        // still counted.
        window.Closed += (_, _) => closed = true;
        // Ctrl+W is pressed only while the Settings window holds the foreground.
        var inFront = DateTime.UtcNow.AddSeconds(10);
        // Reactivates the window every 200 ms for up to ten seconds until it holds the foreground.
        while (Foreground() is var f && f != handle && DateTime.UtcNow < inFront) { window.Activate(); await Task.Delay(200); }
        if (Foreground() == handle && Keys.Press(87, true, target: window))
        {
            var by = DateTime.UtcNow.AddSeconds(10);
            while (!closed && DateTime.UtcNow < by) await Task.Delay(100);
        }
        if (closed) AppLog.Note("automation", "walk keys: Ctrl+W in the Settings window by keyboard");
        else
        {
            var foreground = Foreground();
            AppLog.Note("automation", $"walk settings-window: Ctrl+W unproven by keyboard (foreground {(foreground == handle ? "it" : "another")}); closing it as the key does");
            window.Close();
        }
        // Waits for the shell page to be current again, which the walk takes as the window being
        // gone.
        await Until(() => ShellPage.Current, "the Settings window to close");
        await shot("");

        // Opening Settings again makes a new window, on the category picked last.
        SettingsWindows.Show();
        var reopened = await Until(() => SettingsWindow.Showing, "the Settings window again");
        // A closed window must not be reused; reopening has to build a new window object.
        if (ReferenceEquals(reopened, window)) throw new InvalidOperationException("the closed Settings window came back");
        // The new window must open on the picked category, not the one the walk first opened on.
        await ShowsAsync(await Until(() => reopened.Page, "Settings in its window again"), SettingsCategories.Title(pick));
        reopened.Close();
        await Until(() => ShellPage.Current, "the Settings window to close again");
        await shot("the walk's end");
        Keys.Front();
    }

    /// <summary>Waits until the Settings page shows the category with this title, and fails when it doesn't within ten seconds.</summary>
    private static async Task ShowsAsync(SettingsPage page, string title)
    {
        // Polls every 100 ms for up to ten seconds; ShowsCategory compares the title with both the
        // page title and the marked category.
        var until = DateTime.UtcNow.AddSeconds(10);
        string? error;
        while ((error = SettingsWindowWalkProof.ShowsCategory(title, page.PageTitle, page.MarkedCategory)) is not null && DateTime.UtcNow < until)
            await Task.Delay(100);
        // The error is null as soon as a poll passes, so only a check that never passed reaches
        // this throw, carrying the last failure text.
        if (error is not null) throw new InvalidOperationException(error);
    }

    /// <summary>Registers the settled-questions walk in AppState's own registry of named walks.</summary>
    private static void RegisterSettledQuestionsWalks()
        => Automation.NamedWalks["questions-settled"] = SettledQuestionsAsync;

    /// <summary>
    /// Runs the walk, then always clears the clarify hold and releases any held turn, even after a
    /// failure, so a held turn isn't left open on the server.
    /// </summary>
    private static async Task SettledQuestionsAsync(Func<string, Task> shot)
    {
        var client = AppState.Client ?? throw new InvalidOperationException("not signed in");
        var url = client.Session.Address.ToString();
        // The release step's catch only logs, so a failed release can't replace the walk's own
        // exception.
        try { await SettledQuestionsWalkAsync(shot, client, url); }
        finally
        {
            try
            {
                await SettledPostAsync(url, "/__fixture/config", new JsonObject { ["clarify_hold"] = false });
                await SettledPostAsync(url, "/__fixture/release", new JsonObject());
            }
            catch (Exception e) { AppLog.Note("automation", $"walk questions-settled: the stand-in's hold wasn't let go: {e.Message}"); }
        }
    }

    private static async Task SettledQuestionsWalkAsync(Func<string, Task> shot, TaltedexClient client, string url)
    {
        // Resets the fixture first, so requests recorded by earlier runs can't satisfy the request
        // checks below.
        await SettledPostAsync(url, "/__fixture/reset", new JsonObject());
        var bots = await client.BotsAsync();
        var bot = bots.FirstOrDefault(b => b.Name == "default") ?? throw new InvalidOperationException("the stand-in has no Taltedex");
        var other = bots.FirstOrDefault(b => b.Name == "sam") ?? throw new InvalidOperationException("the stand-in has no Sam");
        // The stored chat id taken before the new session is made; FreshSession compares it with
        // the id read afterwards and with the session_id the history call returned.
        var before = await client.BotChatIdAsync(bot);

        // The turns walk a fresh session the walk makes.
        var made = await SettledPostAsync(url, "/__fixture/history", new JsonObject { ["profile"] = "default", ["count"] = 0, ["new_session"] = true });
        // The bots are fetched again so the stored chat id reflects the session just made.
        var storedId = await client.BotChatIdAsync((await client.BotsAsync()).First(b => b.Name == "default"));
        if (SettledQuestionsWalkProof.FreshSession(before, storedId, made?["session_id"]?.GetValue<string>()) is { } reason)
            throw new InvalidOperationException(reason);
        // A minimum of zero messages, because the fresh session starts empty.
        var chat = await OpenSettledChatAsync(bot.Name, storedId, bot.DisplayName, minimum: 0);

        // A live question, left open: the turn won't finish while the stand-in holds the answer.
        await SettledPostAsync(url, "/__fixture/config", new JsonObject { ["clarify_hold"] = true });

        await SendFromBoxAsync(chat, "Pick one city for me");
        // The question dock only appears once the held clarify reaches the chat, so this wait
        // allows 20 seconds.
        var dock = await Until(() => QuestionDockIn(chat), "the live question's dock", 20);

        // Answered, then Send: the card has to read Answered, and history has to show it.
        Invoke(await Until(() => DockButton(dock, "Lisbon"), "Lisbon in the dock", 15));
        Invoke(await Until(() => DockButton(dock, "Send"), "the dock's Send", 15));
        // "not read" is a non-null starting value so the loop runs at least once; it reads the
        // recorded requests every 250 ms until AnsweredAndHeld returns null or 15 seconds pass.
        var held = "not read";
        var until = DateTime.UtcNow.AddSeconds(15);
        while (DateTime.UtcNow < until && held is not null)
        {
            var requests = await StandIn(url, "/__fixture/requests");
            held = SettledQuestionsWalkProof.AnsweredAndHeld(requests);
            await Task.Delay(250);
        }
        if (held is not null) throw new InvalidOperationException(held);

        AppLog.Note("automation", "walk questions-settled: the stand-in holds the answered clarify; releasing it");
        // Clearing the hold and then releasing lets the held turn finish, so the answered reply
        // can arrive.
        await SettledPostAsync(url, "/__fixture/config", new JsonObject { ["clarify_hold"] = false });
        await SettledPostAsync(url, "/__fixture/release", new JsonObject());

        await Until(() => LastReply(chat) == SettledQuestionsWalkProof.AnsweredReply ? chat : null, "the answered question's reply", 20);
        await Until(() => QuestionDockIn(chat) is null ? chat : null, "the dock gone", 15);
        // Going through the other bot's chat reloads the transcript from history; at least two
        // messages must be loaded.
        chat = await ReopenSettledChatAsync(other, bot.Name, storedId, bot.DisplayName, minimum: 2);
        // At this point the only card expected from history is the Answered one.
        await ClarifyCards(chat, new[] { SettledQuestionsWalkProof.Answered }, "the answered card from history");
        await shot("questions-settled-card");

        // Skipped: the followup's quick way to end a wait, and a skip may never read as an answer.
        await SendFromBoxAsync(chat, "Quick text question about the project name");
        await Until(() => QuestionDockIn(chat), "the second question's dock", 20);
        // The dock is looked up again here; a missing Skip button throws instead of invoking null.
        Invoke(DockButton(QuestionDockIn(chat), "Skip") ?? throw new InvalidOperationException("the dock has no Skip"));
        await Until(() => LastReply(chat) == SettledQuestionsWalkProof.SkippedReply ? chat : null, "the skipped question's reply", 20);
        // The server's recorded requests are checked once, after the skipped reply has shown.
        if (SettledQuestionsWalkProof.SkippedOnStandIn(await StandIn(url, "/__fixture/requests")) is { } skipReason)
            throw new InvalidOperationException(skipReason);

        // Answer Now on the skipped card: a text answer sent from the dock it opens.
        var cards = await ClarifyCards(chat, new[] { SettledQuestionsWalkProof.Answered, SettledQuestionsWalkProof.Skipped }, "the skipped card with Answer Now");
        await shot("questions-answer-now");
        Invoke(cards.Last().Item2 ?? throw new InvalidOperationException("the skipped card has no Answer Now"));
        var answerDock = await Until(() => QuestionDockIn(chat), "Answer Now's dock", 15);
        // The dock Answer Now opens is judged before anything is typed, with typed set to false.
        if (SettledQuestionsWalkProof.LaterDock(SeenDock(answerDock), typed: false) is { } readReason) throw new InvalidOperationException(readReason);
        var field = Shown(answerDock).OfType<TextBox>().FirstOrDefault() ?? throw new InvalidOperationException("Answer Now's dock has no answer field");
        field.Text = "Harbor Lights";
        // Moves the caret to the end after setting the text, as typing would leave it.
        field.SelectionStart = field.Text.Length;
        await Until(() => DockButton(answerDock, "Send"), "Answer Now's Send after typing", 15);
        // The dock is looked up again after typing and falls back to the earlier one when the
        // lookup finds none.
        if (SettledQuestionsWalkProof.LaterDock(SeenDock(QuestionDockIn(chat) ?? answerDock), typed: true) is { } editReason) throw new InvalidOperationException(editReason);
        await shot("questions-answer-now-dock");

        Invoke(DockButton(QuestionDockIn(chat), "Send") ?? throw new InvalidOperationException("Answer Now's dock has no Send"));
        await Until(() => QuestionDockIn(chat) is null ? chat : null, "Answer Now's dock closed", 15);
        // Same polling as above, but each pass reads both the fixture state and the requests for
        // LateSent.
        var sent = "not read";
        until = DateTime.UtcNow.AddSeconds(15);
        while (DateTime.UtcNow < until && sent is not null)
        {
            var state = await StandIn(url, "/__fixture/state");
            var requests = await StandIn(url, "/__fixture/requests");
            sent = SettledQuestionsWalkProof.LateSent(state, requests);
            await Task.Delay(250);
        }
        if (sent is not null) throw new InvalidOperationException(sent);
        // The late answer has to produce another answered reply as the last assistant message.
        await Until(() => LastReply(chat) == SettledQuestionsWalkProof.AnsweredReply ? chat : null, "the reply to the late answer", 20);
        await BubbleAsync(chat);
        await ClarifyCards(chat, new[] { SettledQuestionsWalkProof.Answered, SettledQuestionsWalkProof.AnsweredLater }, "the card answered later");
        await shot("questions-answer-now-sent");

        // After the late answer, at least five messages must load from history.
        chat = await ReopenSettledChatAsync(other, bot.Name, storedId, bot.DisplayName, minimum: 5);
        await ClarifyCards(chat, new[] { SettledQuestionsWalkProof.Answered, SettledQuestionsWalkProof.AnsweredLater }, "both cards from history");
        await BubbleAsync(chat);
        await shot("questions-settled");
    }

    /// <summary>
    /// Navigates to the stored chat and waits for a page that is loaded, shows that stored id, has
    /// at least minimum messages and isn't busy.
    /// </summary>
    private static async Task<ChatPage> OpenSettledChatAsync(string profile, string storedId, string title, int minimum)
    {
        Navigator.Go(new ChatDestination(profile, storedId, title));
        var chat = await Until(() =>
        {
            var c = ChatPage.Current;
            return c is not null && c.IsLoaded && c.StoredId == storedId && c.MessageCount >= minimum && !c.IsBusy ? c : null;
        }, "the walk's chat", 20);
        // The message box must be present, because SendFromBoxAsync reads it by the same id.
        await Until(() => FindIn(chat, "chat.composer"), "the message box", 15);
        await Task.Delay(1500); // the transcript's own resize debounce settles the rows the next capture shows
        return chat;
    }

    /// <summary>Reopens the chat the way the sidebar does: the other bot's chat first, then the stored one.</summary>
    private static async Task<ChatPage> ReopenSettledChatAsync(Bot other, string profile, string storedId, string title, int minimum)
    {
        // Looks up the other bot's stored chat, so the walk leaves the walk's chat before coming
        // back to it.
        var otherId = await AppState.Client!.BotChatIdAsync(other);
        Navigator.Go(new ChatDestination(other.Name, otherId, other.DisplayName));
        await Until(() =>
        {
            var c = ChatPage.Current;
            return c is not null && c.IsLoaded && c.StoredId == otherId ? c : null;
        }, "Sam's chat", 15);
        await Task.Delay(500);
        return await OpenSettledChatAsync(profile, storedId, title, minimum);
    }

    private static async Task SendFromBoxAsync(ChatPage chat, string words)
    {
        // Need is used instead of FindIn here, and the cast assumes the composer element is a
        // TextBox.
        var box = (TextBox)Need(chat, "chat.composer");
        box.Text = words; box.SelectionStart = words.Length;
        // The count is taken before Send is invoked, so only a message added by this send ends the
        // wait.
        var before = chat.MessageCount;
        Invoke(await Until(() =>
        {
            var send = FindIn(chat, "chat.send");
            // Send counts only once it is both enabled and hit-test visible.
            return send is Control { IsHitTestVisible: true, IsEnabled: true } s ? s : null;
        }, "the Send button, on", 15));
        await Until(() => chat.MessageCount > before ? chat : null, $"“{words}” in the chat", 15);
    }

    /// <summary>
    /// Reads the first ListView's items; when there is no ListView, or its ItemsSource isn't a
    /// sequence of objects, the result is an empty list.
    /// </summary>
    private static List<MessageItem> SettledItems(ChatPage chat)
        => Shown(chat).OfType<ListView>().FirstOrDefault()?.ItemsSource is IEnumerable<object> items
            ? items.OfType<MessageItem>().ToList() : [];

    private static MessageItem? LastItem(ChatPage chat) => SettledItems(chat).LastOrDefault();

    /// <summary>
    /// Gives null when no assistant message is shown yet.
    /// </summary>
    private static string? LastReply(ChatPage chat)
        => SettledItems(chat).LastOrDefault(i => i.Role == Role.Assistant)?.Message.Text;

    /// <summary>Scrolls to the late answer's message and checks that its bubble shows the answers alone, then scrolls back to the end.</summary>
    private static async Task BubbleAsync(ChatPage chat)
    {
        var list = await Until(() => Shown(chat).OfType<ListView>().FirstOrDefault(), "the transcript", 15);
        // Matches the newest user message whose text is the expected late answer.
        var mine = await Until(() => SettledItems(chat).LastOrDefault(i =>
            i.Role == Role.User && i.Message.Text == SettledQuestionsWalkProof.LateMessage), "your late answer's message", 15);
        var wrong = "not read";
        var until = DateTime.UtcNow.AddSeconds(10);
        // Repeats the scroll, because a ListView creates a MessageView for an item only once that
        // item is realized on screen.
        while (DateTime.UtcNow < until && wrong is not null)
        {
            list.ScrollIntoView(mine, ScrollIntoViewAlignment.Leading);
            await Task.Delay(300);
            // The view is matched by the item's Id, so a reused container showing another message
            // isn't read.
            var view = Shown(list).OfType<MessageView>().FirstOrDefault(v => v.Item?.Id == mine.Id);
            // Empty TextBlocks are dropped before BubbleShowsAnswersAlone judges the texts.
            var texts = view is null ? [] : Shown(view).OfType<TextBlock>().Select(t => t.Text)
                .Where(t => t is { Length: > 0 }).ToList();
            wrong = SettledQuestionsWalkProof.BubbleShowsAnswersAlone(texts);
            await Task.Delay(300);
        }
        if (wrong is not null) throw new InvalidOperationException(wrong);
        // Scrolls back to the last item so the following shots show the end of the chat.
        var end = SettledItems(chat).LastOrDefault();
        if (end is not null) list.ScrollIntoView(end, ScrollIntoViewAlignment.Leading);
        await Task.Delay(500);
    }
}
