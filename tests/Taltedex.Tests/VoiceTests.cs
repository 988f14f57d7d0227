using Taltedex.Core.Chat;
using Taltedex.Core.Model;
using Taltedex.Core.Voice;
using Xunit;

namespace Taltedex.Tests;

/// <summary>Job 27: the gateway's speech and a voice memo sent into a chat with its transcript.</summary>
public sealed class VoiceTests
{
    sealed class Mic : IDictationCapturing
    {
        public bool Stopped;
        public MemoMicPermission Permission => MemoMicPermission.Granted;
        public int SampleRate => 16_000;
        public Task<bool> RequestPermissionAsync() => Task.FromResult(true);
        public event Action<double, double>? LevelChanged;
        public event Action<short[]>? PcmCaptured;
        public event Action<DictationCaptureError, string>? Interrupted;
        public Task StartAsync(double limitSeconds, CancellationToken ct = default) => Task.CompletedTask;
        public Task<DictationTake> StopAsync(bool cancel) { Stopped = true; return Task.FromResult<DictationTake>(null!); }
        public void Dispose() { }
    }

    sealed class Words(Task<bool> started) : ILiveWordsListening
    {
        public LiveWordsSource Source => LiveWordsSource.Device;
        public bool IsAvailable => true;
        public event Action<LiveWordsText>? Changed;
        public Task<bool> StartAsync(CancellationToken ct = default) => started;
        public void FeedPcm(ReadOnlySpan<short> pcm, int sampleRate) { }
        public Task<string> FinishAsync(CancellationToken ct = default) => Task.FromResult("");
        public void Cancel() { }
    }

    [Fact]
    public async Task ADictationStoppedWhileItsLiveWordsStartLeavesTheMicOffAndCanStartAgain()
    {
        // Cancelled while the live words are still starting: the take ends for good.
        var opening = new TaskCompletionSource<bool>();
        var dictation = new DictationController(new Mic(), liveWords: new Words(opening.Task));
        var start = dictation.StartAsync("chat");
        dictation.Cancel();
        opening.SetResult(true);
        await start;
        Assert.False(dictation.IsActive);

        // The live words fail to start after the capture has: the microphone is stopped too.
        var mic = new Mic();
        await new DictationController(mic, liveWords: new Words(Task.FromException<bool>(new IOException("no recognizer")))).StartAsync("chat");
        Assert.True(mic.Stopped);
    }

    [Fact]
    public void TalkKeepsAPauseOrMuteWhenTheMicOrLinkAnswersLate()
    {
        // An interruption pauses a classic talk that is still starting; its late Started leaves it paused.
        var starting = TalkLoop.Reduce(TalkLoopState.Initial, new TalkLoopInput.Start()).State;
        var paused = TalkLoop.Reduce(starting, new TalkLoopInput.Pause(TalkPauseCause.Interrupted, TalkNotice.Interrupted())).State;
        Assert.Equal(TalkStatus.Paused, TalkLoop.Reduce(paused, new TalkLoopInput.Started()).State.Status);

        // A muted live talk whose link drops and comes back stays muted, with the microphone off.
        var live = LiveTalkLoop.Reduce(LiveTalkState.Initial, new LiveTalkInput.Connected()).State;
        live = LiveTalkLoop.Reduce(live, new LiveTalkInput.MuteToggle()).State;
        live = LiveTalkLoop.Reduce(live, new LiveTalkInput.Disconnected("dropped")).State;
        var (back, effects) = LiveTalkLoop.Reduce(live, new LiveTalkInput.Connected());
        Assert.Equal(TalkStatus.Muted, back.Status);
        Assert.DoesNotContain(effects, e => e is LiveTalkEffect.StartMic);

        // Cancelling on barge-in when no reply is running keeps the live talk; a refused sign-in ends it.
        Assert.Null(LiveVoiceWire.ParseEvent("""{"type":"error","error":{"type":"invalid_request_error","message":"no active response"}}"""));
        Assert.True(Assert.IsType<LiveServerEvent.Error>(LiveVoiceWire.ParseEvent("""{"type":"error","error":{"type":"authentication_error","message":"bad key"}}""")).Fatal);
    }

    [Fact]
    public async Task AWaveformViewerLeavingAfterItsLoadFinishedKeepsTheNextLoadOfThatMemo()
    {
        var queue = new MemoWaveformQueue();
        var peaks = new MemoPeaks([1.0], 1);
        var first = queue.Load("memo.wav", _ => Task.FromResult(peaks));
        await first;

        // A second bubble for the same memo starts a new load once the first one has finished.
        var decoding = new TaskCompletionSource();
        Task<MemoPeaks> second;
        while (ReferenceEquals(second = queue.Load("memo.wav", async ct => { await decoding.Task; ct.ThrowIfCancellationRequested(); return peaks; }), first))
        {
            queue.Leave("memo.wav");
            await Task.Delay(10);
        }

        // The first bubble unloads: it leaves its own finished load, not the second bubble's.
        queue.Leave("memo.wav");
        decoding.SetResult();
        Assert.Equal(peaks, await second);
    }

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
