/*
 * Runs one screen session over a socket through three background tasks that Start launches: a send
 * loop, a receive loop and a watchdog. The tasks hold the stream only through a weak reference, so
 * an unreferenced stream can be finalized, and its finalizer tears the session down. Received
 * binary frames go through an RFB parser. Decoded sizes and images reach the callbacks through the
 * onMain dispatcher, and each frame that completes an update queues a new update request. Outgoing
 * bytes pass through a single-reader channel that the send loop drains, including drain markers
 * and the close request. State shared between tasks lives in Shared under _gate, and Shared.Close
 * issues the socket close only once, whether Stop, the send loop or Finish calls it.
 */
using System.Diagnostics;
using System.Threading.Channels;

namespace Taltedex.Core.Screen;

public sealed class ScreenStream {
	public const string LogCategory = "screen";
	public static readonly TimeSpan PingTimeout = TimeSpan.FromSeconds(10);
	/// <summary>
	/// Caps how long Stop and DrainBeforeHandBack wait for queued writes before the close is
	/// forced.
	/// </summary>
	public static readonly TimeSpan StopCut = TimeSpan.FromMilliseconds(250);
	public static readonly TimeSpan WatchdogTick = TimeSpan.FromMilliseconds(250);
	/// <summary>
	/// Caps the decode-time samples kept for the percentile figures in Pacing.
	/// </summary>
	public const int SampleCount = 120;
	private readonly object _gate = new();
	/// <summary>
	/// SingleReader holds because SendLoop is the only reader.
	/// </summary>
	private readonly Channel<Out> _outbox = Channel.CreateUnbounded<Out>(
		new UnboundedChannelOptions { SingleReader = true });
	private readonly IScreenSocket _socket;
	private readonly Shared _shared;
	/// <summary>
	/// Seconds on one clock that drives every ScreenStuckRule timestamp; the default Uptime counts
	/// from the type's first use.
	/// </summary>
	private readonly Func<double> _now;
	private readonly TimeSpan _pingEvery;
	private readonly Action<int, int> _onReady;
	private readonly Action<byte[], int, int, int> _onFrame;
	private readonly Action<ScreenStreamEnd> _onEnd;
	/// <summary>
	/// Runs callbacks, and the default runs them inline, so callbacks then fire on the loop's own
	/// thread.
	/// </summary>
	private readonly Func<Action, Task> _onMain;
	private readonly Func<bool> _isMain;
	private readonly Action<string>? _note;
	/// <summary>
	/// Cancelling this ends all three loops.
	/// </summary>
	private readonly CancellationTokenSource _tasks = new();

	internal TimeProvider FlushClock { get; init; } = TimeProvider.System;

	/// <summary>
	/// Completes once the socket close is issued, with true only when the send loop issued it after
	/// the queued writes.
	/// </summary>
	internal Task WritesEnded => _shared.CloseIssued.Task;

	private static readonly long Uptime0 = Stopwatch.GetTimestamp();

	private static double Uptime() =>
		Stopwatch.GetElapsedTime(Uptime0).TotalSeconds;

	public ScreenStream(
		IScreenSocket socket,
		Action<int, int> onReady,
		Action<byte[], int, int, int> onFrame,
		Action<ScreenStreamEnd> onEnd,
		double stuckAfter = 8,
		double firstPictureWait = 20,
		TimeSpan? pingEvery = null,
		Func<double>? now = null,
		Func<Action, Task>? onMain = null,
		Func<bool>? isMain = null,
		Action<string>? note = null) {
		_socket = socket;
		_now = now ?? Uptime;
		_pingEvery = pingEvery ?? TimeSpan.FromSeconds(20);
		_onReady = onReady;
		_onFrame = onFrame;
		_onEnd = onEnd;
		_onMain = onMain ?? (a => { a(); return Task.CompletedTask; });
		_isMain = isMain ?? (() => false);
		_note = note;
		// The rule is created at construction with awaitingFirst set, so firstPictureWait counts
		// from here rather than from Start.
		_shared = new Shared {
			Rule = new ScreenStuckRule(_now(), stuckAfter, firstPictureWait, awaitingFirst: true),
		};
	}

