using System;
using System.Collections.Generic;
using Taltedex.Core.Gateways;
using Taltedex.Core.Settings;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Automation.Peers;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Windows.Foundation;
using HorizontalAlignment = Microsoft.UI.Xaml.HorizontalAlignment;
using ScrollBarVisibility = Microsoft.UI.Xaml.Controls.ScrollBarVisibility;
using TextTrimming = Microsoft.UI.Xaml.TextTrimming;
using VerticalAlignment = Microsoft.UI.Xaml.VerticalAlignment;

namespace IxdaZo.Features.Settings;

/// <summary>
/// The settings window's single column: the search field with its lens, the
/// gateway row and the category rows, with the <c>Divider</c> that stands
/// beside it. The selected category and the marked gateway share one brush.
/// </summary>
internal sealed class SettingsWindowColumn
{
    /// <summary>
    /// The left margin is the same 6.16 that FitField puts first in the field's padding.
    /// </summary>
    private readonly FontIcon   _lens  = new FontIcon { Glyph = "\uE721", IsHitTestVisible = false,
        HorizontalAlignment = HorizontalAlignment.Left, Margin = new Thickness(4 * 1.54, 0, 0, 0) };
    private readonly FontIcon   _computer = new FontIcon { Glyph = "\uE7F4" };
    private readonly TextBlock  _name  = new TextBlock { FontWeight = FontWeights.SemiBold, TextWrapping = TextWrapping.Wrap, TextTrimming = TextTrimming.CharacterEllipsis, MaxLines = 2 };
    private readonly AddressLine _address = new AddressLine();
    /// <summary>
    /// The list index of each entry matches its item's index in the list, because both are added in
    /// the same loop; PaintCategories relies on this to match SelectedIndex.
    /// </summary>
    private readonly List<(ListViewItem Item, Grid Band, FontIcon Words, TextBlock Label)> _rows = new();

    private readonly TextBox            _field;
    private readonly Button             _gateway;
    private readonly ListView           _list;
    private readonly Grid _gatewayRow;
    // The window the column is shown in, watched for scale changes.
    private XamlRoot? _display;
    // Whether the gateway row marks the page being shown.
    private bool _marked;
    /// <summary>
    /// Set only in ApplyPalette.
    /// </summary>
    private bool _contrast;

    /// <summary>Fills its track's height; the width follows the display scale.</summary>
    public ScrollViewer View { get; }

    /// <summary>The hairline edge beside the column.</summary>
    public Border Divider { get; } = new Border { IsHitTestVisible = false };

