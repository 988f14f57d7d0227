using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using Taltedex.Core.Settings;
using Taltedex.Core.Transcripts;

namespace Taltedex.Core.Voice;

/// <summary>
/// The client's memo surface, toolkit-free: a thin adapter from toolkit button events onto
/// <see cref="MemoSession"/>, the capture link, the draft store and the notices.
/// </summary>
public sealed class MemoController : IDisposable
{
	public const string NoticesChangedName = "hq.memo.notices.changed";
	public const string SendOnReleaseKey = "hq.voice.sendOnRelease";

	/// <summary>The most level samples kept for the bar.</summary>
	public const int LevelWindow = 600;

	private readonly MemoCaptureLink _link;
	private readonly MemoSession _session;
	private readonly IMemoCapturing _capture;
	private readonly MemoAccountStores _stores;
	private readonly IPreferences _prefs;
	private readonly MemoPlayer? _player;
	private readonly Func<double> _nowMs;

	private MemoGestureState _last = MemoGestureState.Idle;
	private int _levelSamples;
	private MemoGestureState _previous = MemoGestureState.Idle;
	/// <summary>
	/// The phase that is drawn: an ending gesture keeps showing the phase it ended from.
	/// </summary>
	public MemoPhase ShownPhase { get; private set; } = MemoPhase.Idle;
	private readonly Dictionary<string, MemoNotice> _notices = new();
	private bool _keyboardWasUp;
	private readonly List<double> _levels = [];
	private string? _reviewHeard;
	private MemoTarget? _endingTarget;

	public MemoController(
		IMemoCapturing capture,
		MemoAccountStores stores,
		IPreferences prefs,
		MemoPlayer? player = null,
		Func<double>? nowMs = null)
	{
		_capture = capture;
		_stores = stores;
		_prefs = prefs;
		_player = player;
		// The default clock turns stopwatch ticks into milliseconds. For example, 25,000,000 ticks
		// at a frequency of 10,000,000 a second give 2500 ms. Any clock passed in must also count
		// milliseconds, since the link and the level timing share it.
		_nowMs = nowMs ?? (() => Stopwatch.GetTimestamp() * 1000.0 / Stopwatch.Frequency);
		_link = new MemoCaptureLink(capture, _nowMs);
		_session = new MemoSession(
			new Recorder(this),
			() => SendOnRelease,
			Run,
			(seconds, recording, answer) => ConfirmDelete(seconds, recording, answer));
		_link.Attach(_session);
		_session.Changed += Changed;
		_link.Saved += Saved;
		_link.SaveFailed += SaveFailed;
		_link.Stopped += Stopped;
		_link.LevelChanged += LevelChanged;
		// This is a static event. Dispose must unsubscribe, or the controller stays referenced and
		// keeps posting notices after it is gone.
		MemoSessionNotice.Posted += SessionNotice;
	}

	public void Dispose()
	{
		MemoSessionNotice.Posted -= SessionNotice;
	}

	public event Action<string>? NoticesChanged;

	/// <summary>Haptic feedback for the toolkit to play.</summary>
	public event Action<MemoFeel>? Feel;

	public MemoGestureState State => _session.State;
	public MemoTarget? Target { get; private set; }
	public string Words { get; private set; } = "";
	public string? TakeId => _link.TakeId;
	/// <summary>What the ring reads as full: <see cref="LevelWindow"/> until the capture reports a limit.</summary>
	public double Limit => _link.Limit > 0 ? _link.Limit : LevelWindow;

	/// <summary>The finished memo waiting for a decision under review.</summary>
	public MemoFile? File { get; private set; }

	public double Level { get; private set; }

	/// <summary>Past levels in record time, ten a second.</summary>
	public IReadOnlyList<double> Levels => _levels;
	/// <summary>The monotonic clock, in milliseconds.</summary>
	public double Now => _nowMs();

	public bool SendOnRelease => VoicePrefs.SendOnRelease(_prefs);

