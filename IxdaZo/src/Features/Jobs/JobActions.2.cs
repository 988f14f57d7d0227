using Taltedex.Core.Jobs;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;

namespace IxdaZo.Features.Jobs;

/// <summary>
/// The mutating actions for jobs (§5.6) — Run Now, Pause/Resume, Delete, New Job, Edit.
///
/// <para>Every dialog here runs under ONE gate. <c>ContentDialog</c> admits exactly
/// one open dialog per XAML root, and <c>ShowAsync</c> on a second one THROWS rather than
/// queueing — so the gate keeps one dialog open at a time, and each <see cref="ContentDialog"/>
/// gets its XamlRoot set first.</para>
///
/// <para>Decision lives in the models; these are the dialogs and the HUD lines.</para>
/// </summary>
internal sealed class JobActions
{
    private readonly JobsStore _store;
    private readonly Func<XamlRoot?> _root;
    private readonly Action<string> _hud;
    private readonly DispatcherQueue _ui;

    /// <summary>
    /// One dialog at a time — across run, pause, delete and failure dialogs alike.
    /// </summary>
    private static readonly SemaphoreSlim DialogGate = new(1, 1);

    public JobActions(JobsStore store, Func<XamlRoot?> root, Action<string> hud)
    {
        _store = store; _root = root; _hud = hud;
        // The queue is captured on the constructing thread. Off a UI thread GetForCurrentThread
        // returns null, so this must be built on the UI thread.
        _ui = DispatcherQueue.GetForCurrentThread();
    }

    /// <summary>Raised after a successful delete, with the job — so the page can step off a detail pane that just went away.</summary>
    public Action<CronJob>? OnDeleted { get; set; }

    /// <summary>Raised after the editor creates a job, with the key of the job to open. Only on a real create; an edit, a cancelled or a refused editor never raises it.</summary>
    public Action<string>? OnCreated { get; set; }

    /// <summary>The profile shown in the window RIGHT NOW, read at the moment the editor opens.
    /// Without it the editor falls back to <see cref="JobsStore.Scope"/>.</summary>
    public Func<string>? CurrentScope { get; set; }

    /// <summary>The gateway under management.</summary>
    public JobsStore Store => _store;

    /// <summary>
    /// Show <paramref name="dialog"/> — one at a time; a second caller waits until the open
    /// dialog closes. Returns <see cref="ContentDialogResult.None"/> when there is no XAML root
    /// yet, since no dialog can be opened without one.
    /// </summary>
    public static async Task<ContentDialogResult> ShowAsync(ContentDialog dialog, XamlRoot? xamlRoot)
    {
        // This returns before the gate is taken, so a call with no root never waits and never
        // shows anything. Callers that compare against Primary read this as a cancel.
        if (xamlRoot is null) return ContentDialogResult.None;
        dialog.XamlRoot = xamlRoot;

        // The gate is static, so dialogs from every JobActions instance queue behind one another.
        // A waiter blocks until the open dialog closes, and the gate is released even if ShowAsync
        // throws.
        await DialogGate.WaitAsync();
        try
        {
            return await dialog.ShowAsync();
        }
        finally { DialogGate.Release(); }
    }

    private void Refused() => _hud("Changes are off for this gateway.");

    /// <summary>
    /// HUD lines, callbacks and failure dialogs touch UI, so they are posted to the captured queue.
    /// </summary>
    private void OnUi(Action a) => _ui.TryEnqueue(new DispatcherQueueHandler(a));

    // ── Run Now ────────────────────────────────────────────────────────

    /// <summary>The confirmation words for Run Now: its alert title and body.</summary>
    public (string Title, string Body) RunCopy(CronJob job)
    {
        var (title, body) = JobWords.RunNowCopy(_store.Title(job), job.Deliver ?? "local", job.Origin,
            JobDelivery.Labels, JobWords.KnownChatNames(_store.Jobs));
        return (JobWords.RunAlertTitle(title), body);
    }

    public async void RunNow(CronJob job)
    {
        // Checking before the dialog means a read-only gateway never asks for a confirmation it
        // would then refuse.
        if (_store.ReadOnlyGateway) { Refused(); return; }

        var (title, body) = RunCopy(job);
        var dialog = new ContentDialog { Title = title, Content = body, PrimaryButtonText = "Run", CloseButtonText = "Cancel", DefaultButton = ContentDialogButton.Primary };
        if (await ShowAsync(dialog, _root()) != ContentDialogResult.Primary) return;

        await PerformRunAsync(job);
    }

