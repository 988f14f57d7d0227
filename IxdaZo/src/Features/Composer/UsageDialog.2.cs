/*
 * Shows a modal, read-only dialog of plan limits, this chat's usage, credits, pay-as-you-go
 * balances and the provider's full usage report, and fills it in while it is open. ShowAsync keeps
 * all state in local variables, and the local Draw function rebuilds the whole page from them.
 * Three background tasks run at once. One loads model options with usage and may retry once, one
 * reads session usage and then the usage report, and one reads billing state for the default
 * profile. Each stores its result and posts Draw to the dispatcher queue captured at the start,
 * and closing the dialog clears open so the retry stops.
 */
namespace IxdaZo.Features.Composer;

using System.Text.Json.Nodes;
using Taltedex.Core.Composer;
using Taltedex.Core.Net;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;

// The dialog behind the gauge button. Read-only all the way down, and honest about it: a plan limit
// says how much of your plan is left, with no money figure it would have to invent; the chat's own
// numbers come from the chat's own meter; a balance is one Taltedex states outright and hides when it
// states none. The detail that follows is Taltedex's own usage report, asked live once the chat's own
// usage has been read, so the dialog opens on mostly-facts and fills rather than spinning on a spinner.
internal static class UsageDialog
{
    public static async Task ShowAsync(XamlRoot root, ChatComposer c)
    {
        // Captured on the calling thread so background tasks can post Draw back to it; ShowAsync
        // therefore needs a thread with a dispatcher queue.
        var ui = DispatcherQueue.GetForCurrentThread();
        var dialog = new ContentDialog { Title = "Usage & Limits", CloseButtonText = "Done", DefaultButton = ContentDialogButton.Close };
        // The freshness line sits above the scroller, so it stays in view while page scrolls, and
        // page is the only panel Draw clears.
        var fresh = Ui.Text("", 12, true, wrap: true);
        var page = new StackPanel { Spacing = 4 };
        var sheet = new StackPanel { Width = 480, Spacing = 4 };
        sheet.Children.Add(fresh);
        sheet.Children.Add(new ScrollViewer { Content = page, Height = 440 });
        dialog.Content = sheet;

        DateTimeOffset? updated = null;
        Exception? failure = null;
        JsonNode? usage = null;
        // NotAsked until ReportAsync sets Pending and then Done or Failed. Draw reads it for the
        // credits balance under a block, the pay-as-you-go rows and the report text.
        UsageRead<IReadOnlyDictionary<string, UsageBalance>> report = new UsageRead<IReadOnlyDictionary<string, UsageBalance>>.NotAsked();
        UsageRead<JsonNode> billing = new UsageRead<JsonNode>.NotAsked();
        string? reportText = null;
        // Cleared when the dialog closes; the delayed second load checks it.
        var open = true;

        void Draw()
        {
            // Each call starts from an empty page, so any loader can redraw any number of times
            // without duplicating rows.
            page.Children.Clear();
            var now = DateTimeOffset.UtcNow;
            fresh.Text = UsageLimitsModel.Freshness(updated, now, c.Offline) ?? "";
            var options = c.Options;
            var current = c.Current();

            page.Children.Add(Ui.Header("Plan Limits"));
            // Until options arrive, only a status line stands under the header, with failure
            // choosing the wording; the usage report section below is still drawn.
            if (options is null)
            {
                // Worded faintly next to the note above, not on an InfoBar: an InfoBar claims a row of
                // its own and pushes the gauges down the instant one arrives. Read-only has no retry;
                // the dialog reopens and asks again.
                page.Children.Add(Ui.Text(
                    failure is not null ? "Couldn’t read your plans." : "Checking your plans…", 13, true, wrap: true));
            }
            else
            {
                var blocks = UsageLimitsModel.Blocks(options, current.Provider, now);
                if (blocks.Count == 0)
                    page.Children.Add(Ui.Text(
                        "None of your signed-in providers report a plan limit.", 13, true, wrap: true));
                foreach (var block in blocks)
                {
                    // For example, a block titled X with account A that belongs to the current
                    // chat reads "X · A · This Chat".
                    var title = block.Title + (block.Account is null ? "" : $" · {block.Account}")
                        + (block.Current ? " · This Chat" : "");
                    page.Children.Add(Ui.Text(title, 14, semibold: true, wrap: true));
                    foreach (var g in block.Gauges)
                        page.Children.Add(Gauge(g));
                    foreach (var note in block.Notes)
                        page.Children.Add(Ui.Text(note, 12, true, wrap: true));
                    // A credits balance is added only under the current provider's block with no
                    // named account, when the provider is in BalanceInItsOwnChat and the parsed
                    // report has an entry for it.
                    if (block.Current && block.Account is null
                        && UsageLimitsModel.BalanceInItsOwnChat.Contains(block.Provider)
                        && report is UsageRead<IReadOnlyDictionary<string, UsageBalance>>.Done rd
                        && rd.Value.TryGetValue(block.Provider, out var ownBalance))
                        page.Children.Add(Pair("Credits balance", new UsageBalanceRow(
                            block.Provider, "", Quiet: true, ownBalance, null).Value));
                }

                // The chat's own meter, priced by its model, so it says what this chat used;
                // the plan limits above are for every chat
                var billingModel = ModelPricesModel.MenuSubtitle(options, current.Id, current.Provider,
                    ComposerServices.ModelsDev.Stored());
                var chat = UsageLimitsModel.ChatRows(usage, billingModel);
                if (chat.Count > 0)
                {
                    page.Children.Add(Ui.Header("This Chat"));
                    foreach (var row in chat)
                    {
                        page.Children.Add(Pair(row.Label, row.Value));
                        // Bar is a fraction scaled to the 0–100 range, so 0.42 draws as 42.
                        if (row.Bar is { } left)
                            page.Children.Add(new ProgressBar { Value = left * 100, Maximum = 100, Margin = new Thickness(0, 0, 0, 2) });
                        if (row.Note is not null)
                            page.Children.Add(Ui.Text(row.Note, 12, true, wrap: true));
                    }
                }

                var credits = UsageLimitsModel.CreditLines(usage);
                if (credits.Count > 0)
                {
                    page.Children.Add(Ui.Header("Credits"));
                    foreach (var line in credits)
                        page.Children.Add(Ui.Text(line, 13, wrap: true));
                }

                // The report and billing states are passed in whatever state they are in, NotAsked
                // and Pending included.
                var balances = UsageLimitsModel.BalanceRows(options, blocks, current.Provider, report, billing, c.Offline);
                if (balances.Count > 0)
                {
                    page.Children.Add(Ui.Header("Pay As You Go"));
                    // Rows with Quiet set are folded into an expander whose header ends in their
                    // count, such as "No Balance Reported 3"; the others are listed directly.
                    var shown = balances.Where(b => !b.Quiet).ToList();
                    var archived = balances.Where(b => b.Quiet).ToList();
                    foreach (var b in shown)
                    {
                        page.Children.Add(Pair(b.Label, b.Value));
                        if (b.Note is not null)
                            page.Children.Add(Ui.Text(b.Note, 12, true, wrap: true));
                    }
                    if (archived.Count > 0)
                    {
                        var more = new StackPanel();
                        foreach (var b in archived)
                            more.Children.Add(Pair(b.Label, b.Value));
                        page.Children.Add(new Expander
                        {
                            Header = $"No Balance Reported {archived.Count}",
                            Content = more, HorizontalAlignment = HorizontalAlignment.Stretch,
                            HorizontalContentAlignment = HorizontalAlignment.Stretch
                        });
                    }
                    page.Children.Add(Ui.Text(
                        "Balances as Taltedex reports them. A provider paid by API key may not report one.",
                        12, true, wrap: true));
                }
            }

            // The report sits last and never stands in for the gauges above.
            page.Children.Add(Ui.Header("Usage Report"));
            // Once reportText is set it is shown. Before that, a Failed report shows its reason,
            // and any other state, NotAsked or Pending, shows "Checking…".
            var detail = new Expander
            {
                Header = "Full Usage Report",
                Content = new TextBlock
                {
                    Text = reportText ?? (report is UsageRead<IReadOnlyDictionary<string, UsageBalance>>.Failed f ? f.Why : "Checking…"),
                    FontFamily = Ui.Res<Microsoft.UI.Xaml.Media.FontFamily>("CodeFont"), FontSize = 12,
                    TextWrapping = TextWrapping.Wrap, IsTextSelectionEnabled = true
                },
                HorizontalAlignment = HorizontalAlignment.Stretch, HorizontalContentAlignment = HorizontalAlignment.Left
            };
            page.Children.Add(detail);
            page.Children.Add(Ui.Text(
                "Taltedex’s full usage report for this chat, asked live from its provider.", 12, true, wrap: true));
        }

        // On success it stamps updated and clears failure. A gateway error or cancellation is kept
        // for Draw instead, other exceptions are not caught here, and it redraws either way.
        async Task LoadAsync(bool again)
        {
            try
            {
                await c.LoadModelsAsync(reload: false, usage: true);
                updated = DateTimeOffset.UtcNow;
                failure = null;
            }
            catch (Exception e) when (e is GatewayException or OperationCanceledException)
            {
                failure = e;
            }
            ui.TryEnqueue(Draw);
            // Only the first pass may wait 4 seconds and load again, when WorthAskingAgain says so
            // and the dialog is still open. Passing true stops further recursion, so there are at
            // most two loads.
            if (!again && c.Options is { } o && UsageLimitsModel.WorthAskingAgain(o))
            {
                await Task.Delay(TimeSpan.FromSeconds(4));
                if (open) await LoadAsync(true);
            }
        }

        async Task SessionAsync()
        {
            // Offline, neither usage nor the report is asked, so usage stays null and report stays
            // NotAsked.
            if (c.Offline) return;
            // A gateway error leaves usage at its previous value. The redraw after it lets the
            // chat section appear before the slower report finishes.
            try { usage = await c.SessionUsageAsync(); }
            catch (GatewayException) { /* the gauges above already said what they know */ }
            ui.TryEnqueue(Draw);
            await ReportAsync();
        }

        async Task ReportAsync()
        {
            report = new UsageRead<IReadOnlyDictionary<string, UsageBalance>>.Pending();
            // A gateway error becomes a Failed state holding MenusText.Of(e), which the report
            // expander shows.
            try
            {
                reportText = await c.UsageReportAsync();
                // Balances are parsed from the untouched text, and only the displayed text becomes
                // "No report." when it is blank.
                report = new UsageRead<IReadOnlyDictionary<string, UsageBalance>>.Done(
                    UsageLimitsModel.ReportedBalances(reportText));
                if (reportText.Trim().Length == 0)
                    reportText = "No report.";
            }
            catch (GatewayException e) { report = new UsageRead<IReadOnlyDictionary<string, UsageBalance>>.Failed(MenusText.Of(e)); }
            ui.TryEnqueue(Draw);
        }

        async Task BillingAsync()
        {
            // Billing is asked only when online and on the default profile; otherwise it stays
            // NotAsked when BalanceRows reads it.
            if (c.Offline || c.Session.Profile != "default") return;
            billing = new UsageRead<JsonNode>.Pending();
            try { billing = new UsageRead<JsonNode>.Done(await c.BillingStateAsync()); }
            catch (GatewayException e) { billing = new UsageRead<JsonNode>.Failed(MenusText.Of(e)); }
            ui.TryEnqueue(Draw);
        }

        // The first draw shows the waiting text before any loader finishes.
        Draw();
        // The three loaders run concurrently on the thread pool and are not awaited; each posts
        // its own redraws.
        _ = Task.Run(() => LoadAsync(false));
        _ = Task.Run(SessionAsync);
        _ = Task.Run(BillingAsync);
        // The finally clears open however Show ends, so a retry still waiting on its delay does
        // not load again.
        try { await Ui.Show(root, dialog); }
        finally { open = false; }
    }

