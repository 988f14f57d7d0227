/*
 * Turns a job's menu choices into confirmed writes against a JobsStore, and acknowledges every
 * result. Each public action first checks the store's read-only flag. It then shows any
 * confirmation through the shared static gate, so only one ContentDialog is up at a time, and
 * awaits the store call. The outcome is marshalled back onto the UI dispatcher captured at
 * construction. There it becomes a hud notice, a callback to the screen, or a Failure dialog whose
 * retry re-enters the same action. Menu builds the row's flyout and resolves the job's latest
 * snapshot by key at click time, so each action works on current state rather than on the state
 * from when the menu opened.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Taltedex.Core.Jobs;
using Microsoft.UI;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using IxdaZo.Features.QuickActions;

namespace IxdaZo.Features.Jobs;

/// <summary>
/// The interactions available on a job — run now, pause, edit, delete — and the
/// small menu the screen puts them in. A service rather than view code so the two
/// screens that show jobs (the All Jobs list and the scheduled page) offer the
/// same actions without one of them reaching into the other; and so the deleted
/// seam and the run outcomes each live in one place.
///
/// Dialogs carry nothing but the already-worded copy those models produce —
/// "Run “Inbox Triage” Now?", "Couldn’t Run Job" — and every outcome is
/// acknowledged, since none of these calls can change anything until the next
/// scan and silence would read as the app ignoring the request.
/// </summary>
internal sealed class JobActions
{
    JobsStore store;
    /// <summary>
    /// Held as a function so that the XamlRoot is read fresh each time a dialog opens, rather than
    /// fixed at construction.
    /// </summary>
    System.Func<XamlRoot?> root;
    /// <summary>
    /// Receives the short acknowledgement strings such as "Run Started" or the read-only refusal.
    /// </summary>
    System.Action<string> hud;
    readonly DispatcherQueue _ui;

    public JobActions(JobsStore store, System.Func<XamlRoot?> root, System.Action<string> hud)
    {
        this.store = store; this.root = root; this.hud = hud;
        // GetForCurrentThread gives a queue only on a thread that has one, so this class must be
        // constructed on the UI thread for OnUi to work.
        _ui = DispatcherQueue.GetForCurrentThread();
    }

    /// <summary>
    /// Fires once a job is gone, for whatever was observing it alone — the
    /// scheduled page back to the overview, the detail page back to its list —
    /// rather than making every screen hook the menu item itself.
    /// </summary>
    public System.Action<CronJob>? OnDeleted { get; set; }

    /// <summary>
    /// Fires with the key a newly created job will carry, once the editor knows
    /// it — the All Jobs list selects it on its next scan.
    /// </summary>
    public System.Action<string>? OnCreated { get; set; }

    /// <summary>
    /// Where a new job belongs when nothing better is known — the gateway the
    /// screen is showing. "All gateways" is not one, so the screen asks rather
    /// than the service guessing.
    /// </summary>
    public System.Func<string>? CurrentScope { get; set; }

    /// <summary>
    /// The store every action writes through, handed on to the editor dialog so
    /// both read and write the one the screen is showing.
    /// </summary>
    public JobsStore Store => store;

    /// <summary>
    /// One dialog at a time across the whole screen. ContentDialog.ShowAsync
    /// throws if another dialog on the same root is already active, and an
    /// ill-timed second click — two rows' menus queueing confirmations, say —
    /// would surface that as an unhandled exception crashing the app.
    /// </summary>
    static readonly System.Threading.SemaphoreSlim DialogGate = new(1, 1);

    /// <summary>
    /// Shows <paramref name="dialog"/> once no other dialog on this screen is
    /// showing. Every dialog route on this screen presents through here — the
    /// actions and the editor alike — because a second ShowAsync on the same
    /// root throws. A request made while another dialog is up waits for the gate
    /// rather than failing, so openers queue in arrival order. Returns None when
    /// there is no root to show on.
    /// </summary>
    public static async Task<ContentDialogResult> ShowAsync(ContentDialog dialog, XamlRoot? xamlRoot)
    {
        // No root means no dialog, and taking the gate for it would hold it for
        // every caller that arrives while this one is still unwinding.
        if (xamlRoot == null) return ContentDialogResult.None;
        // The gate is static, so it is shared by every JobActions instance in the process, not
        // just this one; a second caller waits here until the first dialog closes.
        await DialogGate.WaitAsync();
        // Release sits in finally, so a dialog that throws while showing still frees the gate for
        // the next caller.
        try { return await IxdaZo.Services.SafeDialog.ShowAsync(xamlRoot, dialog); }
        finally { DialogGate.Release(); }
    }

    // A gateway managed outside IxdaZo is read-only: the write endpoints may
    // not be available there at all, and every action confirms before it writes.
    void Refused() => hud("Changes are off for this gateway.");

    // Continuations from awaited background work may resume off the UI thread.
    // Setting a WinUI control's property or building a dialog from there faults
    // natively rather than throwing managed, so route the tails back to the queue.
    void OnUi(System.Action a) => _ui.TryEnqueue(() => a());

    // MARK: copy — the exact wording the models produce, reachable without a root

    /// <summary>
    /// The title and body for the Run Now confirmation, in the order they render.
    /// The title is turned into the alert's heading here, so both can be read
    /// without a root.
    /// </summary>
    public (string Title, string Body) RunCopy(CronJob job)
    {
        // A job with no Deliver value is worded as delivering "local". Chat names are gathered
        // from every job in the store, not just this one.
        var copy = JobWords.RunNowCopy(store.Title(job), job.Deliver ?? "local", job.Origin,
            JobDelivery.Labels, JobWords.KnownChatNames(store.Jobs));
        return (JobWords.RunAlertTitle(copy.Title), copy.Detail);
    }

    // MARK: run now

    /// <summary>
    /// Run once, now. This fires a real agent so it confirms first; a blocked
    /// run is warned about in the body rather than the dialog refusing to open.
    /// </summary>
    public async void RunNow(CronJob job)
    {
        try
        {
            // Checked before building the dialog, so a read-only gateway never shows a
            // confirmation for a write that would be refused.
            if (store.ReadOnlyGateway) { Refused(); return; }
            var (title, body) = RunCopy(job);
            var confirm = new ContentDialog
            {
                Title = title,
                Content = body,
                PrimaryButtonText = "Run",
                CloseButtonText = "Cancel",
                DefaultButton = ContentDialogButton.Primary,
            };
            var result = await ShowAsync(confirm, root());
            // Cancel, dismissal, and the None that ShowAsync returns when there is no root all end
            // the action here, with nothing written.
            if (result != ContentDialogResult.Primary) return;
            // Awaited inside the try because this method is async void: an exception escaping it
            // would not reach any caller, so the catch here is the only place it is logged.
            await PerformRunAsync(job);
        }
        catch (System.Exception ex) { IxdaZo.Services.AppLog.Error("jobs", ex); }
    }

    /// <summary>
    /// Starts <paramref name="job"/> and voices whichever acknowledgement its
    /// outcome wants. Shared by Run Now and the editor's run-after-saving offer.
    /// </summary>
    async Task PerformRunAsync(CronJob job)
    {
        // The continuation after this await may run off the UI thread, which is why the whole
        // switch below is queued through OnUi.
        var result = await store.RunNowAsync(job);
        // The outcomes reach for the root — a failure dialog too — so they run
        // back on the UI thread.
        OnUi(() =>
        {
            switch (result.Kind)
            {
                case RunKind.Started:
                    // The copy says what this window actually knows: the request
                    // was accepted.
                    hud("Run Started");
                    break;
                // A run refused because the job is still busy is reported as a notice, not as a
                // failure dialog.
                case RunKind.StillRunning:
                case RunKind.AlreadyRunning:
                    hud("Still Running on Your Gateway");
                    break;
                // The store can report read-only at write time even though the flag checked before
                // the confirmation was clear; the same refusal notice is shown.
                case RunKind.Refused:
                    Refused();
                    break;
                case RunKind.Failed:
                    // A plain Failed result offers Try Again, resolving off the store's current
                    // snapshot as the default case does.
                    Failure("Couldn’t Run Job", result.Reason ?? "", () => RunNow(store.Job(job.Key) ?? job));
                    break;
                case RunKind.RestorePauseFailed:
                    Failure("Couldn’t Restore Pause",
                        "Couldn’t restore the job’s paused state after running. Check its schedule.", null);
                    break;
                default:
                    // The retry resolves off the store's current snapshot rather
                    // than the captured job, whose status may have moved on while
                    // the dialog was up.
                    Failure("Couldn’t Run Job", result.Reason ?? "", () => RunNow(store.Job(job.Key) ?? job));
                    break;
            }
        });
    }

    // MARK: pause / resume

    /// <summary>
    /// Pauses a running job or resumes a paused one. Deliberately unconfirmed:
    /// it is instant, visible, and reversed by selecting the same thing again —
    /// only the response has to be heard.
    /// </summary>
    public async void TogglePause(CronJob job)
    {
        try
        {
            if (store.ReadOnlyGateway) { Refused(); return; }
            // The direction comes from the snapshot passed in. For example, a paused job gives
            // pause = false, so the call resumes it, and the failure title then reads "Couldn’t
            // Resume Job".
            var pause = !JobWords.IsPaused(job);
            var result = await store.SetPausedAsync(job, pause);
            OnUi(() =>
            {
                // Any result other than ReadOnly or Failed shows nothing here.
                if (result.Kind == WriteKind.Refused) Refused();
                else if (result.Kind == WriteKind.Failed)
                    Failure(pause ? "Couldn’t Pause Job" : "Couldn’t Resume Job",
                        result.Reason ?? "", () => TogglePause(store.Job(job.Key) ?? job));
            });
        }
        catch (System.Exception ex) { IxdaZo.Services.AppLog.Error("jobs", ex); }
    }

    // MARK: delete

    /// <summary>
    /// Removes a job after the confirmation names it, since the store forgets it
    /// on the spot and its history has no way back. Acknowledged either way: a
    /// delete that fails and says nothing would read as a no-op.
    /// </summary>
    public async void Delete(CronJob job)
    {
        try
        {
            if (store.ReadOnlyGateway) { Refused(); return; }
            // DefaultButton is Close, so pressing Enter cancels the delete instead of confirming
            // it.
            var confirm = new ContentDialog
            {
                Title = "Delete Job?",
                Content = $"This will remove “{store.Title(job)}” permanently. It will stop firing immediately.",
                PrimaryButtonText = "Delete Job",
                CloseButtonText = "Cancel",
                DefaultButton = ContentDialogButton.Close,
            };
            var result = await ShowAsync(confirm, root());
            if (result != ContentDialogResult.Primary) return;

            var outcome = await store.DeleteAsync(job);
            OnUi(() =>
            {
                // OnDeleted fires only on a Done result, and receives the job as it was
                // captured before the delete.
                if (outcome.Kind == WriteKind.Done) OnDeleted?.Invoke(job);
                else if (outcome.Kind == WriteKind.Refused) Refused();
                else Failure("Couldn’t Delete Job", outcome.Reason ?? "", () => Delete(job));
            });
        }
        catch (System.Exception ex) { IxdaZo.Services.AppLog.Error("jobs", ex); }
    }

    // MARK: create / edit

    // The known bots, name and display name, as the editor offers them.
    static List<(string Name, string DisplayName)> EditorBots() =>
        JobsServices.Bots().Select(b => (b.Name, b.DisplayName)).ToList();

    public void NewJob(Blueprint? blueprint = null)
    {
        if (store.ReadOnlyGateway) { Refused(); return; }

        var bots = EditorBots();
        // A scope supplied by the screen takes precedence; the store's own Scope is used only when
        // no CurrentScope is set.
        var scope = CurrentScope?.Invoke() ?? store.Scope;
        // A create off a blueprint goes to the store's list profile. Otherwise
        // the job belongs to the gateway the screen is scoped to; under "All
        // gateways" it falls back to the first bot's name, or "default" when
        // there is none.
        var profile = blueprint != null ? store.ListProfile
            : scope == "all" ? (bots.Count() > 0 ? bots[0].Name : "default")
            : scope;
        // Passing null for the job makes the editor model a create; Edit below passes the existing
        // job instead.
        Present(new JobEditorModel(store, null, bots, profile, blueprint));
    }

    public void Edit(CronJob job)
    {
        if (store.ReadOnlyGateway) { Refused(); return; }
        // Edits start from the store's current copy under the same key, and the job's Owner is
        // passed as the editor's profile.
        var live = store.Job(job.Key) ?? job;
        Present(new JobEditorModel(store, live, EditorBots(), live.Owner));
    }

    async Task Present(JobEditorModel model)
    {
        try
        {
            // The root is read at the moment the editor opens, the same way the actions read it for
            // their confirmations.
            var outcome = await JobEditorDialog.ShowAsync(model, root());
            switch (outcome.Kind)
            {
                case EditorOutcomeKind.Created:
                    hud("Job Created");
                    OnCreated?.Invoke(outcome.Key!);
                    // Form.RunNow is the editor's offer to run the new job as soon as it is saved. The
                    // run's own acknowledgement follows the "Job Created" notice.
                    if (model.Form.RunNow)
                    {
                        // The store's copy under the outcome's own key first, then
                        // the model's record.
                        var job = (outcome.Key != null ? store.Job(outcome.Key) : null) ?? model.Created;
                        if (job != null) await PerformRunAsync(job);
                        else Failure("Couldn’t Start the First Run",
                            "The job was made. Run it from its page with Run Now.", null);
                    }
                    break;
                // Any other outcome kind, such as a dismissed editor, falls through with no notice.
                case EditorOutcomeKind.Saved:
                    hud("Job Saved");
                    break;
            }
        }
        catch (System.Exception ex) { IxdaZo.Services.AppLog.Error("jobs", ex); }
    }

    // MARK: acknowledgement

    /// <summary>
    /// Shows a failure with the store's own reason intact, and a way to try
    /// again when the failed call is worth repeating. Every model already worded
    /// the reason per gateway kind and refusal, so repeating that wording here
    /// would only be a second copy to keep in step.
    /// </summary>
    public async void Failure(string title, string reason, System.Action? retry)
    {
        try
        {
            // Callers pass an empty string when the store gave no reason, so the dialog may show
            // only its title.
            var dialog = new ContentDialog { Title = title, Content = reason, CloseButtonText = "OK" };
            // Without a retry, the dialog has only the OK button, and its result is always
            // ignored.
            if (retry != null)
            {
                dialog.PrimaryButtonText = "Try Again";
                dialog.DefaultButton = ContentDialogButton.Primary;
            }
            var result = await ShowAsync(dialog, root());
            // The retry runs only after ShowAsync has returned and released the gate. That lets
            // the retried action open its own confirmation without waiting on the gate this dialog
            // held.
            if (result == ContentDialogResult.Primary) retry?.Invoke();
        }
        catch (System.Exception ex) { IxdaZo.Services.AppLog.Error("jobs", ex); }
    }

    // MARK: menu

    public MenuFlyout Menu(CronJob job)
    {
        // Busy is sampled once, when the menu is built. It disables Run, Pause and Edit, but never
        // Delete or the favorites entry.
        var busy = store.IsBusy(job);
        var menu = new MenuFlyout();

        var run = new MenuFlyoutItem
        {
            Text = "Run Now",
            Icon = new FontIcon { Glyph = "\xE945" },
            IsEnabled = !busy,
        };
        // Each click handler looks the job up by key at click time and falls back to the captured
        // job if the store no longer has it.
        run.Click += (_, _) => RunNow(store.Job(job.Key) ?? job);

        // The Pause/Resume label and icon reflect the job as captured when the menu was built,
        // while TogglePause decides its direction from the snapshot looked up at click.
        var paused = JobWords.IsPaused(job);
        var pause = new MenuFlyoutItem
        {
            Text = paused ? "Resume" : "Pause",
            Icon = new FontIcon { Glyph = paused ? "\xE768" : "\xE769" },
            IsEnabled = !busy,
        };
        pause.Click += (_, _) => TogglePause(store.Job(job.Key) ?? job);

        var edit = new MenuFlyoutItem
        {
            Text = "Edit Job…",
            Icon = new FontIcon { Glyph = "\xE70F" },
            IsEnabled = !busy,
        };
        edit.Click += (_, _) => Edit(store.Job(job.Key) ?? job);

        var delete = new MenuFlyoutItem
        {
            Text = "Delete Job",
            Icon = new FontIcon { Glyph = "\xE74D" },
            Foreground = JobsUi.Red,
        };
        delete.Click += (_, _) => Delete(store.Job(job.Key) ?? job);

        menu.Items.Add(run);
        menu.Items.Add(pause);
        menu.Items.Add(edit);
        // The favorites entry reports whether the job was added or removed through the same hud as
        // the other actions.
        menu.Items.Add(FavoritesPinAction.ForJob(job.Key, store.Title(job),
            added => hud(added ? "Added to Favorites" : "Removed from Favorites")));
        // The separator and red foreground keep the destructive Delete apart from the other items
        // at the end of the menu.
        menu.Items.Add(new MenuFlyoutSeparator());
        menu.Items.Add(delete);

        return menu;
    }
}
