/*
 * Tests the workspace features against a gateway fixture whose workspace folder the tests fill
 * with real files. The Files page lists and reads through WorkspaceVisit and WorkspaceListing. The
 * chat's Files tab is driven through InspectorFilesFlow over a reader interface. The Changes page
 * reads git state from a repository built in the test. A terminal connection must survive a wake
 * without repeating output.
 */
using System.Text;
using Taltedex.Core.Net;
using Taltedex.Core.Terminal;
using Taltedex.Core.Transcripts;
using Taltedex.Core.Workspace;
using Taltedex.Stubs.Gateway;
using Xunit;

namespace Taltedex.Tests;

/// <summary>Job 19: the Files page over the bot's folder, and the terminal, as the Workspace feature joins them.</summary>
public sealed class WorkspaceTests
{
    /// <summary>
    /// Dictionary-backed preferences; Get returns null for a missing key, hidden from nullability
    /// checks by null!.
    /// </summary>
    sealed class Prefs : Dictionary<string, string>, IPreferences
    {
        public string Get(string key) => TryGetValue(key, out var v) ? v : null!;
        public void Set(string key, string value) => this[key] = value;
    }

    [Fact]
    public async Task TheFilesPageListsTheBotsFolderReadsAFileAndRefusesOneOutsideIt()
    {
        await using var gw = await GatewayFixture.StartAsync();
        await using var client = await Signed.InAsync(gw.Url);
        Directory.CreateDirectory(Path.Combine(gw.Workspace, "src"));
        await File.WriteAllTextAsync(Path.Combine(gw.Workspace, "notes 10.md"), "# Notes\nten");
        await File.WriteAllTextAsync(Path.Combine(gw.Workspace, "notes 9.md"), "# Notes\nnine");
        // Files kind: the root loads as a listing of the gateway workspace.
        var visit = new WorkspaceVisit(new SessionWorkspaceRest(client.Session), new Prefs(), client.AccountId,
            WorkspaceVisit.Kind.Files, await client.BotsAsync(), () => null);

        var (content, folder) = await WorkspaceListing.LoadRootAsync(visit, null);

        Assert.Equal(gw.Workspace, folder);
        var rows = Assert.IsType<ListingContent.Entries>(content).Rows;
        // Folders come first, and names order by number, so "notes 9.md" sorts ahead of "notes
        // 10.md" even though a plain character order would put it after.
        Assert.Equal(["src", "notes 9.md", "notes 10.md"], rows.Select(e => e.Name));
        Assert.Equal("# Notes\nnine", (await visit.Workspace.ReadTextAsync(rows[1].Path)).Text);
        // A path outside the workspace is rejected with a GatewayException, which
        // ChatWorkspace.Reason turns into the sentence shown to the user.
        var outside = await Assert.ThrowsAsync<GatewayException>(() => visit.Workspace.ReadTextAsync("/etc/hostname"));
        Assert.Equal("/etc/hostname is outside the gateway's workspace.", ChatWorkspace.Reason(outside));
    }

    /// <summary>
    /// Adapts a ChatWorkspace to the tab's reader; a download is saved under the entry's name in
    /// the given folder, and that path is returned.
    /// </summary>
    sealed class Reader(ChatWorkspace workspace, string folder) : IInspectorFilesReader
    {
        public Task<List<WorkspaceEntry>> ListAsync(string directory, CancellationToken ct) => workspace.ListAsync(directory, ct);
        public Task<WorkspaceFileText> ReadTextAsync(string path, CancellationToken ct) => workspace.ReadTextAsync(path, ct);
        public async Task<string> DownloadAsync(WorkspaceEntry entry, CancellationToken ct)
        {
            var target = Path.Combine(folder, entry.Name);
            await workspace.DownloadAsync(entry.Path, target, ct);
            return target;
        }
    }

