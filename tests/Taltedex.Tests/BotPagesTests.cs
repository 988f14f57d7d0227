/*
 * Drives the bot pages' API types through ClientPagesGateway, which wraps a signed-in client,
 * against a gateway started per test. NewBotApi and ProfilesApi cover a bot's lifecycle, and
 * ForeignSessionsStore imports chats found under the workspace. GatewayActionRun follows a
 * restart, and TelegramSetup pairs an owner. WebhookForm and WebhooksAnswer are checked on data
 * alone. Order matters within the lifecycle test: a bot must exist before its soul is read, and
 * after a rename the later calls use the new slug.
 */
using Taltedex.Core.BotPages;
using Xunit;

namespace Taltedex.Tests;

/// <summary>Job 12: the bot pages create, rename, instruct and delete bots, set up Telegram and restart the gateway.</summary>
public sealed class BotPagesTests
{
    [Fact]
    public async Task ABotIsCreatedRenamedInstructedAndDeleted()
    {
        await using var gw = await GatewayFixture.StartAsync();
        await using var client = await Signed.InAsync(gw.Url);
        var pages = new ClientPagesGateway(client);
        var made = await new NewBotApi(pages).CreateAsync("Inbox Triage", "", "Sorts the mail", []);
        // The display name is kept as typed while the slug is lower-cased and hyphenated, so
        // "Inbox Triage" becomes inbox-triage.
        Assert.Equal(("inbox-triage", "Inbox Triage"), (made.Slug, made.DisplayName));
        // The same name again is refused inline, as the name field shows it.
        await Assert.ThrowsAsync<NewBotInlineException>(() => new NewBotApi(pages).CreateAsync("inbox triage", "", "", []));

        var api = new ProfilesApi(pages);
        Assert.Contains("Sorts the mail", (await api.SoulAsync("inbox-triage")).Content);
        // A name led by '_' still makes a valid id, and the soul's fence holds the command alone.
        Assert.Equal("scout", (await new NewBotApi(pages).CreateAsync("_Scout", "", "", [], serverInjectsProtocol: false)).Slug);
        // With serverInjectsProtocol false, the soul is expected to close its code fence on the
        // line right after the quoted command.
        Assert.Contains("your message\"\n```\n", (await api.SoulAsync("scout")).Content);
        await api.DeleteAsync("scout", "Scout");
        // RenameAsync returns the new name. From here on, mail is the slug, and deletion passes
        // the display name Mail alongside it.
        Assert.Equal("mail", (await api.RenameAsync("inbox-triage", "mail")).Name);
        await api.SaveSoulAsync("mail", "Be brief.");
        Assert.Equal("Be brief.", (await api.SoulAsync("mail")).Content);
        await api.DeleteAsync("mail", "Mail");
        // After both deletions only default is left, and deleting it is refused with the title
        // BotDelete builds from the display name passed in.
        Assert.Equal(["default"], (await api.ListAsync()).Select(r => r.Name));
        var refused = await Assert.ThrowsAsync<BotWriteException>(() => api.DeleteAsync("default", "Taltedex"));
        Assert.Equal(BotDelete.FailTitle("Taltedex"), refused.Title);
    }

    [Fact]
    public async Task AnotherToolsChatIsImportedOnceAsABotsSession()
    {
        await using var gw = await GatewayFixture.StartAsync();
        // The import source is a jsonl file under .foreign/claude in the workspace, holding one
        // role and content object per line.
        Directory.CreateDirectory(Path.Combine(gw.Workspace, ".foreign", "claude"));
        File.WriteAllLines(Path.Combine(gw.Workspace, ".foreign", "claude", "fix.jsonl"),
            ["""{"role":"user","content":"fix the build"}""", """{"role":"assistant","content":"done"}"""]);
        await using var client = await Signed.InAsync(gw.Url);
        var store = new ForeignSessionsStore(new ClientPagesGateway(client), "default");

        await store.Reload();
        var chat = store.Rows.Single();
        Assert.Equal(["fix the build", "done"], (await store.PreviewAsync(chat)).Messages.Select(t => t.Content));
        var made = await store.ImportAsync(chat);
        Assert.False(made.AlreadyImported);
        // Two rows in the new session show that both lines of the file were written as messages.
        Assert.Equal(2, gw.Rows(made.SessionId)!.Count);
        // Importing the same chat a second time returns the same session id with AlreadyImported
        // true, instead of writing it again.
        Assert.Equal(new ForeignImportResult(made.SessionId, true), await store.ImportAsync(chat));
    }

