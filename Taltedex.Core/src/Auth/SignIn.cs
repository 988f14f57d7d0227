using System.Globalization;
using System.Text;
using System.Text.Json.Nodes;
using Taltedex.Core.Gateways;
using Taltedex.Core.Net;

namespace Taltedex.Core.Auth;

/// <summary>
/// The sign-in and saved-accounts state machine on top of <see cref="GatewaySession"/>.
/// </summary>
public sealed class SignIn
{
    private ITokenStore store;
    private Func<HttpMessageHandler?>? handlerFactory;

    public SignIn(ITokenStore store, Func<HttpMessageHandler?>? handlerFactory = null)
    {
        this.store = store;
        this.handlerFactory = handlerFactory;
    }

    // What a gateway is willing to sign us into. Asked before the app asks us to type a username and
    // a password, so the two both unavailable case has a voice and the form knows what to offer.
    // Not known up front (-> Unknown) rather than claiming "no sign-in accepted" when the app never
    // managed to ask.
    public sealed record Probe(bool Quavavan, bool Password, JsonNode? Status, bool Known = true, bool Answered = false)
    {
        public static readonly Probe Unknown = new(Quavavan: true, Password: true, Status: null, Known: false, Answered: false);
    }

    public async Task<Probe> ProbeAsync(GatewayAddress gw, CancellationToken ct = default)
    {
        // An empty username is enough here, since the probe only makes an unauthenticated GET. The
        // using disposes the session on every path.
        using var probeSession = Session(gw, new StoredAccount(gw.ToString(), ""));
        try
        {
            var status = await probeSession.SendAsync(HttpMethod.Get, "/api/status", timeout: TimeSpan.FromSeconds(5), ct: ct);
            var methods = status.Json;
            JsonArray? providers = (status.Status == 200 && methods is not null) ? J.Arr(methods, "auth_providers") : null;
            // The gateway replied, but not with a 200 and a provider list. Both methods stay
            // offered, with Answered marking that a reply came.
            if (providers is null) return Probe.Unknown with { Answered = true };
            return new Probe(
                QuavavanProtocol.Offered(methods),
                providers.Any(p => J.AsString(p) == "basic"),
                methods,
                Known: true, Answered: true);
        }
        catch (GatewayException _) { return Probe.Unknown; }
    }

    // The gateway's own username and password.
    public async Task<GatewaySession> PasswordAsync(
        GatewayAddress gw,
        string username,
        string password,
        CancellationToken ct = default,
        string? name = null)
    {
        ct.ThrowIfCancellationRequested();
        // The username is trimmed here and in the login body alike. The password is sent exactly
        // as typed.
        var pwSession = Session(gw, new StoredAccount(gw.ToString(), username.Trim()));
        try
        {
            var probed = await pwSession.SendAsync(HttpMethod.Get, "/api/auth/providers", ct: ct);
            ct.ThrowIfCancellationRequested();
            // A 404 here can mean an old Taltedex or some other server. The status probe tells the
            // two apart.
            if (probed.Status == 404) throw await OutdatedOrNotTaltedex(pwSession, ct);
            var provider =
                J.Arr(GatewaySession.Require(probed), "providers")
                    ?.FirstOrDefault(p => J.Bool(p, "supports_password") == true)
                    is { } match ? J.Text(match, "name") : null;
            if (provider is null)
                throw new GatewayException("no-password", "This gateway doesn't take a password. Use Sign in with Quavavan.");
            var answer = await pwSession.SendAsync(HttpMethod.Post, "/auth/password-login", body: new JsonObject
            {
                ["provider"] = provider,
                ["username"] = username.Trim(),
                ["password"] = password,
            }, ct: ct);
            ct.ThrowIfCancellationRequested();
            if (answer.Status == 401)
                throw new GatewayException("bad-password", "That username or password isn't right.", status: 401);
            // The body only has to be a JSON object. Its contents are not read.
            _ = GatewaySession.Require(answer) as JsonObject
                ?? throw new GatewayException("not-taltedex", "The gateway's answer wasn't what Taltedex sends.");
            // The provider is recorded and the account saved only after the gateway confirms who
            // signed in.
            await VerifyAsync(pwSession, ct);
            ct.ThrowIfCancellationRequested();
            pwSession.UpdateAccount(pwSession.Account with { Provider = provider });
            pwSession.Save(AccountLabel(name));
            return pwSession;
        }
        catch
        {
            // Any failure, including cancellation, disposes the session before rethrowing. Only a
            // returned session passes to the caller.
            pwSession.Dispose();
            throw;
        }
    }

