using System.Runtime.InteropServices;

namespace Taltedex.Core.Insights;

/// One gateway being updated, told as a story for the sheet to show.
public sealed class TaltedexUpdate {
    private readonly TaltedexUpdateApi? _api;
    private readonly Func<string, string> _botName;
    private TaltedexUpdateRefusal? _refusal;
    private CancellationTokenSource? _ticker;
    private bool _abandoned;

    /// <summary>What the Install step says while the gateway installs itself.</summary>
    public const string Installing = "Installing the new Taltedex";

    /// <summary>Said when the gateway can't update itself and gave no reason of
    /// its own.</summary>
    public const string NotInPlace = "Taltedex here wasn’t installed in a way it can update itself";

    /// <summary>Said while the update runs: the update keeps going whether the
    /// sheet is open or not.</summary>
    public const string KeepsGoing = "You can close this. The update keeps going, and Settings shows how it’s doing.";

    /// <summary>Said before the update starts: bots finish their replies first,
    /// and that wait can't be skipped.</summary>
    public const string AskingLine = "Bots finish the replies they’re working on, then Taltedex installs the update and restarts. Taltedex can’t skip that wait.";

    // --- identity

    public string Key { get; }
    public string Name { get; }

    public string Place { get; }

    public TaltedexUpdate(string key, string name, string place, TaltedexUpdateApi? api,
                        Func<string, string>? botName = null) {
        Key = key;
        Name = name;
        Place = place;
        _api = api;
        // Without a namer, bot identifiers are shown as given.
        _botName = botName ?? (p => p);
    }

    public static string PlaceWords(bool inUse, string host)
        => inUse ? $"Gateway in use · {host}" : $"Saved gateway, not in use · {host}";

    // --- the story

    public PhaseKind Phase { get; private set; }

    /// <summary>The commits the update brings, empty until the check has answered.</summary>
    public IReadOnlyList<TaltedexUpdateCommit> Commits { get; private set; }
        = Array.Empty<TaltedexUpdateCommit>();

    /// <summary>What is already on the gateway.</summary>
    public string? From { get; set; }

    /// <summary>What the gateway lands on, when it knows.</summary>
    public string? To { get; private set; }

    /// <summary>The versions as the sheet shows them, worded by
    ///     <c>TaltedexUpdateWords.Versions</c>.</summary>
    public string? Versions => Phase switch {
        PhaseKind.Checking => null,

        PhaseKind.Ended => End switch {
            TaltedexUpdateEnd.Updated updated => TaltedexUpdateWords.Versions(From, updated.To),
            TaltedexUpdateEnd.UpToDate here => here.Version is { } v
                ? TaltedexUpdateEnd.Normalized(v) : null,
            TaltedexUpdateEnd.Unchanged unchanged
                => (unchanged.Version ?? From) is {} v ? TaltedexUpdateEnd.Normalized(v) : null,
            _ => TaltedexUpdateWords.Versions(From, To),
        },

        _ => TaltedexUpdateWords.Versions(From, To),
    };

    /// <summary>The headline the sheet and the row show.</summary>
    public string Headline => Phase switch {
        PhaseKind.Checking => $"Checking {Name}…",
        PhaseKind.Asking => $"Update Taltedex on {Name}",
        PhaseKind.Working => Steps.FirstOrDefault(s => s.State == TaltedexUpdateStepState.Active)?.Id
                             == TaltedexUpdateStepId.Drain
            ? "Waiting for Bots…"
            : $"Updating Taltedex on {Name}…",
        _ => End switch {
            TaltedexUpdateEnd.Updated updated => $"Updated to {TaltedexUpdateEnd.Normalized(updated.To)}",
            TaltedexUpdateEnd.UpToDate => "Taltedex Is Up to Date",
            TaltedexUpdateEnd.CantUpdateHere => $"{Name} Can’t Update Itself",
            TaltedexUpdateEnd.Unchanged unchanged => unchanged.Version is { } v
                ? $"Still on {TaltedexUpdateEnd.Normalized(v)}" : "Version Unchanged",
            TaltedexUpdateEnd.Unconfirmed => "Couldn’t Confirm the Version",
            _ => CheckFailed ? "Couldn’t Check for Updates" : "The Update Didn’t Finish",
        },
    };

