/*
 * Lays out a find field with a count label and previous, next and done buttons, either on one row
 * or with the button group moved to a second row below the field. The constructor builds a two-row
 * grid holding the field, an icon overlaid on it and a five-column controls grid, then sets the
 * single-row arrangement. Each measure pass sizes the icon, widens the field's left padding to fit
 * it, measures two hidden labels and the done button, and asks ChatFindLayout.Stacked whether to
 * stack; Place then moves the grid cells. SetCount keeps the visible count and its hidden copy in
 * step, so the next measure sees the new text width.
 */
using Taltedex.Core.Transcripts;
using IxdaZo.Services;
using Microsoft.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Automation.Peers;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Data;
using Windows.Foundation;
using Windows.UI.ViewManagement;

namespace IxdaZo.Features.ChatFind;

/// <summary>Chat Find search and controls pair on one row; stacked mode moves the entire control group below the field.</summary>
internal sealed class ChatFindRows : Panel {
    private readonly TextBox _field;
    private const double ClearButtonWidth = 30;
    private readonly Button _done;
    private readonly Grid _rows = new();
    private readonly Grid _controls = new();
    private readonly TextBlock _count;
    /// <summary>
    /// _reserve measures a fixed sample string and _naturalCount mirrors the live count text. Both
    /// are invisible children of this panel, outside _rows, so their widths are known before the
    /// count itself is arranged.
    /// </summary>
    private readonly TextBlock _reserve;
    private readonly TextBlock _naturalCount;
    private readonly FontIcon _magnifier = new() {
        Glyph = "\uE721",
        Margin = new(8, 0, 6, 0),
        HorizontalAlignment = HorizontalAlignment.Left,
        VerticalAlignment = VerticalAlignment.Center,
        IsTextScaleFactorEnabled = true,
        IsHitTestVisible = false,
        IsTabStop = false,
    };
    private readonly UISettings _settings = new();
    /// <summary>
    /// This is the current arrangement. It is passed back into ChatFindLayout.Stacked and compared
    /// in MeasureOverride, so Place runs only when the mode changes.
    /// </summary>
    private bool _stacked;

    internal ChatFindRows(TextBox field, TextBlock count,
                          Button previous, Button next, Button done) {
        _field = field; _done = done; _count = count;
        // This and the adjacent invisible label occupy a new count's max width before its first arrange.
        _reserve = Label("No Results Yet"); _naturalCount = Label(count.Text);
        Children.Add(_rows);
        _rows.RowDefinitions.Add(new() { Height = GridLength.Auto, MinHeight = 40 });
        _rows.RowDefinitions.Add(new() { Height = GridLength.Auto });
        _rows.ColumnDefinitions.Add(new() { Width = new(1, GridUnitType.Star) });
        _rows.ColumnDefinitions.Add(new() { Width = GridLength.Auto });
        // The icon follows the field's Foreground through a one-way binding.
        _magnifier.SetBinding(IconElement.ForegroundProperty,
            new Binding { Source = field, Path = new("Foreground"), Mode = BindingMode.OneWay });
        // The Raw view keeps the icon out of the automation tree. It is also not hit-testable and
        // not a tab stop, so clicks and focus reach the field beneath it.
        AutomationProperties.SetAccessibilityView(_magnifier, AccessibilityView.Raw);
        _rows.Children.Add(field); _rows.Children.Add(_magnifier); _rows.Children.Add(_controls);
        _controls.ColumnDefinitions.Add(new() { Width = new(1, GridUnitType.Star) });
        // Column 0 is the star column holding the count. Columns 1 and 2 hold previous and next,
        // column 3 is a fixed 4-pixel gap, and done sits in column 4.
        foreach (var gap in new GridLength[] { GridLength.Auto, GridLength.Auto, new(4), GridLength.Auto }) {
            _controls.ColumnDefinitions.Add(new() { Width = gap });
        }

        // Chat Find count, previous, next, done.
        foreach (var (child, col) in new[] {
            (count as FrameworkElement, 0), (previous as FrameworkElement, 1),
            (next as FrameworkElement, 2), (done as FrameworkElement, 4)
        }) {
            Grid.SetColumn(child, col);
            _controls.Children.Add(child);
        }
        // Setting single-row mode here gives every attached grid property a value before the first
        // measure.
        Place(false);
        // The UISettings handler is attached on Loaded and removed on Unloaded, so it lives only
        // while the panel is in the tree.
        Loaded += (_, _) => {
            _settings.TextScaleFactorChanged += TextScaleChanged;
            InvalidateMeasure();
        };
        Unloaded += (_, _) => _settings.TextScaleFactorChanged -= TextScaleChanged;
    }

