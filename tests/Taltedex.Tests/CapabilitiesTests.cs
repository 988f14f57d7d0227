using Taltedex.Core.Capabilities;
using Xunit;

namespace Taltedex.Tests;

/// <summary>Job 21: connectors, skills and plugins of a bot, through CapabilitiesApi as the Capabilities feature makes it.</summary>
public sealed class CapabilitiesTests
{
    [Fact]
    public async Task AConnectorInstalledFromTheCatalogIsListedConnectedWithItsTools()
    {
        await using var gw = await GatewayFixture.StartAsync();
        await using var client = await Signed.InAsync(gw.Url);
        var api = new CapabilitiesApi(client.Session, client.Rpc);
        var github = (await api.McpCatalogAsync("default"))!.Single(e => e.Name == "github");
        Assert.Equal((false, "GITHUB_PERSONAL_ACCESS_TOKEN"), (github.Installed, github.RequiredEnv.Single().Name));

        await api.InstallCatalogAsync("github", new Dictionary<string, string> { ["GITHUB_PERSONAL_ACCESS_TOKEN"] = "ghp_secret" }, "default");

        var server = Assert.Single(await api.ServersWithStatusAsync("default"));
        Assert.Equal(("github", true, "connected", 2), (server.Name, server.Enabled, server.Status, server.Tools));
        Assert.True((await api.McpCatalogAsync("default"))!.Single(e => e.Name == "github").Installed);
        Assert.Equal("ghp_secret", await api.RevealEnvAsync("GITHUB_PERSONAL_ACCESS_TOKEN", "default"));
    }
}