    /// <summary>What the sheet says is involved, or null when Headline already
    /// says it.</summary>
    public string? Line => Phase switch {
        PhaseKind.Checking => null,
        PhaseKind.Asking => AskingLine,
        // This line says what is happening and gives a way out, and the steps say
        // how it is going, underneath it.
        PhaseKind.Working => KeepsGoing,
        _ => End switch {
            TaltedexUpdateEnd.Updated => Note ?? $"{Name} is back and running the new Taltedex.",
            TaltedexUpdateEnd.UpToDate => $"{Name} runs the newest Taltedex. Nothing to do.",
            TaltedexUpdateEnd.CantUpdateHere c => c.Command is null
                ? $"{c.Method}, so it’s updated wherever it’s run from, not from here."
                : $"{c.Method}. Run this on {Name} to update it:",
            TaltedexUpdateEnd.Unchanged => Note ?? $"The update finished, but {Name} still reports the same version.",
            TaltedexUpdateEnd.Unconfirmed => $"The update finished, but {Name} didn’t answer with its version. Check Status & Maintenance in a minute.",
            TaltedexUpdateEnd.Failed f => f.Reason,
            _ => null,
        },
    };

    /// <summary>Whether the sheet lists the steps. Checking has none to show;
    /// a single step is not worth a list.</summary>
    public bool ShowsSteps => Phase switch {
        PhaseKind.Checking => false,
        PhaseKind.Asking => Steps.Count > 1,
        _ => End switch {
            // Nothing ran; what there is to say, and what to type, is on the line.
            TaltedexUpdateEnd.UpToDate or TaltedexUpdateEnd.CantUpdateHere => false,

            // Shown when something past the check finished, or the update ran at all.
            TaltedexUpdateEnd.Failed => Steps.Any(s => s.Id != TaltedexUpdateStepId.Check
                                                      && s.State == TaltedexUpdateStepState.Done)
                                       || Action is not null,
            _ => Steps.Count > 1,
        },
    };

    /// <summary>Whether the sheet shows what the update brings: while it is
    /// offered or running, and after it has updated.</summary>
    public bool ShowsWhatsNew => Commits.Count > 0
        && (Phase is PhaseKind.Asking or PhaseKind.Working || End is TaltedexUpdateEnd.Updated);

    /// <summary>The mark the sheet shows beside the headline.</summary>
    public Mark Symbol => Phase switch {
        PhaseKind.Checking or PhaseKind.Working => Mark.None,
        PhaseKind.Asking => Mark.Asking,
        _ => End switch {
            TaltedexUpdateEnd.Updated or TaltedexUpdateEnd.UpToDate => Mark.Good,
            TaltedexUpdateEnd.Unchanged or TaltedexUpdateEnd.Unconfirmed => Mark.Unsure,
            TaltedexUpdateEnd.CantUpdateHere => Mark.Terminal,
            _ => Mark.Problem,
        },
    };

    /// <summary>
    /// This order is the order the steps are listed, and code above reads Steps[0] as Check.
    /// </summary>
    public static readonly TaltedexUpdateStepId[] Gateway = {
        TaltedexUpdateStepId.Check, TaltedexUpdateStepId.Drain, TaltedexUpdateStepId.Install,
        TaltedexUpdateStepId.Restart, TaltedexUpdateStepId.Confirm,
    };

    public enum PhaseKind { Checking, Asking, Working, Ended }

    public enum Mark { None, Asking, Good, Unsure, Terminal, Problem }

    public sealed record Step(TaltedexUpdateStepId Id, string Title) {
        public TaltedexUpdateStepState State { get; set; }

        /// <summary>What is true right now of this step: where it is up to, or the
        ///     single thing still running beside it.</summary>
        public string? Detail { get; set; }

        public DateTimeOffset? Started { get; set; }

        public DateTimeOffset? Finished { get; set; }
    }

