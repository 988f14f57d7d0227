/*
 * Seams for voice memos: microphone input creates takes that record to a file, decoders and audio
 * outputs open files for reading and playback, and an audio session is acquired, released and
 * reset. IMemoCapturing begins a take and ends it by id with an end action, returning a MemoFile,
 * while the chat host and gateway interfaces take sends, state updates and REST calls.
 */
namespace Taltedex.Core.Voice;

public interface IMemoAudioDecoder
{
	IMemoAudioSource Open(string file);
}

public interface IMemoAudioFormat
{
	string Mime { get; }
	string Extension { get; }
}

public interface IMemoAudioInput
{
	MemoMicPermission Permission { get; }
	Task<bool> RequestPermissionAsync();
	IMemoAudioTake Create(string file);
}

public interface IMemoAudioOutput
{
	Task<IMemoAudioTrack> OpenAsync(string file);
}

public interface IMemoAudioSession
{
	/// <summary>
	/// A settable property rather than an event, so assigning replaces any earlier handler instead
	/// of adding one.
	/// </summary>
	Action PlaybackPreempted { get; set; }
	Task AcquireAsync();
	void Release();
	void Reset();
}

public interface IMemoAudioSource : IDisposable
{
	long Length { get; }
	double SampleRate { get; }
	int Channels { get; }
	int Read(float[][] buffer, int frames);
}

public interface IMemoAudioTake
{
	bool Record(double seconds);
	bool Prepare();
	float AveragePower();
	void Stop();
	/// <summary>
	/// Handlers receive the take itself, so one handler can tell several takes apart.
	/// </summary>
	event Action<IMemoAudioTake, bool> Finished;
	event Action<IMemoAudioTake> EncodeError;
}

public interface IMemoAudioTrack
{
	double Duration { get; }
	double CurrentTime { get; set; }
	double Rate { get; set; }
	bool Play();
	void Pause();
	void Stop();
	event Action<IMemoAudioTrack, bool> Finished;
	event Action<IMemoAudioTrack> DecodeError;
}

public interface IMemoCapturing
{
	/// <summary>
	/// As with PlaybackPreempted, each assignment replaces the previous callback.
	/// </summary>
	Action<MemoCaptureEvent> OnEvent { get; set; }
	string AccountKey { get; set; }
	bool IsRecording { get; }
	double? StartLatencyMs { get; }
	Task<MemoTakeStart> BeginAsync();
	Task<MemoFile> EndAsync(string id, MemoEndAction action);
	void NativeStop(MemoStopReason reason);
}

public interface IMemoChatHost
{
	bool IsOnScreen { get; }
	bool CanSendMemo { get; }
	void MemoSend(MemoFile file, bool keyboardWasUp);
	void MemoStateChanged();
	void MemoLevelChanged();
	void MemoWordsChanged();
	void MemoFocusStatus();
	/// <summary>
	/// The answer comes back through the callback, so the host can reply after this method has
	/// returned.
	/// </summary>
	void MemoConfirmDelete(double seconds, bool recording, Action<bool> answer);
	void MemoShowTip(MemoTip tip);
	void MemoDismissTip();
}

public interface IMemoChatSession
{
	string MemoScope { get; }
}

public interface IMemoFolderGuard
{
	void Protect(string folder);
}

public interface IMemoGateway
{
	string AccountId { get; }
	Task<byte[]> RestAsync(string method, string path, IReadOnlyList<KeyValuePair<string, string>> query, byte[] body, CancellationToken ct);
	Task<byte[]> ConfigDataAsync(IReadOnlyList<KeyValuePair<string, string>> query, TimeSpan maxAge, CancellationToken ct);
}

public interface IMemoRecorder
{
	void Begin();
	void End(MemoEndAction action);
}

public interface IMemoSystemEvents
{
	event Action<MemoSystemEvent> Raised;
}

/// <summary>
/// Inherits IMemoGateway, so an implementation must also supply AccountId, RestAsync and
/// ConfigDataAsync.
/// </summary>
public interface IMemoTransfers : IMemoGateway
{
	Task<byte[]> TransferAsync(string method, string path, IReadOnlyList<KeyValuePair<string, string>> query, byte[] body, string contentType, double timeoutSeconds, CancellationToken ct);
}
