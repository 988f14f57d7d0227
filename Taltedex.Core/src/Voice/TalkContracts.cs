/*
 * Seams for talk mode and dictation: capture devices raise level, PCM and failure events, a
 * speaker plays replies, a chat bridge sends turns, and the voice gateway and socket transports
 * cover transcription, speech and live engine sessions. Cancellation tokens default to a token
 * that is never cancelled, so callers may leave them out.
 */
namespace Taltedex.Core.Voice;

public interface IDictationCapturing : IDisposable
{
	MemoMicPermission Permission { get; }
	int SampleRate { get; }
	Task<bool> RequestPermissionAsync();
	event Action<double, double> LevelChanged;
	event Action<short[]> PcmCaptured;
	event Action<DictationCaptureError, string> Interrupted;
	Task StartAsync(double limitSeconds, CancellationToken ct = default);
	Task<DictationTake> StopAsync(bool cancel);
}

/// <summary>
/// Async-disposable, so owners release it with await using or DisposeAsync rather than Dispose.
/// </summary>
public interface IGatewayWordsSocket : IAsyncDisposable
{
	event Action<GatewayWordsFrame> FrameReceived;
	Task ConnectAsync(Uri url, string cookieHeader, string bearerToken, CancellationToken ct = default);
	Task SendTextAsync(string json, CancellationToken ct = default);
	Task SendBinaryAsync(ReadOnlyMemory<byte> pcm, CancellationToken ct = default);
	Task CloseAsync(CancellationToken ct = default);
}

public interface ILiveVoiceTransport : IAsyncDisposable
{
	event Action<LiveServerEvent> EventReceived;
	Task ConnectAsync(TalkEngine engine, VoiceLease gptLease, GrokLiveSession grokSession, string instructions, CancellationToken ct = default);
	Task SendAudioAsync(ReadOnlyMemory<byte> pcm24k, CancellationToken ct = default);
	Task SendControlAsync(string json, CancellationToken ct = default);
	Task CloseAsync(CancellationToken ct = default);
}

public interface ILiveWordsListening
{
	LiveWordsSource Source { get; }
	bool IsAvailable { get; }
	event Action<LiveWordsText> Changed;
	Task<bool> StartAsync(CancellationToken ct = default);
	/// <summary>
	/// A span cannot outlive the call, so an implementation that keeps the samples must copy them
	/// before returning.
	/// </summary>
	void FeedPcm(ReadOnlySpan<short> pcm, int sampleRate);
	Task<string> FinishAsync(CancellationToken ct = default);
	void Cancel();
}

public interface IReadAloudVoice
{
	Task SpeakAsync(IReadOnlyList<string> sentences, Action started, CancellationToken cancel);
}

/// <summary>
/// Like IDictationCapturing, this is IDisposable, so its owner disposes it when done.
/// </summary>
public interface ITalkCapturing : IDisposable
{
	bool IsCapturing { get; }
	bool IsMuted { get; set; }
	bool BargeInEnabled { get; set; }
	int SampleRate { get; }
	event Action<double> LevelChanged;
	event Action SpeechStarted;
	event Action<TalkTake> TakeCompleted;
	event Action BargeInDetected;
	event Action<short[]> PcmCaptured;
	event Action<TalkCaptureError, string> Failed;
	Task StartAsync(CancellationToken ct = default);
	TalkTake FlushNow();
	void Stop();
}

public interface ITalkChatBridge
{
	string Scope { get; }
	string Profile { get; }
	string BotName { get; }
	bool IsBusy { get; }
	event Action Changed;
	SpokenReply NewestReply();
	/// <summary>
	/// Leaving out the argument passes 10 as maxMessages; the two strings in each pair are unnamed.
	/// </summary>
	IReadOnlyList<(string, string)> RecentHistory(int maxMessages = 10);
	/// <summary>
	/// Fully qualified because this file has no using directive for Taltedex.Core.Chat.
	/// </summary>
	Task<Taltedex.Core.Chat.SendOutcome> SendTurnAsync(string text, CancellationToken ct = default);
	Task StopTurnAsync();
}

public interface ITalkSpeaker : IDisposable
{
	bool IsSpeaking { get; }
	event Action<double> LevelChanged;
	/// <summary>
	/// gatewaySpeak takes only text and a token, so wrapping IVoiceGateway.SpeakAsync needs a
	/// lambda that binds the voice and profile.
	/// </summary>
	Task<TalkSpeechOutcome> SpeakAsync(string text, Func<string, CancellationToken, Task<SpeechClip>> gatewaySpeak, CancellationToken ct = default);
	/// <summary>
	/// As with FeedPcm, the span is valid only during the call.
	/// </summary>
	void PlayPcmChunk(ReadOnlySpan<byte> pcm24k);
	void FlushPcm();
	void Stop();
}

public interface IVoiceGateway
{
	Task<TalkConfig> ConfigAsync(string profile, CancellationToken ct = default);
	Task<string> TranscribeAsync(byte[] audio, string mime, string profile, CancellationToken ct = default);
	Task<SpeechClip> SpeakAsync(string text, string voice, string profile, CancellationToken ct = default);
	Task<LiveVoiceStatus> LiveStatusAsync(string profile, CancellationToken ct = default);
	Task<VoiceLease> LiveSessionAsync(string profile, string voice, CancellationToken ct = default);
	Task<GrokLiveStatus> GrokStatusAsync(string profile, CancellationToken ct = default);
	Task<GrokLiveSession> GrokSessionAsync(string profile, string voice, CancellationToken ct = default);
}