    /// <summary>Each step's own title, so the screens cannot read differently.</summary>
    public static string Title(TaltedexUpdateStepId id)
        => id switch {
            TaltedexUpdateStepId.Check => "Check",
            TaltedexUpdateStepId.Drain => "Wait for Bots",
            TaltedexUpdateStepId.Install => "Install",
            TaltedexUpdateStepId.Restart => "Restart",
            _ => "Confirm",
        };

    /// <summary>For a step before it has run, null otherwise, Detail covers
    ///     what it is doing right now.</summary>
    public static string? Plan(TaltedexUpdateStepId id)
        => id switch {
            TaltedexUpdateStepId.Drain => "Bots finish the replies they’re working on first. This can take a while.",
            TaltedexUpdateStepId.Restart => "Replies pause for a minute or two.",
            _ => null,
        };

    /// <summary>What a skipped step says.</summary>
    public static string SkippedWords(TaltedexUpdateStepId id)
        => id == TaltedexUpdateStepId.Drain ? "No bots were busy" : "Not needed";

    /// <summary>What Restart says while it waits for the gateway.</summary>
    public static string Restarting(string name)
        => $"Waiting for {name} to come back";

    /// <summary>What Confirm says while it reads the gateway's version.</summary>
    public static string Reading(string name)
        => $"Reading {name}’s version";

    /// <summary>What is said when the gateway could not be checked.</summary>
    public static string Unreachable(string name, string reason)
        => $"Couldn’t check {name} for updates. {reason}";

    /// <summary>What the gateway has reported of the running update.</summary>
    public TaltedexUpdateProgress Progress { get; private set; } = new();

    /// <summary>
    /// Replaced wholesale by Check and Follow. A list read before that goes stale.
    /// </summary>
    public List<TaltedexUpdate.Step> Steps { get; private set; } = new List<TaltedexUpdate.Step>();

    /// <summary>The run that follows the update on the gateway, null until it starts.</summary>
    public GatewayActionRun? Action { get; private set; }

    /// <summary>How it ended, null until it has.</summary>
    public TaltedexUpdateEnd? End { get; private set; }

    public string? Note { get; private set; }

    public System.TimeSpan VersionReadDelay { get; set; } = System.TimeSpan.FromSeconds(5);

    public System.TimeSpan PollInterval { get; set; } = System.TimeSpan.FromSeconds(2);

    public bool SheetOpen { get; set; }

    public Action? Again { get; set; }

    /// <summary>Run once, when the sheet of an update that succeeded is closed.</summary>
    public Action? AfterUpdated { get; set; }

    /// <summary>When the update began working.</summary>
    public DateTimeOffset? WorkStarted { get; private set; }

    public bool IsRunning => Phase is PhaseKind.Checking or PhaseKind.Working;

    /// <summary>The check itself failed, before any update ran.</summary>
    public bool CheckFailed => Action is null && End is TaltedexUpdateEnd.Failed;

    /// <summary>
    /// An ended update, or one whose sheet is open, still counts as busy.
    /// </summary>
    public bool Busy => IsRunning || End is not null || SheetOpen;

    private void Notify() => Changed?.Invoke();

    public event Action? Changed;

    public event Action<TaltedexUpdateEnd>? Ended;

    public void Check() {
        Phase = PhaseKind.Checking;
        End = null;
        _refusal = null;
        Note = null;
        Action = null;
        Steps = new List<TaltedexUpdate.Step> {
            new(TaltedexUpdateStepId.Check, Title(TaltedexUpdateStepId.Check)) {
                State = TaltedexUpdateStepState.Active, Started = DateTimeOffset.Now,
            },
        };
        Notify();
        if (_api is null) return;
        _ = CheckAsync(_api);
    }

