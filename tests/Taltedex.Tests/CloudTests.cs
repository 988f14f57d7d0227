/*
 * Checks the cloud machine API against a local gateway that holds two machines in different
 * organizations. It lists the machines and filters discovery by organization. It checks that no
 * token is given before a start, then mints one whose bearer token the machine's own gateway
 * accepts, and reports an unknown machine as a 404 with a message.
 */
using System.Net.Http.Headers;
using Taltedex.Core.Cloud;
using Xunit;

namespace Taltedex.Tests;

/// <summary>Job 35: the cloud account's machines through GatewayCloudApi: list, start, and a token that opens the machine's gateway.</summary>
public sealed class CloudTests
{
    [Fact]
    public async Task AStartedMachineHandsOutATokenItsGatewayTakes()
    {
        await using var gw = await GatewayFixture.StartAsync();
        gw.AddCloudMachine("m1", "Studio");
        gw.AddCloudMachine("m2", "Garage", org: "org_2");
        await using var client = await Signed.InAsync(gw.Url);
        var cloud = new GatewayCloudApi(client.Session);

        var machines = await cloud.MachinesAsync();
        Assert.Equal((true, "acct_1"), (machines.LoggedIn, machines.AccountId));
        Assert.Equal(["Studio", "Garage"], machines.Machines.Select(m => m.Name));
        // The organization is passed with spaces around it, so the single expected match on m2
        // shows the value is trimmed before it filters.
        Assert.Equal("m2", Assert.Single(await cloud.DiscoverAgentsAsync(org: " org_2 ")).Id);
        // m1 has not been started yet, so the mint returns null rather than throwing.
        Assert.Null(await cloud.MintAgentTokenAsync("m1"));

        Assert.True((await cloud.StartAgentAsync("m1")).Ready);
        var token = (await cloud.MintAgentTokenAsync("m1", rejectedToken: "stale"))!;
        using var http = new HttpClient();
        // token.Url is the machine gateway's base address, and the leading slash on /api/auth/me
        // replaces any path it had.
        using var me = new HttpRequestMessage(HttpMethod.Get, new Uri(new Uri(token.Url!), "/api/auth/me"));
        me.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token.Token);
        Assert.True((await http.SendAsync(me)).IsSuccessStatusCode);

        var missing = await Assert.ThrowsAsync<GatewayCloudException>(() => cloud.ConnectAgentAsync("m9"));
        Assert.Equal((404, "No such machine."), (missing.Status, missing.Message));
    }
}
