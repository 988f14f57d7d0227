using System.Diagnostics;
using System.Runtime.ExceptionServices;

namespace Taltedex.Core.Shell;

/// <summary>
/// The app's way of going down, in one place.
/// </summary>
/// <remarks>
/// The app comes down the same way from three directions: Exit from the File
/// menu walks every window and quits when the main one is the last to agree;
/// the taskbar jump's Close kills the main window at once, the secondaries
/// behind it with nothing watching; and an OS shutdown ends the process
/// outright. A plan gathers what belongs to all three: whichever path
/// reaches it first runs the steps, every later call finds it done, and a new
/// step added for one way is in its way too.
/// </remarks>
public sealed class ShutdownPlan
{
    /// <summary>
    /// How long a pass waits on a step before moving on, five seconds by
    /// default; see <see cref="RunAsync"/>.
    /// </summary>
    public static readonly TimeSpan DefaultStepLimit = TimeSpan.FromSeconds(5);

    private readonly object _lock = new();
    /// <summary>
    /// Passes queue on this semaphore rather than on _lock, because a pass awaits its steps and a
    /// lock can't be held across an await.
    /// </summary>
    private readonly SemaphoreSlim _pass = new(1);
    private readonly List<Step> _steps = new();
    /// <summary>
    /// Seq breaks ties within a stage, so steps of one stage run in the order they were added.
    /// </summary>
    private sealed record Step(ShutdownStage Stage, string Name, Func<Task> Run, int Seq);
    private int _seq;
    /// <summary>
    /// Null until a pass claims the plan. It is set once and never cleared, so the steps run at
    /// most once per plan.
    /// </summary>
    private string? _ranFor;

    /// <summary>
    /// Adds a step that finishes when <paramref name="run"/> returns. What a
    /// step must not do is wait on the UI thread from the UI thread: close that
    /// window from a dispatcher handler and the handler waits on itself.
    /// </summary>
    public void Add(ShutdownStage stage, string name, Action run) => Add(stage, name, () =>
    {
        run();
        return Task.CompletedTask;
    });

    /// <summary>Adds an async step. Same rule as the synchronous one.</summary>
    public void Add(ShutdownStage stage, string name, Func<Task> run)
    {
        ArgumentNullException.ThrowIfNull(name);
        ArgumentNullException.ThrowIfNull(run);
        // A step added after a pass has taken its snapshot never runs in that pass.
        lock (_lock)
            _steps.Add(new Step(stage, name, run, _seq++));
    }

    /// <summary>
    /// Whether a pass has begun. Lets the Dispatcher backstop stand down:
    /// once a plan is closing the windows on its own terms, closing the
    /// applications in the same breath cuts them off mid-step.
    /// </summary>
    public bool Started
    {
        get { lock (_lock) return _ranFor is not null; }
    }

    /// <summary>The steps in the order they will run, labelled. For a log or a test.</summary>
    public IReadOnlyList<string> Order
    {
        get
        {
            lock (_lock)
                return [.. Ordered(_steps).Select(s => Label(s.Stage, s.Name))];
        }
    }

    private static IEnumerable<Step> Ordered(IEnumerable<Step> steps)
        => steps.OrderBy(s => s.Stage).ThenBy(s => s.Seq);

    /// <summary>The form a step's notes take, stages spelled the way their log lines read.</summary>
    public static string Label(ShutdownStage stage, string name) => $"{stage.ToString().ToLowerInvariant()} · {name}";

    /// <summary>
    /// Closes every entry of <paramref name="current"/>, each at most once,
    /// and rethrows the first error if any close threw. Every entry is
    /// closed no matter how one close ends: when it ends in a throw, the ones
    /// after it would otherwise close nothing.
    /// </summary>
    public static int CloseEach<T>(IEnumerable<T> current, Action<T> close) where T : class
    {
        // The items are copied up front, so a close that edits the source collection can't break
        // the loop. They are compared by reference: one object listed twice closes once, and two
        // equal but distinct objects each close.
        var items = current.Distinct<T>(ReferenceEqualityComparer.Instance).ToArray();
        Exception? first = null;
        foreach (var item in items)
        {
            try { close(item); }
            catch (Exception e) { first ??= e; }
        }
        if (first is not null)
            ExceptionDispatchInfo.Throw(first);
        // The count of distinct items tried, whether or not their close threw.
        return items.Length;
    }

    /// <summary>
    /// Runs every step in stage order, a pass at a time.
    /// </summary>
    /// <remarks>
    /// Passes serialise: a second call waits for the first to finish, then
    /// notes that the plan already ran. Every pass reports its own.
    ///
    /// <paramref name="stepLimit"/> bounds the wait, not the step: a step
    /// still running past it is logged and left to finish on its own, and the
    /// pass moves on. Stopping it would tear down an object some other step
    /// is still calling. A step that never returns stays the fallbacks' job.
    /// </remarks>
    public async Task<IReadOnlyList<ShutdownStepResult>> RunAsync(string why, Action<string> note, TimeSpan? stepLimit = null, Action<ShutdownStage, ShutdownProgress>? milestone = null)
    {
        await _pass.WaitAsync().ConfigureAwait(true);
        try { return await RunOnceAsync(why, note, stepLimit, milestone).ConfigureAwait(true); }
        finally { _pass.Release(); }
    }

