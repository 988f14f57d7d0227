/*
 * Builds and shows a modal dialog listing tiles currently being made and tiles on a schedule, with
 * buttons that hand every action back to caller-supplied callbacks. A summary of the scheduled
 * jobs, computed once when the dialog opens, picks the headline and which bulk buttons appear.
 * Each maker row and job row binds its buttons to that row's item. Most actions close the dialog
 * once their callback finishes, so none of the labels built here has to be refreshed.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Taltedex.Core.Insights;

namespace IxdaZo.Features.Insights;

internal static class TileActivityDialog
{
    /// <summary>
    /// The dialog does no work itself: running, pausing, cancelling and opening a chat are all
    /// delegated. Showing is done through the show delegate rather than by calling ShowAsync
    /// directly.
    /// </summary>
    public static async Task ShowAsync(XamlRoot root, IReadOnlyList<ActiveTileMaker> makers,
        IReadOnlyList<TileActivityRow> scheduled, Action<ActiveTileMaker> openMakerChat,
        Action<ActiveTileMaker> cancelMaker, Func<TileCronJob, Task> runJob, Func<TileCronJob, bool, Task> setJobPaused,
        Func<Task> updateAll, Func<bool, Task> setAllPaused, Func<ContentDialog, Task<ContentDialogResult>> show)
    {
        // Without a XamlRoot the dialog cannot be placed, so the method returns quietly without
        // calling any callback.
        if (root is null) return;
        // This snapshot of the jobs fixes the headline, the detail text and the
        // ActiveJobs/PausedJobs counts for the dialog's whole lifetime.
        var summary = TileActivitySummary.Summarize(scheduled.Select(s => s.Job), DateTimeOffset.Now);

        var dialog = new ContentDialog
        {
            Title = "Tile Activity",
            XamlRoot = root,
            CloseButtonText = "Done",
            DefaultButton = ContentDialogButton.Close
        };
        AutomationProperties.SetAutomationId(dialog, "tile.activity.sheet");

        var body = new StackPanel { Spacing = 14, MinWidth = 460, MaxWidth = 540 };

        var statusPanel = new StackPanel { Spacing = 4, Padding = new Thickness(14, 12, 14, 12) };
        statusPanel.Children.Add(Kit.Text(summary.Headline, 14, bold: true));
        var detail = summary.Detail;
        if (detail is not null) statusPanel.Children.Add(Kit.Text(detail, 12, secondary: true));
        // Bulk actions appear only when at least one scheduled job exists. Update All is then
        // always present, and Pause All and Resume All depend on the counts. With ActiveJobs 2 and
        // PausedJobs 1, all three show; with PausedJobs 0, Resume All is left out.
        if (scheduled.Count > 0)
        {
            var actions = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 8,
                Margin = new Thickness(0, 8, 0, 0)
            };
            var runAllButton = new Button { Content = "Update All Now", FontSize = 12, Padding = new Thickness(10, 4, 10, 5) };
            AutomationProperties.SetAutomationId(runAllButton, "tile.activity.update-all");
            // The button is disabled before the await so a second click cannot start another
            // update. The dialog closes only after the task completes, so if updateAll faults,
            // Hide is not reached.
            runAllButton.Click += async (_, _) =>
            {
                runAllButton.IsEnabled = false;
                await updateAll();
                dialog.Hide();
            };
            actions.Children.Add(runAllButton);
            if (summary.ActiveJobs > 0)
            {
                var pauseAllButton = new Button { Content = "Pause All Updates", FontSize = 12, Padding = new Thickness(10, 4, 10, 5) };
                AutomationProperties.SetAutomationId(pauseAllButton, "tile.activity.pause-all");
                pauseAllButton.Click += async (_, _) =>
                {
                    pauseAllButton.IsEnabled = false;
                    await setAllPaused(true);
                    dialog.Hide();
                };
                actions.Children.Add(pauseAllButton);
            }
            if (summary.PausedJobs > 0)
            {
                var resumeAllButton = new Button { Content = "Resume All Updates", FontSize = 12, Padding = new Thickness(10, 4, 10, 5) };
                AutomationProperties.SetAutomationId(resumeAllButton, "tile.activity.resume-all");
                resumeAllButton.Click += async (_, _) =>
                {
                    resumeAllButton.IsEnabled = false;
                    await setAllPaused(false);
                    dialog.Hide();
                };
                actions.Children.Add(resumeAllButton);
            }
            statusPanel.Children.Add(actions);
        }
        body.Children.Add(Kit.Card([statusPanel]));

        if (makers.Count > 0)
        {
            var rows = new List<UIElement>();
            foreach (var m in makers)
            {
                var row = new Grid
                {
                    Padding = new Thickness(14, 10, 14, 10),
                    ColumnSpacing = 10
                };
                row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

                // The spinner is always active because every maker row stands for work still in
                // progress.
                row.Children.Add(new ProgressRing { IsActive = true, Width = 16, Height = 16, VerticalAlignment = VerticalAlignment.Center });

                var legacyText = new StackPanel { Spacing = 2, VerticalAlignment = VerticalAlignment.Center };
                legacyText.Children.Add(Kit.Text(m.DisplayTitle, 13, bold: true));
                legacyText.Children.Add(Kit.Text($"{m.Bot.DisplayName} · {m.Status}", 11.5, secondary: true));
                Grid.SetColumn(legacyText, 1);
                row.Children.Add(legacyText);

                var legacyAct = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6, VerticalAlignment = VerticalAlignment.Center };
                var openButton = new Button { Content = "Open Chat", FontSize = 12, Padding = new Thickness(8, 3, 8, 4) };
                // Open Chat closes the dialog first and then calls openMakerChat, while Stop below
                // calls cancelMaker first and then closes.
                openButton.Click += (_, _) => { dialog.Hide(); openMakerChat(m); };
                var stopButton = new Button { Content = "Stop", FontSize = 12, Padding = new Thickness(8, 3, 8, 4) };
                stopButton.Click += (_, _) => { cancelMaker(m); dialog.Hide(); };
                legacyAct.Children.Add(openButton);
                legacyAct.Children.Add(stopButton);
                Grid.SetColumn(legacyAct, 2);
                row.Children.Add(legacyAct);

                rows.Add(row);
            }
            body.Children.Add(NewTileDialog.SectionBlock("In Progress", Kit.Card(rows)));
        }

        if (scheduled.Count > 0)
        {
            // One timestamp is shared by every row so that all status texts are computed against
            // the same instant. It is taken slightly later than the one used for the summary.
            var now = DateTimeOffset.Now;
            var rows = new List<UIElement>();
            foreach (var s in scheduled)
            {
                // The paused state is read once while the row is built, and both the button label
                // and the value passed to setJobPaused come from it.
                var paused = TileJobs.IsPaused(s.Job);
                var schedRow = new Grid
                {
                    Padding = new Thickness(14, 10, 14, 10),
                    ColumnSpacing = 10
                };
                schedRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                schedRow.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

                var schedLabel = new StackPanel { Spacing = 2 };
                schedLabel.Children.Add(Kit.Text(s.TileName, 13.5, bold: true));
                schedLabel.Children.Add(Kit.Text($"{TileJobs.Status(s.Job, now)} · {TileJobs.ModelWords(s.Job, s.BotName, s.BotModel)}",
                    11.5, secondary: true));
                schedRow.Children.Add(schedLabel);

                var schedAct = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6, VerticalAlignment = VerticalAlignment.Center };
                var runButton = new Button { Content = "Run", FontSize = 12, Padding = new Thickness(8, 3, 8, 4) };
                // Unlike the other actions, running a single job leaves the dialog open. This
                // button stays disabled for as long as the dialog is shown.
                runButton.Click += async (_, _) => { runButton.IsEnabled = false; await runJob(s.Job); };
                var pauseButton = new Button { Content = paused ? "Resume" : "Pause", FontSize = 12, Padding = new Thickness(8, 3, 8, 4) };
                // The job's pause state is flipped (!paused) and the dialog is closed. Closing
                // means the captured paused value and the label never go stale.
                pauseButton.Click += async (_, _) => { pauseButton.IsEnabled = false; await setJobPaused(s.Job, !paused); dialog.Hide(); };
                schedAct.Children.Add(runButton);
                schedAct.Children.Add(pauseButton);
                Grid.SetColumn(schedAct, 1);
                schedRow.Children.Add(schedAct);

                rows.Add(schedRow);
            }
            body.Children.Add(NewTileDialog.SectionBlock("Scheduled Tiles", Kit.Card(rows)));
        }
        else if (makers.Count == 0)
        {
            // This empty-state hint is added only when there are neither makers nor scheduled
            // jobs.
            body.Children.Add(Kit.Text("Tiles kept up to date by a scheduled job appear here.", 12.5, secondary: true));
        }

        // The ScrollViewer caps the dialog's height at 520 and disables horizontal scrolling, so
        // the body's 460–540 width bounds govern the layout.
        dialog.Content = new ScrollViewer { Content = body, MaxHeight = 520, HorizontalScrollMode = ScrollMode.Disabled };
        // The returned task finishes when show's task does, which includes the cases where a
        // handler calls Hide.
        await show(dialog);
    }
}