    private async Task CheckAsync(TaltedexUpdateApi api) {
        TaltedexUpdateCheck check;
        try { check = await api.CheckAsync(true); }
        catch (Exception error) {
            Finish(new TaltedexUpdateEnd.Failed(
                Unreachable(Name, InsightsWire.Reason(error))));
            return;
        }

        // Filed with the update center, so opening the screen again on the same
        // gateway recalls the answer instead of asking again.
        TaltedexUpdateCenter.Shared.Note(check, Key);

        // Asks the gateway directly only when the check did not carry the current version.
        var current = check.CurrentVersion ?? await api.VersionAsync();
        From = current;
        // A rollback target stands in when there is no newer source version.
        To = check.SourceVersion ?? check.RollbackTo;
        Commits = check.Commits;

        if (check.CouldNotCheck) {
            // Not "no updates", and no You're up to date either: that would be
            // asserting something was verified when nothing could be.
            Finish(new TaltedexUpdateEnd.Failed(check.Message ?? "Taltedex couldn’t reach its update source. Try again later."));
            return;
        }

        // This has to come after CouldNotCheck, so a check that could not run is never worded as
        // up to date.
        if (!check.UpdateAvailable) {
            Finish(new TaltedexUpdateEnd.UpToDate(From));
            return;
        }

        // Only asked once an update exists. A gateway with nothing to install says it is up to
        // date even if it could not apply one.
        if (!check.CanApply) {
            Finish(new TaltedexUpdateEnd.CantUpdateHere(
                TaltedexInstallWords.Method(check.InstallMethod) ?? check.Message ?? NotInPlace,
                check.Command));
            return;
        }

        // The step Check was already making is the one that asked, so what
        // that answered is the whole of it, never a second step standing up
        // to say the same thing again.
        var checkWasAt = Steps.FirstOrDefault()?.Started;
        // The steps are rebuilt from Gateway, so Steps[0] is Check. Each step opens with its Plan
        // text.
        Steps = Gateway.Select(id => new TaltedexUpdate.Step(id, Title(id)) { Detail = Plan(id) })
                       .ToList();
        Steps[0].State = TaltedexUpdateStepState.Done;
        Steps[0].Started = checkWasAt;
        Steps[0].Finished = DateTimeOffset.Now;
        // The finished Check keeps its original start, so its elapsed time covers the whole check.
        Steps[0].Detail = null;

        // A rollback is said before anyone confirms it.
        if (check.RollbackTo is { } r) Note = $"This moves {Name} back to release {r}.";
        Phase = PhaseKind.Asking;
        Notify();
    }

    /// <summary>Starts the update once the person has agreed to it.</summary>
    public void Confirm() {
        // Ignored unless the person is being asked. A second tap, or a tap after the end, cannot
        // start a second update.
        if (Phase != PhaseKind.Asking || _api is not { } api) return;
        Phase = PhaseKind.Working;
        WorkStarted = DateTimeOffset.Now;
        // The refusal is kept and rethrown, so the run still ends as failed and ActionEnded can
        // word it from the refusal.
        Begin(async () => {
            try { return await api.StartAsync(); }
            catch (TaltedexUpdateRefusal refusal) {
                // Kept so the end can say why the gateway won't update itself.
                _refusal = refusal;
                throw;
            }
        });
    }

    /// <summary>Follows an update already running on the gateway.</summary>
    public void Follow() {
        Steps = Gateway.Select(id => new TaltedexUpdate.Step(id, Title(id))).ToList();
        // Check is marked done with no Started or Finished, so StepDetail shows no elapsed time
        // for it.
        Steps[0].State = TaltedexUpdateStepState.Done;
        Phase = PhaseKind.Working;
        // Nothing is started here. The begin function only returns "taltedex-update" where Confirm
        // would return what StartAsync answered.
        Begin(() => Task.FromResult("taltedex-update"));
    }

