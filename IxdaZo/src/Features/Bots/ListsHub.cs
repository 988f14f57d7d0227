using IxdaZo.Services;

using Taltedex.Core;
using Taltedex.Core.Bots;
using Taltedex.Core.Groups;
using Taltedex.Core.Net;
using Taltedex.Core.Rpc;
using Taltedex.Core.Sessions;

using Microsoft.UI.Dispatching;

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Timers;

namespace IxdaZo.Features.Bots;

public sealed class ListsHub
{
    private static ListsHub? _current;

    public TaltedexClient Client { get; }
    public BotStore Bots { get; }
    public SessionStore Sessions { get; }
    public GroupStore Groups { get; }
    public GroupManager GroupManager { get; }

    private readonly DispatcherQueue _ui;
    private readonly Action _lostChanged;      // refreshes pending rows when the lost sends change
    private readonly GroupSync _groupSync;
    private int _posted;
    private bool _jumpListUpdated;

    public event Action? Changed;

    /// <summary>
    /// This getter has side effects. It stops and clears the hub on shutdown or when there is no
    /// client. It builds a new hub whenever the client differs by reference, so the first read
    /// after a switch must happen on a UI thread: the hub keeps that thread's dispatcher.
    /// </summary>
    public static ListsHub? Current
    {
        get
        {
            if (AppShutdown.Stopping)
            {
                _current?.Stop();
                _current = null;
                return null;
            }
            var client = AppState.Client;
            if (client is null)
            {
                _current?.Stop();
                _current = null;
                return null;
            }
            // Reference comparison means even a reconnected client on the same account gets a
            // fresh hub and fresh polls.
            if (!ReferenceEquals(_current?.Client, client))
            {
                _current?.Stop();
                _current = new ListsHub(client, DispatcherQueue.GetForCurrentThread());
            }
            return _current;
        }
    }

    /// <summary>Close the lists and their roster subscription on a clean quit.</summary>
    internal static void StopForQuit()
    {
        // Clear the field before stopping so it never points at a stopped hub.
        var old = _current;
        _current = null;
        old?.Stop();
    }

    public static string DevicePath => Path.Combine(AppPaths.Root, "lists");

    /// <summary>Groups survive restart — stored device-local, per account.</summary>
    /// <param name="isOnline">Whether the target is currently connected.</param>
    static GroupStore LoadGroups(IDeviceStore disk, string accountId, BotStore bots, Func<bool> isOnline)
    {
        // Keys carry the account id, so each account loads and saves its own groups and marks.
        var rooms = DeviceJson.Load<List<GroupRoom>>(disk, "groups." + accountId);
        var marks = DeviceJson.Load<GroupStore.Marks>(disk, "groupmarks." + accountId);
        return new(rooms, marks) { Roster = new BotStoreGroupRoster(bots), IsOnline = isOnline };
    }
    static void SaveGroups(IDeviceStore disk, string accountId, GroupStore store)
    {
        if (store.IsClosed) return;                                 // a room mustn't outlive its account
        // Disposed out from under us (quit, account switch while a room was still changing)
        // → a dropped save, not an unhandled exception out of the UI event.
        try
        {
            DeviceJson.Save(disk, "groups." + accountId, store.Rooms);
            DeviceJson.Save(disk, "groupmarks." + accountId, store.MarksState);
        }
        catch (Exception ex) { AppLog.Note("groups", "persist skipped: " + ex.GetType().Name); }
    }

    readonly CancellationTokenSource _life = new();

    ListsHub(TaltedexClient client, DispatcherQueue ui)
    {
        Client = client;
        _ui = ui;
        var gateway = new ClientGateway(client);
        var disk = new FileDeviceStore(DevicePath);
        Bots = new BotStore(gateway, disk);
        Sessions = new SessionStore(gateway, disk);
        // A send the target hadn't taken: held locally, confirmed end-to-end, on every device (read-with-fallback
        // in SessionStore). Session list and bot face show the same "working cog"; leaving and coming back re-reads
        // here rather than holding a rendered copy, so whatever sent it — here, a sibling device, a wrapper run — shows.
        var lost = AppState.LostSends;
        var account = client.AccountId;
        // Reread on every call, so a lost send recorded by any source shows without a cached copy.
        Sessions.PendingLine = (profile, storedId) => SessionPending.Pending(
            lost.First(account, profile, storedId)?.Text, null);
        // Deleting a session also drops its held sends.
        Sessions.Deleted += (profile, storedId) => lost.Clear(account, profile, storedId);
        // Kept in a field so Stop can unsubscribe this exact delegate from the app-wide lost-send
        // list, which outlives the hub.
        _lostChanged = () =>
        {
            if (_life.IsCancellationRequested || AppShutdown.Stopping) return;
            _ui.TryEnqueue(() =>
            {
                if (_life.IsCancellationRequested || AppShutdown.Stopping) return;
                Sessions.RefreshPending();
            });
        };
        lost.Changed += _lostChanged;
        Groups = LoadGroups(disk, account, Bots, () => client.Rpc.State is ConnectionState.Open);
        _groupSync = new GroupSync(Groups, gateway) { Log = line => AppLog.Note("groups", line) };
        GroupManager = new GroupManager(Groups, new BotStoreGroupWriter(Bots), _groupSync);
        // Checked against the current time on every call, so an expired mute stops counting
        // without a refresh.
        Groups.IsMuted = key => Bots.MuteOf(key, DateTimeOffset.UtcNow) is not null;
        // Subscribed before Post, so each change is saved before the UI pass is scheduled.
        Groups.Changed += () => SaveGroups(disk, account, Groups);
        Bots.Changed += Post;
        Sessions.Changed += Post;
        Groups.Changed += Post;
        _ui.TryEnqueue(PullGroups);
        // The polls run unawaited and end only through the lifetime token or shutdown.
        PollRosterAsync(_life.Token);
        PollSessionsAsync(_life.Token);
        PollLiveAsync(_life.Token);
    }

