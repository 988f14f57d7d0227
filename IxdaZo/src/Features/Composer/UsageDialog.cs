/*
 * Builds and shows a modal dialog that reports plan limits, this chat's usage, credits,
 * pay-as-you-go balances and the raw usage report, and keeps it current while it is open.
 * ShowAsync keeps the dialog's state in local variables that three background loaders fill in and
 * that the local Draw function reads. Draw rebuilds the whole page on every call. The loaders post
 * Draw back through the captured dispatcher queue, so all rendering happens on the UI thread. A
 * one-shot timer redraws whenever the prompt-cache countdown next changes, and closing the dialog
 * clears open and stops that timer.
 */
using Taltedex.Core;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Taltedex.Core.Composer;
using Taltedex.Core.Settings;
using IxdaZo.Shell;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;
using System.Threading.Tasks;

namespace IxdaZo.Features.Composer;

/// <summary>The "Usage & Limits" dialog.</summary>
internal static class UsageDialog
{
    public static async Task ShowAsync(XamlRoot root, ChatComposer c)
    {
        // Captured on the calling thread so that background tasks can marshal Draw and
        // ArmCacheClock back to it. ShowAsync therefore has to be called from a thread that has a
        // dispatcher queue.
        var ui = DispatcherQueue.GetForCurrentThread();
        var dialog = new ContentDialog
        {
            Title = "Usage & Limits",
            CloseButtonText = "Done",
            DefaultButton = ContentDialogButton.Close,
        };
        // fresh sits above the scroller, so the freshness line stays visible while page scrolls,
        // and page is the only container Draw clears.
        var fresh = Ui.Text("", 12, secondary: true, wrap: true);
        var page = new StackPanel { Spacing = 4 };
        dialog.Content = new StackPanel
        {
            Width = 480,
            Spacing = 4,
            Children = { fresh, new ScrollViewer { Content = page, Height = 440 } },
        };

        DateTimeOffset? updated = null;
        Exception failure = null;
        JsonNode usage = null;
        // report starts as NotAsked, and LoadUsage moves it to Pending and then to Done or Failed.
        // Draw reads it for the per-block credits balance, the pay-as-you-go rows and the report
        // expander text.
        UsageRead<IReadOnlyDictionary<string, UsageBalance>> report =
            new UsageRead<IReadOnlyDictionary<string, UsageBalance>>.NotAsked();
        UsageRead<System.Text.Json.Nodes.JsonNode> billing = new UsageRead<System.Text.Json.Nodes.JsonNode>.NotAsked();
        string reportText = null;
        // Set to false once the dialog closes. The delayed retry in Load and the timer tick both
        // check it.
        var open = true;

        // One-shot timer. ArmCacheClock restarts it after every tick, so it keeps running only
        // while a live cache deadline exists.
        var cacheTimer = ui.CreateTimer();
        cacheTimer.IsRepeating = false;
        void Draw()
        {
            // Every call starts from an empty page, so Draw can be called any number of times by
            // any loader without duplicating rows.
            page.Children.Clear();
            var now = DateTimeOffset.UtcNow;
            fresh.Text = UsageLimitsModel.Freshness(updated, now, c.Offline) ?? "";
            var options = c.Options;
            var current = c.Current();
            page.Children.Add(Ui.Header("Plan Limits"));
            // Until model options arrive, only the header and a status line are shown, and failure
            // picks the wording. The early return skips every later section but the usage report.
            if (options == null)
            {
                page.Children.Add(Ui.Text(failure != null ? "Couldn’t read your plans." : "Checking your plans…",
                    13, secondary: true, wrap: true));
                DrawReport();
                return;
            }
            var blocks = UsageLimitsModel.Blocks(options, current.Provider, now);
            if (blocks.Count == 0)
                page.Children.Add(Ui.Text("None of your signed-in providers report a plan limit.", 13, secondary: true, wrap: true));

            foreach (var block in blocks)
            {
                page.Children.Add(Ui.Text(
                    block.Title + (block.Account != null ? " · " + block.Account : "")
                        + (block.Current ? " · This Chat" : ""), 14, bold: true, wrap: true));
                foreach (var gauge in block.Gauges)
                    page.Children.Add(Gauge(gauge));
                foreach (var note in block.Notes)
                    page.Children.Add(Ui.Text(note, 12, secondary: true, wrap: true));
                // A credits balance appears only under the current provider's block without a
                // named account. The provider must be in BalanceInItsOwnChat and the parsed report
                // must hold an entry for it.
                if (block.Current && block.Account == null
                    && UsageLimitsModel.BalanceInItsOwnChat.Contains(block.Provider)
                    && report is UsageRead<IReadOnlyDictionary<string, UsageBalance>>.Done done
                    && done.Value.TryGetValue(block.Provider, out var balance))
                    page.Children.Add(Pair("Credits balance", new UsageBalanceRow(
                        block.Provider, "", true, balance, null).Value));

                var siblings = blocks.Where(b => b.Provider == block.Provider).ToList();
                // The link goes only after a provider's last block, so a provider with several
                // accounts gets a single link.
                if (siblings.Count > 0 && siblings[^1].Id == block.Id
                    && (CredentialPoolSupport.SupportsOAuthAdd(block.Provider)
                        || CredentialPoolSupport.SupportsApiKeyAdd(block.Provider)))
                {
                    // Counts as pooled when any gauge warns, or when a note starts with "Used up"
                    // (case-sensitive) or contains "rate limited" in any case.
                    var pooled = block.Gauges.Any(g => g.Warning) || block.Notes.Any(n =>
                        n.StartsWith("Used up", StringComparison.Ordinal)
                        || n.Contains("rate limited", StringComparison.OrdinalIgnoreCase));
                    // For example, a provider with two blocks gets "Manage X Accounts…". A single
                    // block with a warning gauge gets "Add Backup X Account…", and a single block
                    // with neither a warning nor such a note gets no link.
                    var tail = siblings.Count >= 2 ? "Manage " + block.Title + " Accounts…"
                        : pooled ? "Add Backup " + block.Title + " Account…" : null;
                    if (tail != null)
                    {
                        var link = new HyperlinkButton { Content = tail, Padding = new Thickness(0, 4, 0, 4) };
                        link.Click += (_, _) =>
                        {
                            dialog.Hide();
                            SettingsWindows.Show("provider-accounts");
                        };
                        page.Children.Add(link);
                    }
                }
            }

            // Chat rows come from the session usage, the current model's price subtitle and the
            // session's stored cache deadline.
            var chatRows = UsageLimitsModel.ChatRows(usage,
                ModelPricesModel.MenuSubtitle(options, current.Id, current.Provider,
                    ComposerServices.ModelsDev.Stored()), now, c.Session.CacheWarmUntil);
            if (chatRows.Count > 0)
            {
                page.Children.Add(Ui.Header("This Chat"));
                foreach (var row in chatRows)
                {
                    page.Children.Add(Pair(row.Label, row.Value));
                    // Bar is a fraction scaled to the 0–100 range, so 0.42 draws as 42.
                    if (row.Bar is { } bar)
                        page.Children.Add(new ProgressBar
                        {
                            Value = bar * 100, Maximum = 100, Margin = new Thickness(0, 0, 0, 2),
                        });
                    if (row.Note != null)
                        page.Children.Add(Ui.Text(row.Note, 12, secondary: true, wrap: true));
                }
            }
            var credits = UsageLimitsModel.CreditLines(usage);
            if (credits.Count > 0)
            {
                page.Children.Add(Ui.Header("Credits"));
                foreach (var line in credits)
                    page.Children.Add(Ui.Text(line, 13, wrap: true));
            }

            var rows = UsageLimitsModel.BalanceRows(options, blocks, current.Provider, report, billing,
                c.Offline);
            if (rows.Count > 0)
            {
                page.Children.Add(Ui.Header("Pay As You Go"));
                // Rows are split on Quiet. Reported rows are listed directly, and quiet ones are
                // folded into an expander whose header ends in their count, such as "No Balance
                // Reported 3".
                var reported = rows.Where(b => !b.Quiet).ToList();
                var quiet = rows.Where(b => b.Quiet).ToList();
                foreach (var row in reported)
                {
                    page.Children.Add(Pair(row.Label, row.Value));
                    if (row.Note != null)
                        page.Children.Add(Ui.Text(row.Note, 12, secondary: true, wrap: true));
                }
                if (quiet.Count > 0)
                {
                    var list = new StackPanel();
                    foreach (var row in quiet)
                        list.Children.Add(Pair(row.Label, row.Value));
                    page.Children.Add(new Expander
                    {
                        Header = "No Balance Reported " + quiet.Count,
                        Content = list, HorizontalAlignment = HorizontalAlignment.Stretch,
                        HorizontalContentAlignment = HorizontalAlignment.Stretch,
                    });
                }
                page.Children.Add(Ui.Text(
                    "Balances as Taltedex reports them. A provider paid by API key may not report one.", 12, secondary: true, wrap: true));
            }

            DrawReport();
        }

        void DrawReport()
        {
            // /usage ends in prose, not a command result, so there’s nothing to
            // lay out as fields. Leave it where it was asked for rather than
            // reformatted.
            page.Children.Add(Ui.Header("Usage Report"));
            page.Children.Add(new Expander
            {
                Header = "Full Usage Report",
                Content = new TextBlock
                {
                    Text = reportText ?? (report is UsageRead<IReadOnlyDictionary<string, UsageBalance>>.Failed f
                        ? f.Why : c.Offline ? "Unavailable while offline." : "Checking…"),
                    FontFamily = Ui.Res<Microsoft.UI.Xaml.Media.FontFamily>("CodeFont"),
                    FontSize = 12,
                    TextWrapping = TextWrapping.Wrap,
                    IsTextSelectionEnabled = true,
                },
                HorizontalAlignment = HorizontalAlignment.Stretch,
                HorizontalContentAlignment = HorizontalAlignment.Left,
            });
            page.Children.Add(Ui.Text(
                "Taltedex’s full usage report for this chat, asked live from its provider.", 12, secondary: true, wrap: true));
        }

        // On success it stamps updated and clears failure. On error it keeps the exception for
        // Draw, and it redraws either way. The first pass may wait 4 seconds and load once more if
        // WorthAskingAgain says so, and passing again=true stops any further recursion, so there
        // are at most two loads.
        async Task Load(bool again)
        {
            try
            {
                await c.LoadModelsAsync();
                updated = DateTimeOffset.UtcNow;
                failure = null;
            }
            catch (Exception e)
            {
                failure = e;
            }
            ui.TryEnqueue(Draw);
            if (!again && c.Options is { } ready && UsageLimitsModel.WorthAskingAgain(ready))
            {
                await Task.Delay(TimeSpan.FromSeconds(4));
                if (open)
                    await Load(true);
            }
        }
        async Task LoadUsage()
        {
            if (c.Offline)
                return;
            // Errors here are swallowed, so usage keeps its previous value and Draw simply shows
            // no chat or credit rows. Drawing here lets the chat section appear before the slower
            // report finishes.
            try { usage = await c.SessionUsageAsync(); } catch { }
            ui.TryEnqueue(Draw);
            report = new UsageRead<IReadOnlyDictionary<string, UsageBalance>>.Pending();
            try
            {
                reportText = await c.UsageReportAsync();
                // The balances are parsed from the untouched text, and only the displayed text is
                // replaced with "No report." when it is blank.
                report = new UsageRead<IReadOnlyDictionary<string, UsageBalance>>.Done(
                    UsageLimitsModel.ReportedBalances(reportText));
                if (reportText.Trim().Length == 0)
                    reportText = "No report.";
            }
            catch (Exception e)
            {
                // MenusText.Of(e) becomes the Failed reason that the report expander displays.
                report = new UsageRead<IReadOnlyDictionary<string, UsageBalance>>.Failed(MenusText.Of(e));
            }
            ui.TryEnqueue(Draw);
        }
        async Task LoadBilling()
        {
            // The credit balance is the account behind the login, not the chat,
            // so the default profile is the only one with a meaning.
            if (c.Offline || c.Session.Profile != "default")
                return;
            // When offline or on another profile, billing stays NotAsked, and BalanceRows receives
            // it in that state.
            billing = new UsageRead<System.Text.Json.Nodes.JsonNode>.Pending();
            try
            {
                var state = await c.BillingStateAsync();
                billing = new UsageRead<System.Text.Json.Nodes.JsonNode>.Done(state);
            }
            catch (Exception e)
            {
                billing = new UsageRead<System.Text.Json.Nodes.JsonNode>.Failed(MenusText.Of(e));
            }
            ui.TryEnqueue(Draw);
        }

        void ArmCacheClock()
        {
            // Stopping first means each call leaves at most one tick scheduled, based on the
            // newest deadline.
            cacheTimer.Stop();
            if (!open)
                return;
            // A deadline in freshly loaded usage takes precedence over the one stored on the
            // session.
            var warmUntil = PromptCacheClock.ExtractWarmUntil(usage) ?? c.Session.CacheWarmUntil;
            var now = DateTimeOffset.UtcNow;
            // IsLive must return exactly true, so a false or null result leaves the timer stopped.
            if (warmUntil is double deadline && PromptCacheClock.IsLive(deadline, now) == true)
            {
                // The extra 50 ms lands the tick just past the boundary so the redraw shows the
                // new value. The 250 ms floor stops rapid re-ticks: a change 30 ms away waits 80
                // ms, raised to 250 ms, while a change 2 s away waits 2.05 s.
                var wait = PromptCacheClock.NextChangeAt(deadline, now) - now + TimeSpan.FromMilliseconds(50);
                cacheTimer.Interval = wait < TimeSpan.FromMilliseconds(250)
                    ? TimeSpan.FromMilliseconds(250) : wait;
                cacheTimer.Start();
            }
        }
        cacheTimer.Tick += (_, _) =>
        {
            if (!open)
                return;
            // Redraws first and then re-arms for the following change, so the countdown advances
            // one step per tick.
            Draw();
            ArmCacheClock();
        };

        // The first draw shows the placeholder text before any loader finishes.
        Draw();
        ArmCacheClock();
        _ = Task.Run(() => Load(false));
        // Re-arms once usage arrives, because usage may carry a newer deadline than the session.
        // It is enqueued because the timer belongs to the UI thread.
        _ = Task.Run(async () => { await LoadUsage(); ui.TryEnqueue(ArmCacheClock); });
        _ = Task.Run(LoadBilling);
        try
        {
            await Ui.Show(root, dialog);
        }
        finally
        {
            // Runs however Show ends, so the retry and the timer stop after close.
            open = false;
            cacheTimer.Stop();
        }
    }

