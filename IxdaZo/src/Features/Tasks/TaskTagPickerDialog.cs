/*
 * Shows a modal dialog for picking up to ten tags and returns the chosen list on Save or null on
 * Cancel. PresentAsync first normalizes the current tags into a selection and merges them with the
 * known tags into a catalog. The local functions Refresh, TogglePick and Commit then share that
 * selection, the catalog and the input box, and every change ends in Refresh, which rebuilds all
 * tag buttons. The Add button must exist before Refresh first runs. TaskWrapPanel lays the tag
 * buttons out in rows that wrap.
 */
using IxdaZo.Features.Kanban;
using Taltedex.Core.Tasks;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;

namespace IxdaZo.Features.Tasks;

/// <summary>
/// Multi-select tag editor: filterable catalog of known tags
/// plus free typing (Enter / comma adds). At most <see cref="MaxTags"/> labels.
/// </summary>
internal static class TaskTagPickerDialog
{
    /// <summary>
    /// Seeding, toggling and committing all enforce this cap, and once it is reached, buttons for
    /// unpicked tags are disabled.
    /// </summary>
    public const int MaxTags = 10;

    /// <summary>Opens the tag picker; returns the tag list to save, or <c>null</c> when cancelled.</summary>
    public static async Task<List<string>?> PresentAsync(
        Microsoft.UI.Xaml.XamlRoot? root,
        IReadOnlyList<string> currentTags,
        IReadOnlyList<string> allKnownTags)
    {
        // Seeds the selection from the current tags: blanks are dropped, case-insensitive
        // duplicates keep the first spelling, and anything past the cap is skipped, so ["#Work",
        // "work", " "] becomes ["Work"].
        var selected = new List<string>();
        foreach (var raw in currentTags)
        {
            var clean = CleanTag(raw);
            if (clean.Length == 0
                || selected.Any(t => string.Equals(t, clean, StringComparison.OrdinalIgnoreCase))
                || selected.Count >= MaxTags)
                continue;
            selected.Add(clean);
        }

        // Appending the selection ensures every selected tag has a catalog button even when it is
        // absent from the known tags, again keeping the first spelling of each.
        var catalog = new List<string>();
        foreach (var raw in allKnownTags.Concat(selected))
        {
            var clean = CleanTag(raw);
            if (clean.Length == 0 || catalog.Any(t => string.Equals(t, clean, StringComparison.OrdinalIgnoreCase)))
                continue;
            catalog.Add(clean);
        }

        var countText = PageKit.Text("", 12, color: PageKit.Secondary, wrap: true);

        var input = new TextBox
        {
            PlaceholderText = "Add or filter tags (comma to add)",
        };
        AutomationProperties.SetName(input, "Add or filter tags");
        AutomationProperties.SetAutomationId(input, "tasks.tags.input");

        var selectedWrap = new TaskWrapPanel { HorizontalSpacing = 6, VerticalSpacing = 6 };
        var availableWrap = new TaskWrapPanel { HorizontalSpacing = 6, VerticalSpacing = 6 };
        var selectedHead = PageKit.Header("Selected");
        var availableHead = PageKit.Header("All Tags");
        var emptyAvailable = PageKit.Text("No matching tags. Press Add or Enter to create one.",
            12, color: PageKit.Tertiary, wrap: true);

        // Declared early so Refresh can reference it, but assigned only further down, so Refresh
        // must not be called before that assignment.
        Microsoft.UI.Xaml.Controls.Button addBtn;

        // Redraws the whole view from the selection, the catalog and the current input text,
        // replacing every button rather than updating them.
        void Refresh()
        {
            countText.Text = $"Tags ({selected.Count}/{MaxTags})";
            addBtn.IsEnabled = !string.IsNullOrWhiteSpace(input.Text) && selected.Count < MaxTags;

            selectedWrap.Children.Clear();
            foreach (var tag in selected)
                selectedWrap.Children.Add(PillButton(tag, isPicked: true, enabled: true));
            selectedHead.Visibility = selected.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
            selectedWrap.Visibility = selected.Count > 0 ? Visibility.Visible : Visibility.Collapsed;

            availableWrap.Children.Clear();
            // The filter ignores case and leading '#', so typing "#wo" matches "Work"; an empty
            // filter shows the whole catalog.
            var filter = input.Text.Trim().TrimStart('#').ToLowerInvariant();
            var visible = catalog
                .Where(t => filter.Length == 0 || t.ToLowerInvariant().Contains(filter, StringComparison.Ordinal))
                .ToList();
            foreach (var tag in visible)
            {
                var picked = selected.Any(s => string.Equals(s, tag, StringComparison.OrdinalIgnoreCase));
                // Picked buttons stay enabled even at the cap so they can still be removed, while
                // unpicked ones are disabled once the cap is reached.
                availableWrap.Children.Add(PillButton(tag, picked, picked || selected.Count < MaxTags));
            }

            // The heading depends on the whole catalog, not on the filtered list, and the "no
            // match" hint appears only while a non-empty filter matches nothing.
            availableHead.Visibility = catalog.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
            emptyAvailable.Visibility = visible.Count == 0 && filter.Length > 0 ? Visibility.Visible : Visibility.Collapsed;
        }

        // Removal and membership checks ignore case, and an add at the cap is silently ignored,
        // though the view is still refreshed.
        void TogglePick(string tag)
        {
            var index = selected.FindIndex(t => string.Equals(t, tag, StringComparison.OrdinalIgnoreCase));
            if (index >= 0)
                selected.RemoveAt(index);
            else if (selected.Count < MaxTags)
                selected.Add(tag);
            Refresh();
        }

        Microsoft.UI.Xaml.Controls.Button PillButton(string tag, bool isPicked, bool enabled)
        {
            var label = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 5 };
            if (isPicked)
                label.Children.Add(new FontIcon
                {
                    Glyph = "\uE73E",
                    FontSize = 11,
                    Foreground = PageKit.Brush("TextOnAccentFillColorPrimaryBrush"),
                });
            label.Children.Add(new TextBlock
            {
                Text = "#" + tag,
                FontSize = 13,
                FontWeight = isPicked ? Microsoft.UI.Text.FontWeights.SemiBold : Microsoft.UI.Text.FontWeights.Normal,
                Foreground = PageKit.Brush(isPicked
                    ? "TextOnAccentFillColorPrimaryBrush"
                    : "TextFillColorPrimaryBrush"),
            });

            var pill = new Microsoft.UI.Xaml.Controls.Button
            {
                Content = label,
                IsEnabled = enabled,
                Padding = new Thickness(10, 4, 10, 5),
                CornerRadius = new CornerRadius(14),
                Background = PageKit.Brush(isPicked ? "AccentFillColorDefaultBrush" : "ControlFillColorDefaultBrush"),
                BorderBrush = PageKit.Brush(isPicked ? "AccentFillColorDefaultBrush" : "ControlStrokeColorDefaultBrush"),
                BorderThickness = new Thickness(1),
            };

            AutomationProperties.SetName(pill, isPicked ? $"Remove tag {tag}" : $"Add tag {tag}");
            // Ids stay distinct because the catalog never holds two tags that differ only by case.
            AutomationProperties.SetAutomationId(pill, "tasks.tags.pill." + tag);
            pill.Click += (_, _) => TogglePick(tag);
            return pill;
        }

