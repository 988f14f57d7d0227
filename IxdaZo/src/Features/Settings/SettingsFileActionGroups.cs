/*
 * Lays out the export/import pair above the clear-models/reset pair inside a card, and wraps both
 * pairs in a horizontally scrolling viewer so every button stays reachable at any width. The outer
 * panel asks the shared viewport helper for a width and body height. It then hands the row panel
 * metrics built from the theme, the card border and the first button's focus margin. The row panel
 * measures each pair at its natural size, and the metrics decide where the second pair goes. After
 * arrange, the visible presenter width is fed back to the helper, and a changed fit forces another
 * measure.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Windows.Foundation;

namespace IxdaZo.Features.Settings;

/// <summary>
/// Settings Saving lifecycle presentation: files above resets, with the complete lifecycle always
/// reachable and shared fit geometry delegated to Core.
/// </summary>
sealed class SettingsFileActionGroups : Panel
{
    private readonly Rows _rows;
    private readonly Button _first;
    private readonly ScrollViewer _scroll;
    /// <summary>
    /// Shared fit geometry: Measure yields the scroll width and body height, and Arrange returns
    /// true when the visible width calls for a new measure.
    /// </summary>
    private readonly Taltedex.Core.Settings.SettingsFileActionViewport _layout = new();
    /// <summary>
    /// Scroll presenter from the viewer's template; it is null before the rows load, after they
    /// unload, or when none is found.
    /// </summary>
    private ScrollContentPresenter? _presenter;
    /// <summary>
    /// Left border thickness of the enclosing card, read by MeasureOverride when building metrics.
    /// </summary>
    private double _cardEdge;

    /// <summary>Compose and retain the real settings-card surface.</summary>
    public static Border InCard(Button export, Button import, Button clearModels, Button reset)
    {
        var actions = new SettingsFileActionGroups(export, import, clearModels, reset);
        var card = Kit.Card(actions);
        // Set after Kit.Card runs because the border thickness comes from the card it builds.
        actions._cardEdge = card.BorderThickness.Left;
        return card;
    }

    private SettingsFileActionGroups(Button export, Button import, Button clearModels, Button reset)
    {
        _first = export;
        UseResetInk(reset);
        _rows = new Rows(export, import, clearModels, reset);
        // Vertical scrolling is off so only horizontal overflow scrolls, focus changes scroll a
        // clipped button into view, and the viewer itself stays out of the tab order.
        Children.Add(_scroll = new ScrollViewer
        {
            Content = _rows,
            HorizontalScrollMode = ScrollMode.Auto,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Auto,
            VerticalScrollMode = ScrollMode.Disabled,
            VerticalScrollBarVisibility = ScrollBarVisibility.Disabled,
            BringIntoViewOnFocusChange = true,
            IsTabStop = false
        });
        // Attaching on load and detaching on unload keeps the SizeChanged subscription tied to the
        // live visual tree.
        _rows.Loaded += (_, _) => AttachPresenter();
        _rows.Unloaded += (_, _) => DetachPresenter();
    }

    private void AttachPresenter()
    {
        // Detaching first means a repeated Loaded event never subscribes twice.
        DetachPresenter();
        // Walks up from the rows and stops at the scroll viewer, taking the first
        // ScrollContentPresenter between them.
        for (var node = VisualTreeHelper.GetParent(_rows); node is not null && node != _scroll; node = VisualTreeHelper.GetParent(node))
        {
            if (node is ScrollContentPresenter presenter)
            {
                _presenter = presenter;
                presenter.SizeChanged += PresenterSizeChanged;
                // Re-measuring lets MeasureOverride apply its row-span adjustment to the newly
                // found presenter.
                InvalidateMeasure();
                return;
            }
        }
    }

    private void PresenterSizeChanged(object sender, SizeChangedEventArgs e)
    {
        // Only width changes matter, and the sender check ignores events from a presenter that has
        // since been replaced.
        if (e.NewSize.Width != e.PreviousSize.Width && object.Equals(sender, _presenter))
            InvalidateArrange();
    }

    private void DetachPresenter()
    {
        if (_presenter is not null)
            _presenter.SizeChanged -= PresenterSizeChanged;
        _presenter = null;
    }

    // Attach rather than union the inherited content: AppTheme writes one HighContrast entry dynamically.
    private static void UseResetInk(Button reset)
    {
        // For Light and Dark, the app's critical fill brush becomes this button's own
        // ButtonForeground; a theme without that brush is left unchanged.
        foreach (var theme in new[] { "Light", "Dark" })
        {
            if (Application.Current.Resources.ThemeDictionaries.TryGetValue(theme, out var inherited)
                && inherited is ResourceDictionary dictionary
                && dictionary.TryGetValue("SystemFillColorCriticalBrush", out var ink))
                reset.Resources.ThemeDictionaries[theme] = new ResourceDictionary { ["ButtonForeground"] = ink };
        }
        // The empty HighContrast dictionary gives no critical brush in high contrast, so lookups
        // fall through to inherited resources.
        reset.Resources.ThemeDictionaries["HighContrast"] = new ResourceDictionary();
        // Clearing any local Foreground lets the themed ButtonForeground resource take effect.
        reset.ClearValue(Control.ForegroundProperty);
    }

    protected override Size MeasureOverride(Size available)
    {
        // The card positions the complete action body; only Help may consume a page's title offset.
        if (_presenter is { } presenter && Grid.GetRowSpan(presenter) == 2
            && Grid.GetRow(presenter) == 0 && VisualTreeHelper.GetParent(presenter) is Grid host
            && host.RowDefinitions is { Count: 2 } rows && host.RowDefinitions[1].Height.IsAuto)
            Grid.SetRowSpan(presenter, 1);

        // inWindowCard is true only when this panel shares the main window's XAML root.
        var root = XamlRoot;
        var inWindowCard = root is not null && root == App.Window?.Content?.XamlRoot;
        // Outward reach of the focus visual above the first button: a top margin of -3 gives 3,
        // and any non-negative margin gives 0.
        var focus = Math.Max(0, -_first.FocusVisualMargin.Top);
        var (width, bodyHeight) = _layout.Measure(available.Width);
        _rows.Propose(bodyHeight, Taltedex.Core.Settings.SettingsFileActionMetrics.For(ThemeService.State, inWindowCard, _cardEdge, focus));
        _scroll.Measure(new Size(width, available.Height));
        // With a finite width, the panel reports zero width so it takes whatever the parent gives
        // and the scroll viewer absorbs overflow; with infinite width, it reports the scrolled
        // content's width.
        return new Size(double.IsInfinity(available.Width) ? _scroll.DesiredSize.Width : 0, _scroll.DesiredSize.Height);
    }

    protected override Size ArrangeOverride(Size final)
    {
        _scroll.Arrange(new Rect(0, 0, final.Width, final.Height));
        // Falls back to the final width when no presenter was found.
        var width = _presenter is null ? final.Width : (float)_presenter.ActualWidth;
        // Each arrange can trigger one more measure, and the cycle stops once the helper's Arrange
        // returns false.
        if (_layout.Arrange(final.Width, width)) InvalidateMeasure();
        return final;
    }

    // Pair cells are measured by the very same styled controls the rows arrange, so their visual
    // bounds exactly match the partner's height and width fit.
    private sealed class Rows : Panel
    {
        private readonly StackPanel _files;
        private readonly StackPanel _resets;
        /// <summary>
        /// Last metrics applied to the buttons, compared on each proposal to skip restyling.
        /// </summary>
        private Taltedex.Core.Settings.SettingsFileActionMetrics _metrics;
        /// <summary>
        /// Fit computed in MeasureOverride and reused by ArrangeOverride for the second pair's
        /// position.
        /// </summary>
        private Taltedex.Core.Settings.SettingsFileActionRows _fit;
        private double _viewportWidth;

        public Rows(Button export, Button import, Button clearModels, Button reset)
        {
            Children.Add(_files = Pair(export, import));
            Children.Add(_resets = Pair(clearModels, reset));
        }

        private static StackPanel Pair(Button first, Button second) => new()
        {
            Orientation = Orientation.Horizontal,
            Children = { first, second }
        };

        public void Propose(double width, Taltedex.Core.Settings.SettingsFileActionMetrics metrics)
        {
            // An unchanged proposal returns early, so repeated measures do not invalidate layout
            // again.
            if (_metrics == metrics && _viewportWidth == width)
                return;
            if (_metrics != metrics)
            {
                foreach (var group in new[] { _files, _resets })
                {
                    group.Spacing = metrics.Gap;
                    foreach (Button child in group.Children)
                    {
                        child.FontSize = metrics.FontSize;
                        var border = child.BorderThickness;
                        // Padding subtracts each border side so border plus padding equals the
                        // metric: with ButtonSide 12 and a left border of 1, the left padding is
                        // 11, clamped at 0.
                        child.Padding = new Thickness(
                            Math.Max(0, metrics.ButtonSide - border.Left),
                            Math.Max(0, metrics.ButtonVertical - border.Top),
                            Math.Max(0, metrics.ButtonSide - border.Right),
                            Math.Max(0, metrics.ButtonVertical - border.Bottom));
                    }
                }
                _metrics = metrics;
            }
            _viewportWidth = width;
            // Invalidation runs for a new value or new metrics, so Fit sees them on the next
            // measure.
            InvalidateMeasure();
        }

        protected override Size MeasureOverride(Size available)
        {
            // Unbounded measure gives side-to-side the natural button width even in a narrow parent.
            var unbounded = new Size(double.PositiveInfinity, double.PositiveInfinity);
            _files.Measure(unbounded);
            _resets.Measure(unbounded);
            var files = _files.DesiredSize;
            var resets = _resets.DesiredSize;
            // The metrics decide the overall size and where the second pair sits, given the
            // proposed value and both pairs' natural sizes.
            _fit = _metrics.Fit(_viewportWidth, files.Width, files.Height, resets.Width, resets.Height);
            return new Size(_fit.Width, _fit.Height);
        }

        protected override Size ArrangeOverride(Size final)
        {
            var files = _files.DesiredSize;
            var resets = _resets.DesiredSize;
            // The files pair is inset horizontally by SideInset, and both pairs keep the desired
            // sizes they measured unbounded.
            _files.Arrange(new Rect(_metrics.SideInset, _fit.FirstY, files.Width, files.Height));
            _resets.Arrange(new Rect(_fit.SecondX, _fit.SecondY, resets.Width, resets.Height));
            return final;
        }
    }
}
