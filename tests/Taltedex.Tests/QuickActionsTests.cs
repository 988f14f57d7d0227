/*
 * Covers quick tiles in five tests: syncing a saved tile list from one store to another through
 * the gateway, sending a tile's message in the background, the discard prompt on a new draft, page
 * and section layout surviving a save and reload, and the order in which a routine runs its steps.
 * Tiles live in an IKeyValueStore through QuickTileStore.Save and Load. FavoritesSync moves them
 * over the client's RPC, and QuickTileRun carries out sends and routines through callbacks the
 * caller supplies.
 */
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
    /// <summary>
    /// Builds a FavoritesSync whose RPC calls go over the signed-in client's socket and whose tiles
    /// live in the given store. Each test disposes the sync after one SyncAsync.
    /// </summary>
    static FavoritesSync Sync(TaltedexClient client, IKeyValueStore store) =>
        new((method, p, timeout, ct) => client.Rpc.RequestAsync(method, p, timeout, ct), store);

    [Fact]
    public async Task FavouritesMadeOnOnePcShowOnAnotherAndATileSendsItsMessage()
    {
        await using var gw = await GatewayFixture.StartAsync();
        await using var client = await Signed.InAsync(gw.Url);
        var (here, there) = (new MemoryStore(), new MemoryStore());
        QuickTileStore.Save(new QuickTileList(QuickTileStore.Starter("default", "Taltedex"), seeded: true), here);

        // The first sync pushes the starter tiles from here. The second runs on an empty store and
        // should report a change by pulling them, so both stores end up with the same tile ids in
        // the same order.
        using (var sync = Sync(client, here)) await sync.SyncAsync();
        using (var sync = Sync(client, there)) Assert.True(await sync.SyncAsync());
        Assert.Equal(QuickTileStore.Load(here).Tiles.Select(t => t.Id), QuickTileStore.Load(there).Tiles.Select(t => t.Id));

        var bots = new BotStore(new ClientGateway(client), new MemoryDeviceStore());
        // The bot's chat id is resolved through BotStore only when the send needs it, and the
        // reply is then looked up in that chat's rows on the gateway.
        var said = await QuickTileRun.SendInBackgroundAsync(client, "default", "Taltedex", ct => bots.BotChatIdAsync("default", ct), "water the plants");
        Assert.Equal(new QuickTileSaid.Done("Sent to Taltedex"), said);
        var chat = await bots.BotChatIdAsync("default");
        await Signed.Until(() => gw.Rows(chat)!.Any(r => (string?)r["content"] == GatewayStandIn.Reply("water the plants")), "the reply");
    }

    [Fact]
    public async Task ANewTileFilledInAndClosedAsksBeforeItIsThrownAway()
    {
        var draft = new QuickActionSetupDraft(QuickTileStore.Starter("default", "Taltedex")[0], isNew: true);
        draft.Tile = draft.Tile with { Name = "Water the plants" };
        var asked = 0;
        // Renaming a new draft makes closing it ask first. The callback counted by asked must be
        // called exactly once, and the run returns null.
        Assert.Null(await draft.RunAsync(() => Task.FromResult(true), () => { asked++; return Task.FromResult(true); }));
        Assert.Equal(1, asked);
    }

    [Fact]
    public void PagesSectionsAndNewKindsSurviveAReloadAndDeletingAPageKeepsItsTiles()
    {
        var store = new MemoryStore();
        var list = new QuickTileList();
        // The page name is trimmed, which the reload later shows as "Work".
        var work = list.AddPage(" Work ")!;
        var header = QuickTile.Create(QuickTileKind.Section, name: "Ops");
        var command = QuickTile.Create(QuickTileKind.SlashCommand) with { Bot = "default", Command = "/status" };
        var routine = QuickTile.Create(QuickTileKind.ActionRoutine) with
        {
            Steps = [QuickRoutineStep.Create(QuickRoutineStepKind.OpenPage, page: "jobs")],
        };
        foreach (var tile in new[] { header, command, routine }) list.Add(tile);
        // Collapsing the header hides the tiles under it when collapsed tiles are not shown. After
        // routine moves to the Work page, only command stays under the header on main, which gives
        // a count of 1.
        list.ToggleSection(header.Id);
        list.MoveTile(routine.Id, work.Id);
        QuickTileStore.Save(list, store);

        var loaded = QuickTileStore.Load(store);
        Assert.Equal(["main", work.Id], loaded.AllPages.Select(p => p.Id));
        Assert.Equal("Work", loaded.AllPages[1].Name);
        Assert.Equal([header.Id], loaded.VisibleTiles("main", showCollapsed: false).Select(t => t.Id));
        Assert.Equal(1, loaded.SectionItemCount(header.Id, "main"));
        // Moving a tile changes only its PageId, and every other field of the routine round-trips
        // through the store unchanged.
        Assert.Equal(routine with { PageId = work.Id }, loaded.Find(routine.Id));
        Assert.Equal(new QuickTileRoute.SlashCommand("default", "/status"), QuickTileRoute.Make(command, new QuickTileWorld()));

        // Deleting the page puts its tile back on main instead of dropping it, so all three tiles
        // are listed in order once collapsed ones are shown.
        loaded.DeletePage(work.Id);
        Assert.False(loaded.HasMultiplePages);
        Assert.Equal([header.Id, command.Id, routine.Id], loaded.VisibleTiles("main", showCollapsed: true).Select(t => t.Id));
    }

    [Fact]
    public async Task ARoutineRunsItsBackgroundStepsFirstAndOpensOnlyItsLastPage()
    {
        var ran = new List<string>();
        Task<QuickTileSaid> Step(QuickRoutineStep step, QuickTileSaid said)
        {
            ran.Add(step.Summary);
            return Task.FromResult(said);
        }
        var steps = new[]
        {
            QuickRoutineStep.Create(QuickRoutineStepKind.OpenPage, page: "tasks"),
            QuickRoutineStep.Create(QuickRoutineStepKind.RunJob, job: "ops|1", jobName: "Backup"),
            QuickRoutineStep.Create(QuickRoutineStepKind.Send, bot: "default", message: "hi"),
            QuickRoutineStep.Create(QuickRoutineStepKind.OpenPage, page: "jobs"),
        };

        // The callbacks handle jobs, sends and page openings in that order. The job and the send
        // run first in their listed order, and the failed job does not stop the send. Of the two
        // page openings only the last runs, so "Open tasks" never appears in ran. The badge reads
        // 3/4, and the job's failure text follows the summary.
        var result = await QuickTileRun.RunRoutineAsync(steps, "Morning",
            (step, _) => Step(step, new QuickTileSaid.Failed("Backup isn’t on this gateway.")),
            (step, _) => Step(step, new QuickTileSaid.Done("Sent")),
            (step, _) => { ran.Add(step.Summary); return Task.CompletedTask; });

        Assert.Equal(["Run Backup", "Send “hi” to default", "Open jobs"], ran);
        Assert.False(result.Ok);
        Assert.Equal("3/4", result.BadgeText);
        Assert.Equal(steps[3], result.ForegroundStep);
        Assert.Equal(new QuickTileSaid.Failed("3/4 steps of Morning ran. Backup isn’t on this gateway."), result.Said);
    }
}
