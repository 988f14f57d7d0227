/*
 * Helpers for the chat-delivery walk: opening a bot's chat and waiting until it settles, reading
 * the header status, scrolling to the newest message, posting JSON to the test server, and polling
 * a check until it passes. Both pollers call their check before comparing against the deadline,
 * and they throw with the last reason the check gave.
 */
using System.Text.Json.Nodes;
using IxdaZo.Features.Bots;
using IxdaZo.Features.Composer;
using IxdaZo.Pages;
using IxdaZo.Shell;
using IxdaZo.ViewModels;
using Microsoft.UI.Xaml.Controls;

namespace IxdaZo.Services;

internal static partial class ProofWalks
{
    /// registers the chat delivery walk under its name
    private static void RegisterDeliveryWalks()
        => Automation.NamedWalks["chat-delivery"] = ChatDeliveryAsync;

    /// opens a bot's chat and waits until it has settled, with its composer showing
    private static async Task<ChatPage> DeliveryChatAsync(ListsHub hub, string profile)
    {
        Navigator.Go(new BotChatDestination(hub.Bots.Bot(profile).Model));
        // Requiring the composer's session profile to match keeps an earlier chat that is still
        // current from counting. A null result keeps Until polling for up to 20 seconds.
        var chat = await Until(() => ChatPage.Current is { IsLoaded: true, IsBusy: false, MessageCount: > 0 } found
            && ComposerController.For(found) is { } controller && controller.Composer.Session.Profile == profile
            && FindIn(found, "chat.composer") is not null ? found : null, profile + "'s chat", 20);
        await Task.Delay(1500);
        return chat;
    }

    /// <summary>
    /// Null when no StatusText element exists or it is not a TextBlock.
    /// </summary>
    private static string? HeaderStatus(ChatPage chat)
        => (chat.FindName("StatusText") as TextBlock)?.Text;

    /// scrolls the transcript so its last message leads
    private static void LastIntoView(ChatPage chat)
    {
        // Does nothing when the transcript is missing, its items are not objects, or it holds no
        // MessageItem.
        if (FindIn(chat, "chat.transcript") is ListView { ItemsSource: IEnumerable<object> items } list
            && items.OfType<MessageItem>().LastOrDefault() is { } last)
        {
            list.ScrollIntoView(last, ScrollIntoViewAlignment.Leading);
        }
    }

    /// posts a JSON body to the stand-in
    private static async Task DeliveryPostAsync(string url, string path, string body)
    {
        using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(10) };
        (await http.PostAsync(url.TrimEnd('/') + path, new StringContent(body, System.Text.Encoding.UTF8, "application/json")))
            .EnsureSuccessStatusCode();
    }

    /// waits until the check passes, failing with its last reason
    private static async Task UntilChecked(Func<string?> check, string what, int seconds = 15)
    {
        // The wait is at least 10 seconds, so seconds = 5 still waits 10.
        var end = DateTime.UtcNow.AddSeconds(Math.Max(10, seconds));
        string? why;
        while ((why = check()) is not null && DateTime.UtcNow < end)
        {
            await Task.Delay(100);
        }

        if (why is not null)
        {
            throw new InvalidOperationException(what + ": " + why);
        }
    }

    private static async Task UntilDeliveryWire(string url, Func<JsonNode, string?> check, string what)
    {
        // Unlike UntilChecked, this timeout is a fixed 15 seconds, and it fetches the server state
        // at least once.
        var end = DateTime.UtcNow.AddSeconds(15);
        string? why;
        do
        {
            if ((why = check(await StandIn(url, "/__fixture/state"))) is null)
            {
                return;
            }

            await Task.Delay(250);
        }
        while (DateTime.UtcNow < end);

        throw new InvalidOperationException(what + ": " + why);
    }
}
