/*
 * Builds the Status & Maintenance page from a CommandCenterModel in two layouts chosen by width: a
 * sectioned list below WideAt, and a dashboard of tiles and cards at or above it. Shown creates or
 * reuses the model for the current client, plus a separate logs model for the dashboard. Both
 * models' Changed events go through Queue, which merges bursts of changes into one low-priority
 * Render. Render picks a body from the model's StatusLoad and the width flag, swaps it in and
 * restores the last vertical scroll offset. While the page is shown and wide, a 15-second loop
 * reloads status and dashboard logs, and UpdateDashboardWatch starts or cancels that loop as
 * visibility and width change.
 */
using IxdaZo.Services;
using Taltedex.Core;
using Taltedex.Core.Insights;
using Microsoft.UI;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Automation.Peers;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Shapes;
using Microsoft.UI.Text;
using Windows.System;

namespace IxdaZo.Features.Insights;

/// <summary>
/// Status &amp; Maintenance: gateway status, messaging platforms, recent logs,
/// Taltedex updates and maintenance actions. Every fetch and every action
/// lives in <see cref="CommandCenterModel"/>. Below <see cref="WideAt"/> the
/// page is a list; at and above it, a dashboard built from the same state.
/// </summary>
public sealed class CommandCenterPage : InsightsPage, Shell.IKeyRefreshing
{
    /// <summary>
    /// SizeChanged and Loaded compare the width with &gt;=, so a width of exactly 740 already
    /// counts as wide. Render's case guards read the resulting _wide flag rather than this value.
    /// </summary>
    public const double WideAt = 740;

    /// <summary>
    /// Stays null until the first Shown that has a client, and is replaced when the client object
    /// changes. Every refresh entry point checks for null first.
    /// </summary>
    private CommandCenterModel? _model;
    /// <summary>
    /// Used only by the dashboard's Recent Logs card. OpenLogs makes its own model, so the card's
    /// level and lines are independent of the full logs page.
    /// </summary>
    private CommandCenterLogsModel? _dashLogs;
    /// <summary>
    /// Cancels the current WatchAsync loop. It is replaced each time the dashboard mounts and set
    /// to null when it unmounts.
    /// </summary>
    private CancellationTokenSource? _watch;
    /// <summary>
    /// _wide is the last width decision. _shown is true between Shown and Hidden. _dashMounted
    /// records that the watch loop and the first dashboard log read have been started. _queued
    /// marks a Render already posted by Queue.
    /// </summary>
    private bool _wide, _shown, _dashMounted, _queued;
    // Kept so a re-render restores the body's scroll position.
    private ScrollViewer? _scroll;

    public CommandCenterPage()
    {
        AutomationProperties.SetAutomationId(this, "command-center.page");
        // Does nothing until Shown has created a model. The returned task is discarded, so the
        // click handler does not wait for the refresh.
        BarActions.Children.Add(Kit.BarButton("\uE72C", "Refresh", () => { if (_model is not null) _ = RefreshAllAsync(); }));

        // Only crossing WideAt in either direction re-renders and re-evaluates the watch loop.
        // Resizing within one layout leaves the page alone.
        SizeChanged += (_, e) =>
        {
            var wide = e.NewSize.Width >= WideAt;
            if (wide != _wide) { _wide = wide; Render(); UpdateDashboardWatch(); }
        };
        // Loaded reads ActualWidth again and calls UpdateDashboardWatch even when the layout did
        // not flip. A page shown before it had a width therefore still mounts the dashboard watch
        // once it is loaded and wide.
        Loaded += (_, _) =>
        {
            var wide = ActualWidth >= WideAt;
            if (wide != _wide) { _wide = wide; Render(); }
            UpdateDashboardWatch();
        };

        // Hidden placement keeps the Ctrl+R accelerator from showing its key tip in tooltips.
        KeyboardAcceleratorPlacementMode = KeyboardAcceleratorPlacementMode.Hidden;
        KeyboardAccelerators.Add(Accel(VirtualKey.R,
            VirtualKeyModifiers.Control, () => { if (_model is not null) _ = RefreshAllAsync(); }));
    }

    /// <summary>
    /// Marks the key event handled before running the action, so the press is not handled again
    /// further up the tree. Other pages can reuse it, since it is internal and static.
    /// </summary>
    internal static KeyboardAccelerator Accel(VirtualKey key, VirtualKeyModifiers mods, Action run)
    {
        var a = new KeyboardAccelerator { Key = key, Modifiers = mods };
        a.Invoked += (_, e) => { e.Handled = true; run(); };
        return a;
    }

    /// <summary>
    /// The shell's key-refresh hook. It uses the same null-guarded refresh as the bar button and
    /// Ctrl+R.
    /// </summary>
    public void KeyRefresh() { if (_model is not null) _ = RefreshAllAsync(); }

    /// <summary>
    /// Awaits the model refresh first, then rereads the dashboard logs, but only in the wide
    /// layout. The list layout has no logs on screen, so their read is skipped.
    /// </summary>
    private async Task RefreshAllAsync()
    {
        if (_model is null) return;
        await _model.RefreshAsync();
        if (_wide && _dashLogs is not null) await _dashLogs.ReadAsync();
    }

    protected override void Shown()
    {
        var client = Client;
        if (client is null) return;
        // A model is reused only while it belongs to the very same client object. Otherwise a
        // fresh model and dashboard logs model are built on that client's Api, and both Changed
        // events feed Queue.
        if (_model is null || !ReferenceEquals(_model.Client, client))
        {
            // The old model is told to disappear before the reference to it is dropped.
            _model?.Disappear();
            _model = new CommandCenterModel(client, Ui);
            _model.Changed += Queue;
            _dashLogs = new CommandCenterLogsModel(_model.Api);
            _dashLogs.Changed += Queue;
        }
        // Hidden has already cancelled any earlier watch, so clearing the flag lets
        // UpdateDashboardWatch below start a new loop and log read for this showing.
        _shown = true;
        _dashMounted = false;
        // Set directly, without the change check the width handlers use, because Render runs
        // unconditionally two steps later.
        _wide = ActualWidth >= WideAt;
        _model.Appear();
        // While shown, the update sheet pushes its output view onto this page's stack. Hidden sets
        // this hook back to null.
        UpdateSheet.Navigator_OpenOutput = run =>
        {
            var view = new ActionOutputView(run, ActionWords.Update, "Update Output");
            Push("Update Output", view, view.BarItems(), view.Detach);
        };
        Render();
        UpdateDashboardWatch();
    }

    /// <summary>
    /// Acts only when the mount condition differs from _dashMounted. Mounting cancels any leftover
    /// token, creates a new one, and starts one log read plus WatchAsync without awaiting either.
    /// Unmounting cancels and drops the token. Example: shown at a width of 900 mounts; resizing to
    /// 600 sees mount false with _dashMounted true and cancels; returning to 900 starts a new loop
    /// and an immediate read.
    /// </summary>
    private void UpdateDashboardWatch()
    {
        var mount = _shown && _wide && _model is not null && _dashLogs is not null;
        if (mount && !_dashMounted)
        {
            _dashMounted = true;
            _watch?.Cancel();
            var cts = (_watch = new CancellationTokenSource());
            // The current logs model and page model are passed into the loop. A running loop keeps
            // these instances even if Shown later swaps the fields.
            var logs = _dashLogs!;
            _ = logs.ReadAsync();
            _ = WatchAsync(_model!, logs, cts.Token);
        }
        else if (!mount && _dashMounted)
        {
            _dashMounted = false;
            _watch?.Cancel();
            _watch = null;
        }
    }

