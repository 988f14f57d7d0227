/*
 * Lets the user pick one provider-and-model pair for a single tile, returning it as a
 * TileModelPick or null on cancel or when there is no XamlRoot. The dialog is built first, then
 * shown through the caller's show delegate. Its Loaded handler fetches the gateway's model options
 * into a shared providers list. Render rebuilds the list from that field and the search text. A
 * row click stores the pick in a captured local and hides the dialog, which ends the awaited show
 * so the pick can be returned.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Taltedex.Core.Composer;
using Taltedex.Core.Insights;
using Taltedex.Core.Net;
using Taltedex.Core.Settings;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace IxdaZo.Features.Insights;

/// <summary>Per-tile model chooser. The dialog is a plain ContentDialog,
/// shown through the caller's show delegate; the model catalog is fetched
/// once the dialog has loaded.</summary>
internal static class TileModelChooserDialog
{
    /// <summary>Returns the model picked for the tile, or null when the
    /// dialog is closed without a pick.</summary>
    public static async Task<TileModelPick?> ShowAsync(
        XamlRoot root, GatewaySession session, string profile, string botName,
        TileModelPick? current, Func<ContentDialog, Task<ContentDialogResult>> show)
    {
        // Without a XamlRoot no dialog is built or shown, so the result is the same as a cancel.
        if (root == null) return null;
        // Written only by a row click. It stays null when the dialog closes through Cancel or any
        // other way, which gives the null result.
        TileModelPick? picked = null;
        var dialog = new ContentDialog
        {
            Title = "Tile Model",
            XamlRoot = root,
            CloseButtonText = "Cancel",
            DefaultButton = ContentDialogButton.Close
        };
        AutomationProperties.SetAutomationId(dialog, "tile.model.chooser");
        var search = new TextBox { PlaceholderText = "Search models…" };
        var list = new StackPanel { Spacing = 6 };
        var status = Kit.Text("Loading models…", 12.5, secondary: true, selectable: true);
        var ring = new ProgressRing { IsActive = true, Width = 20, Height = 20 };

        var content = new StackPanel
        {
            Spacing = 10,
            MinWidth = 420,
            MaxWidth = 500,
            Children =
            {
                Kit.Text("This tile alone. " + botName + " keeps its own model for everything else.",
                         12, secondary: true, selectable: true),
                search,
                new StackPanel
                {
                    Orientation = Orientation.Horizontal,
                    Spacing = 8,
                    Children = { ring, status }
                },
                new ScrollViewer { Content = list, MaxHeight = 360, HorizontalScrollMode = ScrollMode.Disabled }
            }
        };
        dialog.Content = content;

        // Shared by Render and the Loaded handler. It stays empty until the fetch succeeds, so a
        // Render before then adds no rows.
        IReadOnlyList<ModelProviderOption> providers = Array.Empty<ModelProviderOption>();

        // Rebuilds every row from scratch, so it can run again on any search change or after
        // loading without leaving stale rows.
        void Render()
        {
            list.Children.Clear();
            var q = search.Text.Trim();
            foreach (var prov in providers.Where(p => p.IsReady && p.Models.Count > 0))
            {
                // The query is trimmed and matched without case against the raw model id, its
                // display name or the provider name. So "gpt" keeps a model whose id or display
                // name contains it, and a provider whose name contains the query keeps all of its
                // models.
                var models = prov.Models.Where(m =>
                    q.Length == 0
                    || m.Contains(q, StringComparison.OrdinalIgnoreCase)
                    || ModelNames.DisplayModelName(m).Contains(q, StringComparison.OrdinalIgnoreCase)
                    || prov.Name.Contains(q, StringComparison.OrdinalIgnoreCase)).ToList();
                // Providers with no matching model get no heading, so no empty groups appear.
                if (models.Count == 0) continue;
                list.Children.Add(Kit.Text(ModelNames.PlainProviderName(prov.Name), 11.5,
                                           secondary: true, bold: true, selectable: true));
                foreach (var model in models)
                {
                    var pick = new TileModelPick(prov.Slug, model);
                    // A row is highlighted only when a current pick exists and Same reports it
                    // equal to this row's pick.
                    var sel = current is { } c && c.Same(pick);
                    var row = new Button
                    {
                        HorizontalAlignment = HorizontalAlignment.Stretch,
                        HorizontalContentAlignment = HorizontalAlignment.Left,
                        Padding = new Thickness(10, 6, 10, 6),
                        CornerRadius = new CornerRadius(8),
                        Background = sel ? Kit.Brush("SubtleFillColorSecondaryBrush")
                                         : Kit.Brush("CardBackgroundFillColorDefaultBrush"),
                        BorderBrush = sel ? Kit.Brush("AccentFillColorDefaultBrush")
                                          : Kit.Brush("CardStrokeColorDefaultBrush"),
                        BorderThickness = new Thickness(1),
                        Content = new StackPanel
                        {
                            Spacing = 1,
                            Children =
                            {
                                Kit.Text(TileModels.Name(pick), 13, selectable: true, bold: sel),
                                Kit.Text(model, 11, secondary: true, selectable: true)
                            }
                        }
                    };
                    row.Click += (_, _) => { picked = pick; dialog.Hide(); };
                    list.Children.Add(row);
                }
            }
            // The empty-result message is held back while the ring is active, so "No matching
            // models." never shows during the first load.
            if (list.Children.Count == 0 && !ring.IsActive)
                list.Children.Add(Kit.Text("No matching models.", 12.5, secondary: true, selectable: true));
        }

        search.TextChanged += (_, __) => Render();
        // The fetch starts only once the dialog has loaded. It runs while show is still awaited,
        // and the ring and status text cover the wait.
        dialog.Loaded += async (_, __) =>
        {
            try
            {
                // A profile of exactly "default" is sent as null. Any other name, such as "work",
                // is passed through unchanged.
                var opts = await new ModelSettingsApi(session, profile == "default" ? null : profile)
                    .GetModelOptionsAsync();
                providers = opts;
                ring.IsActive = false;
                ring.Visibility = Visibility.Collapsed;
                status.Visibility = Visibility.Collapsed;
                Render();
            }
            catch (Exception)
            {
                // On failure the status line stays visible with the error text and providers stays
                // empty.
                ring.IsActive = false;
                ring.Visibility = Visibility.Collapsed;
                status.Text = "Couldn’t load models from your gateway.";
            }
        };

        await show(dialog);
        // Leaves the ring inactive after the dialog closes, even if the load never finished.
        ring.IsActive = false;
        return picked;
    }
}
