using Taltedex.Core.Auth;

namespace Taltedex.Core.Capabilities;

/// <summary>
/// Runs the browser half of a gateway-owned MCP OAuth flow on the client: open the
/// provider sheet, collect the redirect on a loopback listener, hand the code and state back to the
/// gateway, wait for it to approve. The gateway does discovery, PKCE, the exchange, the vault write
/// and the sync — none of that lands here.
/// </summary>
public sealed class McpSignIn(CapabilitiesApi api)
{
    /// <summary>
    /// Static, so the guard covers every instance in the process, not just this one.
    /// </summary>
    private static int _running;                                      // one sign-in at a time

    public TimeSpan Lifetime { get; set; } = TimeSpan.FromSeconds(360);
    public TimeSpan PollEvery { get; set; } = TimeSpan.FromSeconds(1);

    /// <summary>Off in production; the loopback tests flip it to reach their own listener.</summary>
    public bool AllowLoopbackHttp { get; set; }

    public async Task<Outcome> RunAsync(
        string server, string? profile, Func<Uri, bool> open, CancellationToken ct = default)
    {
        // A non-zero previous value means another run holds the slot; the finally below always
        // releases it, even on a throw.
        if (Interlocked.CompareExchange(ref _running, 1, 0) != 0)
            return new Outcome.Failed("Another sign-in is still open. Finish or close it first.");
        try { return await FlowAsync(server, profile, open, ct); }
        finally { Interlocked.Exchange(ref _running, 0); }
    }

    private async Task<Outcome> FlowAsync(
        string server, string? profile, Func<Uri, bool> open, CancellationToken ct)
    {
        LoopbackRelay relay;
        try { relay = new LoopbackRelay(); }
        catch (Exception) { return new Outcome.Failed("Couldn’t open the sign-in sheet. Try again."); }

        using (relay)
        {
            string? sessionId = null;
            // Starts as Cancelled so any exit that never assigns an outcome still cancels the
            // gateway session.
            Outcome outcome = new Outcome.Cancelled();
            try
            {
                McpOAuthStart started;
                try
                {
                    var redirect = relay.RedirectUri.ToString();
                    started = await api.OAuthStartAsync(server, redirect, profile);
                    // Set before the URL check so a refused sheet still cancels the session it
                    // opened.
                    sessionId = started.SessionId;

                    // A URL the gateway did not send back is refused: the client only opens what was asked for.
                    var sheet = McpSignInRules.Accepts(started.AuthUrl, redirect,
                                                       AllowLoopbackHttp);
                    if (sheet is null)
                        return outcome = new Outcome.Failed(McpSignInRules.TooOld);

                    // Linked to the caller's token, so cancelling the run also stops the relay's
                    // wait.
                    using var life = CancellationTokenSource.CreateLinkedTokenSource(ct);
                    // Relay the browser's answer back as soon as it lands, so the gateway can finish
                    // even though this method is still polling. It stops if the wait ends first.
                    var relayed = Task.Run(async () =>
                    {
                        var back = await relay.WaitAsync(life.Token);
                        // A reply with no code is forwarded only if it carries both an error and a
                        // state; anything else is dropped.
                        if (back.Code is null && (back.Error is null || back.State is null)) return;
                        try { await api.OAuthCallbackAsync(server, started.SessionId, back, profile); }
                        catch (Exception) { /* the poll turns into an expiry or a reported error */ }
                    }, life.Token);

                    if (!open(sheet))
                        return outcome = new Outcome.Failed("Couldn’t open the sign-in sheet. Try again.");

                    // Polls on the caller's token; the relay is stopped only after the outcome is
                    // known.
                    outcome = await WaitAsync(server, profile, started.SessionId, ct);
                    life.Cancel();
                    // The relay's cancellation or failure is swallowed; it must not replace the
                    // outcome.
                    try { await relayed; } catch (Exception) { }
                    return outcome;
                }
                catch (Exception x) { return outcome = new Outcome.Failed(CapabilitiesWords.Detail(x)); }
            }
            finally
            {
                // Anything but an approved sign-in frees the gateway's slot and its app listener.
                if (outcome is not Outcome.SignedIn && sessionId is not null)
                {
                    try { await api.OAuthCancelAsync(server, sessionId, profile); }
                    catch (Exception) { /* the outcome already prepared stands */ }
                }
            }
        }
    }

    private async Task<Outcome> WaitAsync(string server, string? profile, string sessionId, CancellationToken ct)
    {
        // With the defaults, 360 seconds at one poll per second gives roughly 360 polls at most.
        var deadline = DateTimeOffset.UtcNow + Lifetime;
        int failures = 0;

        while (true)
        {
            // Checked before the deadline, so a cancel is reported as Cancelled rather than a
            // timeout.
            if (ct.IsCancellationRequested) return new Outcome.Cancelled();
            if (DateTimeOffset.UtcNow >= deadline) return new Outcome.Failed("The sign-in took too long. Try again.");

            try
            {
                var status = await api.OAuthPollAsync(server, sessionId, profile);
                // Any successful poll resets the count, so only three failures in a row end the
                // flow.
                failures = 0;
                if (status.Status == "approved")
                    return new Outcome.SignedIn(status.Tools);
                if (status.Status == "error")
                    return new Outcome.Failed(status.ErrorMessage.Length == 0
                        ? "The sign-in didn’t finish. Try again."
                        : McpEntryMask.Phone.Text(status.ErrorMessage));
            }
            catch (Exception)
            {
                // A transient dropout keeps the sheet up; several in a row end the flow rather than hanging.
                if (++failures >= 3)
                    return new Outcome.Failed("Lost the gateway while signing in. Try again.");
            }

            try { await Task.Delay(PollEvery, ct); }
            catch (OperationCanceledException) { return new Outcome.Cancelled(); }
        }
    }

    public abstract record Outcome
    {
        public sealed record SignedIn(int Tools) : Outcome;
        public sealed record Cancelled : Outcome;
        public sealed record Failed(string Reason) : Outcome;
    }
}
