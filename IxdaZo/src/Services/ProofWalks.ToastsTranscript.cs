/*
 * Drives two automation walks over the live desktop app against a local fixture server. The toasts
 * walk first checks the recorded toast buttons in memory. It then opens chat A and chat B, has the
 * server raise warm, failure, away and cold events, waits for each toast in ToastLog, reads it
 * back from Windows, and asserts through the quiet probe which chat is selected at each step. The
 * transcript-extras walk swaps in a loopback link-preview source for its run. It then reads a
 * fixture chat's bubbles, link chip, table sheet, usage-limit card, Models sheet and send-failure
 * notice, and compares each with WalkProof checks and the server's recorded state. Both walks
 * throw on the first mismatch.
 */
using System.Diagnostics;
using System.Net.Http;
using System.Text.Json.Nodes;
using System.Threading;
using Taltedex.Core;
using Taltedex.Core.Model;
using Taltedex.Core.Notifications;
using Taltedex.Core.Shell;
using Taltedex.Core.Transcripts;
using IxdaZo.Features.Notifications;
using IxdaZo.Pages;
using IxdaZo.Shell;
using IxdaZo.ViewModels;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;

namespace IxdaZo.Services;

internal static partial class ProofWalks
{
    /// <summary>
    /// Every step is bracketed by a quiet check of the chat expected to be selected. The walk
    /// either returns early after leaving a cold toast receipt, or ends by noting the cold toast's
    /// open gap.
    /// </summary>
    private static async Task ToastsAsync(Func<string, Task> shot, Taltedex.Core.Notifications.ToastQuietProbe quiet)
    {
        // Both preconditions throw before any UI is touched.
        var proof = Automation.Desktop ?? throw new InvalidOperationException("requires the opted-in Windows runner");
        var client = AppState.Client ?? throw new InvalidOperationException("not signed in");
        // The walk runs only when it is not in app-only mode, is signed in to the loopback fixture
        // address, and the runner stamp rebuilt from environment variables equals the stamp
        // Automation.Desktop holds.
        if (Automation.AppOnly
            || client.Session.Address.ToString() != "http://127.0.0.1:9736"
            || DesktopProof.ForRunner(Environment.GetEnvironmentVariable, OperatingSystem.IsWindows())?.Stamp
                != proof.Stamp)
            throw new InvalidOperationException("wrong fixture for the desktop reply walk");
        // Record throws on a button whose label or route is wrong, so recording every button of
        // the sample approval checks them all.
        var recorded = new RecordedToastActions();
        foreach (var button in RecordedToastActions.Sample().Buttons) recorded.Record(button);
        Note("sensitive labels and routing verified in memory only; no action sent");
        // RequireChat is repeated around each await on the client, so a selection change during
        // the call is caught at the next check.
        quiet.RequireChat(QuietChat.B);
        var bots = await client.BotsAsync();
        // Single throws when the fixture has no bot with that name or more than one.
        var sam = bots.Single(b => b.Name == "sam");
        var defaultBot = bots.Single(b => b.Name == "default");
        quiet.RequireChat(QuietChat.B);
        var storedA = await client.BotChatIdAsync(sam);
        quiet.RequireChat(QuietChat.B);
        var storedB = await client.BotChatIdAsync(defaultBot);
        // Chat A is sam's stored chat and chat B is default's; any other ids mean the wrong
        // fixture was loaded.
        if (storedA != "20260929_120000_aabbcc02" || storedB != "20260929_120000_aabbcc01")
            throw new InvalidOperationException("wrong fixture chats");
        quiet.RequireChat(QuietChat.B);
        Navigator.Go(new ChatDestination(sam.Name, storedA!, sam.DisplayName));
        await Showing(storedA!);
        // Waits until chat A's page exposes a runtime id, so chat A has a live session before the
        // walk goes back to chat B.
        await Until(ChatARuntime, "chat A's runtime id");
        // Chat A is now expected to be selected, so settling checks chat A. Then chat B is shown
        // again, and every check from here on expects chat B until the warm toast opens chat A.
        await SettleAsync(QuietChat.A);
        Navigator.Go(new ChatDestination(defaultBot.Name, storedB!, defaultBot.DisplayName));
        await Showing(storedB!);
        await SettleAsync(QuietChat.B);
        // With the shared log empty, each later toast is judged only against records raised by
        // this walk.
        ToastLog.Shared.Clear();
        // The window, chat B's page and the overlapped presenter are captured here so the walk can
        // later detect a replaced window or presenter.
        var window = App.Window ?? throw QuietWalkStopped.Incomplete();
        var sourceB = ChatPage.Current ?? throw QuietWalkStopped.Incomplete();
        var presenter = (window.AppWindow.Presenter as OverlappedPresenter)
                        ?? throw QuietWalkStopped.Incomplete();
        // Redirects and the proxy are off and the base address is fixed, so RaiseToastAsync posts
        // relative paths straight to the fixture server; the client is disposed in the finally
        // block.
        var http = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false, UseProxy = false })
        {
            BaseAddress = new Uri("http://127.0.0.1:9736"),
            Timeout = TimeSpan.FromSeconds(10),
        };
        try
        {
            quiet.RequireChat(QuietChat.B);
            await shot("toast-before-reply");
            quiet.Checkpoint(QuietPoint.BeforeFirst);
            // The warm reply passes its phase so the Windows read-back can tell warm from cold;
            // reply.Item2 carries any gap for use when the warm toast is invoked.
            var reply = await RaiseToastAsync(
                "/__toast/warm",
                "message.complete",
                proof.Copy(ReplyPhase.Warm),
                ReplyPhase.Warm);
            quiet.RequireChat(QuietChat.B);
            await shot("toast-reply");
            // The failure toast uses no reply phase and is checked against the failure copy.
            var failure = await RaiseToastAsync("/__toast/failure", "turnError", ToastsWalkProof.Failure);
            quiet.RequireChat(QuietChat.B);
            await shot("toast-failure");
            quiet.RequireChat(QuietChat.B);
            // Minimizing is only attempted on the same window and presenter captured earlier.
            if (!ReferenceEquals(App.Window, window) || window.AppWindow.Presenter != presenter)
                throw QuietWalkStopped.Incomplete();
            quiet.Checkpoint(QuietPoint.BeforeAway);
            presenter.Minimize();
            // Polls the live window, not the captured one, until its overlapped presenter reports
            // Minimized.
            await Until(() => { var live = App.Window; return (live?.AppWindow.Presenter as OverlappedPresenter)?.State == OverlappedPresenterState.Minimized
                ? live.AppWindow.Presenter as OverlappedPresenter : null; },
                "the window minimized", 15);
            // A half-second pause separates minimizing from raising the away event.
            await Task.Delay(500);
            var awayPair = await RaiseToastAsync("/__toast/away", "message.complete", ToastsWalkProof.ReplyAway);
            var away = awayPair.Item1;
            // The away lifetime is checked while the window is still minimized, before Restore.
            quiet.RequireAwayLifetime();
            presenter.Restore();
            await Showing(storedB!);
            quiet.Checkpoint(QuietPoint.AfterAway);
            await shot("toast-reply-away");
            quiet.RequireChat(QuietChat.B);
            // A null receipt means nothing to report; a receipt beginning "bug:" fails the walk,
            // and any other receipt is only noted.
            var receipt = ToastsWalkProof.AwayDelivered(away, NotificationsFeature.Elevation);
            if (receipt != null)
            {
                if (receipt.StartsWith("bug:", StringComparison.Ordinal))
                    throw new InvalidOperationException(receipt);
                Note(receipt);
            }
            // When registered, the observed value is the Windows notification setting, or
            // "unavailable (TypeName)" if reading it throws; otherwise it is the registration gap,
            // or "not registered" when no gap is given.
            var (setting, settingGap) = NotificationsFeature.Registration;
            var observed = settingGap ?? "not registered";
            if (setting)
                try
                {
                    observed = Microsoft
                        .Windows
                        .AppNotifications
                        .AppNotificationManager
                        .Default
                        .Setting
                        .ToString();
                }
                catch (Exception ex)
                {
                    observed = "unavailable (" + ex.GetType().Name + ")";
                }
            Note(ToastsWalkProof.BannerObservation([reply.Item1, failure.Item1, away], observed));
            await Showing(storedB!);
            // Counting activations before the invoke lets the gap branch prove that no activation
            // happened.
            var activations = NotificationsFeature.WarmActivations;
            quiet.RequireChat(QuietChat.B);
            // A gap already found for the warm toast is reused; otherwise the reply probe invokes
            // it, and a null result means the invocation was reported.
            var gap = reply.Item2 ?? await InvokeWarmAsync();
            var afterWarm = QuietChat.B;
            // afterWarm tracks which chat later checks expect: chat A once the invoke has opened
            // it, otherwise chat B.
            if (gap == null)
            {
                await Until(() => ChatPage.Current is { } c && c.StoredId == storedA ? c : null,
                    "a new NotificationInvoked opening chat A");
                afterWarm = QuietChat.A;
                quiet.RequireChat(QuietChat.A);
                await shot("toast-warm-opened");
                Note("warm: NotificationInvoked opened chat A");
            }
            else
            {
                // With a gap, neither the activation count nor the selected chat may have changed.
                if (NotificationsFeature.WarmActivations != activations
                    || ChatPage.Current?.StoredId != storedB)
                    throw new InvalidOperationException(
                        "unexpected navigation without a verified reply invocation");
                Note("warm: open gap: " + gap + "; chat B remains selected");
            }
            quiet.RequireChat(afterWarm);
            await shot("toasts");
            await SettleAsync(afterWarm);
            var cold = await RaiseToastAsync("/__toast/cold", "message.complete", proof.Copy(ReplyPhase.Cold), ReplyPhase.Cold);
            quiet.RequireChat(QuietChat.B);
            // With no gap, the run stamp is written as ASCII to the cold receipt. CreateNew throws
            // if that file already exists, so an earlier receipt is never overwritten.
            if (cold.Item2 == null)
            {
                using (var file = new FileStream(
                           NotificationsFeature.ColdReceipt,
                           FileMode.CreateNew,
                           FileAccess.Write,
                           FileShare.None))
                    file.Write(System.Text.Encoding.ASCII.GetBytes(proof.Stamp));
                quiet.RequireChat(QuietChat.B);
                Note("cold toast left for chat key " +
                     ToastLog.ChatKey(storedA) + " run " + proof.Stamp);
                return;
            }
            Note("cold: open gap: " + cold.Item2);
        }
        finally
        {
            // Runs on every exit path, including the early return after the cold receipt.
            http?.Dispose();
        }

        // Chat A's runtime id, once its page is open on it.
        string? ChatARuntime() =>
            ChatPage.Current is { StoredId: var stored } page && stored == storedA ? page.Chat?.Session.RuntimeId : null;

        // A pause for the chat's selection to settle, then the quiet check of which chat it is.
        async Task SettleAsync(QuietChat chat)
        {
            await Task.Delay(500);
            quiet.RequireChat(chat);
        }

        // The stand-in raises the event at `path`; the app's own notification path posts the toast,
        // which must be chat A's `kind` in the expected words, then be read back from Windows.
        // Answers the toast's record and the gap that stopped it, or null.
        async Task<(ToastRecord, string?)> RaiseToastAsync(string path, string kind, NotificationCopy copy, ReplyPhase? phase = null)
        {
            // Every toast is keyed to chat A, whichever chat is shown. The newest matching record
            // is taken as a baseline, and the walk waits for a different record to appear.
            var before = ToastLog.Shared.Newest(kind, storedA!);
            // The fixture is posted an empty JSON object; a non-success status throws with its
            // numeric code.
            using (var content = new StringContent("{}", System.Text.Encoding.UTF8, "application/json"))
            using (var response = await http.PostAsync(path, content))
                if (!response.IsSuccessStatusCode)
                    throw new InvalidOperationException($"the stand-in's {path} answered {(int)response.StatusCode}");
            var record = await Until(() => ToastLog.Shared.Newest(kind, storedA!) is { } r && r != before ? r : null,
                "the " + kind + " toast");
            // Raised answers null when the record matches the kind, the copy and chat A, and
            // otherwise answers the mismatch.
            if (ToastsWalkProof.Raised(record, kind, copy, storedA!, false) is { } wrong)
                throw new InvalidOperationException(wrong);
            // The second element is the gap from the Windows history read-back, or null.
            return (record, await ReadWindowsHistory(record, copy, phase, proof));
        }
    }

    /// <summary>
    /// Answers the page only once it is loaded and shows the given stored chat.
    /// </summary>
    private static Task<ChatPage> Showing(string stored) => Until(() =>
        ChatPage.Current is { IsLoaded: true } chat && chat.StoredId == stored ? chat : null,
        "the fixture chat");


    /// <summary>
    /// Every note is logged under "automation" and prefixed with the walk's name.
    /// </summary>
    private static void Note(string what) => AppLog.Note("automation", "walk toasts: " + what);

    /// <summary>
    /// Launches ReplyProbe.exe from a reply-probe folder beside the app's base directory, passing
    /// "warm". Exit code 2 with the gap prefix answers the gap text; exit 0 with exactly "reply
    /// probe: invoked" answers null; any other result throws.
    /// </summary>
    private static async Task<string?> InvokeWarmAsync()
    {
        var path = Path.GetFullPath(Path.Combine(
            AppContext.BaseDirectory, "..", "reply-probe", "ReplyProbe.exe"));
        var start = new ProcessStartInfo(path)
        {
            UseShellExecute = false,
            CreateNoWindow = true,
            RedirectStandardOutput = true,
        };
        start.ArgumentList.Add("warm");
        var process = Process.Start(start) ?? throw new InvalidOperationException("reply probe did not start");
        try
        {
            // Standard output is read before waiting for exit, so a full output pipe cannot stall
            // the child process.
            var output = process.StandardOutput.ReadToEndAsync();
            using var timeout = new System.Threading.CancellationTokenSource(TimeSpan.FromSeconds(35));
            // After 35 seconds the probe is killed and a TimeoutException replaces the
            // cancellation.
            try { await process.WaitForExitAsync(timeout.Token); }
            catch (OperationCanceledException)
            {
                process.Kill();
                throw new TimeoutException("reply probe timed out");
            }
            var captured = (await output).Trim();
            const string Prefix = "reply probe: gap: ";
            if (process.ExitCode == 2 && captured.StartsWith(Prefix, StringComparison.Ordinal))
                return captured[Prefix.Length..];
            if (process.ExitCode != 0 || captured != "reply probe: invoked")
                throw new InvalidOperationException(
                    $"reply probe failed ({process.ExitCode})");
            return null;
        }
        finally { process?.Dispose(); }
    }

    /// <summary>
    /// Trailing slashes are trimmed from url, so a url ending in "/" plus "/__x" gives a single
    /// slash; a non-success status throws with its code.
    /// </summary>
    private static async Task StandInPost(string url, string path, JsonObject body)
    {
        using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(10) };
        using var content = new StringContent(body.ToJsonString(), System.Text.Encoding.UTF8, "application/json");
        using var response = await http.PostAsync(
            url.TrimEnd('/') + path, content);
        if (!response.IsSuccessStatusCode)
            throw new InvalidOperationException(
                $"the stand-in's {path} answered {(int)response.StatusCode}");
    }

    private static void RegisterTranscriptWalks()
    {
        // Registers the walk under the name "transcript-extras".
        Automation.NamedWalks["transcript-extras"] = TranscriptExtrasAsync;
    }

    private static async Task TranscriptExtrasAsync(Func<string, Task> shot)
    {
        var client = AppState.Client ?? throw new InvalidOperationException("not signed in");
        var url = client.Session.Address.ToString();
        // The shared link previews fetch from the signed-in server's loopback address for this
        // walk only; the finally block resets the shared instance with null.
        LinkPreviews.ReplaceShared(new LinkPreviews(
            LinkPreviewFetcher.LoopbackStandIn(new Uri(url))));
        try
        {
            await ExtrasWalkAsync(shot, url);
        }
        finally
        {
            LinkPreviews.ReplaceShared(null);
        }
    }

    private static async Task ExtrasWalkAsync(Func<string, Task> shot, string url)
    {

        Navigator.Go(new ChatDestination("default", "20261012_100000_extras01", "Release review"));
        // Waits until the extras fixture chat is loaded and holds at least six messages.
        var chat = await Until(() =>
            ChatPage.Current is { IsLoaded: true } mounted
            && mounted.StoredId == "20261012_100000_extras01"
            && mounted.MessageCount >= 6 ? mounted : null,
            "Release review's messages");
        // The transcript is the first ListView in the page that holds a message containing the
        // link-exchange mark.
        var list = await Until(() => Shown(chat).OfType<ListView>()
            .FirstOrDefault(l => l.Items.OfType<MessageItem>().Any(m => m.Message.Text?.Contains(
                Taltedex.Core.Shell.WalkProof.LinkExchangeMark, StringComparison.Ordinal) == true)),
            "the transcript");
        // The bot name is taken from the first message's display context and passed to
        // ExtrasShown.
        var botName = list.Items.OfType<MessageItem>().First().Display.Context.BotName;
        // A set, so text repeated across bubbles is counted once.
        var seen = new HashSet<string>();
        // A message's bubble as drawn: brought into view until its row is realised.
        async Task<IxdaZo.Controls.MessageView> ViewOfAsync(MessageItem item)
        {
            // Scrolling the item to the leading edge makes the list realise its row; the wait then
            // finds the MessageView bound to that item.
            list.ScrollIntoView(item, ScrollIntoViewAlignment.Leading);
            return await Until(() => Shown(list).OfType<IxdaZo.Controls.MessageView>().FirstOrDefault(v => v.Item == item),
                "the message's bubble on screen");
        }
        // Every word and spoken name a bubble shows goes into what the transcript was seen to show.
        async Task ReadBubbleAsync(MessageItem item)
        {
            var view = await ViewOfAsync(item);
            // A short pause lets the bubble finish drawing before its text and automation names
            // are read.
            await Task.Delay(300);
            foreach (var e in Shown(view))
            {
                if (e is TextBlock { Text.Length: > 0 } t) seen.Add(t.Text);
                if (AutomationProperties.GetName(e) is { Length: > 0 } name) seen.Add(name);
            }
        }
        foreach (var item in list.Items.OfType<MessageItem>())
            await ReadBubbleAsync(item);
        // ExtrasShown answers null when everything expected was seen, and otherwise answers what
        // is missing.
        var shown = Taltedex.Core.Shell.WalkProof.ExtrasShown(seen, botName);
        if (shown != null)
            throw new InvalidOperationException(shown);
        var linkBubble = list.Items.OfType<MessageItem>()
            .FirstOrDefault(i => i.Message.Text.Contains(
                "https://example.com/releases/2-4", StringComparison.Ordinal))
            ?? throw new InvalidOperationException("no reply holds the link");
        await ReadBubbleAsync(linkBubble);
        // The fixture's title verbatim through the same face the app made.
        var expected = LinkChips.Face(
            "https://example.com/releases/2-4",
            new Uri("https://example.com/releases/2-4"),
            new LinkPreview("Release 2.4 notes", null)).AccessibleName;
        var linkBubbleView = await ViewOfAsync(linkBubble);
        // Waits up to 20 for an element whose automation name equals the expected name.
        var chipElement = await Until(() => Shown(linkBubbleView)
            .FirstOrDefault(e => AutomationProperties.GetName(e) == expected),
            "the link chip's fetched title", 20);
        var actualText = AutomationProperties.GetName(chipElement);
        // ChipShowsFetched compares the chip's name with the fixture server's recorded state.
        var status = await StandIn(url, "/__extras/state");
        var title = Taltedex.Core.Shell.WalkProof.ChipShowsFetched(actualText, status);
        if (title != null)
            throw new InvalidOperationException(title);
        await shot("transcript-extras-chip");
        var tableBubble = list.Items.OfType<MessageItem>()
            .FirstOrDefault(i => i.Message.Text.Contains("| Build | Platform |", StringComparison.Ordinal))
            ?? throw new InvalidOperationException("no reply holds the table");
        await ReadBubbleAsync(tableBubble);
        var tableBubbleView = await ViewOfAsync(tableBubble);
        var expand = await Until(() => Shown(tableBubbleView)
            .FirstOrDefault(e => AutomationProperties.GetName(e) == "Expand table"),
            "the table's Expand");
        // The cast throws if the element named "Expand table" is not a Button.
        var expandButton = (Button)expand;
        if (AutomationProperties.GetName(expandButton) != "Expand table")
            throw new InvalidOperationException("Expand is named " + AutomationProperties.GetName(expandButton));
        // A failed pointer click is only logged. The walk then polls for the sheet every 100 ms
        // for up to ten seconds, and invokes the button directly if the sheet is still closed.
        try { Mouse.Click(expandButton); }
        catch (InvalidOperationException ex) { AppLog.Note("automation",
            "walk transcript-extras: Expand wasn't clicked (" + ex.Message + "); invoking it"); }
        var shownBy = DateTime.UtcNow.AddSeconds(10);
        while (TableSheet() is null && DateTime.UtcNow < shownBy)
            await Task.Delay(100);
        if (TableSheet() is null)
        {
            AppLog.Note("automation", "walk transcript-extras: the click didn't open the Table sheet; invoking Expand");
            Invoke(expandButton);
        }
        else AppLog.Note("automation", "walk transcript-extras: the Table sheet open by pointer");
        var sheet = await Until(TableSheet, "the Table sheet");
        // The sheet's title and both button texts are checked together.
        var sheetReads = Taltedex.Core.Shell.WalkProof.TableSheetReads(
            sheet.Title as string, [sheet.PrimaryButtonText, sheet.CloseButtonText]);
        if (sheetReads != null)
            throw new InvalidOperationException(sheetReads);
        await Task.Delay(500);
        await shot("transcript-extras-table");
        // Key code 27 is Esc; if the sheet is not seen closing, it is hidden directly.
        if (!await KeysAsync(() => Keys.Press(27), () => TableSheet() is null, "Esc on the Table sheet"))
        {
            AppLog.Note("automation", "walk transcript-extras: Esc unproven by keyboard; closing the sheet as Esc does");
            sheet.Hide();
        }
        // Waits until no content dialog is open in any popup.
        await Until(() => OpenDialogs().Any() ? null : chat, "the Table sheet to close");
        await Until(() => !chat.IsBusy ? chat : null, "the chat to be idle");
        var fakeBefore = await StandIn(url, "/__extras/state");
        // The send count recorded before the two sends becomes the baseline for ExtrasSent.
        var marking = Taltedex.Core.Shell.WalkProof.ExtrasSendCount(fakeBefore);
        var limitBody = "Try the release again";
        chat.AutomationSend(limitBody);
        // Sending is expected to produce the usage-limit error card within 20.
        var card = await Until(() => Find("chat.error.card"), "the usage limit's card", 20);
        // Button contents that are not strings are compared as empty text.
        var limitReads = Taltedex.Core.Shell.WalkProof.LimitCardReads(
            Shown(card).OfType<TextBlock>()
                .FirstOrDefault(t => Id(t) == "chat.error.title")?.Text,
            Shown(card).OfType<Button>().Select(b => b.Content as string ?? "").ToList());
        if (limitReads != null)
            throw new InvalidOperationException(limitReads);
        // First throws if the card has no Choose a Model button.
        var choose = (Button)Shown(card).First(e => Id(e) == "chat.error.choose-model");
        try { Mouse.Click(choose); }
        catch (InvalidOperationException ex) { AppLog.Note("automation",
            "walk transcript-extras: Choose a Model wasn't clicked (" + ex.Message + "); invoking it"); }
        // Same click, poll and invoke fallback as for the table's Expand.
        shownBy = DateTime.UtcNow.AddSeconds(10);
        while (ModelsSheet() is null && DateTime.UtcNow < shownBy)
            await Task.Delay(100);
        if (ModelsSheet() is null)
        {
            AppLog.Note("automation", "walk transcript-extras: the click didn't open the Models sheet; invoking Choose a Model");
            Invoke(choose);
        }
        else AppLog.Note("automation", "walk transcript-extras: Choose a Model clicked by pointer");
        var models = await Until(ModelsSheet, "the Models sheet");
        var opened = new List<string>();
        // The titles of all open dialogs are checked, not only the Models sheet's.
        opened.AddRange(OpenDialogs().Select(d => d.Title as string ?? ""));
        var opening = Taltedex.Core.Shell.WalkProof.ModelsSheetOpened(opened);
        if (opening != null)
            throw new InvalidOperationException(opening);
        await ModelsSheetRowsAsync(models, chat, "Choose a Model");
        await Task.Delay(500);
        await shot("transcript-extras-models");
        models.Hide();
        await Until(() => OpenDialogs().Any() ? null : chat, "the Models sheet to close");
        // The sheet must be closed first so that the pill opens a fresh Models sheet.
        await ModelsSheetFromPillAsync(chat, shot);
        await Until(() => !chat.IsBusy ? chat : null, "the chat to be idle again");
        var notesBody = "Send the release notes";
        chat.AutomationSend(notesBody);
        var notice = await Until(() => Find("chat.sendFailure"), "the Couldn’t Send card", 20);
        // The title and body are found by the ids ComposerNotices.Part builds under
        // "chat.sendFailure".
        var couldnt = Taltedex.Core.Shell.WalkProof.CouldntSendReads(
            Shown(notice).OfType<TextBlock>()
                .FirstOrDefault(t => Id(t) == Taltedex.Core.Chat.ComposerNotices.Part(
                    "chat.sendFailure", "title"))?.Text,
            Shown(notice).OfType<TextBlock>()
                .FirstOrDefault(t => Id(t) == Taltedex.Core.Chat.ComposerNotices.Part(
                    "chat.sendFailure", "body"))?.Text);
        if (couldnt != null)
            throw new InvalidOperationException(couldnt);
        // The one-second wait gives the server time to record both sends before its state is read.
        await Task.Delay(1000);
        fakeBefore = await StandIn(url, "/__extras/state");
        // ExtrasSent checks, relative to the baseline, that both message bodies reached the
        // server.
        var sent = Taltedex.Core.Shell.WalkProof.ExtrasSent(
            fakeBefore, marking, [limitBody, notesBody]);
        if (sent != null)
            throw new InvalidOperationException(sent);
        // The final shot shows the transcript scrolled to its last message.
        list.ScrollIntoView(list.Items.OfType<MessageItem>().Last(), ScrollIntoViewAlignment.Leading);
        await Task.Delay(400);
        await shot("transcript-extras");
    }

    /// <summary>
    /// Only ContentDialogs found among the popups count as open dialogs.
    /// </summary>
    private static IEnumerable<ContentDialog> OpenDialogs() =>
        InPopups().OfType<ContentDialog>();

    /// <summary>
    /// The table sheet is identified by its automation id, and the Models sheet by its title text.
    /// </summary>
    private static ContentDialog? TableSheet() =>
        OpenDialogs().FirstOrDefault(d => Id(d) == "table.sheet");

    private static ContentDialog? ModelsSheet() =>
        OpenDialogs().FirstOrDefault(d => d.Title as string == "Models");
}
