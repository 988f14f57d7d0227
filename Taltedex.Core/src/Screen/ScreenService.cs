using System.Net.Http;
using System.Text.Json.Nodes;
using Taltedex.Core.Net;
using Taltedex.Core.Rpc;

namespace Taltedex.Core.Screen;

/// <summary>
///     A client's gateway adapted to the remote screen-control contract: REST and JSON-RPC requests over the
///     authenticated transport, and that transport's events narrowed to the types asked for — type-filtering is this
///     adapter's whole job.
/// </summary>
public sealed class ClientScreenGateway(TaltedexClient client) : IScreenGateway, IScreenshotGateway
{
    /// <summary>
    ///     The client this gateway adapts.
    /// </summary>
    public TaltedexClient Client { get; } = client;

    /// <inheritdoc />
    public string AccountId => Client.AccountId;

    /// <inheritdoc />
    public Task<JsonNode> CallAsync(string method, JsonObject parameters, TimeSpan timeout,
        CancellationToken ct = default) =>
        Client.Rpc.RequestAsync(method, parameters, timeout, ct);

    /// <inheritdoc />
    public async Task<string> RestAsync(string method, string path, CancellationToken ct = default)
    {
        var answer = await Client.Session.SendAsync(new HttpMethod(method), path, ct: ct);
        // A non-OK answer throws the error GatewaySession.HttpError builds rather than returning
        // its body.
        return answer.Ok ? answer.Body : throw GatewaySession.HttpError(answer);
    }

    /// <inheritdoc />
    public async Task<string> RestAsync(string method, string path,
        IReadOnlyList<KeyValuePair<string, string>> query, CancellationToken ct = default)
    {
        var answer = await Client.Session.SendAsync(new HttpMethod(method), path, query: query, ct: ct);
        return answer.Ok ? answer.Body : throw GatewaySession.HttpError(answer);
    }

    /// <inheritdoc />
    public IDisposable RpcEvents(IReadOnlySet<string> types, Action<RpcEvent> handler)
    {
        // The filter runs inside the sink. Every transport event reaches it, but the handler sees
        // only the requested types.
        Action<RpcEvent> sink = @event => { if (types.Contains(@event.Type)) handler(@event); };
        Client.Rpc.Event += sink;
        return new Subscription(() => Client.Rpc.Event -= sink);
    }

    /// <inheritdoc />
    public IDisposable Events(IReadOnlySet<string> types, Action<string, JsonNode> handler)
    {
        Action<RpcEvent> sink = @event => { if (types.Contains(@event.Type)) handler(@event.Type, @event.Payload); };
        Client.Rpc.Event += sink;
        return new Subscription(() => Client.Rpc.Event -= sink);
    }

    /// <inheritdoc />
    public IDisposable ConnectionStates(Action<ConnectionState> handler)
    {
        Client.Rpc.StateChanged += handler;
        // The handler is called at once with the current state. ScreenService relies on this seed
        // to tell a first state from a reopening.
        handler(Client.Rpc.State);
        return new Subscription(() => Client.Rpc.StateChanged -= handler);
    }

    private sealed class Subscription(Action stop) : IDisposable
    {
        private int _done;

        public void Dispose()
        {
            // Exchange makes unsubscribing happen once, even when Dispose is called twice or from
            // two threads.
            if (Interlocked.Exchange(ref _done, 1) == 0) stop();
        }
    }
}

/// <summary>
///     The per-profile routing and status model: the last <c>display.status</c> every session learned of, kept so the
///     picker can show a profile's line in advance; the same events fanned out to whichever sessions match; and the
///     reconnects fanned out to them all. One per connection.
/// </summary>
public sealed class ScreenService
{
    /// <summary>
    ///     Every event type this service routes.
    /// </summary>
    public static readonly IReadOnlySet<string> EventTypes =
        new HashSet<string>(StringComparer.Ordinal) { "display.status", "display.lease" };

    private ScreenshotExpiry? _expiry;
    private readonly Func<string, string, CancellationToken, Task<IScreenSocket>> _dial;
    private readonly SynchronizationContext? _main;
    private readonly IDisposable _pump;
    private readonly IDisposable _states;
    private readonly Dictionary<string, Known> _known = [];
    private readonly Dictionary<string, string> _profileForKey = []; // host key -> profile name
    /// <summary>
    /// Weak references keep the service from holding sessions alive. A session the caller drops
    /// disappears from Sessions on the next read.
    /// </summary>
    private readonly List<WeakReference<ScreenSession>> _open = [];
    private ConnectionState? _lastState;
    private bool _stopped;