        void Commit()
        {
            var text = input.Text;
            if (string.IsNullOrWhiteSpace(text))
                return;
            foreach (var part in TodoViews.TagsFrom(text))
            {
                if (selected.Count >= MaxTags)
                    break;
                if (!selected.Any(t => string.Equals(t, part, StringComparison.OrdinalIgnoreCase)))
                    selected.Add(part);
                if (!catalog.Any(t => string.Equals(t, part, StringComparison.OrdinalIgnoreCase)))
                    catalog.Add(part);
            }

            // Clearing the text raises TextChanged again, and since the text no longer contains a
            // comma, that only refreshes and does not commit a second time.
            input.Text = "";
            Refresh();
        }

        addBtn = new Microsoft.UI.Xaml.Controls.Button { Content = "Add" };
        AutomationProperties.SetAutomationId(addBtn, "tasks.tags.add");
        addBtn.Click += (_, _) => Commit();

        // A comma commits at once, so typing "a,b" adds tags without pressing Enter; any other
        // edit just re-filters the catalog.
        input.TextChanged += (_, _) =>
        {
            if (input.Text.Contains(','))
                Commit();
            else
                Refresh();
        };
        input.KeyDown += (_, e) =>
        {
            if (e.Key != Windows.System.VirtualKey.Enter)
                return;
            // Marked handled so the dialog, whose default button is Save, does not also act on
            // this Enter.
            e.Handled = true;
            Commit();
        };