	// No Stop() is a teardown: without this, an unstopped stream keeps its
	// outbox and the three loops running against a socket nothing owns.
	~ScreenStream() {
		bool stopping;
		lock (_gate) stopping = _shared.Stopped;
		if (stopping) return;
		_outbox.Writer.TryComplete();
		try { _tasks.Cancel(); } catch (ObjectDisposedException) { }
		_socket.Close(false);
	}

	public ScreenPacing Pacing {
		get { lock (_gate) return _shared.Pacing; }
	}

	public bool IsLive {
		get { lock (_gate) return _shared.Live; }
	}

	private void Note(string line) => _note?.Invoke(line);

	public void Start() {
		// The loops receive a weak reference plus the pieces they need directly, so running tasks
		// do not keep the stream reachable and the finalizer can still run.
		var owner = new WeakReference<ScreenStream>(this);
		var socket = _socket;
		var reader = _outbox.Reader;
		var shared = _shared;
		var ct = _tasks.Token;
		_ = Task.Run(() => SendLoop(owner, socket, reader, shared, ct));
		_ = Task.Run(() => ReceiveLoop(owner, socket, ct));
		_ = Task.Run(() => Watchdog(owner, ct));
	}

	private static ScreenStream? Owner(WeakReference<ScreenStream> owner) =>
		owner.TryGetTarget(out var stream) ? stream : null;

	// A dead send is a finish, not just a loop cut. A server that accepts the
	// handshake and then stops reading would otherwise hang with no end reported.
	private static async Task SendLoop(
		WeakReference<ScreenStream> owner,
		IScreenSocket socket,
		ChannelReader<Out> reader,
		Shared shared,
		CancellationToken ct) {
		try {
			while (true) {
				// Empties everything already queued before awaiting more, so a drain marker
				// completes only after the writes queued ahead of it are sent.
				while (reader.TryRead(out var item)) {
					switch (item) {
					case Out.Data data:
						try { await socket.SendAsync(data.Bytes, ct); }
						catch (Exception) {
							// A cancelled send means Stop or Finish has already cut the stream, so
							// it is not reported as a failure.
							if (ct.IsCancellationRequested) return;
							SendFailed(owner, socket);
							return;
						}
						break;
					case Out.Drain drain:
						drain.Done.TrySetResult();
						break;
					case Out.Close close:
						// The same shared closer that Stop() falls back on, so
						// only one close ever goes out, behind the queued updates.
						shared.Close(socket, close.HandBack, flushed: true);
						return;
					}
				}
				// Returns false once the writer is completed and the queue is empty, which ends
				// the loop.
				if (!await reader.WaitToReadAsync(ct)) return;
			}
		} catch (OperationCanceledException) {
		}
	}

	private static void SendFailed(
		WeakReference<ScreenStream> owner, IScreenSocket socket) {
		var stream = Owner(owner);
		stream?.Note("send failed");
		stream?.Finish(
			new ScreenStreamEnd.Closed(socket.CloseCode, socket.CloseReason));
	}

	private static async Task Watchdog(
		WeakReference<ScreenStream> owner, CancellationToken ct) {
		// Starts with the watchdog, so the first ping goes out no sooner than one ping interval
		// after Start.
		var sincePing = Stopwatch.StartNew();
		while (!ct.IsCancellationRequested) {
			try {
				await Task.Delay(WatchdogTick, ct);
			} catch (OperationCanceledException) {
				break;
			}
			if (ct.IsCancellationRequested) return;
			if (!await Tick(owner, sincePing)) return;
		}
	}

