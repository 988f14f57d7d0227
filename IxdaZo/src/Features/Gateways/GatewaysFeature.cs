using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.UI;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Taltedex.Core;
using Taltedex.Core.Gateways;
using Taltedex.Core.Model;
using Taltedex.Core.Net;
using IxdaZo.Services;
using IxdaZo.Shell;

namespace IxdaZo.Features.Gateways;

public static class GatewaysFeature
{
    // The destination asked for last. The launch check only moves away from a reopened
    // chat while it is still this one.
    static Destination _lastOpened;

    // Gateway news: a first check after launch, then a repeating one, and a check soon
    // after the window is activated again.
    static DispatcherQueue _newsUi;
    static DispatcherQueueTimer _news;
    static Window _newsWindow;

    public static void Register()
    {
        Shell.ShellExtensions.GatewayFoot = client => new GatewayFoot(client);
        Shell.ShellExtensions.AccountMenu.Add(() => GatewayFoot.AddGatewayItem());
        Shell.ShellExtensions.AccountMenu.Add(() => GatewayFoot.ManageGatewaysItem());
        Shell.ShellExtensions.SignOut = LaunchFlow.SignOutAsync;
        Shell.ShellExtensions.ConnectionNotice = (client, bar) => new ConnectionNotice(client, bar);
        Shell.ShellExtensions.SessionEnded = LaunchFlow.SessionEnded;

        // What the app shows first on a cold launch: the chat remembered from last time,
        // when it can still be reopened.
        Shell.ShellExtensions.FirstDestination = FirstDestination;

        // Every destination asked for is remembered, for the next launch to reopen.
        Shell.Navigator.Requested += Remember;

        RegisterNews();
    }

    // Only once the app is shown and signed in. Bot chats and stored sessions are
    // remembered; any other destination is remembered as none.
    static void Remember(Destination d)
    {
        _lastOpened = d;
        // Set before the checks, so VerifyAsync sees a move away even while the app is not yet
        // shown.
        if (!LaunchFlow.AppShown || AppState.Client is not { } client) return;

        RememberedChat chat = d switch
        {
            BotChatDestination b => new RememberedChat("bots", b.Bot.Name,
                null, true, b.Bot.DisplayName),
            ChatDestination c => new RememberedChat("sessions", c.Profile, c.StoredId,
                false, c.Title),
            _ => null,
        };
        AppState.LaunchChat.Remember(chat, client.AccountId, true);
    }

    // Asked once, on a cold launch: the remembered chat of this account, if the decision
    // says to reopen it. A bot chat needs its bot to still be there; a stored session is
    // opened at once and checked against the session listing afterwards.
    static Destination FirstDestination(IReadOnlyList<Bot> bots)
    {
        if (!LaunchFlow.TakeColdLaunch() || AppState.Client is not { } client) return null;

        LaunchChatMemory memory = AppState.LaunchChat;
        string account = client.AccountId;
        LaunchChatDecision decision = LaunchChatDecision.Decide(
            memory.Recall(account), memory.CrashedFor(account),
            memory.Resume(account), profile => bots.Any(b => b.Name == profile),
            // The session listing is checked after launch, in VerifyAsync.
            (_, _) => true);
        if (decision.Reopen is not { } chat)
        {
            AppLog.Note("restore", "skipped: " + decision.Skip);
            return null;
        }

        AppLog.Note("restore", "reopened the last chat (" + chat.Origin + ")");
        if (chat.BotChat)
            return new BotChatDestination(bots.First(b => b.Name == chat.Profile));

        // A missing title becomes an empty string.
        var reopened = new ChatDestination(chat.Profile, chat.StoredId, chat.Title ?? "", "");
        // Not awaited, so the reopened chat shows at once, without waiting for the listing.
        _ = VerifyAsync(reopened, bots);
        return reopened;
    }