    /// <summary>
    /// Listing always fails with a TaskCanceledException, as a timed-out request would; the other
    /// members are never reached in the test that uses it.
    /// </summary>
    sealed class TimingOut : IInspectorFilesReader
    {
        public Task<List<WorkspaceEntry>> ListAsync(string directory, CancellationToken ct) => Task.FromException<List<WorkspaceEntry>>(new TaskCanceledException("timed out"));
        public Task<WorkspaceFileText> ReadTextAsync(string path, CancellationToken ct) => throw new NotSupportedException();
        public Task<string> DownloadAsync(WorkspaceEntry entry, CancellationToken ct) => throw new NotSupportedException();
    }

    [Fact]
    public async Task TheChatsFilesTabShowsAFailureWhenTheListingTimesOut()
    {
        // post => post() runs posted callbacks inline, so flow state changes happen without a UI
        // dispatcher.
        var flow = new InspectorFilesFlow(() => Signed.TempDir(), () => new TimingOut(), post => post());
        flow.Attach();
        await Signed.Until(() => !flow.IsBusy, "the listing to settle");
        // A timeout still settles into a listing, one that carries a failure instead of rows.
        Assert.NotNull(Assert.IsType<InspectorFilesContent.Listing>(flow.Content).Failure);
    }

    [Fact]
    public async Task TheChatsFilesTabShowsTextInPlaceAndHandsAPictureOnAsADownloadedCopy()
    {
        await using var gw = await GatewayFixture.StartAsync();
        await using var client = await Signed.InAsync(gw.Url);
        await File.WriteAllTextAsync(Path.Combine(gw.Workspace, "plan.md"), "1. ship");
        await File.WriteAllBytesAsync(Path.Combine(gw.Workspace, "chart.png"), [0x89, (byte)'P', (byte)'N', (byte)'G', 0, 1, 2]);
        var reader = new Reader(new ChatWorkspace(new SessionWorkspaceRest(client.Session), "default"), Signed.TempDir());
        // The chat's folder is the gateway workspace itself, so the files written above appear in
        // the listing.
        var flow = new InspectorFilesFlow(() => gw.Workspace, () => reader, post => post());
        string? opened = null;
        // Captures the path the flow hands on for opening outside the app.
        flow.OpenExternally += (path, _) => opened = path;

        flow.Attach();
        await Signed.Until(() => flow.Content is InspectorFilesContent.Listing, "the chat folder's listing");
        var listing = (InspectorFilesContent.Listing)flow.Content;
        // A text file is read and shown in place.
        flow.Open(listing.Rows.Single(e => e.Name == "plan.md"));
        await Signed.Until(() => flow.Content is InspectorFilesContent.Text, "the text");
        Assert.Equal("1. ship", ((InspectorFilesContent.Text)flow.Content).File.Text);
        // Back returns to the listing before the picture is opened.
        flow.Back();
        // A picture is not shown in place: it is downloaded and handed to OpenExternally, and the
        // byte comparison below checks the copy.
        flow.Open(listing.Rows.Single(e => e.Name == "chart.png"));

        await Signed.Until(() => opened != null, "the downloaded picture");
        Assert.Equal(await File.ReadAllBytesAsync(Path.Combine(gw.Workspace, "chart.png")), await File.ReadAllBytesAsync(opened!));
    }

