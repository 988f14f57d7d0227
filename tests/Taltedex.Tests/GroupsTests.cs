/*
 * Drives group rooms against a local gateway with bots ada and bo. GroupManager creates and
 * re-seats rooms and writes membership into each bot's profile via BotStore. GroupEngine runs the
 * rounds, and the room log records who spoke. The first test checks that a mention picks who
 * answers and that a change of members shows on the bots after a refresh. The second stops a round
 * while a member is being asked, then resumes it. ChunkDelay sets how slowly the gateway streams,
 * and so how long a member's turn lasts.
 */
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
        // A one millisecond chunk delay lets both rounds of the mention test finish quickly.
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
        // Send only starts the round and returns its outcome, so the log is read only after
        // IsDriving turns false.
        await Signed.Until(() => !engine.IsDriving(key), "the round");
        var said = groups.Room(key)!.Log.Where(e => e.From.Kind == GroupAuthorKind.Member).ToList();
        // Only bo takes the question; its reply names @ada, which pulls ada in on the next round.
        Assert.Equal("bo", said[0].From.Name);
        Assert.Contains("how many legs has a cat", said[0].Text);
        Assert.Contains(said.Skip(1), e => e.From.Name == "ada");

        await manager.SetMembersAsync(key, ["ada"]);
        // Membership is kept in each bot's profile, so BotStore must refresh before CurrentMeta
        // shows Team on ada and nothing on bo.
        await bots.RefreshAsync();
        Assert.Equal(["Team"], GroupKeys.Groups(bots.CurrentMeta("ada")!));
        Assert.Empty(GroupKeys.Groups(bots.CurrentMeta("bo")!));
        Assert.Equal(["ada"], groups.Seated(groups.Room(key)!).Select(s => s.Name));
    }

    [Fact]
    public async Task StoppingARoomInterruptsTheMemberOnTurnAndResumingLetsItAnswer()
    {
        await using var gw = await GatewayFixture.StartAsync();
        // At 200 milliseconds per chunk, ada's answer is still streaming when the stop arrives.
        gw.ChunkDelay = TimeSpan.FromMilliseconds(200);
        gw.AddBot("ada");
        await using var client = await Signed.InAsync(gw.Url);
        var bots = new BotStore(new ClientGateway(client), new MemoryDeviceStore());
        await bots.RefreshAsync();
        var groups = new GroupStore { Roster = new BotStoreGroupRoster(bots) };
        var key = await new GroupManager(groups, new BotStoreGroupWriter(bots)).CreateAsync("Pair", ["ada"]);
        var engine = new GroupEngine(groups, new ClientGroupGateway(client));
        bool Answered() => groups.Room(key)!.Log.Any(e => e.From.Kind == GroupAuthorKind.Member);

        engine.Send("tell me a long story", key);
        // A non-empty Asking list means a member's request is out to the gateway, the moment the
        // stop has to interrupt.
        await Signed.Until(() => groups.Room(key)!.Asking.Count > 0, "ada's turn on the gateway");
        Assert.True(await engine.StopAsync(key));
        await Signed.Until(() => !engine.IsDriving(key), "the stopped round to end");
        Assert.False(Answered());

        // The gateway is sped back up before ResumeAll so the resumed answer finishes within the
        // wait.
        gw.ChunkDelay = TimeSpan.FromMilliseconds(1);
        engine.ResumeAll(key);
        await Signed.Until(() => !engine.IsDriving(key) && Answered(), "ada's answer after the resume");
    }
}
