/*
 * Drives PhoneCallController through a whole call against the gateway fixture's phone endpoint,
 * and checks that a history file that was cut short loads as empty. Setup has to come before
 * dialling: the API key is saved, and the fixture's number and a newly created assistant go into
 * SaveSetup. DialAsync, RefreshActiveAsync, TellAssistantAsync and HangupAsync then run in that
 * order, and the ended call lands in History.
 */
using Taltedex.Core.Composer;
using Taltedex.Core.PhoneCalls;
using Xunit;

namespace Taltedex.Tests;

/// <summary>Job 30: a phone call placed, talked through and ended, against the telephony stand-in.</summary>
public sealed class PhoneTests
{
    [Fact]
    public async Task ACallIsPlacedTalkedThroughAndEnded()
    {
        await using var gw = await GatewayFixture.StartAsync();
        using var api = new TelnyxApi(gw.PhoneAddress, allowLoopback: true);
        var phone = new PhoneCallController("me", api, new MemoryPhoneKeyStore(), new MemoryPhoneHistoryStore(), new MemoryStore());
        phone.SaveApiKey(gw.PhoneKey);
        // Single() fails the test unless the fixture offers exactly one number.
        var number = (await api.PhoneNumbersAsync(gw.PhoneKey)).Single();
        var assistant = await api.CreateAssistantAsync(gw.PhoneKey, "Phone", "Sam");
        phone.SaveSetup(new PhoneSetup { FromNumber = number.PhoneNumber, ConnectionId = number.ConnectionId, AssistantId = assistant.Id, OwnerName = "Sam" });

        Assert.Equal(PhoneCallState.Ringing, (await phone.DialAsync(new PhoneStartIntent("+15550100123", "Book a table for two"))).State);
        // Dialling only reports Ringing. The refresh is what picks up the Connected state and the
        // transcript lines.
        var call = await phone.RefreshActiveAsync();
        Assert.Equal(PhoneCallState.Connected, call!.State);
        Assert.Contains(call.Lines, l => l.Text.Contains("Book a table for two"));
        await phone.TellAssistantAsync("ask for a window seat");
        Assert.Contains((await phone.RefreshActiveAsync())!.Lines, l => l.Text.Contains("ask for a window seat") && l.Speaker == PhoneSpeaker.Assistant);

        var ended = await phone.HangupAsync();
        Assert.Equal((PhoneCallState.Ended, PhoneOutcomeKind.Finished), (ended!.State, ended.Outcome!.Kind));
        Assert.Equal(ended.Id, phone.History.Single().Id);
    }

    [Fact]
    public void AHistoryFileCutShortOpensAsAnEmptyHistory()
    {
        var history = new FilePhoneHistoryStore(Directory.CreateTempSubdirectory().FullName);
        // The JSON stops partway through an object, so it cannot parse. The controller is expected
        // to open with an empty history instead of throwing.
        File.WriteAllText(history.FilePathFor("me"), "[{\"id\":\"a1\",\"to\":");
        using var api = new TelnyxApi();
        Assert.Empty(new PhoneCallController("me", api, new MemoryPhoneKeyStore(), history).History);
    }
}