    private void Begin(Func<Task<string>> begin) {
        if (_api is not { } api) return;

        // The run gives the gateway up to three hours, enough to wait out a long drain.
        var run = new GatewayActionRun(
            (n, ct) => api.StatusAsync(n, ct)) {
            Patience = TimeSpan.FromHours(3),
            Interval = PollInterval,
        };
        run.OnRead = Read;
        run.OnFinish = _ => ActionEnded();
        run.OnUntracked = ActionEnded;
        run.Changed += Notify;
        Action = run;
        // Each run starts from empty progress, so nothing carries over from an earlier run.
        Progress = new();
        Apply();
        Notify();
        run.Start(begin);

        // Only one ticker loop may run. A new Begin cancels the last one.
        _ticker?.Cancel();
        // The loop holds its own source, so cancelling a later ticker never stops this one by
        // mistake, and the reverse.
        var ticker = _ticker = new CancellationTokenSource();
        // Every 20 s the steps are derived again from Progress, even when no status answer
        // arrives. The loop stops when the phase leaves Working or the ticker is cancelled.
        _ = Task.Run(async () => {
            while (!ticker.IsCancellationRequested) {
                try { await Task.Delay(TimeSpan.FromSeconds(20), ticker.Token); }
                catch (OperationCanceledException) { break; }
                if (Phase != PhaseKind.Working) return;
                Apply();
                Notify();
            }
        });
    }

    /// <summary>Each status answer updates the progress and the steps.</summary>
    private void Read(GatewayActionStatus? answer) {
        if (answer is not null) Progress.Read(answer, null);
        else Progress.Unanswered();
        Apply();
        Notify();
    }

    /// <summary>Brings the steps in line with the progress.</summary>
    private void Apply() {
        // Once the phase has left Working, late status answers no longer touch the steps.
        if (Phase != PhaseKind.Working) return;
        foreach (var id in Gateway) {
            // Confirm is set only by ActionEnded, never from progress.
            if (id == TaltedexUpdateStepId.Confirm) continue;   // set once the run has ended
            var state = Progress.State(id);
            string? detail = id switch {
                TaltedexUpdateStepId.Drain => Progress.DrainDetail(_botName),
                TaltedexUpdateStepId.Install => state == TaltedexUpdateStepState.Active ? Installing : null,
                TaltedexUpdateStepId.Restart => state == TaltedexUpdateStepState.Active ? Restarting(Name) : null,
                _ => null,
            };
            SetStep(id, state, detail);
        }
    }

