/*
 * Runs ChatFindModel over an open chat whose first page does not hold all of its history. It
 * checks that the match count grows as older messages load, and that a step selects a match and
 * its highlight.
 */
using Taltedex.Core.Transcripts;
using Xunit;

namespace Taltedex.Tests;

/// <summary>Job 33: find in chat over a chat's history, as the find bar searches an open chat's messages.</summary>
public sealed class ChatFindTests
{
    [Fact]
    public async Task FindInChatFindsTwoHitsOnceTheOlderHistoryIsInAndStepsBetweenThem()
    {
        await using var gw = await GatewayFixture.StartAsync();
        // 100 messages from m0 to m99; two are then replaced with train texts, one near each end,
        // differing in case.
        var messages = Enumerable.Range(0, 100).Select(i => "m" + i).ToList();
        (messages[2], messages[97]) = ("we take the Train at nine", "the train was late");
        var id = gw.AddSession("default", "Trip", messages);
        await using var client = await Signed.InAsync(gw.Url);
        var chat = client.OpenChat("default", id, "Trip");
        await chat.OpenAsync();
        var find = new ChatFindModel();
        find.Open();

        find.Search("train", chat.Messages, keepCurrent: false, chat.HasOlder);
        // Only one of the two matches is on the first page.
        Assert.Equal("1 of 1", find.CountText);
        while (chat.HasOlder) await chat.LoadOlderAsync();
        // With keepCurrent true and no older history left, Search returns false, and the count now
        // reaches 2.
        Assert.False(find.Search("train", chat.Messages, keepCurrent: true, chat.HasOlder));
        Assert.Equal("2 of 2", find.CountText);

        // Stepping forward lands on the older message, the first in order. Its highlight names the
        // query and index 0, and "Train" matching "train" shows that case is ignored.
        find.Step(forward: true);
        Assert.Equal(("1 of 2", chat.Messages.Single(m => m.Text.StartsWith("we take")).Id), (find.CountText, find.CurrentMatch!.MessageId));
        Assert.Equal(new ChatFindHighlight("train", 0), find.Highlight(find.CurrentMatch.MessageId));
    }
}
