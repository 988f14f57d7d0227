/*
 * Drives SessionStore against the gateway fixture the way the sessions page does: refresh, search,
 * rename, archive, delete, create, and grouping with pins and kept-new chats. Each action is
 * checked on the gateway's own record, and the list is read again only after another RefreshAsync.
 * Local state such as KeepNew lives in the store and reaches Groups and the chip counts through
 * Input.
 */
using Taltedex.Core.Bots;
using Taltedex.Core.Net;
using Taltedex.Core.Sessions;
using Xunit;

namespace Taltedex.Tests;

/// <summary>Job 9: the sessions page's list and actions through SessionStore, as ListsHub joins it.</summary>
public sealed class SessionsTests
{
    [Fact]
    public async Task SessionsAreListedSearchedRenamedHiddenDeletedAndStarted()
    {
        await using var gw = await GatewayFixture.StartAsync();
        var trip = gw.AddSession("default", "Trip", ["pack the tent", "done"]);
        var taxes = gw.AddSession("default", "Taxes", ["file the forms", "ok"]);
        var spare = gw.AddSession("default", "Spare", ["nothing", "fine"]);
        await using var client = await Signed.InAsync(gw.Url);
        var store = new SessionStore(new ClientGateway(client), new FileDeviceStore(Signed.TempDir()));
        await store.RefreshAsync();
        // Row searches the live list each time it is called, so it reflects the latest refresh.
        SessionSummary Row(string id) => store.LiveSummaries().Single(s => s.Id == id);
        Assert.Equal(3, store.LiveSummaries().Count);
        // The word appears only in Trip's messages, not in its title, so the search matches
        // message text regardless of case.
        Assert.Equal([trip], store.Search("TENT").Select(s => s.Id));

        // The new title comes back trimmed of its surrounding spaces.
        Assert.Equal("Camping", await store.RenameAsync(Row(trip), "  Camping "));
        await store.SetArchivedAsync(Row(taxes), true);
        await store.DeleteAsync(Row(spare));
        var made = await store.NewChatAsync("default");

        Assert.Equal("Camping", (string?)gw.Session(trip)!["title"]);
        Assert.True((bool)gw.Session(taxes)!["archived"]!);
        Assert.Null(gw.Session(spare));
        Assert.NotNull(gw.Session(made));
        await store.RefreshAsync();
        // After the refresh, the archived and deleted sessions are gone from the live list,
        // leaving the renamed one and the new one. Both sides are sorted because the list's own
        // order is not what this test checks.
        Assert.Equal(new[] { made, trip }.Order(), store.LiveSummaries().Select(s => s.Id).Order());
    }

    [Fact]
    public async Task GroupedByProjectTheNewAndPinnedSectionsStayAndTheNewChipCountsKeptChats()
    {
        await using var gw = await GatewayFixture.StartAsync();
        var kept = gw.AddSession("default", "Kept", ["hello", "hi"]);
        var pinned = gw.AddSession("default", "Pinned", ["pin me", "ok"]);
        await using var client = await Signed.InAsync(gw.Url);
        var store = new SessionStore(new ClientGateway(client), new FileDeviceStore(Signed.TempDir()));
        await store.RefreshAsync();
        SessionSummary Row(string id) => store.LiveSummaries().Single(s => s.Id == id);
        await store.SetPinnedAsync(Row(pinned), true);
        // KeepNew holds list keys rather than ids, so the key is built from the row with
        // SessionListPipeline.Key.
        store.KeepNew.Add(SessionListPipeline.Key(Row(kept)));
        store.ApplyFilter(new SessionFilterAction(SessionFilterActionKind.Group, SessionGroupBy.Project), "default");

        var groups = store.Groups();
        Assert.Contains(kept, groups.Single(g => g.Id == SessionListPipeline.NewId).Sessions.Select(s => s.Id));
        Assert.Equal([pinned], groups.Single(g => g.Id == "pinned").Sessions.Select(s => s.Id));
        // The New chip's count has to equal the size of the New group, so the kept chat is counted
        // in both.
        Assert.Equal(groups.Single(g => g.Id == SessionListPipeline.NewId).Sessions.Count,
            SessionListPipeline.ChipCounts(store.Input())[SessionStatusChip.New]);
    }
}