    /// <summary>
    /// Puts the title in a star column and the detail in an auto column so the reading stays
    /// right-aligned. The bar shows Left as a percentage, and Low overrides Warning for the bar
    /// colour.
    /// </summary>
    private static UIElement Gauge(UsageGauge g)
    {
        var block = new StackPanel { Spacing = 2, Margin = new Thickness(0, 4, 0, 4) };
        var line = new Grid();
        line.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        line.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        line.Children.Add(Ui.Text(g.Title, 13, wrap: false));
        var reading = Ui.Text(g.Detail, 12, secondary: true, wrap: false);
        Grid.SetColumn(reading, 1);
        line.Children.Add(reading);
        block.Children.Add(line);
        var bar = new ProgressBar { Value = g.Left * 100, Maximum = 100 };
        if (g.Low)
            bar.Foreground = Ui.Res<Microsoft.UI.Xaml.Media.Brush>("SystemFillColorCriticalBrush");
        else if (g.Warning)
            bar.Foreground = Ui.Res<Microsoft.UI.Xaml.Media.Brush>("SystemFillColorCautionBrush");
        block.Children.Add(bar);
        // Pace text appears only when a pace exists and it is not UsagePace.Steady.
        if (g.Pace is { } pace and not UsagePace.Steady)
            block.Children.Add(Ui.Text(pace.Text, 12, secondary: true, wrap: true));
        return block;
    }

    /// <summary>
    /// The label takes the remaining width and the value sizes to its content at the right. Neither
    /// wraps, so long text is not split across lines.
    /// </summary>
    private static UIElement Pair(string label, string value)
    {
        var grid = new Grid { Margin = new Thickness(0, 2, 0, 2) };
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.Children.Add(Ui.Text(label, 13, wrap: false));
        var field = Ui.Text(value, 13, secondary: true, wrap: false);
        Grid.SetColumn(field, 1);
        grid.Children.Add(field);
        return grid;
    }
}
