using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Taltedex.Core.Insights;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;

namespace IxdaZo.Features.Insights;

// The versions sheet. It is built once per sheet and rebuilds its column in place whenever `TileVersionsModel`
// changes, hopping to the UI thread first. After a roll-back succeeds, the sheet hides itself and tells the caller
// the new current version number.

public static class TileVersionsSheet
{
    /// <param name="open">Opens the card surface for a version. The sheet hides itself before calling it.</param>
    /// <param name="onRolledBack">Called after a roll-back succeeds, with the version number that was rolled back to.</param>
    /// <param name="botName">Spelled back in the roll-back confirmation.</param>
    public static async Task ShowAsync(XamlRoot root, TileVersionsModel model, Action<TilePin, string> open, Func<ContentDialog, Task<ContentDialogResult>> show,
                                       Action<int>? onRolledBack = null, string? botName = null, bool hasJob = false)
    {
        // Captured here because ShowAsync starts on the UI thread; update() compares later callers
        // against this queue, so capturing it off the UI thread would make every rebuild enqueue.
        var ui   = DispatcherQueue.GetForCurrentThread();  // capture-ok  sheet-scoped view, constructed on the UI thread
        var body = new StackPanel { Spacing = 8, MinWidth = 440 };

        // Titled "Versions", with the card's name beneath it.
        var title = new StackPanel { Children = { new TextBlock { Text = "Versions" }, Kit.Text(model.Name, 12, secondary: true) } };
        var dialog = new ContentDialog
        {
            Title = title, XamlRoot = root, CloseButtonText = "Done", DefaultButton = ContentDialogButton.Close,
            Content = new ScrollViewer { Content = body, MaxHeight = 520, VerticalScrollBarVisibility = ScrollBarVisibility.Auto },
        };
        AutomationProperties.SetAutomationId(dialog, "tile.versions.sheet");

        // The version whose roll-back is waiting for an inline confirmation, if any. Held in a local the rebuild
        // reads, because the model's change event carries no payload.
        int? pending = null;

        // ─── Listening and rebuilding ───
        // Hops to the UI thread before rebuilding.
        void update()
        {
            if (ui.HasThreadAccess) Rebuild();
            else ui.TryEnqueue(Rebuild);
        }
        // Subscribe before the first Rebuild and before LoadAsync, so a load that finishes
        // straight away still raises a change this sheet hears.
        model.Changed += update;
        // The first pass draws the loading row, since no load has been started yet.
        Rebuild();
        // Not awaited: the dialog opens while the load runs, and its outcome arrives only through
        // Changed.
        model.LoadAsync();
        try { await show(dialog); }  // nothing to read off the result: a failed load is shown inside the sheet
        finally { model.Changed -= update; }

        // ─── The dialog's body, empty state included ───
        void Rebuild()
        {
            // Every pass rebuilds the whole column from the model plus `pending`, so nothing from
            // an earlier pass survives.
            body.Children.Clear();
            if (model.RollBackError is { } rollBackError)
            {
                // The failing roll-back's own reason, shown above the list rather than in a blocking dialog.
                var banner = Kit.Card(new StackPanel
                {
                    Padding = new Thickness(14, 10, 14, 10),
                    Children = { Kit.Text(rollBackError, 12.5, wrap: true) }
                });
                banner.BorderBrush = new SolidColorBrush(Kit.Red);
                body.Children.Add(banner);
            }
            if (pending is { } number)
            {
                // The confirmation is drawn only while the model is writable; `pending` itself is
                // kept, so the confirmation reappears if writing is allowed again.
                if (model.Writable)
                {
                    // The confirmation, spelled on a button of its own.
                    var confirm = new Button { Content = "Roll Back", Style = Kit.Style("AccentButtonStyle") };
                    AutomationProperties.SetAutomationId(confirm, "tile.versions.confirm-rollback");
                    // The returned task is dropped; a failure surfaces through the model's
                    // RollBackError on a later rebuild, not here.
                    confirm.Click += (_, _) => RollBackAsync(number);

                    var cancel = new Button { Content = "Cancel" };
                    // Cancelling changes only local state, so no model event will fire and the
                    // sheet must rebuild itself.
                    cancel.Click += (_, _) => { pending = null; Rebuild(); };

                    var actions = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, Children = { confirm, cancel } };
                    var confirmation = Kit.Card(new StackPanel
                    {
                        Spacing = 8, Padding = new Thickness(14, 12, 14, 12),
                        Children =
                        {
                            Kit.Text("Roll Back to This Version?", 14, bold: true, wrap: true),
                            Kit.Text(TileVersionsModel.RollBackWords(number, botName, hasJob), 12.5, secondary: true, wrap: true),
                            actions,
                        },
                    });
                    confirmation.BorderBrush = Kit.Brush("AccentFillColorDefaultBrush");
                    body.Children.Add(confirmation);
                }
            }
            switch (model.Now)
            {
                case TileVersionsModel.State.Listed listed:
                {
                    var rows = TileVersionsModel.Rows(listed.List)
                                             .Select(r => VersionRow(r, listed.List))
                                    .ToList();
                    string footer = TileVersionsModel.Footer(listed.List, model.Writable);
                    // With no rows, the footer text stands alone as the empty state.
                    if (rows.Count > 0) body.Children.Add(Kit.Section(null, rows, footer));
                    else                body.Children.Add(new TextBlock { Text = footer, FontSize = 12, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(16, 10, 16, 0), Foreground = Kit.Brush("TextFillColorSecondaryBrush") });  // the empty state, with the same footer wording (TileVersionsModel.Footer is the one source of truth for it)
                    break;
                }
                case TileVersionsModel.State.Problem problem:
                {
                    var retry = new HyperlinkButton { Content = "Try Again", Padding = new Thickness(0) };
                    AutomationProperties.SetAutomationId(retry, "tile.versions.retry");
                    // The retry's result also comes back only through Changed, which redraws this
                    // card.
                    retry.Click += (_, _) => model.LoadAsync();
                    body.Children.Add(Kit.Card(new StackPanel
                    {
                        Spacing = 8, Padding = new Thickness(16, 12, 16, 12),
                        Children =
                        {
                            Kit.Text("Couldn’t Read This Tile’s Versions", 14, bold: true, wrap: true),
                            Kit.Text(problem.Words, 12, secondary: true, wrap: true),
                            retry,
                        },
                    }));
                    break;
                }
                default:  // loading: a compact working row
                    body.Children.Add(Kit.Card(new StackPanel
                    {
                        Orientation = Orientation.Horizontal, Spacing = 10, Padding = new Thickness(16, 12, 16, 12),
                        Children = { new ProgressRing { IsActive = true, Width = 16, Height = 16 }, Kit.Text("Reading versions…", 14, secondary: true, wrap: true) },
                    }));
                    break;
            }
        }