    /// <summary>Fire the job and report — shared by Run Now and New Job → Run Now, which skips the confirmation because the sheet is their confirmation.</summary>
    private async Task PerformRunAsync(CronJob job)
    {
        var r = await _store.RunNowAsync(job);
        OnUi(() =>
        {
            switch (r.Kind)
            {
                case RunKind.Fired:
                    _hud("Run Started");
                    break;
                case RunKind.Busy:
                    _hud("Still Running on Your Gateway");
                    break;
                case RunKind.ReadOnlyGateway:
                    Refused();
                    break;
                case RunKind.Rejected:
                    // A null reason leaves the dialog body empty.
                    Failure("Couldn’t Run Job", r.Reason ?? "", null);
                    break;
                case RunKind.PauseNotRestored:
                    Failure("Couldn’t Restore Pause", "Couldn’t restore the job’s paused state after running. Check its schedule.", null);
                    break;
                default:
                    // Only this default case offers a retry. It re-reads the job by key and goes
                    // back through RunNow, so the confirmation is shown again. Rejected and
                    // PauseNotRestored offer no retry.
                    Failure("Couldn’t Run Job", r.Reason ?? "", () => RunNow(_store.Job(job.Key) ?? job));
                    break;
            }
        });
    }

    // ── Pause / Resume ─────────────────────────────────────────────────

    public async void TogglePause(CronJob job)
    {
        if (_store.ReadOnlyGateway) { Refused(); return; }
        // The direction comes from the snapshot passed in. A retry passes a freshly read job, so
        // it recomputes whether to pause or resume.
        var pause = !JobWords.IsPaused(job);
        var r = await _store.SetPausedAsync(job, pause);   // ReadOnlyGateway can only mean the flag flipped since reading it above — rare, and still worth a line.
        OnUi(() =>
        {
            // A successful write shows no HUD line. Only a refusal or a failure is reported.
            if (r.Kind == WriteKind.ReadOnlyGateway) { Refused(); return; }
            if (r.Kind == WriteKind.Failed)
                Failure(pause ? "Couldn’t Pause Job" : "Couldn’t Resume Job", r.Reason ?? "", () => TogglePause(_store.Job(job.Key) ?? job));
        });
    }

    // ── Delete ─────────────────────────────────────────────────────────

    public async void Delete(CronJob job)
    {
        if (_store.ReadOnlyGateway) { Refused(); return; }

        var confirm = new ContentDialog
        {
            Title = "Delete Job?",
            Content = $"This will remove “{_store.Title(job)}” permanently. It will stop firing immediately.",
            PrimaryButtonText = "Delete Job", CloseButtonText = "Cancel", DefaultButton = ContentDialogButton.Close,
        };
        if (await ShowAsync(confirm, _root()) != ContentDialogResult.Primary) return;

        var r = await _store.DeleteAsync(job);
        OnUi(() =>
        {
            switch (r.Kind)
            {
                case WriteKind.Fired:
                    OnDeleted?.Invoke(job);
                    break;
                case WriteKind.ReadOnlyGateway:
                    Refused();
                    break;
                default:
                    // The retry reuses the original job and shows the confirmation again.
                    Failure("Couldn’t Delete Job", r.Reason ?? "", () => Delete(job));
                    break;
            }
        });
    }

    // ── New / Edit ─────────────────────────────────────────────────────

    private static List<(string Name, string Display)> EditorBots()
        => JobsServices.Bots().Select(b => (b.Name, b.DisplayName)).ToList();

    public void NewJob(Blueprint? blueprint = null)
    {
        if (_store.ReadOnlyGateway) { Refused(); return; }
        var bots = EditorBots();
        // A BLUEPRINT is already addressed — its list named a specific gateway, and that is
        // where it is filed and where it must be run from. Only a FREE-FORM job is addressed
        // by whatever owner the window is showing.
        var shown = CurrentScope?.Invoke() ?? _store.Scope;
        // A blueprint always uses ListProfile. Otherwise, if the shown scope is "all", the first
        // bot's Name is used, or "default" when there are no bots. Any other scope is used as it
        // stands.
        var profile = blueprint is not null ? _store.ListProfile : shown == "all" ? (bots.Count > 0 ? bots[0].Name : "default") : shown;
        Present(new JobEditorModel(_store, null, bots, profile, blueprint));
    }

