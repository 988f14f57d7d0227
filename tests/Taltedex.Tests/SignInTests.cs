/*
 * Covers signing in with a password and with Quavavan, restoring a saved account with
 * SignIn.Restore, keeping Quavavan tokens renewed, and what ends or blocks a session. A
 * MemoryTokenStore carries saved accounts between SignIn instances, so each restore reads what the
 * previous step wrote. The renewal test drives QuavavanRenewals directly, with a local token
 * variable and a Keep callback in place of storage, so the order of a failed save, a retry and a
 * late renewal can be set exactly.
 */
using System.Net;
using System.Net.Sockets;
using Taltedex.Core;
using Taltedex.Core.Auth;
using Taltedex.Core.Gateways;
using Taltedex.Core.Net;
using Taltedex.Core.Onboarding;
using Taltedex.Core.Rpc;
using Xunit;

namespace Taltedex.Tests;

/// <summary>Jobs 1 and 2: signing in with a password or with Quavavan, restoring and signing out.</summary>
public sealed class SignInTests
{
    [Fact]
    public async Task PasswordSignInOpensTheClientRestoresAtLaunchAndSignsOut()
    {
        await using var gw = await GatewayFixture.StartAsync();
        gw.AddBot("research", "Research");
        var store = new MemoryTokenStore();
        await using (var client = await Signed.InAsync(gw.Url, store))
        {
            Assert.Equal(ConnectionState.Open, client.Rpc.State);
            Assert.Equal(["default", "research"], (await client.BotsAsync()).Select(b => b.Name).Order());
        }

        // The next launch: the saved account signs straight in.
        var signIn = new SignIn(store);
        // Restore builds a signed-in session from the saved account without asking for the
        // password again.
        var restored = Assert.IsType<SignIn.RestoreState.SignedIn>(signIn.Restore()).Session;
        await using (var client = new TaltedexClient(restored))
        {
            Assert.Equal(2, (await client.BotsAsync()).Count);
            await client.Session.SignOutAsync();
        }
        // After sign-out, Restore reports signed out but still offers the username to prefill the
        // form.
        var after = Assert.IsType<SignIn.RestoreState.SignedOut>(signIn.Restore());
        Assert.Equal(GatewayFixture.User, after.Prefill?.Username);
    }

    [Fact]
    public async Task QuavavanSignInGoesThroughTheLoopbackAndKeepsTheTokensFresh()
    {
        await using var gw = await GatewayFixture.StartAsync();
        var store = new MemoryTokenStore();
        // The browser: the gateway's authorize page redirects to the app's loopback relay.
        using var browser = new HttpClient();
        // The browser callback only fetches the authorize URL. HttpClient follows the redirect to
        // the app's loopback relay, which completes the sign-in.
        var session = await new SignIn(store).QuavavanAsync(GatewayAddress.FromTyped(gw.Url),
            async url => (await browser.GetAsync(url)).EnsureSuccessStatusCode());
        Assert.Equal("quavavan:" + gw.QuavavanUserId, session.Account.Username);
        await using (var client = new TaltedexClient(session))
            Assert.Single(await client.BotsAsync());

        var before = SavedAccounts.FromJson(store.Read()).CurrentAccount!.Quavavan!;
        // A zero threshold makes the saved tokens due at once, so exactly one account is
        // refreshed. The refresh token rotates while the user id stays the same.
        Assert.Equal(1, await QuavavanSessionKeepAlive.RefreshDueAsync(store, TimeSpan.Zero));
        var after = SavedAccounts.FromJson(store.Read()).CurrentAccount!.Quavavan!;
        Assert.Equal(1, gw.Refreshes);
        Assert.NotEqual(before.RefreshToken, after.RefreshToken);
        Assert.Equal(before.UserId, after.UserId);
        var resumed = Assert.IsType<SignIn.RestoreState.SignedIn>(new SignIn(store).Restore()).Session;
        using (resumed) Assert.True((await resumed.SendAsync(HttpMethod.Get, "/api/auth/me")).Ok);
    }

