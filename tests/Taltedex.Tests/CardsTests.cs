using System.Text.Json.Nodes;
using Taltedex.Core.Asks;
using Taltedex.Core.Briefs;
using Taltedex.Core.Drafts;
using Taltedex.Core.Model;
using Taltedex.Core.Shell;
using Taltedex.Core.Shopping;
using Taltedex.Core.Travel;
using Xunit;

namespace Taltedex.Tests;

/// <summary>Job 31: the cards a bot's reply carries (travel, shopping, drafts, asks), read from its tool calls; briefs
/// routed out of a chat into the account's store, shown at the sidebar's "briefs" place.</summary>
public sealed class CardsTests
{
    [Fact]
    public async Task CardsAreReadFromTheReplysToolCallsAndAnAnswerMarksItsCard()
    {
        await using var gw = await GatewayFixture.StartAsync();
        var id = gw.AddSession("default", "Chat");
        await using var client = await Signed.InAsync(gw.Url);
        var chat = client.OpenChat("default", id, "Chat");
        await chat.OpenAsync();
        static string Call(string tool, string list, JsonObject row) => $"{tool} {new JsonObject { [list] = new JsonArray(row) }.ToJsonString()}";
        await chat.SendAsync(string.Join("\n", "what did you find",
            Call(TravelCards.FlightsTool, "flights", new() { ["airline"] = "Stand Air", ["origin"] = "lis", ["destination"] = "OSL", ["price"] = 120, ["currency"] = "EUR", ["url"] = "https://example.com/f1", ["depart_time"] = "09:10" }),
            Call(ShoppingCards.ProductsTool, "products", new() { ["title"] = "Kettle", ["store"] = "Shop", ["url"] = "https://example.com/k", ["price"] = 30 }),
            $"{DraftCards.Tool} {new JsonObject { ["app"] = "Mail", ["to"] = "sam@example.com", ["subject"] = "Hi", ["body"] = "See you soon" }.ToJsonString()}",
            $"{AskCards.Tool} {new JsonObject { ["question"] = "Send it now?" }.ToJsonString()}"));
        await Signed.Until(() => !chat.Busy && chat.Messages[^1].Text.StartsWith("You said"), "the reply");

        var calls = chat.Messages.SelectMany(m => m.Parts.OfType<ToolPart>()).Select(p => p.Call).ToList();
        ToolCall Of(string tool) => calls.Single(c => c.Name == tool);
        var flight = TravelCards.ParseFlights(Of(TravelCards.FlightsTool))!.Flights.Single();
        Assert.Equal(("Stand Air", "LIS", 120d), (flight.Airline, flight.Origin, (double)flight.Price));
        Assert.Equal("Kettle", ShoppingCards.ParseProducts(Of(ShoppingCards.ProductsTool))!.Products.Single().Title);
        Assert.Equal("sam@example.com", DraftCards.Parse(Of(DraftCards.Tool))!.To);
        Assert.Equal(["Yes", "No"], AskCards.Parse(Of(AskCards.Tool))!.Choices);

        // Booking the flight goes back as a message, and the card reads as booked.
        await chat.SendAsync(TravelCards.FormatMessage(TravelAsk.Book, flight));
        await Signed.Until(() => !chat.Busy && TravelCards.Answers(chat.Messages).For(flight.Id).Contains(TravelAsk.Book), "the booking");

        // Something else, written over two lines, reads back whole on the ask card.
        var ask = AskCards.Parse(Of(AskCards.Tool))!;
        await chat.SendAsync(AskCards.OtherMessage(ask, "Not yet.\nAfter lunch."));
        await Signed.Until(() => !chat.Busy && AskCards.Answers(chat.Messages).ContainsKey(ask.Id), "the answer");
        Assert.Equal("You answered: Not yet.\nAfter lunch.", AskCards.StatusText(ask, AskCards.Answers(chat.Messages)[ask.Id]));
    }

    [Fact]
    public async Task ABriefLeavesTheChatForTheAccountsStoreByJobAndTheSidebarSeatsItsPlace()
    {
        await using var gw = await GatewayFixture.StartAsync();
        var id = gw.AddSession("default", "Chat", ["hi", "[Cronjob \"Morning\"]\n---\nRain at noon", "thanks", "[Cronjob \"Proactivity\"]\nAll quiet"]);
        await using var client = await Signed.InAsync(gw.Url);
        var chat = client.OpenChat("default", id, "Chat");
        await chat.OpenAsync();

        // As BriefsFeature ingests on each change of an open chat: a job not whitelisted leaves the transcript once.
        var view = TranscriptFilter.Project(chat.Messages, chat.StoredId, false, false);
        Assert.Equal(["hi", "thanks", "[Cronjob \"Proactivity\"]\nAll quiet"], view.VisibleMessages.Select(m => m.Text));
        var file = Path.Combine(Signed.TempDir(), "briefs.json");
        Assert.Equal(1, new BriefsStore(file).Ingest(chat.Profile, chat.StoredId, view.RoutedBriefs));
        var store = new BriefsStore(file);
        Assert.Equal(0, store.Ingest(chat.Profile, chat.StoredId, view.RoutedBriefs));

        // BriefsPage draws the account's file: one group per job with its unread count, until it is marked read.
        var group = Assert.Single(store.Groups());
        Assert.Equal(("Morning", "Rain at noon", 1), (group.JobName, group.Entries.Single().Body, group.UnreadCount));
        store.MarkJobRead("Morning");
        Assert.Equal(0, new BriefsStore(file).TotalUnreadCount);
        Assert.Equal(["quick-actions", "briefs", "tasks"], SidebarToolGroups.Partition(["tasks", "briefs", "quick-actions"]).Single().PlaceIds);
    }
}
