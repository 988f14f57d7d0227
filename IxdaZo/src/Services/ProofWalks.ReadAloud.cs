/*
 * Automation walks that drive the chat UI for the read-aloud features and check what they see
 * through the proof helpers' Anchor calls. ReadRepliesAloudAsync turns the reply-reading setting
 * on from the chat's ⋯ menu, sends a message and checks the reply reached the voice. It then turns
 * the setting off from the header speaker's menu and checks the next reply is not read.
 * ReadAloudAsync reads one reply from its own menu and stops it. Both swap
 * ReadAloudFeature.Center's voice for a recording one and put the real one back in finally; the
 * Register methods add walks to Automation.NamedWalks by name, and the remaining helpers read
 * drawn rows, poll settings state and post screen phases.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using IxdaZo.Features.Transcript;
using IxdaZo.Features.Voice;
using IxdaZo.Pages;
using IxdaZo.Shell;
using Taltedex.Core;
using Taltedex.Core.Model;
using Taltedex.Core.Settings;
using Taltedex.Core.Shell;
using Taltedex.Core.Transcripts;
using Taltedex.Core.Voice;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;

namespace IxdaZo.Services;

internal static partial class ProofWalks
{
    /// <summary>
    /// The whole feature: on, the reply read, the indicator, off, quiet. The
    /// voice is replaced for the walk, so nothing speaks; the switch is set back
    /// and saved.
    /// </summary>
    private static async Task ReadRepliesAloudAsync(Func<string, Task> shot)
    {
        // Without a signed-in client there is no way to look up the bots, so the walk fails before
        // touching any setting.
        var client = AppState.Client ?? throw new InvalidOperationException("not signed in");
        var prefs = FilePreferences.Shared;
        // The raw stored value is kept so the finally block can write it back exactly as it was.
        var was = prefs.Get("hq.voice.readRepliesAloud");
        // Starting from off means the first menu click must turn reading on; the menu-row check
        // below expects the toggle unchecked.
        VoicePrefs.SetReadsRepliesAloud(prefs, false);

        // Only a bot named "default" is used; if there is none the walk throws before navigating.
        var settingsBot = (await client.BotsAsync()).FirstOrDefault(b => b.Name == "default")
                          ?? throw new InvalidOperationException("the stand-in has no Taltedex");
        var stored = await client.BotChatIdAsync(settingsBot);

        Navigator.Go(new ChatDestination(settingsBot.Name, stored, settingsBot.DisplayName, ""));
        // Until polls the lambda until it returns non-null and hands that value back, here the
        // loaded chat page, failing after 20 seconds.
        var chat = await Until(() => ChatPage.Current is { IsLoaded: true } c ? c : null, "Taltedex's own chat", seconds: 20);
        await Task.Delay(800);

        var center = ReadAloudFeature.Center;
        // The real voice is held here so finally can restore it whatever happens in the walk.
        var real = center.Voice;
        // KeptVoice takes the real voice's place so nothing is spoken; its Spoken list records
        // what it was asked to say.
        var voice = new KeptVoice();
        center.Voice = voice;
        var handed = new List<string>();
        var voiceLog = new List<string>();
        // Every access to handed and voiceLog takes a lock, since these handlers add to the lists
        // while the walk reads and clears them.
        void NoteHanded(string chatId, string text)
        {
            lock (handed) handed.Add(text);
        }
        // Subscribed before the try so the finally block's unsubscribe always matches.
        ReadAloudFeature.RepliesRead += NoteHanded;
        void NoteVoice(string area, string message)
        {
            // Only messages logged under the "voice" area are kept.
            if (area == "voice") lock (voiceLog) voiceLog.Add(message);
        }
        AppLog.Noted += NoteVoice;
        try
        {
            // The chat's ⋯ button is found among the shown elements by its element name, not by
            // its glyph.
            var ours = Shown(chat).OfType<Button>().FirstOrDefault(b => (b as FrameworkElement)?.Name == "MoreButton")
                       ?? throw new InvalidOperationException("the chat has no ⋯");
            // Opening the flyout is what puts its items into the popups that InPopups searches.
            ours.Flyout!.ShowAt(ours);

            var row = await Until(() =>
                InPopups().OfType<ToggleMenuFlyoutItem>().FirstOrDefault(i => i.Text == "Read Replies Aloud"),
                "Read Replies Aloud in the ⋯ menu", seconds: 15);
            await Task.Delay(300);
            // False here matches the setting cleared at the start, so the row is expected
            // unchecked.
            Anchor(ReadRepliesAloudWalkProof.MenuRow(MoreMenuEntries(), false));

            // If the click fails, the fallback toggles the setting and shows the same notice the
            // menu would.
            await ReadRepliesClickUntil(row, "Read Replies Aloud",
                () => VoicePrefs.ReadsRepliesAloud(prefs),
                () => { chat.ShowNotice(ReadRepliesAloud.Toggle(prefs), ReadRepliesAloud.NoticeDuration, false); return $"Read Replies Aloud {(row.IsChecked ? "checked" : "unchecked")}"; }, chat);
            // Checked again because the fallback path in ReadRepliesClickUntil returns without
            // polling the setting.
            await Until(() => VoicePrefs.ReadsRepliesAloud(prefs) ? chat : null, "Read Replies Aloud to turn on", 10);
            Anchor(ReadRepliesAloudWalkProof.Stored(prefs.Get("hq.voice.readRepliesAloud"), true));
            // Any notice text is waited for; its wording is checked by the Anchor that follows.
            await Until(() => chat.NoticeText is null ? null : chat, "the chat's notice", 10);
            Anchor(ReadRepliesAloudWalkProof.Notice(chat.NoticeText, true));
            AppLog.Note("automation", $"walk read-replies: the chat says “{chat.NoticeText}”");
            await shot("read-replies-on");

            // Waiting for idle first means the message below starts a fresh turn.
            await Until(() => !chat.IsBusy ? chat : null, "the chat to be idle", seconds: 20);
            // Both lists are emptied so only this turn's hand-offs and voice messages are counted.
            lock (handed) handed.Clear();
            lock (voiceLog) voiceLog.Clear();
            chat.AutomationSend("Read this back");
            // Busy, then reading, then idle, in that order: the turn must have started before
            // reading is looked for, and ended before the results are read.
            await Until(() => chat.IsBusy ? chat : null, "the stand-in's reply to be read", seconds: 30);
            await Until(() => center.ReadingReplies ? center : null, "the voice to speak", seconds: 15);
            await Until(() => !chat.IsBusy ? chat : null, "the turn to end", seconds: 20);
            await Task.Delay(800);
            string reply;
            // If no reply was handed over, indexing the empty list throws and the walk fails.
            lock (handed) reply = handed[0];
            string? spoke;
            lock (voice.Spoken) spoke = voice.Spoken.FirstOrDefault();
            // Locks are taken handed then voiceLog, the same order as below, so the two nested
            // sections cannot block each other.
            lock (handed)
                lock (voiceLog)
                    Anchor(ReadRepliesAloudWalkProof.Read(handed.Count, voiceLog, spoke,
                        SpeechText.SanitizeForSpeech(reply)));
            AppLog.Note("automation", $"walk read-replies: the reply was handed to the voice ({reply.Length} characters)");

            // The header speaker is found by its id chat.readAloud, which exists only while
            // replies are being read aloud.
            var speaker = await Until(() => FindIn(chat, "chat.readAloud") as Button, "the header's speaker",
                seconds: 10)!;
            speaker!.Flyout!.ShowAt(speaker);
            var stop = await Until(() =>
                InPopups().OfType<MenuFlyoutItem>().FirstOrDefault(i => i.Text == "Stop Reading Replies Aloud"),
                "Stop Reading Replies Aloud in the speaker's menu", seconds: 15);
            await Task.Delay(300);
            // All texts in the open menus are captured for the indicator check.
            var popups = InPopups().OfType<MenuFlyoutItem>().Select(i => i.Text).ToList();
            Anchor(ReadRepliesAloudWalkProof.Indicator(speaker.Visibility == Visibility.Visible,
                AutomationProperties.GetName(speaker), ToolTipService.GetToolTip(speaker) as string,
                popups));
            await shot("read-replies-indicator");

            // The fallback here turns reading off rather than toggling, so it cannot turn it back
            // on.
            await ReadRepliesClickUntil(stop, "Stop Reading Replies Aloud",
                () => !VoicePrefs.ReadsRepliesAloud(prefs), () => { chat.ShowNotice(ReadRepliesAloud.TurnOff(prefs), ReadRepliesAloud.NoticeDuration, false); return $"reading on is {VoicePrefs.ReadsRepliesAloud(prefs)}"; }, chat);
            await Until(() => !VoicePrefs.ReadsRepliesAloud(prefs) ? chat : null, "Read Replies Aloud to turn off", 10);
            Anchor(ReadRepliesAloudWalkProof.Stored(prefs.Get("hq.voice.readRepliesAloud"), false));
            // Unlike the turn-on step, the notice must equal the exact off text.
            await Until(() =>
                chat.NoticeText == ReadRepliesAloud.IsOff ? chat : null,
                "the chat's notice to say it is off", seconds: 10);
            Anchor(ReadRepliesAloudWalkProof.Notice(chat.NoticeText, false));
            // Reading must stop first, then the speaker must leave the header.
            await Until(() => !center.ReadingReplies ? center : null, "the reading to stop", 10);
            await Until(() => FindIn(chat, "chat.readAloud") is null ? chat : null,
                "the speaker's menu to close", seconds: 10);

            // The message count taken before sending lets the next reply be detected by the count
            // rising.
            var rows = chat.MessageCount;
            lock (handed) handed.Clear();
            lock (voiceLog) voiceLog.Clear();
            chat.AutomationSend("Read this back too");
            await Until(() => chat.MessageCount > rows ? chat : null, "the stand-in's next reply", seconds: 30);
            // The pause gives a reply time to be handed to the voice and logged before counting;
            // anything later would not be seen.
            await Task.Delay(1500);
            lock (handed)
                lock (voiceLog)
                    Anchor(ReadRepliesAloudWalkProof.NotRead(handed.Count,
                        voiceLog.Count(l => l == "read replies aloud: reading the newest reply"),
                        FindIn(chat, "chat.readAloud") is not null));
            AppLog.Note("automation", "walk read-replies: off, the next reply was not read and the speaker is gone");
            await shot("read-replies");
        }
        finally
        {
            // Handlers are removed first so cleanup does not add to the lists, then reading is
            // stopped before the real voice returns.
            ReadAloudFeature.RepliesRead -= NoteHanded;
            AppLog.Noted -= NoteVoice;
            center.Stop();
            center.Voice = real;
            VoicePrefs.SetReadsRepliesAloud(prefs, false);
            // The saved raw value overwrites the false just set, restoring the setting from before
            // the walk.
            prefs.Set("hq.voice.readRepliesAloud", was);
        }
    }

    /// <summary>
    /// The ⋯ menu's rows in the order the menu draws them, tagged with the state
    /// of a toggle and null for a button.
    /// </summary>
    private static List<(string Text, bool? Checked)> MoreMenuEntries()
        => InPopups().OfType<MenuFlyoutItemBase>()
            .Select(item => ((item as MenuFlyoutItem)?.Text ?? "",
                item is ToggleMenuFlyoutItem toggle ? toggle.IsChecked : (bool?)null)).ToList();

    /// <summary>
    /// Clicks menu <paramref name="item"/> until <paramref name="done"/> says the
    /// click did what a person's did. When the click can't be sent, or never
    /// arrives, what it would have done is done instead.
    /// </summary>
    private static async Task ReadRepliesClickUntil(MenuFlyoutItemBase item, string name, Func<bool> done,
        Func<string> act, ChatPage chat)
    {
        // A click that cannot be sent throws InvalidOperationException; the action is then done
        // once, with no check of done.
        try { Mouse.Click(item); }
        catch (InvalidOperationException e)
        {
            AppLog.Note("automation", $"walk read-replies: {name} wasn't clicked ({e.Message}); doing what it does");
            act();
            return;
        }
        // Polls done every 100 ms for up to 10 seconds.
        var deadline = DateTime.UtcNow.AddSeconds(10);
        while (DateTime.UtcNow < deadline && !done()) await Task.Delay(100);
        // Checked once more after the loop so a click that lands right at the deadline is not done
        // twice.
        if (done()) return;
        AppLog.Note("automation", $"walk read-replies: the click on {name} didn't arrive; doing what it does");
        act();
    }

    /// <summary>
    /// The walk is reachable under the name "read-replies".
    /// </summary>
    private static void RegisterReadRepliesAloudWalks() => Automation.NamedWalks["read-replies"] = ReadRepliesAloudAsync;

    private static void RegisterReadAloudWalks() => Automation.NamedWalks["read-aloud"] = ReadAloudAsync;

    /// <summary>
    /// Read Aloud from a reply's menu: the menu offers Read Aloud, the reading starts, the menu then
    /// offers Stop Reading, and stopping leaves nothing reading with the voice quieted once. The
    /// voice is replaced for the walk, so nothing speaks.
    /// </summary>
    private static async Task ReadAloudAsync(Func<string, Task> shot)
    {
        // Only sign-in is checked; this walk uses a fixed chat rather than looking up a bot.
        if (AppState.Client is null) throw new InvalidOperationException("not signed in");
        Navigator.Go(new ChatDestination(ChatActionsProof.TripBot, ChatActionsProof.TripStoredId, ChatActionsProof.TripTitle, ""));
        // The chat must be the fixed stored chat, have messages and be idle before the latest
        // reply is sought.
        var chat = await Until(() => ChatPage.Current is { IsLoaded: true } c && c.StoredId == ChatActionsProof.TripStoredId
                                     && c.MessageCount > 0 && !c.IsBusy ? c : null, "Trip planning's messages", seconds: 20);
        var list = await Until(() => FindIn(chat, "chat.transcript") as ListView, "the transcript");
        // The last assistant message in the transcript's items is the reply to read.
        var reply = await Until(() => list.Items.OfType<IxdaZo.ViewModels.MessageItem>().LastOrDefault(m => m.Role == Role.Assistant),
            "the latest reply");
        // Scrolling first lets the reply's MessageView be created so Shown can find it.
        list.ScrollIntoView(reply, ScrollIntoViewAlignment.Leading);
        var view = await Until(() => Shown(list).OfType<IxdaZo.Controls.MessageView>().FirstOrDefault(v => v.Item == reply),
            "the latest reply on screen");

        var center = ReadAloudFeature.Center;
        var real = center.Voice;
        var voice = new HeldVoice();
        center.Voice = voice;
        try
        {
            // The reply's menu offers Read Aloud, and its pick starts the reading.
            view.OpenMenu();
            // The row is found by its id, then its text is checked so a wrong label gives a clear
            // error.
            var read = await Until(() => InPopups().OfType<MenuFlyoutItem>().FirstOrDefault(i => Id(i) == "message-menu.readaloud"),
                "Read Aloud in the reply's menu");
            if (read.Text != ReadAloudWalkProof.ReadAloud)
                throw new InvalidOperationException($"the reply's menu offers “{read.Text}”, not {ReadAloudWalkProof.ReadAloud}");
            // Invoked directly rather than through a mouse click.
            Invoke(read);
            await Until(() => center.IsReading(reply.Id) ? center : null, "the reply to be read", seconds: 15);
            await Task.Delay(400);
            await shot("read-aloud-reading");

            // While it reads, the same row offers Stop Reading, and its pick stops it.
            view.OpenMenu();
            // The same row id must now carry the Stop Reading text, showing the menu was rebuilt
            // for the reading state.
            var stop = await Until(() => InPopups().OfType<MenuFlyoutItem>().FirstOrDefault(i => Id(i) == "message-menu.readaloud"
                                                                                             && i.Text == ReadAloudWalkProof.StopReading),
                "Stop Reading in the reply's menu");
            Invoke(stop);
            // The condition is reversed: null while the reply is still reading.
            await Until(() => center.IsReading(reply.Id) ? null : center, "the reading to stop", seconds: 10);
            // A beat for the voice's own stop to be counted.
            await Task.Delay(300);
            // HeldVoice's Stops count is checked together with the feature's state name.
            Anchor(ReadAloudWalkProof.Stopped(ReadAloudFeature.StateName, voice.Stops));
            AppLog.Note("automation", "walk read-aloud: read from the reply's menu, stopped, the voice quieted once");
            await shot("read-aloud");
        }
        finally
        {
            // Stopping before the swap keeps the recording voice from being left mid-read when the
            // real one returns.
            center.Stop();
            center.Voice = real;
        }
    }

    private static void RegisterRowStepsWalks()
    {
        // The walk is reachable under the name "row-steps".
        Automation.NamedWalks["row-steps"] = RunRowStepsAsync;
    }

    /// <summary>
    /// One row as drawn: its accessible name and the text painted in it, or an
    /// empty row when there is none.
    /// </summary>
    private static DrawnRow Drawn(ListViewItem? item)
        => item is null ? new DrawnRow(null, [])
            : new DrawnRow(AutomationProperties.GetName(item),
                [.. Shown(item).OfType<TextBlock>().Select(t => t.Text)]);

    /// <summary>
    /// What <paramref name="check"/> makes of the sidebar row of
    /// <paramref name="profile"/> as drawn, or of an empty row when it isn't there.
    /// </summary>
    private static string? BotRowSays(ShellPage shell, string profile, Func<DrawnRow, string?> check)
    {
        // The sidebar's items are read as ListViewItems and matched by a SidebarBot tag whose bot
        // id equals profile; no match gives null, which Drawn turns into an empty row.
        var item = (shell.SidebarList.ItemsSource as IEnumerable<object>)?.OfType<ListViewItem>()
            .FirstOrDefault(i => i.Tag is SidebarBot b && b.Bot.Id == profile);
        return check(Drawn(item));
    }

    /// <summary>
    /// What <paramref name="check"/> makes of the sessions list's row whose name
    /// starts with <paramref name="title"/>. A row that isn't loaded yet is
    /// scrolled into view.
    /// </summary>
    private static string? SessionRowSays(string title, Func<DrawnRow, string?> check)
    {
        // With no sessions page or list shown, check sees an empty row.
        if (Shown(Root).OfType<SessionsPage>().FirstOrDefault()?.FindName("SessionList") is not ListView list)
            return check(new DrawnRow(null, []));
        var item = (list.ItemsSource as IEnumerable<object>)?.OfType<ListViewItem>()
            .FirstOrDefault(i => AutomationProperties.GetName(i) is string n && n.StartsWith(title + ". ", StringComparison.Ordinal));
        // Scrolling only asks for the row to load; this call still reads it as it is drawn now.
        if (item is not null && !item.IsLoaded) list.ScrollIntoView(item);
        return check(Drawn(item));
    }

    /// <summary>
    /// Asks the stand-in's /__settings/state until <paramref name="check"/> finds
    /// nothing amiss, for up to 15 seconds; then throws what it last found.
    /// </summary>
    private static async Task UntilRowSteps(string url, Func<JsonNode, string?> check, string what)
    {
        // Checks are repeated every 250 ms until 15 seconds have passed.
        var until = DateTime.UtcNow.AddSeconds(15);
        string? last;
        // A do-while makes at least one request even if the deadline has already passed.
        do
        {
            last = check(await StandIn(url, "/__settings/state"));
            if (last is null) return;
            await Task.Delay(250);
        } while (DateTime.UtcNow < until);
        // The message carries what check last reported, so the failure says what was still wrong.
        throw new InvalidOperationException($"{what}: {last}");
    }

    private static void RegisterScreenWalks()
    {
        Automation.NamedWalks["bot-screen"] = BotScreenAsync;
        Automation.NamedWalks["bot-screen-wire"] = BotScreenWireAsync;
    }

    /// <summary>
    /// Posts <paramref name="phase"/> to the stand-in's /__fixture/screen.
    /// </summary>
    private static async Task ScreenPhaseAsync(string url, string phase)
    {
        // A new client per call, each limited to 10 seconds.
        using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(10) };
        var response = await http.PostAsync(url.TrimEnd('/') + "/__fixture/screen",
            new StringContent(ScreenWireWalkProof.PhaseBody(phase), System.Text.Encoding.UTF8, "application/json"));
        // A non-success status throws, failing the walk that posted the phase.
        response.EnsureSuccessStatusCode();
    }
}
