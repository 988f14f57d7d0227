/*
 * Covers scheduled jobs, mostly against a local gateway. One job is made from the single blueprint
 * with a filled slot and run at once, and its run is found unread in the cron inbox. A custom
 * schedule the gateway cannot read is refused, with the failure tied to the schedule field and no
 * job left behind. Job dates whose offset goes past fourteen hours are parsed as missing.
 */
using System.Text.Json.Nodes;
using Taltedex.Core.Insights;
using Taltedex.Core.Jobs;
using Xunit;

namespace Taltedex.Tests;

/// <summary>Job 14: scheduled jobs through JobsStore and the job editor, as the Jobs feature joins them.</summary>
public sealed class JobsTests
{
    [Fact]
    public async Task AJobMadeFromABlueprintRunsNowAndItsRunLandsInTheInbox()
    {
        await using var gw = await GatewayFixture.StartAsync();
        await using var client = await Signed.InAsync(gw.Url);
        using var store = new JobsStore(new JobsApi(client.Session), new JobsDiskCache(Signed.TempDir()));
        Assert.True(await store.LoadBlueprintsAsync("default"));
        // Blueprints are loaded before the editor is built, because the editor starts from the
        // only blueprint in the store.
        var editor = new JobEditorModel(store, null, [("default", "Taltedex")], "default", store.Blueprints.Single());
        editor.SetSlot("topic", "the tides");

        Assert.Equal(EditorOutcomeKind.Created, (await editor.SaveAsync()).Kind);
        var job = Assert.Single(store.Jobs);
        Assert.Equal(RunKind.Started, (await store.RunNowAsync(job)).Kind);

        var inbox = new CronInboxStore(client.Rpc);
        await inbox.RefreshAsync();
        var run = Assert.Single(inbox.Items);
        Assert.Equal(1, inbox.UnreadCount);
        // The run's session rows on the gateway contain the slot value, which shows the topic
        // reached the job's prompt.
        Assert.Contains(gw.Rows(run.SessionId)!, r => ((string?)r["content"])!.Contains("the tides"));
        // Marking the run read and then refreshing drops UnreadCount from 1 to 0.
        Assert.True(await inbox.SetReadAsync(run.SessionId, true));
        await inbox.RefreshAsync();
        Assert.Equal(0, inbox.UnreadCount);
    }

    [Fact]
    public async Task AJobWithAnInvalidScheduleIsRefusedOnItsScheduleField()
    {
        await using var gw = await GatewayFixture.StartAsync();
        await using var client = await Signed.InAsync(gw.Url);
        using var store = new JobsStore(new JobsApi(client.Session), new JobsDiskCache(Signed.TempDir()));
        var editor = new JobEditorModel(store, null, [("default", "Taltedex")], "default");
        editor.SetPrompt("Water the plants");
        editor.SetFrequency(JobFrequency.Custom);
        editor.SetCustomSchedule("every blue moon");

        Assert.Equal(EditorOutcomeKind.Failed, (await editor.SaveAsync()).Kind);
        Assert.True(editor.ScheduleRejected);
        Assert.StartsWith("Invalid schedule", editor.Failure);
        // The store is refreshed from the gateway after the refusal and holds no job, so nothing
        // was created.
        await store.RefreshAsync();
        Assert.Empty(store.Jobs);
    }

    [Fact]
    public void AJobDateWithAnOffsetPastFourteenHoursReadsAsNoDate()
    {
        // DateTimeOffset accepts offsets of at most fourteen hours either way, so +15:00 cannot be
        // read, and both dates are expected to come out absent.
        var wire = JsonNode.Parse("""{"id":"tides","last_run_at":"2024-05-01T09:00:00+15:00","next_run_at":"2024-05-02T09:00:00+15:00"}""")!;
        Assert.Null(JobWords.NextRunOverdue(CronJob.Parse(wire)!));
        // With no readable last run, the tile status begins with Not updated yet, whatever the
        // current time.
        Assert.StartsWith("Not updated yet", TileJobs.Status(TileCronJob.FromJson(wire)!, DateTimeOffset.Now));
    }
}
