using System.Globalization;
using Taltedex.Core.Net;
using Taltedex.Core.Rpc;
namespace Taltedex.Core.Screen;

/// The screenshot the overlay shows, and every word around it — still pictures,
/// not screen sharing: the poll loop, the live tool-call subscription, the shot
/// that survives a blip, and every state between them.
public sealed class ScreenshotFeed
{
    /// <summary>
    /// Load failures up to this count retry on every tick; after that, only every tenth tick.
    /// </summary>
    public const int QuickLoadTries = 5;
    public static readonly TimeSpan PollEvery = TimeSpan.FromSeconds(3);
    /// <summary>
    /// tool.start sets the "working" caption; tool.complete may bring a shot and clears it.
    /// </summary>
    public static readonly IReadOnlySet<string> EventTypes = new HashSet<string>(new[] { "tool.start", "tool.complete" }, StringComparer.Ordinal);

    /// Which empty-state sentence to show, one enum per paragraph.
    public enum FeedState { Searching, None, Unreachable, Loading, Expired, Shown, Unloadable }

    public string Profile { get; }
    public string Name { get; }
    public ScreenShot? Shot { get; private set; }
    public FeedState State { get; private set; } = FeedState.Searching;
    /// One attempt per count: a shell keying image reloads on this gets the
    /// ladder's rungs without the feed knowing what an image is.
    public int LoadAttempt { get; private set; }
    public string Working { get; private set; } = "";
    /// The host measured from the SESSION's cwd. Null while unread; set once a
    /// host is learnt.
    public ScreenHostKind? SessionHost { get; private set; }
    public IReadOnlySet<string> RecentSessions { get; private set; } = new HashSet<string>(StringComparer.Ordinal);

    /// Anything the shell shows changed.
    public Action? OnChange { get; set; }

    /// A different picture replaced the one showing.
    public Action? OnNewShot { get; set; }

    /// <summary>
    /// Unix seconds with a millisecond fraction, the unit shot timestamps are compared in.
    /// </summary>
    public Func<double> Now { get; set; } = () => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() / 1000d;
    /// The shell's own "rendering is slow right now" truth, sampled on EVERY
    /// cycle; true doubles the poll interval.
    public Func<bool> Slow { get; set; } = () => false;
    /// Did this tool event belong to the session we are watching?
    public Func<RpcEvent, bool> IsMine { get; set; } = _ => false;

    private readonly IScreenshotGateway _client;
    // The poller is the one place that knows how to ask the gateway for
    // sessions, read a transcript, and tell "newest screenshot" apart from a
    // run that had none. The feed adds the poll loop and the cadence.
    private readonly ScreenshotPoller _poller;
    private readonly SynchronizationContext? _main;
    private CancellationTokenSource? _pollTask;
    private IDisposable? _eventTask;
    private bool _visible;
    private bool _busy;
    private int _loadFailures;
    private int _ticksSinceFailure;

    public ScreenshotFeed(IScreenshotGateway client, string profile, string name)
    {
        Profile = profile;
        Name = name;
        _client = client;
        // Posted work runs on the constructing thread's context. Without one it runs inline on the
        // caller.
        _main = SynchronizationContext.Current;

        _poller = new ScreenshotPoller(
            sessions: async () =>
            {
                // limit=3: the host is read from all of them.
                var query = new List<KeyValuePair<string, string>>(6)
                {
                    new("limit", "3"), new("offset", "0"), new("min_messages", "1"),
                    new("archived", "exclude"), new("order", "recent"), new("profile", profile),
                };
                var data = await client.RestAsync("GET", "/api/profiles/sessions", query);
                return ScreenshotRules.Sessions(data);
            },
            messages: async (id, limit) =>
            {
                var query = new List<KeyValuePair<string, string>>(3)
                {
                    new("limit", limit.ToString(CultureInfo.InvariantCulture)), new("order", "latest"), new("profile", profile),
                };
                // The id is encoded as a single segment, so its characters cannot change the
                // route.
                var path = "/api/sessions/" + ScreenshotRules.EncodePathSegment(id) + "/messages";
                var data = await client.RestAsync("GET", path, query);
                return ScreenshotRules.Rows(data);
            })
        {
            Shot = Offer,
            Emptied = next =>
            {
                // A loaded picture outranks the server: the list flickers while the
                // gateway writes, and a skipped read is not evidence of anything.
                if (State != FeedState.Searching && State != FeedState.Unreachable) return;
                SetState(next == ScreenshotPoller.Empty.None ? FeedState.None : FeedState.Unreachable);
            },
            SeenSessions = sessions =>
            {
                // The newest sessions' ids are the receiver's acceptance list: one
                // realtime channel carries every desktop session.
                RecentSessions = sessions.Select(s => s.Id).ToHashSet(StringComparer.Ordinal);
                // The session host is learnt once; later reads never change it.
                if (SessionHost is null && ScreenshotRules.HostKind(sessions.Select(s => s.Cwd)) is { } host)
                {
                    SessionHost = host;
                    OnChange?.Invoke();
                }
            },
        };
    }

