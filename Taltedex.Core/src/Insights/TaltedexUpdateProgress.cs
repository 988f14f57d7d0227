namespace Taltedex.Core.Insights;

/// <summary>
/// What the gateway has reported of a running update, read from each status answer (its output
/// lines, exit code and receipt, see <see cref="TaltedexUpdateLog"/>) and turned into the state of
/// each step.
/// </summary>
public sealed class TaltedexUpdateProgress
{
    // The furthest stage the output has reached, null before any.
    private TaltedexUpdateStepId? _stage;
    // The gateway stopped answering after the install began: it is restarting.
    private bool _gone;
    // It answered again after going away: the restart is over.
    private bool _back;

    /// <summary>The exit code the last answer carried, null while the update runs.</summary>
    public int? ExitCode { get; private set; }

    /// <summary>The updater's receipt, once an answer has carried one.</summary>
    public TaltedexUpdateReceipt? Receipt { get; private set; }

    /// <summary>The work the update waited for, null when it never had to wait.</summary>
    public TaltedexUpdateActiveWork? Drain { get; private set; }

    /// <summary>Whether the drain still holds the update back.</summary>
    private bool Draining => _stage == TaltedexUpdateStepId.Drain && !_gone;

    /// <summary>
    /// Takes one status answer: the stage its output has reached, the work a drain names, the exit
    /// code and the receipt. <paramref name="work"/> is the active work when the caller read it,
    /// and stands over what the drain line names.
    /// </summary>
    public void Read(GatewayActionStatus status, TaltedexUpdateActiveWork? work)
    {
        if (_gone) _back = true;
        foreach (var line in status.Lines)
        {
            if (TaltedexUpdateLog.Stage(line) is not { } stage) continue;
            // Stages only move forward; a line repeating an earlier stage changes nothing.
            if (_stage is null || stage > _stage) _stage = stage;
            if (stage == TaltedexUpdateStepId.Drain)
            {
                var names = TaltedexUpdateLog.Waiting(line);
                Drain = new TaltedexUpdateActiveWork(
                    [.. names.Select(n => new TaltedexUpdateActiveWorkItem(n, n, n, null, null, null))], names.Count);
            }
        }
        if (work is not null && Draining) Drain = work;
        if (status.ExitCode is { } code) ExitCode = code;
        if (status.Receipt is { } receipt) Receipt = receipt;
    }

    /// <summary>A status read that got no answer: once the install has begun, that is the restart.</summary>
    public void Unanswered()
    {
        if (_stage is TaltedexUpdateStepId.Install or TaltedexUpdateStepId.Restart) _gone = true;
    }

    /// <summary>Where a step is, by how far the output and the answers have come.</summary>
    public TaltedexUpdateStepState State(TaltedexUpdateStepId id)
    {
        // The update running means the check is behind it.
        if (id == TaltedexUpdateStepId.Check) return TaltedexUpdateStepState.Done;
        // Going away is the restart, whether or not the output said so first, and answering again
        // after it puts everything up to the confirm behind.
        var reached = _stage;
        if (_gone && (reached is null || reached < TaltedexUpdateStepId.Restart)) reached = TaltedexUpdateStepId.Restart;
        if (_back) reached = TaltedexUpdateStepId.Confirm;
        if (reached is not { } at) return TaltedexUpdateStepState.Waiting;
        if (id < at)
            // A drain the output went past without naming was never needed.
            return id == TaltedexUpdateStepId.Drain && Drain is null ? TaltedexUpdateStepState.Skipped : TaltedexUpdateStepState.Done;
        return id == at && ExitCode is null ? TaltedexUpdateStepState.Active : TaltedexUpdateStepState.Waiting;
    }

    /// <summary>
    /// What the drain says while it waits: the bots it waits for, by <paramref name="botName"/>, or
    /// how many replies when it names none. Null when it isn't waiting.
    /// </summary>
    public string? DrainDetail(Func<string, string> botName)
    {
        if (!Draining || Drain is not { } work) return null;
        var bots = work.Items.Select(i => i.Profile).OfType<string>().Distinct().Select(botName).ToList();
        if (bots.Count > 0) return $"Waiting for {TaltedexUpdateWords.List(bots)} to finish";
        return work.Count switch
        {
            0 => null,
            1 => "Waiting for 1 reply to finish",
            var n => $"Waiting for {n} replies to finish",
        };
    }
}
