using Taltedex.Core.Chat;
using Taltedex.Core.Model;
using Taltedex.Core.Voice;
using Xunit;

namespace Taltedex.Tests;

/// <summary>Job 27: the gateway's speech and a voice memo sent into a chat with its transcript.</summary>
public sealed class VoiceTests
{
    [Fact]
    public async Task ASpokenClipSentAsAVoiceMemoLandsInTheChatWithItsTranscript()
    {
        await using var gw = await GatewayFixture.StartAsync();
        var id = gw.AddSession("default", "Memo");
        await using var client = await Signed.InAsync(gw.Url);
        var clip = await new VoiceGateway(client).SpeakAsync("this memo is spoken.", null, null);
        Assert.Equal("audio/wav", clip.Mime);
        var file = Path.Combine(Signed.TempDir(), "memo.wav");
        await File.WriteAllBytesAsync(file, clip.Audio);

        var chat = client.OpenChat("default", id, "Memo");
        await chat.OpenAsync();
        Assert.Equal(SendOutcome.Sent, await chat.SendMemoAsync(new MemoFile(file, 1, [], "audio/wav"), "from the car"));
        const string heard = "Voice memo transcript: Voice memo of 1.0 seconds (audio/wav, 16000 Hz, 1 channel";
        Assert.Contains(heard, chat.Messages.First(m => m.Role == Role.User).Text);
        Assert.EndsWith("from the car", chat.Messages.First(m => m.Role == Role.User).Text);
        Assert.Contains(gw.Rows(id)!, r => ((string?)r["content"])?.Contains(heard) == true);
    }
}