    /// The host an offered screenshot proves, ahead of the session's reading.
    public ScreenHostKind? HostKind => ScreenshotRules.HostKind(new[] { Shot?.Src }) ?? SessionHost;

    /// The caption under the picture. Working wins over the stored shot: while
    /// the bot is mid-step the caption says so. No shot — no age half.
    public string Caption(double? now = null)
    {
        // With Working set, e.g. "Clicked…", the stored caption is hidden.
        var caption = Working.Length > 0 ? Working + "…" : Shot?.Caption ?? "";
        if (Shot is not { } shot) return caption;
        // Empty parts are dropped: a shot with no time shows its caption alone, e.g. "Clicked · 12
        // s ago" otherwise.
        return string.Join(" · ", new[] { caption, ScreenshotRules.ShotAge(shot.At, now ?? Now()) }.Where(s => s.Length > 0));
    }

    public string EmptyLine => State switch
    {
        FeedState.Searching => "Looking for screenshots…",
        FeedState.None => $"No screenshots yet. When {Name} uses its computer or browser, the newest one appears here.",
        FeedState.Unreachable => "Can’t reach the gateway to look for screenshots. Trying again…",
        FeedState.Loading => "Loading the screenshot…",
        FeedState.Unloadable => "Can’t load the screenshot. Trying again…",
        FeedState.Expired => "This screenshot has expired: the gateway keeps only its 20 most recent screenshots.",
        _ => "", // Shown: the image is already up
    };

    public void SetVisible(bool on)
    {
        // A repeated call with the same value does nothing.
        if (on == _visible) return;
        _visible = on;
        _pollTask?.Cancel();
        _pollTask = null;
        // The subscription starts on the first call, shown or not, and stays while hidden; only
        // Stop ends it.
        if (_eventTask is null) Listen();
        if (!on) return;
        var task = new CancellationTokenSource();
        _pollTask = task;
        Post(() => PollLoop(task.Token));
    }

    private async Task PollLoop(CancellationToken token)
    {
        while (!token.IsCancellationRequested)
        {
            await Tick();
            // Sampled each cycle: 3 s normally, 6 s while slow.
            var wait = PollEvery * (Slow() ? 2 : 1);
            try { await Task.Delay(wait, token); }
            catch (OperationCanceledException) { break; }
        }
    }

    public void Stop()
    {
        _visible = false;
        _pollTask?.Cancel();
        _pollTask = null;
        // Clearing the field makes already-posted callbacks fail their reference check and drop
        // their events.
        _eventTask?.Dispose();
        _eventTask = null;
    }

    /// One cycle: gated, so a second cycle cannot start while the first awaits.
    public async Task Tick()
    {
        // Hidden ticks do nothing, and a tick arriving mid-poll is dropped rather than queued.
        if (!_visible || _busy) return;
        _busy = true;
        await _poller.PollAsync();
        _busy = false;
        // The retry runs after every poll, so its cadence follows the poll interval.
        RetryDue();
    }

