/*
 * Drives the chat screen through four delivery scenarios against the fixture server at the
 * signed-in session's address, comparing what the UI draws with what the server recorded. The
 * scenarios run in this order: an unconfirmed note and its Check line, a message that waits behind
 * a background task, a Send to a locked chat, and a prompt from another app on Sam's chat. Before
 * each scenario a plan is posted to a /__fixture endpoint and a mark is taken from
 * /__fixture/state, so wire checks count only the tries made after that point. The
 * DeliveryWalkProof checks return null when things are right and a problem string otherwise, which
 * is thrown as InvalidOperationException. Screens are captured through the shot callback, and the
 * working fixture is reset to idle at the end even when a check fails.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using Taltedex.Core;
using Taltedex.Core.Bots;
using Taltedex.Core.Chat;
using Taltedex.Core.Shell;
using IxdaZo.Features.Bots;
using IxdaZo.Features.Composer;
using IxdaZo.Pages;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using AppInternal = IxdaZo.App;

namespace IxdaZo.Services;

internal static partial class ProofWalks
{


    /// <summary>A synthetic message the computer never
    /// acknowledged reaches the chat as a plain, marked line and one tap —
    /// "Check" — and Check writes nothing to the wire. Then a
    /// message whose Send waits behind a background task says so on the
    /// chat, and resending writes exactly one.</summary>
    private static async Task ChatDeliveryAsync(Func<string, Task> shot)
    {
        // The fixture calls go to the same address the signed-in session uses, so they shape the
        // server the app is really talking to.
        var client = AppState.Client
            ?? throw new InvalidOperationException("not signed in");
        var stand = client.Session.Address.ToString();
        // Starts the walk with the working fixture idle, so no Working state from an earlier run
        // leaks into these checks.
        await DeliveryPostAsync(stand, "/__fixture/working",
            DeliveryWalkProof.IdleBody());
        ExternalTurn.ForgetMissingLedgers();

        // Both bots must be on the roster: "default" carries the first three scenarios and "sam"
        // the external one.
        var hub = await Until(
            () => ListsHub.Current is { } h && h.Bots.HasRoster
                  && h.Bots.Bot("default") != null
                  && h.Bots.Bot("sam") != null ? h : null,
            "the roster with Taltedex and Sam", 30);

        var chat = await DeliveryChatAsync(hub, "default");
        // The composer's session holds the messages that the Unconfirmed and OwnerSent checks
        // read.
        var session = ComposerController.For(chat).Composer.Session;

        await DeliveryPostAsync(stand, "/__fixture/plan",
            DeliveryWalkProof.UnconfirmedPlan());
        // The mark is a snapshot of server state taken before the send, and UnconfirmedWire
        // measures new tries against it.
        var mark = DeliveryWalkProof.Mark(await StandIn(stand, "/__fixture/state"));

        await SendFromBoxAsync(chat, "Synthetic delivery check note");
        // UntilChecked retries the delegate until it yields null; a string describes what is still
        // wrong.
        await UntilChecked(
            () => DeliveryWalkProof.Unconfirmed(session.Messages),
            "the note marked unconfirmed");
        await UntilDeliveryWire(stand,
            node => DeliveryWalkProof.UnconfirmedWire(node, mark),
            "the note's one try");
        // The latest message is brought into view before its Check line is searched for under the
        // chat.
        LastIntoView(chat);
        var check = await Until(() =>
                FindIn(chat, "chat.delivery.default.check"),
            "the Check line under the note");
        // The Check line is judged twice: first by its automation id and name, then by its shape,
        // a HyperlinkButton whose content is a TextBlock with exactly those words.
        if (DeliveryWalkProof.CheckButton(Id(check), AutomationProperties.GetName(check))
            is { } checkProblem)
        {
            throw new InvalidOperationException(checkProblem);
        }
        if (check is not HyperlinkButton { Content: TextBlock
                { Text: "Delivery Unconfirmed · Check" } })
        {
            throw new InvalidOperationException(
                "check: the line isn't a button drawn with the Mac's words");
        }
        AppLog.Note("automation", "walk chat-delivery: "
            + "\"Delivery Unconfirmed · Check\" under the note ("
            + DeliveryWalkProof.Describe(await StandIn(stand, "/__fixture/state"),
                mark) + ")");
        // The short pause lets drawing settle before the screenshot.
        await Task.Delay(400);
        await shot("delivery-unconfirmed");

        Invoke(check);
        var notice = await Until(() =>
                FindIn(chat, "chat.notice"),
            "Check's notice");
        if (DeliveryWalkProof.Notice(AutomationProperties.GetName(notice))
            is { } noticeProblem)
        {
            throw new InvalidOperationException(noticeProblem);
        }
        var noticeWords =
            FindIn(notice, "chat.notice.text") as TextBlock;
        if (noticeWords?.Text != "The computer running Taltedex doesn’t have this message yet.")
        {
            throw new InvalidOperationException(
                "notice: its words aren't drawn");
        }
        await shot("delivery-check-notice");
        // After Check the note must still satisfy the same Unconfirmed test that held before the
        // tap.
        if (DeliveryWalkProof.Unconfirmed(session.Messages)
            is { } stillHere)
        {
            throw new InvalidOperationException("after Check: " + stillHere);
        }
        // After a wait, the wire is compared against the same mark again, so any try written by
        // Check would fail this test.
        await Task.Delay(500);
        if (DeliveryWalkProof.UnconfirmedWire(
                await StandIn(stand, "/__fixture/state"), mark) is { } written)
        {
            throw new InvalidOperationException("after Check: " + written);
        }

        await DeliveryPostAsync(stand, "/__fixture/plan",
            DeliveryWalkProof.OwnerWaitPlan());
        // A fresh mark makes the owner-wait wire check ignore the note's earlier try.
        mark = DeliveryWalkProof.Mark(
            await StandIn(stand, "/__fixture/state"));
        await SendFromBoxAsync(chat, "Synthetic message that waits its turn");
        var wait = await Until(() => FindIn(chat, "chat.ownerWait"),
            "Your message is waiting");
        // The action button's content is passed as a string; a missing button or non-string
        // content arrives as null and is left to OwnerWaitCard to report.
        var turnSwitch = FindIn(wait, "chat.ownerWait.action") as Button;
        if (DeliveryWalkProof.OwnerWaitCard(
                (FindIn(wait, "chat.ownerWait.title") as TextBlock)?.Text,
                (FindIn(wait, "chat.ownerWait.body") as TextBlock)?.Text,
                (turnSwitch?.Content as string)) is { } waitProblem)
        {
            throw new InvalidOperationException(waitProblem);
        }
        var header = HeaderStatus(chat);
        // The header must match this text exactly, including the single ellipsis character.
        if (header != "Waiting for a background task…")
        {
            throw new InvalidOperationException(
                "owner wait: the header says \"" + header + "\"");
        }
        AppLog.Note("automation", "walk chat-delivery: "
            + "\"Your message is waiting\" with "
            + "Cancel Message, "
            + $"header \"{header}\"");
        await Task.Delay(300);
        await shot("owner-wait");

        // This wait allows 30 for the held message to go out and be answered.
        await UntilChecked(
            () => DeliveryWalkProof.OwnerSent(session.Messages),
            "the waiting message sent and answered", 30);
        await UntilDeliveryWire(stand,
            node => DeliveryWalkProof.OwnerWire(node, mark),
            "the refusals then one send");
        var after = await StandIn(stand, "/__fixture/state");
        AppLog.Note("automation", "walk chat-delivery: sent after the wait ("
            + DeliveryWalkProof.Describe(after, mark) + ")");
        // The final shot is taken only once the default bot's row stops reporting IsWorking.
        await UntilChecked(
            () => hub.Bots.Bot("default") is { IsWorking: true } ? "the bot row still says Working…" : null,
            "the bot row's Working… to go");
        LastIntoView(chat);
        await Task.Delay(400);
        await shot("chat-delivery");

        // A Send against the locked chat writes one try and leaves the
        // words in the box.
        await DeliveryPostAsync(stand, "/__fixture/plan",
            DeliveryWalkProof.LockedPlan());
        mark = DeliveryWalkProof.Mark(
            await StandIn(stand, "/__fixture/state"));

        // The words are set straight into the box with the caret at the end, and Send is invoked
        // once the button can be found.
        var box = (TextBox)Need(chat, "chat.composer");
        box.Text = "Synthetic message to a locked chat";
        box.SelectionStart = box.Text.Length;
        Invoke(await Until(
            () => (Control?)chat.FindName("chat.composer.sendButton"),
            "the Send button, on"));
        var locked = await Until(
            () => FindIn(chat, "chat.problem"),
            "the locked chat's card");
        // LockedCard also gets the box's text, so the check passes only when the unsent words are
        // back in the box.
        await UntilChecked(
            () => DeliveryWalkProof.LockedCard((FindIn(locked, "chat.problem.title") as TextBlock)?.Text,
                (FindIn(locked, "chat.problem.body") as TextBlock)?.Text, box.Text),
            "the locked chat's card and the words back");
        // The buttons are read from the panel holding the copy button. If that panel isn't found,
        // an empty list goes to LockedButtons, which reports it.
        if (DeliveryWalkProof.LockedButtons(
                ((FindIn(locked, "chat.problem.copy") as Button)?.Parent as Panel)?.Children
                    .OfType<Button>().Select(b => b.Content as string).ToList()
                    ?? new List<string>())
            is { } lockedButtons)
        {
            throw new InvalidOperationException(lockedButtons);
        }
        if ((FindIn(locked, "chat.problem.action") as Button)?.Content as string
            != "Continue in New Chat")
        {
            throw new InvalidOperationException(
                "locked: chat.problem.action isn't \"Continue in New Chat\"");
        }
        // A Couldn't Send card beside the problem card counts as a failure.
        if (FindIn(chat, "chat.sendFailure") != null)
        {
            throw new InvalidOperationException(
                "locked: Couldn't Send shows beside the problem card");
        }
        await UntilDeliveryWire(stand,
            node => DeliveryWalkProof.LockedWire(node, mark),
            "the locked chat's one try");
        await Task.Delay(400);
        await shot("chat-locked");
        // Empties the composer after the locked-chat screenshot.
        box.Text = "";

        // A prompt another app sends reaches the watch
        // (which names the chat) and the chat shows it — and a synthetic
        // answer plays Working…/end down every layer of the watch.
        var sam = hub.Bots.Bot("sam")!;
        // Sam's chat id goes into the working body, so the ledger names that chat.
        var samChat = await client.BotChatIdAsync(sam.Model);
        await DeliveryPostAsync(stand, "/__fixture/external",
            DeliveryWalkProof.ExternalBody());
        await DeliveryPostAsync(stand, "/__fixture/working",
            DeliveryWalkProof.WorkingBody(samChat));
        // From here on, the finally block returns the working fixture to idle whatever happens.
        try
        {
            var other = await DeliveryChatAsync(hub, "sam");
            var ownSession = ComposerController.For(other).Composer.Session;
            await UntilChecked(() => DeliveryWalkProof.Header(HeaderStatus(other) ?? ""),
                "the header's Working…", 20);
            // The watch must report its external work as coming from the ledger.
            if (ownSession.ExternalWork != ExternalTurn.Source.Ledger)
            {
                throw new InvalidOperationException(
                    $"external: the watch's source is {ownSession.ExternalWork}, not the ledger");
            }
            if (!ownSession.Messages.Any(m => m.Text == "Synthetic prompt another app sent"))
            {
                throw new InvalidOperationException(
                    "external: the other app's prompt isn't shown");
            }
            AppLog.Note("automation", "walk chat-delivery: "
                + "Sam's header says Working… (the ledger names the chat)");
            LastIntoView(other);
            await Task.Delay(400);
            await shot("external-working");

            // Going idle and then finishing with an answer must clear Working…. The check passes
            // only when the header no longer equals Working and the answer text is among the
            // messages.
            await DeliveryPostAsync(stand, "/__fixture/working",
                DeliveryWalkProof.IdleBody());
            await DeliveryPostAsync(stand, "/__fixture/finish",
                "{\"profile\":\"sam\",\"text\":\"Synthetic answer to the other app.\"}");
            await UntilChecked(() => HeaderStatus(other) == DeliveryWalkProof.Working
                    ? "external: the header still says Working…"
                    : ownSession.Messages.Any(m => m.Text == "Synthetic answer to the other app.") ? null
                    : "external: the other app's answer isn't shown",
                "Working… to end");
        }
        finally
        {
            // The watch's trail must be swept even when a check fails.
            try
            {
                await DeliveryPostAsync(stand, "/__fixture/working",
                    DeliveryWalkProof.IdleBody());
            }
            catch (Exception cleanupError)
            {
                // A failed reset is logged by exception type and swallowed, so it cannot replace
                // an exception already thrown from the try block.
                AppLog.Note("automation", "walk chat-delivery: reset failed ("
                    + cleanupError.GetType().Name + ")");
            }
        }
    }
}
