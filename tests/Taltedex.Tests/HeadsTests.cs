using Taltedex.Core.Heads;
using Xunit;

namespace Taltedex.Tests;

/// <summary>Job 13: a bot's head, designed in the head editor and kept in the bot's profile on the gateway.</summary>
public sealed class HeadsTests
{
    [Fact]
    public async Task ASavedHeadIsWhatTheEditorReopensOnAndAStaleSaveTakesTheGatewaysRevision()
    {
        await using var gw = await GatewayFixture.StartAsync();
        gw.AddBot("ada");
        await using var client = await Signed.InAsync(gw.Url);
        RpcCall rpc = client.Rpc.RequestAsync;
        var ada = (await client.BotsAsync()).Single(b => b.Name == "ada");
        var editor = new EditHeadModel(ada, HeadStore.State(ada));
        var stale = new EditHeadModel(ada, HeadStore.State(ada));

        editor.PickTheme("orb");
        Assert.True(await editor.SaveAsync(rpc, editor.Draft));
        HeadStore.Forget();
        ada = (await client.BotsAsync()).Single(b => b.Name == "ada");
        Assert.Equal("orb", new EditHeadModel(ada, HeadStore.State(ada)).Start.Theme);

        // Saved from an editor opened before that save: refused, and the next try names the gateway's revision.
        stale.PickTheme("pixel");
        Assert.False(await stale.SaveAsync(rpc, stale.Draft));
        Assert.NotNull(stale.Notice);
        Assert.Equal(editor.Revision, stale.Revision);
        Assert.True(await stale.SaveAsync(rpc, stale.Draft));
    }
}
