/*
 * Exercises an open chat against a gateway started per test. It covers paging older history, a
 * streamed reply that survives a dropped socket, and reading from a file cache once the gateway is
 * gone. It also covers the composer's queue, steering, stop, slash commands and model switch, a
 * refused send, a reopened chat, a repeated submit and a thread reply. HistoryFold and
 * ModelFallbackRow are called directly on data. ChunkDelay on the gateway slows streaming so the
 * test can act while a reply is still coming in.
 */
using System.Text.Json.Nodes;
using Taltedex.Core.Bots;
using Taltedex.Core.Chat;
using Taltedex.Core.Composer;
using Taltedex.Core.Model;
using Taltedex.Core.Net;
using Taltedex.Core.Rpc;
using Taltedex.Stubs.Gateway;
using Xunit;

namespace Taltedex.Tests;

/// <summary>Jobs 5, 6 and 10: a chat as the transcript, the composer and the threads feature open it.</summary>
public sealed class ChatTests
{
    [Fact]
    public async Task AnOpenChatPagesItsHistoryStreamsRepliesReplaysAfterADropAndKeepsACache()
    {
        // Not under await using, because the gateway is disposed by hand midway to reach the
        // offline path.
        var gw = await GatewayFixture.StartAsync();
        var id = gw.AddSession("default", "Long", Enumerable.Range(0, 100).Select(i => "m" + i));
        // A FileTranscriptCache in a temp folder lets the later offline open show what this one
        // read.
        await using var client = await Signed.InAsync(gw.Url, cache: new FileTranscriptCache(Signed.TempDir()));
        var chat = client.OpenChat("default", id, "Long");
        await chat.OpenAsync();
        // The first page ends at m99 and leaves older messages behind, so HasOlder is true.
        Assert.True(chat.HasOlder);
        Assert.Equal("m99", chat.Messages[^1].Text);
        while (chat.HasOlder) await chat.LoadOlderAsync();
        Assert.Equal(Enumerable.Range(0, 100).Select(i => "m" + i), chat.Messages.Select(m => m.Text));

        // The socket drops while the reply streams; the reconnect replays what was missed.
        gw.ChunkDelay = TimeSpan.FromMilliseconds(150);
        const string prompt = "one two three four five six seven";
        var streamed = new System.Text.StringBuilder();
        // Deltas are appended under a lock as events arrive. Their joined text must equal the
        // final reply, which shows that the replay after the drop neither loses nor repeats text.
        client.Rpc.Event += e => { if (e.Type == "message.delta") lock (streamed) streamed.Append((string?)e.Payload?["text"]); };
        Assert.Equal(SendOutcome.Sent, await chat.SendAsync(prompt));
        await Signed.Until(() => chat.Messages[^1].Text.StartsWith("You said"), "the reply to stream in");
        // The sockets drop after the reply's start is seen, while the rest is still arriving at
        // 150 ms per chunk.
        gw.DropSockets();
        await Signed.Until(() => !chat.Busy && chat.Messages[^1].Text == GatewayStandIn.Reply(prompt), "the whole reply");
        Assert.Equal(GatewayStandIn.Reply(prompt), streamed.ToString());

        // With the gateway gone, the chat still opens from the cache, and says it couldn't read.
        await gw.DisposeAsync();
        var offline = client.OpenChat("default", id, "Long");
        // OpenAsync throws GatewayException, yet Messages still holds the cached rows, m99 among
        // them.
        await Assert.ThrowsAsync<GatewayException>(() => offline.OpenAsync());
        Assert.Contains(offline.Messages, m => m.Text == "m99");
    }

