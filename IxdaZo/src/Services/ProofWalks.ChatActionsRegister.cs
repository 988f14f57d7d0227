using System.Text.Json.Nodes;
using Taltedex.Core;
using IxdaZo.Pages;
using IxdaZo.Shell;
using Microsoft.UI.Xaml.Controls;

namespace IxdaZo.Services;

internal static partial class ProofWalks
{
    /// The fake's REST writes logged past `mark`: its PATCH and DELETE calls.
    private static IEnumerable<RestWrite> Writes(JsonNode state, int mark) =>
        (state["rest"] as JsonArray ?? []).Skip(mark).OfType<JsonObject>()
        .Where(r => J.Str(r, "method") is "PATCH" or "DELETE")
        .Select(r => new RestWrite(J.Str(r, "method"), J.Str(r, "path") ?? "", J.Str(r, "query"),
                                   r["body"]?["archived"] is JsonValue v && v.TryGetValue<bool>(out var a) ? a : null));

    // --- chat-actions: a reply's menu and its Branch in New Chat ------------------

    private static void RegisterChatActionsWalks()
    {
        Automation.NamedWalks["chat-actions"] = ChatActionsAsync;
    }

    private static async Task ChatActionsAsync(Func<string, Task> shot)
    {
        if (AppState.Client is not { } client) throw new InvalidOperationException("not signed in");
        var url = client.Session.Address.ToString();

        // A chat with a reply to branch on.
        Navigator.Go(new ChatDestination("default", "20261005_090000_menus001", "Trip planning", ""));
        // The walk waits for at least four messages and an idle page, so the transcript is
        // complete before a reply is chosen.
        var chat = await Until(() => ChatPage.Current is { IsLoaded: true } c
                                  && c.StoredId == "20261005_090000_menus001"
                                  && c.MessageCount >= 4
                                  && !c.IsBusy ? c : null,
            "Trip planning's messages");
        var list = await Until(() => FindIn(chat, "chat.transcript") as ListView, "the transcript");

        // Down to the latest reply, on screen with its Regenerate and More.
        var reply = await Until(() => list.Items.OfType<ViewModels.MessageItem>().LastOrDefault(m => m.Role == Taltedex.Core.Model.Role.Assistant), "the latest reply");
        // The list is scrolled and then given a pause so the reply's view exists before it is
        // searched for.
        list.ScrollIntoView(reply, Microsoft.UI.Xaml.Controls.ScrollIntoViewAlignment.Leading);
        await Task.Delay(500);
        // If the reply's own view isn't realised yet, the last MessageView on screen is used in
        // its place.
        var view = await Until(() => Shown(list).OfType<Controls.MessageView>()
            .FirstOrDefault(v => v.DataContext?.Equals(reply) == true)
            ?? Shown(list).OfType<Controls.MessageView>().LastOrDefault(), "the latest reply on screen");
        await Until(() => FindIn(view, "msg.regenerate"), "the reply's Regenerate");
        await Until(() => FindIn(view, "msg.more"), "the reply's More");
        AppLog.Note("automation", "walk chat-actions: opening the reply's menu as a right-click does");
        view.OpenMenu();

        // The reply's own menu, read as it stands, with Branch in New Chat in it.
        var branchItem = await Until(() => MenuItem("Branch in New Chat"), "Branch in New Chat in the reply's menu");
        // Each item is read with its text and whether it is enabled, taken from every open popup.
        var menu = Taltedex.Core.Shell.ChatActionsProof.MenuReads(
            InPopups().OfType<Microsoft.UI.Xaml.Controls.MenuFlyoutItem>()
                      .Select(i => (i.Text, (bool)i.IsEnabled)).ToList());
        // MenuReads returns null when the menu reads right, and otherwise the problem to report.
        if (menu is not null) throw new InvalidOperationException(menu);
        await Task.Delay(400);
        await shot("chat-actions-menu");

        // The branch takes the messages up to the reply and opens a chat onto exactly those.
        // The count is worked out here, from the transcript as it stands, so the branch's own
        // transcript can be checked against it once it's there.
        var at = reply.Id;
        // The count is taken from the transcript before the click, so it can't pick up rows the
        // branch adds later; a null from BranchCount means the reply's id isn't among the listed
        // messages.
        var count = Taltedex.Core.Chat.RewindParams.BranchCount(at,
            [.. list.Items.OfType<ViewModels.MessageItem>().Select(vm => vm.Message)])
            ?? throw new InvalidOperationException("the reply isn't in the chat");

        // A real click, falling back to invoking the item when the pointer can't reach it.
        var mark = Taltedex.Core.Shell.WalkProof.LastCallAt(await StandIn(url, "/__menus/state"));
        // Only InvalidOperationException from the click falls back to invoking the item; any other
        // failure ends the walk.
        try
        {
            Mouse.Click(branchItem);
        }
        catch (InvalidOperationException e)
        {
            AppLog.Note("automation", $"walk chat-actions: Branch wasn't clicked ({e.Message}); invoking it");
            Invoke(branchItem);
        }

        // The branch is recognised by a stored id other than the source chat's together with its
        // notice, so the source page, which is still loaded, can't satisfy the wait.
        chat = await Until(() => ChatPage.Current is { IsLoaded: true } c
                                && c.StoredId != "20261005_090000_menus001"
                                && c.NoticeText == "Branched into a new chat." ? c : null,
            "the branch to open with its notice", 30);

        var problem = Taltedex.Core.Shell.ChatActionsProof.BranchOpened(
            chat.StoredId!, chat.ChatTitle, chat.NoticeText, "20261005_090000_menus001", "Trip planning");
        if (problem is not null) throw new InvalidOperationException(problem);

        // And the call it sent, checked against the count worked out above.
        problem = Taltedex.Core.Shell.ChatActionsProof.Branched(await StandIn(url, "/__menus/state"), mark, count);
        if (problem is not null) throw new InvalidOperationException(problem);

        // Both counts must match: rows realised on screen that hold a MessageItem, and the page's
        // own message count. Rows of any other kind are left out of the first.
        await Until(() => Shown(Need(chat, "chat.transcript")).OfType<Controls.MessageView>()
                            .Count(v => v.DataContext is ViewModels.MessageItem) == count
                        && chat.MessageCount == count ? chat : null,
            "the branch's messages", 20);
        await shot("chat-branched");

        // And the notice goes, from both places it shows.
        await Until(() => chat.NoticeText is null
                          && FindIn(chat, "chat.notice") is null
                          && FindIn(chat, "msg.notices") is null ? chat : null, "the notice to go");
        await shot("chat-actions");
    }