    public async Task<GatewaySession> QuavavanAsync(
        GatewayAddress gw,
        Func<Uri, Task> openBrowser,
        CancellationToken ct = default,
        string? name = null)
    {
        var quavavanSession = Session(gw, new StoredAccount(gw.ToString(), ""));
        try
        {
            var status = await quavavanSession.SendAsync(HttpMethod.Get, "/api/status", ct: ct);
            // A 429, or a 400 that names an invalid Host header, is raised as its own HTTP error
            // instead of the generic not-taltedex message below.
            if (status.Status == 429 ||
                (status.Status == 400 && status.Body.Contains("Invalid Host header", StringComparison.Ordinal)))
                throw GatewaySession.HttpError(status);
            if (status.Status != 200 || status.Json is not JsonObject so || !so.ContainsKey("auth_required"))
                throw new GatewayException("not-taltedex", "That address doesn't answer like a Taltedex gateway.");
            if (!QuavavanProtocol.Offered(so))
                throw new GatewayException("quavavan-unavailable", "This gateway doesn't offer Sign in with Quavavan.");
            ct.ThrowIfCancellationRequested();

            var pkce = QuavavanProtocol.NewPkce();
            using var relay = new LoopbackRelay();
            var wait = relay.WaitAsync(ct);
            await openBrowser(QuavavanProtocol.AuthorizeUrl(gw, pkce, relay.RedirectUri));
            LoopbackRelay.Callback callback;
            try
            {
                // The relay's wait starts before the browser opens, so a fast callback is not
                // missed. A cancellation the caller didn't ask for can only come from the relay
                // giving up, so it is reported as a timeout.
                callback = await wait;
            }
            catch (OperationCanceledException) when (!ct.IsCancellationRequested)
            {
                throw new GatewayException("timeout", "Sign-in took too long. Try again.");
            }
            if (callback.Error == "cancelled")
                throw new GatewayException("quavavan-cancelled", "Sign-in was cancelled.");
            // A missing code or a state that doesn't match this flow's PKCE state ends the
            // sign-in, so a callback from another attempt is never exchanged.
            if (callback.Code is null || !QuavavanProtocol.SameState(callback.State, pkce.State))
                throw new GatewayException("quavavan-failed", "Quavavan sign-in didn't finish. Try again.");
            ct.ThrowIfCancellationRequested();

            var answer = await quavavanSession.SendAsync(HttpMethod.Post, "/auth/native/token", body: new JsonObject
            {
                ["code"] = callback.Code,
                ["code_verifier"] = pkce.Verifier,
            }, ct: ct);
            if (answer.Status != 200) throw QuavavanProtocol.ExchangeError(answer);
            var tokens =
                QuavavanProtocol.ParseTokens(answer, DateTimeOffset.UtcNow)
                ?? throw new GatewayException("quavavan-unavailable",
                    "Quavavan sign-in isn't available right now.", status: 502);

            var signed = new StoredAccount(gw.ToString(), "quavavan:" + tokens.UserId, Quavavan: tokens);
            quavavanSession.Dispose();
            // The first session was built with an empty account, so it is replaced by one that
            // carries the new tokens before the identity check.
            quavavanSession = Session(gw, signed);
            await VerifyAsync(quavavanSession, ct);
            ct.ThrowIfCancellationRequested();
            // Saving comes only after the gateway confirms the identity, so a failed check leaves
            // nothing stored.
            quavavanSession.Save(AccountLabel(name));
            return quavavanSession;
        }
        catch
        {
            quavavanSession.Dispose();
            throw;
        }
    }

    // The account a gateway is called by, anywhere it's named back to the person: what the sidebar's
    // shelf is headed by, what the settings panel shows, what a copied diagnostics report names as
    // whose. Nil when nobody has chosen one, in which case the address stands for it.
    public static string? AccountLabel(string? name)
    {
        var trimmed = (name ?? "").Trim();
        // Blank or whitespace-only input gives null, so the address stands for the account.
        if (trimmed.Length == 0) return null;
        // A handful of graphemes, not a handful of UTF-16 units: the latter cuts a surrogate pair
        // and the person is shown a mojibake where their chosen name used to be.
        var enumerator = StringInfo.GetTextElementEnumerator(trimmed);
        var kept = new StringBuilder();
        int count = 0;
        // At most 60 text elements are kept. A name of 70 emoji keeps the first 60 whole, never
        // half a pair.
        while (enumerator.MoveNext() && count++ < 60)
            kept.Append(enumerator.GetTextElement());
        return kept.ToString();
    }

