using Taltedex.Core;
using Taltedex.Core.Auth;
using Taltedex.Core.Gateways;
using Xunit;

namespace Taltedex.Tests;

/// <summary>Job 3: several gateways, as AppState.Adopt and SwitchToAsync join GatewayHub and SignIn.</summary>
public sealed class GatewaysTests
{
    [Fact]
    public async Task GatewaysAreAddedSwitchedParkedAndRestored()
    {
        await using var home = await GatewayFixture.StartAsync();
        await using var work = await GatewayFixture.StartAsync();
        var store = new MemoryTokenStore();
        var hub = new GatewayHub(store, new FileParkedRosters(Signed.TempDir()));
        string homeKey, workKey;
        await using (var homeClient = await Signed.InAsync(home.Url, store)) homeKey = homeClient.AccountId;
        // Adding a gateway signs in to it and makes it the one in use.
        var workClient = await Signed.InAsync(work.Url, store);
        hub.CurrentKey = workKey = workClient.AccountId;
        Assert.Equal([workKey, homeKey], hub.Rows.Select(r => r.Key));

        // Switch home: the outgoing roster is parked, home's saved session resumed.
        var account = hub.BeginSwitch(homeKey);
        hub.Park(workKey, await workClient.BotsAsync());
        await workClient.DisposeAsync();
        var session = new SignIn(store).Resume(account);
        Assert.NotNull(session);
        hub.EndSwitch(switched: true);
        hub.CurrentKey = homeKey;
        await using (var homeAgain = new TaltedexClient(session))
            Assert.Single(await homeAgain.BotsAsync());

        // What moved on the parked gateway shows on its row.
        work.AddSession("default", "While away", ["news"]);
        await hub.CheckAsync();
        Assert.Equal(1, hub.Rows.Single(r => r.Key == workKey).News);

        // Restoring it clears the news.
        Assert.NotNull(new SignIn(store).Resume(hub.BeginSwitch(workKey)));
        hub.EndSwitch(switched: true);
        Assert.Equal(0, hub.Rows.Single(r => r.Key == workKey).News);
    }
}