    public SettingsWindowColumn(
        TextBox field, Button gateway, ListView list, Func<SettingsCategory, string> glyph)
    {
        _field   = field;
        _gateway = gateway;
        _list    = list;

        var rows = new StackPanel
        {
            Padding  = new Thickness(6 * 1.54, 10 * 1.54, 6 * 1.54, 7 * 1.54),
            Spacing  = 1.54,
        };

        View = new ScrollViewer
        {
            Content                  = rows,
            HorizontalContentAlignment = HorizontalAlignment.Stretch,
            IsTabStop                = false,   // a pane: it never gets focus, only the fields in it do
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
            VerticalScrollBarVisibility   = ScrollBarVisibility.Auto,
        };

        AutomationProperties.SetAccessibilityView(Divider, AccessibilityView.Raw);
        AutomationProperties.SetAccessibilityView(_lens, AccessibilityView.Raw);

        var search = new Grid { Margin = new Thickness(0, 0, 0, 5 * 1.54) };
        // Zero minimums let the padding and font set the field's size, so it can shrink with the
        // column.
        _field.MinWidth = _field.MinHeight = 0;
        _field.CornerRadius = new CornerRadius(4 * 1.54);
        _field.UseSystemFocusVisuals = true;
        // The padding follows the lens's measured width, so the text never runs under the glyph
        // when the font size changes.
        _lens.SizeChanged += (_, e) => FitField(e.NewSize.Width);
        search.Children.Add(_field);
        search.Children.Add(_lens);
        rows.Children.Add(search);

        var words = new StackPanel
        {
            Spacing = 0.5 * 1.54,
            VerticalAlignment = VerticalAlignment.Center,
        };
        words.Children.Add(_name);
        words.Children.Add(_address);
        _gatewayRow = Row(_computer, words);
        AutomationProperties.SetAccessibilityView(words, AccessibilityView.Raw);
        _gateway.Content    = _gatewayRow;
        _gateway.Margin     = new Thickness(0, 0, 0, 5 * 1.54);
        _gateway.UseSystemFocusVisuals = true;
        _gateway.MinHeight = 0;
        _gateway.Padding   = new Thickness(0);
        rows.Children.Add(_gateway);

        // The list's own scrolling is off so the whole column scrolls as one in View.
        ScrollViewer.SetVerticalScrollBarVisibility(list, ScrollBarVisibility.Disabled);
        ScrollViewer.SetHorizontalScrollBarVisibility(list, ScrollBarVisibility.Disabled);
        list.Padding = new Thickness(0);
        // Arrow keys move focus between categories without changing the page.
        list.SingleSelectionFollowsFocus = false;
        // The selection is painted by the column itself, not by the item.
        list.Resources["ListViewItemSelectionIndicatorVisualEnabled"] = false;
        // Every selected state of the item is transparent, so only the band's mark shows
        // selection.
        var none = new SolidColorBrush(Microsoft.UI.Colors.Transparent);
        foreach (var state in new[] { "ListViewItemBackgroundSelected",
            "ListViewItemBackgroundSelectedPointerOver", "ListViewItemBackgroundSelectedPressed",
            "ListViewItemBackgroundSelectedDisabled" }) list.Resources[state] = none;

        // One item per category: its glyph and its title on one line.
        foreach (var category in SettingsCategories.All)
        {
            var icon = new FontIcon { Glyph = glyph(category) };
            var label = new TextBlock
            {
                Text        = SettingsCategories.Title(category),
                TextTrimming = TextTrimming.CharacterEllipsis,
                MaxLines    = 1,
                FontWeight  = FontWeights.Normal,
                VerticalAlignment = VerticalAlignment.Center,
            };
            var band = Row(icon, label);
            band.Tag = category;
            AutomationProperties.SetAutomationId(band, "settings.category." + SettingsCategories.Key(category));
            var item = new ListViewItem
            {
                Content                 = band,
                Tag                     = category,
                HorizontalContentAlignment = HorizontalAlignment.Stretch,
                Padding                 = new Thickness(0),
                BorderThickness         = new Thickness(0),
                MinHeight               = 0,           // the padding and the content set the height alone
                Margin                  = new Thickness(0, 0, 0, 1.54),
                UseSystemFocusVisuals   = true,
            };
            // The item's content is a grid, so the title is given as its automation name.
            AutomationProperties.SetName(item, SettingsCategories.Title(category));
            list.Items.Add(item);
            _rows.Add((item, band, icon, label));
        }
        rows.Children.Add(list);

        list.SelectionChanged += (_, _) => PaintCategories();

        // The column's widths follow the window it is shown in; the handler
        // goes with the window.
        View.Loaded   += (_, _) =>
        {
            // Loaded can fire again, and the root may differ, so the old handler is removed first
            // and the column never listens to two windows at once.
            DetachDisplay();
            _display = View.XamlRoot;
            _display.Changed += DisplayChanged;
            FitTracks();
        };
        View.Unloaded += (_, _) => DetachDisplay();

        // The first fit runs at scale 1; the Loaded handler fits again once the window is known.
        ApplyTheme();
    }