    private static void RegisterChatIntroWalks()
    {
        Automation.NamedWalks["chat-intro"] = ChatIntroAsync;
    }

    private static async Task ChatIntroAsync(Func<string, Task> shot)
    {
        if (AppState.Client is not { } client) throw new InvalidOperationException("not signed in");
        var bots = await Until(() => Features.Bots.ListsHub.Current, "the lists");
        var roster = await client.BotsAsync();
        // The bot named "default" is preferred, then the first bot in the roster; an empty roster
        // ends the walk.
        var bot = roster.FirstOrDefault(b => b.Name == "default") ?? roster.FirstOrDefault()
                  ?? throw new InvalidOperationException("no bots");

        // The bot's row in the hub's roster, before any chat is opened on it.
        await Until(() => bots.Bots.Bot(bot.Name), "the roster's row for the bot");

        // Switched on, whatever it was; put back as it was at the end.
        var wasOn = Taltedex.Core.Chat.ChatIntro.IsOn;
        // The switch is set before the try, but its old value is already saved, so the finally
        // block puts it back even if opening the chat fails.
        Taltedex.Core.Chat.ChatIntro.IsOn = true;
        try
        {
            var id = await bots.Sessions.NewChatAsync(bot.Name);
            Navigator.Go(new ChatDestination(bot.Name, id, "New Chat", ""));
            var page = await Until(() => ChatPage.Current is { IsLoaded: true } c && c.StoredId == id ? c : null,
                "the new chat");
            if (page.ChatTitle != "New Chat") throw new InvalidOperationException($"the new chat is titled {page.ChatTitle}");

            // The intro, over an empty transcript, read off the bot the chat is on.
            await Until(() => FindIn(page, "chat.intro"), "the empty chat's intro");
            // The intro must sit over an empty transcript, so any row at all fails the walk.
            if (page.MessageCount != 0) throw new InvalidOperationException($"the new chat has {page.MessageCount} rows");
            var live = bots.Bots.Bot(bot.Name);
            var headed = Taltedex.Core.Chat.ChatIntro.BotName(live.Name, bot.Name);
            var shown = ((TextBlock)Need(page, "chat.intro.title")).Text;
            if (shown != headed)
                throw new InvalidOperationException($"the intro names \"{shown}\", not the bot \"{headed}\"");
            // A heading that equals the chat's title fails, even when it also equals the bot's
            // name.
            if (shown == page.ChatTitle)
                throw new InvalidOperationException("the intro shows the chat's title, not the bot's name");

            // The line, read off the bot's role and model.
            var asset = Taltedex.Core.Chat.ChatIntro.Lines(headed, live.Role, live.Model.Description);
            var read = ((TextBlock)Need(page, "chat.intro.body")).Text;
            if (read != Taltedex.Core.Chat.ChatIntro.Body(asset))
                throw new InvalidOperationException(
                    $"the intro's line reads \"{read}\", not \"{Taltedex.Core.Chat.ChatIntro.Body(asset)}\"");

            // The role, and the Bot Info and Name Chat buttons.
            if ((FindIn(page, "chat.intro.role") as TextBlock)?.Text != asset.Head)
                throw new InvalidOperationException(
                    $"the intro's role reads \"{(FindIn(page, "chat.intro.role") as TextBlock)?.Text}\", not \"{asset.Head}\"");
            Need(page, "chat.intro.info");
            Need(page, "chat.intro.name");
            // The walk fails if a Talk button is present.
            if (FindIn(page, "chat.intro.talk") is not null)
                throw new InvalidOperationException("a Talk button shows; Windows has no Talk");
            AppLog.Note("automation", $"walk chat-intro: \"{shown}\" / role \"{asset.Head}\" / \"{read}\", Bot Info and Name Chat");

            // And a draft over it — a chat can be entered into while its intro shows.
            var box = (TextBox)Need(page, "chat.composer");
            box.Focus(Microsoft.UI.Xaml.FocusState.Keyboard);
            // If typed keys don't reach the box, the text is set directly with the caret at its
            // end, so the draft checks that follow still have words to check.
            if (!await KeysAsync(() => Keys.Type(IntroDraft), () => box.Text == IntroDraft, "typing"))
            {
                box.Text = IntroDraft;
                box.SelectionStart = IntroDraft.Length;
            }
            await shot("chat-intro");

            // Off: "No messages yet" for a screen reader in place of the intro, the draft kept.
            Taltedex.Core.Chat.ChatIntro.IsOn = false;
            await Until(() => FindIn(page, "chat.intro.off"), "\"No messages yet\" for a screen reader");
            if (FindIn(page, "chat.intro") is not null)
                throw new InvalidOperationException("the intro still shows with the switch off");
            BoxKept(page, box);
            await shot("chat-intro-off");

            // On again: the intro comes back, the draft still kept.
            Taltedex.Core.Chat.ChatIntro.IsOn = true;
            await Until(() => FindIn(page, "chat.intro"), "the intro, switched on again");
            if (FindIn(page, "chat.intro.off") is not null)
                throw new InvalidOperationException("\"No messages yet\" stays over the intro");
            BoxKept(page, box);

            // Then send: the first row arrives in place of the intro, and the fake's
            // `/__menus/state` shows what was sent.
            var url = client.Session.Address.ToString();
            // The position is taken before Enter, so only the calls from this send are checked.
            var mark = Taltedex.Core.Shell.WalkProof.LastCallAt(await StandIn(url, "/__menus/state"));
            // 0x0D is the Enter key; if pressing it doesn't add a row, the Send button is invoked.
            if (!await KeysAsync(() => Keys.Press(0x0D), () => page.MessageCount > 0,
                    "Enter"))
                Invoke(Need(page, "chat.send"));

            // The first row, and no intro over it.
            await Until(() => page.MessageCount > 0 && FindIn(page, "chat.intro") is null
                                                    && FindIn(page, "chat.intro.off") is null ? page : null,
                "the first row in place of the intro");
            await Task.Delay(800);

            var sent = Taltedex.Core.Shell.WalkProof.QuickSentInChat(
                await StandIn(url, "/__menus/state"), mark, IntroDraft);
            // QuickSentInChat returns null when the send checks out; its message is reworded to
            // name the intro's chat wherever it says "the tile".
            if (sent is not null)
                throw new InvalidOperationException(sent.Replace("the tile", "the intro's chat"));
            // Checked again after the pause, so an intro that comes back late is still caught.
            if (FindIn(page, "chat.intro") is not null)
                throw new InvalidOperationException("the intro came back over the first row");
            await shot("chat-intro-sent");
        }
        finally
        {
            // Runs whether the walk passes or throws, so a failed walk never leaves the intro
            // switched on.
            Taltedex.Core.Chat.ChatIntro.IsOn = wasOn;
        }
    }