    void Post()
    {
        if (_life.IsCancellationRequested || AppShutdown.Stopping) return;     // active read against a target we left
        // A 0/1 flag: the first Post queues a pass and later ones return until that pass resets
        // it.
        if (Interlocked.Exchange(ref _posted, 1) == 1) return;      // coalesce a fetch burst into one pass
        _ui.TryEnqueue(() =>
        {
            // Reset before the work so a change arriving during this pass queues another one.
            Interlocked.Exchange(ref _posted, 0);
            if (_life.IsCancellationRequested || AppShutdown.Stopping) return;
            // Name bot sessions after the bot, and keep bot sessions in bot order — both sides are local.
            Sessions.BotNames = Bots.Rows.ToDictionary(b => b.Id, b => b.Name);
            Sessions.BotOrder = Bots.Rows.Where(b => !b.Hidden).Select(b => b.Id).ToList();
            // Filled once per hub, from the first non-empty roster; later renames reach the jump
            // list only with a new hub.
            if (Bots.Rows.Count > 0 && !_jumpListUpdated)
            {
                _jumpListUpdated = true;
                _ = WindowsShellIntegration.UpdateJumpListAsync(
                    Bots.Rows.Where(b => !b.Hidden).Select(b => (b.Id, b.Name)).ToList());
            }
            Changed?.Invoke();
        });
    }

    public void Stop()
    {
        // Cancel first so running polls and queued callbacks bail out before the stores are
        // closed.
        _life.Cancel();
        Bots.StopWaking();
        Bots.Changed -= Post;
        Sessions.Changed -= Post;
        Groups.Changed -= Post;
        AppState.LostSends.Changed -= _lostChanged;
        _groupSync.Shutdown();
        // Closed last; SaveGroups checks IsClosed, so changes arriving late are not written.
        Groups.Close();
    }

    /// <summary>Pull the common profile's groups (gate-tagged room aliases): merge both ways, reply,
    /// and let mode-acting runs back to their chats. Other profiles' blocks stay untouched.</summary>
    void PullGroups()
    {
        if (_life.IsCancellationRequested || AppShutdown.Stopping) return;
        _groupSync.Pulled(Bots.DefaultProfileRow());
    }
    public async Task RefreshAsync()
    {
        if (_life.IsCancellationRequested || AppShutdown.Stopping) return;
        await Task.WhenAll(Safe(() => Bots.RefreshAsync(_life.Token), "roster"),
                           Safe(() => Sessions.RefreshAsync(_life.Token), "sessions"));
        if (_life.IsCancellationRequested || AppShutdown.Stopping) return;
        _ui.TryEnqueue(PullGroups);
    }

    /// <summary>
    /// Swallows cancellation and gateway errors so one failed read doesn't end a polling loop;
    /// other exceptions still propagate.
    /// </summary>
    static async Task Safe(Func<Task> run, string area)
    {
        try { await run(); }
        catch (OperationCanceledException) { }
        catch (GatewayException ex) { AppLog.Note(area, "read failed: " + ex.Code); }   // the exit-time timeout is noise too
    }

    async Task PollRosterAsync(CancellationToken ct)
    {
        // Externally managed botsfiles (editing together with CLI users) reach this page — and its
        // unread badges — only through a reread of the briefing file; changes land comfortably
        // before one notices.
        while (!ct.IsCancellationRequested && !AppShutdown.Stopping)
        {
            await Safe(() => Bots.RefreshAsync(ct), "roster");
            if (ct.IsCancellationRequested || AppShutdown.Stopping) break;
            _ui.TryEnqueue(PullGroups);       // a changed profile rebuilds its room; the next collapsed push reads it
            // The briefing itself takes seconds to read; a tighter
            // rhythm means a *busy* file server with everyone else's polls.
            var pace = TimeSpan.FromSeconds(Math.Max(30, Bots.LastReadTook.TotalSeconds * 10));
            try { await Task.Delay(pace, ct); } catch (TaskCanceledException) { break; }
        }
    }

    async Task PollSessionsAsync(CancellationToken ct)
    {
        while (!ct.IsCancellationRequested && !AppShutdown.Stopping)
        {
            await Safe(() => Sessions.RefreshAsync(ct), "sessions");
            if (ct.IsCancellationRequested || AppShutdown.Stopping) break;
            await Safe(() => Sessions.LoadProjectsAsync(false, ct), "projects");  // appears without a restart; open sessions included
            if (ct.IsCancellationRequested || AppShutdown.Stopping) break;
            try { await Task.Delay(TimeSpan.FromSeconds(30), ct); } catch (TaskCanceledException) { break; }
        }
    }

    // Dot states from the target's activity log; polled faster while anything is working or waiting.
    async Task PollLiveAsync(CancellationToken ct)
    {
        while (!ct.IsCancellationRequested && !AppShutdown.Stopping)
        {
            // Bot dots change only when the read returns true; otherwise they keep their last
            // state.
            if (await Sessions.ReadLiveAsync(ct) && !ct.IsCancellationRequested && !AppShutdown.Stopping)
                Bots.SetLive(Sessions.Live.Working, Sessions.Live.Waiting);
            if (ct.IsCancellationRequested || AppShutdown.Stopping) break;
            bool busy = Sessions.Live.Working.Count > 0 || Sessions.Live.Waiting.Count > 0;
            // Ten seconds while anything is working or waiting, thirty when idle.
            try { await Task.Delay(TimeSpan.FromSeconds(busy ? 10 : 30), ct); } catch (TaskCanceledException) { break; }
        }
    }
}
