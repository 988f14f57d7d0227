/*
 * Relays changes from one shared TurnRows to the current lists hub on the UI thread. Watch keeps
 * the first page's dispatcher, attaches the client socket and follows the session until the chat
 * closes. Step-only changes are batched by a one-shot timer; other changes go straight to the bot
 * and session stores.
 */
using IxdaZo.Services;
using IxdaZo.Shell;

using Taltedex.Core;
using Taltedex.Core.Chat;

using Microsoft.UI.Dispatching;

using System;

namespace IxdaZo.Features.Bots;

public static class ChatRowsWorking
{
    private static readonly TurnRows Rows = new();
    private static DispatcherQueue? _ui;
    private static DispatcherQueueTimer? _stepsPush;

    static ChatRowsWorking()
    {
        Rows.Changed += change =>
        {
            if (AppShutdown.Stopping) return;
            _ui?.TryEnqueue(() =>
            {
                // Shutdown is checked again here because it can begin between queueing this
                // callback and running it.
                if (AppShutdown.Stopping) return;
                if (ListsHub.Current is not { } hub) return;
                // A burst of step changes within 250 ms gives one PushSteps, since a timer that is
                // already running is not restarted.
                if (change.OnlySteps) ScheduleStepsPush();
                else Rows.ApplyTo(change, hub.Bots, hub.Sessions);
            });
        };
        AppState.ClientChanged += client => Rows.UseSocket(client?.Rpc);
    }
    internal static void StopForQuit()
    {
        Rows.UseSocket(null);
        var push = _stepsPush;
        _stepsPush = null;
        _ui = null;
        push?.Stop();
    }
    public static void Watch(ChatContext ctx)
    {
        if (AppShutdown.Stopping) return;
        // Only the first page's dispatcher is kept; later pages reuse it until StopForQuit clears
        // it.
        _ui ??= ctx.Page.DispatcherQueue;
        Listen(ListsHub.Current?.Client);
        var follow = Rows.Follow(ctx.Session);
        ctx.Closed += follow.Dispose;
    }
    private static void ScheduleStepsPush()
    {
        if (_ui is null || AppShutdown.Stopping) return;
        if (_stepsPush is null)
        {
            _stepsPush = _ui.CreateTimer();
            _stepsPush.Interval = TimeSpan.FromMilliseconds(250);
            _stepsPush.IsRepeating = false;
            _stepsPush.Tick += (_, _) =>
            {
                if (AppShutdown.Stopping) return;
                if (ListsHub.Current is { } hub) Rows.PushSteps(hub.Bots, hub.Sessions);
            };
        }
        if (!_stepsPush.IsRunning) _stepsPush.Start();
    }
    static void Listen(TaltedexClient? client)
    {
        if (client is not null) Rows.UseSocket(client.Rpc);   // published independent of ctx.Session
    }
}
