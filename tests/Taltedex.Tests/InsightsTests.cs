/*
 * Tests the Insights pieces, mostly against a local gateway and once against fixed JSON. They
 * cover the usage page's daily totals and peak, and UsageReport's date handling and compact number
 * format. They also cover the command center's status, warning log and doctor run, and the star
 * map built from skill and memory files in the workspace. The last two check tile pins synced
 * between two PCs through the gateway and the spawn tree showing a delegated helper under its
 * chat. Each gateway test starts its own gateway, so the sessions and files it adds stay local to
 * that test.
 */
using System.Text.Json.Nodes;
using Taltedex.Core.Insights;
using Xunit;

namespace Taltedex.Tests;

/// <summary>Job 25: the usage page, the command center's status, logs and maintenance, and the star map, as the Insights feature joins them.</summary>
public sealed class InsightsTests
{
    [Fact]
    public async Task TheUsagePageReadsTwoDaysOfUsage()
    {
        await using var gw = await GatewayFixture.StartAsync();
        gw.AddSession("default", "Today", ["what is the tide", "high at noon"]);
        // Backdate moves a session into the past. The one a day back makes the second day, and the
        // one forty days back is expected to be left out, so Daily has two rows.
        gw.Backdate(gw.AddSession("default", "Yesterday", ["hello", "hi there you"]), TimeSpan.FromDays(1));
        gw.Backdate(gw.AddSession("default", "Long ago", ["old"]), TimeSpan.FromDays(40));
        await using var client = await Signed.InAsync(gw.Url);

        var model = new UsagePageModel(new CommandCenterApi(client.Session));
        await model.ReadAsync();

        var usage = model.Usage!;
        Assert.Equal([(1L, 3L), (4L, 3L)], usage.Daily.Select(d => (d.Input, d.Output)));
        // 11 is the sum of both days' input and output, 1+3+4+3, and Sessions is 2, so the old
        // session counts in neither. Peak is the second day, whose total of 7 beats 4.
        Assert.Equal((11L, 2L), (usage.Tokens!.Value, usage.Sessions!.Value));
        Assert.Equal(usage.Daily[1], usage.Peak);
    }

    [Fact]
    public void AUsageDocumentDrawsADayOnceHoweverItsDateIsWritten()
    {
        // Both entries name the same day, once as a bare date and once with a midnight time. Only
        // the first entry's 5 input tokens survive, so the second is dropped, not added.
        var usage = UsageReport.Parse(JsonNode.Parse("""{"daily":[{"day":"2024-05-01","input_tokens":5},{"day":"2024-05-01T00:00:00","input_tokens":7}]}""")!, 30);
        Assert.Equal([5L], usage.Daily.Select(d => d.Input));
        // 999,600 is shown as 1M, so rounding carries over into the next unit.
        Assert.Equal("1M", UsageFormat.Compact(999_600));
    }

    [Fact]
    public async Task TheCommandCenterReadsStatusAndWarningsAndRunsDoctor()
    {
        await using var gw = await GatewayFixture.StartAsync();
        await using var client = await Signed.InAsync(gw.Url);
        var api = new CommandCenterApi(client.Session);

        var status = await api.StatusAsync();
        Assert.Equal(("Taltedex 0.13.0", "Running"), (status.VersionWords, status.GatewayWords));
        // Asking for a page that does not exist is expected to throw and to leave a WARNING line
        // naming that path, which LogsAsync returns under the Warnings filter.
        await Assert.ThrowsAnyAsync<Exception>(() => client.Session.GetJsonAsync("/api/no-such-page"));
        Assert.Contains(await api.LogsAsync(LogLevelFilter.Warnings), l => l.Contains("WARNING") && l.Contains("/api/no-such-page"));

        var run = new GatewayActionRun(api.Actions) { Interval = TimeSpan.FromMilliseconds(50) };
        run.Start(() => MaintenanceAction.Doctor.StartAsync(api.Actions));
        // The doctor runs in the background after Start, so the test polls until Phase reaches
        // Finished.
        await Signed.Until(() => run.Phase is ActionPhase.Finished, "the doctor");
        Assert.Equal(new ActionWords("Finished"), ActionWords.MaintenanceWords(run.Phase));
    }

