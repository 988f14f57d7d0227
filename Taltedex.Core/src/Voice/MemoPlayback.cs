using System.Globalization;
using Taltedex.Core.Composer;

namespace Taltedex.Core.Voice;

public static class MemoLoadFailures
{
	/// <summary>One process-wide route-sized cache owned by the Memo domain:
	/// MemoPlayer.MarkFailed records a permanent failure here on every surface.
	/// Atomic under the shared collection lock so two paths must not corrupt it.</summary>
	private static readonly HashSet<string> Paths = [];
	/// <summary>
	/// Each call locks the set itself. Insert and Remove report whether the set changed, and
	/// ForgetFailure relies on that to post only on a real removal.
	/// </summary>
	public static bool Contains(string path) { lock (Paths) { return Paths.Contains(path); } }
	public static bool Insert(string path) { lock (Paths) { return Paths.Add(path); } }
	public static bool Remove(string path) { lock (Paths) { return Paths.Remove(path); } }
}

public static class MemoResolve
{
	/// <summary>The editor's reference: a local film, answered at once.</summary>
	public static Func<Task<string>> LocalFile(string path) =>
		() => File.Exists(path)
			? Task.FromResult(path)
			: Task.FromException<string>(new Net.GatewayException("http", "HTTP 404",
				404, "missing"));

	/// <summary>The list's reference. Through the account's own cache, so the
	/// software's settings bound the disk and the cache stops a repeated
	/// listen. No session is a practical disabled state, not a work failure
	/// or a transport error: the three consumers must refuse browse, pull and
	/// direct play as unavailable without poisoning durable retry state.</summary>
	public static Func<Task<string>> Through(MemoAccountStores stores, string path,
		string profile, IMemoGateway? client, MemoPlayer player) =>
		async () =>
		{
			// This check and the missing-gateway one sit outside the try, so a signed-out or
			// gateway-less state is never recorded as a failed path.
			if (stores.Cache is not { } cache)
				throw new Net.GatewayException("http", "HTTP 401", 401, "signed out");
			// A load already on disk, settled or open: no gateway consulted.
			if (cache.Local(path) is { } local)
				return local;
			// A live gateway is needed only for an actual fetch.
			if (client is null)
				throw new Net.GatewayException("http", "HTTP 503", 503, "no gateway");
			// Only a GatewayException from the fetch marks the path failed; the stale-cache cancel
			// passes through unrecorded.
			try
			{
				var fetched = await cache.FetchAsync(path, profile, client);
				// The account's cache changed while fetching: the answer is stale.
				if (!ReferenceEquals(stores.Cache, cache))
					throw new OperationCanceledException();
				return fetched;
			}
			catch (Net.GatewayException)
			{
				player.MarkFailed(path); // held for the life of the process
				throw;
			}
		};
}

/// <summary>
/// One track at a time, driven from one synchronization context; every async continuation rechecks
/// Path and _startGeneration before touching state.
/// </summary>
public sealed class MemoPlayer
{
	/// <summary>The one recording per surface; the Mac shows it on its
	/// device curtain too; a second host snapshots it through the same
	/// Changed notifications.</summary>
	public const string DidChangeName = "hq.memo.player.changed";
	public const string PathKey = "path";

	/// <summary>The persisted speed; the wire name and the value both
	/// match the Mac. invariant and round-trip ("R") for the exact values.</summary>
	public const string SpeedKey = "hq.voice.memoSpeed";

	/// <summary>The speeds in bar order, the buttons floor.</summary>
	public static readonly IReadOnlyList<double> Speeds = [1.0, 1.5, 2.0];

	private readonly IMemoAudioOutput _output;
	private readonly IMemoAudioSession _session;
	private readonly IMemoSystemEvents _events;
	private readonly IKeyValueStore _defaults;
	private readonly SynchronizationContext _context;
	private IMemoAudioTrack? _player;
	private double _pausedAt; // mirrors _player
	private CancellationTokenSource? _loadTask;
	private int _startGeneration; // invalidates an activation from a stopped start
	private bool _observing;
	private readonly HashSet<string> _failed = [];

