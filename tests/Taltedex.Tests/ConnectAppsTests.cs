/*
 * Covers connecting an app through a local copy of the hosted app-connection service, which
 * accepts one key, and handing the connection to a bot. The first test creates a session, links an
 * app and follows the connect link as a browser would, so the account turns active. It then puts
 * the key and the session's MCP address on a bot through the capabilities API. The second test
 * checks how a session is renewed and how a wrong or absent key is classified.
 */
using Taltedex.Core.Capabilities;
using Taltedex.Core.Composio;
using Taltedex.Stubs.Gateway;
using Xunit;

namespace Taltedex.Tests;

/// <summary>Job 22: connect an app through the hosted service (its stand-in on this machine) and turn it on for a bot.</summary>
public sealed class ConnectAppsTests
{
    [Fact]
    public async Task AnAppSignedInThroughTheLinkIsConnectedAndABotGetsItsServer()
    {
        await using var composio = await ComposioStandIn.StartAsync("ck_test_key");
        await using var gw = await GatewayFixture.StartAsync();
        await using var client = await Signed.InAsync(gw.Url);
        var keys = new MemoryComposioKeyStore();
        // The key is saved with spaces around it, and the bot later reveals the bare key, so it is
        // trimmed somewhere between saving and revealing.
        keys.SaveKey(client.AccountId, " ck_test_key ");
        using var service = new ComposioClient(keys, client.AccountId, null, composio.BaseAddress);
        var session = await service.CreateSessionAsync("taltedex-user");

        var link = await service.LinkAsync(session.Id, "github");
        Assert.False((await service.AccountAsync(link.AccountId)).IsActive);
        using (var browser = new HttpClient())
            (await browser.GetAsync(ComposioClient.ConnectLinkUrl(link.RedirectUrl, composio.BaseAddress))).EnsureSuccessStatusCode();

        Assert.True((await service.AccountAsync(link.AccountId)).IsActive);
        Assert.Equal("github", (await service.ToolkitsAsync(session.Id, connectedOnly: true)).Items.Single().Slug);
        // Linking a second app through the same session is refused, and IsOwnAppRefusal recognises
        // that exception as this kind of refusal.
        var own = await Assert.ThrowsAsync<ComposioException>(() => service.LinkAsync(session.Id, "hubspot"));
        Assert.True(ComposioSignIn.IsOwnAppRefusal(own));

        var bots = new ComposioGateway(new CapabilitiesApi(client.Session, client.Rpc));
        await bots.TurnOnAsync("default", keys.ReadKey(client.AccountId)!, session.McpUrl);
        Assert.Equal(session.McpUrl, (await bots.ServerAsync("default"))!.Url);
        Assert.Equal("ck_test_key", await bots.RevealKeyAsync("default"));
    }

    [Fact]
    public async Task ACheckMintsASessionForOneTheServiceForgotAndAWrongOrMissingKeyReadsAsSuch()
    {
        await using var composio = await ComposioStandIn.StartAsync("ck_right");
        using var service = new ComposioClient(new MemoryComposioKeyStore(), "acct", null, composio.BaseAddress);

        // trs_forgotten is a session id the service does not know, so the check mints a fresh
        // session; checking again with the fresh id returns that same id.
        var fresh = await service.CheckAsync("ck_right", "user-1", "trs_forgotten");

        Assert.Equal(("user-1", true, fresh.Id), (fresh.UserId, fresh.MultiAccount, ComposioSession.IdFromMcpUrl(fresh.McpUrl)));
        Assert.Equal(fresh.Id, (await service.CheckAsync("ck_right", "user-1", fresh.Id)).Id);
        Assert.Equal(ComposioErrorKind.BadKey, (await Assert.ThrowsAsync<ComposioException>(() => service.CheckAsync("ck_wrong", "user-1"))).Kind);
        // This client's key store is empty, so creating a session fails with the NoKey kind and
        // not BadKey.
        Assert.Equal(ComposioErrorKind.NoKey, (await Assert.ThrowsAsync<ComposioException>(() => service.CreateSessionAsync("user-1"))).Kind);
    }
}
