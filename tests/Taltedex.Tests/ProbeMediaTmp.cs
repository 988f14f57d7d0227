using Taltedex.Core.Chat;
using Taltedex.Core.Composer;
using Taltedex.Core.Model;
using Taltedex.Core.PhoneCalls;
using Taltedex.Core.Voice;
using Xunit;
using Xunit.Abstractions;

namespace Taltedex.Tests;

public sealed class ProbeMediaTmp(ITestOutputHelper o)
{
    [Fact]
    public async Task SilentAndBroken()
    {
        await using var gw = await GatewayFixture.StartAsync();
        var id = gw.AddSession("default", "Memo");
        await using var client = await Signed.InAsync(gw.Url);
        var dir = Signed.TempDir();
        var silent = Path.Combine(dir, "silent.wav");
        var wav = new byte[44 + 3200]; "RIFF"u8.CopyTo(wav); "WAVEfmt "u8.CopyTo(wav.AsSpan(8)); wav[22] = 1; BitConverter.GetBytes(16000).CopyTo(wav, 24); BitConverter.GetBytes(32000).CopyTo(wav, 28);
        await File.WriteAllBytesAsync(silent, wav);
        var chat = client.OpenChat("default", id, "Memo");
        await chat.OpenAsync();
        o.WriteLine((await chat.SendMemoAsync(new MemoFile(silent, 0.1, [], "audio/wav"), "")).ToString());
        o.WriteLine(chat.Messages.First(m => m.Role == Role.User).Text);
        var empty = Path.Combine(dir, "empty.m4a");
        await File.WriteAllBytesAsync(empty, []);
        await Signed.Until(() => !chat.Busy, "idle");
        o.WriteLine((await chat.SendMemoAsync(new MemoFile(empty, 0.1, [], "audio/mp4"), "x")).ToString());
        o.WriteLine(string.Join(" | ", chat.Messages.Select(m => m.Role + ":" + m.Text)));
        try { o.WriteLine(await new VoiceGateway(client).TranscribeAsync([], "", null)); } catch (Exception e) { o.WriteLine(e.GetType().Name + ": " + e.Message); }
        try { await new VoiceGateway(client).SpeakAsync("  ", null, null); } catch (Exception e) { o.WriteLine(e.GetType().Name + ": " + e.Message); }
    }

    [Fact]
    public async Task PhoneErrors()
    {
        await using var gw = await GatewayFixture.StartAsync();
        using var api = new TelnyxApi(gw.PhoneAddress, allowLoopback: true);
        var phone = new PhoneCallController("me", api, new MemoryPhoneKeyStore(), new MemoryPhoneHistoryStore(), new MemoryStore());
        phone.SaveApiKey("KEYwrongwrongwrong");
        phone.SaveSetup(new PhoneSetup { FromNumber = "+15550100100", ConnectionId = "conn-voice-1", AssistantId = "a" });
        try { await phone.DialAsync(new PhoneStartIntent("+15550100123", "x")); } catch (Exception e) { o.WriteLine(e.GetType().Name + ": " + e.Message); }
        o.WriteLine($"{phone.History[0].Outcome} {phone.History[0].Error} {phone.ActiveCall?.State}");
        phone.SaveApiKey(gw.PhoneKey);
        try { await phone.DialAsync(new PhoneStartIntent("+15550100123", "x")); } catch (Exception e) { o.WriteLine(e.GetType().Name + ": " + e.Message); }
        o.WriteLine($"{phone.History[0].Outcome} {phone.History[0].Error} {phone.ActiveCall?.State}");
        var a = await api.CreateAssistantAsync(gw.PhoneKey, "P", "S");
        phone.SaveSetup(phone.Setup with { AssistantId = a.Id });
        var c = await phone.DialAsync(new PhoneStartIntent("+15550100123", "Ask about hours", ChatProfile: "default", ChatSessionId: "s1"));
        // remote hangup via a second client
        using var http = new HttpClient();
        http.DefaultRequestHeaders.Authorization = new("Bearer", gw.PhoneKey);
        await http.PostAsync(gw.PhoneAddress + "/calls/" + c.CallControlId + "/actions/hangup", new StringContent("{}"));
        var r = await phone.RefreshActiveAsync();
        o.WriteLine($"{r!.State} {r.Outcome} {r.Summary} lines={r.Lines.Count} delivery={r.ResultDelivery}");
        var sent = new List<string>();
        o.WriteLine((await phone.DeliverPendingResultsAsync((p, s, t) => { sent.Add(t); return Task.FromResult(true); })).ToString());
        o.WriteLine(string.Join("\n", sent));
        o.WriteLine((await api.BalanceAsync(gw.PhoneKey))?.ToString());
    }
}