        // One listed version: opening it hides the sheet first; rolling back either asks inline or starts right away.
        UIElement VersionRow(TileVersionsModel.Row r, TileVersionList list)
        {
            // A row whose number has no matching version can neither roll back nor open;
            // openVersion returns early in that case.
            var version = list.Versions.FirstOrDefault(v => v.Number == r.Number);
            bool canRollBack = model.Writable && !r.Current && version is not null;
            string? verb = canRollBack ? TileVersionsModel.Verb(version!, list) : null;
            Action? rollBack = canRollBack
                ? () =>
                {
                    // Asking first only sets `pending`, which the model never sees, so the rebuild
                    // is called directly.
                    if (TileVersionsModel.AsksFirst(version!, list)) { pending = version!.Number; Rebuild(); }
                    else RollBackAsync(version!.Number);
                }
                : null;
            void openVersion()
            {
                if (version is null || model.VersionPin(version) is not { } pin) return;
                // The sheet is hidden before `open` runs, so the card surface is not shown while
                // this dialog is still up.
                dialog.Hide();
                open(pin, version.Title);
            }
            // Passing both flags lets the row doing the roll-back show a spinner while every other
            // row's roll-back button is disabled.
            return RowView(r, openVersion, verb, rollBack, model.RollingBack == r.Number, model.RollingBack is not null);
        }