    private void ActionEnded() {
        _ticker?.Cancel();
        if (Phase != PhaseKind.Working || _api is not { } api) return;

        // What the updater itself reported of its own refusal, so this is
        // not guessed at from anything else.
        if (_refusal is { } refusal) {
            Finish(new TaltedexUpdateEnd.CantUpdateHere(
                TaltedexInstallWords.Method(refusal.Code) ?? refusal.Message,
                refusal.Command));
            return;
        }

        // The updater's own account of a failure takes precedence.
        if (Action?.Phase is ActionPhase.Failed failure) {
            Finish(new TaltedexUpdateEnd.Failed(failure.Reason));
            return;
        }

        // Nothing reported a failure: steps the run never showed finishing are
        // done, a drain that never happened was skipped, and the version is read.
        if (!(Progress.ExitCode is { } code && code != 0 || Progress.Receipt is { Failed: true })) {
            foreach (var id in new[] {
                TaltedexUpdateStepId.Check, TaltedexUpdateStepId.Drain,
                TaltedexUpdateStepId.Install, TaltedexUpdateStepId.Restart,
            }) {
                var state = Steps.FirstOrDefault(s => s.Id == id)?.State;
                if (state is TaltedexUpdateStepState.Waiting or TaltedexUpdateStepState.Active)
                    SetStep(id, id == TaltedexUpdateStepId.Drain && Progress.Drain is null
                        ? TaltedexUpdateStepState.Skipped : TaltedexUpdateStepState.Done);
            }
            SetStep(TaltedexUpdateStepId.Confirm, TaltedexUpdateStepState.Active, Reading(Name));
            Notify();
        }

        var lines = Action?.Lines ?? Array.Empty<string>();
        // Prefers the exit code the progress reported. Otherwise a finished run counts as 0 when
        // Ok and 1 when not. A run that never reached Finished leaves it null.
        var exit = Progress.ExitCode
            ?? (Action?.Phase is ActionPhase.Finished finished ? (finished.Ok ? 0 : 1) : (int?)null);
        var before = From;
        _ = Task.Run(async () => {
            // Asked for only as a fallback, when the progress did not carry it.
            var receipt = Progress.Receipt
                       ?? await api.ReceiptAsync();

            string? after = null;

            // Stops waiting at the real outcome rather than a guess at when a
            // restart is done: a non-zero exit or a reported failure will not
            // improve by waiting.
            for (int attempt = 0; attempt < 18; attempt++) {
                if (await api.VersionAsync() is { } read) {
                    after = read;
                    // With no earlier version to compare, the first answer is taken. A different
                    // version ends the wait at once. The same version keeps reading until
                    // StopsReading agrees, given the attempt number and the exit code.
                    if (before is null || !TaltedexUpdateEnd.VersionsMatch(before, read)
                        || TaltedexUpdateEnd.StopsReading(attempt, exit))
                        break;
                }
                await Task.Delay(VersionReadDelay);
            }

            // Taltedex reporting one version installed while the gateway still
            // answers with another is said to the person, not left out.
            var end = TaltedexUpdateEnd.Gateway(exit, receipt, before, after, lines);
            // The installed-but-stale note wins over the receipt's own note. The installed version
            // comes from the receipt, or else from the completion line in the log.
            if ((receipt?.PostVersion
                    ?? TaltedexUpdateLog.Completed(lines)?.Item2) is { } installed
                && end is TaltedexUpdateEnd.Unchanged { Version: { } stale }
                && !TaltedexUpdateEnd.VersionsMatch(installed, stale))
                Note = $"Taltedex says it installed {installed}, but {Name} still " +
                       $"reports {stale}. Restarting Taltedex may finish it.";
            else if (end is TaltedexUpdateEnd.Updated)
                // The gateway's own description of what the update involves.
                Note = receipt?.Owed;

            if (end is TaltedexUpdateEnd.Updated) {
                // So the update center stops offering an update to a gateway
                // that is no longer behind.
                if (TaltedexUpdateCenter.Shared.CheckFor(Key) is { } known)
                    TaltedexUpdateCenter.Shared.Note(
                        known with { UpdateAvailable = false, Behind = 0, CurrentVersion = after }, Key);
            }

            Finish(end);
        });
    }

    /// <summary>Moves a step to a state, stamping when it started and finished.</summary>
    private void SetStep(TaltedexUpdateStepId id, TaltedexUpdateStepState state, string? detail = null) {
        var step = Steps.FirstOrDefault(s => s.Id == id);
        if (step is null) return;
        var previous = step.State;
        // Repeated answers with the same state and detail change nothing, so no timestamps are
        // restamped.
        if (previous == state && step.Detail == detail) return;

        step.State = state;
        // Done drops its detail, so StepDetail shows the elapsed time instead.
        step.Detail = state == TaltedexUpdateStepState.Done ? null : detail;
        // Started is stamped only on entering Active, so a detail change while active keeps the
        // original start.
        if (state == TaltedexUpdateStepState.Active && previous != TaltedexUpdateStepState.Active)
            step.Started = DateTimeOffset.Now;

        // A followed update has no Confirm to set this, so the first active
        // step does.
        if (state == TaltedexUpdateStepState.Active && Phase == PhaseKind.Working
            && WorkStarted is null)
            WorkStarted = DateTimeOffset.Now;

        // Finished is stamped only on the transition, so it records when the step first ended.
        if ((state is TaltedexUpdateStepState.Done or TaltedexUpdateStepState.Skipped)
            && previous != state)
            step.Finished = DateTimeOffset.Now;
    }

