/*
 * Builds the detail pane for the job under one key and rebuilds the whole body each time
 * StoreChanged runs. The runs list lives in its own panel, which only LoadRuns fills; it is read
 * again only when the job differs from the one last shown. Buttons and run rows look the job up
 * again when clicked, so they act on the store's newest copy. When the store drops the key, the
 * last copy stays on screen with a note in place of the buttons.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Taltedex.Core.Jobs;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;

namespace IxdaZo.Features.Jobs;

/// <summary>The open job beside the list: its owner, status, schedule, delivery and prompt, the
/// actions of its menu as buttons, and its recent runs. A run opens through the page, which pushes
/// the run's chat or document over this view. The view reads the job from the store by key on
/// every StoreChanged, so it always shows the store's current copy.</summary>
internal sealed class JobDetailView : UserControl
{
    private readonly JobsStore _store;
    private readonly JobActions _actions;
    private readonly string _key;
    private readonly Action<CronJob, CronRun> _openRun;
    private readonly StackPanel _body = new() { Spacing = 4, Padding = new Thickness(24, 16, 24, 24), MaxWidth = 720 };
    /// <summary>
    /// The same panel instance is placed under each rebuilt body; only LoadRuns changes its
    /// children.
    /// </summary>
    private readonly StackPanel _runs = new() { Spacing = 2 };
    private CronJob? _shown;
    private bool _removed;
    /// <summary>
    /// Counts run reads started. LoadRuns keeps its own number and compares it with this one to
    /// tell whether a newer read has begun since.
    /// </summary>
    private int _runsRead;

    public JobDetailView(JobsStore store, JobActions actions, string key, Action<CronJob, CronRun> openRun)
    {
        _store = store;
        _actions = actions;
        _key = key;
        _openRun = openRun;
        Content = new ScrollViewer { Content = _body, HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled };
        AutomationProperties.SetAutomationId(this, "job.detail");
        // Runs from the constructor so the first render happens at once. If the key is already
        // missing, _shown is null and the body stays empty.
        StoreChanged();
    }

    /// <summary>Re-reads the job; its runs are read again when the job itself changed.</summary>
    public void StoreChanged()
    {
        var job = _store.Job(_key);
        // A job the store no longer holds keeps its last copy on screen, marked as removed.
        if (job == null) { if (_shown != null) MarkRemoved(); return; }
        // A first show, or any job that is != the shown one, triggers a run reload. An equal job
        // only re-renders the body.
        var changed = _shown == null || job != _shown;
        _shown = job;
        // Clearing the mark means a job that comes back under the same key gets its buttons again.
        _removed = false;
        Render(job);
        if (changed) LoadRuns(job);
    }

    /// <summary>The job went away elsewhere: what was shown stays, without its actions.</summary>
    public void MarkRemoved()
    {
        // Repeat calls do nothing, and if nothing was ever shown there is nothing to keep.
        if (_removed || _shown == null) return;
        _removed = true;
        Render(_shown);
    }

    private void Render(CronJob job)
    {
        _body.Children.Clear();
        // One timestamp for the whole render, so the status, schedule and last-run words agree
        // with each other.
        var now = DateTimeOffset.Now;
        var head = new Grid { ColumnSpacing = 12 };
        head.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        head.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        head.Children.Add(JobsUi.Face(job.Owner, 44));
        var titles = new StackPanel { Spacing = 2 };
        titles.Children.Add(JobsUi.Text(_store.Title(job), 20, null, true, true, 0));
        titles.Children.Add(JobsUi.Text(JobsServices.BotName(job.Owner), 13, JobsUi.Secondary, false, false, 0));
        titles.WithColumn(1);
        head.Children.Add(titles);
        _body.Children.Add(head);

        if (_removed)
        {
            _body.Children.Add(JobsUi.Text("This job was removed on your gateway.", 13, JobsUi.Orange));
        }
        else
        {
            var buttons = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, Margin = new Thickness(0, 12, 0, 4) };
            // While the store reports the job busy, Run Now, Pause/Resume and Edit are disabled;
            // Delete stays enabled.
            var busy = _store.IsBusy(job);
            buttons.Children.Add(Action("Run Now", "job.run", !busy, () => _actions.RunNow(Current(job))));
            buttons.Children.Add(Action(JobWords.IsPaused(job) ? "Resume" : "Pause", "job.pause", !busy,
                () => _actions.TogglePause(Current(job))));
            buttons.Children.Add(Action("Edit…", "job.edit", !busy, () => _actions.Edit(Current(job))));
            buttons.Children.Add(Action("Delete", "job.delete", true, () => _actions.Delete(Current(job))));
            _body.Children.Add(buttons);
        }

        var facts = new StackPanel();
        var status = JobWords.StatusWord(job, now);
        // The status word picks the color: "Last run failed" is red, "Overdue" is orange, and any
        // other status uses the default.
        facts.Children.Add(JobsUi.Labeled("Status", status,
            status == "Last run failed" ? JobsUi.Red : status == "Overdue" ? JobsUi.Orange : null));
        facts.Children.Add(JobsUi.Separator());
        facts.Children.Add(JobsUi.Labeled("Schedule", JobWords.ScheduleWords(job, now)));
        facts.Children.Add(JobsUi.Separator());
        // A job with no Deliver value is described as delivering to local.
        facts.Children.Add(JobsUi.Labeled("Delivers To", JobWords.HumanDeliver(job.Deliver ?? "local", job.Origin,
            JobDelivery.Labels, JobWords.KnownChatNames(_store.Jobs))));
        if (!string.IsNullOrEmpty(job.Model))
        {
            facts.Children.Add(JobsUi.Separator());
            facts.Children.Add(JobsUi.Labeled("Model", job.Model!));
        }
        if (JobWords.LastRunNote(job, now) is { } last)
        {
            facts.Children.Add(JobsUi.Separator());
            facts.Children.Add(JobsUi.Labeled("Last Run", last));
        }
        // The error row needs both a failed last run and a non-empty summary of LastError.
        if (JobWords.LastRunFailed(job) && JobWords.LastErrorSummary(job.LastError) is { Length: > 0 } error)
        {
            facts.Children.Add(JobsUi.Separator());
            facts.Children.Add(JobsUi.Labeled("Error", error, JobsUi.Red));
        }
        _body.Children.Add(JobsUi.Card(facts));

        var description = JobWords.JobDescription(job);
        if (description.Length > 0)
        {
            // Script-only jobs label their description as Script; all others label it as Prompt.
            _body.Children.Add(JobsUi.Header(JobWords.JobIsScriptOnly(job) ? "Script" : "Prompt"));
            var text = JobsUi.Text(description, 14);
            text.IsTextSelectionEnabled = true;
            _body.Children.Add(JobsUi.Card(text));
        }

        _body.Children.Add(JobsUi.Header("Runs"));
        _body.Children.Add(JobsUi.Card(_runs, new Thickness(6)));
    }

    /// <summary>
    /// Click handlers captured the job at render time. This prefers the store's copy at click time
    /// and falls back to the captured one only when the store no longer holds the key.
    /// </summary>
    private CronJob Current(CronJob job) => _store.Job(_key) ?? job;

    private static Button Action(string text, string id, bool enabled, Action click)
    {
        var b = new Button { Content = text, IsEnabled = enabled };
        AutomationProperties.SetAutomationId(b, id);
        b.Click += (_, _) => click();
        return b;
    }

    private async void LoadRuns(CronJob job)
    {
        // Only the latest read fills the list; an older one that answers late is dropped.
        var read = ++_runsRead;
        // The placeholder replaces the old rows at once, even while an earlier read is still
        // pending.
        _runs.Children.Clear();
        _runs.Children.Add(JobsUi.Text("Loading…", 13, JobsUi.Secondary));
        List<CronRun> runs;
        try { runs = await _store.LoadRunsAsync(job); }
        catch (Exception ex)
        {
            // A failure from a superseded read is ignored, so it cannot overwrite the rows of a
            // newer read.
            if (read != _runsRead) return;
            _runs.Children.Clear();
            _runs.Children.Add(JobsUi.Text("Couldn’t load runs. " + ex.Message, 13, JobsUi.Red));
            return;
        }
        // A late success from an older read is dropped for the same reason.
        if (read != _runsRead) return;
        _runs.Children.Clear();
        if (runs.Count == 0) { _runs.Children.Add(JobsUi.Text("No runs yet.", 13, JobsUi.Secondary)); return; }
        foreach (var run in runs) _runs.Children.Add(RunRow(job, run));
    }

    private UIElement RunRow(CronJob job, CronRun run)
    {
        var (title, subtitle) = JobWords.CronRunLabel(run);
        var stack = new StackPanel { Spacing = 1 };
        stack.Children.Add(JobsUi.Text(title, 14, null, false, false, 0));
        if (subtitle.Length > 0) stack.Children.Add(JobsUi.Text(subtitle, 12, JobsUi.Secondary, false, true, 2));
        // Runs whose Opens is Nothing become disabled buttons, so only runs with something to open
        // can be clicked.
        var opens = run.Opens is not RunOpens.Nothing;
        var button = new Button
        {
            Content = stack, HorizontalAlignment = HorizontalAlignment.Stretch,
            HorizontalContentAlignment = HorizontalAlignment.Stretch,
            Padding = new Thickness(10, 6, 10, 6), BorderThickness = new Thickness(0),
            Background = new SolidColorBrush(Microsoft.UI.Colors.Transparent), IsEnabled = opens,
        };
        AutomationProperties.SetName(button, subtitle.Length > 0 ? title + ", " + subtitle : title);
        AutomationProperties.SetAutomationId(button, "job.run." + run.Id);
        button.Click += (_, _) => _openRun(Current(job), run);
        return button;
    }
}