    /// The draft words, in the chat's own box, with the keyboard still in it.
    private static void BoxKept(ChatPage page, TextBox box)
    {
        if (box.Text != IntroDraft)
            throw new InvalidOperationException($"the box reads \"{box.Text}\", not the typed words");
        // Focus must be on this exact TextBox instance, not just on any TextBox in the window.
        if (Microsoft.UI.Xaml.Input.FocusManager.GetFocusedElement(page.XamlRoot) is not TextBox focused
            || ReferenceEquals(focused, box) == false)
            throw new InvalidOperationException("the box lost the keyboard");
    }

    /// <summary>
    /// Walks are keyed by name, so registering a name a second time replaces the walk registered
    /// before it.
    /// </summary>
    public static void Register()
    {
        Automation.NamedWalks["new-chat-draft"] = NewChatDraftAsync;
        Automation.NamedWalks["new-chat-bare"] = NewChatBareAsync;
        Automation.NamedWalks["settings-auto-archive-on"] = AutoArchiveOnAsync;
        Automation.NamedWalks["shortcuts-sheet"] = ShortcutsSheetAsync;
        Automation.NamedWalks["open-quickly"] = OpenQuicklyAsync;
        Automation.NamedWalks["chat-find"] = ChatFindAsync;
        Automation.NamedWalks["type-to-chat"] = TypeToChatAsync;
        Automation.NamedWalks["tasks-sort-select"] = TasksSortSelectAsync;
        Automation.NamedWalks["chat-keys"] = ChatKeysAsync;
        Automation.NamedWalks["sidebar-search"] = SidebarSearchAsync;
        Automation.NamedWalks["about-licenses"] = AboutLicensesAsync;
        Automation.NamedWalks["about-detailed-log"] = AboutDetailedLogAsync;
        Automation.NamedWalks["quick-actions"] = QuickActionsAsync;
        Automation.NamedWalks["new-chat-sheet"] = NewChatSheetAsync;
        Automation.NamedWalks["quick-action-send"] = QuickActionSendAsync;
        Automation.NamedWalks["quick-action-run"] = QuickActionRunAsync;
        Automation.NamedWalks["tasks-select-actions"] = TasksSelectActionsAsync;
        RegisterWindowWalks();
        Automation.NamedWalks["sidebar-group-chats"] = SidebarGroupChatsAsync;
        RegisterTranscriptWalks();
        RegisterGroupRoomWalks();
        RegisterChatActionsWalks();
        RegisterGoalsWalks();
        RegisterGroupManageWalks();
        RegisterSettingsWindowWalks();
        RegisterSelectionAndBarsWalks();
        RegisterA11yAuditWalks();
        RegisterReadAloudWalks();
        RegisterToastsWalks();
        RegisterGroupActivityWalks();
        RegisterKeyboardOnlyWalks();
        RegisterGroupMentionsWalks();
        RegisterTextScaleWalks();
        RegisterReadRepliesAloudWalks();
        RegisterSettingsFileWalks();
        RegisterChatIntroWalks();
        RegisterNewChatHereWalks();
        RegisterArchiveUndoWalks();
        RegisterStarMapFirstOpenWalks();
        RegisterAppearanceWalks();
        RegisterPageCardsWalks();
        RegisterMathWalks();
        RegisterSettledQuestionsWalks();
        RegisterScreenWalks();
        RegisterScreenSetupWalks();
        RegisterDeliveryWalks();
        RegisterRowStepsWalks();
        RegisterThinkingWalks();
        RegisterSessionsHeaderWalks();
    }