	/// <summary>Whether this chat is where the gesture began, by reference.</summary>
	public bool IsTarget(IMemoChatHost? host) => ReferenceEquals(Target?.Host, host);

	/// <summary>Whether a memo owns this surface right now.</summary>
	public bool IsActive(IMemoChatHost host) => State.Phase != MemoPhase.Idle && IsTarget(host);

	/// <summary>
	/// The record button takes a touch. While a gesture is already running, a touch only
	/// ends it when the chat it began in is no longer on screen.
	/// </summary>
	public void MemoDown(MemoTarget target, double width, bool a11y = false, bool keyboardUp = false)
	{
		// While a gesture runs, a touch never starts another one. It only sends Leave when the
		// gesture is not already ending and its chat is off screen; a missing host counts as off
		// screen.
		if (State.Phase != MemoPhase.Idle)
		{
			if (State.Phase != MemoPhase.Ending && !(Target?.Host?.IsOnScreen ?? false))
			{
				Input(new MemoInput.Leave());
			}
			return;
		}
		// Per-gesture state is reset before Input, because starting the session reaches
		// Recorder.Begin, which reads Target for the account key.
		Target = target;
		File = null;
		Words = "";
		_reviewHeard = null;
		_levels.Clear();
		_levelSamples = 0;
		Level = 0;
		_keyboardWasUp = keyboardUp;
		Input(a11y ? new MemoInput.A11yOpen(Now) : new MemoInput.Down(Now, width));
	}

	/// <summary>Every public event in one function.</summary>
	public void Input(MemoInput input)
	{
		// The state is taken before the input so ButtonHaptic can tell whether the phase actually
		// moved.
		var before = State;
		_session.Input(input);
		ButtonHaptic(input, before, State);
	}

	/// <summary>
	/// Haptic for a button that changed the phase: light for a stop, rigid for a delete.
	/// </summary>
	private void ButtonHaptic(MemoInput input, MemoGestureState before, MemoGestureState after)
	{
		// An input the machine refused changes no phase, so it gives no feel.
		if (after.Phase == before.Phase)
		{
			return;
		}
		switch (input)
		{
			case MemoInput.Stop:
				Feel?.Invoke(MemoFeel.Light);
			break;
			case MemoInput.Delete or MemoInput.DeleteConfirmed:
				Feel?.Invoke(MemoFeel.Rigid);
			break;
		}
	}

	// MARK: - the machine's state

	private void Changed(MemoGestureState next)
	{
		// _previous is the state Lesson judges an ended gesture by.
		var previous = _last;
		_previous = previous;
		_last = next;
		var before = ShownPhase;
		// Ending keeps what is drawn.
		if (next.Phase != MemoPhase.Ending)
		{
			ShownPhase = next.Phase;
		}
		// Settle runs only on a move into Idle, not on each report while already idle.
		if (next.Phase == MemoPhase.Idle && previous.Phase != MemoPhase.Idle)
		{
			Settle();
		}
		// A change of phase, or of drawn phase, redraws everything; any other report only updates
		// the level.
		if (next.Phase != previous.Phase || ShownPhase != before)
		{
			Target?.Host?.MemoStateChanged();
		}
		else
		{
			Target?.Host?.MemoLevelChanged();
		}
	}

	/// <summary>Back at rest.</summary>
	private void Settle()
	{
		_levels.Clear();
		_levelSamples = 0;
		Level = 0;
		DropWords();
	}

	/// <summary>
	/// The live chat session's scope wins over the scope stored on the target.
	/// </summary>
	private static string Scope(MemoTarget target) => target.Session?.MemoScope ?? target.Scope;

