/*
 * Runs two coding scenarios against a local gateway. In the first, a chat's pull request takes its
 * diff from an uncommitted change in the workspace, its line comments become a review message, and
 * it can then be closed. In the second, a folder without Git is refused, and after a commit the
 * link is saved so that a second CodingStore reads it back until it is unlinked. Status is keyed
 * by profile and chat joined with a colon, as in "default:" plus the chat id.
 */
using Taltedex.Core;
using Taltedex.Core.Coding;
using Taltedex.Core.Composer;
using Taltedex.Core.Kanban;
using Taltedex.Stubs.Gateway;
using Xunit;

namespace Taltedex.Tests;

/// <summary>Job 20: a coding chat's pull request, its diff and review comments, as the Coding feature joins them.</summary>
public sealed class CodingTests
{
    [Fact]
    public async Task APullRequestShowsItsDiffAndTheCommentsOnItBecomeTheReviewMessage()
    {
        await using var gw = await GatewayFixture.StartAsync();
        await using var client = await Signed.InAsync(gw.Url);
        var file = Path.Combine(gw.Workspace, "app.py");
        await File.WriteAllTextAsync(file, "print('a')\n");
        // Committing the first version turns the second write into an uncommitted change: one
        // added line and no deletions, as asserted below.
        GatewayStandIn.CommitAll(gw.Workspace);
        await File.WriteAllTextAsync(file, "print('a')\nprint('b')\n");
        var chat = gw.AddSession("default", "Fix the printer");
        gw.AddPullRequest(chat, 7, "Print b too");
        var store = new CodingStore(new CodingApi(new GatewaySessionRest(client.Session)));

        await store.RefreshPRStatusAsync([("default", chat)], fresh: true, detail: true);

        var status = store.StatusFor("default:" + chat)!;
        Assert.Equal((SessionPRState.Open, 7, "Print b too"), (status.State, status.Number, status.Title));
        var changed = Assert.Single(status.Files!);
        Assert.Equal(("app.py", 1, 0), (changed.Path, changed.Additions, changed.Deletions));
        Assert.Contains("+print('b')", changed.Patch);
        var prefs = new MemoryStore();
        var comments = new DiffCommentStore(prefs, "diff.default:" + chat);
        comments.Add(changed.Path, DiffLineSide.New, 2, " Why b? ");
        // The message comes from a second DiffCommentStore over the same MemoryStore and key, so
        // the comment must have been kept in prefs and not only in the first instance. Line
        // endings are normalised so the comparison holds on any platform.
        Assert.Equal("Review comments for #7:\n\n### `app.py`\n- **Line 2:** Why b?",
            new DiffCommentStore(prefs, "diff.default:" + chat).FormatReviewMessage(status.Label).ReplaceLineEndings("\n"));

        Assert.True(await store.MarkClosedAsync("default", chat, true));
        Assert.Equal(SessionPRState.Closed, store.StatusFor("default:" + chat)!.State);
    }

    [Fact]
    public async Task AFolderWithoutGitIsRefusedInWordsAndALinkedRepositoryMakesACodingProjectForTheNextStore()
    {
        await using var gw = await GatewayFixture.StartAsync();
        await using var client = await Signed.InAsync(gw.Url);
        var store = new CodingStore(new CodingApi(new GatewaySessionRest(client.Session)), new MemoryStore());

        // Nothing has been committed in the workspace yet, so linking is refused with the
        // NotARepository kind and a readable message.
        var refused = await Assert.ThrowsAsync<SessionPRRepoException>(() => store.LinkRepoAsync(new SessionPRRepo("web", gw.Workspace)));
        Assert.Equal((SessionPRRepoErrorKind.NotARepository, "That folder isn’t a Git repository."), (refused.Kind, refused.Message));
        GatewayStandIn.CommitAll(gw.Workspace);
        await store.LinkRepoAsync(new SessionPRRepo("web", gw.Workspace, PublicRepo: "acme/web"));

        // This store gets no MemoryStore of its own, so the link and its CodingProject setting can
        // only reach it from the gateway through RefreshReposAsync.
        var later = new CodingStore(new CodingApi(new GatewaySessionRest(client.Session)));
        await later.RefreshReposAsync();
        Assert.Equal(("acme/web", true), (later.RepoFor("web")!.PublicRepo, later.SettingsFor("web").CodingProject));
        await later.UnlinkRepoAsync("web");
        // The unlink went through the second store, so the first store loses the repo only once it
        // refreshes.
        await store.RefreshReposAsync();
        Assert.Null(store.RepoFor("web"));
    }
}
