/*
 * Checks capability management against a gateway started per test. CapabilitiesApi installs an MCP
 * connector from the catalog, a skill from the hub and a plugin from a marketplace catalog.
 * ManagedAppsState follows a hosted app's sign-in through connection.update events, and
 * DashboardPagesApi reads a plugin's dashboard pages. The last test runs McpToolFilter on JSON
 * alone, without a gateway. In each gateway test the install comes first, and the listing calls
 * after it read its effect back.
 */
using System.Text;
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
        // Before the install, the catalog entry is not installed and names exactly one required
        // variable.
        Assert.Equal((false, "GITHUB_PERSONAL_ACCESS_TOKEN"), (github.Installed, github.RequiredEnv.Single().Name));

        await api.InstallCatalogAsync("github", new Dictionary<string, string> { ["GITHUB_PERSONAL_ACCESS_TOKEN"] = "ghp_secret" }, "default");

        var server = Assert.Single(await api.ServersWithStatusAsync("default"));
        // Right after the install, the only server reports enabled, connected and two tools.
        Assert.Equal(("github", true, "connected", 2), (server.Name, server.Enabled, server.Status, server.Tools));
        Assert.True((await api.McpCatalogAsync("default"))!.Single(e => e.Name == "github").Installed);
        // RevealEnvAsync returns the value given at install, unmasked.
        Assert.Equal("ghp_secret", await api.RevealEnvAsync("GITHUB_PERSONAL_ACCESS_TOKEN", "default"));
    }

    [Fact]
    public async Task AHostedAppSignedInThroughItsLinkSettlesItsOperationAndShowsConnected()
    {
        await using var gw = await GatewayFixture.StartAsync();
        await using var client = await Signed.InAsync(gw.Url);
        var state = new ManagedAppsState(new ManagedConnectorsApi(client.Rpc), "default");
        // Events arrive on the socket's side, so Apply runs under the same lock on state that the
        // test takes when it remembers or reads operations.
        client.Rpc.Event += ev => { if (ev.Type == "connection.update") lock (state) state.Apply(ev.Payload!); };
        await state.ReloadAsync();
        Assert.False(state.App("gmail")!.Connected);

        var op = await state.Api.ConnectAsync("gmail", false, state.Profile);
        // Remember ties the operation to gmail, which lets OperationFor find it while the test
        // waits for it to settle.
        lock (state) state.Remember(op, "gmail");
        using (var browser = new HttpClient())
            (await browser.GetAsync(op.Target("gmail").ConnectUrl)).EnsureSuccessStatusCode();
        await Signed.Until(() => { lock (state) return state.OperationFor("gmail")!.Settled; }, "the operation to settle");
        // The app's Connected flag and account label are read only after
        // ReloadAccountsAndListAsync.
        await state.ReloadAccountsAndListAsync();

        var gmail = state.App("gmail")!;
        Assert.Equal((true, "tester@gmail"), (gmail.Connected, gmail.AccountLabel));
        Assert.False(state.Waiting("gmail"));
    }

    [Fact]
    public async Task AHubSkillsInstallIsFollowedToItsEndAndTheSkillIsListed()
    {
        await using var gw = await GatewayFixture.StartAsync();
        await using var client = await Signed.InAsync(gw.Url);
        var api = new CapabilitiesApi(client.Session, client.Rpc);
        var hub = (await api.SearchHubAsync("pdf", "default")).Results.Single();

        // InstallAsync yields progress steps as an async sequence. ToListAsync waits for its end,
        // and the last step must show Running false with exit code 0.
        var steps = await api.InstallAsync(hub.Identifier, "default").ToListAsync();

        Assert.Equal((false, 0), (steps[^1].Running, steps[^1].ExitCode));
        // The hub result installs as a skill named pdf-tools and is listed enabled; SetSkillAsync
        // then switches it off.
        Assert.Equal(("pdf-tools", true), (await api.SkillsAsync("default")).Select(k => (k.Name, k.Enabled)).Single());
        await api.SetSkillAsync("pdf-tools", false, "default");
        Assert.False((await api.SkillsAsync("default")).Single().Enabled);
    }

    [Fact]
    public async Task APluginInstalledFromTheMarketplaceServesItsPageOnlyWhileItIsOn()
    {
        await using var gw = await GatewayFixture.StartAsync();
        await using var client = await Signed.InAsync(gw.Url);
        var market = MarketCatalogs.Plugins(Signed.TempDir(), gw.Url + "/marketplace/plugins.json");
        await market.LoadAsync();
        var notes = market.Entries!.Single(e => e.Name == "notes");
        var api = new CapabilitiesApi(client.Session, client.Rpc);
        Assert.True((await api.PluginAsync(new PluginAction.InstallCatalog(notes.Name, true), "default")).Ok);
        // The parent of dashboard/dist is the dashboard folder, where the manifest goes next to
        // dist, which holds the entry file index.js.
        var dashboard = Directory.CreateDirectory(Path.Combine(gw.PluginDir("notes"), "dashboard", "dist")).Parent!.FullName;
        await File.WriteAllTextAsync(Path.Combine(dashboard, "manifest.json"), """{"name":"notes","label":"Notes","entry":"dist/index.js","tab":{"path":"notes"}}""");
        await File.WriteAllTextAsync(Path.Combine(dashboard, "dist", "index.js"), "render()");
        var pages = new DashboardPagesApi(client.Session);

        var page = (await pages.ListAsync("default"))!.Single();
        // Cancelled during the first read, the profiles still waiting for a slot are left out, not thrown.
        using var stop = new CancellationTokenSource();
        // With one slot and a cancel inside the first read, default is read while other never gets
        // a slot, so the result holds only default.
        var read = await DashboardPagesMerge.ReadPagesAsync(["default", "other"], p => { stop.Cancel(); return pages.ListAsync(p); }, 1, stop.Token);
        Assert.Equal(["default"], read.Keys);
        // AssetPath builds the asset route from the page name, its entry and the profile; the body
        // is compared as UTF-8 text.
        var entry = await pages.FetchAssetAsync(PluginDashboardPage.AssetPath(page.Name, page.Entry, "default"), Signed.Wait);

        Assert.Equal(("Notes", "/notes", "render()"), (page.Label, page.TabPath, Encoding.UTF8.GetString(entry.Body)));
        await api.PluginAsync(new PluginAction.Toggle("notes", false), "default");
        Assert.False((await api.PluginsAsync("default")).Single().Enabled);
        // Once the plugin is toggled off, its page drops out of the list and its asset answers
        // 404.
        Assert.Empty((await pages.ListAsync("default"))!);
        Assert.Equal(404, (await pages.FetchAssetAsync(PluginDashboardPage.AssetPath(page.Name, page.Entry, "default"), Signed.Wait)).Status);
    }

    [Fact]
    public void AToolsLevelSurvivesBeingSwitchedOffAndBackOn()
    {
        var tools = new[] { "read", "write" };
        // Save runs SetDisabled and then SetLevels on the result, setting a level for read only.
        System.Text.Json.Nodes.JsonNode Save(System.Text.Json.Nodes.JsonNode entry, string[] off, McpToolPermission read) =>
            McpToolFilter.SetLevels(McpToolFilter.SetDisabled(entry, off, tools), new Dictionary<string, McpToolPermission> { ["read"] = read });

        var asking = Save(System.Text.Json.Nodes.JsonNode.Parse("""{"command":"x"}""")!, [], McpToolPermission.NeedsApproval);
        // With read switched off at Blocked, PermissionFor reports Blocked while StoredLevel keeps
        // NeedsApproval from the earlier save. write has no stored level and reads as AlwaysAllow.
        var off = Save(asking, ["read"], McpToolPermission.Blocked);
        Assert.Equal((McpToolPermission.Blocked, McpToolPermission.NeedsApproval, McpToolPermission.AlwaysAllow),
            (McpToolFilter.PermissionFor(off, "read"), McpToolFilter.StoredLevel(off, "read"), McpToolFilter.Permissions(off, tools)["write"]));

        // Switching read back on passes in its stored level, so read returns to NeedsApproval.
        var back = Save(off, [], McpToolFilter.StoredLevel(off, "read"));
        Assert.Equal(McpToolPermission.NeedsApproval, McpToolFilter.PermissionFor(back, "read"));
        // With nothing off and read at AlwaysAllow, the entry is expected to keep no tools key at
        // all.
        Assert.Null(Save(back, [], McpToolPermission.AlwaysAllow)["tools"]);
    }
}