	public MemoPlayer(IMemoAudioOutput output, IMemoAudioSession session,
		IMemoSystemEvents events, IKeyValueStore defaults,
		SynchronizationContext? context = null)
	{
		_output = output;
		_session = session;
		_events = events;
		_defaults = defaults;
		// Construction fails without a context, since track and system callbacks are marshalled
		// through it.
		_context = context ?? SynchronizationContext.Current
			?? throw new InvalidOperationException(
				"MemoPlayer is one-thread: build it on the UI thread or pass its context.");
	}

	/// <summary>Raised on any state change except a pure time tick; carries the
	/// path the change concerns. A host maps it to its own changed
	/// notification.</summary>
	public event Action<string?>? Changed;

	/// <summary>The recording the player holds; null when idle.</summary>
	public string? Path { get; private set; }

	public MemoPlayState State { get; private set; }

	/// <summary>The length of the loaded film; 0 when none is.</summary>
	public double Duration { get; private set; }

	/// <summary>The recordings known to have failed, so a dead cached file is
	/// not retried on every list reapply.</summary>
	public IReadOnlySet<string> Failed => _failed;

	/// <summary>
	/// The getter yields 1 unless the stored text parses to exactly one of Speeds; "R" makes a
	/// written 1.5 read back as 1.5.
	/// </summary>
	public double Speed
	{
		// 0 covers unset and unparseable: the Mac's double(forKey) reads
		// the same way, so the wire name cannot mean different values.
		get => double.TryParse(_defaults.Get(SpeedKey),
			NumberStyles.Float, CultureInfo.InvariantCulture, out var n) &&
			Speeds.Contains(n) ? n : 1;
		set
		{
			_defaults.Set(SpeedKey, value.ToString("R", CultureInfo.InvariantCulture));
			if (_player is not null) _player.Rate = (float)value;
			Post(Path); // a global refresh: every ghost's label
		}
	}

	/// <summary>Steps 1 to 1.5 to 2 and around again. A speed outside the
	/// ladder counts as the first step, so the next one after it is 1.5.
	/// A future surface (phone, tablet) relies on this, not on its own
	/// arm order.</summary>
	public void CycleSpeed()
	{
		// IndexOf returns -1 off the ladder, which Math.Max turns into slot 0; from 2.0, (2 + 1) %
		// 3 = 0 wraps back to 1.0.
		var at = Math.Max(0, IndexOf(Speed));
		Speed = Speeds[(at + 1) % Speeds.Count];
	}

	/// <summary>The ladder slot of a speed, or -1.</summary>
	private static int IndexOf(double speed)
	{
		for (var i = 0; i < Speeds.Count; i++)
			if (Speeds[i] == speed) return i;
		return -1;
	}

	public bool IsCurrent(string path) => Path == path;
	/// <summary>The elapsed time: the film's, or the pause's fallback; not
	/// a position when another recording holds the player.</summary>
	public double CurrentTime(string path) =>
		Path == path ? _player?.CurrentTime ?? _pausedAt : 0;

	public MemoPlayState StateOf(string path) => Path == path ? State : MemoPlayState.Idle;

	/// <summary>Starts <paramref name="path"/> from wherever it was left, or takes
	/// over from another recording: both rides, and the session on the change of
	/// state alone. The load is the Mac's sessionAudioLoadState shape: a local
	/// file is a successful answer like a fetched one, the resolve is the one
	/// place a failure is a failure, and the spawn can outlive the surface the
	/// trial keeps live, which is why a reply for a recording the player no
	/// longer points at is dropped as it lands.</summary>
	public void Play(string path, Func<Task<string>> resolve, double? fraction = null)
	{
		InstallObservers();
		// The same path with a held track resumes in place, seeking first when a fraction is
		// given, with no reload.
		if (Path == path && _player is { } held)
		{
			if (fraction is { } f) held.CurrentTime = Clamp(f) * held.Duration;
			Start(held);
			return;
		}
		// Teardown cancels any earlier load and bumps the generation before Path moves, so older
		// replies find a mismatch and drop out.
		Teardown(release: true);
		Path = path;
		// A replay clears only this player's failure mark; the process-wide set keeps the path
		// until ForgetFailure.
		_failed.Remove(path);
		State = MemoPlayState.Loading;
		Post(path);
		var cancelled = new CancellationTokenSource();
		_loadTask = cancelled;
		_ = Load(path, resolve, fraction, cancelled.Token);
	}