        // ─── Rolling back ───
        // The write itself is TileVersionsModel's. On success the sheet hides and the caller hears the version number
        // that was rolled back to.
        async Task RollBackAsync(int number)
        {
            // Cleared before the write so that the next rebuild, triggered by the model, no longer
            // shows the confirmation.
            pending = null;
            // A null result means the roll-back failed; the sheet stays open and shows the model's
            // error banner.
            if (await model.RollBackAsync(number) is not null)
            {
                dialog.Hide();
                // The caller receives the target number that was asked for, not the value returned
                // by the model.
                onRolledBack?.Invoke(number);
            }
        }
    }

    /// One row: the version's title, word preview, when it was saved, "Current" marked; the whole row opens the
    /// version, and, when a verb was given, a neighbouring button rolls back to it (or a spinner shows while that
    /// roll-back runs).
    private static FrameworkElement RowView(TileVersionsModel.Row row, Action open,
                                            string? actionVerb, Action? onAction, bool busyThisRow, bool anyBusy)
    {
        var titleStack = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6, Children =
                         {
                             Kit.Text(row.Title, 14, bold: true),  // full title, no ellipsis
                         } };
        if (row.Current)
            titleStack.Children.Add(new Border { CornerRadius = new CornerRadius(8), Padding = new Thickness(6, 1, 6, 1), VerticalAlignment = VerticalAlignment.Center,
                Background = Kit.Brush("AccentFillColorSecondaryBrush"),
                Child = new TextBlock { Text = "Current", FontSize = 11, FontWeight = FontWeights.SemiBold, Foreground = Kit.Brush("TextOnAccentFillColorPrimaryBrush") } });

        var words = Kit.Text(row.Words, 12, secondary: true, wrap: true);
        // The preview is capped at two lines, but the title above it is never trimmed.
        words.MaxLines = 2;
        words.TextTrimming = TextTrimming.CharacterEllipsis;

        var when = Kit.Text(row.When, 11, secondary: true);  // "when it was saved"

        var openButton = new Button
        {
            HorizontalAlignment = HorizontalAlignment.Stretch, HorizontalContentAlignment = HorizontalAlignment.Left,
            // The button fills the row, content left, on a transparent background.
            Background = new SolidColorBrush(Microsoft.UI.Colors.Transparent), BorderThickness = new Thickness(0),
            Padding = new Thickness(16, 8, 12, 8),
            Content = new StackPanel { Spacing = 2, Children = { titleStack, words, when } },
        };
        AutomationProperties.SetName(openButton, row.AccessibilityLabel);
        AutomationProperties.SetHelpText(openButton, "Opens this version");
        AutomationProperties.SetAutomationId(openButton, row.AutomationId);
        openButton.Click += (_, _) => open();
        // Without a verb and an action, the row is the open button alone and has no grid or action
        // column.
        if (actionVerb is null || onAction is null) return openButton;

        // The star column lets the open button fill the width; the auto column sizes to the
        // action.
        var rowGrid = new Grid { ColumnSpacing = 8 };
        rowGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        rowGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        rowGrid.Children.Add(openButton);

        FrameworkElement action = busyThisRow
            ? new ProgressRing { IsActive = true, Width = 16, Height = 16, Margin = new Thickness(0, 0, 14, 0), VerticalAlignment = VerticalAlignment.Center }
            : new Button { Content = actionVerb, FontSize = 12, Padding = new Thickness(10, 4, 10, 5), Margin = new Thickness(0, 0, 12, 0), VerticalAlignment = VerticalAlignment.Center, IsEnabled = !anyBusy };
        // The spinner has no name and no click handler; only a real button receives them.
        if (!busyThisRow && action is Button b)
        {
            // The row's own title travels with its action's label, not a bare verb with no hint which version it is.
            AutomationProperties.SetName(b, $"{actionVerb} {row.Title}");
            AutomationProperties.SetAutomationId(b, row.AutomationId + ".rollback");
            b.Click += (_, _) => onAction();
        }
        Grid.SetColumn(action, 1);
        rowGrid.Children.Add(action);
        return rowGrid;
    }
}
