using Taltedex.Core.Bots;
using Taltedex.Core.Groups;
using Taltedex.Core.Net;
using Xunit;

namespace Taltedex.Tests;

/// <summary>Job 11: group rooms, their members kept in each bot's profile and their rounds run bot by bot.</summary>
public sealed class GroupsTests
{
    [Fact]
    public async Task AMentionedMemberAnswersAndARoomsMembersChangeOnTheBots()
    {
        await using var gw = await GatewayFixture.StartAsync();
        gw.ChunkDelay = TimeSpan.FromMilliseconds(1);
        gw.AddBot("ada");
        gw.AddBot("bo");
        await using var client = await Signed.InAsync(gw.Url);
        var bots = new BotStore(new ClientGateway(client), new MemoryDeviceStore());
        await bots.RefreshAsync();
        var groups = new GroupStore { Roster = new BotStoreGroupRoster(bots) };
        var manager = new GroupManager(groups, new BotStoreGroupWriter(bots));
        var key = await manager.CreateAsync("Team", ["ada", "bo"]);
        var engine = new GroupEngine(groups, new ClientGroupGateway(client));

        Assert.IsType<GroupSendOutcome.Sent>(engine.Send("@bo how many legs has a cat", key));
        await Signed.Until(() => !engine.IsDriving(key), "the round");
        var said = groups.Room(key)!.Log.Where(e => e.From.Kind == GroupAuthorKind.Member).ToList();
        Assert.NotEmpty(said);
        Assert.All(said, e => Assert.Equal("bo", e.From.Name));
        Assert.Contains("how many legs has a cat", said[0].Text);

        await manager.SetMembersAsync(key, ["ada"]);
        await bots.RefreshAsync();
        Assert.Equal(["Team"], GroupKeys.Groups(bots.CurrentMeta("ada")!));
        Assert.Empty(GroupKeys.Groups(bots.CurrentMeta("bo")!));
        Assert.Equal(["ada"], groups.Seated(groups.Room(key)!).Select(s => s.Name));
    }
}