	private async Task Load(string path, Func<Task<string>> resolve, double? fraction,
		CancellationToken cancelled)
	{
		try
		{
			var file = await resolve();
			// Checked after every await: another Play or a Stop may have run on the context
			// meanwhile.
			if (Path != path || cancelled.IsCancellationRequested) return;
			// Captured before the open, so a Stop or restart during OpenAsync leaves the opened
			// track unattached.
			var generation = _startGeneration;
			var player = await _output.OpenAsync(file);
			if (Path != path || _startGeneration != generation || cancelled.IsCancellationRequested)
				return;
			// Handlers are attached only once the track is known to be current.
			player.Finished += OnFinished;
			player.DecodeError += OnDecodeError;
			_player = player;
			Duration = player.Duration;
			if (fraction is { } f) player.CurrentTime = Clamp(f) * player.Duration;
			Start(player);
		}
		catch (Exception e)
		{
			// A cancel, including the stale-cache one from MemoResolve, is a supersession, not a
			// failure.
			if (Path != path || e is OperationCanceledException) return; // superseded
			// A failure is recorded in both sets, the player emptied, and the old path posted so
			// its bar can show the failure.
			_failed.Add(path);
			MemoLoadFailures.Insert(path);
			Teardown(release: true);
			Path = null;
			Post(path);
		}
	}

	private void Start(IMemoAudioTrack player)
	{
		// Bumping here strands any Activate still waiting from an earlier start.
		_startGeneration++;
		var generation = _startGeneration;
		// The Mac assigns this per start, not at player construction, so tests
		// can exercise the no-preemption release path.
		_session.PlaybackPreempted = Pause;
		State = MemoPlayState.Playing;
		Post(Path);
		// State is already Playing while the session is acquired; a failure there falls back
		// through StartFailed.
		_ = Activate(player, generation);
	}

	private async Task Activate(IMemoAudioTrack player, int generation)
	{
		var ready = true;
		try { await _session.AcquireAsync(); }
		catch (Exception) { ready = false; } // interruption owned by the player
		if (_startGeneration != generation || State != MemoPlayState.Playing ||
			_player != player)
		{
			// A stale acquire that did succeed is handed back, since its release already ran.
			if (ready) _session.Release();
			return;
		}
		// Rate before the start, so the first instant is not at 1x then at speed.
		player.Rate = (float)Speed;
		// A false from Play counts as a failed start, the same as a session that could not be
		// acquired.
		if (!ready || !player.Play()) StartFailed();
	}

	private void StartFailed()
	{
		// Nothing is loaded, so there is nothing to mark.
		if (Path is not string path) return;
		_failed.Add(path);
		MemoLoadFailures.Insert(path);
		Teardown(release: true);
		Path = null;
		Post(path);
	}

	/// <summary>Pauses whatever is loaded (film or decoder task); safe otherwise.</summary>
	public void Pause()
	{
		// Pause while Loading cancels the load; while Paused or Idle it does nothing.
		if (_player is not { } player || State != MemoPlayState.Playing)
		{
			if (State == MemoPlayState.Loading) Stop(); // a click on the wait waits no longer
			return;
		}
		player.Pause();
		// Read after the pause so CurrentTime has a fallback if the track goes.
		_pausedAt = player.CurrentTime;
		State = MemoPlayState.Paused;
		_session.Release();
		Post(Path);
	}

	/// <summary>The one click on a bar: start or pause this recording, blind
	/// to the other (another recording simply takes the player).</summary>
	public void Toggle(string path, Func<Task<string>> resolve)
	{
		if (Path == path && State == MemoPlayState.Playing) Pause();
		else Play(path, resolve);
	}

