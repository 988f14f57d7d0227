using System.Text.Json.Nodes;
using Taltedex.Core.Net;

namespace Taltedex.Core.Capabilities;

/// <summary>
/// Quavavan sign-in, run by the gateway. Reads whether the account is signed in, and runs a browser
/// login that polls the gateway until the sign-in is decided.
/// </summary>
public sealed class QuavavanAccount
{
    private readonly GatewaySession Gw;
    private CancellationTokenSource? _polling;
    private string? _session;
    private string _profile = "default";
    private string _loginProfile = "default";

    public QuavavanAccount(GatewaySession session)
    {
        Gw = session;
        State = new States.Unknown();
        // Default check; a caller may replace it, and any null result stops the login before a
        // page is opened.
        Accepts = link => Uri.TryCreate(link, UriKind.Absolute, out var u) && u.Scheme == "https" ? u : null;
        MinimumPoll = TimeSpan.FromSeconds(2);
    }

    public States State { get; private set; }

    /// <summary>Whether a read has ever finished. Until it has, the honest thing to say is nothing: the
    /// only other answer before then is "No".</summary>
    public bool DidRead { get; private set; }

    public event Action? Changed;

    /// <summary>
    /// Raised once when a sign-in this device started completes. A fresh login can turn Quavavan tools on
    /// from off, and the model reads its tool list when it <i>builds</i> a loop, so without this a
    /// thread that was current already would stay capped until something else happened to rebuild it.
    /// </summary>
    public event Action? SignedIn;

    /// <summary>
    /// Opens the page Taltedex hands back.
    /// </summary>
    public Func<Uri, bool>? Open { get; set; }

    /// <summary>Accepts only an absolute https link.</summary>
    public Func<string, Uri?> Accepts { get; set; }

    /// <summary>The shortest spacing between polls, whatever Taltedex asks for.</summary>
    public TimeSpan MinimumPoll { get; set; }

    private static KeyValuePair<string, string>[] Q(string profile) => [KeyValuePair.Create("profile", profile)];

    private void Set(States s)
    {
        State = s;
        Changed?.Invoke();
    }

    /// <summary>
    /// Reads once when the screen comes up, and again when it is asked to. Another surface (the web
    /// console, the terminal) can finish the login, so anything held longer is a lie about the account.
    /// </summary>
    public async Task RefreshAsync(string profile)
    {
        // Stored even when the read below is skipped, so the next Start uses this profile.
        _profile = profile;

        // A login in progress owns the status that is shown. A parallel read would put the screen back
        // to "Signed in" while the page it just opened is still asking for an approval.
        if (State is States.Waiting or States.Starting) return;

        try
        {
            var r = await Gw.SendAsync(HttpMethod.Get, "/api/providers/oauth", Q(profile));
            var providers = r.Ok ? J.Arr(r.Json, "providers") : null;
            var quavavan = providers?.FirstOrDefault(p => (J.Text(p, "id") ?? J.Text(p, "provider")) == "quavavan");
            if (quavavan is null)
            {
                // Not something this host knows how to sign in to at all. Unknown, not "No"
                DidRead = true;
                // A read that finds nothing leaves an existing SignedIn in place; any other state
                // falls back to Unknown.
                if (State is not States.SignedIn) Set(new States.Unknown());
                return;
            }
            // Tries each field the gateway may use in turn; when none is present the account
            // counts as signed out.
            var signedIn = J.Bool(quavavan, "logged_in") ?? J.Bool(quavavan, "connected")
                        ?? J.Bool(J.Obj(quavavan, "status"), "logged_in") ?? false;
            
            DidRead = true;
            Set(signedIn ? new States.SignedIn() : new States.SignedOut());
        }
        catch (Exception)
        {
            // A gateway that refuses the read is not "signed out": it tells us nothing
            DidRead = true;
            if (State is not States.SignedIn) Set(new States.Unknown());
        }
    }