    private async Task<IReadOnlyList<ShutdownStepResult>> RunOnceAsync(string why, Action<string> note, TimeSpan? stepLimit, Action<ShutdownStage, ShutdownProgress>? milestone)
    {
        // A throwing logger or milestone handler is swallowed, so it can't stop the remaining
        // steps.
        void Note(string text) { try { note(text); } catch { } }
        void Tell(ShutdownStage stage, ShutdownProgress progress) { try { milestone?.Invoke(stage, progress); } catch { } }
        List<Step> steps;
        lock (_lock)
        {
            if (_ranFor is not null)
            {
                // A later caller gets this note and an empty list, not the first pass's results.
                Note($"shutdown ({why}): already ran for {_ranFor}");
                return Array.Empty<ShutdownStepResult>();
            }
            // Claimed before any step runs, so Started reads true through the whole pass.
            _ranFor = why;
            steps = Ordered(_steps).ToList();
        }
        var limit = stepLimit ?? DefaultStepLimit;
        var results = new List<ShutdownStepResult>(steps.Count);
        Note($"shutdown ({why}): begin, {steps.Count} steps");
        for (var i = 0; i < steps.Count; i++)
        {
            var step = steps[i];
            // The index rides every note because the same stage runs twice: a
            // chat closes its surface before its HTTP client, and a log with
            // two identical titles reads as one thing happening twice.
            var label = $"{i + 1}/{steps.Count} {Label(step.Stage, step.Name)}";
            Tell(step.Stage, ShutdownProgress.Begin);
            Note($"shutdown {label}: begin");
            var clock = Stopwatch.StartNew();
            string outcome;
            ShutdownProgress progress;
            try
            {
                // A step that never returns sits past its limit and the pass
                // moves on; one that returned in time runs through, awaited.
                var running = step.Run();
                // A zero limit times out every step that doesn't finish synchronously, because the
                // delay is already done and wins.
                var finished = running.IsCompleted
                    || await Task.WhenAny(running, Task.Delay(limit)).ConfigureAwait(true) == running;
                if (finished)
                {
                    // Awaiting here brings a faulted step's exception into the catch below.
                    await running.ConfigureAwait(true);
                    outcome = "done";
                    progress = ShutdownProgress.Done;
                }
                else
                {
                    // With the default limit this reads "still running after 5000 ms, moving on".
                    outcome = $"still running after {(long)limit.TotalMilliseconds} ms, moving on";
                    progress = ShutdownProgress.Timeout;
                    // The late finisher's exception is read, or it lands
                    // unobserved under whatever scheduler is left.
                    _ = running.ContinueWith(t => _ = t.Exception, TaskScheduler.Default);
                }
            }
            catch (Exception e)
            {
                // A synchronous step's throw leaves step.Run() directly and lands here too.
                outcome = Threw(e);
                progress = ShutdownProgress.Threw;
            }

            // For a timed-out step the time is the wait, about the limit, not the step's own run.
            clock.Stop();
            Tell(step.Stage, progress);
            results.Add(new ShutdownStepResult(step.Stage, step.Name, outcome, clock.ElapsedMilliseconds));
            Note($"shutdown {label}: {outcome} ({clock.ElapsedMilliseconds} ms)");
        }
        Note($"shutdown ({why}): end");
        return results;
    }

    /// <summary>
    /// The tail from the log's close through the runtime's, in one place so
    /// the two ways that end (the process backstop and a window close handler)
    /// write the same file.
    /// </summary>
    public static async Task FinishWalkAsync(Func<Task> writeLog, Func<Task> dispose, Action exit)
    {
        // A failed log write is swallowed so dispose and exit still run.
        try { await writeLog().ConfigureAwait(true); }
        catch { }
        // The runtime comes down last, after the log is written.
        await dispose().ConfigureAwait(true);
        exit();
    }

    /// <summary>What a caught exception says in the log: its type and code, never its message.</summary>
    /// <remarks>
    /// The type and code name the failure. A type outside the system set is
    /// withheld, since its name could carry user text.
    /// </remarks>
    public static string Threw(Exception e)
    {
        var t = e.GetType();
        // Only exact type matches count, so a subclass such as TaskCanceledException or
        // FileNotFoundException reports as unknown.
        var named = t == typeof(InvalidOperationException) || t == typeof(ObjectDisposedException)
            || t == typeof(System.Runtime.InteropServices.COMException) || t == typeof(OperationCanceledException)
            || t == typeof(System.IO.IOException) || t == typeof(TimeoutException);
        // The HResult prints as eight hex digits, so -2146233079 reads 0x80131509.
        return $"threw {(named ? t.Name : "unknown")} 0x{e.HResult:X8}";
    }
}