    public abstract record RestoreState
    {
        public sealed record SignedIn(GatewaySession Session) : RestoreState;

        public sealed record SignedOut(StoredAccount? Prefill, bool Ended) : RestoreState;

        public sealed record Unavailable(string Reason) : RestoreState;
    }

    public RestoreState Restore()
    {
        string? stored;
        try { stored = store.Read(); }
        catch (TokenStoreUnavailableException)
        {
            // Keep the existing file untouched and let a later launch try again.
            return new RestoreState.Unavailable("keychain-unavailable");
        }
        if (!SavedAccounts.TryFromJson(stored, out var file))
            return new RestoreState.Unavailable("keychain-unreadable");
        var account = file.CurrentAccount;
        if (account is null) return new RestoreState.SignedOut(null, false);
        // An account that is stored but not signed in is still handed back, to prefill the form.
        if (!account.IsSignedIn) return new RestoreState.SignedOut(account, false);
        try
        {
            var gw = GatewayAddress.Validated(account.Url);
            return new RestoreState.SignedIn(Session(gw, account));
        }
        catch (GatewayException _)
        {
            // A stored address that no longer validates signs out but keeps the account as
            // prefill.
            return new RestoreState.SignedOut(account, false);
        }
    }

    // Re-attach to an account that isn't current. Nil when the account has nothing to
    // resume with.
    public GatewaySession? Resume(StoredAccount account)
    {
        if (!account.IsSignedIn) return null;
        // An address that fails validation counts the same as nothing to resume with.
        try { return Session(GatewayAddress.Validated(account.Url), account); }
        catch (GatewayException _) { return null; }
    }

    // What this gateway supports. Unknown, never Unsupported, when the question goes
    // unanswered.
    public static async Task<GatewayCompatibility> CompatibilityAsync(GatewaySession session, CancellationToken ct)
    {
        try
        {
            var status = await session.SendAsync(
                HttpMethod.Get, "/api/status",
                timeout: GatewayCompatibility.CheckTime, refreshOn401: true,
                ct: ct);
            return status.Ok ? GatewayCompatibility.From(status.Json) : GatewayCompatibility.Unknown;
        }
        catch (Exception e) when (e is GatewayException or OperationCanceledException or HttpRequestException)
        {
            return GatewayCompatibility.Unknown;
        }
    }

    // A gateway too old for the app answers /api/auth/providers 404 on exactly the
    // same terms as a web server that points somewhere else. /api/status still
    // identifies Taltedex, and names the release, so the remedy can say something true.
    private static async Task<GatewayException> OutdatedOrNotTaltedex(GatewaySession session, CancellationToken ct)
    {
        try
        {
            var status = await session.SendAsync(HttpMethod.Get, "/api/status", ct: ct);
            // Any version field is enough to count the server as Taltedex.
            if (J.Str(status.Json, "version") is not null)
                return new GatewayException("gateway-outdated", "This Taltedex is too old for the app. Update Taltedex.");
        }
        catch (GatewayException _) { }
        return new GatewayException("not-taltedex", "That address doesn't answer like a Taltedex gateway.");
    }

    public SavedAccounts Saved() => SavedAccounts.FromJson(store.Read());

    private static async Task VerifyAsync(GatewaySession session, CancellationToken ct)
    {
        var me = await session.SendAsync(HttpMethod.Get, "/api/auth/me", ct: ct);
        if (!me.Ok || me.Json is not JsonObject)
            throw new GatewayException("not-taltedex", "Signed in, but the gateway didn't confirm who you are.", status: me.Status);
    }

    private GatewaySession Session(GatewayAddress gw, StoredAccount account) =>
        new(gw, account, store, handlerFactory?.Invoke());

    // A YYYY.M.D date names the Taltedex release.
    public static bool IsOutdated(JsonNode? status)
    {
        var text = J.Str(status, "release_date");
        // A missing date, a date without exactly three dot-separated parts, or a non-numeric part
        // counts as not outdated.
        if (text is null) return false;
        var parts = text.Split('.');
        if (parts.Length != 3) return false;
        if (!int.TryParse(parts[0], NumberStyles.None, CultureInfo.InvariantCulture, out var y) ||
            !int.TryParse(parts[1], NumberStyles.None, CultureInfo.InvariantCulture, out var m) ||
            !int.TryParse(parts[2], NumberStyles.None, CultureInfo.InvariantCulture, out var d)) return false;
        // The tuples compare year first, then month, then day, so parts are compared as numbers,
        // not text.
        return (y, m, d).CompareTo((2026, 9, 21)) < 0;
    }
}
