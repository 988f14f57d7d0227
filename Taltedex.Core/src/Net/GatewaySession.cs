using System.Net;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json.Nodes;
using Taltedex.Core.Auth;
using Taltedex.Core.Settings;

namespace Taltedex.Core.Net;

/// <summary>
/// One signed-in conversation with a gateway: its HTTP client, its cookie jar and, for a
/// Quavavan account, its tokens, kept in step with the token store.
/// </summary>
public sealed partial class GatewaySession : IDisposable, IAsyncDisposable
{
    private readonly ITokenStore _store;
    private readonly HttpClient _http;
    private readonly SemaphoreSlim _refreshGate = new(1, 1);
    private readonly SemaphoreSlim _ticketGate = new(1, 1);
    /// Refresh tokens this session has redeemed, each mapped to the tokens it was given in return.
    private readonly Dictionary<string, QuavavanTokens> _successors = new();
    private string _savedCookieSignature = "";

    /// The gateway's configuration reads (model catalog and composer identity), shared by
    /// everything viewing this gateway; every write goes through this gateway's own
    /// invalidation seam.
    public SharedConfigReads ConfigReads { get; } = new(null);

    /// Verbs the gateway stands idempotent: a retry cannot double an effect it never repeats.
    private static bool IsRead(HttpMethod method) => method == HttpMethod.Get || method == HttpMethod.Head;

    /// The request as bytes, for a body that is not JSON.
    public Task<ByteAnswer> SendBytesAsync(HttpMethod method, string path,
        IEnumerable<KeyValuePair<string, string>>? query, byte[]? body, string? contentType,
        TimeSpan timeout, CancellationToken ct = default) =>
        SendBytesAsync(method, path, query, body, contentType, timeout, ct, null);

    /// As the standalone form, with the transfer's idle window measured on the given clock.
    internal async Task<ByteAnswer> SendBytesAsync(HttpMethod method, string path,
        IEnumerable<KeyValuePair<string, string>>? query, byte[]? body, string? contentType,
        TimeSpan timeout, CancellationToken ct, TimeProvider? transferClock)
    {
        // Control paths count as reads here. Signing in or minting a ticket does not change
        // configuration.
        var read = IsRead(method) || IsControlPath(path);
        // Invalidating on both sides of a write keeps neither a value cached before the write nor
        // one read while it was in flight.
        if (!read) ConfigReads.Invalidate();
        try
        {
            await RenewIfDueAsync(ct);
            var answer = await RawBytesAsync(method, path, query, body, contentType, timeout, ct, transferClock);
            // Only /api/ paths get the single retry. A 401 elsewhere is returned as it stands.
            if (answer.Status == 401 && path.Contains("/api/") && await RefreshAfter401Async(ct))
                answer = await RawBytesAsync(method, path, query, body, contentType, timeout, ct, transferClock);
            SaveCookiesIfChanged();
            return answer;
        }
        finally
        {
            if (!read) ConfigReads.Invalidate();
        }
    }

    /// <summary>The endpoint this session rides, for the pieces that open their own connections.</summary>
    public GatewayAddress Address { get; }

    public StoredAccount Account { get; private set; }
    public CookieContainer Jar { get; }
    /// <summary>Raised when the session has genuinely ended and signing in again is the answer.</summary>
    public event Action? Ended;

    public GatewaySession(GatewayAddress address, StoredAccount account, ITokenStore store,
        HttpMessageHandler? handler = null)
    {
        Address = address;
        Account = account;
        _store = store;
        Jar = new CookieContainer();
        handler ??= new SocketsHttpHandler
        {
            AllowAutoRedirect = false,
            UseCookies = true,
            CookieContainer = Jar,
            // Without this the client waits indefinitely to connect, which turns a dead network
            // into a hang instead of an error. A connection that never opens fails at fifteen
            // seconds and the rest of the request's budget is untouched.
            ConnectTimeout = TimeSpan.FromSeconds(15),
            PooledConnectionIdleTimeout = TimeSpan.FromSeconds(60),
        };
        // No default timeout: each request carries its own, because a chat turn legitimately
        // takes minutes where a config read should fail in seconds.
        _http = new HttpClient(handler) { Timeout = Timeout.InfiniteTimeSpan };
        foreach (var c in account.Cookies ?? [])
            Jar.Add(ToCookie(c));
        // This baseline keeps the first request from rewriting cookies that came straight from the
        // store.
        _savedCookieSignature = CookieSignature();
    }