    [Fact]
    public async Task AGatewayRestartIsFollowedToItsEndAndTheSocketComesBack()
    {
        await using var gw = await GatewayFixture.StartAsync();
        await using var client = await Signed.InAsync(gw.Url);
        var actions = new GatewayActionsApi(new ClientPagesGateway(client));
        // A 50 ms Interval keeps the polls short, so the run reaches its end within the test's
        // wait.
        var run = new GatewayActionRun(actions) { Interval = TimeSpan.FromMilliseconds(50) };
        bool? restarted = null;
        // The handler records the flag Reconnected reports; a true value is awaited below as the
        // sign that the socket came back after the restart.
        client.Rpc.Reconnected += fresh => restarted = fresh;

        await run.Start(ct => actions.RestartAsync("default", ct));
        Assert.Equal(new GatewayActionRun.Phase.Finished(true, "Gateway restarted"), run.Current);
        await Signed.Until(() => restarted == true, "the socket to come back to the restarted gateway");
        // A ping over the same Rpc after the reconnect shows that requests flow again.
        Assert.NotNull(await client.Rpc.RequestAsync("gateway.ping", new(), Signed.Wait));

        // Reset while a poll is in flight: its late answer neither finishes the run nor replaces Idle.
        var polled = new TaskCompletionSource();
        var late = new TaskCompletionSource<GatewayActionStatus>();
        // This run gets its poll delegate directly. On its first call the delegate signals polled
        // and returns late, which stays pending until the test resolves it after Reset.
        var reset = new GatewayActionRun((_, _) => { polled.TrySetResult(); return late.Task; }) { Interval = TimeSpan.FromMilliseconds(10) };
        var following = reset.Start(_ => Task.FromResult("restart"));
        await polled.Task;
        reset.Reset();
        // This is the late answer the run must ignore. Current is then checked to still be Idle,
        // not Finished.
        late.SetResult(new GatewayActionStatus("restart", false, 0, []));
        await following;
        Assert.IsType<GatewayActionRun.Phase.Idle>(reset.Current);
    }

    [Fact]
    public void AWebhookGoesOutUnderItsCheckedNameAndAListedMillisecondDateReadsAsNone()
    {
        // Payload trims and slugifies the name, so " GitHub Push " goes out as github-push.
        Assert.Equal("github-push", (string?)new WebhookForm { Name = " GitHub Push " }.Payload()["name"]);
        var listed = WebhooksAnswer.From(System.Text.Json.Nodes.JsonNode.Parse("""{"enabled":true,"subscriptions":[{"name":"push","created_at":1765000000000}]}"""));
        // WebhooksAnswer reads a created_at given in milliseconds as no date, so CreatedAt is
        // null.
        Assert.Null(listed!.Subscriptions.Single().CreatedAt);
    }

    [Fact]
    public async Task TelegramSetupWaitsForTheOwnerThenTurnsTelegramOnForThem()
    {
        await using var gw = await GatewayFixture.StartAsync();
        await using var client = await Signed.InAsync(gw.Url);
        var api = new MessagingApi(new ClientPagesGateway(client));
        // Calls bundles four delegates (start, status, apply and cancel), each bound to the
        // default profile. The phases awaited below move through them.
        var setup = new TelegramSetup(new TelegramSetup.Calls(
            ct => api.TelegramStartAsync(null!, "default", ct),
            (id, ct) => api.TelegramStatusAsync(id, "default", ct),
            (id, allowed, ct) => api.TelegramApplyAsync(id, allowed, "default", ct),
            id => api.TelegramCancelAsync(id, "default"))) { Interval = TimeSpan.FromMilliseconds(50) };

        setup.Start();
        await Signed.Until(() => setup.Current is TelegramSetup.Phase.Waiting, "the pairing link");
        // The Waiting phase carries the start answer with its link, which the gateway fixture uses
        // to record a message from user 4242.
        var link = ((TelegramSetup.Phase.Waiting)setup.Current).Start.OpenUrl!;
        Assert.True(gw.TelegramOwnerWrites(link.ToString(), "4242"));
        await Signed.Until(() => setup.Current is TelegramSetup.Phase.Ready { OwnerUserId: "4242" }, "the owner's message");
        // Finish takes the allowed user ids; passing the owner's id leads to Applied and to that
        // id being stored in TELEGRAM_ALLOWED_USERS.
        setup.Finish(["4242"]);
        await Signed.Until(() => setup.Current is TelegramSetup.Phase.Applied, "the setup to apply");

        var telegram = (await api.PlatformsAsync("default")).Single(p => p.Id == "telegram");
        Assert.True(telegram.Enabled);
        // RedactedValue is compared with the plain id, so for this variable the listing is
        // expected to show the value as it was set.
        Assert.Equal("4242", telegram.Vars.Single(v => v.Key == "TELEGRAM_ALLOWED_USERS").RedactedValue);
    }
}
