/*
 * Checks the desktop selection mark and command bars, taking a named shot after each stage.
 * RunBars needs a signed-in client and a showing shell. It waits for a non-empty roster, opens the
 * first bot's chat and waits for that bot's sidebar row to show as selected. It sets the sidebar
 * as the focused pane and marks the window active, then checks the mark's fill and shape through
 * SelectionAndBarsWalkProof, reads the fill again with the window inactive, and passes the
 * Sessions, Tasks, Jobs and Kanban bars in turn to BarAsync.
 */
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using IxdaZo.Features.Settings;
using IxdaZo.Pages;
using Taltedex.Core.Bots;
using Taltedex.Core.Composer;
using Taltedex.Core.Shell;
using Taltedex.Core.Settings;
using IxdaZo.Features.Bots;
using IxdaZo.Shell;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using System;

namespace IxdaZo.Services;

/// <summary>
/// Desktop walks. The selection-and-bars walk checks the selected row's mark (its fill with the window
/// active and inactive, and its shape) against the theme, then the command bars of Sessions, Tasks,
/// Jobs and Kanban, taking a shot after each step.
/// </summary>
static partial class ProofWalks
{
    internal static async Task RunBars(Func<string, Task> shot)
    {
        if (AppState.Client == null) throw new InvalidOperationException("not signed in");
        var shell = ShellPage.Current ?? throw new InvalidOperationException("the shell isn't showing");
        var dark = ThemeService.State.DesktopLook;
        // The predicate yields the hub only once it has a roster with at least one entry in its
        // flat layout, so First on the next line always has an item to take.
        var bots = await Until(() => { var h = ListsHub.Current; return h != null && h.Bots.HasRoster && h.Bots.Layout.Flat.Any() ? h : null; }, "the roster", 30);
        var first = bots.Bots.Layout.Flat.First().Id;
        var bot = bots.Bots.Bot(first)?.Model ?? throw new InvalidOperationException("no bot " + first);
        Navigator.Go(new BotChatDestination(bot));
        // marks: this bot's own row
        var row = await Until(() => Shown(shell.SidebarList).OfType<ListViewItem>().FirstOrDefault(i => i.Tag is SidebarBot b && b.Bot.Id == first && i.IsSelected), first + "'s row marked", 15);
        SelectionMark.SetFocus(DesktopLook.Pane.Sidebar);
        if (!SelectionMark.WindowActive)
        { AppLog.Note("automation", "walk selection-and-bars: the window wasn't active; marking it in front as its activation does"); App.Window.Activate(); SelectionMark.SetWindowActive(true); }
        var t = ThemeService.Tokens;
        var color = SelectionMark.SelectedColor;
        // Byte channels are scaled to 0..1, so a red of 128 becomes about 0.502; the proof methods
        // return null on a pass and a message otherwise, which is then thrown.
        var fill = Taltedex.Core.Shell.SelectionAndBarsWalkProof.MarkFill(
            new Rgba(color.R / 255d, color.G / 255d, color.B / 255d, color.A / 255d), t.ChosenRow, t.Label, ThemeService.Dark, true);
        if (fill != null) throw new InvalidOperationException(fill);
        var indicator = shell.SidebarResource("ListViewItemSelectionIndicatorVisualEnabled");
        // Only a boxed true counts; a missing or non-bool resource leaves aeroOn false.
        var aeroOn = indicator is bool on && on;
        var shape = Taltedex.Core.Shell.SelectionAndBarsWalkProof.MarkShape(aeroOn, row.CornerRadius.TopLeft, row.Margin.Top, row.Margin.Bottom, dark);
        if (shape != null) throw new InvalidOperationException(shape);
        // the focus-away mark: read with the window inactive, then the window is marked active again
        SelectionMark.SetWindowActive(false);
        color = SelectionMark.SelectedColor;
        var away = new Rgba(color.R / 255d, color.G / 255d, color.B / 255d, color.A / 255d);
        // Active is restored before the away check runs, so the window stays marked active even
        // when that check throws.
        SelectionMark.SetWindowActive(true);
        var awayFill = Taltedex.Core.Shell.SelectionAndBarsWalkProof.MarkFill(away, t.ChosenRow, t.Label, ThemeService.Dark, false);
        if (awayFill != null) throw new InvalidOperationException(awayFill);
        // At this point color holds the second, inactive reading.
        AppLog.Note("automation", $"walk selection-and-bars: {first}'s row marked rgba({color.R},{color.G},{color.B},{color.A}) radius {row.CornerRadius.TopLeft}");
        await Task.Delay(400);
        await shot("selection-and-bars");
        // Sessions' bar
        await BarAsync("sessions", "Sessions", Taltedex.Core.Shell.SelectionAndBarsWalkProof.SessionsBar, dark);
        await shot("selection-and-bars-sessions");
        // Tasks' bar
        await BarAsync("tasks", "Tasks", Taltedex.Core.Shell.SelectionAndBarsWalkProof.TasksBar, dark);
        await shot("selection-and-bars-tasks");
        // Jobs: New Job first, then the All Bots switch, which shows only when there is more than one bot;
        // then Kanban
        Navigator.Open("jobs");
        await Until(() => Find("jobs.new"), "Jobs' New Job", 20);
        var hasScope = false;
        var deadline = DateTime.UtcNow.AddSeconds(10);
        // Polls every 200 ms for up to 10 seconds; if the switch never appears, the walk treats it
        // as the one-bot case.
        while (DateTime.UtcNow < deadline && !hasScope)
        {
            hasScope = Find("jobs.scope") != null;
            await Task.Delay(200);
        }
        // Without the switch, "jobs.scope" is dropped from the id list passed to BarAsync.
        var jobsBar = hasScope ? Taltedex.Core.Shell.SelectionAndBarsWalkProof.JobsBar
            : Taltedex.Core.Shell.SelectionAndBarsWalkProof.JobsBar.Where(id => id != "jobs.scope").ToArray();
        AppLog.Note("automation", "walk selection-and-bars: Jobs' All Bots " + (hasScope ? "shows" : "is off (one bot)"));
        await BarAsync("jobs", "Jobs", jobsBar, dark);
        await shot("selection-and-bars-jobs");
        await BarAsync("kanban", "Kanban", Taltedex.Core.Shell.SelectionAndBarsWalkProof.KanbanBar, dark);
        await shot("selection-and-bars-kanban");
    }
}