    // --- new-chat-draft: a /new line, sent in the open chat — a draft, not a failure --

    /// A `/new` line typed into an open chat and sent opens a new chat under the same bot,
    /// with the rest of the line in the new chat's box, and sends nothing.
    private static async Task NewChatDraftAsync(Func<string, Task> shot)
    {
        if (AppState.Client is not { } client) throw new InvalidOperationException("not signed in");
        var bots = await client.BotsAsync();
        var bot = bots.FirstOrDefault(b => b.Name == "default") ?? bots.FirstOrDefault()
                  ?? throw new InvalidOperationException("no bots");
        var storedId = await client.BotChatIdAsync(bot);
        Navigator.Go(new ChatDestination(bot.Name, storedId, bot.DisplayName, ""));
        var old = await Until(() => ChatPage.Current is { IsLoaded: true } c && c.StoredId == storedId ? c : null,
            "the bot's chat");
        await Until(() => Features.Bots.ListsHub.Current?.Bots.Bot(bot.Name) is not null ? old : null,
            "the roster");
        await Task.Delay(1500);          // time for the chat to settle
        var url = client.Session.Address.ToString();
        // The position is taken before anything is typed, so every call from the typing and the
        // Enter falls after it.
        var mark = Taltedex.Core.Shell.WalkProof.LastCallAt(await StandIn(url, "/__menus/state"));

        var box = (TextBox)await Until(() => FindIn(old, "chat.composer"), "the message box");
        box.Focus(Microsoft.UI.Xaml.FocusState.Keyboard);
        if (!await KeysAsync(() => Keys.Type("/new draft words"), () => box.Text == "/new draft words",
                "typing"))
        {
            box.Text = "/new draft words";
            box.SelectionStart = "/new draft words".Length;
        }
        // Checked after the fallback too, so the walk fails if neither typing nor setting the text
        // leaves the full line in the box.
        if (box.Text != "/new draft words")
            throw new InvalidOperationException($"the box reads \"{box.Text}\"");
        // A press of Enter counts only once the current page changes; otherwise Send is invoked on
        // the old page.
        if (!await KeysAsync(() => Keys.Press(0x0D), () => ChatPage.Current != old,
                "Enter"))
            Invoke(Need(old, "chat.send"));

        // A fresh chat, the words after `/new` still in its box, nothing sent anywhere.
        var page = await Until(() => ChatPage.Current is { IsLoaded: true } c
                                   && c != old && c.StoredId != storedId ? c : null,
            "the new chat");
        if (page.ChatTitle != "New Chat")
            throw new InvalidOperationException($"the new chat is titled {page.ChatTitle}");
        var newBox = (TextBox)Need(page, "chat.composer");
        await Until(() => newBox.Text == Draft ? newBox : null, "\"draft words\" in the new chat's box");
        // The pause lets any send still in progress reach the log before it is read, and the box
        // is checked again after it.
        await Task.Delay(1000);
        var sent = Taltedex.Core.Shell.WalkProof.NewChatSentNothing(
            await StandIn(url, "/__menus/state"), mark, bot.Name);
        if (sent is not null) throw new InvalidOperationException(sent);
        if (newBox.Text != Draft) throw new InvalidOperationException($"the new chat's box reads \"{newBox.Text}\"");
        await shot("new-chat-draft");
    }
}
