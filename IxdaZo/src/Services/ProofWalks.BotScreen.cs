using Taltedex.Core.Composer;
using Taltedex.Core.Screen;
using Taltedex.Core.Shell;
using IxdaZo.Controls;
using IxdaZo.Features.Screen;
using IxdaZo.Pages;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;

namespace IxdaZo.Services;

/// <summary>"bot-screen": a desktop stubbed over a stand-in screen socket. The viewer opens and
/// shows the picture. Another viewer then takes the hold. Last, a peer that answers
/// "unsupported" leads to the screenshot fallback page.</summary>
internal static partial class ProofWalks
{
    /// <summary>The current thread's clarify cards, read from the list's realized rows, each with
    /// its Answer now button. Polls until they match <paramref name="expected"/>.</summary>
    public static async Task<List<(SettledQuestionsWalkProof.CardSeen Card, Button Button)>>
        ClarifyCards(ChatPage chat, IReadOnlyList<SettledQuestionsWalkProof.CardSeen> expected, string what)
    {
        var list = await Until(() =>
            FindIn(chat, "chat.transcript") as ListView, "the transcript", 15);
        var cards = new List<(SettledQuestionsWalkProof.CardSeen Card, Button Button)>();
        // Starts non-null so that a deadline passing before any gather still throws.
        string? why = "not read";
        var deadline = DateTime.UtcNow.AddSeconds(15);
        while (DateTime.UtcNow < deadline)
        {
            // The list reuses its containers, so every gather restarts from empty.
            cards = new List<(SettledQuestionsWalkProof.CardSeen Card, Button Button)>();
            foreach (var item in SettledItems(chat).Where(i => i.Message.Tools.Any(t => t.Name == "clarify")))
            {
                // Only realized rows can be read, so each clarify message is scrolled into view
                // and given time to get a container.
                list.ScrollIntoView(item, ScrollIntoViewAlignment.Leading);
                await Task.Delay(300);
                // Containers are recycled, so the view is matched by the item it currently shows,
                // not by its position.
                var view = Shown(list).OfType<MessageView>().FirstOrDefault(v => v.Item == item);
                // A row not realized yet is skipped, and a later poll gathers it again.
                if (view is null) continue;
                foreach (var note in Shown(view).Where(e => Id(e) == "clarify.note"))
                {
                    var nowButton = Shown(note).OfType<Button>().FirstOrDefault(b => Id(b) == "clarify.answerNow");
                    cards.Add((new SettledQuestionsWalkProof.CardSeen(
                        AutomationProperties.GetName(note) ?? "", nowButton != null), nowButton));
                }
            }
            // Cards returns null on a match and a reason otherwise, and that reason is kept for
            // the failure message.
            if ((why = SettledQuestionsWalkProof.Cards([.. cards.Select(c => c.Card)], expected)) is null)
                break;
            await Task.Delay(300);
        }
        if (why is not null) throw new InvalidOperationException(what + ": " + why);
        // Reading scrolled the transcript upward, so it is returned to the last message before the
        // caller goes on.
        if (SettledItems(chat).LastOrDefault() is { } last)
            list.ScrollIntoView(last, ScrollIntoViewAlignment.Leading);
        await Task.Delay(500);
        return cards;
    }

    /// <summary>Screen: open the viewer against a stubbed screen socket and walk each stage,
    /// reading the page's rendered state and picture, with a shot per stage.</summary>
    public static async Task BotScreenAsync(Func<string, Task> shot)
    {
        var standIn = new ScreenStandIn(true);
        var screen = new ScreenService(standIn, standIn.Dial,
            new ScreenHolds(new MemoryStore(), null));
        screen.Note = line => AppLog.Note("screen", line);
        // The page serves its latest shots through the feature-wired surface.
        ScreenFeature.Stand = () => standIn;
        ScreenWindow? window = null;
        try
        {
            var page = ScreenFeature.Open("otto", "Otto", screen)
                ?? throw new InvalidOperationException("the Screen didn't open (another one is open)");
            window = ScreenWindow.Showing ?? throw new InvalidOperationException("no Screen window");
            var connecting = await Until(() => page.Viewer.State, "the connecting state", 15);
            if (ScreenWalkProof.Connecting(connecting) is { } why) throw new InvalidOperationException(why);
            await ShotOfAsync(window, () => shot("screen-connecting"));
            // Answered, the picture appears.
            standIn.Answer();
            var live = await Until(() => page.Viewer.State, "the live picture", 20);
            if (ScreenWalkProof.Live(live, page.Viewer.Stage.HasPicture,
                    page.Viewer.Stage.Framebuffer) is { } why2) throw new InvalidOperationException(why2);
            // Null means the page has no picture to sample.
            var pixel = page.Stage.PixelAt(160, 100)
                ?? throw new InvalidOperationException("live: the page drew no picture");
            if (ScreenWalkProof.Pixel(pixel) is { } why3) throw new InvalidOperationException(why3);
            // An ungranted display request is only noted, not failed.
            if (!page.AwakeHeld)
                AppLog.Note("automation", "walk bot-screen: the display request wasn't granted (no interactive session?)");
            AppLog.Note("automation",
                $"walk bot-screen: live {page.Stage.Size.Item1}×{page.Stage.Size.Item2}, {page.Viewer.DebugSummary()}");
            await ShotOfAsync(window, () => shot("screen-live"));
            // Another peer's hold: control moves away.
            standIn.Hold();
            var held = await Until(() => page.Viewer.State, "another viewer holding control", 15);
            if (ScreenWalkProof.Held(held) is { } why5) throw new InvalidOperationException(why5);
            await ShotOfAsync(window, () => shot("screen-held"));
            // A peer without the request kind answers unsupported: the screenshot fallback page.
            standIn.Unsupported();
            var latest = await Until(() => page.Viewer.State, "the latest-screenshots page", 20);
            if (ScreenWalkProof.Fallback(latest) is { } why6) throw new InvalidOperationException(why6);
            await Task.Delay(800);
            await ShotOfAsync(window, () => shot("screen-fallback"));
        }
        finally
        {
            window?.Close();
            ScreenFeature.Stand = null;
            screen.Shutdown();
            await Task.Delay(300);
        }
    }
}