    [Fact]
    public async Task ARenewalLandingAfterTheRetrySavedTheLastRotationIsStillSaved()
    {
        // Storage holds a; saving b fails at first, and the renewal of b is on its way when the retry saves b.
        var renewals = new QuavavanRenewals();
        // Pair builds a token set tagged with a letter, so each rotation is easy to tell apart.
        QuavavanTokens Pair(string n) => new("access-" + n, "refresh-" + n, 1, "user");
        var vault = Pair("a");
        var refuse = true;
        // Keep acts as the save. It refuses its first call, then stores the renewed pair only if
        // the vault still holds the pair the caller expects.
        bool Keep(QuavavanTokens expected, QuavavanTokens renewed)
        {
            // The assignment inside the return both clears refuse and returns false, so only the
            // very first save is refused.
            if (refuse || !vault.SamePair(expected)) return refuse = false;
            vault = renewed;
            return true;
        }
        await renewals.RenewAsync("acct", vault, _ => Task.FromResult<QuavavanRenewals.Outcome>(new QuavavanRenewals.Outcome.Tokens(Pair("b"))), Keep);
        var answer = new TaskCompletionSource<QuavavanRenewals.Outcome>();
        var second = renewals.RenewAsync("acct", Pair("a"), _ => answer.Task, Keep);
        // RetryUnsaved stores b, which the first renewal could not save, while the second renewal
        // is still waiting for its answer.
        renewals.RetryUnsaved();
        // When c arrives the vault already holds b, so c is kept only if the expected pair passed
        // to Keep is b, the last rotation, rather than a.
        answer.SetResult(new QuavavanRenewals.Outcome.Tokens(Pair("c")));
        await second;
        Assert.Equal("refresh-c", vault.RefreshToken);
    }

    [Fact]
    public async Task ASignInTheGatewayNoLongerTakesEndsTheSession()
    {
        await using var gw = await GatewayFixture.StartAsync();
        var store = new MemoryTokenStore();
        await using var client = await Signed.InAsync(gw.Url, store);
        var ended = false;
        client.Session.Ended += () => ended = true;
        // Signed out elsewhere: the same saved sign-in is revoked on the gateway.
        using (var elsewhere = new SignIn(store).Resume(SavedAccounts.FromJson(store.Read()).CurrentAccount!)!)
            await elsewhere.LogoutAsync(TimeSpan.FromSeconds(5));

        // The next request fails with 401. That ends the session, and a later Restore reports
        // signed out.
        Assert.Equal(401, (await Assert.ThrowsAsync<GatewayException>(() => client.SessionsAsync())).Status);
        Assert.True(ended);
        Assert.IsType<SignIn.RestoreState.SignedOut>(new SignIn(store).Restore());
        // Once the sockets are dropped, the client must settle in SignedOut rather than keep
        // reconnecting.
        gw.DropSockets();
        await Signed.Until(() => client.Rpc.State == ConnectionState.SignedOut, "the socket to stop for good");
    }

    [Fact]
    public async Task AWrongPasswordOrAnAddressThatCantBeUsedEndsInTheFormsError()
    {
        await using var gw = await GatewayFixture.StartAsync();
        var store = new MemoryTokenStore();
        var wrong = await Assert.ThrowsAsync<GatewayException>(() =>
            new SignIn(store).PasswordAsync(GatewayAddress.FromTyped(gw.Url), GatewayFixture.User, "wrong"));
        Assert.Equal("auth-rejected", SignInCopy.Code(wrong));
        // A rejected password leaves nothing saved in the token store.
        Assert.Null(store.Read());
        // A gateway older than the app's minimum release is told apart once signed in.
        gw.ReleaseDate = "2025.12.1";
        using (var old = await new SignIn(store).PasswordAsync(GatewayAddress.FromTyped(gw.Url), GatewayFixture.User, GatewayFixture.Password))
            Assert.Equal(CompatibilityKind.Outdated, (await SignIn.CompatibilityAsync(old, default)).Kind);

        // Nothing listens on a port just let go.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        var unknown = await Assert.ThrowsAsync<GatewayException>(() =>
            new SignIn(store).PasswordAsync(GatewayAddress.FromTyped($"http://127.0.0.1:{port}"), "a", "b"));
        Assert.Equal("unreachable", SignInCopy.Code(unknown));

        // Plain http only to a private address.
        Assert.Equal("insecure-url", Assert.Throws<GatewayException>(() => GatewayAddress.FromTyped("http://example.com")).Code);
    }
}