    // Checks the reopened chat against the recent, cron and messaging listings. When it is
    // not there, nothing else was opened since and there is a bot, goes to the first bot.
    static async Task VerifyAsync(ChatDestination reopened, IReadOnlyList<Bot> bots)
    {
        if (AppState.Client is not { } client) return;
        try
        {
            Sidebar sidebar = await client.SessionsAsync();
            // Cron and messaging rows count too, so a reopened cron or messaging session is not
            // closed.
            var rows = sidebar.Recents.Rows.Concat(sidebar.Cron.Rows).Concat(sidebar.Messaging.Rows);
            if (sidebar.Recents.Failed) return;

            LaunchChatDecision decision = LaunchChatDecision.Decide(
                new RememberedChat("sessions", reopened.Profile, reopened.StoredId, false, null), false, true,
                _ => true, (p, id) => rows.Any(r => r.Id == id && r.Profile == p));
            // The first bot is opened only if the listed chat is missing, nothing was asked for
            // since launch and a bot exists.
            if (decision.Reopen is not null || _lastOpened != reopened || bots.Count == 0) return;

            AppLog.Note("restore", "closed the reopened chat: " + decision.Skip);
            // Navigation is posted to the window's queue, so it runs on the UI thread wherever the
            // await resumed.
            App.Window?.DispatcherQueue.TryEnqueue(() =>
                Shell.Navigator.Go(new BotChatDestination(bots[0])));
        }
        catch (Exception e) when (e is GatewayException or OperationCanceledException)
        {
            // The chat stays open when the listing cannot be had.
        }
    }

    internal static void RegisterNews()
    {
        // Repeat calls and calls during shutdown do nothing.
        if (AppShutdown.Stopping || _newsUi is not null) return;
        // The calling thread's queue is kept so that ClientChanged, from any thread, starts the
        // timer there.
        _newsUi = DispatcherQueue.GetForCurrentThread();
        AppState.ClientChanged += ClientChanged;
    }

    static void ClientChanged(Taltedex.Core.TaltedexClient _)
    {
        if (!AppShutdown.Stopping) _newsUi?.TryEnqueue(StartNews);
    }

    static void StartNews()
    {
        // One timer only. With no window yet, nothing starts until the client changes again.
        if (AppShutdown.Stopping || _news is not null || App.Window is not { } window) return;
        _news = window.DispatcherQueue.CreateTimer();
        _news.Interval = GatewayHub.FirstCheck;
        _news.IsRepeating = false;
        _news.Tick += NewsTick;
        _newsWindow = window;
        window.Activated += Activated;
        _news.Start();
    }

    static void NewsTick(DispatcherQueueTimer timer, object _)
    {
        if (AppShutdown.Stopping) return;
        // The timer does not repeat, so each tick restarts it with the regular interval. This
        // happens before the client check, so checks go on after a sign-out.
        timer.Interval = GatewayHub.Every;
        timer.Start();
        if (AppState.Client is null) return;
        if (AppState.Gateways.IsShown) AppState.Gateways.CheckAsync();
    }

    // Coming back to the window asks for a check soon.
    static void Activated(object sender, WindowActivatedEventArgs args)
    {
        // Any activation other than Deactivated counts, whether by code or by pointer.
        if (!AppShutdown.Stopping &&
            args.WindowActivationState != WindowActivationState.Deactivated)
            AppState.Gateways.CheckSoon();
    }

    // On quit: detaches the news timer and handlers, then stops the gateway news.
    internal static async Task StopNewsForQuit()
    {
        try
        {
            DetachNews();
        }
        finally
        {
            // Gateway news is stopped even if detaching throws.
            await AppState.Gateways.StopNewsForQuitAsync();
        }
    }

    static void DetachNews()
    {
        AppState.ClientChanged -= ClientChanged;
        DispatcherQueueTimer timer = _news;
        Window window = _newsWindow;
        // Cleared first, so the late guards in ClientChanged and StartNews see no live timer or
        // queue.
        _news = null;
        _newsWindow = null;
        _newsUi = null;
        try
        {
            if (window is not null)
                window.Activated -= Activated;
        }
        finally
        {
            if (timer is not null)
            {
                // The timer is stopped even if removing the handler throws.
                try
                {
                    timer.Tick -= NewsTick;
                }
                finally
                {
                    timer.Stop();
                }
            }
        }
    }
}
