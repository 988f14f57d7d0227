/*
 * Runs the notification path end to end against a local gateway: turn-end events from the client's
 * socket are turned into TurnEnd records and handed to LocalAlerts, and its decisions are
 * collected in a list. The first test relies on Focus being called between the two sends, so the
 * same chat first gets a toast and then a skip. The second test reads the push add-on's status and
 * passes its version to AddOnReminder.
 */
using Taltedex.Core.Chat;
using Taltedex.Core.Notifications;
using Taltedex.Core.Settings;
using Xunit;

namespace Taltedex.Tests;

/// <summary>Job 24: reply toasts as the notifications feature raises them from the socket's events, and the push add-on's status.</summary>
public sealed class NotificationsTests
{
    [Fact]
    public async Task AReplyInAChatOffScreenRaisesAToastWithItsTextAndNoneWhileTheChatIsOnScreen()
    {
        await using var gw = await GatewayFixture.StartAsync();
        var id = gw.AddSession("default", "Trip");
        await using var client = await Signed.InAsync(gw.Url);
        var chat = client.OpenChat("default", id, "Trip");
        await chat.OpenAsync();
        // The four callbacks after the preferences are fixed constants, so in this test only the
        // focus set later changes what LocalAlerts decides.
        var alerts = new LocalAlerts(() => NotificationPrefs.Default, () => false, _ => false, () => true, () => true);
        var decisions = new List<AlertDecision>();
        // The handler runs on the socket's event thread while the test polls the list, so every
        // Add happens under a lock on it. Events that TurnEnd.From does not recognise give null
        // and are ignored.
        client.Rpc.Event += e =>
        {
            if (TurnEnd.From(e) is { } end)
                lock (decisions) decisions.Add(alerts.ObserveTurnEnd(e.SessionId, e.Seq, end.Failed, end.Text,
                    NotificationDirectory.Entry(chat.Profile, chat.StoredId, chat.Title, client.Bots)));
        };

        Assert.Equal(SendOutcome.Sent, await chat.SendAsync("book the train"));
        // Polling until exactly one decision exists keeps the read of decisions[0] from racing the
        // event handler.
        await Signed.Until(() => decisions.Count == 1, "the first reply's alert");
        var toast = decisions[0].Toast!;
        Assert.StartsWith("You said: book the train", toast.Body);
        Assert.Contains(new KeyValuePair<string, string>("stored", id), toast.Arguments);

        // Marking this chat as on screen is what makes the next reply be skipped with a reason
        // instead of toasting.
        alerts.Focus(chat.RuntimeId, chat.StoredId);
        Assert.Equal(SendOutcome.Sent, await chat.SendAsync("and the hotel"));
        await Signed.Until(() => decisions.Count == 2, "the second reply's alert");
        Assert.Equal("chat on screen", decisions[1].Skipped);
    }

    [Fact]
    public async Task ThePushAddOnsStatusNamesItsKindsAndAnOlderAddOnIsFlaggedForUpdate()
    {
        await using var gw = await GatewayFixture.StartAsync();
        // The gateway reports an add-on version below the one the app wants, so the reminder
        // should point at AddOnChanges.PushWantedVersion.
        gw.PushVersion = "0.9.80";
        await using var client = await Signed.InAsync(gw.Url);

        var status = await PushPolicy.ReadStatusAsync(client.Session);
        Assert.True(status.Installed);
        Assert.Equal(["approval", "input", "turnDone"], status.Kinds);
        AddOnReminder.Update(status.Version);
        Assert.Equal((true, AddOnChanges.PushWantedVersion), (AddOnReminder.HasUpdate, AddOnReminder.TargetVersion));
    }
}
