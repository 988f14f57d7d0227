/*
 * Tests the kanban board through KanbanStore against a local gateway. A moved card is expected to
 * come back over the live event stream. A move to a missing column is reported through a callback
 * and leaves the card in place. Renaming and then deleting a board makes the view fall back to the
 * default board, which itself cannot be deleted. Each test builds its store through Store, which
 * gives it the gateway REST API, the account id and an events dialer on the same session.
 */
using Taltedex.Core.Kanban;
using Xunit;

namespace Taltedex.Tests;

/// <summary>Job 15: the kanban board through KanbanStore with its live event tail, as the Kanban page joins it.</summary>
public sealed class KanbanTests
{
    static KanbanStore Store(Taltedex.Core.TaltedexClient client) =>
        new(new KanbanApi(new GatewaySessionRest(client.Session)), client.AccountId, null, null, KanbanEventsDialer.For(client.Session));

    [Fact]
    public async Task AMovedCardComesBackAsALiveEvent()
    {
        await using var gw = await GatewayFixture.StartAsync();
        await using var client = await Signed.InAsync(gw.Url);
        var store = Store(client);
        await store.CreateAsync("Buy seeds", "", null, 0, [], "todo", false);
        await store.CreateAsync("Water the plants", "", null, 0, [], "todo", false);
        var moved = new TaskCompletionSource<KanbanLiveBatch>();
        store.SetVisible(true);
        // The test waits after SetVisible for EventsLive and a board of two cards, so the tail is
        // already open when the move happens.
        await Signed.Until(() => store.EventsLive && store.Board?.AllTasks.Count() == 2, "the board and its event tail");
        var card = store.Board!.AllTasks.Single(t => t.Title == "Water the plants");
        // Only a batch naming exactly the moved card completes the task, so batches for other
        // cards do not complete it.
        store.LiveEvents += b => { if (b.TaskIds.SequenceEqual([card.Id])) moved.TrySetResult(b); };

        await store.MoveAsync(card, "done");

        await moved.Task.WaitAsync(Signed.Wait);
        // Besides the event, the board itself is awaited until the card reads done.
        await Signed.Until(() => store.Board?.Task(card.Id)?.Status == "done", "the card in Done");
        store.Stop();
    }

    [Fact]
    public async Task AMoveTheGatewayRefusesSaysWhyAndLeavesTheCardWhereItWas()
    {
        await using var gw = await GatewayFixture.StartAsync();
        await using var client = await Signed.InAsync(gw.Url);
        var store = Store(client);
        await store.CreateAsync("Buy seeds", "", null, 0, [], "todo", false);
        await store.ReadBoardAsync();
        string? reason = null;

        await store.MoveAsync(store.Board!.AllTasks.Single(), "someday", r => reason = r);

        Assert.Equal("No such column: someday", reason);
        Assert.Equal("todo", store.Board!.AllTasks.Single().Status);
    }

    [Fact]
    public async Task DeletingTheBoardInViewFallsBackToTheGatewaysBoardAndTheDefaultBoardStays()
    {
        await using var gw = await GatewayFixture.StartAsync();
        await using var client = await Signed.InAsync(gw.Url);
        var store = Store(client);
        await store.CreateAsync("Dig", "", null, 0, [], "todo", false, board: "garden");
        await store.ReadBoardsAsync();
        store.Select("garden");
        // A null result means the rename went through, and the title comes back trimmed.
        Assert.Null(await store.RenameBoardAsync("garden", " Vegetable patch "));
        Assert.Equal("Vegetable patch", store.BoardTitle);

        Assert.Null(await store.DeleteBoardAsync("garden"));

        // After the board in view is deleted, Slug is empty and BoardKey is default.
        Assert.Equal(("", "default"), (store.Slug, store.BoardKey));
        Assert.Equal(["default"], store.Boards!.Boards.Select(b => b.Slug));
        // Refusals come back as a message string rather than an exception.
        Assert.Equal("The default board can’t be deleted. You can rename it.", await store.DeleteBoardAsync("default"));
    }
}