    /// <summary>
    /// Starts a login and, once it has a page to send the person to, polls until the session decides
    /// or the time Taltedex gave it runs out.
    /// </summary>
    public void Start()
    {
        if (_polling is not null) return;                   // a second tap must not start a second login
        Set(new States.Starting());

        var cts = new CancellationTokenSource();
        _polling = cts;
        // Captured once so a RefreshAsync for another profile while this login runs cannot
        // redirect its polls.
        var profile = _profile;
        _loginProfile = profile;
        // The login runs off the caller's thread, so State changes and the Changed and SignedIn
        // events raised from it arrive on a thread-pool thread.
        _ = Task.Run(async () =>
        {
            try
            {
                var started = await Gw.SendAsync(HttpMethod.Post, "/api/providers/oauth/quavavan/start", Q(profile), new JsonObject(),
                    ct: cts.Token);
                if (!started.Ok) throw GatewaySession.HttpError(started);
                var j = started.Json;

                var id = J.Text(j, "session_id");
                var link = J.Text(j, "verification_url");
                // Without both a session id and a link that Accepts takes, nothing is opened and
                // the login fails.
                var page = id is null || link is null ? null : Accepts(link);
                if (page is null) throw new CapabilityException("", "Taltedex didn’t send a sign-in page.");

                _session = id;
                // The code may be empty; ApproveDetail then drops the "check the code" sentence.
                Set(new States.Waiting(J.Str(j, "user_code") ?? ""));
                if (cts.IsCancellationRequested)
                {
                    // Cancelled while the reply was arriving: whoever takes the session deletes it.
                    if (Interlocked.CompareExchange(ref _session, null, id) == id)
                        _ = Gw.SendAsync(HttpMethod.Delete, "/api/providers/oauth/sessions/" + Uri.EscapeDataString(id!),
                            Q(profile));
                    Set(new States.SignedOut());
                    return;
                }
                Open?.Invoke(page);

                // Taltedex sets the spacing, but never below MinimumPoll: a requested 1 s becomes 2
                // s with the default floor, and a missing poll_interval gives 5 s.
                var interval = TimeSpan.FromSeconds(Math.Max(MinimumPoll.TotalSeconds, J.Int(j, "poll_interval") ?? 5));
                // With no expires_in, the login is given 900 s (15 minutes) before it is reported
                // as timed out.
                var deadline = DateTimeOffset.UtcNow.AddSeconds(J.Int(j, "expires_in") ?? 900);

                while (!cts.IsCancellationRequested && DateTimeOffset.UtcNow < deadline)
                {
                    // The wait comes before each poll, so the first poll is one interval after the
                    // page opens. Cancelling during the wait throws and ends in the silent catch
                    // below.
                    await Task.Delay(interval, cts.Token);
                    var r = await Gw.SendAsync(HttpMethod.Get,
                        "/api/providers/oauth/quavavan/poll/" + Uri.EscapeDataString(id!), Q(profile), null,
                        ct: cts.Token);
                    if (!r.Ok) throw GatewaySession.HttpError(r);

                    // A reply without a status counts as still pending and keeps the loop going.
                    switch (J.Text(r.Json, "status") ?? "pending")
                    {
                        case "approved":
                            // Cleared before SignedIn is set, so a later Cancel has no finished
                            // session to delete.
                            _session = null;
                            Set(new States.SignedIn());
                            // A new login backs a tool the model may already have drawn its list without
                            SignedIn?.Invoke();
                            return;
                        case "denied":
                            throw new CapabilityException("", "The sign-in was turned down on the Quavavan page.");
                        case "expired":
                            throw new CapabilityException("", "The sign-in timed out. Try again.");
                        case "pending":
                            break;
                        default:
                            // Any status not listed ends the login as failed, with the gateway's
                            // own message when it sends one.
                            throw new CapabilityException("", J.Text(r.Json, "error_message") ?? "Quavavan didn’t finish the sign-in. Try again.");
                    }
                }
                // Reached only when the deadline passes; a cancelled loop leaves quietly so
                // Cancel's SignedOut stays.
                if (!cts.IsCancellationRequested) throw new CapabilityException("", "The sign-in timed out. Try again.");
            }
            catch (OperationCanceledException) when (cts.IsCancellationRequested)
            {
                // Cancelled by the person or by leaving the screen; State is set by whoever cancelled
            }
            catch (Exception ex)
            {
                _session = null;
                Set(new States.Failed(CapabilitiesWords.Detail(ex)));
            }
            finally
            {
                // Only this task's own token clears it. Leaving the screen cancels and nulls this
                // field, and a second tap may have started a new login by the time this one's catch
                // runs; clearing unconditionally would remove the newer login's token and let a third
                // tap start a duplicate server-side one.
                if (ReferenceEquals(_polling, cts)) _polling = null;
            }
        });
    }

    public void Cancel()
    {
        // Cancelling first: the poll is the thing holding _session alive, and a session without its
        // poll is one the gateway keeps until it expires anyway
        _polling?.Cancel();
        _polling = null;

        // The delete is not awaited and its result is ignored; the session is cleared and
        // SignedOut shown whatever the gateway answers.
        var session = Interlocked.Exchange(ref _session, null);
        if (session is not null)
            _ = Gw.SendAsync(HttpMethod.Delete, "/api/providers/oauth/sessions/" + Uri.EscapeDataString(session),
                Q(_loginProfile));

        _session = null;
        Set(new States.SignedOut());
    }

    public abstract record States
    {
        public sealed record Unknown : States;
        public sealed record SignedOut : States;
        public sealed record Starting : States;
        public sealed record Waiting(string Code) : States;
        public sealed record SignedIn : States;
        public sealed record Failed(string Reason) : States;
    }

    /// <summary>
    /// Whether an unavailable result is nothing to report: the account is signed in, or its state is
    /// unknown after a read has finished.
    /// </summary>
    public static bool IsQuiet(States state, bool unavailable, bool read)
        => unavailable && (state is States.SignedIn || (state is States.Unknown && read));

    public static class Words
    {
        public static string ApproveDetail(string code)
            => code.Length == 0
                ? "This updates by itself once you’ve approved."
                : $"Check the page shows the code {code}. This updates by itself once you’ve approved.";
        public const string NotTurnedOn = "Quavavan hasn’t turned on managed apps for your account yet. They appear here once it does.";
        public const string Approve = "Approve the sign-in on the Quavavan page.";
        public const string NotAvailable = "Managed apps aren’t available for this account yet. Your other connectors are unaffected.";
        public const string Opening = "Opening Quavavan…";

        public const string SignInTitle
            = "Sign in to Quavavan to use managed apps.";
        public static string SignInDetail(string bot)
            => "Gmail, Google Calendar, Slack and more connect through a Quavavan account. "
             + $"This signs the computer running Taltedex in to Quavavan, for {bot} and your other bots.";

        public const string Button = "Sign In to Quavavan";
        public static string ReadOnly => "This gateway is read-only. Sign in on the computer running Taltedex.";
    }
}
