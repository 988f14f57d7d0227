using Taltedex.Core.Activity;
using Taltedex.Stubs.Gateway;
using Xunit;

namespace Taltedex.Tests;

/// <summary>Job 17: a reply's activity (plan, helper, background process, teammate) through ActivityStore and
/// the process and teammate reads, as the transcript's activity shelf and background tasks panel join them.</summary>
public sealed class ActivityTests
{
    [Fact]
    public async Task AReplysPlanHelperBackgroundProcessAndTeammateShowAsItsActivity()
    {
        await using var gw = await GatewayFixture.StartAsync();
        var id = gw.AddSession("default", "Chat");
        await using var client = await Signed.InAsync(gw.Url);
        var chat = client.OpenChat("default", id, "Chat");
        await chat.OpenAsync();
        var store = new ActivityStore(chat.Profile, chat.RuntimeId, chat.StoredId);
        // Events are applied under the same lock that guards the snapshot read below, so the read
        // never overlaps an apply.
        chat.EventApplied += e => { lock (store) store.Apply(e); };
        const string prompt = "todo: pack; drive\nbackground: tail -f build.log\ndelegate: count the stars\nand tell @ghost";

        await chat.SendAsync(prompt);
        await Signed.Until(() => !chat.Busy && chat.Messages[^1].Text == GatewayStandIn.Reply(prompt), "the reply");

        ChatActivity seen;
        lock (store) seen = store.Snapshot;
        Assert.Equal(["pack", "drive"], seen.LiveTodos!.Select(t => t.Content));
        Assert.All(seen.LiveTodos!, t => Assert.Equal(TodoStatus.Completed, t.Status));
        var helper = Assert.Single(seen.Subagents);
        Assert.Equal(SubagentStatus.Completed, helper.Status);
        Assert.Contains("count the stars", helper.Summary);

        var rt = chat.RuntimeId!;
        var process = Assert.Single((await BackgroundProcessesApi.ListProcessesAsync(client, rt, "default"))!);
        Assert.Equal(("tail -f build.log", "running"), (process.Command, process.Status));
        // The killed process stays listed with status "killed", and an unknown id makes the kill
        // return false.
        Assert.True(await BackgroundProcessesApi.KillProcessAsync(client, rt, process.Id, "default"));
        Assert.Equal("killed", Assert.Single((await BackgroundProcessesApi.ListProcessesAsync(client, rt, "default"))!).Status);
        Assert.False(await BackgroundProcessesApi.KillProcessAsync(client, rt, "proc_gone", "default"));

        var waits = await TeammateWaitsApi.ListAsync(client.Rpc, "default");
        Assert.Equal("Teammate failed", TeammateWaitsSummary.From(waits.Rows).PillWords);
        Assert.Equal("Failed: Teammate offline", Assert.Single(waits.Rows).StatusLine);
    }
}