	/// <summary>Carries out an effect the machine asked for.</summary>
	private void Run(MemoEffect effect)
	{
		var target = Target;
		switch (effect)
		{
			case MemoEffect.SendReviewed:
				if (File is { } memo && target is not null)
				{
					DeliverOrKeep(memo, target);
				}
				File = null;
				_reviewHeard = null;
				target?.Host?.MemoStateChanged();
			break;
			case MemoEffect.DiscardReviewed:
				_reviewHeard = null;
				if (File is { } discarded)
				{
					// Playback of the discarded file is stopped before the file is removed.
					if (_player?.IsCurrent(discarded.Path) ?? false)
					{
						_player.Stop();
					}
					_stores.Paths.Remove(discarded.Path);
				}
				File = null;
				target?.Host?.MemoStateChanged();
			break;
			case MemoEffect.DraftReviewed:
				if (File is { } saved && target is not null)
				{
					DeliverDraft(saved, target);
				}
				File = null;
			break;
			case MemoEffect.Tip tip:
				target?.Host?.MemoShowTip(tip.Value);
			break;
			case MemoEffect.Failed failed:
				if (target is not null)
				{
					Announce(MemoNotice.Failure(failed.Code, failed.Message), Scope(target));
				}
			break;
			case MemoEffect.Haptic haptic:
				// Only an armed cancel feels rigid; every other haptic the machine asks for feels
				// light.
				Feel?.Invoke(haptic.Value == MemoHaptic.CancelArmed ? MemoFeel.Rigid : MemoFeel.Light);
			break;
			case MemoEffect.FocusStatus:
				target?.Host?.MemoFocusStatus();
			break;
		}
	}

	/// <summary>Asks the chat to confirm a delete; with no chat the answer is no.</summary>
	private void ConfirmDelete(double seconds, bool recording, Action<bool> answer)
	{
		var host = Target?.Host;
		if (host is null)
		{
			answer(false);
			return;
		}
		host.MemoConfirmDelete(seconds, recording, yes =>
		{
			// DeleteKept matches no case in ButtonHaptic, so only a confirmed delete that changes
			// the phase is felt.
			var before = State;
			answer(yes);
			ButtonHaptic(yes ? new MemoInput.DeleteConfirmed() : (MemoInput)new MemoInput.DeleteKept(), before, State);
		});
	}

	// MARK: - the capture, translated

	/// <summary>What the pipeline produced: the file at rest.</summary>
	private void Saved(MemoEndAction action, MemoFile file)
	{
		// The target taken at End wins, because Target is replaced by the next MemoDown or cleared
		// by Reset before a save may arrive.
		var target = _endingTarget ?? Target;
		// The shape is remembered for every saved file, including reviews and saves with no
		// target.
		_stores.Shapes?.Remember(file.Path, file.Peaks, file.Seconds);
		// A review keeps the file for a later decision and needs no target.
		if (action == MemoEndAction.Review)
		{
			Words = file.Words ?? "";
			_reviewHeard = file.Words;
			File = file;
			return;
		}
		if (target is null)
		{
			return;
		}
		switch (action)
		{
			case MemoEndAction.Send:
				DeliverOrKeep(file, target);
			break;
			case MemoEndAction.Draft:
				DeliverDraft(file, target);
			break;
		}
	}

	/// <summary>A failed review says nothing; any other failed save is announced.</summary>
	private void SaveFailed(MemoEndAction action, string reason)
	{
		if (action == MemoEndAction.Review)
		{
			return;
		}
		var target = _endingTarget ?? Target;
		if (target is null)
		{
			return;
		}
		Announce(MemoNotice.CouldNotSave(reason), Scope(target));
	}

	/// <summary>A recording that stopped on its own: announced when it failed or became a draft.</summary>
	private void Stopped(MemoCaptureEvent.Stopped stopped)
	{
		var target = Target;
		if (target is null)
		{
			return;
		}
		switch (stopped.Disposition)
		{
			case MemoStopDisposition.Await:
				break;
			case MemoStopDisposition.Failed failed:
				DropWords();
				Announce(MemoNotice.StoppedUnsaved(stopped.Reason, stopped.Seconds, failed.Words), Scope(target));
				return;
			case MemoStopDisposition.Draft draft:
				_stores.Shapes?.Remember(draft.Memo.Path, draft.Memo.Peaks, draft.Memo.Seconds);
				DeliverDraft(draft.Memo, target);
				Announce(MemoNotice.StoppedAsDraft(stopped.Reason, stopped.Seconds), Scope(target));
				return;
		}
		DropWords();
	}