    /// <summary>
    ///     The operations this service needs from the control connection.
    /// </summary>
    public IScreenGateway Client { get; }

    /// <summary>
    ///     The shared hold and remembered-kind state the sessions this service opens work through.
    /// </summary>
    public ScreenHolds Holds { get; }

    /// <summary>
    ///     The screenshot expiry over this connection, created on first use.
    /// </summary>
    public ScreenshotExpiry Expiry => _expiry ??= new ScreenshotExpiry(Client, null);

    /// <summary>
    ///     The engine's backoff/polling policy handed to each session this service opens.
    /// </summary>
    public ScreenSession.Timing Timing { get; set; } = new();

    /// <summary>
    ///     Whether the control part is reconnecting — a slow session has unanswered work to wait for, and a slow wait
    ///     is the alternative to a spurious timeout.
    /// </summary>
    public Func<bool> Slow { get; set; } = () => false;

    /// <summary>
    ///     The clock handed to each session this service opens; unset, the sessions keep their own.
    /// </summary>
    public Func<double>? Now { get; set; }

    /// <summary>
    ///     Receives notices from sessions this service opens. Optional; callers bridge it to their own log.
    /// </summary>
    public Action<string>? Note { get; set; }

    /// <summary>
    ///     The Mac's agent ceilings and pane health, read once per connection and then kept by its events.
    /// </summary>
    public MacScreenHealthReader Health { get; }

    /// <summary>
    ///     Raised when what is known about a profile changes.
    /// </summary>
    public event Action? KnownChanged;

    /// <summary>
    ///     Constructs a service over any screen-control gateway.
    /// </summary>
    /// <param name="dial">
    ///     How a granted lease reaches the machine; see <see cref="ScreenDialer.For" />.
    /// </param>
    public ScreenService(IScreenGateway client,
        Func<string, string, CancellationToken, Task<IScreenSocket>> dial, ScreenHolds holds)
    {
        Client = client;
        Holds = holds;
        _dial = dial;
        // The context is captured here, so the service must be constructed on the thread its
        // events should run on.
        _main = SynchronizationContext.Current;
        Health = new MacScreenHealthReader(client);
        _pump = client.Events(ScreenService.EventTypes, (type, payload) => OnMain(() => HandleEvent(type, payload)));
        _states = client.ConnectionStates(state => OnMain(() => HandleState(state)));
    }

    /// <summary>
    ///     A service for one client account's gateway.
    /// </summary>
    public static ScreenService For(TaltedexClient client, ScreenHolds holds) =>
        new(new ClientScreenGateway(client), ScreenDialer.For(client.Session), holds);

    /// <summary>
    ///     The account the gateway presents.
    /// </summary>
    public string AccountId => Client.AccountId;

    // Work is posted to the context the service was built on; the transport's pump may be elsewhere.
    // No context at all means there is nobody to marshal for.
    private void OnMain(Action work)
    {
        if (_main is null)
        {
            work();
            return;
        }

        // Post runs the work later, so an event queued before Shutdown can still arrive afterward.
        // HandleEvent and HandleState check _stopped for this reason.
        _main.Post(_ => work(), null);
    }

    private List<ScreenSession> Sessions
    {
        get
        {
            // Dead references are pruned, and a fresh list is returned. Sessions added or
            // collected while callers iterate therefore cannot disturb their loop.
            _open.RemoveAll(reference => !reference.TryGetTarget(out _));
            return [.. _open.Select(reference => reference.TryGetTarget(out var session) ? session : null)
                .OfType<ScreenSession>()];
        }
    }

    /// <summary>
    ///     Whether any session opened by this service is still alive.
    /// </summary>
    public bool HasOpenSession => Sessions.Count > 0;

    /// <summary>
    ///     The tone to show for a profile from what is known of it.
    /// </summary>
    public ScreenTone Tone(string profile)
    {
        if (!_known.TryGetValue(profile, out var known)) return ScreenTone.Unknown;
        var status = known.Status;
        // The newer lease from a lease event replaces the status's own lease. Without a status,
        // the lease alone shows nothing.
        if (known.Lease is { } lease && status is not null) status = status with { Lease = lease };
        return ScreenWire.Tone(known.Unavailable, status, known.Viewer);
    }