    [Fact]
    public async Task TheChangesPageShowsStagedAndUnstagedEditsApartLeavesOutBuildNoiseAndKnowsAFolderWithoutGit()
    {
        await using var gw = await GatewayFixture.StartAsync();
        await using var client = await Signed.InAsync(gw.Url);
        var project = Directory.CreateDirectory(Path.Combine(gw.Workspace, "project")).FullName;
        await File.WriteAllTextAsync(Path.Combine(project, "app.py"), "a\n");
        // The first commit is the baseline; the staged line and the later unstaged line then make
        // app.py show up both staged and unstaged.
        GatewayStandIn.CommitAll(project);
        await File.WriteAllTextAsync(Path.Combine(project, "app.py"), "a\nstaged\n");
        GatewayStandIn.Git(project, "add", "app.py");
        await File.WriteAllTextAsync(Path.Combine(project, "app.py"), "a\nstaged\nnot yet\n");
        // A build-output folder holds a file, yet the expected rows list only app.py, so it must
        // be left out.
        Directory.CreateDirectory(Path.Combine(project, "node_modules"));
        await File.WriteAllTextAsync(Path.Combine(project, "node_modules", "dep.js"), "x\n");
        var visit = new WorkspaceVisit(new SessionWorkspaceRest(client.Session), new Prefs(), client.AccountId,
            WorkspaceVisit.Kind.Review, await client.BotsAsync(), () => null);
        // Review kind over the chosen project folder, which is where the repository was created.
        visit.SetChosen(project);

        var changes = Assert.IsType<ListingContent.Changes>((await WorkspaceListing.LoadRootAsync(visit, null)).Content);

        Assert.Equal(project, changes.RepoRoot);
        // Staged row first, then unstaged, both for the same path.
        Assert.Equal([("app.py", true, "Changed"), ("app.py", false, "Changed")], changes.Rows.Select(c => (c.Path, c.Staged, c.StatusName)));
        // The staged diff carries the staged line, and the unstaged diff carries the line not yet
        // added.
        Assert.Contains("+staged", await visit.Workspace.DiffAsync(project, changes.Rows[0]));
        Assert.Contains("+not yet", await visit.Workspace.DiffAsync(project, changes.Rows[1]));
        // The workspace root itself is not a repository, so the page shows the NotGit words
        // instead of changes.
        visit.SetChosen(gw.Workspace);
        var plain = Assert.IsType<ListingContent.State>((await WorkspaceListing.LoadRootAsync(visit, null)).Content);
        Assert.Equal(WorkspaceRoot.NotGit, plain.Words);
    }

    [Fact]
    public async Task TheTerminalEchoesWhatIsTypedAndAfterAWakeResumesWithoutRepeatingIt()
    {
        await using var gw = await GatewayFixture.StartAsync();
        await using var client = await Signed.InAsync(gw.Url);
        var session = TerminalWire.NewSession();
        var (shown, dials) = (new StringBuilder(), 0);
        var dial = TerminalDialer.For(client.Session);
        // Wraps the dialer to count connections; a wake is expected to cause exactly one more
        // dial.
        var terminal = new TerminalConnection(session, (q, ct) => { Interlocked.Increment(ref dials); return dial(q, ct); });
        // Output may arrive off the test thread, so the buffer is only touched under its lock.
        terminal.Output += data => { lock (shown) shown.Append(Encoding.UTF8.GetString(data)); };
        string Shown() { lock (shown) return shown.ToString(); }

        // Sent before Start, so the input is held until the shell is there and then echoed.
        terminal.Send("ls\r"u8.ToArray());
        terminal.Start(80, 24);
        await Signed.Until(() => Shown() == "ls\r", "the echo of what was typed before the shell was there");
        // A one-minute absence counts as a wake: the connection dials again and must reach Live.
        terminal.CameBack(TimeSpan.FromMinutes(1));
        await Signed.Until(() => dials == 2 && terminal.CurrentPhase is TerminalConnection.Phase.Live, "the second dial");
        terminal.Send("pwd\r"u8.ToArray());

        // The shell has received each line exactly once.
        await Signed.Until(() => gw.TerminalOutput(session) == "ls\rpwd\r", "the second line at the shell");
        // The screen shows "ls\r" only once, so resuming did not replay the output from before the
        // wake.
        await Signed.Until(() => Shown() == "ls\rpwd\r", "the second line on screen, the first not repeated");
        terminal.EndShell();
        // Ending the shell should leave the connection Ended with exit code 0.
        await Signed.Until(() => terminal.CurrentPhase is TerminalConnection.Phase.Ended(0), "the shell's end");
    }
}