    [Fact]
    public async Task TheComposerSendsQueuesSteersStopsRunsSlashCommandsAndPicksAModel()
    {
        await using var gw = await GatewayFixture.StartAsync();
        gw.ChunkDelay = TimeSpan.FromMilliseconds(100);
        var id = gw.AddSession("default", "Chat");
        await using var client = await Signed.InAsync(gw.Url);
        var chat = client.OpenChat("default", id, "Chat");
        await chat.OpenAsync();
        using var composer = new ChatComposer(chat, new ModelPrefs(client.AccountId, new MemoryStore()));
        // Stored joins the content of every row the gateway holds for the session, so checks see
        // what was actually persisted.
        string Stored() => string.Join("\n", gw.Rows(id)!.Select(r => (string?)r["content"]));

        composer.Send("first question here");
        await Signed.Until(() => chat.Busy, "the reply to start");
        // With queue true the message waits in the composer's queue while a reply runs, instead of
        // being sent.
        composer.Send("second", queue: true);
        Assert.Single(composer.Queue.Items);
        // A plain send while busy shows up in the stored rows as an "[also: ...]" note, not as a
        // turn of its own.
        composer.Send("shorter please");
        await Signed.Until(() => Stored().Contains(GatewayStandIn.Reply("second")), "the queued message's reply");
        Assert.Contains("[also: shorter please]", Stored());

        composer.Send("a long prompt to be stopped before its reply ends");
        await Signed.Until(() => chat.Busy, "the third reply to start");
        await chat.StopAsync();
        await Signed.Until(() => !chat.Busy, "the stop");
        // After StopAsync, the full reply to the third prompt is never stored.
        Assert.DoesNotContain(GatewayStandIn.Reply("a long prompt to be stopped before its reply ends"), Stored());

        composer.Send("/echo hello there");
        // The echo command comes back as a SlashOutputPart holding the text after the command.
        await Signed.Until(() => chat.Messages.Any(m => m.Parts.OfType<SlashOutputPart>().Any(p => p.Output == "hello there")), "the slash output");

        var large = (await composer.LoadModelsAsync()).Single(m => m.Id == "stand-in-echo-large");
        // SwitchModelAsync returns true, and the gateway's session record then names the larger
        // model.
        Assert.True(await composer.SwitchModelAsync(large, null));
        Assert.Equal("stand-in-echo-large", (string?)gw.Session(id)!["model"]);
    }

    [Fact]
    public async Task ARefusedSendHandsItsTextBack()
    {
        await using var gw = await GatewayFixture.StartAsync();
        await using var client = await Signed.InAsync(gw.Url);
        var chat = client.OpenChat("default", gw.AddSession("default", "Chat"), "Chat");
        await chat.OpenAsync();
        (string, string)? returned = null;
        chat.DraftReturned += (text, why) => returned = (text, why);
        // Whitespace only is refused; DraftReturned hands back the same text with its reason, and
        // no message is added.
        Assert.Equal(SendOutcome.Refused, await chat.SendAsync("   "));
        Assert.Equal(("   ", "There is nothing to send."), returned);
        Assert.Empty(chat.Messages);
    }

    [Fact]
    public void AStoredTurnWithTwoCallsOfOneIdPairsBothResults()
    {
        // With a stored row id and without one, the repeated call gets a different suffix.
        foreach (var rowId in new long?[] { 7, null })
        {
            var assistant = new JsonObject { ["role"] = "assistant", ["content"] = "",
                ["tool_calls"] = new JsonArray(new JsonObject { ["id"] = "c1", ["name"] = "read" }, new JsonObject { ["id"] = "c1", ["name"] = "read" }) };
            // Running the fold with and without row_id covers both ways the repeated call id gets
            // its distinct suffix.
            if (rowId is { } id) assistant["row_id"] = id;
            var folded = HistoryFold.Fold([assistant,
                new JsonObject { ["role"] = "tool", ["tool_call_id"] = "c1", ["content"] = "one" },
                new JsonObject { ["role"] = "tool", ["tool_call_id"] = "c1", ["content"] = "two" }]);
            // Both tool rows share the id c1, and the fold must pair one result with each call, in
            // order.
            Assert.Equal(["one", "two"], folded.Single().Parts.OfType<ToolPart>().Select(t => t.Call.ResultText));
        }
    }