    private void TextScaleChanged(UISettings settings, object args) {
        if (AppShutdown.Stopping) return;
        // TextScaleFactorChanged can be raised off the UI thread. The invalidation is therefore
        // queued on the dispatcher, and shutdown and load state are checked again when it runs.
        DispatcherQueue.TryEnqueue(() => {
            if (!AppShutdown.Stopping && IsLoaded) InvalidateMeasure();
        });
    }

    private TextBlock Label(string text) {
        var label = new TextBlock {
            Text = text, Opacity = 0, IsHitTestVisible = false
        };
        label.SetBinding(TextBlock.FontFamilyProperty, CountBinding("FontFamily"));
        label.SetBinding(TextBlock.FontSizeProperty, CountBinding("FontSize"));
        label.SetBinding(TextBlock.IsTextScaleFactorEnabledProperty, CountBinding("IsTextScaleFactorEnabled"));
        AutomationProperties.SetAccessibilityView(label, AccessibilityView.Raw);
        Children.Add(label);
        return label;
    }

    private Binding CountBinding(string property) =>
        new() { Source = _count, Path = new(property), Mode = BindingMode.OneWay };

    internal void SetCount(string text) {
        // Only changed text triggers a new measure. The hidden copy is updated with the count,
        // because stacking depends on its width.
        if (_count.Text != text) { _count.Text = _naturalCount.Text = text; InvalidateMeasure(); }
        _count.Visibility = text.Length == 0 ? Visibility.Collapsed : Visibility.Visible;
    }

    private void Place(bool stacked) {
        _stacked = stacked;
        Grid.SetColumnSpan(_field, stacked ? 2 : 1);
        Grid.SetColumnSpan(_magnifier, stacked ? 2 : 1);
        Grid.SetRow(_controls, stacked ? 1 : 0);
        Grid.SetColumn(_controls, stacked ? 0 : 1);
        Grid.SetColumnSpan(_controls, stacked ? 2 : 1);
        _controls.Margin = stacked ? new(0, 2, 0, 0) : new(4, 0, 0, 0);
    }

    protected override Size MeasureOverride(Size availableSize) {
        var unconstrained = new Size(double.PositiveInfinity, double.PositiveInfinity);
        _field.ApplyTemplate();
        // Measure, not the glyph's natural size: at scales the ratio is fractional, and we reserve
        // its width while the IconElement actually paints at FontSize rounded to whole pixels.
        var iconSize = double.Round(_field.FontSize * 0.82, MidpointRounding.AwayFromZero);
        // For example, FontSize 14 gives 14 × 0.82 = 11.48, which rounds to 11, and 15 gives 12.3,
        // which rounds to 12. The guard avoids re-invalidating when the size is unchanged.
        if (_magnifier.FontSize != iconSize) _magnifier.FontSize = iconSize;
        _magnifier.Measure(unconstrained);
        var reservedIconWidth = _magnifier.DesiredSize.Width;
        var fieldPadding = _field.Padding;
        // The left padding equals the icon's width, so typed text starts after the overlaid icon.
        if (fieldPadding.Left != reservedIconWidth) {
            _field.Padding = new(reservedIconWidth,
                fieldPadding.Top, fieldPadding.Right, fieldPadding.Bottom);
        }
        _reserve.Measure(unconstrained); _naturalCount.Measure(unconstrained); _done.Measure(unconstrained);
        // This uses the padding captured before the update. For example, available 300, icon 25,
        // right padding 8: 300 − 25 − 8 − 30 = 237 is passed on.
        var rowWidth = availableSize.Width - reservedIconWidth
            - fieldPadding.Right - ClearButtonWidth;
        // When the panel has width but none remains after the icon, padding and clear button, it
        // stacks without consulting ChatFindLayout. A zero available width falls through to
        // Stacked.
        var stacked = availableSize.Width > 0 && rowWidth <= 0
            || ChatFindLayout.Stacked(rowWidth, _reserve.DesiredSize.Width,
                _naturalCount.DesiredSize.Width, _done.DesiredSize.Width,
                _settings.TextScaleFactor, _stacked);
        if (_stacked != stacked) Place(stacked);
        // Placement is settled before _rows is measured, so the grid measures the chosen
        // arrangement.
        _rows.Measure(availableSize);
        return _rows.DesiredSize;
    }

    protected override Size ArrangeOverride(Size finalSize) {
        // The hidden labels are arranged into an empty rectangle at the origin, so they take no
        // visible space.
        _reserve.Arrange(new(0, 0, 0, 0)); _naturalCount.Arrange(new(0, 0, 0, 0));
        _rows.Arrange(new(0, 0, finalSize.Width, finalSize.Height));
        return finalSize;
    }
}