	private static async Task<bool> Tick(
		WeakReference<ScreenStream> owner, Stopwatch sincePing) {
		if (!owner.TryGetTarget(out var self)) return false;
		bool live;
		ScreenStuckVerdict? verdict;
		lock (self._gate) {
			if (self._shared.Ended || self._shared.Stopped) return false;
			// Evaluated under the lock because the receive loop updates the same rule.
			verdict = self._shared.Rule.Verdict(self._now());
			live = self._shared.Live;
		}
		if (verdict != null) {
			self.Note(verdict == ScreenStuckVerdict.NoPicture
				? "no first picture" : "stream stuck");
			self.Finish(verdict == ScreenStuckVerdict.NoPicture
				? new ScreenStreamEnd.NoPicture() : new ScreenStreamEnd.Stuck());
			return false;
		}
		// Pings only after the first frame has made the stream live. With the defaults, checks
		// every 250 ms find the 20 s interval elapsed roughly every 20 s. Each ping may wait up to
		// 10 s, and no verdict is checked during that wait.
		if (live && sincePing.Elapsed >= self._pingEvery) {
			sincePing.Restart();
			if (!await self._socket.PingAsync(PingTimeout)) {
				// A stop requested while the ping was out is closed by the other
				// cut, so it is not reported as stuck here.
				lock (self._gate) {
					if (self._shared.Ended || self._shared.Stopped) return false;
				}
				self.Note("ping unanswered");
				self.Finish(new ScreenStreamEnd.Stuck());
				return false;
			}
		}
		return true;
	}

	public void Send(byte[] data) {
		// Once stopping, new data is dropped so nothing is queued behind the close.
		lock (_gate) if (_shared.Stopped) return;
		_outbox.Writer.TryWrite(new Out.Data(data));
	}

	// Waits until the writes queued so far are sent or the close is issued.
	// StopCut is the cap; on timeout the stream is cut here and the close
	// is awaited.
	internal async Task DrainBeforeHandBack() {
		var marker = new TaskCompletionSource(
			TaskCreationOptions.RunContinuationsAsynchronously);
		lock (_gate) {
			// The marker is queued only while running; otherwise the wait rests on WritesEnded or
			// the timeout.
			if (!_shared.Stopped && !_shared.Ended) {
				_outbox.Writer.TryWrite(new Out.Drain(marker));
			}
		}
		try {
			await Task.WhenAny(marker.Task, WritesEnded)
				.WaitAsync(StopCut, FlushClock)
				.ConfigureAwait(false);
		} catch (TimeoutException) {
			// cutEvenIfStopping lets the timeout cut a stream that Stop has already marked.
			// Because StopHandBack is set, Finish then skips onEnd.
			Finish(new ScreenStreamEnd.Closed(null, null), cutEvenIfStopping: true);
			await WritesEnded.ConfigureAwait(false);
		}
	}

	// Flush bytes go right behind the updates already queued, then the close.
	// Never blocks on the network: if the close has not gone out after StopCut,
	// it is issued anyway. A stream already stopping or ended is left alone.
	public void Stop(bool handBack, IReadOnlyList<byte[]>? flush = null) {
		lock (_gate) {
			// The first Stop wins. Setting StopHandBack makes Stopped true, which also blocks Send
			// and keeps Finish from reporting an end.
			if (_shared.Stopped || _shared.Ended) return;
			_shared.StopHandBack = handBack;
		}
		var writer = _outbox.Writer;
		foreach (var b in flush ?? Array.Empty<byte[]>()) {
			writer.TryWrite(new Out.Data(b));
		}
		// Queued after the flush bytes, so the send loop closes with flushed true once they have
		// gone out.
		writer.TryWrite(new Out.Close(handBack));
		// Fallback close after StopCut with flushed false. Whichever close comes second is a
		// no-op, but this still completes the writer and cancels the loops.
		_ = DelayedStop(_socket, _tasks, _shared, writer, handBack, FlushClock);
		return;

		static async Task DelayedStop(
			IScreenSocket socket, CancellationTokenSource tasks, Shared shared,
			ChannelWriter<Out> writer, bool handBack, TimeProvider clock) {
			await Task.Delay(StopCut, clock).ConfigureAwait(false);
			shared.Close(socket, handBack, flushed: false);
			writer.TryComplete();
			try { tasks.Cancel(); } catch (ObjectDisposedException) { }
		}
	}

	// True when the close went out behind the flushed writes; an already
	// stopping or ended stream yields false.
	public async Task<bool> StopAndWait(
		bool handBack, IReadOnlyList<byte[]>? flush = null, TimeSpan? limit = null) {
		bool stopping;
		// Read before calling Stop, because Stop itself sets Stopped.
		lock (_gate) stopping = _shared.Stopped || _shared.Ended;
		if (stopping) {
			Stop(handBack, flush);
			return false;
		}
		Stop(handBack, flush);
		try {
			// The default 400 ms limit exceeds the 250 ms StopCut, so the fallback close normally
			// settles this first, giving false.
			return await _shared.CloseIssued.Task.WaitAsync(
				limit ?? TimeSpan.FromMilliseconds(400));
		} catch (TimeoutException) {
			return false;
		}
	}