    /// <summary>
    ///     The kind of session a profile calls for, remembering it for this account when it is settled.
    /// </summary>
    public ScreenKind Kind(string profile)
    {
        // The remembered kind is written back only when ScreenWire.Kind returns one to store.
        var (kind, remembered) = ScreenWire.Kind(Tone(profile), Holds.RememberedKind(AccountId));
        if (remembered is { } stored) Holds.RememberKind(stored, AccountId);
        return kind;
    }

    /// <summary>
    ///     The last status reported for a profile, so a window that opens before the next event can show it.
    /// </summary>
    public ScreenStatus? Status(string profile) =>
        _known.TryGetValue(profile, out var known) ? known.Status : null;

    private void SetKnown(string profile, Known entry)
    {
        _known[profile] = entry;
        KnownChanged?.Invoke();
    }

    /// <summary>
    ///     Begins a control session for a profile and registers it for routed events.
    /// </summary>
    /// <param name="profile">The remote profile name.</param>
    /// <param name="name">Display-only label.</param>
    public ScreenSession Session(string profile, string name)
    {
        // The stored status is read with the newer lease from a lease event in place of the status's own.
        ScreenSession.Environment environment = new()
        {
            Client = Client,
            Dial = _dial,
            Holds = Holds,
            Health = Health,
            AccountId = AccountId,
            Timing = Timing,
            Slow = Slow,
            Note = Note,
            CachedStatus = p => _known.TryGetValue(p, out var known) && !known.Unavailable
                ? known.Status is { } status
                    ? known.Lease is { } lease ? status with { Lease = lease } : status
                    : null
                : null
        };
        if (Now is { } now) environment = environment with { Now = now };

        ScreenSession session = new(profile, name, environment) { Report = NoteSession };
        // Only a weak reference is kept here, so the caller must hold the session for it to keep
        // receiving events.
        _open.Add(new WeakReference<ScreenSession>(session));

        return session;
    }

    // Each session reports every settled observation and every unavailable verdict, and the service keeps the
    // profile's last-known fact from them.
    private void NoteSession(ScreenSession session)
    {
        if (_stopped) return;
        // Known is a class, so a found entry is updated in place.
        var known = _known.GetValueOrDefault(session.Profile) ?? new Known();
        if (session.Unavailable)
        {
            // An unavailable verdict replaces the entry wholesale, dropping the status, lease and
            // viewer.
            known = new Known { Unavailable = true };
        }
        else if (session.Status is { } status)
        {
            known.Status = status;
            known.Lease = session.Lease;
            known.Viewer = session.Viewer;
            known.Unavailable = false;
        }
        SetKnown(session.Profile, known);
        if (session.Status?.ProfileKey is { Length: > 0 } key)
            _profileForKey[key] = session.Profile;
        // Once the session has settled, on a status or on an unavailable verdict, its kind is remembered.
        if (session.Unavailable || session.Status is not null) Kind(session.Profile);
    }

    /// <summary>
    ///     Resolves an event's payload to a profile name, mapping the host key back to the name when only that is said.
    /// </summary>
    public string? ProfileName(JsonNode? payload)
    {
        // A missing key counts as empty, so a payload with neither a usable name nor a key
        // resolves to null.
        var key = ScreenJson.Str(payload, "profile_key") ?? "";

        if (_profileForKey.TryGetValue(key, out var mapped)) return mapped;

        var named = ScreenJson.Str(payload, "profile");
        // "custom" is not accepted as a name, so such an event falls through to recovery from the
        // key.
        if (named is { Length: > 0 } && named != "custom")
        {
            if (key.Length > 0) _profileForKey[key] = named;
            return named;
        }

        // The engine reports no name when a profile came from the microcontroller's own configuration rather than
        // ours. Recover it from the host's key path, which ends in /profiles/<name>.
        if (key.Length == 0) return null;
        // A bare key is returned without being recorded in the map.
        if (!key.Contains('/') && !key.Contains('\\')) return key; // already a bare name
        var components = key.Split(['/', '\\'], StringSplitOptions.RemoveEmptyEntries);
        // Example: a/profiles/desk splits into a, profiles, desk and resolves to desk. Empty
        // entries are removed, so a trailing separator changes nothing.
        if (components.Length >= 2 && components[^2] == "profiles")
        {
            _profileForKey[key] = components[^1];
            return components[^1];
        }

        return null;
    }

