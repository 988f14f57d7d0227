namespace Taltedex.Core.Voice;

/// <summary>Shared playback and recording conversions run here, but most of them are
/// invoked from the UI thread (file-like open, browse-cache lookups,
/// recording save convert) and a cold disk takes many milliseconds: every
/// callback that may wait takes this queue's turn instead, so the work
/// runs on the default thread pool, one item after another.</summary>
public sealed class MemoAudioWork
{
	/// <summary>One queue per app process; it is never discarded.</summary>
	public static readonly MemoAudioWork Shared = new();

	private readonly object _gate = new();
	private Task _tail = Task.CompletedTask;

	public MemoAudioWork() { }

	/// <summary>Runs after the last item queued before this call; the work
	/// starts on a pool thread. The value is what it returns.</summary>
	public Task<T> Run<T>(Func<T> work)
	{
		// The lock makes reading and replacing _tail atomic, so two callers never chain onto the
		// same item.
		lock (_gate)
		{
			// The continuation runs whatever the previous outcome, so one failed item does not
			// block the queue; its exception stays on its own task. The default scheduler keeps
			// work off the caller's context.
			var next = _tail.ContinueWith(_ => work(),
				CancellationToken.None, TaskContinuationOptions.None,
				TaskScheduler.Default);
			_tail = next;
			return next;
		}
	}

	/// <summary>Fire and forget: the teardown's drop of a played conversion,
	/// a cache sweep; an exception is a file's, not the caller's question.</summary>
	public void Later(Action work) => Run(() =>
	{
		// Exceptions are swallowed so a fire-and-forget item never leaves a faulted task
		// unobserved.
		try { work(); } catch (Exception) { }
		return 0;
	});

	/// <summary>Everything queued is done when this resolves (test barrier).</summary>
	public Task Drain() => Run(() => 0);
}