    public void Edit(CronJob job)
    {
        if (_store.ReadOnlyGateway) { Refused(); return; }
        // Re-read the job by its STABLE key, so the editor reflects the gateway's stored record
        // and not a UI-enriched copy of it.
        var current = _store.Job(job.Key) ?? job;
        // Edit is owner-scoped: pinned to current.Owner.
        Present(new JobEditorModel(_store, current, EditorBots(), current.Owner, null));
    }

    private async Task Present(JobEditorModel model)
    {
        var outcome = await JobEditorDialog.ShowAsync(model, _root());
        switch (outcome.Kind)
        {
            case EditorOutcomeKind.Created:
                _hud("Job Created");
                OnCreated?.Invoke(outcome.Key!);
                if (model.Form.RunNow)
                {
                    // Prefer the loaded job by its key; the model's own copy covers the case
                    // where it has not landed yet.
                    var made = outcome.Key is not null ? _store.Job(outcome.Key) : null;
                    // This falls back to the model's copy when the key is null or the store has
                    // not loaded the job yet.
                    if (made is null) made = model.Created;

                    // No confirmation is shown here, because the editor sheet served as one.
                    if (made is not null) await PerformRunAsync(made);
                    else Failure("Couldn’t Start the First Run", "The job was made. Run it from its page with Run Now.", null);
                }
                break;
            case EditorOutcomeKind.Updated:
                _hud("Job Saved");
                break;
        }
    }

    // ── Failure ────────────────────────────────────────────────────────

    public async void Failure(string title, string reason, Action? retry)
    {
        var dialog = new ContentDialog { Title = title, Content = reason, CloseButtonText = "OK" };
        // Try Again appears only when a retry is given, and it becomes the Enter default.
        if (retry is not null) { dialog.PrimaryButtonText = "Try Again"; dialog.DefaultButton = ContentDialogButton.Primary; }
        // The retry runs only after ShowAsync has released the gate in its finally, so the retry's
        // own dialogs can take the gate instead of waiting on the one that just closed.
        if (await ShowAsync(dialog, _root()) == ContentDialogResult.Primary) retry?.Invoke();
    }

    // ── Context menu (§5.6) ────────────────────────────────────────────

    public MenuFlyout Menu(CronJob job)
    {
        // Busy is read once, when the menu is built. It disables Run, Pause and Edit, but Delete
        // stays enabled.
        var busy = _store.IsBusy(job);

        var run = new MenuFlyoutItem { Text = "Run Now", Icon = new FontIcon { Glyph = "\uE945" }, IsEnabled = !busy };
        // Each handler re-reads the job by key at click time, since the menu may outlive the
        // snapshot it was built from.
        run.Click += (_, _) => RunNow(_store.Job(job.Key) ?? job);

        var paused = JobWords.IsPaused(job);
        var pause = new MenuFlyoutItem
        {
            Text = paused ? "Resume" : "Pause",
            Icon = new FontIcon { Glyph = paused ? "\uE768" : "\uE769" },
            IsEnabled = !busy,
        };
        pause.Click += (_, _) => TogglePause(_store.Job(job.Key) ?? job);

        var edit = new MenuFlyoutItem { Text = "Edit Job…", Icon = new FontIcon { Glyph = "\uE70F" }, IsEnabled = !busy };
        edit.Click += (_, _) => Edit(_store.Job(job.Key) ?? job);

        var delete = new MenuFlyoutItem { Text = "Delete Job", Icon = new FontIcon { Glyph = "\uE74D" }, Foreground = JobsUi.Red };
        delete.Click += (_, _) => Delete(_store.Job(job.Key) ?? job);

        var menu = new MenuFlyout();
        menu.Items.Add(run);
        menu.Items.Add(pause);
        menu.Items.Add(edit);
        menu.Items.Add(new MenuFlyoutSeparator());
        menu.Items.Add(delete);
        return menu;
    }
}
