/*
 * Lays four buttons out as two horizontal pairs inside a horizontally scrolling ScrollViewer, and
 * wraps them in a card. On measure, the outer panel asks the viewport helper for two sizes and
 * passes the second of them to Rows with metrics built from the theme, the sidebar host, the card
 * edge and the focus bleed. Rows then sizes the buttons and asks the metrics where each pair goes.
 * On arrange, the presenter's width goes back to the viewport helper, which can ask for another
 * measure. The presenter is found when Rows loads, and its width changes trigger a new arrange.
 */
using Taltedex.Core.Settings;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Windows.Foundation;

namespace IxdaZo.Features.Settings;

internal sealed class SettingsFileActionGroups : Panel
{
    readonly Rows _rows;
    readonly Button _first;
    readonly ScrollViewer _scroll;
    readonly SettingsFileActionViewport _layout = new();
    ScrollContentPresenter? _presenter;
    double _cardEdge;

    public static Border InCard(Button export, Button import, Button clearModels, Button reset)
    {
        var groups = new SettingsFileActionGroups(export, import, clearModels, reset);
        var card = Kit.Card(groups);
        // Read after Kit.Card has built the card, so the card's left border thickness can feed
        // into the metrics.
        groups._cardEdge = card.BorderThickness.Left;
        return card;
    }

    SettingsFileActionGroups(Button export, Button import, Button clearModels, Button reset)
    {
        _first = export;
        UseResetInk(reset);
        _rows = new Rows(export, import, clearModels, reset);
        Children.Add(_scroll = new ScrollViewer
        {
            Content = _rows,
            HorizontalScrollMode = ScrollMode.Auto,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Auto,
            VerticalScrollMode = ScrollMode.Disabled,
            VerticalScrollBarVisibility = ScrollBarVisibility.Disabled,
            BringIntoViewOnFocusChange = true,
            IsTabStop = false,
        });
        _rows.Loaded += (_, _) => AttachPresenter();
        _rows.Unloaded += (_, _) => DetachPresenter();
    }

    void AttachPresenter()
    {
        // Detaching first keeps a repeated Loaded event from subscribing the handler twice.
        DetachPresenter();
        // Walks up from Rows and stops at the ScrollViewer, taking the first
        // ScrollContentPresenter found; if none is found, _presenter stays null.
        for (var parent = VisualTreeHelper.GetParent(_rows); parent is not null && !ReferenceEquals(parent, _scroll); parent = VisualTreeHelper.GetParent(parent))
            if (parent is ScrollContentPresenter presenter)
            {
                (_presenter = presenter).SizeChanged += PresenterSizeChanged;
                // Measures again because the row-span change and the later arrange depend on the
                // presenter.
                InvalidateMeasure();
                return;
            }
    }

    void PresenterSizeChanged(object sender, SizeChangedEventArgs e)
    {
        // Height-only changes are ignored, and the sender check skips events from a presenter that
        // is no longer tracked.
        if (e.NewSize.Width != e.PreviousSize.Width && Equals(sender, _presenter)) InvalidateArrange();
    }

    void DetachPresenter()
    {
        if (_presenter is not null) _presenter.SizeChanged -= PresenterSizeChanged;
        _presenter = null;
    }

    /// The destructive ink, taken from the critical fill brush of the light and dark theme dictionaries.
    static void UseResetInk(Button reset)
    {
        // A theme whose application dictionary lacks the critical brush gets no override.
        foreach (var theme in new[] { "Light", "Dark" })
            if (Application.Current.Resources.ThemeDictionaries.TryGetValue(theme, out var value)
                && value is ResourceDictionary backplate
                && backplate.TryGetValue("SystemFillColorCriticalBrush", out var critical))
                reset.Resources.ThemeDictionaries[theme] = new ResourceDictionary { ["ButtonForeground"] = critical };
        // An empty high-contrast dictionary adds no critical ink for that theme.
        reset.Resources.ThemeDictionaries["HighContrast"] = new ResourceDictionary();
        // Clearing any local Foreground lets the themed ButtonForeground resource apply.
        reset.ClearValue(Control.ForegroundProperty);
    }

