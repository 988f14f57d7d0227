using System.Diagnostics;
using Taltedex.Core.Net;

namespace Taltedex.Core.Insights;

/// <summary>
/// Drives one <c>InsightsGatewayActions</c> run's <see cref="ActionPhase">lifecycle</see>: begin it, then
/// poll until it finishes, fails, goes quiet (<see cref="ActionPhase.Stalled"/>) or is forgotten by the
/// gateway (<see cref="ActionPhase.Untracked"/>).
/// </summary>
/// <remarks>
/// <see cref="Start"/> is the single begin/poll entry point: a run already going is joined rather than
/// replaced, so every caller reads the one set of fields.
/// <see cref="ActionPhase.Stalled"/> is a label, not a kill: polling continues at a relaxed cadence
/// (2.5x the normal interval) and the run can still resolve to a verdict later.
/// <see cref="ActionPhase.Untracked"/> is raised when the status endpoint answers HTTP 404 - the gateway
/// stopped tracking the run - and ends the polling loop.
///
/// The verdict is read when the status record reports the run is no longer running, after either an
/// echoed exit code or a poll that saw it running.
/// <para>The only gateway reach this class has is one call - read an action's buffered status - supplied
/// as a delegate, so the same lifecycle drives any actions backend with that shape.
/// <see cref="GatewayActionRun(GatewayActionsApi)"/> is the convenience over the gateway actions API.</para>
/// </remarks>
public sealed class GatewayActionRun
{
	/// <summary>The delegated status reader.</summary>
	private readonly Func<string, CancellationToken, Task<GatewayActionStatus?>> _status;
	/// <summary>
	/// Token source of the current run only. Each Start replaces it and Reset cancels it, which is
	/// how a superseded poll loop learns to stop writing Phase and Lines.
	/// </summary>
	private CancellationTokenSource? _cts;

	/// <summary>The run's current phase.</summary>
	public ActionPhase Phase { get; private set; } = ActionPhase.Idle;

	/// <summary>The run's accumulated scrollback lines, mirrored from the last status poll - every non-empty poll overwrites it.</summary>
	public IReadOnlyList<string> Lines { get; private set; } = [];

	/// <summary>How long the poll waits between status polls. Default 2s.</summary>
	public TimeSpan Interval { get; set; } = TimeSpan.FromSeconds(2);

	/// <summary>How long the poll waits before declaring the run <see cref="ActionPhase.Stalled"/>. Default 90s.</summary>
	public TimeSpan Patience { get; set; } = TimeSpan.FromSeconds(90);

	/// <summary>A run over the gateway actions API.</summary>
	public GatewayActionRun(GatewayActionsApi api) : this((n, ct) => api.StatusAsync(n, 200, ct)) { }

	/// <summary>A run over any actions backend that reads an action's status.</summary>
	public GatewayActionRun(Func<string, CancellationToken, Task<GatewayActionStatus?>> status) => _status = status;

	/// <summary>True while the run is still owned (<see cref="ActionPhase.Running"/> or <see cref="ActionPhase.Stalled"/>) - what must block a second start.</summary>
	public bool IsBusy => Phase is ActionPhase.RunningPhase or ActionPhase.StalledPhase;

	/// <summary>Raised whenever the phase or the buffered lines change; callers repaint from here.</summary>
	public event Action? Changed;
	/// <summary>Called with the run's outcome when it finishes or could not be begun.</summary>
	public Action<bool>? OnFinish { get; set; }
	/// <summary>Called once per poll with that poll's status reading (null when it could not be read).</summary>
	public Action<GatewayActionStatus?>? OnRead { get; set; }
	/// <summary>Called when the run is declared <see cref="ActionPhase.Untracked"/>.</summary>
	public Action? OnUntracked { get; set; }

	/// <summary>
	/// Starts - or joins - the run. A run still <see cref="IsBusy"/> is left to finish. Otherwise the lines
	/// reset and <paramref name="begin"/> does the beginning in the background; polling starts the moment it
	/// returns a gateway run name, and the outcome surfaces through <see cref="Phase"/> and <see cref="Changed"/>.
	/// </summary>
	public void Start(Func<Task<string>> begin)
	{
		// Joining means doing nothing: begin is not called, and the loop already going keeps its
		// token and fields.
		if (IsBusy) return;

		_cts?.Cancel();
		// The local copy pins this run's token, so RunAsync never picks up the token of a later
		// Start.
		var cts = _cts = new CancellationTokenSource();
		Phase = ActionPhase.Running;
		Lines = [];
		Changed?.Invoke();

		// Start returns before begin finishes. A throw from begin surfaces only as a Failed phase
		// and an OnFinish(false) call.
		_ = RunAsync(begin, cts.Token);
	}