    /// Re-ask the ladder for the shot still on screen — quickly at first, then
    /// patiently.
    public void RetryDue()
    {
        if (State != FeedState.Unloadable) return;
        _ticksSinceFailure++;
        // The first five failures bump the attempt on every tick. From the sixth on, only on the
        // tenth tick after the latest failure, about every 30 s (60 s when slow).
        if (_loadFailures <= QuickLoadTries || _ticksSinceFailure % 10 == 0)
        {
            LoadAttempt += 1;
            OnChange?.Invoke();
        }
    }

    /// The shell's picture load finished. The ids make stale answers harmless.
    public void Loaded(string id, bool ok)
    {
        if (Shot?.Id != id) return;
        _loadFailures = 0;
        // A finished load that came back not ok means Expired, which gets no retries. Only
        // LoadFailed enters the retry state.
        SetState(ok ? FeedState.Shown : FeedState.Expired);
    }

    public void LoadFailed(string id)
    {
        if (Shot?.Id != id) return;
        _loadFailures++;
        _ticksSinceFailure = 0;
        SetState(FeedState.Unloadable);
    }

    /// A 404 or 410 on the way in is the gateway saying the bytes are gone.
    public static bool IsGone(Exception error) => error is GatewayException { Code: "http", Status: 404 or 410 };

    // ----- Live: the shot lands as the bot takes it --------------------------

    public void Handle(RpcEvent e)
    {
        if (e.Type != "tool.complete" && e.Type != "tool.start") return;
        var sid = ToolScreenshots.AsText(J.Get(e.Payload, "stored_session_id"));
        // Events not claimed by IsMine still pass when their stored session is among the newest
        // sessions read.
        if (!IsMine(e)) { if (sid is not { } s || !RecentSessions.Contains(s)) return; }

        if (e.Type == "tool.complete")
        {
            // A live shot is stamped with `now`, which Offer then compares against stored shots'
            // timestamps.
            if (ScreenshotRules.LiveShot(e.Payload, Now()) is { } shot) Offer(shot);
            // Any completed tool in the session clears Working, not only a screenshot tool.
            if (Working.Length > 0) { Working = ""; OnChange?.Invoke(); }
        }
        else if (ToolScreenshots.AsText(J.Get(e.Payload, "name")) is { } name && ToolScreenshots.IsScreenshotTool(name))
        {
            Working = ScreenshotRules.ShotCaption(name, J.Get(e.Payload, "args"));
            OnChange?.Invoke();
        }
    }

    private void Listen()
    {
        IDisposable? subscription = null;
        subscription = _client.RpcEvents(EventTypes, e => Post(() =>
        {
            // Only the current subscription's events are handled.
            if (!ReferenceEquals(_eventTask, subscription)) return; // a newer one already won
            Handle(e);
        }));
        _eventTask = subscription;
    }

    private void Offer(ScreenShot next)
    {
        // Never step backwards: two captures can finish out of order.
        if (Shot is { } showing && (showing.Id == next.Id || (next.At ?? 0) < (showing.At ?? 0))) return;
        var first = Shot is null;
        Shot = next;
        // A new shot starts its retry count afresh.
        _loadFailures = 0;
        // Small vectors show at once; everything else says it is coming.
        if (ToolScreenshots.IsInline(next.Src)) State = FeedState.Shown;
        else if (State is not FeedState.Shown) State = FeedState.Loading;
        // The first shot only raises OnChange; OnNewShot is for a replacement.
        if (!first) OnNewShot?.Invoke();
        OnChange?.Invoke();
    }

    /// <summary>
    /// SetState notifies only on a real change. Offer sets State directly and always notifies.
    /// </summary>
    private void SetState(FeedState next) { if (State == next) return; State = next; OnChange?.Invoke(); }

    private void Post(Action work)
    {
        // Without a context the work runs synchronously on the calling thread.
        if (_main is null) { work(); return; }
        _main.Post(_ => work(), null);
    }
}
