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
        gw.Backdate(gw.AddSession("default", "Yesterday", ["hello", "hi there you"]), TimeSpan.FromDays(1));
        gw.Backdate(gw.AddSession("default", "Long ago", ["old"]), TimeSpan.FromDays(40));
        await using var client = await Signed.InAsync(gw.Url);

        var model = new UsagePageModel(new CommandCenterApi(client.Session));
        await model.ReadAsync();

        var usage = model.Usage!;
        Assert.Equal([(1L, 3L), (4L, 3L)], usage.Daily.Select(d => (d.Input, d.Output)));
        Assert.Equal((11L, 2L), (usage.Tokens!.Value, usage.Sessions!.Value));
        Assert.Equal(usage.Daily[1], usage.Peak);
    }

    [Fact]
    public async Task TheCommandCenterReadsStatusAndWarningsAndRunsDoctor()
    {
        await using var gw = await GatewayFixture.StartAsync();
        await using var client = await Signed.InAsync(gw.Url);
        var api = new CommandCenterApi(client.Session);

        var status = await api.StatusAsync();
        Assert.Equal(("Taltedex 0.13.0", "Running"), (status.VersionWords, status.GatewayWords));
        await Assert.ThrowsAnyAsync<Exception>(() => client.Session.GetJsonAsync("/api/no-such-page"));
        Assert.Contains(await api.LogsAsync(LogLevelFilter.Warnings), l => l.Contains("WARNING") && l.Contains("/api/no-such-page"));

        var run = new GatewayActionRun(api.Actions) { Interval = TimeSpan.FromMilliseconds(50) };
        run.Start(() => MaintenanceAction.Doctor.StartAsync(api.Actions));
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
        File.WriteAllText(Path.Combine(Directory.CreateDirectory(Path.Combine(skills, "..", "..", "memories")).FullName, "MEMORY.md"), "Likes window seats\n§\nLives in Leeds");
        await using var client = await Signed.InAsync(gw.Url);

        var graph = await StarMapApi.GraphAsync(client.Session, null);
        Assert.Equal(["maps", "trains"], graph.Nodes.Select(n => n.Id));
        Assert.Equal(new StarMapEdge("maps", "trains"), Assert.Single(graph.Edges));
        Assert.Equal(["Likes window seats", "Lives in Leeds"], graph.Memory.Select(m => m.Title));
        var detail = await StarMapApi.NodeAsync(client.Session, "trains", null);
        Assert.Equal("Use trains.", StarMapNodeDetail.StripFrontMatter(detail.Content));
    }
}