	/// <summary>Begins the run then polls it to a verdict on the supplied cancellation token.</summary>
	private async Task RunAsync(Func<Task<string>> begin, CancellationToken ct)
	{
		string name;
		try
		{
			name = await begin();
		}
		catch (Exception ex)
		{
			if (ct.IsCancellationRequested) return; // reset() already owned the state
			Phase = new ActionPhase.Failed(InsightsWire.Reason(ex));
			Changed?.Invoke();
			OnFinish?.Invoke(false);
			return;
		}
		await PollAsync(name, ct);
	}

	/// <summary>
	/// Polls <paramref name="name"/> until it finishes. Non-empty returned lines overwrite
	/// <see cref="Lines"/>; the echoed <see cref="GatewayActionStatus.ExitCode">exit code</see> decides the verdict.
	/// </summary>
	private async Task PollAsync(string name, CancellationToken ct)
	{
		// New lines reset this clock, so Patience bounds quiet time rather than total polling
		// time. With the defaults that is at most about 45 quiet polls at 2s before Stalled.
		var clock = Stopwatch.StartNew();
		var sawRunning = false;
		while (!ct.IsCancellationRequested)
		{
			// The wait comes before the read, so the first status read happens one interval after
			// begin returns. Once the run is Stalled the wait grows, so 2s becomes 5s.
			try { await Task.Delay(Phase is ActionPhase.StalledPhase ? Interval * 2.5 : Interval, ct); }
			catch (OperationCanceledException) { break; }

			GatewayActionStatus? status;
			try
			{
				status = await _status(name, ct);
			}
			catch (Exception ex)
			{
				// Cancellation is checked before the error is classified, so a cancelled call that
				// throws is never reported as Untracked.
				if (ct.IsCancellationRequested) break;
				// An HTTP 404 from the status endpoint means the gateway no longer tracks the action;
				// other errors (timeout, connection refused) count as an empty reading and polling goes on.
				if (ex is Taltedex.Core.Net.GatewayException { Code: "http", Status: 404 })
				{
					// Untracked is not busy, so the next Start begins a fresh run instead of
					// joining.
					Phase = ActionPhase.Untracked;
					Changed?.Invoke();
					OnUntracked?.Invoke();
					break;
				}
				status = null;
			}

			if (ct.IsCancellationRequested) return; // reset() owns the state now
			OnRead?.Invoke(status);

			if (status is not null)
			{
				if (status.Lines.Count > 0)
				{
					if (!status.Lines.SequenceEqual(Lines))
					{
						clock.Restart();
						if (Phase is ActionPhase.StalledPhase) Phase = ActionPhase.Running;
					}
					Lines = status.Lines;
					Changed?.Invoke();
				}
				if (status.Running) sawRunning = true; // the started event may land between two polls: running:true is just as conclusive as having watched it
				// A stopped reading with no exit code, before any running reading has been seen,
				// is taken as not yet started, and polling goes on.
				if (!status.Running && (status.ExitCode is not null || sawRunning))
				{
					// With no echoed exit code the verdict is success, because that case is
					// reached only after a running reading was seen.
					var ok = (status.ExitCode ?? 0) == 0;
					Phase = new ActionPhase.Finished(ok, status.LastLine);
					Changed?.Invoke();
					OnFinish?.Invoke(ok);
					return;
				}
			}
			// no verdict yet: keep waiting
			if (Phase is ActionPhase.RunningPhase && clock.Elapsed > Patience)
			{
				// Only a label: the run keeps polling at a relaxed cadence and can still resolve later.
				Phase = ActionPhase.Stalled;
				Changed?.Invoke();
			}
		}
	}

	/// <summary>Cancels any run in progress, clears the lines, and returns the phase to <see cref="ActionPhase.Idle"/>.</summary>
	public void Reset()
	{
		_cts?.Cancel();
		_cts = null;
		Phase = ActionPhase.Idle;
		Lines = [];
		Changed?.Invoke();
	}
}
