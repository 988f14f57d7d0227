/*
 * Enumerations for dictation, talk mode, live voice engines, read-aloud and memo recording and
 * playback, plus two silence thresholds in seconds. An enum's default value is its first member,
 * so an unset TalkStatus reads Idle and an unset TalkEngine reads Classic. Reordering members
 * changes their numeric values.
 */
namespace Taltedex.Core.Voice;

/// <summary>
/// PermissionDenied is zero here and in TalkCaptureError, but position one is Busy here and
/// DeviceUnavailable there, so the two enums do not convert by number.
/// </summary>
public enum DictationCaptureError { PermissionDenied, Busy, Failed, Empty, Limit }

public enum DictationPhase { Idle, Starting, Recording, Transcribing }

public enum EndpointResult { Listening, Speaking, Ended, TimedOut, TooShort }

public enum GatewayWordsStop { Done, Cancel, Silence, Error }

public enum GrokAction { None, AskAgent, StopConversation }

public enum GrokLiveStage { Connecting, Ready, Listening, Thinking, Delegating, Speaking, Reconnecting, Closed }

public enum LeaseKind { Live, Grok }

public enum LiveWordsReadiness { Unavailable, NeedsDownload, Ready }

public enum LiveWordsSource { None, Device, Gateway }

public enum MemoEndAction { Cancel, Review, Send, Draft }

public enum MemoFeel { Light, Rigid, Warning, Error }

public enum MemoFinish { Await, Draft, Discard }

public enum MemoHaptic { Recording, Lock, CancelArmed }

public enum MemoMicPermission { Undetermined, Denied, Granted }

public enum MemoNoticeAction { OpenSettings, Retry, RetryTalk, VoiceSettings, RetryDictation }

public enum MemoNoticeTone { Warning, Error, Info }

public enum MemoPhase { Idle, Pressing, Holding, Locked, Ending, Review }

public enum MemoPlayState { Idle, Loading, Playing, Paused }

// MemoSaidKind stands in MemoSaid.cs; the identical repeat that stood here is left out (VoiceEnums.2.cs).

public enum MemoSessionNoticeKind { NoTranscript, SavedAsDraft }

public enum MemoStopReason { Interrupted, RouteLost, Reset, Background, Error, Limit, Cancel }

public enum MemoSystemEvent { InterruptionBegan, InterruptionEnded, OldDeviceUnavailable, RouteChanged, MediaServicesReset, EnteredBackground }

public enum MemoTip { NowHold, HoldToRecord, Talk }

// MemoTranscriptKind stands in MemoTranscript.cs; the identical repeat that stood here is left out (VoiceEnums.2.cs).

/// <summary>
/// Same three names in the same order as ReadAloudPhase, so each pair shares a numeric value.
/// </summary>
public enum ReadAloudButton { Idle, Preparing, Speaking }

public enum ReadAloudPhase { Idle, Preparing, Speaking }

public enum SilenceSignal { None, Hint, Pause }

public enum TalkCaptureError { PermissionDenied, DeviceUnavailable, Busy, Failed, MeterStalled }

public enum TalkDockCenter { None, SendNow, Interrupt, Stop, Unmute }

public enum TalkDockPhase { None, Live, Notice }

public enum TalkDockVisual { Bars, Dots, Spinner, Muted }

public enum TalkEnd { User, SpokenStop, TypedStop, ChatLeft, Error, SignedOut, AccountSwitch, Replaced }

public enum TalkEngine { Classic, GptLive, GrokLive }

public enum TalkHaptic { None, Started, Listening, Sent, Muted, Paused, Ended, Error }

public enum TalkNoticeAction { None, OpenSettings, Retry, Resume, VoiceSettings, SwitchToClassic, Dismiss }

public enum TalkNoticeKind
{
	MicDenied, MicFailed, SttOff, TtsOff, Offline, TranscribeFailed, SpeechFailed, LiveFailed,
	LiveFallback, MeterLost, SilencePaused, Interrupted, RouteLost, SessionEnded, Busy, Generic
}

public enum TalkPauseCause { Silence, Interrupted, RouteLost, OtherAudio, Background, Question, Approval, User, LostSpeech, Disconnected, StrandedFinalize, StrandedPartial }

public enum TalkRouteKind { Default, Speaker, Headphones, Bluetooth, Usb }

/// <summary>
/// PauseAfterSeconds is four times HintAfterSeconds, 120 against 30, so when both are measured from
/// one start the hint mark is passed 90 seconds earlier.
/// </summary>
public static class TalkSilence
{
	public const double HintAfterSeconds = 30d;
	public const double PauseAfterSeconds = 120d;
}

public enum TalkSpeechOutcome { Completed, Cancelled, Failed }

public enum TalkStatus { Idle, Starting, Listening, Transcribing, Thinking, Waiting, Speaking, Muted, Paused, Stopped, SettlingTurn }

public enum VoiceFailureKind
{
	MicDenied, MicBusy, MicFailed, Offline, Timeout, ServerError, BadAudio,
	SttOff, TtsOff, LiveOff, SessionEnded, Cancelled, Unknown
}