    /// <summary>
    /// Waits 15 seconds per turn, and a cancel during the wait ends the loop through the caught
    /// exception. After each wait it reloads status and then logs, one after the other, only if the
    /// page is still wide, the model is online and no action is busy. A reload already under way
    /// when the token is cancelled runs to completion.
    /// </summary>
    private async Task WatchAsync(CommandCenterModel model, CommandCenterLogsModel logs,
        CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            try { await Task.Delay(TimeSpan.FromSeconds(15), ct); }
            catch (OperationCanceledException) { break; }
            if (_wide && model.Online && !model.AnyActionBusy)
            {
                await model.LoadStatusAsync();
                await logs.ReadAsync();
            }
        }
    }

    /// <summary>
    /// Clears _shown first, so UpdateDashboardWatch sees mount as false and cancels the loop. It
    /// then lets the model disappear and removes the update-sheet hook. Both models stay in their
    /// fields for reuse if the same client is shown again.
    /// </summary>
    protected override void Hidden()
    {
        _shown = false;
        UpdateDashboardWatch();
        _model?.Disappear();
        UpdateSheet.Navigator_OpenOutput = null;
    }

    /// <summary>
    /// The first Changed sets _queued and posts one Render at low priority, and later events return
    /// at once until it runs. The flag is cleared inside the posted work before Render, so a change
    /// raised during that Render queues another pass.
    /// </summary>
    private void Queue()
    {
        if (_queued) return;
        _queued = true;
        Ui.TryEnqueue(Microsoft.UI.Dispatching.DispatcherQueuePriority.Low, () => { _queued = false; Render(); });
    }

    /// <summary>
    /// The first matching case wins, so their order matters. Wide with a Ready status goes to the
    /// dashboard. Wide, Failed, editable and not the unavailable reason also goes to the dashboard,
    /// with a failure headline. Loading shows the loading view at any width. A narrow failure that
    /// meets the same two conditions gets the list with a banner. Any other failure gets the full
    /// error view, and everything else gets the list. Example: wide, read-only and Failed skips
    /// both conditional failure cases and shows the error view.
    /// </summary>
    private void Render()
    {
        if (_model is not { } m) return;
        // Read before SetBody replaces the old body. It is 0 when the previous body was not a
        // scroll viewer.
        var offset = _scroll?.VerticalOffset ?? 0;
        UIElement body;
        switch (m.StatusLoad)
        {
            case CommandCenterModel.Load.Ready when _wide:
                body = Dashboard(m, null);
                break;
            case CommandCenterModel.Load.Failed f when _wide && !m.ReadOnly
                && f.Reason != "Not available on this Taltedex. Updating Taltedex may add it.":
                body = Dashboard(m, f.Reason);
                break;
            case CommandCenterModel.Load.Loading:
                body = Kit.Loading("Loading Status & Maintenance…", () => m.RetryStatus());
                break;
            case CommandCenterModel.Load.Failed f when !m.ReadOnly
                && f.Reason != "Not available on this Taltedex. Updating Taltedex may add it.":
                body = List(m, f.Reason);
                break;
            case CommandCenterModel.Load.Failed f:
                body = Kit.Error("Couldn’t Load Status & Maintenance", f.Reason, m.RetryStatus);
                break;
            default:
                body = List(m, null);
                break;
        }
        SetBody(body);
        // Only a scrollable body is remembered. The saved offset is applied once the new viewer
        // has loaded, with animation disabled by the last argument. Any other body clears the
        // reference, so the next render starts at 0.
        if (body is ScrollViewer sv)
        {
            _scroll = sv;
            sv.Loaded += (_, _) => sv.ChangeView(null, offset, null, true);
        }
        else _scroll = null;
    }

    /// <summary>
    /// Builds the narrow layout. With a failure reason, it shows only the Status banner and, when
    /// editable, Maintenance. With a status, it shows the refresh note, status rows, platforms,
    /// gateway controls, the logs link and the Taltedex section, then Maintenance. With neither,
    /// only the Maintenance section appears, and only when editable.
    /// </summary>
    private ScrollViewer List(CommandCenterModel m, string? failed)
    {
        var scroll = Kit.Column(out var column);
        AutomationProperties.SetAutomationId(scroll, "command-center.list");

        if (failed is not null)
        {
            var retry = new Button { Content = "Try Again" };
            // Shares its automation id with the dashboard headline's Try Again. Only one of the
            // two layouts is on screen at a time.
            AutomationProperties.SetAutomationId(retry, "more.page.retry");
            retry.Click += (_, _) => m.RetryStatus();
            var banner = new StackPanel { Spacing = 8, Padding = new Thickness(16, 12, 16, 12) };
            banner.Children.Add(new StackPanel
            {
                Orientation = Microsoft.UI.Xaml.Controls.Orientation.Horizontal,
                Spacing = 8,
                Children = { new FontIcon { Glyph = "\uE7BA", FontSize = 16 }, Kit.Text("Couldn’t Load Status", 15, bold: true) }
            });
            banner.Children.Add(Kit.Text(failed, 13, secondary: true, wrap: true));
            banner.Children.Add(retry);
            column.Children.Add(Kit.Section("Status", [banner]));
        }
        else if (m.Status is { } r)
        {
            // A failed refresh says so instead of silently showing the last status.
            if (m.StatusRefreshFailed)
            {
                var retry = new Button { Content = "Try Again" };
                // Reloads through LoadStatusAsync instead of RetryStatus, which the
                // failed-first-load banner uses. The task is not awaited.
                retry.Click += (_, _) => m.LoadStatusAsync();
                var note = Kit.Row("Couldn’t refresh. Showing the last status.",
                    detail: null, detailColor: null, open: null, trailing: retry);
                AutomationProperties.SetAutomationId(note, "command-center.refresh-failed");
                column.Children.Add(Kit.Section(null, [note]));
            }

            // GatewayRunning is a nullable bool: true is a green status line, false a red one, and
            // null a plain dash.
            UIElement gatewayIndicator = r.GatewayRunning is bool up
                ? Kit.StatusLine(r.GatewayWords, up ? Kit.Green : Kit.Red)
                : Kit.Text("—", 14, secondary: true);
            var version = Kit.Row("Version", r.VersionWords);
            AutomationProperties.SetAutomationId(version, "command-center.version");
            var gateway = Kit.Row("Messaging", trailing: gatewayIndicator);
            AutomationProperties.SetAutomationId(gateway, "command-center.gateway");
            var sessions = Kit.Row("Active Sessions", r.SessionsWords);
            AutomationProperties.SetAutomationId(sessions, "command-center.sessions");
            column.Children.Add(Kit.Section("Status", new[] { version, gateway, sessions }));

            // The whole Messaging Platforms section is left out when the report lists no
            // platforms.
            if (r.Platforms.Count > 0)
            {
                column.Children.Add(Kit.Section("Messaging Platforms",
                    r.Platforms.Select(p => PlatformRow(p, true)),
                    footer: "For the whole gateway, all bots together. Each bot’s apps are set up in Messaging."));
            }

            var controls = new List<UIElement>();
            if (!m.ReadOnly) controls.Add(RestartRow(m));
            var logs = Kit.Row("Recent Logs", open: () => OpenLogs(m));
            AutomationProperties.SetAutomationId(logs, "command-center.logs");
            controls.Add(logs);
            // The footer appears only on an editable page whose gateway is offline while no action
            // is busy.
            column.Children.Add(Kit.Section(null, controls,
                footer: !m.ReadOnly && !m.Online && !m.AnyActionBusy
                    ? "You can change this once your gateway is back." : null));

            column.Children.Add(Kit.Section("Taltedex", [UpdateRows(m)], footer: UpdateFootnote(m)));
        }
        // Maintenance appears whenever the page is editable, even after a failed load or before
        // any status has arrived.
        if (!m.ReadOnly) column.Children.Add(MaintenanceSection(m));
        return scroll;
    }

    /// <summary>One status line per messaging platform. A platform that is not
    /// up opens Messaging when tapped.</summary>
    private static FrameworkElement PlatformRow(GatewayStatusReport.Platform p, bool chevronColumn)
    {
        // A platform opens Messaging when it is down or not up, and only if Messaging can be
        // opened at all. Color checks IsUp first, then IsDown. Example: IsUp false and IsDown
        // false gives grey, and the row opens Messaging if allowed.
        var opensMessaging = (p.IsDown || !p.IsUp) && CommandCenterModel.CanOpenMessaging;
        var color = p.IsUp ? Kit.Green : p.IsDown ? Kit.Red : Kit.Grey;
        // The platform's error text, when present, is the row's detail, drawn in red.
        var row = Kit.Row(p.Name, null, p.Error, p.Error is null ? null : new SolidColorBrush(Kit.Red),
            open: opensMessaging ? () => Shell.Navigator.Open("messaging") : null,
            trailing: Kit.StatusLine(p.Words, color));

        // Grows the right padding to 33 only when the row opens nothing and chevronColumn is true.
        // AppsCard passes false and sets its own padding.
        if (!opensMessaging && chevronColumn && row is Grid grid)
            grid.Padding = new Thickness(16, 10, 33, 10);

        AutomationProperties.SetAutomationId(row, "command-center.platform." + p.Id);
        if (opensMessaging)
            AutomationProperties.SetHelpText(row, "Opens Messaging");
        return row;
    }

    /// <summary>
    /// Two-column grid with the explanation and any phase line on the left. The restart button is
    /// shown on the right only while no restart is busy, and it is disabled whenever the model says
    /// no action can start. During a restart the phase line alone shows progress.
    /// </summary>
    private FrameworkElement RestartRow(CommandCenterModel m)
    {
        var text = new StackPanel { Spacing = 2 };
        text.Children.Add(Kit.Text("Gateway", 14));
        text.Children.Add(Kit.Text("Restarting stops replies for a moment.", 12, secondary: true));
        if (RestartProgress(m.Restart) is { } restartLine)
        {
            restartLine.Margin = new Thickness(0, 6, 0, 0);
            text.Children.Add(restartLine);
        }

        var row = new Grid { Padding = new Thickness(16, 10, 14, 10), ColumnSpacing = 12 };
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        row.Children.Add(text);

        if (!m.Restart.IsBusy)
        {
            var restart = new Button
            {
                Content = "Restart Gateway…",
                IsEnabled = m.CanStartAction,
                VerticalAlignment = VerticalAlignment.Center
            };
            AutomationProperties.SetAutomationId(restart, "command-center.restart");
            // A click only asks. AskRestartAsync confirms with a dialog before anything starts.
            restart.Click += (_, _) => _ = AskRestartAsync(m);
            Grid.SetColumn(restart, 1);
            row.Children.Add(restart);
        }
        return row;
    }

    /// <summary>The inline restart phase line; null before a restart begins.</summary>
    internal static FrameworkElement? RestartProgress(GatewayActionRun run)
    {
        // Returns null for phases that have no words. Busy phases add a spinner. Errors are red,
        // busy or untracked phases use the secondary text brush, and anything else is green. The
        // same text also becomes the panel's automation name.
        if (GatewayRestartWords.Words(run.Phase) is not { } words) return null;
        var panel = new StackPanel { Orientation = Microsoft.UI.Xaml.Controls.Orientation.Horizontal,
            Spacing = 8, VerticalAlignment = VerticalAlignment.Center };
        if (words.IsBusy) panel.Children.Add(new ProgressRing { IsActive = true, Width = 14, Height = 14 });
        var line = Kit.Text(words.Text, 13);
        line.Foreground = words.IsError
            ? new SolidColorBrush(Kit.Red)
            : words.IsBusy || run.Phase is ActionPhase.UntrackedPhase
                ? Kit.Brush("TextFillColorSecondaryBrush")
                : new SolidColorBrush(Kit.Green);
        panel.Children.Add(line);
        AutomationProperties.SetAutomationId(panel, "gateway-restart.progress");
        AutomationProperties.SetName(panel, words.Text);
        return panel;
    }

    private async Task AskRestartAsync(CommandCenterModel m)
    {
        // Checks CanStartAction again because state may have changed since the button was built.
        // The dialog also needs the page's XamlRoot to show.
        if (!m.CanStartAction || XamlRoot is null) return;
        var dialog = new ContentDialog
        {
            Title = "Restart Your Gateway?",
            Content = "Bots stop for a moment and running replies are interrupted.",
            PrimaryButtonText = "Restart",
            CloseButtonText = "Cancel",
            DefaultButton = ContentDialogButton.Close,
            XamlRoot = XamlRoot
        };
        // Close is the default button, so pressing Enter cancels. Only the Restart button's
        // Primary result starts the restart.
        if (await dialog.ShowAsync() == ContentDialogResult.Primary)
            m.StartRestart();
    }

    /// <summary>The update check's message under the Taltedex section, or null
    /// when there is nothing to add.</summary>
    private static string? UpdateFootnote(CommandCenterModel m)
    {
        var c = m.Update;
        // No footnote when there is no check, when the Update row can start the update itself,
        // when nothing is behind (Behind == 0), or once an update run exists. Example: Behind = 2
        // with CanUpdateNow false shows c.Message. TaltedexCard applies the same rule and must stay
        // in step with this.
        if (c is null || (c.CanUpdateNow && !m.ReadOnly) || c.Behind == 0 || m.UpdateRun is not null)
            return null;
        return c.Message;
    }

    private FrameworkElement UpdateRows(CommandCenterModel m)
    {
        var check = m.Update;
        // Computed before the run check, but an existing update run still wins over both flags
        // below.
        var belowMinimum = !m.ReadOnly && (check?.UpdateAvailable ?? false);
        // True when the check finished without a usable result: either no check object at all, or
        // one that could not check. Example: Update is null and UpdateChecked is true, so this is
        // true and the words read "Couldn’t Check".
        var couldNotCheck = (check is null || check.CouldNotCheck) && m.UpdateChecked;
        if (m.UpdateRun is { } run) return UpdateRunRow(run);

        var words = check?.UpdateWords ?? (m.UpdateChecked ? "Couldn’t Check" : "Checking…");
        FrameworkElement row;
        // An available update on an editable page takes precedence over the could-not-check case.
        // The row is disabled only when Kit returns a Control, but AskUpdate repeats its own
        // checks on every tap.
        if (belowMinimum)
        {
            row = Kit.Row("Update Taltedex", null, words, null, () => AskUpdate(m), null,
                Kit.Brush("AccentTextFillColorPrimaryBrush"));
            if (row is Control c) c.IsEnabled = m.CanStartAction;
        }
        else if (couldNotCheck)
        {
            // Enabled only while online, since checking needs the gateway.
            var retry = new Button { Content = "Check Again", IsEnabled = m.Online };
            AutomationProperties.SetAutomationId(retry, "command-center.update.retry");
            retry.Click += (_, _) => m.RetryUpdateCheck();
            row = Kit.Row("Update Taltedex", detail: words, trailing: retry);
        }
        else row = Kit.Row("Update Taltedex", detail: words);
        AutomationProperties.SetAutomationId(row, "command-center.update");
        return row;
    }

    /// <summary>The running or finished update as one row that opens the update sheet.</summary>
    private FrameworkElement UpdateRunRow(TaltedexUpdate run)
    {
        // A running update shows RowTitle and RowStatus with a spinner. A finished one shows
        // Headline and Line without a spinner. The status line wraps to at most 3 lines.
        var text = new StackPanel { Spacing = 3 };
        var title = Kit.Text(run.IsRunning ? run.RowTitle : run.Headline, 14);
        title.Foreground = Kit.Brush("AccentTextFillColorPrimaryBrush");
        text.Children.Add(title);

        var tail = run.IsRunning ? run.RowStatus : run.Line;
        if (tail is not null)
        {
            var line = Kit.Text(tail, 12, secondary: true, wrap: true);
            line.MaxLines = 3;
            text.Children.Add(line);
        }

        var row = new Grid { ColumnSpacing = 12, Padding = new Thickness(16, 10, 14, 10) };
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        row.Children.Add(text);
        if (run.IsRunning)
        {
            var ring = new ProgressRing { IsActive = true, Width = 16, Height = 16 };
            Grid.SetColumn(ring, 1);
            row.Children.Add(ring);
        }

        var button = PlainButton(row);
        AutomationProperties.SetAutomationId(button, "taltedex-update.row");
        AutomationProperties.SetHelpText(button, "Shows the update");
        // The whole row is one button that opens the update sheet for this particular run.
        button.Click += (_, _) => UpdateSheet.Show(run, XamlRoot);
        return button;
    }

    /// <summary>A transparent, borderless button that stretches its content.</summary>
    internal static Button PlainButton(UIElement content) => new()
    {
        Content = content,
        HorizontalAlignment = HorizontalAlignment.Stretch,
        HorizontalContentAlignment = HorizontalAlignment.Stretch,
        Background = new SolidColorBrush(Colors.Transparent),
        BorderThickness = new Thickness(0),
        Padding = new Thickness(0)
    };

    private void AskUpdate(CommandCenterModel m)
    {
        // Never starts while either action is running.
        if (m.ReadOnly || !m.Online || m.Restart.IsBusy || m.Maintenance.IsBusy) return;
        // Logs the request, then hands the client and this page's XamlRoot to the update sheet,
        // which runs the update.
        AppLog.Note("command-center", "update taltedex");
        UpdateSheet.Update(m.Client, XamlRoot!);
    }

    /// <summary>One row per maintenance action, plus a row for the last
    /// action's output once one has started.</summary>
    private FrameworkElement MaintenanceSection(CommandCenterModel m)
    {
        var rows = new List<UIElement>();
        // One whole-row button per Maintenance case. The spinner marks only the action currently
        // running. Every button, the running one included, is disabled whenever
        // CanStartMaintenance is false.
        foreach (var action in Maintenance.Cases)
        {
            var title = Kit.Text(Maintenance.Title(action), 14);
            title.Foreground = Kit.Brush("AccentTextFillColorPrimaryBrush");
            var text = new StackPanel { Spacing = 3, Children =
            {
                title,
                Kit.Text(Maintenance.Detail(action), 12, secondary: true, wrap: true)
            }};
            var grid = new Grid { ColumnSpacing = 12, Padding = new Thickness(16, 12, 14, 12) };
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            grid.Children.Add(text);
            if (m.Maintenance.IsBusy && m.MaintenanceAction == action)
            {
                var ring = new ProgressRing { IsActive = true, Width = 16, Height = 16 };
                Grid.SetColumn(ring, 1);
                grid.Children.Add(ring);
            }
            var button = PlainButton(grid);
            button.IsEnabled = m.CanStartMaintenance;
            AutomationProperties.SetName(button, Maintenance.Title(action));
            AutomationProperties.SetAutomationId(button, "command-center.maintenance." + Maintenance.Id(action));
            button.Click += (_, _) => RunMaintenance(m, action);
            rows.Add(button);
        }
        var column = new StackPanel();
        column.Children.Add(Kit.Section("Maintenance", rows, footer:
            m.Online
                ? "These run on the computer running Taltedex. Nothing is sent anywhere else."
                : "You can change this once your gateway is back."));
        // The output row appears once an action has been started and its phase has words. The
        // detail reads "Failed" for a finished error with no output lines. Otherwise it is the
        // phase text when that is at most 24 characters, and empty when longer. Example: a
        // 30-character phase text leaves the detail empty.
        if (m.MaintenanceAction is { } kind
            && ActionWords.MaintenanceWords(m.Maintenance.Phase) is { } running)
        {
            var phrase = running is { IsError: true, IsBusy: false } && m.Maintenance.Lines.Count == 0 ? "Failed"
                : running.Text.Length <= 24 ? running.Text : null;
            var output = Kit.Row(Maintenance.OutputTitle(kind) + " Output", phrase,
                open: () => OpenOutput(m));
            AutomationProperties.SetAutomationId(output, "command-center.maintenance.output");
            column.Children.Add(Kit.Section(null, [output]));
        }
        return column;
    }

    private void RunMaintenance(CommandCenterModel m, MaintenanceAction action)
    {
        // Checks again in case an action started after the button was built. OpenOutput returns
        // early unless MaintenanceAction is set, so it is called after Run.
        if (!m.CanStartMaintenance) return;
        m.Run(action);
        OpenOutput(m);
    }

    /// <summary>The wide layout: a headline, a row of tiles, then the logs
    /// card beside a column of the apps, Taltedex and maintenance cards, all in
    /// one ScrollViewer.</summary>
    private ScrollViewer Dashboard(CommandCenterModel m, string? failed)
    {
        // Everything goes in one vertically scrolling stack. Horizontal scrolling is off, so cards
        // size to the available width.
        var stack = new StackPanel { Spacing = 10, Padding = new Thickness(14, 4, 14, 20) };
        var scroll = new ScrollViewer { Content = stack, HorizontalScrollMode = ScrollMode.Disabled };
        AutomationProperties.SetAutomationId(scroll, "command-center.dashboard");

        // The headline is always shown, including after a failed load. The tiles need a status
        // report.
        stack.Children.Add(Headline(m, failed));

        if (m.Status is { } r)
            stack.Children.Add(Tiles(m, r));

        var body = new Grid { ColumnSpacing = 12 };
        body.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        // The right column has a fixed width for the controls cards, and the logs card takes the
        // remaining star width.
        body.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(362.2916666666667) });
        body.Children.Add(LogsCard(m));

        var controls = new StackPanel { Spacing = 10 };
        // The apps card needs at least one platform and the Taltedex card needs a status. The
        // maintenance card shows whenever the page is editable, even after a failed load.
        if (m.Status is { Platforms.Count: > 0 } s)
            controls.Children.Add(AppsCard(s));
        if (m.Status is not null)
            controls.Children.Add(TaltedexCard(m));
        if (!m.ReadOnly)
            controls.Children.Add(MaintenanceCard(m));
        Grid.SetColumn(controls, 1);
        body.Children.Add(controls);
        stack.Children.Add(body);
        return scroll;
    }

    private FrameworkElement Headline(CommandCenterModel m, string? failed)
    {
        // StatusSummary.Of folds the status, the failure reason and the online flag into one tone
        // and its words. Any tone not listed in the switch falls back to grey.
        var summary = StatusSummary.Of(m.Status, failed, m.Online);
        var (glyph, color) = summary.Tone switch
        {
            StatusTone.Good => ("\uE930", Kit.Green),
            StatusTone.Warning => ("\uE7BA", Kit.Orange),
            StatusTone.Bad => ("\uEA39", Kit.Red),
            StatusTone.Quiet => ("\uEB5E", Kit.Grey),
            _ => ("\uE9F5", Kit.Grey)
        };

        var text = new StackPanel { Spacing = 1, VerticalAlignment = VerticalAlignment.Center };
        var words = Kit.Text(summary.Words, 18, bold: true, wrap: true);
        words.FontWeight = Microsoft.UI.Text.FontWeights.Bold;
        AutomationProperties.SetHeadingLevel(words, AutomationHeadingLevel.Level2);
        text.Children.Add(words);
        // The detail line is added only when it is non-empty, and it is capped at two lines.
        if (summary.Detail.Length > 0)
        {
            var line = Kit.Text(summary.Detail, 12, secondary: true, wrap: true);
            line.MaxLines = 2;
            text.Children.Add(line);
        }
        if (m.StatusRefreshFailed)
        {
            var note = Kit.Text("Couldn’t refresh. Showing the last status.", 11.5);
            note.Foreground = new SolidColorBrush(Kit.Orange);
            AutomationProperties.SetAutomationId(note, "command-center.refresh-failed");
            text.Children.Add(note);
        }

        var buttons = new StackPanel { Orientation = Microsoft.UI.Xaml.Controls.Orientation.Horizontal, Spacing = 8,
            VerticalAlignment = VerticalAlignment.Center };
        // Try Again appears only for a failed load. Restart progress and the restart button appear
        // only on an editable page, and the button is hidden while a restart is busy.
        if (failed is not null)
        {
            var retry = new Button { Content = "Try Again" };
            AutomationProperties.SetAutomationId(retry, "more.page.retry");
            retry.Click += (_, _) => m.RetryStatus();
            buttons.Children.Add(retry);
        }
        if (!m.ReadOnly)
        {
            if (RestartProgress(m.Restart) is { } progress)
            {
                progress.MaxWidth = 360;
                buttons.Children.Add(progress);
            }
            if (!m.Restart.IsBusy)
            {
                var restart = new Button { Content = "Restart Gateway…", IsEnabled = m.CanStartAction };
                ToolTipService.SetToolTip(restart, "Restarting stops replies for a moment.");
                AutomationProperties.SetAutomationId(restart, "command-center.restart");
                restart.Click += (_, _) => _ = AskRestartAsync(m);
                buttons.Children.Add(restart);
            }
        }

        var row = new Grid { Padding = new Thickness(0, 2, 0, 2), ColumnSpacing = 12 };
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        row.Children.Add(new FontIcon { Glyph = glyph, FontSize = 26, Foreground = new SolidColorBrush(color),
            VerticalAlignment = VerticalAlignment.Center });
        Grid.SetColumn(text, 1);
        row.Children.Add(text);
        Grid.SetColumn(buttons, 2);
        row.Children.Add(buttons);
        return row;
    }

    /// <summary>A rounded card with a small caps header, optional header
    /// actions on the right, and its content below.</summary>
    internal static Microsoft.UI.Xaml.Controls.Border DashCard(
        string title, UIElement content, params UIElement[] trailing)
    {
        var header = new Grid { MinHeight = 24, ColumnSpacing = 8 };
        header.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        header.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        // Upper-cased with the invariant culture, so the header does not change with locale. It is
        // marked as a level 2 heading for screen readers.
        var left = Kit.Text(title.ToUpperInvariant(), 10.5, bold: true, secondary: true, wrap: false);
        left.VerticalAlignment = VerticalAlignment.Center;
        AutomationProperties.SetHeadingLevel(left, AutomationHeadingLevel.Level2);
        header.Children.Add(left);
        var actions = new StackPanel
        {
            Orientation = Microsoft.UI.Xaml.Controls.Orientation.Horizontal,
            Spacing = 6,
            VerticalAlignment = VerticalAlignment.Center
        };
        // Header actions fill the right auto column in order. With no trailing elements that
        // column stays empty and takes no width.
        foreach (var t in trailing) actions.Children.Add(t);
        Grid.SetColumn(actions, 1);
        header.Children.Add(actions);
        return new Microsoft.UI.Xaml.Controls.Border
        {
            Padding = new Thickness(14, 11, 14, 11),
            CornerRadius = new CornerRadius(12),
            Background = Kit.Brush("CardBackgroundFillColorDefaultBrush"),
            BorderBrush = Kit.Brush("CardStrokeColorDefaultBrush"),
            BorderThickness = new Thickness(1),
            Child = new StackPanel { Spacing = 8, Children = { header, content } }
        };
    }

    /// <summary>One summary tile: a caps title, a value with an optional
    /// status dot, and a note line.</summary>
    internal static Microsoft.UI.Xaml.Controls.Border DashTile(
        string title, string value, Windows.UI.Color? dot = null, string? note = null,
        Brush? noteColor = null)
    {
        var valueRow = new StackPanel { Orientation = Microsoft.UI.Xaml.Controls.Orientation.Horizontal, Spacing = 6 };
        if (dot is { } d)
            valueRow.Children.Add(new Ellipse { Width = 10, Height = 10, Fill = new SolidColorBrush(d),
                VerticalAlignment = VerticalAlignment.Center });
        valueRow.Children.Add(Kit.Text(value, 21, bold: true, wrap: false));
        // A single space stands in for a missing note, so tiles with and without notes keep the
        // same line layout.
        var sub = Kit.Text(note ?? " ", 11, secondary: true, wrap: false);
        if (noteColor is not null) sub.Foreground = noteColor;
        var tile = new Microsoft.UI.Xaml.Controls.Border
        {
            Padding = new Thickness(13, 10, 13, 10),
            CornerRadius = new CornerRadius(12),
            Child = new StackPanel { Spacing = 3, Children =
            {
                Kit.Text(title.ToUpperInvariant(), 10.5, bold: true, secondary: true, wrap: false),
                valueRow,
                sub
            }},
            Background = Kit.Brush("CardBackgroundFillColorDefaultBrush"),
            BorderBrush = Kit.Brush("CardStrokeColorDefaultBrush"),
            BorderThickness = new Thickness(1)
        };
        // The automation name joins title, value and note with commas. Example: "Active Sessions",
        // "3" and "Chats running right now" read as "Active Sessions, 3, Chats running right now".
        AutomationProperties.SetName(tile, title + ", " + value + (note is not null ? ", " + note : ""));
        return tile;
    }

    /// <summary>One wide row across the top: each tile star-fills the row.</summary>
    internal static Grid TileRow(params Microsoft.UI.Xaml.Controls.Border[] tiles)
    {
        var row = new Grid { ColumnSpacing = 12 };
        // One star column per tile, so all tiles share the row width equally. An empty array gives
        // an empty grid.
        for (var i = 0; i < tiles.Length; i++)
        {
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            Grid.SetColumn(tiles[i], i);
            row.Children.Add(tiles[i]);
        }
        return row;
    }

    private static Grid Tiles(CommandCenterModel m, GatewayStatusReport status)
    {
        // Platforms that are neither up nor down count toward the total but toward neither of
        // these counts.
        var up = status.Platforms.Count(p => p.IsUp);
        var down = status.Platforms.Count(p => p.IsDown);
        string updateDetail;
        bool behind;
        // No check object shows a progress or failure note, depending on UpdateChecked. A check
        // with no update available uses its Words. An available update uses UpdateWords and turns
        // the note the accent color.
        if (m.Update is not { } check)
        {
            updateDetail = m.UpdateChecked ? "Couldn’t check for updates" : "Checking for updates…";
            behind = false;
        }
        else if (!check.UpdateAvailable) { updateDetail = check.Words; behind = false; }
        else { updateDetail = check.UpdateWords; behind = true; }
        var gateway = DashTile("Messaging", status.GatewayWords,
            status.GatewayRunning is { } up2 ? up2 ? Kit.Green : Kit.Red : null,
            "The gateway’s chat-app service");
        AutomationProperties.SetAutomationId(gateway, "command-center.gateway");
        var version = DashTile("Taltedex", status.Version ?? "—", note: updateDetail,
            noteColor: behind ? Kit.Brush("AccentTextFillColorPrimaryBrush") : null);
        AutomationProperties.SetAutomationId(version, "command-center.version");
        var sessions = DashTile("Active Sessions", status.SessionsWords, note: "Chats running right now");
        AutomationProperties.SetAutomationId(sessions, "command-center.sessions");
        // Example: three platforms with two up and one down read "2 of 3" with a red "1 with an
        // error". No platforms read "None" with a setup hint.
        var apps = DashTile("Messaging Apps",
            status.Platforms.Count == 0 ? "None" : $"{up} of {status.Platforms.Count}",
            note: status.Platforms.Count == 0 ? "Set up in Messaging"
                : down > 0 ? $"{down} with an error" : "connected",
            noteColor: down > 0 ? new SolidColorBrush(Kit.Red) : null);
        return TileRow(gateway, version, sessions, apps);
    }

    /// <summary>The Recent Logs card: a level filter, an Open button and the
    /// latest log lines in a fixed-height panel, read through the dashboard's
    /// own <see cref="CommandCenterLogsModel"/>.</summary>
    private FrameworkElement LogsCard(CommandCenterModel m)
    {
        var logs = _dashLogs!;             // created in Shown

        // The dropdown's label and checked item reflect the level at render time. Picking a level
        // calls SetLevel, and the card redraws when the logs model raises Changed through Queue.
        var level = new DropDownButton { Content = "Show  " + LogLevels.Title(logs.Level) };
        AutomationProperties.SetName(level, "Show");
        AutomationProperties.SetAutomationId(level, "command-center.logs.level");
        var levels = new MenuFlyout();
        foreach (var level1 in LogLevels.Cases)
        {
            var item = new RadioMenuFlyoutItem
            {
                Text = LogLevels.Title(level1),
                IsChecked = level1 == logs.Level,
                GroupName = "level"
            };
            // Each handler captures its own loop variable, so every item sets the level it shows.
            item.Click += (_, _) => logs.SetLevel(level1);
            levels.Items.Add(item);
        }
        level.Flyout = levels;
        var open = new Button { Content = "Open" };
        ToolTipService.SetToolTip(open, "The last 200 lines on their own page, with Share");
        // Shares its automation id with the list's Recent Logs row, since only one layout is
        // rendered at a time.
        AutomationProperties.SetAutomationId(open, "command-center.logs");
        open.Click += (_, _) => OpenLogs(m);

        var buttons = new List<UIElement>();
        // Spinner only while refreshing; a first load shows its own note below.
        if (logs.Busy && logs.State is not CommandCenterLogsModel.Load.Loading)
            buttons.Add(new ProgressRing { IsActive = true, Width = 14, Height = 14 });
        buttons.Add(level);
        buttons.Add(open);

        UIElement log;
        var state = logs.State;
        // Loading shows a spinner note, Failed shows the reason with Try Again, and an empty list
        // shows the model's empty text. Only the last branch draws actual lines.
        if (state is CommandCenterLogsModel.Load.Loading)
            log = LogsNote(null, "Reading the gateway’s log…");
        else if (state is CommandCenterLogsModel.Load.Failed f)
        {
            var retry = new Button { Content = "Try Again", HorizontalAlignment = HorizontalAlignment.Center };
            retry.Click += (_, _) => logs.Retry();
            log = LogsNote("\uE7BA", f.Reason, retry);
        }
        else if (logs.Lines.Count == 0)
        {
            var empty = LogsNote("\uE8A5", logs.EmptyText);
            AutomationProperties.SetAutomationId(empty, "command-center.logs.empty");
            log = empty;
        }
        else
        {
            var lines = new StackPanel { Padding = new Thickness(12) };
            // A failed refresh that still has older lines shows an orange note above them rather
            // than replacing them.
            if (logs.RefreshFailed)
            {
                var failedNote = Kit.Text(logs.RefreshFailedText, 12);
                failedNote.Foreground = new SolidColorBrush(Kit.Orange);
                failedNote.Margin = new Thickness(0, 0, 0, 6);
                lines.Children.Add(failedNote);
            }
            var index = 0;
            // At most the first 120 entries of Lines are drawn. The running index gives each line
            // its own automation id.
            foreach (var line in logs.Lines.Take(120))
                lines.Children.Add(LogLine(line, 3, index++));
            log = new Microsoft.UI.Xaml.Controls.Border
            {
                CornerRadius = new CornerRadius(8),
                Background = Kit.Brush("SolidBackgroundFillColorBaseBrush"),
                Child = new ScrollViewer
                {
                    Content = lines,
                    HorizontalScrollMode = ScrollMode.Disabled
                }
            };
        }

        // Fixed height so long logs scroll inside the card instead of growing it.
        var panel = new Grid { Height = 430, Children = { log } };
        return DashCard("Recent Logs", panel, buttons.ToArray());
    }

    /// <summary>A centered note with an icon (or a spinner when there is no
    /// glyph) for the logs card's loading, failed and empty states.</summary>
    private static FrameworkElement LogsNote(string? glyph, string words,
        UIElement? extra = null)
    {
        var content = new StackPanel
        {
            Spacing = 8,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            Padding = new Thickness(20)
        };
        // A null glyph means the loading state, which shows a spinner instead of an icon.
        content.Children.Add(glyph is not null
            ? new FontIcon { Glyph = glyph, FontSize = 20,
                Foreground = Kit.Brush("TextFillColorTertiaryBrush") }
            : new ProgressRing { IsActive = true, Width = 16, Height = 16 });
        var text = Kit.Text(words, 12.5, secondary: true, wrap: true);
        text.TextAlignment = Microsoft.UI.Xaml.TextAlignment.Center;
        content.Children.Add(text);
        if (extra is not null) content.Children.Add(extra);
        return new Microsoft.UI.Xaml.Controls.Border
        {
            CornerRadius = new CornerRadius(8),
            Background = Kit.Brush("SolidBackgroundFillColorBaseBrush"),
            Child = content
        };
    }

    /// <summary>One log line in the code font, colored by its level, with a
    /// Copy context menu.</summary>
    internal static Microsoft.UI.Xaml.Controls.TextBlock LogLine(string line, int maxLines,
        int index)
    {
        // The theme is read from the window's root content every time a line is built. Lines keep
        // their colors until the next render after a theme change.
        var tone = LogLines.Level(line);
        var light = App.Window?.Content is FrameworkElement root
            && root.ActualTheme == Microsoft.UI.Xaml.ElementTheme.Light;
        // A darker orange keeps warnings readable on a light background.
        var warning = light ? Kit.Rgb(0xAD4E00u) : Kit.Orange;
        var text = new TextBlock
        {
            Text = line.Length == 0 ? " " : line,
            FontFamily = (Microsoft.UI.Xaml.Media.FontFamily)Microsoft.UI.Xaml.Application.Current.Resources["CodeFont"],
            FontSize = 11.5,
            TextWrapping = Microsoft.UI.Xaml.TextWrapping.Wrap,
            MaxLines = maxLines,
            TextTrimming = Microsoft.UI.Xaml.TextTrimming.CharacterEllipsis,
            Padding = new Thickness(0, 2, 0, 2)
        };
        text.Foreground = tone switch
        {
            LogLineLevel.Warning => new SolidColorBrush(warning),
            LogLineLevel.Error => new SolidColorBrush(Kit.Red),
            _ => Kit.Brush("TextFillColorPrimaryBrush")
        };
        AutomationProperties.SetAutomationId(text, "command-center.logs.line." + index);
        var copy = new MenuFlyoutItem
        {
            Text = "Copy",
            Icon = new FontIcon { Glyph = "\uE8C8" }
        };
        // Copies the original line, so an empty line copies as empty rather than as the displayed
        // space.
        copy.Click += (_, _) => Share.Copy(line);
        var menu = new MenuFlyout();
        menu.Items.Add(copy);
        text.ContextFlyout = menu;
        return text;
    }

    /// <summary>The Messaging Apps card: one row per platform with dividers
    /// between, a note, and a Messaging button when it can be opened.</summary>
    private static FrameworkElement AppsCard(GatewayStatusReport status)
    {
        var column = new StackPanel();
        var first = true;
        foreach (var platform in status.Platforms)
        {
            // A one-pixel divider goes before every row except the first.
            if (!first)
                column.Children.Add(new Microsoft.UI.Xaml.Controls.Border { Height = 1,
                    Background = Kit.Brush("DividerStrokeColorDefaultBrush") });
            first = false;
            // Passes false so PlatformRow adds no extra right padding. The padding below is then
            // tightened whether Kit returned a bare Grid or a Button wrapping one.
            var row = PlatformRow(platform, false);
            if (row is Grid grid)
            {
                grid.Padding = new Thickness(0, 6, 0, 6);
                grid.MinHeight = 32;
            }
            else if (row is Button { Content: Grid inner })
            {
                inner.Padding = new Thickness(0, 6, 0, 6);
                inner.MinHeight = 32;
            }
            column.Children.Add(row);
        }
        var note = Kit.Text("For the whole gateway, all "
                            + "bots together.", 11,
            secondary: true);
        note.Margin = new Thickness(0, 5, 0, 0);
        column.Children.Add(note);

        var toolbar = new List<Button>();
        // The Messaging header button appears only when Messaging can be opened. Otherwise the
        // card has no header actions.
        if (CommandCenterModel.CanOpenMessaging)
        {
            var messaging = new Button { Content = "Messaging",
                FontSize = 12, Padding = new Thickness(8, 2, 8, 3) };
            AutomationProperties.SetAutomationId(messaging, "command-center.messaging");
            messaging.Click += (_, _) => Shell.Navigator.Open("messaging");
            toolbar.Add(messaging);
        }
        return DashCard("Messaging Apps", column, toolbar.ToArray());
    }

    /// <summary>The Taltedex Update card: the running update, or the check's
    /// words with Update or Check Again, then the check's message.</summary>
    private FrameworkElement TaltedexCard(CommandCenterModel m)
    {
        // The same decisions as UpdateRows, laid out as a card: an existing run wins, then an
        // available update on an editable page, then Check Again after a failed check.
        var check = m.Update;
        var belowMinimum = !m.ReadOnly && (check?.UpdateAvailable ?? false);
        var couldNotCheck = (check is null || check.CouldNotCheck) && m.UpdateChecked;
        var rows = new StackPanel { Spacing = 6 };
        if (m.UpdateRun is { } run)
        {
            var row = UpdateRunRow(run);
            // Trims the run row's inner padding to fit inside the card's own padding.
            if (row is Button { Content: Grid inner })
                inner.Padding = new Thickness(0, 3, 0, 3);
            rows.Children.Add(row);
        }
        else
        {
            var status = new Grid { ColumnSpacing = 10 };
            status.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            status.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            var summary = new StackPanel { Spacing = 1, Children =
            {
                Kit.Text(check?.UpdateWords ?? (m.UpdateChecked ? "Couldn’t Check" : "Checking…"), 13),
                Kit.Text(m.Status?.VersionWords ?? "", 11.5, secondary: true)
            }};
            AutomationProperties.SetAutomationId(summary, "command-center.update");
            status.Children.Add(summary);

            Button? update = null;
            if (belowMinimum)
            {
                update = new Button { Content = "Update Taltedex…", FontSize = 12,
                    Padding = new Thickness(8, 2, 8, 3), IsEnabled = m.CanStartAction };
                AutomationProperties.SetAutomationId(update, "command-center.update.start");
                update.Click += (_, _) => AskUpdate(m);
            }
            else if (couldNotCheck)
            {
                update = new Button { Content = "Check Again", FontSize = 12,
                    Padding = new Thickness(8, 2, 8, 3), IsEnabled = m.Online };
                AutomationProperties.SetAutomationId(update, "command-center.update.retry");
                update.Click += (_, _) => m.RetryUpdateCheck();
            }
            if (update is not null)
            {
                update.VerticalAlignment = VerticalAlignment.Center;
                Grid.SetColumn(update, 1);
                status.Children.Add(update);
            }
            rows.Children.Add(status);
        }

        // Adds the same message UpdateFootnote returns, and also requires the message to be
        // non-null. Example: with Behind = 3 and CanUpdateNow true, an editable page hides the
        // message while a read-only page shows it.
        if (check is { } c
            && (!c.CanUpdateNow || m.ReadOnly)
            && c.Behind != 0
            && c.Message is { } message
            && m.UpdateRun is null)
            rows.Children.Add(Kit.Text(message, 11.5, secondary: true));

        return DashCard("Taltedex Update", rows);
    }

    /// <summary>The Maintenance card: one row per action with Run (or a
    /// spinner while it runs), the last action's output row, and a footnote.</summary>
    private FrameworkElement MaintenanceCard(CommandCenterModel m)
    {
        var column = new StackPanel();
        var first = true;
        foreach (var action in Maintenance.Cases)
        {
            if (!first) column.Children.Add(new Microsoft.UI.Xaml.Controls.Border { Height = 1,
                Background = Kit.Brush("DividerStrokeColorDefaultBrush") });
            first = false;
            var grid = new Grid { ColumnSpacing = 10, Padding = new Thickness(0, 6, 0, 6) };
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            grid.Children.Add(new StackPanel { Spacing = 1, Children =
            {
                Kit.Text(Maintenance.Title(action), 13),
                Kit.Text(Maintenance.Detail(action), 11.5, secondary: true)
            }});
            FrameworkElement trailing;
            // The running action shows a spinner in place of its Run button. The other actions
            // keep their Run buttons, disabled by CanStartMaintenance.
            if (m.Maintenance.IsBusy && m.MaintenanceAction == action)
                trailing = new ProgressRing { IsActive = true, Width = 14, Height = 14 };
            else
            {
                var runButton = new Button { Content = "Run", FontSize = 12,
                    Padding = new Thickness(10, 2, 10, 3), IsEnabled = m.CanStartMaintenance };
                // Every button reads "Run", so the action's title becomes its automation name to
                // tell them apart.
                AutomationProperties.SetName(runButton, Maintenance.Title(action));
                AutomationProperties.SetAutomationId(runButton, "command-center.maintenance." + Maintenance.Id(action));
                runButton.Click += (_, _) => RunMaintenance(m, action);
                trailing = runButton;
            }
            trailing.VerticalAlignment = VerticalAlignment.Center;
            Grid.SetColumn(trailing, 1);
            grid.Children.Add(trailing);
            column.Children.Add(grid);
        }

        // The output row for the last action started on this page.
        if (m.MaintenanceAction is { } kind
            && ActionWords.MaintenanceWords(m.Maintenance.Phase) is { } phrase)
        {
            column.Children.Add(new Microsoft.UI.Xaml.Controls.Border { Height = 1,
                Background = Kit.Brush("DividerStrokeColorDefaultBrush") });
            // Five columns: icon, title, an empty star spacer, phrase and chevron. The phrase and
            // chevron stay right-aligned because nothing is placed in column 2.
            var row = new Grid { ColumnSpacing = 8, Padding = new Thickness(0, 6, 0, 6) };
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            // Busy, error and done each get their own icon. The error color is orange here, while
            // the list row uses "Failed" and RestartProgress uses red.
            row.Children.Add(new FontIcon { Glyph = phrase.IsBusy ? "\uE916" : phrase.IsError ? "\uE7BA" : "\uE930",
                FontSize = 13, Foreground = phrase.IsBusy
                    ? Kit.Brush("TextFillColorSecondaryBrush")
                    : new SolidColorBrush(phrase.IsError ? Kit.Orange : Kit.Green), });
            var title = Kit.Text(Maintenance.OutputTitle(kind) + " Output", 13, wrap: false);
            title.Foreground = Kit.Brush("AccentTextFillColorPrimaryBrush");
            Grid.SetColumn(title, 1);
            row.Children.Add(title);
            var phraseLine = Kit.Text(phrase.Text, 11.5, secondary: true, wrap: false);
            phraseLine.HorizontalAlignment = HorizontalAlignment.Right;
            phraseLine.VerticalAlignment = VerticalAlignment.Center;
            Grid.SetColumn(phraseLine, 3);
            row.Children.Add(phraseLine);
            var chevron = new FontIcon { Glyph = "\uE76C", FontSize = 11,
                Foreground = Kit.Brush("TextFillColorTertiaryBrush") };
            Grid.SetColumn(chevron, 4);
            row.Children.Add(chevron);

            var output = PlainButton(row);
            AutomationProperties.SetAutomationId(output, "command-center.maintenance.output");
            output.Click += (_, _) => OpenOutput(m);
            column.Children.Add(output);
        }

        // The footnote has the same two texts as the list's Maintenance footer, chosen by the
        // online flag.
        var footnote = Kit.Text(
            m.Online ? "These run on the computer running Taltedex. Nothing is sent anywhere else."
                     : "You can change this once your gateway is back.", 11, secondary: true);
        footnote.Margin = new Thickness(0, 5, 0, 0);
        column.Children.Add(footnote);
        return DashCard("Maintenance", column);
    }

    private void OpenLogs(CommandCenterModel m)
    {
        // Each open creates a new logs model, so the full page's level and reads never disturb the
        // dashboard card. The read starts after the push and is not awaited.
        var logs = new CommandCenterLogsModel(m.Api);
        var view = new LogsView(logs);
        Push("Recent Logs", view, view.BarItems(), view.Detach);
        _ = logs.ReadAsync();
    }

    private void OpenOutput(CommandCenterModel m)
    {
        // Does nothing until an action has been started on this model. The view then follows
        // m.Maintenance, with its phase text coming from MaintenanceWords.
        if (m.MaintenanceAction is not { } action) return;
        var v = new ActionOutputView(m.Maintenance, ActionWords.MaintenanceWords,
            Maintenance.OutputTitle(action));
        Push(Maintenance.OutputTitle(action), v, v.BarItems(), v.Detach);
    }
}