	/// <summary>
	/// The bar's amplitudes, in record time: ten samples a second, at most <see cref="LevelWindow"/> kept.
	/// </summary>
	private void LevelChanged(double level, double seconds)
	{
		Level = level;
		// Record time becomes a sample index at ten a second. For example, 2.37 s gives sample 23.
		// Moving from 20 to 23 adds three copies of the current level, and at most 64 are added
		// per report.
		var sample = (int)(seconds * 10);
		if (sample > _levelSamples)
		{
			_levels.AddRange(Enumerable.Repeat(level, Math.Min(sample - _levelSamples, 64)));
			_levelSamples = sample;
			// Only the newest LevelWindow samples are kept: 600 samples, or 60 s, with the oldest
			// dropped first.
			if (_levels.Count > LevelWindow)
			{
				_levels.RemoveRange(0, _levels.Count - LevelWindow);
			}
		}
		// The host hears of a level only when it falls in the same whole second as the state. For
		// example, 4.9 s against 4.2 s both floor to 4.
		if (Math.Floor(seconds) == Math.Floor(State.Seconds))
		{
			Target?.Host?.MemoLevelChanged();
		}
	}

	// MARK: - destinations

	private void DeliverOrKeep(MemoFile file, MemoTarget target)
	{
		var host = target.Host;
		// A memo is sent only when the chat can send and has a live session. Otherwise it becomes
		// a draft and a notice says so.
		if (host is { CanSendMemo: true, } && target.Session is not null)
		{
			host.MemoSend(file, _keyboardWasUp);
			return;
		}
		DeliverDraft(file, target);
		Announce(MemoNotice.SavedAsDraft(target.BotName, null), Scope(target));
	}

	/// <summary>Drafts belong to one account's store; for any other account the file is removed.</summary>
	private void DeliverDraft(MemoFile file, MemoTarget target)
	{
		// Drafts are written only when the loaded stores belong to the target's account. A file
		// for any other account is removed instead.
		if (_stores.Drafts is { } drafts && _stores.Key == target.AccountKey)
		{
			drafts.Set(file, Scope(target));
		}
		else
		{
			_stores.Paths.Remove(file.Path);
		}
	}

	// MARK: - the words

	private void DropWords()
	{
		if (Words.Length == 0)
		{
			return;
		}
		Words = "";
		Target?.Host?.MemoWordsChanged();
	}

	/// <summary>
	/// Edits the words of the memo under review. An empty field leaves the memo without a transcript.
	/// </summary>
	public void ReviseWords(string text)
	{
		if (State.Phase != MemoPhase.Review || File is not { } file)
		{
			return;
		}
		// The file gets the trimmed text, so a field of only spaces clears the transcript. Words
		// keeps the text as typed, so the field shows it unchanged.
		var revised = text.Trim();
		File = file with {Words = revised.Length == 0 ? null : revised};
		Words = text;
		Target?.Host?.MemoWordsChanged();
	}

	/// <summary>The transcript the analyzer returned for the memo under review.</summary>
	public string? ReviewHeard => _reviewHeard;

	/// <summary>
	/// What a gesture taught, for a send only: a hold finishes the hold tips, a tap lock shows the hold tip until it is done.
	/// </summary>
	private void Lesson(MemoEndAction action, MemoGestureState before)
	{
		// Only actions other than Review and Draft teach anything.
		if (action is MemoEndAction.Review or MemoEndAction.Draft)
		{
			return;
		}
		if (before.Phase == MemoPhase.Holding)
		{
			MemoTips.Finish(_prefs, MemoTip.HoldToRecord);
			MemoTips.Finish(_prefs, MemoTip.NowHold);
			Target?.Host?.MemoDismissTip();
		}
		else if (before.TapLocked && !MemoTips.IsDone(_prefs, MemoTip.HoldToRecord))
		{
			Target?.Host?.MemoShowTip(MemoTip.HoldToRecord);
		}
	}

