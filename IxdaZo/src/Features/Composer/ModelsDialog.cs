/*
 * The model picker: every model the chat's providers list, grouped by provider, with a search box
 * (filled from a /model query when there is one), the current model checked and a star per row
 * for the favourites. Picking a model closes the dialog and switches through the composer, which
 * asks and reports through the controller's IModelSwitchUi.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Taltedex.Core.Composer;
using Taltedex.Core.Models;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;

namespace IxdaZo.Features.Composer;

internal static class ModelsDialog
{
    /// <summary>
    /// Builds the dialog, draws the list, starts a model load only when no models are known yet,
    /// and then waits for the dialog to close. The switch runs after close and only if a row set
    /// picked, so Cancel leaves the model as it was.
    /// </summary>
    public static async Task ShowAsync(XamlRoot root, ChatComposer c, IModelSwitchUi ui, string? query = null)
    {
        // Taken from the dialog's root before the background load starts, so the load's redraw can
        // be posted back to the thread that owns these controls.
        var queue = root.Content.DispatcherQueue;
        var search = new TextBox { PlaceholderText = "Search Models", Text = query ?? "" };
        AutomationProperties.SetName(search, "Search Models");
        var list = new StackPanel { Spacing = 1 };
        var body = new StackPanel { Spacing = 8, MinWidth = 420 };
        body.Children.Add(search);
        body.Children.Add(new ScrollViewer { Content = list, MaxHeight = 440, HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled });
        var dialog = new ContentDialog { Title = "Choose a Model", Content = body, CloseButtonText = "Cancel" };
        ModelChoice? picked = null;
        // Read once at open: when models are already known, the list draws at once and no load is
        // started.
        bool loading = c.Models().Count == 0;
        Exception? failure = null;

        // Rebuilds the list from nothing on each call: at open, on each change of the search text,
        // after a star toggle and when the load ends.
        void Draw()
        {
            list.Children.Clear();
            if (c.Models().Count == 0)
            {
                // With no models, the wording follows the state. It shows the loading words, an
                // empty result without failure, or the failure title joined to words describing
                // the exception.
                list.Children.Add(Ui.Text(loading ? ModelLoad.LoadingWords
                    : failure is null ? "No signed-in provider lists models."
                    : ModelLoad.FailureTitle + ". " + ModelLoad.Words(failure, c.Offline), 13, secondary: true));
                return;
            }
            var current = c.Current();
            var sections = ModelSheetModel.Sections(c.Models(), search.Text, (current.Id, current.Provider));
            // Models exist but the search matched none, so the trimmed search text is quoted back.
            if (sections.Count == 0) list.Children.Add(Ui.Text("No Results for “" + search.Text.Trim() + "”", 13, secondary: true));
            foreach (var section in sections)
            {
                list.Children.Add(Ui.Header(section.Title));
                foreach (var model in section.Models)
                {
                    var words = ModelSheetModel.Row(model, current, c.Prefs.IsFavorite(model));
                    var grid = new Grid { ColumnSpacing = 8 };
                    grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                    grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                    grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                    var check = Ui.Glyph("\uE73E", 12);
                    // The check is always added and only hidden, so its Auto column keeps its
                    // width and titles line up whether or not a row is current.
                    check.Opacity = words.Current ? 1 : 0;
                    grid.Children.Add(check);
                    var title = Ui.Text(words.Title, 14, wrap: false);
                    Grid.SetColumn(title, 1);
                    grid.Children.Add(title);
                    var row = Ui.Row(grid, (_, _) => { picked = model; dialog.Hide(); });
                    ToolTipService.SetToolTip(row, words.Tip);
                    AutomationProperties.SetName(row, words.AccessibleName);
                    // The star toggles the favourite in the composer's prefs and redraws the list
                    // so the glyph follows; the dialog stays open.
                    var star = Ui.Quiet(Ui.Glyph(words.Starred ? "\uE735" : "\uE734", 13), words.StarName, (_, _) =>
                    {
                        c.Prefs.ToggleFavorite(model.Provider, model.Id);
                        Draw();
                    });
                    Grid.SetColumn(star, 2);
                    grid.Children.Add(star);
                    list.Children.Add(row);
                }
            }
        }

        search.TextChanged += (_, _) => Draw();
        Draw();
        if (loading)
        {
            // The list fills in when the models arrive; the dialog is up meanwhile.
            _ = Task.Run(async () =>
            {
                // The failure is kept for Draw, and the redraw is queued whether the load
                // succeeded or failed, so the loading words give way to the list or the failure
                // text.
                try { await c.LoadModelsAsync(); }
                catch (Exception e) { failure = e; }
                queue.TryEnqueue(() => { loading = false; Draw(); });
            });
        }
        await Ui.Show(root, dialog);
        if (picked is not null) await c.SwitchModelAsync(picked, ui);
    }
}