    protected override Size MeasureOverride(Size available)
    {
        // If the presenter spans both rows of a two-row Grid whose second row is Auto, it is
        // limited to the first row, so it no longer covers that row.
        if (_presenter is { } presenter
            && Grid.GetRowSpan(presenter) == 2 && Grid.GetRow(presenter) == 0
            && VisualTreeHelper.GetParent(presenter) is Grid { RowDefinitions: { Count: 2 } rows }
            && rows[1].Height.IsAuto) Grid.SetRowSpan(presenter, 1);

        // True when this panel shares its XamlRoot with the main window's content.
        var sidebar = XamlRoot is not null && XamlRoot == App.Window?.Content?.XamlRoot;
        // Turns a negative top focus margin into a positive bleed; for example, -3 gives 3, and
        // any margin of zero or more gives 0.
        var focusBleed = Math.Max(0, -_first.FocusVisualMargin.Top);
        var (viewportWidth, viewportHeight) = _layout.Measure(available.Width);
        _rows.Propose(viewportHeight, SettingsFileActionMetrics.For(ThemeService.State, sidebar, _cardEdge, focusBleed));
        _scroll.Measure(new Size(viewportWidth, available.Height));
        // With a finite width the panel reports width 0, so the row width never widens its parent;
        // with infinite width it reports the ScrollViewer's desired width.
        return new Size(double.IsInfinity(available.Width) ? _scroll.DesiredSize.Width : 0, _scroll.DesiredSize.Height);
    }

    protected override Size ArrangeOverride(Size final)
    {
        _scroll.Arrange(new Rect(0, 0, final.Width, final.Height));
        // Falls back to the final width when no presenter was found.
        var presenterWidth = _presenter is null ? final.Width : (float)_presenter.ActualWidth;
        // Measures again only when the viewport helper reports a change, so the measure and
        // arrange cycle stops once the helper returns false.
        if (_layout.Arrange(final.Width, presenterWidth)) InvalidateMeasure();
        return final;
    }

    /// The two two-button rows. Their measured size is the ScrollViewer's content size.
    sealed class Rows : Panel
    {
        readonly StackPanel _files, _resets;
        SettingsFileActionMetrics _metrics;
        SettingsFileActionRows _fit;
        double _viewportWidth;

        public Rows(Button export, Button import, Button clearModels, Button reset)
        {
            Children.Add(_files = Pair(export, import));
            Children.Add(_resets = Pair(clearModels, reset));
        }

        static StackPanel Pair(Button first, Button second) =>
            new() { Orientation = Orientation.Horizontal, Children = { first, second } };

        public void Propose(double width, SettingsFileActionMetrics metrics)
        {
            // Returning early avoids invalidating measure when nothing changed.
            if (_metrics == metrics && _viewportWidth == width) return;
            if (_metrics != metrics)
            {
                foreach (StackPanel row in new[] { _files, _resets })
                {
                    row.Spacing = metrics.Gap;
                    foreach (Button button in row.Children)
                    {
                        button.FontSize = metrics.FontSize;
                        var edge = button.BorderThickness;
                        // Subtracts the border from the wanted inset, clamped at zero; for
                        // example, ButtonSide 12 with a left border of 1 gives padding 11.
                        button.Padding = new Thickness(
                            Math.Max(0, metrics.ButtonSide - edge.Left),
                            Math.Max(0, metrics.ButtonVertical - edge.Top),
                            Math.Max(0, metrics.ButtonSide - edge.Right),
                            Math.Max(0, metrics.ButtonVertical - edge.Bottom));
                    }
                }
                _metrics = metrics;
            }
            _viewportWidth = width;
            InvalidateMeasure();
        }

        protected override Size MeasureOverride(Size available)
        {
            // Infinite bounds give each pair its natural, unwrapped size.
            var intrinsic = new Size(double.PositiveInfinity, double.PositiveInfinity);
            _files.Measure(intrinsic);
            _resets.Measure(intrinsic);
            var first = _files.DesiredSize;
            var second = _resets.DesiredSize;
            _fit = _metrics.Fit(_viewportWidth, first.Width, first.Height, second.Width, second.Height);
            return new Size(_fit.Width, _fit.Height);
        }

        protected override Size ArrangeOverride(Size final)
        {
            var first = _files.DesiredSize;
            var second = _resets.DesiredSize;
            // The first pair always starts at SideInset, while the fit chooses the second pair's
            // X.
            _files.Arrange(new Rect(_metrics.SideInset, _fit.FirstY, first.Width, first.Height));
            _resets.Arrange(new Rect(_fit.SecondX, _fit.SecondY, second.Width, second.Height));
            return final;
        }
    }
}