	private void Finish(ScreenStreamEnd end, bool cutEvenIfStopping = false) {
		bool? handBack;
		lock (_gate) {
			handBack = _shared.StopHandBack;
			// Ends at most once, and a stop in progress suppresses ends unless cutEvenIfStopping
			// is set.
			if (_shared.Ended || (handBack != null && !cutEvenIfStopping)) return;
			_shared.Ended = true;
			_shared.Live = false;
		}
		_shared.Close(_socket, handBack ?? false, false);
		_outbox.Writer.TryComplete();
		var onEnd = _onEnd;
		// onEnd fires only for ends not caused by Stop; its dispatch task is not awaited.
		if (handBack is null) _onMain(() => onEnd(end));
		try { _tasks.Cancel(); } catch (ObjectDisposedException) { }
	}

	private static async Task ReceiveLoop(
		WeakReference<ScreenStream> owner, IScreenSocket socket, CancellationToken ct) {
		var loop = new Loop();
		while (!ct.IsCancellationRequested) {
			ScreenSocketFrame frame;
			try {
				frame = await socket.ReceiveAsync(ct);
			} catch (Exception) {
				Owner(owner)?.Finish(
					new ScreenStreamEnd.Closed(socket.CloseCode, socket.CloseReason));
				return;
			}
			if (!await Handle(owner, frame, loop, ct)) return;
		}
	}

	private sealed class Shared {
		public ScreenStuckRule Rule;
		public bool Ended;
		/// <summary>
		/// Null means not stopping; otherwise it holds the hand-back choice passed to Stop.
		/// </summary>
		public bool? StopHandBack;
		public bool Live;
		public ScreenPacing Pacing = new();
		public readonly List<double> Samples = new();

		/// <summary>
		/// Set to 1 by the first Close through Interlocked.Exchange, so concurrent callers cannot
		/// issue two closes.
		/// </summary>
		private int _closing;

		public bool Stopped => StopHandBack != null;

		public void Close(IScreenSocket socket, bool handBack, bool flushed) {
			if (Interlocked.Exchange(ref _closing, 1) != 0) return;
			socket.Close(handBack);
			CloseIssued.TrySetResult(flushed);
		}

		public readonly TaskCompletionSource<bool> CloseIssued =
			new(TaskCreationOptions.RunContinuationsAsynchronously);
	}

	private abstract record Out {
		public sealed record Data(byte[] Bytes) : Out;
		public sealed record Drain(TaskCompletionSource Done) : Out;
		public sealed record Close(bool HandBack) : Out;
	}

	private sealed class Loop {
		public int Serial;
		/// <summary>
		/// Sums decode seconds across messages until an update completes, so one sample covers
		/// every chunk of that update.
		/// </summary>
		public double DecodeTime;
		public bool Handshaken;
		public readonly RfbParser Parser = new();
	}

	private readonly record struct Decoded(
		RfbParser.Output Out, byte[]? Image, int Width, int Height, string Probe,
		double Began, double Ended);