    [Fact]
    public async Task TheStarMapShowsABotsSkillsAndMemories()
    {
        await using var gw = await GatewayFixture.StartAsync();
        var skills = Path.Combine(gw.Workspace, ".taltedex", "profiles", "default", "skills", "travel");
        foreach (var name in new[] { "maps", "trains" })
            File.WriteAllText(Path.Combine(Directory.CreateDirectory(Path.Combine(skills, name)).FullName, "SKILL.md"), $"---\nname: {name}\n---\nUse {name}.");
        // The memories folder resolves to the default profile, beside skills. MEMORY.md holds two
        // entries split by a § line, which gives the two titles asserted below.
        File.WriteAllText(Path.Combine(Directory.CreateDirectory(Path.Combine(skills, "..", "..", "memories")).FullName, "MEMORY.md"), "Likes window seats\n§\nLives in Leeds");
        await using var client = await Signed.InAsync(gw.Url);

        var graph = await StarMapApi.GraphAsync(client.Session, null);
        Assert.Equal(["maps", "trains"], graph.Nodes.Select(n => n.Id));
        // The two skills sit in the same travel folder, and exactly one edge between them is
        // expected.
        Assert.Equal(new StarMapEdge("maps", "trains"), Assert.Single(graph.Edges));
        Assert.Equal(["Likes window seats", "Lives in Leeds"], graph.Memory.Select(m => m.Title));
        var detail = await StarMapApi.NodeAsync(client.Session, "trains", null);
        // StripFrontMatter removes the --- block written above and leaves only the body.
        Assert.Equal("Use trains.", StarMapNodeDetail.StripFrontMatter(detail.Content));
    }

    [Fact]
    public async Task ATilePinnedOnOnePcShowsOnAnotherAndOneHiddenThereLeavesHereToo()
    {
        await using var gw = await GatewayFixture.StartAsync();
        await using var client = await Signed.InAsync(gw.Url);
        var dir = Signed.TempDir();
        (TilePinStore, TileHidden, TileSync) Pc(string name)
        {
            // Each PC gets its own pin and hidden files in a shared temporary folder, so the two
            // only exchange pins through the gateway's RPC.
            var (pins, hidden) = (new TilePinStore(Path.Combine(dir, name + ".json")), new TileHidden(Path.Combine(dir, name + "-hidden.json")));
            return (pins, hidden, new TileSync((m, p, t, ct) => client.Rpc.RequestAsync(m, p, t, ct), pins, hidden, null));
        }
        var (pinsHere, hiddenHere, here) = Pc("here");
        var (pinsThere, hiddenThere, there) = Pc("there");

        var pin = TilePin.Make(TileKind.Link, "https://example.org/tides", "Tides", "default");
        Assert.True(pinsHere.Pin(pin));
        await here.SyncAsync();
        // The first PC's sync puts the pin on the gateway, and the second PC's sync is expected to
        // report a change and bring the pin in.
        Assert.True(await there.SyncAsync());
        Assert.Equal("Tides", Assert.Single(pinsThere.Pins).Label);

        // Hiding the pin on the second PC removes it there. After both sync, the first PC loses it
        // too and records it as hidden.
        hiddenThere.Hide(pin.Id, pinsThere);
        await there.SyncAsync();
        Assert.True(await here.SyncAsync());
        Assert.Empty(pinsHere.Pins);
        Assert.True(hiddenHere.IsHidden(pin));
    }

    [Fact]
    public async Task TheSpawnTreeShowsAHelperUnderItsChatWhileItRuns()
    {
        await using var gw = await GatewayFixture.StartAsync();
        // At 400 milliseconds per chunk, the delegated helper is still running while the tree is
        // read.
        gw.ChunkDelay = TimeSpan.FromMilliseconds(400);
        var id = gw.AddSession("default", "Research");
        await using var client = await Signed.InAsync(gw.Url);
        var chat = client.OpenChat("default", id, "Research");
        await chat.OpenAsync();
        await chat.SendAsync("delegate: find the tide times");

        var loader = new SpawnTreeLoader();
        var sessions = new Dictionary<string, SpawnTree.Session> { [id] = new("default", "Research") };
        // ReadAsync is polled until a helper shows as active or Signed.Wait has passed since the
        // loop began.
        for (var end = DateTime.UtcNow + Signed.Wait; loader.Tree.Active == 0 && DateTime.UtcNow < end;)
            await loader.ReadAsync(client, [], sessions, default);
        Assert.Equal("1 subagent · 1 active", loader.Tree.Header);
        var row = Assert.Single(Assert.Single(Assert.Single(loader.Tree.Bots).Chats, c => c.Title == "Research").Rows);
        Assert.Equal("find the tide times", row.Record.Goal);
    }
}