        // The input takes the remaining width and the Add button sizes to its content.
        var entryRow = new Grid { ColumnSpacing = 8 };
        entryRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        entryRow.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        entryRow.Children.Add(input);
        Grid.SetColumn(addBtn, 1);
        entryRow.Children.Add(addBtn);

        var sweetSpot = new StackPanel
        {
            Spacing = 8,
            Width = 420,
            Children =
            {
                countText,
                entryRow,
                selectedHead,
                selectedWrap,
                availableHead,
                availableWrap,
                emptyAvailable,
            },
        };
        // The first Refresh is safe here because the Add button has now been created.
        Refresh();

        var dialog = new ContentDialog
        {
            Title = "Tags",
            Content = new ScrollViewer { Content = sweetSpot, MaxHeight = 460, VerticalScrollBarVisibility = ScrollBarVisibility.Auto },
            PrimaryButtonText = "Save",
            CloseButtonText = "Cancel",
            DefaultButton = ContentDialogButton.Primary,
        };

        // Focus is requested only once the text box is in the visual tree.
        input.Loaded += (_, _) => input.Focus(FocusState.Programmatic);

        // Any result other than Save, such as Cancel or Escape, discards the selection and returns
        // null.
        if (await PageKit.ShowAsync(root, dialog) != ContentDialogResult.Primary)
            return null;

        // Text that was typed but never committed is still added on Save, within the cap.
        if (!string.IsNullOrWhiteSpace(input.Text))
            Commit();

        return selected;
    }

    private static string CleanTag(string raw)
    {
        var t = raw.Trim().TrimStart('#').Trim();
        return t.Length > 30 ? t[..30] : t;
    }
}

/// <summary>Horizontal flow that wraps items to a new row when they do not fit.</summary>
internal sealed class TaskWrapPanel : Microsoft.UI.Xaml.Controls.Panel
{
    public double HorizontalSpacing { get; set; } = 6;
    public double VerticalSpacing { get; set; } = 6;

    /// <summary>
    /// Fills rows greedily, measuring each child with the available width and unbounded height. A
    /// child starts a new row when it and the spacing would overflow, but a child at the start of a
    /// row never wraps, even when it is wider than the row.
    /// </summary>
    protected override Windows.Foundation.Size MeasureOverride(Windows.Foundation.Size availableSize)
    {
        var maxW = double.IsInfinity(availableSize.Width) ? double.PositiveInfinity : availableSize.Width;
        double rowW = 0, rowH = 0, totalH = 0, maxRowW = 0;
        foreach (var child in Children)
        {
            child.Measure(new Windows.Foundation.Size(maxW, double.PositiveInfinity));
            var size = child.DesiredSize;
            // With a width of 100, spacing of 6 and three children 40 wide, the row widths go 40,
            // 86, then 86+6+40=132 overflows, giving rows of 86 and 40.
            if (rowW > 0 && rowW + HorizontalSpacing + size.Width > maxW)
            {
                maxRowW = Math.Max(maxRowW, rowW);
                totalH += rowH + VerticalSpacing;
                rowW = size.Width;
                rowH = size.Height;
            }
            else
            {
                rowW = rowW == 0 ? size.Width : rowW + HorizontalSpacing + size.Width;
                rowH = Math.Max(rowH, size.Height);
            }
        }

        maxRowW = Math.Max(maxRowW, rowW);
        totalH += rowH;

        // The width is the widest row, clamped to the available width, and the height is the sum
        // of the row heights plus spacing between rows.
        return new Windows.Foundation.Size(
            double.IsInfinity(availableSize.Width) ? maxRowW : Math.Min(availableSize.Width, maxRowW),
            totalH);
    }

    protected override Windows.Foundation.Size ArrangeOverride(Windows.Foundation.Size finalSize)
    {
        double x = 0, y = 0, rowH = 0;
        foreach (var child in Children)
        {
            var size = child.DesiredSize;
            // The check leaves out the spacing because x already includes the spacing after the
            // previous child. The 0.5 tolerance keeps small rounding differences from wrapping a
            // row that measuring kept together.
            if (x > 0 && x + size.Width > finalSize.Width + 0.5)
            {
                x = 0;
                y += rowH + VerticalSpacing;
                rowH = 0;
            }
            child.Arrange(new Windows.Foundation.Rect(x, y, size.Width, size.Height));
            x += size.Width + HorizontalSpacing;
            rowH = Math.Max(rowH, size.Height);
        }
        // Claims the full final size regardless of how much the rows actually used.
        return finalSize;
    }
}