    /// <summary>A session for the keep-alive: its renewals coordinated through
    /// <paramref name="renewals"/> and measured on <paramref name="clock"/>.</summary>
    public GatewaySession(GatewayAddress address, StoredAccount account, ITokenStore store,
        HttpMessageHandler? handler, QuavavanRenewals renewals, Func<DateTimeOffset> clock)
        : this(address, account, store, handler)
    {
        _renewals = renewals;
        _clock = clock;
    }

    private readonly QuavavanRenewals? _renewals;
    private readonly Func<DateTimeOffset> _clock = () => DateTimeOffset.UtcNow;

    public bool IsQuavavan => Account.Quavavan != null;

    /// <summary>One JSON request. Renews a nearing Quavavan token first; retries once on a 401.</summary>
    public async Task<HttpAnswer> SendAsync(HttpMethod method, string path,
        IEnumerable<KeyValuePair<string, string>>? query = null, JsonNode? body = null,
        TimeSpan? timeout = null, bool refreshOn401 = true, CancellationToken ct = default)
    {
        ct.ThrowIfCancellationRequested();
        var write = !IsRead(method) && !IsControlPath(path);
        if (write) ConfigReads.Invalidate();
        try
        {
        // Renew only when it is due, not on every request: a second of request latency on a
        // phone is a second of battery.
        if (Account.Quavavan is { } n && n.NeedsRenewal(DateTimeOffset.UtcNow))
            await RefreshAsync(n, ct);
        else if (Account.Quavavan is { } near && near.RenewsAlongside(DateTimeOffset.UtcNow))
            _ = RenewQuietly(near);              // carried; the exchange runs off the request
        var answer = await RawAsync(method, path, query, body, timeout, ct);
        // A caller that cancelled during the exchange gets cancellation, not an answer.
        ct.ThrowIfCancellationRequested();
        if (answer.Status == 401 && refreshOn401 && path.Contains("/api/"))
        {
            if (await RefreshAfter401Async(ct))
                answer = await RawAsync(method, path, query, body, timeout, ct);
        }
        // Checked again after any retry, so a cancelled request never persists cookies.
        ct.ThrowIfCancellationRequested();
        SaveCookiesIfChanged();
        return answer;
        }
        finally
        {
            if (write) ConfigReads.Invalidate();
        }
    }

    public async Task<JsonNode> GetJsonAsync(string path, IEnumerable<KeyValuePair<string, string>>? query = null,
        TimeSpan? timeout = null, CancellationToken ct = default) =>
        Require(await SendAsync(HttpMethod.Get, path, query, timeout: timeout, ct: ct));

    public async Task<JsonNode> PostJsonAsync(string path, JsonNode body, TimeSpan? timeout = null,
        CancellationToken ct = default) =>
        Require(await SendAsync(HttpMethod.Post, path, body: body, timeout: timeout, ct: ct));

    internal static JsonNode Require(HttpAnswer a)
    {
        if (!a.Ok) throw HttpError(a);
        return a.Json ?? throw new GatewayException("not-taltedex", "The gateway sent something that isn't JSON.", a.Status);
    }

    internal static GatewayException HttpError(HttpAnswer a)
    {
        // The gateway refuses a host name it does not know with a 400 and this reason.
        if (a.Status == 400 && a.Body.Contains("Invalid Host header"))
            return new GatewayException("host-rejected", "The gateway turned this address away. Add it to Taltedex's allowed hosts.", 400, a.Body);
        if (a.Status == 429)
            return new GatewayException("rate-limited", "Too many tries. Wait a minute, then try again.", 429, a.Body, a.Headers.RetryAfter?.Delta);
        // Keep at most 64 KiB of the body.
        var body = a.Body.Length > 64 * 1024 ? a.Body[..(64 * 1024)] : a.Body;
        return new GatewayException("http", $"The gateway answered {a.Status}.", a.Status, body);
    }