    private void Finish(TaltedexUpdateEnd end) {
        // Active steps take the outcome. Updated and Unchanged tick them done, and Failed marks
        // them failed. Every other end puts them back to waiting, and any waiting step loses its
        // detail so no plan text lingers.
        _ticker?.Cancel();
        foreach (var step in Steps) {
            if (step.State == TaltedexUpdateStepState.Active) {
                if (end is TaltedexUpdateEnd.Updated or TaltedexUpdateEnd.Unchanged) {
                    step.State = TaltedexUpdateStepState.Done;
                    step.Finished = DateTimeOffset.Now;
                }
                else if (end is TaltedexUpdateEnd.Failed) {
                    step.State = TaltedexUpdateStepState.Failed;
                    step.Finished = DateTimeOffset.Now;
                    step.Detail = null;
                }
                else
                    // Left waiting rather than done, so the end explains it
                    // rather than a checkmark.
                    step.State = TaltedexUpdateStepState.Waiting;
            }
            if (step.State == TaltedexUpdateStepState.Waiting) step.Detail = null;
        }
        Phase = PhaseKind.Ended;
        End = end;
        Notify();
        // An abandoned check still ends, so the sheet state is right. Only the Ended event is held
        // back.
        if (_abandoned is false) Ended?.Invoke(end);
    }

    /// <summary>The sheet was closed: a finished run is let go, and one that
    /// never started is abandoned.</summary>
    public void SheetClosed() {
        SheetOpen = false;

        // A finished run was only kept for the sheet showing it.
        if (Phase == PhaseKind.Ended && TaltedexUpdateCenter.Shared.Run(Key) == this)
            TaltedexUpdateCenter.Shared.Forget(Key);

        if (End is TaltedexUpdateEnd.Updated && AfterUpdated is { } afterUpdated) {
            // Cleared before the call, so it runs at most once even if closing happens again.
            AfterUpdated = null;
            afterUpdated();
        }

        // Only a check still waiting for its answer, or an offer not yet accepted, is abandoned.
        // Working runs keep going with the sheet closed.
        if (Phase == PhaseKind.Asking
            || (Phase == PhaseKind.Checking && Action is null)) {
            if (TaltedexUpdateCenter.Shared.Run(Key) == this) {
                TaltedexUpdateCenter.Shared.Forget(Key);

                // Nothing was started, so its end is no one's to hear.
                _abandoned = true;
            }
        }
        Notify();
    }

    /// <summary>A plain-text account of the update, scrubbed, for copying.</summary>
    public string Details() {
        var parts = new List<string> { $"Update Taltedex on {Name}", Headline };
        if (Line is { } line) parts.Add(line);
        // The cast gives both sides of ?? the same type.
        parts.AddRange(Action?.Lines ?? Array.Empty<string>());
        return InsightsWire.Scrubbed(string.Join("\n", parts));
    }

    /// <summary>The command to run by hand when the gateway can't update itself.</summary>
    public string? CommandToCopy => End is TaltedexUpdateEnd.CantUpdateHere { Command: { } c } ? c : null;

    /// <summary>What the row says under its title.</summary>
    public string? RowStatus => Phase switch {
        PhaseKind.Working => Steps.FirstOrDefault(s => s.State == TaltedexUpdateStepState.Active) is
        {
            // With a detail the row reads as "Install: Installing the new Taltedex". Without one it
            // is just the title.
            Detail: { } d, Title: var t,
        } ? $"{t}: {d}"
          : Steps.FirstOrDefault(s => s.State == TaltedexUpdateStepState.Active)?.Title,
        PhaseKind.Ended => Headline,
        _ => null,
    };

    /// <summary>
    /// Every phase after Checking reads as updating, including Asking and Ended.
    /// </summary>
    public string RowTitle => Phase switch {
        PhaseKind.Checking => $"Checking {Name} for Updates…",
        _ => $"Updating {Name}…",
    };

    /// <summary>One place the detail under a step is decided, so the screens
    /// cannot reach different answers about the same step.</summary>
    public static string? StepDetail(TaltedexUpdate.Step step) => step.State switch {
        TaltedexUpdateStepState.Done => step.Started is { } a && step.Finished is { } f
            ? TaltedexUpdateWords.Elapsed((int)Math.Max(0, (f - a).TotalSeconds))
            : null,
        TaltedexUpdateStepState.Skipped => SkippedWords(step.Id),
        _ => step.Detail,
    };

    /// <summary>Whether the updater wrote any output.</summary>
    public bool HasOutput => (Action?.Lines.Count ?? 0) > 0;
}
