/*
 * Keeps the state behind the connect-apps settings page and calls the Composio client and the bot
 * gateway for it, so the page only reads properties and repaints when Changed fires. StartAsync
 * (or SetUpAsync once a key is pasted) picks a user id and session, then loads the connected and
 * popular apps alongside each bot's on/off state. Later actions all work on the one current
 * Session: search, the browser sign-in poll, per-bot and all-bot switching, multi-account moves
 * and removal. Small per-account caches in ComposioLocalCache hold the session, known
 * multi-account sessions, identities and an unfinished session move. Every change ends in Notify,
 * which marshals to the UI thread's queue captured at construction.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using Taltedex.Core;
using Taltedex.Core.Capabilities;
using Taltedex.Core.Composio;
using Taltedex.Core.Net;
using IxdaZo.Services;
using IxdaZo.Shell;
using Windows.System;
using static IxdaZo.Features.Capabilities.CapabilitiesServices;

namespace IxdaZo.Features.ConnectApps;

// The Composio page's state and rules, kept out of the page so it can be read and tested by itself.
// The page repaints whenever Changed fires.
internal sealed class ComposioModel : IDisposable
{
    /// <summary>
    /// Holds the saved Composio key per account id; the key is read when a bot is turned on and
    /// deleted by RemoveAsync.
    /// </summary>
    private readonly IComposioKeyStore _keys;

    /// <summary>
    /// Built once per model with the key store and account id, and disposed with the model.
    /// </summary>
    private readonly ComposioClient _client;

    /// <summary>
    /// Scopes the local cache keys and the saved key; "default" is used when no client is signed
    /// in.
    /// </summary>
    private readonly string _accountId;

    /// <summary>
    /// Unfiltered search hits; Results filters them again on every read, so newly loaded sign-in
    /// rules apply without searching again.
    /// </summary>
    private List<ComposioToolkit>? _allResults;

    /// <summary>
    /// Captured on the constructing thread, so the model must be built on the UI thread for Notify
    /// to reach the page there.
    /// </summary>
    private readonly Microsoft.UI.Dispatching.DispatcherQueue _ui = Microsoft.UI.Dispatching.DispatcherQueue.GetForCurrentThread();

    /// <summary>
    /// Connection ids whose identity has been asked for this session; ids whose lookup failed are
    /// removed so they can be asked again.
    /// </summary>
    private readonly HashSet<string> _identityAsked = new(StringComparer.Ordinal);

    /// <summary>
    /// Message shown in the Failed phase; StartAsync empties it at the start of each run.
    /// </summary>
    public string FailedReason { get; private set; } = "";

    /// <summary>
    /// Public setter, so the page can clear or set the notice itself; SetUpAsync clears it when it
    /// starts.
    /// </summary>
    public ComposioNotice? SetupNotice { get; set; }

    /// <summary>
    /// True while SetUpAsync runs; a second call in that time returns at once.
    /// </summary>
    public bool SettingUp { get; private set; }

    /// <summary>
    /// The query exactly as typed, untrimmed; SetQuery compares against this raw text.
    /// </summary>
    public string Query { get; private set; } = "";

    /// <summary>
    /// Replaced as a whole, never edited, and only when LoadSignInRulesAsync reads both rule sets.
    /// </summary>
    public HashSet<string> NeedsOwnApp { get; private set; } = new(StringComparer.Ordinal);

    /// <summary>
    /// Replaced together with NeedsOwnApp, so the two sets always come from the same successful
    /// load.
    /// </summary>
    public HashSet<string> OwnAuthConfigs { get; private set; } = new(StringComparer.Ordinal);

    /// <summary>
    /// Account list per app slug; SetAccounts replaces or removes an entry and drops identities of
    /// accounts that disappeared.
    /// </summary>
    public Dictionary<string, List<ComposioAccount>> AppAccounts { get; } = new(StringComparer.Ordinal);

    /// <summary>
    /// Identity per connection id, persisted as JSON under IdentityKey and merged in once by
    /// ReadIdentities.
    /// </summary>
    public Dictionary<string, ComposioIdentity> Identities { get; } = new(StringComparer.Ordinal);

    // Cleared when a read fails, so the next load retries.
    private DateTimeOffset? _signInRulesRead;

    // Kept for 24 hours.
    private const string CatalogCacheKey = "connectapps.needs-own-app";

    /// <summary>
    /// Incremented for every new query; a search that finishes under an older number discards its
    /// result.
    /// </summary>
    private int _searchGeneration;

    /// <summary>
    /// Set before the cache is parsed, so a cache that fails to parse is not tried again.
    /// </summary>
    private bool _identitiesRead;

    /// <summary>
    /// Token source of the current sign-in poll; ConnectAppAsync keeps its own reference, so
    /// CancelConnect can null this field and still stop it.
    /// </summary>
    private CancellationTokenSource? _connectCts;

    /// <summary>
    /// Stops a second ConnectAppAsync from starting while one is still running.
    /// </summary>
    private bool _connectRunning;

    /// <summary>
    /// Once set, Notify and pending searches do nothing.
    /// </summary>
    private bool _disposed;

    /// <summary>
    /// Raised only through Notify, on the UI thread.
    /// </summary>
    public event Action? Changed;

    /// <summary>
    /// Without an injected store the feature-wide store is used, which lets tests pass their own.
    /// </summary>
    public ComposioModel(IComposioKeyStore? keys = null)
    {
        _accountId = IxdaZo.Services.AppState.Client?.AccountId ?? "default";
        _keys = keys ?? ConnectAppsFeature.KeyStore;
        _client = new ComposioClient(_keys, _accountId, null, null);
    }

    public IComposioKeyStore Keys => _keys;

    public ComposioClient Client => _client;

    public string AccountId => _accountId;

    /// <summary>
    /// Each read builds a new gateway wrapper over Api, so methods copy it into a local once; null
    /// when Api is null.
    /// </summary>
    public ComposioGateway? Gateway => Api is { } api ? new ComposioGateway(api) : null;

    /// <summary>
    /// Loading, then Setup, Ready or Failed, as StartAsync, SetUpAsync and RemoveAsync decide.
    /// </summary>
    public ComposioPhase Phase { get; private set; }

    public ComposioSession? Session { get; private set; }

    public ComposioRecord? Record { get; private set; }

    /// <summary>
    /// Name of a bot whose server entry looked like it carries a key; null when none was found,
    /// which disables the one-button setup.
    /// </summary>
    public string? GatewayKeyProfile { get; private set; }

    /// <summary>
    /// Null until the first home load; an empty list after a failed first load, and the earlier
    /// list after a failed reload.
    /// </summary>
    public List<ComposioToolkit>? Connected { get; private set; }

    public string? ConnectedError { get; private set; }

    // Catalog order.
    public List<ComposioToolkit>? Popular { get; private set; }

    /// <summary>
    /// Null means no query or a search still waiting; an empty list means no hits or a failed
    /// search.
    /// </summary>
    public List<ComposioToolkit>? Results => Shown(_allResults);

    public string? SearchError { get; private set; }

    /// <summary>
    /// Null means the bots have not been checked yet, which BotsRowWords shows as "Checking bots…".
    /// </summary>
    public Dictionary<string, ComposioBotState>? BotStates { get; private set; }

    public bool ApplyingAll { get; private set; }

    public ComposioNotice? BotsNotice { get; private set; }

    // What the Connect button shows while a sign-in runs: Preparing, Link, SignIn, Checking,
    // then Idle again.
    public ComposioConnectPhase ConnectPhase { get; private set; }

    /// <summary>
    /// Reset to null when a connect starts and set once it ends, so the page can react to the final
    /// result.
    /// </summary>
    public ComposioConnectOutcome? ConnectOutcome { get; private set; }

    /// <summary>
    /// Null when Idle, so the Connect button falls back to its normal text.
    /// </summary>
    public string? ConnectLabel => ConnectPhase switch
    {
        ComposioConnectPhase.Preparing => "Getting ready…",
        ComposioConnectPhase.Link => "Opening…",
        ComposioConnectPhase.SignIn => "Signing in…",
        ComposioConnectPhase.Checking => "Checking…",
        _ => null,
    };

    /// <summary>
    /// With the 1.5-second pause between reads, a sign-in is checked at most about 80 times before
    /// giving up.
    /// </summary>
    private static readonly TimeSpan ConnectPollTimeout = TimeSpan.FromSeconds(120);

    /// <summary>
    /// Safe to call from any thread: it raises Changed directly on the UI thread and queues it
    /// otherwise, and does nothing after Dispose or while the app is stopping.
    /// </summary>
    public void Notify()
    {
        if (_disposed || AppShutdown.Stopping)
        {
            return;
        }
        if (_ui.HasThreadAccess)
        {
            Changed?.Invoke();
            return;
        }
        _ui.TryEnqueue(() =>
        {
            // Checked again because the queued callback may run after Dispose or after shutdown
            // has begun.
            if (!_disposed && !AppShutdown.Stopping)
            {
                Changed?.Invoke();
            }
        });
    }

    /// <summary>
    /// Each cache key ends in the account id, so two signed-in accounts on one PC keep separate
    /// entries.
    /// </summary>
    private string SessionCacheKey => "connectapps.session." + _accountId;

    private string MultiKey => "connectapps.multi." + _accountId;

    private string MovingKey => "connectapps.moving." + _accountId;

    private string IdentityKey => "connectapps.identities." + _accountId;

    /// <summary>
    /// Returns null when the cache is missing, empty, not a JSON object, or lacks either field;
    /// both ids are needed to reuse a session.
    /// </summary>
    private (string UserId, string SessionId)? CachedSession()
    {
        if (ComposioLocalCache.Store.Get(SessionCacheKey) is not { Length: > 0 } text ||
            J.Parse(text) is not JsonObject json)
        {
            return null;
        }
        var userId = J.Text(json, "userId");
        var sessionId = J.Text(json, "sessionId");
        if (userId == null || sessionId == null)
        {
            return null;
        }
        return (userId, sessionId);
    }

    /// <summary>
    /// Stored as a small JSON object so CachedSession can read both ids back together.
    /// </summary>
    private void CacheSession(ComposioSession session, string userId)
    {
        ComposioLocalCache.Store.Set(SessionCacheKey, new JsonObject
        {
            ["userId"] = userId,
            ["sessionId"] = session.Id,
        }.ToJsonString());
    }

    /// <summary>
    /// Reads the cache on each access and returns a fresh set, so callers can add to it without
    /// touching the store.
    /// </summary>
    private HashSet<string> KnownMultiAccount => ComposioLocalCache.ReadStringSet(MultiKey);

    /// <summary>
    /// Records a session that may allow several accounts per app; only an explicit false is
    /// skipped.
    /// </summary>
    private void NoteMultiAccount(ComposioSession made)
    {
        if (made.MultiAccount == false)
        {
            return;
        }
        var known = KnownMultiAccount;
        // An id already known means nothing new to write.
        if (!known.Add(made.Id))
        {
            return;
        }
        // Keeps at most eight: the new id always, plus the last seven others in ordinal id order.
        ComposioLocalCache.WriteStringSet(MultiKey, known.Where(x => x != made.Id).OrderBy(x => x, StringComparer.Ordinal).TakeLast(7).Append(made.Id));
    }

    /// <summary>
    /// Runs the browser sign-in: optionally prepare a session, ask for a connect link, open it,
    /// then poll the new connection until active, failed, cancelled or timed out; ConnectPhase
    /// tracks each step.
    /// </summary>
    public async Task ConnectAppAsync(string slug, string? alias = null, Func<Task<string>>? prepare = null)
    {
        // Does nothing while another connect runs or when there is no session yet.
        if (_connectRunning || Session is not { } session)
        {
            return;
        }

        _connectRunning = true;
        // Cancels any token source left from earlier before replacing it, so at most one poll
        // listens for cancellation.
        _connectCts?.Cancel();
        var cts = _connectCts = new CancellationTokenSource();
        ConnectOutcome = null;
        Notify();

        try
        {
            var sessionId = session.Id;

            // The caller may first switch to another session; the link is made on that one.
            if (prepare != null)
            {
                try
                {
                    ConnectPhase = ComposioConnectPhase.Preparing;
                    Notify();
                    // prepare returns the session id the link is made on, for example the
                    // multi-account session from MultiAccountSessionAsync.
                    sessionId = await prepare();
                    // prepare gets no token, so cancellation is only noticed once it returns.
                    if (cts.IsCancellationRequested)
                    {
                        ConnectOutcome = new ComposioConnectOutcome.Unfinished();
                        return;
                    }
                }
                catch (Exception e)
                {
                    // Composio errors keep their own message; other errors are described by
                    // CapabilitiesWords.Detail and passed through McpEntryMask.Phone.Text before
                    // they are shown.
                    ConnectOutcome = new ComposioConnectOutcome.Failed(e is ComposioException ce ? ce.Message : McpEntryMask.Phone.Text(CapabilitiesWords.Detail(e)));
                    return;
                }
            }

            ConnectPhase = ComposioConnectPhase.Link;
            Notify();

            ConnectLink link;
            try
            {
                // Only ComposioException and cancellation become outcomes here; any other
                // exception leaves the method, with the finally block still resetting the phase.
                link = await _client.LinkAsync(sessionId, slug, alias, null, cts.Token);
            }
            catch (ComposioException e)
            {
                // A refusal that calls for the person's own app gets its own outcome, so the page
                // can explain that step instead of showing an error.
                ConnectOutcome = ComposioSignIn.IsOwnAppRefusal(e)
                    ? new ComposioConnectOutcome.NeedsOwnApp()
                    : new ComposioConnectOutcome.Failed(e.Message);
                return;
            }
            catch (OperationCanceledException)
            {
                ConnectOutcome = new ComposioConnectOutcome.Unfinished();
                return;
            }

            // A link whose redirect does not yield a URI ends the attempt with the generic problem
            // message.
            var uri = ComposioClient.ConnectLinkUrl(link.RedirectUrl);
            if (uri == null)
            {
                ConnectOutcome = new ComposioConnectOutcome.Failed(ComposioException.Problem.Message);
                return;
            }
            // The account id is what the poll below reads, so without one there is nothing to
            // check.
            if (string.IsNullOrEmpty(link.AccountId))
            {
                ConnectOutcome = new ComposioConnectOutcome.Failed("Composio lost this sign-in. Try again.");
                return;
            }

            ConnectPhase = ComposioConnectPhase.SignIn;
            Notify();

            // False when the system could not hand the link to a browser.
            var opened = await Launcher.LaunchUriAsync(uri);
            if (!opened)
            {
                ConnectOutcome = new ComposioConnectOutcome.Failed("Couldn’t open your browser to sign in.");
                return;
            }

            ConnectPhase = ComposioConnectPhase.Checking;
            Notify();

            // Example: started at 12:00:00, the loop keeps reading until 12:02:00 unless cancelled
            // or the account settles first.
            var deadline = DateTimeOffset.UtcNow + ConnectPollTimeout;
            while (DateTimeOffset.UtcNow < deadline && !cts.IsCancellationRequested)
            {
                try
                {
                    var account = await _client.AccountAsync(link.AccountId, cts.Token);
                    if (account.IsActive)
                    {
                        ConnectOutcome = new ComposioConnectOutcome.Connected();
                        return;
                    }
                    // Only these two statuses end the poll early; any other inactive status keeps
                    // waiting.
                    if (account.Status is "FAILED" or "EXPIRED")
                    {
                        ConnectOutcome = new ComposioConnectOutcome.Failed(
                            string.IsNullOrEmpty(account.Reason) ? "The sign-in didn’t finish. Try again." : account.Reason);
                        return;
                    }
                }
                catch (ComposioException e) when (e.Kind == ComposioErrorKind.NotFound)
                {
                    ConnectOutcome = new ComposioConnectOutcome.Failed("Composio lost this sign-in. Try again.");
                    return;
                }
                catch (OperationCanceledException)
                {
                    ConnectOutcome = new ComposioConnectOutcome.Unfinished();
                    return;
                }
                catch
                {
                }

                try
                {
                    // The delay takes the token, so CancelConnect or Dispose ends the wait at
                    // once.
                    await Task.Delay(TimeSpan.FromMilliseconds(1500), cts.Token);
                }
                catch (OperationCanceledException)
                {
                    ConnectOutcome = new ComposioConnectOutcome.Unfinished();
                    return;
                }
            }

            // The loop ended on either cancellation or the deadline; only the deadline counts as a
            // failure.
            ConnectOutcome = cts.IsCancellationRequested
                ? new ComposioConnectOutcome.Unfinished()
                : new ComposioConnectOutcome.Failed("Composio is still finishing this sign-in. Check again in a moment.");
        }
        finally
        {
            // Runs on every exit, including exceptions, so the Connect button never stays busy.
            _connectRunning = false;
            ConnectPhase = ComposioConnectPhase.Idle;
            Notify();
        }
    }

    /// <summary>
    /// The running connect reads its own local token source, so nulling the field here does not
    /// stop it from seeing the cancellation.
    /// </summary>
    public void CancelConnect()
    {
        _connectCts?.Cancel();
        _connectCts = null;
    }

    /// <summary>
    /// Drops the apps ComposioSignIn.Hidden rejects under the current rule sets; null input stays
    /// null.
    /// </summary>
    public List<ComposioToolkit>? Shown(List<ComposioToolkit>? items) => items?
        .Where(t => !ComposioSignIn.Hidden(t, NeedsOwnApp, OwnAuthConfigs))
        .ToList();

    // Which apps need their own sign-in and which have their own OAuth client. Refreshed at most
    // once every 10 minutes; a failed refresh clears the timestamp so the next load retries.
    public async Task LoadSignInRulesAsync()
    {
        // Example: a load at 10:00 makes calls at 10:05 return at once, while a call at 10:11
        // reads again.
        if (_signInRulesRead is { } readAt && DateTimeOffset.UtcNow - readAt < TimeSpan.FromMinutes(10))
        {
            return;
        }
        // Stamped before the reads, so calls made while this one is running return early instead
        // of reading twice.
        _signInRulesRead = DateTimeOffset.UtcNow;

        // Started first and awaited at the end, alongside the catalogue pass.
        var configsTask = Task.Run(async () =>
        {
            try
            {
                return await _client.AppsWithOwnAuthConfigAsync().ConfigureAwait(false);
            }
            catch (Exception)
            {
                // Any failure yields null, which below counts as a failed refresh.
                return null;
            }
        });

        // Stays null if neither the cache nor the service can supply the list.
        HashSet<string>? catalog = null;
        // The cache is used only when it parses, has an "at" time in Unix milliseconds under 24
        // hours old and a "slugs" array; stored at 09:00, it serves until 09:00 the next day.
        if (ComposioLocalCache.Store.Get(CatalogCacheKey) is { } catalogText &&
            J.Parse(catalogText) is JsonObject catalogJson &&
            J.Num(catalogJson, "at") is { } storedAt &&
            DateTimeOffset.UtcNow - DateTimeOffset.FromUnixTimeMilliseconds((long)storedAt) < TimeSpan.FromHours(24) &&
            J.Arr(catalogJson, "slugs") is { } cachedSlugs)
        {
            // Entries that do not come out as strings are skipped.
            catalog = cachedSlugs.Select(J.AsString).OfType<string>().ToHashSet(StringComparer.Ordinal);
        }
        else
        {
            try
            {
                // Stored sorted, with the time of fetching, so later loads within 24 hours skip
                // this call.
                var fresh = await _client.AppsNeedingOwnSignInAsync();
                var arr = new JsonArray();
                foreach (var slug in fresh.OrderBy(x => x, StringComparer.Ordinal))
                {
                    arr.Add(slug);
                }
                ComposioLocalCache.Store.Set(CatalogCacheKey, new JsonObject
                {
                    ["at"] = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(),
                    ["slugs"] = arr,
                }.ToJsonString());
                catalog = fresh;
            }
            catch (Exception)
            {
            }
        }

        // Awaited only here, so the configs call overlaps the catalogue work above.
        var configs = await configsTask;
        // Both sets are applied together or neither is; a partial read leaves the old rules and
        // clears the stamp so the next load tries again.
        if (catalog != null && configs != null)
        {
            NeedsOwnApp = catalog;
            OwnAuthConfigs = configs;
            Notify();
        }
        else
        {
            _signInRulesRead = null;
        }
    }

    /// <summary>
    /// With no Api the page counts as read-only, so per-bot and all-bot changes and gateway writes
    /// in RemoveAsync are skipped.
    /// </summary>
    public bool ReadOnly => Api?.ReadOnly ?? true;

    /// <summary>
    /// Decides the page's first phase: Setup without a key, otherwise Ready once a session is found
    /// or made, after which apps and bots load together.
    /// </summary>
    public async Task StartAsync()
    {
        Phase = ComposioPhase.Loading;
        FailedReason = "";
        Notify();

        var saved = _keys.Status(_accountId);
        if (!saved.Saved)
        {
            // If a bot on the gateway already holds a Composio key and the page can name it,
            // setup is one button.
            Phase = ComposioPhase.Setup;
            Notify();
            // Notified once to show setup at once, and again after the search so the one-button
            // option can appear.
            await FindGatewayKeyAsync();
            Notify();
            return;
        }

        try
        {
            var cached = CachedSession();
            ComposioRecord? record = null;
            try
            {
                if (Gateway != null)
                {
                    record = await Gateway.RecordAsync();
                }
            }
            catch (Exception)
            {
                // A gateway we cannot read right now does not stop the page.
            }
            Record = record;
            // The gateway's record wins over the local cache; example: no record and a cached user
            // keeps the cached id, and a new id is made only when neither exists.
            var user = record?.UserId ?? cached?.UserId ?? ComposioRecord.NewUserId();
            // An empty session id on the record counts as none, so the cached session id is tried
            // instead.
            var known = !string.IsNullOrEmpty(record?.SessionId) ? record!.SessionId : cached?.SessionId;

            Session = await SessionForAsync(user, known);
            // Cached even when the session came from the record, so a later start without the
            // gateway finds it.
            CacheSession(Session, user);

            Phase = ComposioPhase.Ready;
            Notify();

            // Both loads run at once; each one notifies on its own.
            await Task.WhenAll(LoadHomeAsync(), LoadBotsAsync());
        }
        catch (ComposioException e) when (e.Kind is ComposioErrorKind.NoKey or ComposioErrorKind.BadKey)
        {
            Phase = ComposioPhase.Setup;
            SetupNotice = new ComposioNotice("Key Not Accepted", "Composio didn’t accept the key saved on this PC. Paste a new one below.", IsError: true);
            AppLog.Note("connect", $"composio start failed: {e.Kind}");
            Notify();
        }
        catch (ComposioException e) when (e.Kind == ComposioErrorKind.Network)
        {
            Phase = ComposioPhase.Failed;
            FailedReason = e.Message + ". Check your connection, then try again.";
            AppLog.Note("connect", $"composio start failed: {e.Kind}");
            Notify();
        }
        catch (ComposioException e)
        {
            Phase = ComposioPhase.Failed;
            FailedReason = e.Message;
            AppLog.Note("connect", $"composio start failed: {e.Kind}");
            Notify();
        }
    }

    /// <summary>
    /// Reuses a known session when it still exists; only NotFound falls through to making a new
    /// one, and other errors go to the caller.
    /// </summary>
    private async Task<ComposioSession> SessionForAsync(string userId, string? known)
    {
        if (!string.IsNullOrEmpty(known))
        {
            try
            {
                return await _client.ReadSessionAsync(known);
            }
            catch (ComposioException e) when (e.Kind == ComposioErrorKind.NotFound)
            {
                // The stored session is gone; a new one is made below.
            }
        }

        // New sessions are checked for multi-account support and remembered.
        var made = await _client.CreateSessionAsync(userId);
        NoteMultiAccount(made);
        return made;
    }

    // Finds a bot on the gateway whose server entry may carry a Composio key, so setup can
    // take the key from there.
    private async Task FindGatewayKeyAsync()
    {
        GatewayKeyProfile = null;
        if (Gateway is not { } gateway)
        {
            return;
        }

        // At most twelve bots are asked, one after another; errors skip that bot, and the first
        // entry with a URL or an http transport wins.
        foreach (var bot in Bots.Take(12))
        {
            try
            {
                var entry = await gateway.ServerAsync(bot.Name);
                if (entry != null && (entry.Url != null || entry.Transport == "http"))
                {
                    GatewayKeyProfile = bot.Name;
                    return;
                }
            }
            catch (Exception)
            {
            }
        }
    }

    /// <summary>
    /// A null argument means the one-button setup that reads the key from GatewayKeyProfile; any
    /// string, even empty, is the pasted key.
    /// </summary>
    public async Task SetUpAsync(string? typed)
    {
        if (SettingUp)
        {
            return;
        }
        SettingUp = true;
        SetupNotice = null;
        Notify();

        try
        {
            // A pasted key is trimmed; the gateway key is trimmed below.
            var key = typed?.Trim() ?? "";
            if (typed == null)
            {
                // The button, not the field.
                try
                {
                    // Without a named profile or a gateway, found is null and the missing-key
                    // notice is shown.
                    var found = GatewayKeyProfile is { Length: > 0 } profile && Gateway != null
                        ? await Gateway.RevealKeyAsync(profile)
                        : null;
                    if (string.IsNullOrWhiteSpace(found))
                    {
                        SetupNotice = new ComposioNotice("Couldn’t Set Up Composio", "No bot on your gateway holds a Composio key now. Paste yours instead.", IsError: true);
                        return;
                    }
                    key = found!.Trim();
                }
                catch (GatewayException e) when (e.Status == 429)
                {
                    SetupNotice = new ComposioNotice("Couldn’t Set Up Composio", "Your gateway is busy. Wait half a minute, then try again.", IsError: true);
                    return;
                }
                catch (Exception e)
                {
                    SetupNotice = new ComposioNotice("Couldn’t Set Up Composio", CapabilitiesWords.Detail(e), IsError: true);
                    return;
                }
            }

            // The format is checked before any network call.
            if (!ComposioKeyRules.Plausible(key))
            {
                SetupNotice = new ComposioNotice("Key Not Accepted", "That doesn’t look like a Composio key.", IsError: true);
                return;
            }

            try
            {
                // Read again here because setup may run long after the page started; a read
                // failure only means no record is used.
                ComposioRecord? record = null;
                try
                {
                    if (Gateway != null)
                    {
                        record = await Gateway.RecordAsync();
                    }
                }
                catch (Exception)
                {
                }
                Record = record;

                var cached = CachedSession();
                var user = record?.UserId ?? cached?.UserId ?? ComposioRecord.NewUserId();
                var known = !string.IsNullOrEmpty(record?.SessionId) ? record!.SessionId : cached?.SessionId;

                // CheckAsync tries the key for this user and known session and returns the session
                // to use; one whose id differs from the known one is recorded like a newly made
                // session.
                var session = await _client.CheckAsync(key, user, known);
                if (session.Id != known)
                {
                    NoteMultiAccount(session);
                }

                // Saved only after Composio accepted it, so a rejected key never replaces a
                // working one.
                _keys.SaveKey(_accountId, key);
                ComposioReconciler.Shared.KeySaved();
                Session = session;
                CacheSession(session, user);

                Phase = ComposioPhase.Ready;
                Notify();

                await Task.WhenAll(LoadHomeAsync(), LoadBotsAsync());
            }
            catch (ComposioException e)
            {
                SetupNotice = new ComposioNotice(
                    e.Kind == ComposioErrorKind.BadKey ? "Key Not Accepted" : "Couldn’t Set Up Composio",
                    e.Message,
                    IsError: true);
                AppLog.Note("connect", $"composio setup failed: {e.Kind}");
            }
        }
        finally
        {
            // Always runs, so the setup button becomes usable again even after an early return.
            SettingUp = false;
            Notify();
        }
    }

    // Popular apps that aren't already connected, at most eight.
    public List<ComposioToolkit> PopularShown
    {
        get
        {
            // Example: with Gmail connected and Gmail, Slack and Notion popular, only Slack and
            // Notion are listed.
            var taken = (Connected ?? []).Select(c => c.Slug).ToHashSet(StringComparer.Ordinal);
            return (Shown(Popular) ?? [])
                .Where(t => !taken.Contains(t.Slug))
                .Take(8)
                .ToList();
        }
    }

    /// <summary>
    /// Loads the connected apps first, then the popular list, notifying after each so the connected
    /// section shows sooner.
    /// </summary>
    public async Task LoadHomeAsync()
    {
        if (Session is not { } session)
        {
            return;
        }

        // Started without waiting; it notifies on its own when the rules change.
        _ = LoadSignInRulesAsync();

        // Paged, up to ten pages of 50, so a large account doesn't lose connected apps.
        ConnectedError = null;
        try
        {
            var all = new List<ComposioToolkit>();
            var seen = new HashSet<string>(StringComparer.Ordinal);
            // An empty token asks for the first page; the loop stops on an empty next token or
            // after 10 passes, so at most 500 items are read.
            var next = "";
            for (var pass = 0; pass < 10; pass++)
            {
                var page = await _client.ToolkitsAsync(session.Id, "", null, next, 50, true);
                foreach (var t in page.Items)
                {
                    // Only connected items are kept, and a slug seen on an earlier page is
                    // skipped.
                    if (t.Connected && seen.Add(t.Slug))
                    {
                        all.Add(t);
                    }
                }
                next = page.Next;
                if (next.Length == 0)
                {
                    break;
                }
            }
            // Sorted by display name using the current culture, ignoring case.
            all.Sort(static (a, b) => string.Compare(a.Name, b.Name, StringComparison.CurrentCultureIgnoreCase));
            Connected = all;
        }
        catch (ComposioException e)
        {
            ConnectedError = e.Message;
            // An earlier list is kept on failure; an empty list is set only if there was none.
            Connected ??= [];
        }
        Notify();

        try
        {
            // Asks for the catalogue's popular slugs, up to 30.
            var page = await _client.ToolkitsAsync(session.Id, "", ComposioCatalog.Popular, "", 30);
            var order = ComposioCatalog.Popular.Select((slug, idx) => (slug, idx))
                .ToDictionary(x => x.slug, x => x.idx, StringComparer.Ordinal);
            // Ordered by each slug's place in ComposioCatalog.Popular; slugs not in that list get
            // 99 and sort after it.
            Popular = page.Items.OrderBy(t => order.GetValueOrDefault(t.Slug, 99)).ToList();
        }
        catch (Exception)
        {
            // A failed read keeps the earlier list, or an empty one the first time.
            Popular ??= [];
        }
        Notify();
    }

    /// <summary>
    /// Debounced search: each change bumps the generation, clears the old results and starts a
    /// delayed search that only applies if no newer query arrived.
    /// </summary>
    public void SetQuery(string query)
    {
        if (Query == query)
        {
            return;
        }
        Query = query;

        _searchGeneration++;
        var generation = _searchGeneration;
        var q = query.Trim();

        SearchError = null;
        // A blank query or no session clears the results and starts no search.
        if (q.Length == 0 || Session is not { } session)
        {
            _allResults = null;
            Notify();
            return;
        }

        // Cleared before the new search starts, so results for the old text never show under the
        // new one.
        _allResults = null;
        Notify();
        _ = RunSearchAsync(q, session.Id, generation);
    }

    private async Task RunSearchAsync(string q, string sessionId, int generation)
    {
        // Example: typing "sl", "sla", "slack" within 300 ms starts three waits, but only the
        // "slack" one still matches the generation and searches.
        await Task.Delay(300);
        if (generation != _searchGeneration || _disposed)
        {
            return;
        }

        try
        {
            var page = await _client.ToolkitsAsync(sessionId, q, null, "", 30);
            // Checked again after the call, since the query may have changed while it ran.
            if (generation != _searchGeneration || _disposed)
            {
                return;
            }
            _allResults = page.Items.ToList();
        }
        catch (ComposioException e)
        {
            if (generation != _searchGeneration || _disposed)
            {
                return;
            }
            SearchError = e.Message;
            // An empty list rather than null, so the page shows the error instead of a pending
            // search.
            _allResults = [];
        }
        Notify();
    }

    /// <summary>
    /// Reads each bot's server entry on the gateway to mark it On or Off; reads that fail leave the
    /// earlier state as it was.
    /// </summary>
    public async Task LoadBotsAsync()
    {
        // With no gateway an empty map is set, so the bots row stops showing "Checking bots…".
        if (Gateway is not { } gateway)
        {
            BotStates = [];
            Notify();
            return;
        }

        try
        {
            // A null record leaves the one already held.
            var record = await gateway.RecordAsync();
            if (record != null)
            {
                Record = record;
            }
        }
        catch (Exception)
        {
            // A failed record read leaves the page with what it already had.
        }

        // Starts from a copy of the current states, so bots whose read fails keep what they had.
        var states = BotStates != null
            ? new Dictionary<string, ComposioBotState>(BotStates, StringComparer.Ordinal)
            : new Dictionary<string, ComposioBotState>(StringComparer.Ordinal);
        var before = BotStates != null
            ? new Dictionary<string, ComposioBotState>(BotStates, StringComparer.Ordinal)
            : null;
        var ids = Bots.Select(b => b.Name).ToList();
        // Three bots are read at a time.
        for (var start = 0; start < ids.Count; start += 3)
        {
            var batch = ids.Skip(start).Take(3).ToList();
            var results = await Task.WhenAll(batch.Select(async id =>
            {
                try
                {
                    // A bot counts as on when it has a server entry at all.
                    return (id, on: (bool?)(await gateway.ServerAsync(id) != null));
                }
                catch (Exception)
                {
                    // Null means unknown, and the bot's state is left untouched below.
                    return (id, on: (bool?)null);
                }
            }).ToList());

            foreach (var (id, on) in results)
            {
                // An on reading always wins, but an off reading does not replace a Failed state;
                // example: a bot that failed to turn on and still reads off keeps showing why it
                // failed.
                if (on is { } value && (value || states.GetValueOrDefault(id) is not ComposioBotState.Failed))
                {
                    states[id] = value ? new ComposioBotState.On() : new ComposioBotState.Off();
                }
            }
        }
        // States recorded by a toggle while this reload ran are kept over the readings above.
        if (BotStates != null)
        {
            foreach (var (id, state) in BotStates)
            {
                if (!ReferenceEquals(state, before?.GetValueOrDefault(id)))
                {
                    states[id] = state;
                }
            }
        }
        BotStates = states;
        Notify();
    }

    /// <summary>
    /// Read fresh from CapabilitiesServices on each access.
    /// </summary>
    public List<Taltedex.Core.Model.Bot> Bots => IxdaZo.Features.Capabilities.CapabilitiesServices.Bots();

    public bool AllBots => Record?.AllBots == true;

    public List<Taltedex.Core.Model.Bot> OnBots => Bots.Where(b => BotStates?.GetValueOrDefault(b.Name) is ComposioBotState.On).ToList();

    /// <summary>
    /// Record's user id, then the session's when non-empty, then the cached one, else an empty
    /// string that LoadAccountsAsync and LoadIdentitiesAsync treat as no user.
    /// </summary>
    public string UserId => Record?.UserId
        ?? (string.IsNullOrEmpty(Session?.UserId) ? CachedSession()?.UserId : Session.UserId)
        ?? "";

    // The bots row: a headline naming the bots that use the apps, a detail line, and whether
    // to offer choosing bots.
    public (string Headline, string Detail, bool Manage) BotsRowWords
    {
        get
        {
            if (BotStates == null)
            {
                return ("Checking bots…", "", false);
            }
            var total = Bots.Count;
            var on = OnBots;
            // Example: four bots with two on gives "Used by" plus their names and the detail "2 of
            // 4 bots".
            var beside = total == 1 ? "1 bot" : $"{total} bots";
            // The all-bots choice wins over counting, so no manage link is offered.
            if (AllBots)
            {
                return ("Used by all bots", beside + ", including new ones", false);
            }
            if (on.Count == 0)
            {
                return ("No bots use your apps yet", "Choose Bots", true);
            }
            return ("Used by " + ComposioCatalog.NameList(on.Select(b => b.DisplayName).ToList()), $"{on.Count} of {beside}", false);
        }
    }

    // Turns Composio on or off for one bot.
    public async Task SetBotAsync(Taltedex.Core.Model.Bot bot, bool on)
    {
        if (BotBusy.Contains(bot.Name) || ReadOnly)
        {
            return;
        }
        BotBusy.Add(bot.Name);
        Notify();
        try
        {
            await ApplyBotAsync(bot.Name, on);
        }
        finally
        {
            BotBusy.Remove(bot.Name);
            Notify();
        }
    }

    /// <summary>
    /// Bot names with a change in flight; the page can show them as working and SetBotAsync skips
    /// them.
    /// </summary>
    public HashSet<string> BotBusy { get; } = new(StringComparer.Ordinal);

    /// <summary>
    /// Turns one bot on or off on the gateway and records On, Off or Failed for it; nothing happens
    /// without a gateway and a session.
    /// </summary>
    private async Task ApplyBotAsync(string profile, bool on)
    {
        if (Gateway is not { } gateway || Session is not { } session)
        {
            return;
        }

        // Created here so a change made before the first bot load still has somewhere to record
        // its state.
        BotStates ??= new Dictionary<string, ComposioBotState>(StringComparer.Ordinal);

        try
        {
            if (on)
            {
                // A missing key raises the NoKey error, which ends as a Failed state below.
                var key = _keys.ReadKey(_accountId) ?? throw ComposioException.NoKey;
                await gateway.TurnOnAsync(profile, key, session.McpUrl);

                // Only the first bot turned on with no record writes one, so later bots reuse it.
                if (Record == null)
                {
                    // The first bot on a gateway with no record: write one for this session.
                    var fresh = new ComposioRecord(
                        string.IsNullOrEmpty(session.UserId) ? CachedSession()?.UserId ?? ComposioRecord.NewUserId() : session.UserId,
                        session.Id, false);
                    await gateway.WriteAsync(fresh);
                    Record = fresh;
                }
            }
            else
            {
                await gateway.TurnOffAsync(profile);
                // Turning off also settles the bot's local cache entry for this account.
                ComposioLocalCache.SettleBot(profile, _accountId);
            }

            BotStates[profile] = on ? new ComposioBotState.On() : new ComposioBotState.Off();
        }
        catch (Exception e)
        {
            // Uses the Composio message, then a capability reason, and otherwise the masked detail
            // of the error.
            var reason = e is ComposioException ce ? ce.Message : e is CapabilityException cex ? cex.Reason : McpEntryMask.Phone.Text(CapabilitiesWords.Detail(e));
            // Failed keeps the wanted state, so a retry knows whether to turn the bot on or off.
            BotStates[profile] = new ComposioBotState.Failed(on, reason);
        }
        Notify();
    }

    // Writes the all-bots choice to the record, then turns Composio on for every bot that
    // isn't on yet, three at a time.
    public async Task SetAllBotsAsync(bool on)
    {
        // Returns at once without a gateway or session, during another all-bots run, or on a
        // read-only gateway.
        if (Gateway is not { } gateway || Session is not { } session || ApplyingAll || ReadOnly)
        {
            return;
        }
        ApplyingAll = true;
        // The shared gate stays set for the whole run and is cleared in the finally block.
        ComposioBotsGate.Applying = true;
        BotsNotice = null;
        Notify();

        try
        {
            // Without a record, one is built from the session's user id, or the cached one, or a
            // new id.
            var record = Record ?? new ComposioRecord(
                string.IsNullOrEmpty(session.UserId) ? CachedSession()?.UserId ?? ComposioRecord.NewUserId() : session.UserId,
                session.Id, false);
            // The record also names the current session, so it matches what the bots are switched
            // to.
            var next = record with { AllBots = on, SessionId = session.Id };
            try
            {
                await gateway.WriteAsync(next);
            }
            catch (Exception e)
            {
                // The record must be written first; if that fails, no bot is touched.
                BotsNotice = new ComposioNotice("Couldn’t Change All Bots", CapabilitiesWords.Detail(e), IsError: true);
                return;
            }
            Record = next;
            Notify();

            if (!on)
            {
                return;
            }

            // Every bot not already On is tried, including Off, Failed and unchecked ones.
            var pending = Bots.Select(b => b.Name).Where(id => BotStates?.GetValueOrDefault(id) is not ComposioBotState.On).ToList();
            for (var start = 0; start < pending.Count; start += 3)
            {
                var slice = pending.Skip(start).Take(3).ToList();
                // Each batch of three is marked busy before and cleared after, with a repaint on
                // each side.
                foreach (var id in slice)
                {
                    BotBusy.Add(id);
                }
                Notify();
                await Task.WhenAll(slice.Select(id => ApplyBotAsync(id, true)));
                foreach (var id in slice)
                {
                    BotBusy.Remove(id);
                }
                Notify();
            }

            // Only bots this run tried are counted; each Failed state carries its own reason.
            var left = pending.Count(id => BotStates?.GetValueOrDefault(id) is ComposioBotState.Failed);
            if (left > 0)
            {
                BotsNotice = new ComposioNotice(
                    left == 1 ? "1 Bot Not Updated Yet" : $"{left} Bots Not Updated Yet",
                    "IxdaZo tries them again the next time it opens. Each one says why below.",
                    IsError: false);
            }
        }
        finally
        {
            ApplyingAll = false;
            ComposioBotsGate.Applying = false;
            Notify();
        }
    }

    // Read once, on first use.
    public void ReadIdentities()
    {
        if (_identitiesRead)
        {
            return;
        }
        _identitiesRead = true;

        // A missing or empty cache leaves Identities as it is.
        if (ComposioLocalCache.Store.Get(IdentityKey) is not { } text || string.IsNullOrEmpty(text))
        {
            return;
        }

        try
        {
            if (JsonSerializer.Deserialize<Dictionary<string, ComposioIdentity>>(text) is { } list)
            {
                foreach (var (id, identity) in list)
                {
                    // Identities already in memory win over cached ones with the same id.
                    Identities.TryAdd(id, identity);
                }
            }
        }
        catch (JsonException)
        {
            // A cache that does not read is no cache at all; the endpoint will be asked.
        }
    }

    /// <summary>
    /// Write errors are ignored; the cache only saves asking again later.
    /// </summary>
    private void SaveIdentities()
    {
        try
        {
            ComposioLocalCache.Store.Set(IdentityKey, JsonSerializer.Serialize(Identities));
        }
        catch (Exception)
        {
        }
    }

    /// <summary>
    /// Throws the generic problem when there is no user id; the fresh list is stored, and
    /// identities are fetched in the background without waiting.
    /// </summary>
    public async Task<List<ComposioAccount>> LoadAccountsAsync(string slug)
    {
        ReadIdentities();
        if (string.IsNullOrEmpty(UserId))
        {
            throw ComposioException.Problem;
        }
        var accounts = await _client.AccountsAsync(UserId, slug);
        SetAccounts(slug, accounts);
        _ = LoadIdentitiesAsync(slug, accounts);
        return accounts;
    }

    /// <summary>
    /// Replaces an app's account list and forgets identities of accounts no longer in it; a null
    /// list removes the app's entry without touching identities.
    /// </summary>
    public void SetAccounts(string slug, List<ComposioAccount>? list)
    {
        ReadIdentities();
        if (list != null)
        {
            var ids = list.Select(a => a.Id).ToHashSet(StringComparer.Ordinal);
            // Example: an old list of A and B and a new list of B drops A's identity, if one was
            // stored, and saves the cache.
            var gone = (AppAccounts.GetValueOrDefault(slug) ?? [])
                .Select(a => a.Id)
                .Where(id => !ids.Contains(id) && Identities.ContainsKey(id))
                .ToList();
            foreach (var id in gone)
            {
                Identities.Remove(id);
            }
            if (gone.Count > 0)
            {
                SaveIdentities();
            }
            AppAccounts[slug] = list;
        }
        else
        {
            AppAccounts.Remove(slug);
        }
        Notify();
    }

    // Asks who each active connection is signed in as, for apps that can say. Each connection
    // is asked once per session unless asked again explicitly.
    public async Task LoadIdentitiesAsync(string slug, IReadOnlyList<ComposioAccount> accounts, bool again = false)
    {
        ReadIdentities();
        if (ComposioWhoAmI.ForToolkit(slug) == null || string.IsNullOrEmpty(UserId))
        {
            return;
        }
        // Only active accounts are asked; already-asked ones are skipped unless again is set.
        var connected = accounts.Where(a => a.IsActive && (again || !_identityAsked.Contains(a.Id))).ToList();
        if (connected.Count == 0)
        {
            return;
        }
        // Marked before any call, so a second call made meanwhile does not ask again.
        foreach (var account in connected)
        {
            _identityAsked.Add(account.Id);
        }

        // One connection missing or failing is not the rest's business.
        var user = UserId;
        var looks = connected.Select(async account =>
        {
            try
            {
                // The third value says whether the lookup failed, as distinct from an answer of no
                // identity.
                return (account.Id, await _client.IdentityAsync(account.Id, slug, user), false);
            }
            catch (ComposioException)
            {
                // Only Composio errors count as failures here; any other exception escapes through
                // Task.WhenAll.
                return (account.Id, (ComposioIdentity?)null, true);
            }
        }).ToList();

        var found = 0;
        foreach (var (id, identity, failed) in await Task.WhenAll(looks))
        {
            // A lookup that returned no identity without failing stays marked as asked.
            if (identity != null)
            {
                Identities[id] = identity;
                found++;
            }
            else if (failed)
            {
                // Not an answer, so it may be asked again.
                _identityAsked.Remove(id);
            }
        }
        // Saved and repainted only when at least one identity was found.
        if (found > 0)
        {
            SaveIdentities();
            Notify();
        }
    }

    // The bots whose Composio entry points at a session other than the target, and so must move.
    public static List<string> BotsToMove(IEnumerable<(string ServerId, string? Url)> servers, string targetSessionId) =>
        servers.Where(s => ComposioSession.IdFromMcpUrl(s.Url) != targetSessionId).Select(s => s.ServerId).ToList();

    // A second account for an app needs a session that allows more than one. Every bot holding
    // Composio is moved to that session together, and the record is updated to name it.
    public async Task<ComposioSession> MultiAccountSessionAsync()
    {
        // Throws the generic problem when there is no session.
        if (Session is not { } current)
        {
            throw ComposioException.Problem;
        }
        // The current session is returned unchanged when it already allows several accounts.
        if (ComposioSession.IsMultiAccount(current, KnownMultiAccount))
        {
            return current;
        }

        // The shared gate stays set for the whole move and is cleared in the finally block.
        ComposioBotsGate.Applying = true;
        try
        {
            var gateway = Gateway;
            ComposioRecord? record = null;
            if (gateway != null)
            {
                // Unlike other record reads, a failure here is not caught and ends the call.
                record = await gateway.RecordAsync();
                if (record != null)
                {
                    Record = record;
                }
            }
            // Never an empty user id: that would make a fresh Composio account.
            var user = record?.UserId
                ?? (string.IsNullOrEmpty(current.UserId) ? CachedSession()?.UserId ?? "" : current.UserId);
            // Throws rather than going on with no user.
            if (string.IsNullOrEmpty(user))
            {
                throw ComposioException.Problem;
            }
            // Refused only when a record exists on a read-only gateway.
            if (record != null && ReadOnly)
            {
                throw new ComposioException(ComposioErrorKind.Server, "This gateway is read-only. Add another account from a gateway you can change.");
            }

            ComposioSession? next = null;
            // A move that ended early left its session id here; it is reused if it belongs to the
            // same user and still allows several accounts.
            if (ComposioLocalCache.Store.Get(MovingKey) is { } remembered)
            {
                if (J.Parse(remembered) is JsonObject pending &&
                    J.Text(pending, "userId") == user &&
                    J.Text(pending, "sessionId") is { } pendingId)
                {
                    try
                    {
                        var existing = await _client.ReadSessionAsync(pendingId);
                        if (ComposioSession.IsMultiAccount(existing, KnownMultiAccount))
                        {
                            next = existing;
                        }
                    }
                    catch (Exception)
                    {
                    }
                }
            }
            if (next == null)
            {
                var made = await _client.CreateSessionAsync(user);
                NoteMultiAccount(made);
                // Refuses if even a new session does not allow several accounts.
                if (!ComposioSession.IsMultiAccount(made, KnownMultiAccount))
                {
                    throw new ComposioException(ComposioErrorKind.Server, "Composio didn’t allow more than one account per app.");
                }

                // Remembered before any bot moves, so a failed move is retried on this same
                // session instead of making another.
                ComposioLocalCache.Store.Set(MovingKey, new JsonObject
                {
                    ["userId"] = user,
                    ["sessionId"] = made.Id,
                }.ToJsonString());
                next = made;
            }

            if (gateway != null)
            {
                // Takes the bots from the signed-in client, not from Bots, and reads their server
                // entries three at a time; a read error ends the call.
                var all = (IxdaZo.Services.AppState.Client?.Bots ?? Array.Empty<Taltedex.Core.Model.Bot>()).Select(b => b.Name).ToList();
                var servers = new List<(string, string?)>();
                for (var start = 0; start < all.Count; start += 3)
                {
                    foreach (var (id, server) in await Task.WhenAll(all.Skip(start).Take(3).ToList().Select(async id =>
                    {
                        var s = await gateway.ServerAsync(id);
                        return (Id: id, Server: s);
                    })))
                    {
                        if (server != null)
                        {
                            servers.Add((id, server.Url));
                        }
                    }
                }

                // Only bots holding a Composio entry that points at another session are moved.
                var pending = BotsToMove(servers, next.Id);
                if (pending.Count > 0)
                {
                    // A missing key stops the move before any bot changes.
                    var key = _keys.ReadKey(_accountId) ?? throw ComposioException.NoKey;
                    var failures = new List<string>();
                    for (var start = 0; start < pending.Count; start += 3)
                    {
                        // Moves three bots at a time and collects failures instead of stopping at
                        // the first.
                        foreach (var failure in await Task.WhenAll(pending.Skip(start).Take(3).ToList().Select(async id =>
                        {
                            try
                            {
                                await gateway.TurnOnAsync(id, key, next.McpUrl);
                                return (string?)null;
                            }
                            catch (Exception e)
                            {
                                return McpEntryMask.Phone.Text(CapabilitiesWords.Detail(e));
                            }
                        })))
                        {
                            if (failure != null)
                            {
                                failures.Add(failure);
                            }
                        }
                    }
                    // The message gives the number of failures and the first reason; the
                    // remembered move stays, so trying again reuses the session.
                    if (failures.Count > 0)
                    {
                        var why = failures[0];
                        throw new ComposioException(
                            ComposioErrorKind.Server,
                            failures.Count == 1
                                ? "1 bot couldn’t be updated (" + why + "). Try again."
                                : $"{failures.Count} bots couldn’t be updated ({why}). Try again.");
                    }
                }

                // The record is written when one existed or when any bot holds Composio, so it
                // names the new session.
                if (record != null || servers.Count > 0)
                {
                    var fresh = (record ?? new ComposioRecord(user, next.Id, false)) with { SessionId = next.Id };
                    await gateway.WriteAsync(fresh);
                    Record = fresh;
                }
            }

            // The session switches and the pending move is forgotten only after every step above
            // succeeded.
            Session = next;
            CacheSession(next, user);
            ComposioLocalCache.Store.Set(MovingKey, null);
            Notify();
            return next;
        }
        finally
        {
            ComposioBotsGate.Applying = false;
        }
    }

    /// <summary>
    /// A rename failure goes to the caller; a failed reload afterwards is ignored.
    /// </summary>
    public async Task RenameAccountAsync(string slug, string accountId, string? alias)
    {
        await _client.RenameAsync(accountId, alias);
        try
        {
            await LoadAccountsAsync(slug);
        }
        catch (Exception)
        {
        }
    }

    /// <summary>
    /// A disconnect failure goes to the caller; the account list reload is best effort, and the
    /// home lists are reloaded to refresh connected apps.
    /// </summary>
    public async Task DisconnectAccountAsync(string slug, string accountId)
    {
        await _client.DisconnectAsync(accountId);
        try
        {
            await LoadAccountsAsync(slug);
        }
        catch (Exception)
        {
        }
        await LoadHomeAsync();
    }

    /// <summary>
    /// Opens the bot's chat with the prompt filled in; returns null on success, otherwise a message
    /// to show.
    /// </summary>
    public static async Task<string?> OpenTryItAsync(Taltedex.Core.Model.Bot bot, string prompt)
    {
        if (IxdaZo.Services.AppState.Client is not { } client)
        {
            return "Couldn’t open " + bot.DisplayName + "’s chat.";
        }
        try
        {
            var chat = await client.BotChatIdAsync(bot);
            Navigator.Go(new ChatDestination(bot.Name, chat, bot.DisplayName, prompt));
            return null;
        }
        catch (Exception e)
        {
            return CapabilitiesWords.Detail(e);
        }
    }

    /// <summary>
    /// Turns Composio off on every bot not known to be Off, three at a time, clears the gateway
    /// record, then forgets everything local; the result is a reason when some gateway step failed.
    /// </summary>
    public async Task<string?> RemoveAsync()
    {
        string? reason = null;
        if (Gateway is { } gateway && !ReadOnly)
        {
            if (BotStates == null)
            {
                // Bot states are loaded first when unknown, so only bots known to be off are
                // skipped.
                await LoadBotsAsync();
            }
            var on = Bots.Select(b => b.Name).Where(id => BotStates?.GetValueOrDefault(id) is not ComposioBotState.Off).ToList();
            for (var start = 0; start < on.Count; start += 3)
            {
                foreach (var failure in await Task.WhenAll(on.Skip(start).Take(3).ToList().Select(async id =>
                {
                    try
                    {
                        await gateway.TurnOffAsync(id);
                        return (string?)null;
                    }
                    catch (Exception e)
                    {
                        return McpEntryMask.Phone.Text(CapabilitiesWords.Detail(e));
                    }
                })))
                {
                    if (failure != null)
                    {
                        // Keeps the last failure seen; the record-clear failure is used only when
                        // no bot failed.
                        reason = failure;
                    }
                }
            }
            try
            {
                await gateway.WriteAsync(null);
            }
            catch (Exception e)
            {
                reason ??= CapabilitiesWords.Detail(e);
            }
        }
        else
        {
            // Read-only, or no gateway: nothing changes on the gateway and only the local data
            // below is cleared.
            reason = "this gateway is read-only";
        }
        // Local cleanup runs whatever happened on the gateway, so the page always returns to
        // setup.
        _keys.DeleteKey(_accountId);
        ComposioLocalCache.Store.Set(SessionCacheKey, null);
        ComposioLocalCache.Store.Set(ComposioLocalCache.VerifiedKey(_accountId), null);
        ComposioLocalCache.Store.Set(MultiKey, null);
        ComposioLocalCache.Store.Set(IdentityKey, null);
        ComposioLocalCache.Store.Set(MovingKey, null);
        Identities.Clear();
        AppAccounts.Clear();
        // Stops the shared reconciler, since no key remains.
        ComposioReconciler.Shared.Stop();
        Session = null;
        Record = null;
        Connected = null;
        Popular = null;
        BotStates = null;
        _allResults = null;
        Phase = ComposioPhase.Setup;
        // A notice appears only when some gateway step failed, pointing to where leftover entries
        // can be removed.
        SetupNotice = reason != null
            ? new ComposioNotice("Removed From This PC Only", "IxdaZo couldn’t update every bot (" + reason + "). If Capabilities › Connectors still lists “composio” on a bot, remove it there.", IsError: false)
            : null;
        Notify();
        return reason;
    }

    /// <summary>
    /// Sets _disposed first so queued repaints and pending searches stop, cancels any sign-in poll,
    /// then disposes the client.
    /// </summary>
    public void Dispose()
    {
        _disposed = true;
        _connectCts?.Cancel();
        _client.Dispose();
    }
}