	private static async Task<bool> Handle(
		WeakReference<ScreenStream> owner,
		ScreenSocketFrame frame, Loop loop, CancellationToken ct) {
		ScreenStream stream;
		if (!owner.TryGetTarget(out stream!) || ct.IsCancellationRequested) return false;
		if (frame is not ScreenSocketFrame.Binary binary) {
			stream.Note("text frame");
			stream.Finish(new ScreenStreamEnd.Failed("text-frame"));
			return false;
		}

		Decoded decoded;
		try {
			decoded = stream.Decode(binary.Data, loop);
		} catch (RfbException e) {
			stream.Note($"bad data {e.Error.LogName}");
			stream.Finish(new ScreenStreamEnd.Failed(e.Error.LogName));
			return false;
		}
		var out_ = decoded.Out;
		// Parser replies are queued before any update request this frame produces.
		foreach (var m in out_.Send) {
			stream._outbox.Writer.TryWrite(new Out.Data(m));
		}

		var parser = loop.Parser;
		var decodeSeconds = decoded.Ended - decoded.Began;
		loop.DecodeTime += decodeSeconds;
		var decodeTime = loop.DecodeTime;
		var produced = loop.Serial > 0 || out_.Updates > 0;
		if (out_.Ready) loop.Handshaken = true;
		// After the handshake, while no update has been seen and none is partway through, the rule
		// keeps waiting for the first picture.
		var needHi = loop.Handshaken && !produced && !parser.MidUpdate;

		lock (stream._gate) {
			var shared = stream._shared;
			// Cleared here after Decode set it, so the watchdog sees only decodes still in
			// progress.
			shared.Rule.DecodingSince = null;
			shared.Rule.Waiting = !produced || parser.MidUpdate;
			shared.Rule.AwaitingFirst = needHi;
			shared.Rule.LastByte = decoded.Ended;
			shared.Pacing.Rects += out_.Rects;
			shared.Pacing.FailedJpegs = parser.FailedJpegs;
			if (out_.Updates > 0) {
				shared.Samples.Add(decodeTime);
				// Drops the oldest samples to keep at most SampleCount.
				if (shared.Samples.Count > SampleCount) {
					shared.Samples.RemoveRange(0, shared.Samples.Count - SampleCount);
				}
				var sorted = shared.Samples.OrderBy(x => x).ToList();
				// With 120 samples, p50 is sorted[59] and p95 is sorted[(int)(119 * 0.95)] =
				// sorted[113], both converted to milliseconds.
				shared.Pacing.P50Ms = sorted[(sorted.Count - 1) / 2] * 1000;
				shared.Pacing.P95Ms =
					sorted[Math.Min(sorted.Count - 1, (int)((sorted.Count - 1) * 0.95))] * 1000;
				shared.Pacing.Width = decoded.Width;
				shared.Pacing.Height = decoded.Height;
				shared.Pacing.Probe = decoded.Probe;
			}
		}

		if (out_.Ready) {
			stream.Note($"live {decoded.Width}x{decoded.Height}");
			var onReady = stream._onReady;
			var w = decoded.Width;
			var h = decoded.Height;
			// Awaited, so the next frame is not read until the dispatch task completes.
			await stream._onMain(() => onReady(w, h));
		}
		// A message that completes no update yields no frame and no new request.
		if (out_.Updates == 0) return true;

		loop.DecodeTime = 0;
		loop.Serial++;
		if (decoded.Image is { } image) {
			var onFrame = stream._onFrame;
			var w = decoded.Width;
			var h = decoded.Height;
			var number = loop.Serial;
			await stream._onMain(() => onFrame(image, w, h, number));
		}

		lock (stream._gate) {
			stream._shared.Pacing.Frames++;
			stream._shared.Pacing.Serial = loop.Serial;
			stream._shared.Live = true;
		}
		// Asks for the next update; the first flag passed is false when the parser reported a
		// resize.
		stream.Send(
			RfbMessage.UpdateRequest(!out_.Resized, decoded.Width, decoded.Height));
		return true;
	}

	private Decoded Decode(byte[] data, Loop loop) {
		var began = _now();
		// Checked on the receiving thread before decoding, only to count main-thread decodes.
		var onMain = _isMain();
		lock (_gate) {
			_shared.Rule.LastByte = began;
			_shared.Rule.DecodingSince = began;
			if (onMain) _shared.Pacing.MainThreadDecodes++;
		}
		var parser = loop.Parser;
		var out_ = parser.Feed(data);
		var framebuffer = parser.Framebuffer;
		// A snapshot and probe are taken only when an update completed. Without a framebuffer, the
		// sizes come out as 0 and the probe as empty.
		var image = out_.Updates > 0 ? framebuffer?.Snapshot() : null;
		var probe = out_.Updates > 0 ? framebuffer?.Probe() ?? "" : "";
		return new Decoded(out_, image, framebuffer?.Width ?? 0, framebuffer?.Height ?? 0,
			probe, began, _now());
	}
}