    /// <summary>
    /// One JSON request and its whole reply as text, with no renewal and no retry.
    /// </summary>
    private async Task<HttpAnswer> RawAsync(HttpMethod method, string path,
        IEnumerable<KeyValuePair<string, string>>? query, JsonNode? body,
        TimeSpan? timeout, CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        // Captured only when the switch is on.
        var traced = DetailedLogging.Enabled;
        // began stays 0 when untraced. Elapsed is only called from traced branches.
        long began = traced ? System.Diagnostics.Stopwatch.GetTimestamp() : 0;
        long Elapsed() => (long)System.Diagnostics.Stopwatch.GetElapsedTime(began).TotalMilliseconds;
        var url = Address.Endpoint(path, query);
        var control = IsControlPath(path);
        using var req = new HttpRequestMessage(method, url);
        // Bodyless reads stay bodyless. A GET spelled with an empty JSON payload is
        // correct for most servers, and immediately wrong behind proxies or origin checks
        // that treat every body declaration on a safe read as a request-shape violation.
        if (body is not null || !IsRead(method))
            req.Content = new StringContent(body?.ToJsonString() ?? "{}", Encoding.UTF8, "application/json");
        // Control answers are JSON forever. The gateway can reply HTML, below and above the
        // API, when a proxy path serves a shell or an older backend misses the route. Asking
        // for JSON keeps the transport honest.
        if (control) req.Headers.Accept.ParseAdd("application/json");
        if (Account.Quavavan is { } quavavan) req.Headers.Authorization = new("Bearer", quavavan.AccessToken);
        using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        // Default budgets: 15 s for control paths, 30 s otherwise. A caller's timeout replaces
        // both.
        cts.CancelAfter(timeout ?? (IsControlPath(path) ? TimeSpan.FromSeconds(15) : TimeSpan.FromSeconds(30)));
        try
        {
            // ResponseContentRead buffers the whole reply before returning, so RawAsync suits
            // small JSON answers only.
            using var res = await _http.SendAsync(req, HttpCompletionOption.ResponseContentRead, cts.Token);
            var text = await res.Content.ReadAsStringAsync(cts.Token);
            var answer = new HttpAnswer((int)res.StatusCode, text, res.Headers);
            if (traced) DetailedLogging.Trace("http", () => DetailedLogging.RequestLine(
                method.Method, url, control, answer.Status, Encoding.UTF8.GetByteCount(text), Elapsed(), text));
            return answer;
        }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested)
        {
            if (traced) DetailedLogging.Trace("http",
                () => DetailedLogging.FailureLine(method.Method, url, control, Elapsed(), "timed out"));
            throw new GatewayException("timeout", "The gateway took too long to answer.");
        }
        catch (HttpRequestException e)
        {
            if (traced) DetailedLogging.Trace("http",
                () => DetailedLogging.FailureLine(method.Method, url, control, Elapsed(), e.Message));
            throw new GatewayException("offline", "Can't reach the gateway. " + e.Message);
        }
    }

    /// <summary>
    /// One request as bytes, with no renewal and no retry. The timeout is an idle bound: it
    /// restarts with every buffer moved, so a slow transfer that keeps moving is not cut.
    /// </summary>
    private async Task<ByteAnswer> RawBytesAsync(HttpMethod method, string path,
        IEnumerable<KeyValuePair<string, string>>? query, byte[]? body, string? contentType,
        TimeSpan timeout, CancellationToken ct, TimeProvider? transferClock)
    {
        using var idle = new TransferIdleTimeout(timeout, transferClock ?? TimeProvider.System, ct);
        using var req = new HttpRequestMessage(method, Address.Endpoint(path, query));
        if (body != null)
        {
            req.Content = idle.Content(body);
            if (contentType != null) req.Content.Headers.ContentType = MediaTypeHeaderValue.Parse(contentType);
        }
        Decorate(req);
        try { return await idle.ReadAsync(_http, req); }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested)
        { throw new GatewayException("timeout", "The gateway took too long to answer."); }
        catch (HttpRequestException e) { throw new GatewayException("offline", "Can't reach the gateway. " + e.Message); }
    }

    /// <summary>A path that must always answer JSON.</summary>
    public static bool IsControlPath(string path) =>
        path.StartsWith("/auth/") || path.StartsWith("/api/auth/");

    // — Renewal ———————————————————————————————————————————————————————————————

    /// <summary>Renews a Quavavan token that is due, or starts a quiet renewal for one that is nearing.</summary>
    private async Task RenewIfDueAsync(CancellationToken ct)
    {
        if (Account.Quavavan is { } n && n.NeedsRenewal(DateTimeOffset.UtcNow))
            await RefreshAsync(n, ct);
        else if (Account.Quavavan is { } near && near.RenewsAlongside(DateTimeOffset.UtcNow))
            _ = RenewQuietly(near);
    }

    /// <summary>Adds the Quavavan bearer token, when there is one.</summary>
    private void Decorate(HttpRequestMessage req)
    {
        if (Account.Quavavan is { } quavavan) req.Headers.Authorization = new("Bearer", quavavan.AccessToken);
    }

    /// <summary>
    /// True when the request may be retried. A Quavavan session refreshes its tokens. A cookie
    /// session checks `/api/auth/me`, because the gateway can mint a fresh login cookie while
    /// an older in-flight request finishes with a stale one.
    /// </summary>
    private async Task<bool> RefreshAfter401Async(CancellationToken ct)
    {
        if (Account.Quavavan is { } quavavan)
            return await RefreshAsync(quavavan, ct, force: true);

        // RawAsync, not SendAsync, so this probe can never loop back into another 401 recovery.
        var me = await RawAsync(HttpMethod.Get, "/api/auth/me", null, null, TimeSpan.FromSeconds(15), ct);
        ct.ThrowIfCancellationRequested();
        if (me.Ok && me.Json is JsonObject)
        {
            // The probe may have brought a freshly minted cookie. It is saved before the caller
            // retries with it.
            SaveCookiesIfChanged();
            return true;
        }
        // Only a non-OK answer or a non-object body ends the session. An unreachable gateway
        // throws from RawAsync before this line.
        EndSession();
        return false;
    }

    /// Renews in the background; a failure here is nobody's loss.
    private async Task RenewQuietly(QuavavanTokens sent) { try { await RefreshAsync(sent, CancellationToken.None); } catch { } }

    /// <summary>Mints a ticket for the socket.</summary>
    public async Task<string?> MintTicketAsync(TimeSpan timeout, CancellationToken ct)
    {
        // One ticket mint at a time per session.
        await _ticketGate.WaitAsync(ct);
        try
        {
        var rsp = await SendAsync(HttpMethod.Post, "/api/auth/ws-ticket",
            body: new JsonObject(), timeout: timeout, ct: ct);
        // SendAsync has already spent its one 401 retry. A 401 or 403 still standing here means
        // the sign-in is gone.
        if (rsp.Status is 401 or 403)
        {
            EndSession();
            throw new GatewayException("session-ended", "Sign in again.", rsp.Status);
        }
        // A missing route or refused verb means a gateway without the ticket endpoint.
        if (rsp.Status is 404 or 405) throw new GatewayException("gateway-outdated",
            "This Taltedex is too old for the app. Update Taltedex.", rsp.Status);
        return J.Text(Require(rsp), "ticket") ?? throw new GatewayException("not-taltedex", "The gateway sent no ticket.");
        }
        finally { _ticketGate.Release(); }
    }

    /// <summary>Renews when told to do so or when the set is actually due; never redeems a set it has already sent.</summary>
    internal async Task<bool> RefreshAsync(QuavavanTokens sent, CancellationToken ct, bool force = false)
    {
        await _refreshGate.WaitAsync(ct);
        try
        {
        // Both exits mean another waiter already renewed these tokens: either this session
        // redeemed the refresh token itself (_successors holds it), or Account now carries a
        // different set. Redeeming the same refresh token twice is what this check prevents.
        if (_successors.ContainsKey(sent.RefreshToken) || Account.Quavavan is { } t && t.RefreshToken != sent.RefreshToken)
            return true;     // another wait renewed these tokens while this one was waiting
        // Fresh tokens from the shared store mean a sibling already did the work: take them and ride.
        var shared = SavedAccounts.FromJson(_store.Read()).Accounts
            .FirstOrDefault(a => a.Key == Account.Key)?.Quavavan;
        // A sibling's tokens are taken only for the same user, and only when they are not a set
        // this session has already redeemed. An older copy still in the store must not roll
        // Account back.
        if (shared is { } sh && sh.RefreshToken != sent.RefreshToken && sh.UserId == sent.UserId
            && !_successors.ContainsKey(sh.RefreshToken))
        {
            Account = Account with { Quavavan = sh };
            return true;
        }
        // Nothing shared, nothing due, nothing forced: the set still stands.
        if (!force && !sent.NeedsRenewal(DateTimeOffset.UtcNow) && !sent.RenewsAlongside(DateTimeOffset.UtcNow))
            return true;
        var rsp = await RawAsync(HttpMethod.Post, "/auth/native/refresh", null,
            new JsonObject { ["refresh_token"] = sent.RefreshToken, ["provider"] = "quavavan" },
            TimeSpan.FromSeconds(15), ct);
        // These statuses are read as a refusal of the refresh token itself, so the session ends.
        // Any other failure returns false and leaves the tokens in place for a later try.
        if (rsp.Status is 400 or 401 or 403)
        {
            EndSession();
            return false;
        }
        if (!rsp.Ok) return false;
        var current = QuavavanProtocol.ParseTokens(rsp, DateTimeOffset.UtcNow);
        // A missing token set or a different user id is treated as a refusal. The session ends
        // rather than adopting someone else's account.
        if (current == null || current.UserId != sent.UserId)
        {
            // A different account cannot arrive here; treat it the same as a refusal.
            EndSession();
            return false;
        }
        // The successor is recorded before Persist, so Persist's guard sees this redemption.
        // Persist(sent) then writes only while the store still holds sent or one of this session's
        // own successors.
        _successors[sent.RefreshToken] = current;
        Account = Account with { Quavavan = current };
        Persist(sent);
        return true;
        }
        finally { _refreshGate.Release(); }
    }

    /// <summary>
    /// Renews this account's Quavavan tokens when they are older than <paramref name="interval"/>,
    /// through the shared renewals so two holders never redeem the same refresh token. True when
    /// a new set was obtained.
    /// </summary>
    public async Task<bool> KeepAliveAsync(TimeSpan interval, DateTimeOffset now, CancellationToken ct)
    {
        if (Account.Quavavan is not { } sent || !QuavavanSessionKeepAlive.RefreshDue(sent, interval, now)) return false;
        var outcome = await (_renewals ?? QuavavanRenewals.Shared).RenewAsync(Account.Key, sent,
            async tokens =>
            {
                var rsp = await RawAsync(HttpMethod.Post, "/auth/native/refresh", null,
                    new JsonObject { ["refresh_token"] = tokens.RefreshToken, ["provider"] = "quavavan" },
                    TimeSpan.FromSeconds(15), ct);
                if (rsp.Status is 400 or 401 or 403) return new QuavavanRenewals.Outcome.Refused();
                if (!rsp.Ok) return new QuavavanRenewals.Outcome.Unavailable(rsp.Status, rsp.Headers.RetryAfter?.Delta);
                return QuavavanProtocol.ParseTokens(rsp, _clock()) is { } fresh
                    ? new QuavavanRenewals.Outcome.Tokens(fresh)
                    : new QuavavanRenewals.Outcome.Refused();
            },
            (expected, renewed) =>
            {
                Account = Account with { Quavavan = renewed };
                Persist(expected);
                return SavedAccounts.FromJson(_store.Read()).Accounts
                    .Any(a => a.Key == Account.Key && a.Quavavan?.RefreshToken == renewed.RefreshToken);
            }, _clock);
        switch (outcome)
        {
            case QuavavanRenewals.Outcome.Tokens { Pair: var pair } when pair.UserId == sent.UserId:
                if (Account.Quavavan?.SamePair(pair) != true) Account = Account with { Quavavan = pair };
                return !pair.SamePair(sent);
            case QuavavanRenewals.Outcome.Refused:
            case QuavavanRenewals.Outcome.Tokens:
                // A refused refresh token, or a set for someone else, ends the sign-in.
                EndSession();
                return false;
            default:
                return false;
        }
    }

    // — Cookies ———————————————————————————————————————————————————————————————

    /// <summary>The cookie header the gateway's own session rides, for the socket.</summary>
    public string? CookieHeader(Uri socketUrl)
    {
        // CookieContainer keys its store on http/https regardless of the socket scheme.
        var httpish = new UriBuilder(socketUrl) { Scheme = socketUrl.Scheme == "wss" ? "https" : "http", Port = socketUrl.Port }.Uri;
        var h = Jar.GetCookieHeader(httpish);
        return h.Length > 0 ? h : null;
    }

    private void SaveCookiesIfChanged()
    {
        // A Quavavan session authenticates by bearer token, so its cookies are never persisted.
        if (IsQuavavan) return;
        var cookies = Jar.GetAllCookies();
        // The signature holds names and values only. A cookie whose expiry or path alone changed
        // does not trigger a save. Cookies a=1 and b=2 give "a=1;b=2" in either jar order.
        var sig = CookieSignature(cookies);
        if (sig == _savedCookieSignature) return;
        _savedCookieSignature = sig;
        Account = Account with { Cookies = cookies.Select(FromCookie).ToList() };
        Persist(null);
    }

    private string CookieSignature() => CookieSignature(Jar.GetAllCookies());
    /// Ordered by name, so the same cookies always give the same signature.
    private static string CookieSignature(IEnumerable<Cookie> cookies) =>
        string.Join(";", cookies.OrderBy(c => c.Name).Select(c => c.Name + "=" + c.Value));

    /// Writes this account into the store, unless another device has already replaced the
    /// tokens this write supersedes.
    private void Persist(QuavavanTokens? expected)
    {
        // Read the store fresh and place this account by its key.
        var saved = SavedAccounts.FromJson(_store.Read());
        var mine = saved.Accounts.FirstOrDefault(a => a.Key == Account.Key);
        // The write is skipped when the store holds a refresh token that is neither the one
        // expected nor one this session redeemed. That means another holder of the account has
        // newer tokens, and overwriting them would revive a spent set. With a null expected, the
        // write always goes ahead.
        if (expected is not null && mine?.Quavavan is { } held
            && held.RefreshToken != expected.RefreshToken && !_successors.ContainsKey(held.RefreshToken)) return;
        // The label is the store's; this write keeps the one already saved.
        if (mine is not null) saved.Accounts[saved.Accounts.IndexOf(mine)] = Account with { Label = mine.Label };
        else saved.Upsert(Account);
        _store.Write(saved.ToJson());
    }

    /// <summary>
    /// Write the account down. The cookies are captured from the jar first, because
    /// CookieContainer does no persisting of its own.
    /// </summary>
    public void Save(string? label = null)
    {
        if (!IsQuavavan)
            Account = Account with { Cookies = Jar.GetAllCookies().Select(FromCookie).ToList() };
        // Resetting the baseline here keeps the next request from rewriting cookies this call has
        // just saved.
        _savedCookieSignature = CookieSignature();
        var store = SavedAccounts.FromJson(_store.Read());
        store.Upsert(Account with { Label = label });
        // This relies on Upsert leaving the written account at index 0, since that entry becomes
        // Account.
        Account = store.Accounts[0];
        _store.Write(store.ToJson());
    }

    /// <summary>Takes the account as the store now holds it.</summary>
    internal void UpdateAccount(StoredAccount account) => Account = account;

    private void EndSession()
    {
        foreach (Cookie c in Jar.GetAllCookies()) c.Expired = true;
        // Persist(null) writes unconditionally, so the cleared session wins over whatever the
        // store held.
        Account = Account with { Cookies = null, Quavavan = null };
        Persist(null);
        Ended?.Invoke();
    }

    /// <summary>Drops this session from the disk; the device itself is signed out.</summary>
    public async Task SignOutAsync()
    {
        // A cookie session tries to revoke itself on the gateway within five seconds. A failure
        // still signs the device out.
        if (!IsQuavavan) try { await RawAsync(HttpMethod.Post, "/auth/logout", null, new JsonObject(), TimeSpan.FromSeconds(5), CancellationToken.None); } catch (GatewayException) { }
        foreach (Cookie c in Jar.GetAllCookies()) c.Expired = true;
        var store = SavedAccounts.FromJson(_store.Read());
        var index = store.Accounts.FindIndex(a => a.Key == Account.Key);
        // The entry is kept and stripped of its session rather than removed. With no matching key,
        // the store is rewritten unchanged.
        if (index >= 0) store.Accounts[index] = store.Accounts[index].WithoutSession;
        _store.Write(store.ToJson());
    }

    /// <summary>Revokes this device's session on the gateway. No-op for native accounts.</summary>
    public async Task LogoutAsync(TimeSpan timeout)
    {
        if (IsQuavavan) return;
        try { await RawAsync(HttpMethod.Post, "/auth/logout", null, new JsonObject(), timeout, CancellationToken.None); }
        catch (GatewayException) { }
        catch (OperationCanceledException) { }
    }

    private static Cookie ToCookie(SavedCookie c)
    {
        var cookie = new Cookie(c.Name, c.Value, c.Path, c.Domain)
        {
            Secure = c.Secure,
            HttpOnly = c.HttpOnly ?? false,
        };
        // Fractional seconds are dropped: 90.7 becomes 90.
        if (c.Expires is double e) cookie.Expires = DateTimeOffset.FromUnixTimeSeconds((long)e).UtcDateTime;
        return cookie;
    }

    private static SavedCookie FromCookie(Cookie c) => new(
        c.Name, c.Value, c.Domain, c.Path,
        c.Expires == DateTime.MinValue ? null : new DateTimeOffset(c.Expires.ToUniversalTime()).ToUnixTimeSeconds(),
        c.Secure, c.HttpOnly, null);

    /// <summary>Reports how many bytes have been read through it so far.</summary>
    private sealed class ProgressStream(Stream inner, Action<long> report) : Stream
    {
        private long _done;
        public override bool CanRead => true;
        public override bool CanSeek => inner.CanSeek;
        public override bool CanWrite => false;
        public override long Length => inner.Length;
        /// <summary>
        /// Setting the position resets the count, so a rewound body restarts its progress instead
        /// of adding to it.
        /// </summary>
        public override long Position { get => inner.Position; set { inner.Position = value; _done = value; } }
        public override void Flush() { }
        public override int Read(byte[] buffer, int offset, int count) => Note(inner.Read(buffer, offset, count));
        public override async ValueTask<int> ReadAsync(Memory<byte> buffer, CancellationToken ct = default) =>
            Note(await inner.ReadAsync(buffer, ct));
        public override async Task<int> ReadAsync(byte[] buffer, int offset, int count, CancellationToken ct) =>
            Note(await inner.ReadAsync(buffer.AsMemory(offset, count), ct));
        public override long Seek(long offset, SeekOrigin origin) => _done = inner.Seek(offset, origin);
        public override void SetLength(long value) => throw new NotSupportedException();
        public override void Write(byte[] buffer, int offset, int count) => throw new NotSupportedException();

        private int Note(int n)
        {
            // A zero-byte read, the end of the stream, reports nothing.
            if (n > 0) { _done += n; report(_done); }
            return n;
        }
    }

    // — Uploads and downloads ——————————————————————————————————————————————————

    /// <summary>
    /// Uploads a file as a stream, so it is never held whole in memory. Retries once on a 401.
    /// </summary>
    public async Task<string> UploadFileAsync(string path, IEnumerable<KeyValuePair<string, string>> query,
        string contentType, string bodyFile, TimeSpan timeout, Action<long, long>? progress = null,
        CancellationToken ct = default)
    {
        await RenewIfDueAsync(ct);
        var answer = await RawUploadAsync(path, query, contentType, bodyFile, timeout, progress, ct);
        // Unlike SendAsync, any path is retried on a 401. Each attempt reopens the file, so the
        // retry sends it from the start.
        if (answer.Status == 401 && await RefreshAfter401Async(ct))
            answer = await RawUploadAsync(path, query, contentType, bodyFile, timeout, progress, ct);
        SaveCookiesIfChanged();
        return answer.Ok ? answer.Body : throw HttpError(answer);
    }

    private async Task<HttpAnswer> RawUploadAsync(string path, IEnumerable<KeyValuePair<string, string>> query,
        string contentType, string bodyFile, TimeSpan timeout, Action<long, long>? progress, CancellationToken ct)
    {
        using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        cts.CancelAfter(timeout);
        await using var file = new FileStream(bodyFile, FileMode.Open, FileAccess.Read, FileShare.Read,
            bufferSize: 64 * 1024, useAsync: true);
        // The total is fixed at open. Progress reports it alongside bytes sent.
        var total = file.Length;
        // The window restarts with every chunk sent, so it bites only when the gateway has
        // genuinely stopped asking: a generous fixed budget ended transfers that were slow
        // but progressing, and a fixed global one could not fit the largest file at the
        // slowest honest connection.
        var body = new StreamContent(new ProgressStream(file, sent => { cts.CancelAfter(timeout); progress?.Invoke(sent, total); }), 64 * 1024);
        body.Headers.ContentType = MediaTypeHeaderValue.Parse(contentType);
        // A declared length sends the body with Content-Length rather than chunked.
        body.Headers.ContentLength = total;
        using var req = new HttpRequestMessage(HttpMethod.Post, Address.Endpoint(path, query)) { Content = body };
        Decorate(req);
        try
        {
            using var res = await _http.SendAsync(req, HttpCompletionOption.ResponseHeadersRead, cts.Token);
            // An answer longer than 1 MiB is cut there. Only the first MiB reaches the caller.
            return new HttpAnswer((int)res.StatusCode, await ReadCapped(res.Content, 1024 * 1024, cts.Token), res.Headers);
        }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested)
        { throw new GatewayException("timeout", "The gateway took too long to answer."); }
        catch (HttpRequestException e) { throw new GatewayException("offline", "Can't reach the gateway. " + e.Message); }
    }

    /// <summary>
    /// A file the gateway will serve is streamed through to disk rather than held, so an
    /// export is not capped by this process's heap. Written under a ".partial" neighbour and
    /// renamed into place only once complete, so a cancelled or timed-out transfer never
    /// replaces the file the caller already holds with a truncated one.
    /// </summary>
    public async Task<string?> DownloadToFileAsync(string path, IEnumerable<KeyValuePair<string, string>> query,
        string file, long ceiling, Action<long, long>? progress = null, CancellationToken ct = default)
    {
        await RenewIfDueAsync(ct);
        var (status, type, body, headers) = await RawDownloadAsync(path, query, file, ceiling, progress, ct);
        if (status == 401 && await RefreshAfter401Async(ct))
            (status, type, body, headers) = await RawDownloadAsync(path, query, file, ceiling, progress, ct);
        SaveCookiesIfChanged();
        if (status is < 200 or >= 300) throw HttpError(new HttpAnswer(status, body, headers));
        return type;
    }

    private async Task<(int status, string? type, string body, HttpResponseHeaders? headers)> RawDownloadAsync(
        string path, IEnumerable<KeyValuePair<string, string>> query, string file, long ceiling,
        Action<long, long>? progress, CancellationToken ct)
    {
        using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        // Sixty seconds of silence ends the transfer. The window restarts with each chunk, so
        // there is no overall cap.
        var idle = TimeSpan.FromSeconds(60);
        cts.CancelAfter(idle);
        using var req = new HttpRequestMessage(HttpMethod.Get, Address.Endpoint(path, query));
        Decorate(req);
        var partial = file + ".partial";
        try
        {
            using var res = await _http.SendAsync(req, HttpCompletionOption.ResponseHeadersRead, cts.Token);
            if (res.StatusCode is < HttpStatusCode.OK or >= HttpStatusCode.MultipleChoices)
                return ((int)res.StatusCode, null, await ReadCapped(res.Content, 64 * 1024, cts.Token), res.Headers);
            // -1 when the gateway sends no length. Progress then reports -1 as the total.
            var expected = res.Content.Headers.ContentLength ?? -1;
            // A file that says up front it is too large is refused before a byte is taken.
            if (expected > ceiling) throw new GatewayException("too-large", "The file is too large.", (int)res.StatusCode);

            // file must carry a directory part, since the parent is created from it.
            Directory.CreateDirectory(Path.GetDirectoryName(file)!);
            await using var input = await res.Content.ReadAsStreamAsync(cts.Token);
            await using var output = new FileStream(partial, FileMode.Create, FileAccess.Write,
                FileShare.None, bufferSize: 64 * 1024, useAsync: true);
            var buffer = new byte[64 * 1024];
            long received = 0;
            int n;
            while ((n = await input.ReadAsync(buffer.AsMemory(), cts.Token)) > 0)
            {
                received += n;
                // Checked before writing, so the partial file never grows past the ceiling.
                if (received > ceiling) throw new GatewayException("too-large", "The file is too large.", (int)res.StatusCode);
                await output.WriteAsync(buffer.AsMemory(0, n), cts.Token);
                cts.CancelAfter(idle);
                progress?.Invoke(received, expected);
            }
            // The handle must be closed and flushed before the move. The later using-dispose on an
            // already disposed stream does nothing.
            await output.DisposeAsync();

            // The rename replaces any file already at the target.
            File.Move(partial, file, overwrite: true);
            return ((int)res.StatusCode, res.Content.Headers.ContentType?.MediaType, "", res.Headers);
        }
        catch (Exception e)
        {
            // Every failure, including a too-large refusal and the caller's cancellation, removes
            // the partial file before the exception goes on.
            TryDelete(partial);
            if (e is OperationCanceledException && !ct.IsCancellationRequested)
                throw new GatewayException("timeout", "The gateway took too long to answer.");
            if (e is HttpRequestException h)
                throw new GatewayException("offline", "Can't reach the gateway. " + h.Message);
            // GatewayExceptions and the caller's own cancellation pass through unchanged.
            throw;
        }
    }

    private static void TryDelete(string path)
    { try { File.Delete(path); } catch (Exception e) when (e is IOException or UnauthorizedAccessException) { } }

    /// <summary>
    /// Read a response body up to a ceiling and stop, so a large error page cannot hold the
    /// heap when nothing shows it.
    /// </summary>
    private static async Task<string> ReadCapped(HttpContent content, int max, CancellationToken ct)
    {
        await using var s = await content.ReadAsStreamAsync(ct);
        // The whole ceiling is allocated up front: 1 MiB for an upload answer, whatever the
        // reply's size.
        var buffer = new byte[max];
        int total = 0, n;
        while (total < max && (n = await s.ReadAsync(buffer.AsMemory(total, max - total), ct)) > 0)
            total += n;
        // A cut at the ceiling can split a UTF-8 sequence. The decoder turns the broken tail into
        // replacement characters.
        return Encoding.UTF8.GetString(buffer, 0, total);
    }

    public void Dispose() => _http.Dispose();

    public ValueTask DisposeAsync()
    {
        Dispose();
        return ValueTask.CompletedTask;
    }
}