	// MARK: - narration

	public MemoNotice? Notice(string scope) => _notices.GetValueOrDefault(scope);

	/// <summary>A notice posted by a chat session about a memo.</summary>
	private void SessionNotice(MemoSessionNoticeInfo info)
	{
		// A notice with no bot name falls back to a fixed name.
		var notice = info.Kind == MemoSessionNoticeKind.SavedAsDraft
			? MemoNotice.SavedAsDraft(info.Bot ?? "Taltedex", info.Detail)
			: MemoNotice.NoTranscript(info.Bot ?? "Taltedex", info.Detail);
		Announce(notice, info.Scope);
	}

	private void Announce(MemoNotice notice, string scope)
	{
		// Warnings and errors are felt before they are posted; other tones are silent.
		switch (notice.Tone)
		{
			case MemoNoticeTone.Warning:
				Feel?.Invoke(MemoFeel.Warning);
			break;
			case MemoNoticeTone.Error:
				Feel?.Invoke(MemoFeel.Error);
			break;
		}
		Post(notice, scope);
	}

	public void Post(MemoNotice notice, string scope)
	{
		// Each scope holds one notice, and a newer one replaces the older.
		_notices[scope] = notice;
		NoticesChanged?.Invoke(scope);
	}

	public void DismissNotice(string scope)
	{
		// Nothing is announced when the scope held no notice.
		if (!_notices.Remove(scope))
		{
			return;
		}
		NoticesChanged?.Invoke(scope);
	}

	/// <summary>The screen the gesture began on is leaving.</summary>
	public void ScreenLeft(IMemoChatHost host)
	{
		if (!IsTarget(host) || State.Phase == MemoPhase.Idle)
		{
			return;
		}
		Input(new MemoInput.Leave());
	}
	// MARK: - teardown

	public void Reset()
	{
		_link.Reset();
		DropWords();
		// A memo still under review is kept as a draft when there is a target. With no target, it
		// is removed. Any playback of it is stopped first.
		if (File is { } file)
		{
			if (_player?.IsCurrent(file.Path) ?? false)
			{
				_player.Stop();
			}
			if (Target is { } target)
			{
				DeliverDraft(file, target);
			}
			else
			{
				_stores.Paths.Remove(file.Path);
			}
		}
		File = null;
		_reviewHeard = null;
		// The host is read before Target is cleared, so the chat the gesture belonged to still
		// gets the final redraw.
		var host = Target?.Host;
		Target = null;
		// The session is reset directly rather than through Input, so the reset gives no button
		// haptic.
		_session.Input(new MemoInput.Reset());
		_last = _previous = MemoGestureState.Idle;
		ShownPhase = MemoPhase.Idle;
		// Settle runs here every time, because Changed only settles on a move into Idle.
		Settle();
		var cleared = _notices.Keys.ToList();
		_notices.Clear();
		foreach (var scope in cleared)
		{
			NoticesChanged?.Invoke(scope);
		}
		host?.MemoStateChanged();
	}

	/// <summary>The gesture's view of the capture.</summary>
	private sealed class Recorder : IMemoRecorder
	{
		private readonly MemoController _owner;
		public Recorder(MemoController owner) => _owner = owner;

		public void Begin()
		{
			_owner._player?.Stop();
			// The capture's account key comes from the target before the link begins, so the
			// recording lands in that account's folder.
			_owner._capture.AccountKey = _owner.Target?.AccountKey;
			_owner._link.Begin();
		}

		public void End(MemoEndAction action)
		{
			_owner.Lesson(action, _owner._previous);
			// The ending target is fixed before link.End, because the save it triggers is routed
			// by this value.
			_owner._endingTarget = _owner.Target;
			_owner._link.End(action);
		}
	}
}