    [Fact]
    public void AFallbackNoticeWithoutAReasonReadsAsItsRow()
    {
        // A notice without a reason reads as the title "opus didn’t reply · sonnet answered", and
        // "via config" is dropped.
        Assert.Equal("opus didn’t reply · sonnet answered", ModelFallbackRow.Parse("Model fallback: opus via config; using sonnet.")?.Title);
    }

    [Fact]
    public async Task AChatOpenedAgainSendsANewMessageAndARetriedSubmitIsOneTurn()
    {
        await using var gw = await GatewayFixture.StartAsync();
        var id = gw.AddSession("default", "Chat");
        await using var client = await Signed.InAsync(gw.Url);
        var first = client.OpenChat("default", id, "Chat");
        await first.OpenAsync();
        Assert.Equal(SendOutcome.Sent, await first.SendAsync("hello"));
        await Signed.Until(() => !first.Busy && first.Messages[^1].Text == GatewayStandIn.Reply("hello"), "the first reply");
        // The first chat is disposed before the second opens, so the second starts its local row
        // ids over.
        await first.DisposeAsync();

        // The chat page makes a new session each time it opens the chat; its rows' local ids start over.
        var again = client.OpenChat("default", id, "Chat");
        await again.OpenAsync();
        Assert.Equal(SendOutcome.Sent, await again.SendAsync("are you still there"));
        await Signed.Until(() => !again.Busy && again.Messages[^1].Text == GatewayStandIn.Reply("are you still there"), "the reply in the chat opened again");

        // A retry sends the same row's submit again.
        JsonObject Submit() => new() { ["session_id"] = again.RuntimeId, ["text"] = "once only", ["profile"] = "default",
            ["submission_id"] = AuthorityWire.SubmissionId("a-session", "local-user-1") };
        // Both submits carry the same submission_id from AuthorityWire.SubmissionId, so the second
        // is the same turn sent again.
        await client.Rpc.RequestAsync("prompt.submit", Submit(), Signed.Wait);
        await client.Rpc.RequestAsync("prompt.submit", Submit(), Signed.Wait);
        await Signed.Until(() => gw.Rows(id)!.Any(r => (string?)r["content"] == GatewayStandIn.Reply("once only")), "the retried prompt's reply");
        // Single on the rows with that content shows that the repeated submit stored only one user
        // row.
        Assert.Single(gw.Rows(id)!, r => (string?)r["content"] == "once only");
    }

    [Fact]
    public async Task AThreadReplyRunsInItsOwnChat()
    {
        await using var gw = await GatewayFixture.StartAsync();
        var parentId = gw.AddSession("default", "Main", ["what is new", "nothing much"]);
        await using var client = await Signed.InAsync(gw.Url);
        var parent = client.OpenChat("default", parentId, "Main");
        await parent.OpenAsync();
        // ThreadStore keeps its records in a FileDeviceStore under a temp folder and is given
        // Client so it can open thread sessions.
        var threads = new ThreadStore(client.AccountId, new FileDeviceStore(Signed.TempDir())) { Client = client };
        // WireParent comes before StartAsync, which hooks the store to the parent chat the thread
        // starts from.
        threads.WireParent(parent);

        // StartAsync anchors the thread at the parent's last message and returns the key that
        // GetOrOpenSession takes.
        var key = await threads.StartAsync("tell me more", parent, parent.Messages[^1]);
        var thread = threads.GetOrOpenSession(key)!;
        await Signed.Until(() => !thread.Busy && thread.Messages.Any(m => m.Text == GatewayStandIn.Reply("tell me more")), "the thread's reply");
        Assert.True(threads.IsThreadSession(thread.StoredId, "default"));
        // The parent still has only its two rows, so the thread's prompt and reply went into a
        // session of their own.
        Assert.Equal(2, gw.Rows(parentId)!.Count);
    }
}
