using Taltedex.Core;
using Taltedex.Core.Bots;
using Taltedex.Core.Composer;
using Taltedex.Core.Net;
using Taltedex.Core.QuickActions;
using Taltedex.Stubs.Gateway;
using Xunit;

namespace Taltedex.Tests;

/// <summary>Job 26: favourites synced between two PCs through the gateway, and a tile's message sent in the background.</summary>
public sealed class QuickActionsTests
{
    static FavoritesSync Sync(TaltedexClient client, IKeyValueStore store) =>
        new((method, p, timeout, ct) => client.Rpc.RequestAsync(method, p, timeout, ct), store);

    [Fact]
    public async Task FavouritesMadeOnOnePcShowOnAnotherAndATileSendsItsMessage()
    {
        await using var gw = await GatewayFixture.StartAsync();
        await using var client = await Signed.InAsync(gw.Url);
        var (here, there) = (new MemoryStore(), new MemoryStore());
        QuickTileStore.Save(new QuickTileList(QuickTileStore.Starter("default", "Taltedex"), seeded: true), here);

        using (var sync = Sync(client, here)) await sync.SyncAsync();
        using (var sync = Sync(client, there)) Assert.True(await sync.SyncAsync());
        Assert.Equal(QuickTileStore.Load(here).Tiles.Select(t => t.Id), QuickTileStore.Load(there).Tiles.Select(t => t.Id));

        var bots = new BotStore(new ClientGateway(client), new MemoryDeviceStore());
        var said = await QuickTileRun.SendInBackgroundAsync(client, "default", "Taltedex", ct => bots.BotChatIdAsync("default", ct), "water the plants");
        Assert.Equal(new QuickTileSaid.Done("Sent to Taltedex"), said);
        var chat = await bots.BotChatIdAsync("default");
        await Signed.Until(() => gw.Rows(chat)!.Any(r => (string?)r["content"] == GatewayStandIn.Reply("water the plants")), "the reply");
    }
}