    // One plan limit: its title and detail, a coloured bar, and the pace when it is not steady.
    private static UIElement Gauge(UsageGauge g)
    {
        // The title takes the star column and the detail the Auto column, so the reading stays
        // right-aligned. The bar shows Left as a percentage, with 0.25 drawing as 25.
        var block = new StackPanel { Spacing = 2, Margin = new Thickness(0, 4, 0, 4) };

        var row = new Grid();
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        row.Children.Add(Ui.Text(g.Title, 13));
        var detail = Ui.Text(g.Detail, 12, true);
        Grid.SetColumn(detail, 1);
        row.Children.Add(detail);
        block.Children.Add(row);

        // Critical colour when low, caution colour when warning.
        var bar = new ProgressBar { Value = g.Left * 100, Maximum = 100 };
        // Low is checked first, so it wins over Warning; with neither, the bar keeps its default
        // colour.
        if (g.Low) bar.Foreground = Ui.Res<Microsoft.UI.Xaml.Media.Brush>("SystemFillColorCriticalBrush");
        else if (g.Warning) bar.Foreground = Ui.Res<Microsoft.UI.Xaml.Media.Brush>("SystemFillColorCautionBrush");
        block.Children.Add(bar);

        // Pace text appears only when a pace exists and is not UsagePace.Steady.
        if (g.Pace is { } p && p is not UsagePace.Steady)
            block.Children.Add(Ui.Text(p.Text, 12, true, wrap: true));
        return block;
    }

    /// <summary>
    /// The label fills the remaining width, and the semibold value sizes to its content at the
    /// right edge.
    /// </summary>
    private static UIElement Pair(string label, string value)
    {
        var grid = new Grid { Margin = new Thickness(0, 2, 0, 2) };
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.Children.Add(Ui.Text(label, 13));
        var right = Ui.Text(value, 13, semibold: true);
        Grid.SetColumn(right, 1);
        grid.Children.Add(right);
        return grid;
    }
}
