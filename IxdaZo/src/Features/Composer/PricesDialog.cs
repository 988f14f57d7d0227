/*
 * Shows a price list for every model that opens at once and fills in as background loading
 * finishes. A background task loads the composer's models. When the loaded options need it and no
 * fallback price list is held yet, the task also fetches one. Each stage updates the shared flags
 * (loading, failure, lookingUp, fallbackFailed) and queues Build on the UI thread, which clears
 * and redraws the list from those flags and the search text. Row turns one PriceRow into a grid
 * with a copy menu, and the open flag, cleared when the dialog closes, stops further load passes.
 */
using Taltedex.Core.Composer;
using Taltedex.Core.Net;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Windows.ApplicationModel.DataTransfer;

namespace IxdaZo.Features.Composer;

/// <summary>Every model, what it costs, and what this chat is charged right now.</summary>
internal static class PricesDialog
{
    /// <summary>Opens at once and loads the models in the background, without waiting for the network.</summary>
    public static async Task ShowAsync(XamlRoot root, ChatComposer c)
    {
        // Captured on the UI thread so the background task can send Build back here through
        // TryEnqueue, since Build changes UI elements.
        var ui = DispatcherQueue.GetForCurrentThread();
        var dialog = new ContentDialog { Title = "Model Prices", CloseButtonText = "Done", DefaultButton = ContentDialogButton.Close };
        TextBox search = new() { PlaceholderText = "Search Models" };
        AutomationProperties.SetName(search, "Search Models");
        StackPanel list = new();

        // The panel is never replaced when the data arrives; only its list is rebuilt in place.
        StackPanel panel = new() { Width = 480, Spacing = 8 };
        panel.Children.Add(search);
        panel.Children.Add(new ScrollViewer { Content = list, Height = 420 });
        dialog.Content = panel;
        bool loading = true;
        Exception? failure = null;
        // A stored fallback price list, if there is one, is used right away and keeps the
        // background task from fetching another.
        ModelsDevPrices? fallback = ComposerServices.ModelsDev.Stored();
        bool lookingUp = false, fallbackFailed = false, open = true;
        void Build()
        {
            list.Children.Clear();
            var options = c.Options;
            // Until options exist the list shows only a status line: the loading text, an empty
            // line if loading ended without an error, or the failure message with its cause and a
            // Try Again button that runs Load again.
            if (options is null) { list.Children.Add(Ui.Text(loading ? "Loading models…" : failure is null ? "" : "Couldn’t load the models." + (ModelLoad.Words(failure, c.Offline) is { } cause ? " " + cause : ""), 13, secondary: true, wrap: true)); if (!loading && failure is not null) { Button retry = new() { Content = "Try Again" }; retry.Click += (_, _) => Load(); list.Children.Add(retry); } return; }
            var current = c.Current();
            // The current model's id and provider pair is passed so ModelPricesModel can mark this
            // chat's row, and the search text filters the sections.
            var sections = ModelPricesModel.Sections(options, fallback, fallbackFailed, search.Text, (current.Id, current.Provider));
            // An empty result means "no matches" when the trimmed search text is non-blank, and
            // otherwise that no provider listed any models.
            if (sections.Count == 0) { list.Children.Add(Ui.Text(search.Text.Trim().Length > 0 ? "No Results for “" + search.Text.Trim() + "”" : "No signed-in provider lists models.", 13, secondary: true, wrap: true)); return; }
            if (lookingUp) list.Children.Add(Ui.Text("Looking up list prices…", 12, secondary: true, wrap: true));
            foreach (var s in sections)
            {
                list.Children.Add(Ui.Header(s.Title));
                foreach (var row in s.Rows) list.Children.Add(Row(row));
                if (s.Footer is not null) list.Children.Add(Ui.Text(s.Footer, 12, secondary: true, wrap: true));
            }
        }
        void Load()
        {
            loading = true; failure = null; Build();
            _ = Task.Run(async () =>
            {
                // There are at most two passes, and no new pass starts once the dialog has closed.
                // A pass that has already started still runs to its end, because open is checked
                // only at the top of the loop.
                for (var pass = 0; pass < 2 && open; pass++)
                {
                    // Only gateway errors and cancellations are recorded as the failure shown in
                    // the list; a successful load clears any earlier failure.
                    try { await c.LoadModelsAsync(false, true, default); failure = null; }
                    catch (Exception e) when (e is GatewayException or OperationCanceledException) { failure = e; }
                    loading = false;
                    ui.TryEnqueue(Build);
                    var options = c.Options;
                    // Once a fallback is held, later passes and retries skip this fetch. A null
                    // result sets fallbackFailed and leaves fallback null, so the next pass tries
                    // again.
                    if (options is not null && ModelPricesModel.NeedsFallback(options) && fallback is null)
                    {
                        lookingUp = true;
                        ui.TryEnqueue(Build);
                        fallback = await ComposerServices.ModelsDev.LoadAsync();
                        fallbackFailed = fallback is null;
                        lookingUp = false;
                        ui.TryEnqueue(Build);
                    }
                    var again = c.Options;
                    // A second pass happens only when ModelPricesModel judges the loaded options
                    // worth asking for again, and it waits four seconds first.
                    if (again is null || !ModelPricesModel.WorthAskingAgain(again)) break;
                    await Task.Delay(TimeSpan.FromSeconds(4));
                }
            });
        }
        search.TextChanged += (_, _) => Build();
        Load();
        // The finally block clears open however the dialog ends, so the loop stops before any
        // further pass.
        try { await Ui.Show(root, dialog); } finally { open = false; }
    }

    /// <summary>One read-only row for each model. Its context menu can copy the exact model id or the price line.</summary>
    internal static UIElement Row(PriceRow row)
    {
        Grid grid = new() { ColumnSpacing = 10, Padding = new(8, 4, 8, 4) };
        // The star column takes the name and absorbs the spare width, and the Auto column holds
        // the price at the right, sized to its text.
        grid.ColumnDefinitions.Add(new() { Width = new(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new() { Width = GridLength.Auto });
        StackPanel name = new();
        name.Children.Add(Ui.Text(row.Name, 14, bold: row.Current));
        if (row.Current) name.Children.Add(Ui.Text("This Chat", 12, secondary: true, wrap: true));
        grid.Children.Add(name);
        // A model with no price gets its detail text in the quieter secondary style.
        var price = Ui.Text(row.Detail, 13, secondary: !row.Priced);
        Grid.SetColumn(price, 1);
        grid.Children.Add(price);
        // The exact id and the long description live in the tooltip and the announced name.
        ToolTipService.SetToolTip(grid, row.Model);
        AutomationProperties.SetName(grid, row.Name + ", " + row.Detail);
        MenuFlyout menu = new();
        // Each click handler captures its own text, so one item copies the model id and the other
        // copies the detail line.
        foreach (var (title, text) in new[] { ("Copy Model ID", row.Model), ("Copy Price", row.Detail) })
        {
            MenuFlyoutItem item = new() { Text = title };
            item.Click += (_, _) => { DataPackage data = new(); data.SetText(text); Windows.ApplicationModel.DataTransfer.Clipboard.SetContent(data); };
            menu.Items.Add(item);
        }
        grid.ContextFlyout = menu;
        return grid;
    }
}
