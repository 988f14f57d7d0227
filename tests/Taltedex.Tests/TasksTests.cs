/*
 * Drives the tasks store against a gateway fixture started fresh for each test, signing in through
 * Signed.InAsync and reaching tasks over the session's REST. The tests check four things: goal
 * progress after a task is completed, how two stores with different views settle conflicting
 * writes, ideas turning into tasks that a bot offers to close, and a second client's task reaching
 * an open store through RPC events.
 */
using System.Text.Json.Nodes;
using Taltedex.Core;
using Taltedex.Core.Kanban;
using Taltedex.Core.Tasks;
using Xunit;

namespace Taltedex.Tests;

/// <summary>Job 16: todos and goals through TasksStore, as the Tasks feature joins it.</summary>
public sealed class TasksTests
{
    /// <summary>
    /// Each call builds a separate store over the same session, so two stores can hold different
    /// views of one task, as the stale-write test needs.
    /// </summary>
    static TasksStore Store(TaltedexClient client) => new(new TasksApi(new GatewaySessionRest(client.Session)));

    static JsonObject Todo(string title) => TodoWire.NewTask(title, TodoWho.Me, null, null, null, false);

    [Fact]
    public async Task ACompletedTodoCountsTowardItsGoal()
    {
        await using var gw = await GatewayFixture.StartAsync();
        await using var client = await Signed.InAsync(gw.Url);
        var store = Store(client);
        await store.RefreshAsync();
        // The ! only silences nullability; if the add returned null, the test would fail with a
        // NullReferenceException at the first use.
        var goal = (await store.AddGoalAsync("Fit for summer", "a hike in June"))!;
        var run = (await store.AddAsync(Todo("Run 5k")))!;
        var swim = (await store.AddAsync(Todo("Swim")))!;
        Assert.True(await store.SetGoalAsync(run.Id, goal.Id));
        Assert.True(await store.SetGoalAsync(swim.Id, goal.Id));

        Assert.True(await store.SetDoneAsync(run.Id, true));

        // A second store that reads fresh from the gateway shows that the statuses and goal links
        // were saved, and not only held in the first store.
        var again = Store(client);
        await again.RefreshAsync();
        Assert.Equal(["done", "open"], new[] { run.Id, swim.Id }.Select(id => again.Find(id)!.Status));
        // Two tasks belong to the goal and one is done, so the expected fraction is 1 / 2 = 0.5.
        Assert.Equal(0.5, GoalViews.Fraction(again.FindGoal(goal.Id)!, again.Tasks));
    }

    [Fact]
    public async Task AStaleWriteIsReappliedOverAnotherEditUnlessThatEditWroteTheSameField()
    {
        await using var gw = await GatewayFixture.StartAsync();
        await using var client = await Signed.InAsync(gw.Url);
        var (here, there) = (Store(client), Store(client));
        await here.RefreshAsync();
        var task = (await here.AddAsync(Todo("Call mum")))!;
        await there.RefreshAsync();
        string? notice = null;
        there.Notice += (text, _) => notice = text;

        // Here added the task before this title edit, so here's later status write is stale, but
        // it touches a different field.
        Assert.True(await there.PatchAsync(task.Id, new JsonObject { ["title"] = "Call mum back" }));
        Assert.True(await here.SetDoneAsync(task.Id, true));
        Assert.Equal(("Call mum back", "done"), (here.Find(task.Id)!.Title, here.Find(task.Id)!.Status));

        // There's copy still has the old status, and status is the field here wrote, so this write
        // is refused, the notice fires and the latest status is shown.
        Assert.False(await there.SetDoneAsync(task.Id, false));
        Assert.Equal("This task changed somewhere else. Showing the latest.", notice);
        Assert.Equal("done", there.Find(task.Id)!.Status);
    }

    [Fact]
    public async Task AnIdeaAddedForItsBotBecomesATaskThatItsCloseOfferCloses()
    {
        await using var gw = await GatewayFixture.StartAsync();
        // Seeds a "Trip" session with one line; the next look is expected to find exactly one idea
        // in it.
        gw.AddSession("default", "Trip", ["book the train to Lyon"]);
        await using var client = await Signed.InAsync(gw.Url);
        var api = new TasksApi(new GatewaySessionRest(client.Session));
        var (store, ideas) = (new TasksStore(api, null), new TaskIdeasStore(api, null));
        await store.RefreshAsync();

        Assert.True(await ideas.LookNowAsync());
        var idea = Assert.Single(ideas.VisibleIdeas);
        // Passing the store lets the new task land in it; the bot's close offer then arrives
        // later, so the test polls for it.
        var task = (await ideas.AddAsync(idea, letBotStart: true, store))!;
        Assert.Equal(idea.Title, task.Title);
        await Signed.Until(() => store.Offers.Any(o => o.IsWaiting), "the bot's close offer");

        Assert.NotNull(await store.AnswerOfferAsync(Assert.Single(store.Offers).Id, TodoOfferAction.Accept));
        Assert.Equal("done", store.Find(task.Id)!.Status);
        await ideas.RefreshAsync();
        Assert.Empty(ideas.VisibleIdeas);
    }

    [Fact]
    public async Task AnOpenBoardShowsATaskAddedOnAnotherDeviceWithoutARefresh()
    {
        await using var gw = await GatewayFixture.StartAsync();
        await using var here = await Signed.InAsync(gw.Url);
        await using var there = await Signed.InAsync(gw.Url);
        var (shown, other) = (Store(here), Store(there));
        // Only this store listens for tasks.changed, so the other device's task can reach it only
        // through this event, never through a refresh.
        here.Rpc.Event += e => { if (e.Type == "tasks.changed") shown.ApplyTasksChangedEvent(); };
        await shown.RefreshAsync();
        await other.RefreshAsync();

        var task = (await other.AddAsync(Todo("Post the letter")))!;

        await Signed.Until(() => shown.Find(task.Id) is not null, "the other device's task");
    }
}