    private void HandleEvent(string type, JsonNode? payload)
    {
        if (_stopped || !EventTypes.Contains(type)) return;
        var name = ProfileName(payload);
        if (name is not null)
        {
            var known = _known.GetValueOrDefault(name) ?? new Known();
            if (type == "display.status" && ScreenStatus.Parse(payload) is { } status)
            {
                known.Status = status;
                // The status always replaces the stored one, but its lease is taken only when it
                // is not older than the lease already known.
                if (status.Lease is { } fromStatus && !fromStatus.IsOlder(known.Lease)) known.Lease = fromStatus;
                known.Unavailable = false; // a status proves the spawn recovered
                SetKnown(name, known);
            }
            else if (type == "display.lease" && payload as JsonObject is { } body &&
                     ScreenLease.Parse(body["lease"]) is { } lease && !lease.IsOlder(known.Lease))
            {
                known.Lease = lease;
                SetKnown(name, known);
            }
            // A lease that no open session of this profile tracks is noted as a hold of this account.
            var current = _known.GetValueOrDefault(name)?.Lease;
            // This reads the entry after the updates above, so a lease just received is the one
            // noted.
            if (current is { } held && !Sessions.Any(s => s.Profile == name && !s.Left))
                Holds.Note(held, null, AccountId, name);
        }

        // Every live session receives every routed event, even when no name was resolved, and
        // decides for itself whether the event applies.
        foreach (var session in Sessions) session.Handle(type, payload, name);
    }

    private void HandleState(ConnectionState state)
    {
        var previous = _lastState;
        _lastState = state;

        // Only an actual reopening after a drop: the first state is the seed delivered on subscribing, not a
        // reconnect.
        if (_stopped || state != ConnectionState.Open || previous is null or ConnectionState.Open)
            return;

        foreach (var session in Sessions) session.GatewayReconnected();
    }

    /// <summary>
    ///     The status line to show for a profile — the Mac's readiness for screenshots, else what the profile itself is
    ///     doing — or null while neither read has answered.
    /// </summary>
    public async Task<string?> CheckSetupAsync(string profile)
    {
        // Both reads run concurrently, because that is also what the user waits for.
        var health = Health.ReadAsync();
        var status = Client.CallAsync("display.status", ScreenWire.ProfileParams(profile),
            ScreenWire.StatusTimeout);

        // Both are awaited together first so neither is left unobserved; each then surfaces its own outcome.
        try { await Task.WhenAll(health, status); }
        catch (Exception) { }
        // Awaiting again rethrows a failed health read, so that failure leaves this method.
        var healthValue = await health;

        ScreenStatus? parsed = null;
        // Only errors that ScreenWire counts as unavailable are absorbed; any other status failure
        // propagates.
        try { parsed = ScreenStatus.Parse(await status); }
        catch (Exception error) when (ScreenWire.IsUnavailable(error)) { }

        return MacScreenReadiness.Message(healthValue, parsed);
    }

    /// <summary>
    ///     Gives everything this connection holds back before the transport is closed — the one path that hands a hold
    ///     back when nobody is left to say so.
    /// </summary>
    /// <remarks>
    ///     The sessions still open are released one after another against one shared deadline of
    ///     <paramref name="limit" />, two seconds by default. Whatever still stands at the deadline belongs to the
    ///     caller.
    /// </remarks>
    public async Task HandBackBeforeLeavingAsync(TimeSpan? limit = null)
    {
        // The list is taken before any await, so sessions opened during the hand-back are not
        // released.
        var open = Sessions.Where(s => !s.Left).ToList();

        if (open.Count == 0) return;
        using CancellationTokenSource clock = new(limit ?? TimeSpan.FromSeconds(2));
        // Releases run one at a time, in open order.
        foreach (var session in open) await session.LeaveConfirming(ct: clock.Token);
    }

    /// <summary>
    ///     Closes every open session and the routing connection.
    /// </summary>
    public void Shutdown()
    {
        if (_stopped) return;
        _stopped = true;
        // Every session is told to leave before the list is cleared and both subscriptions are
        // dropped.
        foreach (var session in Sessions) session.Leave();
        _open.Clear();
        _pump.Dispose();
        _states.Dispose();
    }

    private sealed class Known
    {
        public ScreenStatus? Status;

        // The lease from the newest event, which a status snapshot may lag behind.
        public ScreenLease? Lease;

        // A hint alongside the status rather than part of it.
        public ScreenViewer? Viewer;
        /// <summary>
        /// Unavailable may stand with no status, as after a failed spawn.
        /// </summary>
        public bool Unavailable;
    }
}