	/// <summary>Seeks to a fraction of the film; plays only that recording, the
	/// known one without an async trip (the editor's curtain zone).</summary>
	public void Seek(string path, double fraction, Func<Task<string>> resolve)
	{
		// A seek on the held track keeps its state: a paused note stays paused at the new spot.
		if (Path == path && _player is { } player)
		{
			// The fraction, not the second count times itself: on a length edit the
			// elapsed must keep the very spot the cursor names.
			player.CurrentTime = Clamp(fraction) * player.Duration;
			_pausedAt = player.CurrentTime;
			Post(path);
		}
		else
			Play(path, resolve, fraction);
	}

	/// <summary>Stops outright, and forgets the player: the end of use.</summary>
	public void Stop()
	{
		var previous = Path;
		Teardown(release: true);
		Path = null;
		// No notice when nothing was loaded.
		if (previous is not null) Post(previous);
	}

	public void ForgetFailure(string path)
	{
		_failed.Remove(path);
		if (MemoLoadFailures.Remove(path)) Post(path);
	}

	/// <summary>Adds a path to the permanent unavailable set this player and a
	/// direct play route share: the Mac's MarkLoadFailure, and the listed
	/// film's read shares it, so a file the play decoder cannot read has its
	/// long note written back to the list once, not once per consumer.</summary>
	public void MarkFailed(string path)
	{
		// The shared set is updated even when this player already knew the path; the post fires
		// only on a new local mark.
		MemoLoadFailures.Insert(path);
		if (!_failed.Add(path)) return;
		Post(path);
	}

	private void Teardown(bool release)
	{
		// The bump invalidates a pending open in Load and a pending Activate alike.
		_startGeneration++;
		_loadTask?.Cancel();
		_loadTask = null;
		if (_player is { } player)
		{
			player.Finished -= OnFinished; // off before the film goes
			player.DecodeError -= OnDecodeError;
			player.Stop();
		}
		_player = null;
		_pausedAt = 0;
		Duration = 0;
		State = MemoPlayState.Idle;
		if (release) _session.Release();
	}

	/// <summary>
	/// Track events may arrive off the context; the reference check drops late events from a track
	/// already torn down. The success flag is ignored.
	/// </summary>
	void OnFinished(IMemoAudioTrack track, bool successfully) =>
		_context.Post(_ =>
		{
			if (ReferenceEquals(track, _player)) Ended();
		}, null);

	void OnDecodeError(IMemoAudioTrack track) =>
		_context.Post(_ =>
		{
			if (ReferenceEquals(track, _player)) StartFailed();
		}, null);

	private void Ended()
	{
		// An end that arrives after a pause or stop changes nothing.
		if (State != MemoPlayState.Playing) return;
		if (_player is not null) _player.CurrentTime = 0; // ended: the next play is the full take
		_pausedAt = 0;
		State = MemoPlayState.Paused;
		_session.Release();
		Post(Path);
	}

	/// <summary>Subscribed on the first start, handlers that do nothing while
	/// the player is idle: an installation matters only while there is a
	/// player.</summary>
	private void InstallObservers()
	{
		// Subscribed once per player and never removed.
		if (_observing) return;
		_observing = true;
		_events.Raised += e => _context.Post(_ => OnSystem(e), null);
	}

	private void OnSystem(MemoSystemEvent e)
	{
		switch (e)
		{
			case MemoSystemEvent.InterruptionBegan:
				Pause();
				break;
			case MemoSystemEvent.InterruptionEnded:
			case MemoSystemEvent.RouteChanged:
				// Nothing resumes on its own.
				break;
			case MemoSystemEvent.OldDeviceUnavailable:
				// The route died.
				Pause();
				break;
			case MemoSystemEvent.MediaServicesReset:
				// The session is reset before Stop releases it.
				_session.Reset();
				Stop();
				break;
			case MemoSystemEvent.EnteredBackground:
				Pause();
				break;
		}
	}

	/// <summary>The curtain's refresh tick: the bar rides the player without
	/// its own timer, a tick while paused paints nothing.</summary>
	private void Post(string? path) => Changed?.Invoke(path);

	/// <summary>
	/// Pins a fraction into 0..1: 1.3 gives 1 and -0.2 gives 0.
	/// </summary>
	private static double Clamp(double fraction) => Math.Max(0, Math.Min(1, fraction));
}