    /// <summary>
    /// A row of the column: the glyph in a fixed first column, the words after it.
    /// </summary>
    private static Grid Row(FontIcon glyph, FrameworkElement words)
    {
        var row = new Grid
        {
            Padding    = new Thickness(5 * 1.54, 4 * 1.54, 5 * 1.54, 4 * 1.54),
            ColumnSpacing = 5 * 1.54,
        };
        // The glyph column is a fixed 23.1 wide, so the words in every row start at the same
        // place.
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(15 * 1.54) });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        row.Children.Add(glyph);
        Grid.SetColumn(words, 1);
        row.Children.Add(words);
        return row;
    }

    private void DisplayChanged(XamlRoot sender, XamlRootChangedEventArgs _) => FitTracks();

    /// <summary>
    /// Stops following the window the column was shown in.
    /// </summary>
    public void DetachDisplay()
    {
        if (_display is not null) _display.Changed -= DisplayChanged;
        _display = null;
    }

    /// <summary>
    /// The left padding clears the lens: its margin, its width and a gap. With a lens 16 wide: 6.16
    /// + 16 + 4.62 = 26.78.
    /// </summary>
    private void FitField(double lensWidth) =>
        _field.Padding = new Thickness(4 * 1.54 + lensWidth + 3 * 1.54, 3 * 1.54, 4 * 1.54, 3 * 1.54);

    private void FitTracks()
    {
        // Before the column is loaded there is no root, so it is sized at scale 1 until Loaded
        // fits it again.
        var scale = _display?.RasterizationScale ?? 1;
        var layout = new SettingsColumnLayout(
            ThemeService.State);
        var length = layout.ColumnWidth(scale);
        // XamlRoot.Changed fires on more than scale changes, so the widths are written only when
        // they differ, to avoid needless layout passes.
        if (View.Width  != length) View.Width  = length;
        var line = SettingsColumnLayout.Hairline(scale);
        if (Divider.Width != line) Divider.Width = line;
    }

    /// <summary>The column's sizes and corners; colours belong to the palette.</summary>
    public void ApplyTheme()
    {
        var layout   = new SettingsColumnLayout(
            ThemeService.State);
        var corners  = new CornerRadius(layout.MarkRadius);
        FitTracks();
        _field.FontSize = _name.FontSize = layout.Body;
        _lens.FontSize = layout.SearchIcon;
        // The lens at its measured width once it has one; its font size until then.
        FitField(_lens.ActualWidth > 0 ? _lens.ActualWidth : layout.SearchIcon);
        _computer.FontSize = layout.GatewayIcon;
        _address.SetSize(layout.Footnote);
        _gateway.CornerRadius = _gatewayRow.CornerRadius = corners;
        _list.Resources["ListViewItemCornerRadius"] = corners;
        foreach (var (item, band, words, label) in _rows)
        {
            item.CornerRadius = band.CornerRadius = corners;
            words.FontSize = label.FontSize = layout.Body;
        }
        ApplyPalette();
    }

    /// <summary>
    /// The column's brushes, and whether the system's high contrast is on.
    /// </summary>
    public void ApplyPalette()
    {
        // Read before painting, because both paint methods use it; it stays as read until
        // ApplyPalette runs again.
        _contrast              = ThemeService.SystemHighContrast;
        Divider.Background     = Kit.B("HQSettingsPaneLineBrush");
        _field.Background      = Kit.B("HQSettingsFieldBrush");
        _field.BorderThickness = new Thickness(_contrast ? 1 : 0); // a visible edge under high contrast only
        _lens.Foreground = Kit.B("HQLabel2Brush");
        PaintCategories();
        PaintGateway();
    }

    private void PaintCategories()
    {
        // The selected row gets the mark brush; every row gets its inks.
        for (var i = 0; i < _rows.Count; i++)
        {
            var (item, band, words, label) = _rows[i];
            // SelectedIndex is -1 when nothing is selected, so no row is marked then.
            var keep = _list.SelectedIndex == i;
            band.Background  = keep ? Kit.B("HQSettingsMarkBrush") : null; // one brush with the gateway
            Ink(words, label, null, _contrast && keep);
        }
    }

    /// <summary>
    /// Shows the gateway's name and host in the gateway row.
    /// </summary>
    /// <param name="marked">Whether the row marks the page being shown.</param>
    public void ShowGateway(SettingsFeature.GatewayInfo info, bool marked)
    {
        // An empty name shows "Gateway" so the row never goes blank.
        _name.Text = info.Name.Length == 0 ? "Gateway" : info.Name;
        _address.Show(info.Host);
        _marked = marked;
        PaintGateway();
    }

    /// <summary>
    /// The gateway row's mark and inks.
    /// </summary>
    private void PaintGateway()
    {
        _gatewayRow.Background = _marked ? Kit.B("HQSettingsMarkBrush") : null;
        Ink(_computer, _name, _address.Words, _contrast && _marked);
    }

    /// <summary>
    /// One row's inks: glyph, name and, when given, the host line.
    /// </summary>
    /// <param name="address">Null when the row has one line alone.</param>
    void Ink(FontIcon icon, TextBlock name, TextBlock? address, bool onHighlight)
    {
        // On a marked row under high contrast the words take the on-tint brush
        // and opt out of the system's adjustment; otherwise high contrast keeps
        // the theme's own foreground.
        void Paint(UIElement element, DependencyProperty ink, string key)
        {
            if (onHighlight)
            {
                element.SetValue(ink, Kit.B("HQOnTintBrush"));
                // Without opting out, the system's high contrast adjustment would replace the
                // on-tint brush.
                element.HighContrastAdjustment = ElementHighContrastAdjustment.None;
                return;
            }
            // A row that was marked keeps None until it is cleared here, so unmarking restores the
            // default adjustment.
            element.ClearValue(UIElement.HighContrastAdjustmentProperty);
            // Under high contrast an unmarked row drops its brush, so the theme's own foreground
            // shows.
            if (_contrast) element.ClearValue(ink); else element.SetValue(ink, Kit.B(key));
        }
        Paint(icon, IconElement.ForegroundProperty, "HQTintTextBrush");
        Paint(name, TextBlock.ForegroundProperty,   "HQLabelBrush");
        if (address is not null) Paint(address, TextBlock.ForegroundProperty, "HQLabel2Brush");
    }

    /// <summary>
    /// The host's one line, fitted to the available width by <see cref="GatewayFootFit"/>.
    /// </summary>
    private sealed class AddressLine : Grid
    {
        public TextBlock Words { get; } = new TextBlock
        {
            MaxLines = 1,
            TextTrimming = TextTrimming.CharacterEllipsis,
        };

        // An invisible text block that measures candidate texts at the Words' size.
        private readonly TextBlock _measure = new TextBlock { Opacity = 0, IsHitTestVisible = false };
        private string _whole = "";

        public AddressLine()
        {
            Children.Add(Words);
            // The zero-size Canvas takes no room in the grid, so the measuring block never widens
            // or heightens the host line.
            var staging = new Microsoft.UI.Xaml.Controls.Canvas { Width = 0, Height = 0, IsHitTestVisible = false };
            AutomationProperties.SetAccessibilityView(staging, AccessibilityView.Raw);
            AutomationProperties.SetAccessibilityView(_measure, AccessibilityView.Raw);
            staging.Children.Add(_measure);
            Children.Add(staging);
        }

        public void Show(string host)
        {
            // The same host again leaves the fitted text as it is and skips a new measure.
            if (host == _whole) return;
            _whole = host;
            InvalidateMeasure();
        }

        public void SetSize(double size) => Words.FontSize = _measure.FontSize = size;

        /// <summary>
        /// Fits the host to the available width, measuring each candidate text
        /// with the hidden text block.
        /// </summary>
        protected override Windows.Foundation.Size MeasureOverride(Windows.Foundation.Size available)
        {
            // Each candidate text is measured with unbounded space to get its natural one-line
            // width, so GatewayFootFit.Name can compare it with the width the grid offers.
            var shown = GatewayFootFit.Name(_whole, available.Width, text =>
            {
                _measure.Text = text;
                _measure.Measure(new Windows.Foundation.Size(double.PositiveInfinity, double.PositiveInfinity));
                return _measure.DesiredSize.Width;
            });
            // The hidden block is cleared after fitting so it doesn't keep the last candidate it
            // was given.
            _measure.Text = "";
            // Text is set only when it changes, since setting it invalidates layout and the next
            // measure pass would run the fit again.
            if (Words.Text != shown) Words.Text = shown;
            return base.MeasureOverride(available);
        }
    }
}
