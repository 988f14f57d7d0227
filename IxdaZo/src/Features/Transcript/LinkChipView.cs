using System.Runtime.InteropServices;
using System.Runtime.InteropServices.WindowsRuntime;
using System;
using System.Threading.Tasks;
using Windows.Foundation;
using Windows.Storage.Streams;
using IxdaZo.Controls;
using IxdaZo.Services;
using Taltedex.Core.Transcripts;
using Microsoft.UI;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using UISettings = Windows.UI.ViewManagement.UISettings;

namespace IxdaZo.Features.Transcript;

/// The transcript's link chip: a rounded card with the website's own icon
/// (or a globe until one loads), the page title, then the host on its own
/// line. Whether a link becomes a chip at all, its labels and the ready
/// states come from the core.
public sealed class LinkChipView : HyperlinkButton
{
    /// Live system text scale, for the two chip text blocks only; 1.0 when
    /// the setting can't be read.
    private static class TextSize
    {
        private static UISettings Make()
        {
            try
            {
                var settings = new UISettings();
                settings.TextScaleFactorChanged += OnSystemTextScaleChanged;
                return settings;
            }
            catch (COMException)
            {
                return null;
            }
        }

        private static void OnSystemTextScaleChanged(UISettings sender, object args)
        {
            if (!AppShutdown.Stopping) Changed?.Invoke();
        }

        /// <summary>
        /// One settings object is shared by every chip. Its handler is attached once in Make and
        /// stays attached until StopForQuit. When Make returns null, Factor stays at 1.0 and
        /// Changed never fires.
        /// </summary>
        private static readonly UISettings Settings = Make();
        public static event Action Changed;

        public static double Factor
        {
            get
            {
                try
                {
                    // Reading the property can also throw after construction succeeded, so it gets
                    // its own fallback.
                    return Settings?.TextScaleFactor ?? 1.0;
                }
                catch (COMException)
                {
                    return 1.0;
                }
            }
        }

        internal static void StopForQuit()
        {
            if (Settings != null)
            {
                Settings.TextScaleFactorChanged -= OnSystemTextScaleChanged;
            }
            // Clearing the static event detaches every chip's handler at once, so none stays
            // reachable through it.
            Changed = null;
        }
    }

    public const double IconSize = 18, PadH = 12, PadV = 10, TitleSize = 14, HostSize = 11, MaxChipWidth = 300;

    private readonly string _raw;
    private readonly Uri _url;
    private readonly Border _card, _iconBox;
    private readonly TextBlock _title, _host;
    /// <summary>
    /// Derived from the current scale, so it must be read again after _textScale changes.
    /// </summary>
    private double ChipHeight => LinkChipSize.Height(_textScale);
    /// True between Loaded and Unloaded: a preview that arrives while the
    /// chip is detached is dropped.
    private bool _onScreen;
    /// <summary>
    /// Set only once a non-null preview has been shown; it stops a re-attached chip from fetching
    /// again.
    /// </summary>
    private bool _answered;
    private double _textScale = ReadTextScale();
    /// The whole host line; the text block gets it fitted (display line only).
    private string _hostWhole = "";
    /// <summary>
    /// Never added to the tree; it only measures candidate host strings at the host font size.
    /// </summary>
    private readonly TextBlock _hostMeasure = new() { FontSize = HostSize, TextWrapping = TextWrapping.NoWrap };

    public LinkChipView(ChipSegment chip)
    {
        _raw = chip.Raw;
        _url = chip.Url;
        Padding = new Thickness(0);
        Margin = new Thickness(0, 6, 0, 8);
        // Size to content, not to the row.
        HorizontalAlignment = HorizontalAlignment.Left;
        HorizontalContentAlignment = HorizontalAlignment.Stretch;
        VerticalContentAlignment = VerticalAlignment.Stretch;
        // Pin this control's natural height; the real extent comes back
        // through MeasureOverride/ArrangeOverride.
        Height = ChipHeight;
        // A transparent background keeps the whole chip hit-testable.
        Background = new SolidColorBrush(Colors.Transparent);
        AutomationProperties.SetAutomationId(this, "chat.link-chip");

        _title = new TextBlock
        {
            FontSize = TitleSize, LineHeight = LinkChipSize.TitleLine(_textScale), TextTrimming = TextTrimming.CharacterEllipsis,
            TextWrapping = TextWrapping.NoWrap, Foreground = Res<Brush>("TextFillColorPrimaryBrush"),
            VerticalAlignment = VerticalAlignment.Center,
        };
        _host = new TextBlock
        {
            FontSize = HostSize, LineHeight = LinkChipSize.HostLine(_textScale), TextTrimming = TextTrimming.CharacterEllipsis,
            TextWrapping = TextWrapping.NoWrap, Foreground = Res<Brush>("TextFillColorSecondaryBrush"), Margin = new Thickness(0, 2, 0, 0),
        };
        // Both text blocks are hidden from automation; the chip's own name
        // carries the label.
        AutomationProperties.SetAccessibilityView(_title, Microsoft.UI.Xaml.Automation.Peers.AccessibilityView.Raw);
        AutomationProperties.SetAccessibilityView(_host, Microsoft.UI.Xaml.Automation.Peers.AccessibilityView.Raw);
        _iconBox = new Border { Width = IconSize, Height = IconSize, CornerRadius = new CornerRadius(4), VerticalAlignment = VerticalAlignment.Center };

        Grid body = new() { VerticalAlignment = VerticalAlignment.Center, ColumnSpacing = 8 };
        body.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(IconSize) });
        body.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        body.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        body.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        Grid.SetColumn(_title, 1);
        Grid.SetColumn(_host, 1);
        Grid.SetRow(_host, 1);
        body.Children.Add(_iconBox);
        body.Children.Add(_title);
        body.Children.Add(_host);

        // Card fill, one step darker on hover.
        _card = new Border
        {
            Child = body, Padding = new Thickness(PadH, 0, PadH, 0), CornerRadius = new CornerRadius(PadH),
            Background = Res<Brush>("SubtleFillColorSecondaryBrush"),
            BorderBrush = Res<Brush>("CardStrokeColorDefaultBrush"), BorderThickness = new Thickness(1),
        };
        Content = _card;
        PointerEntered += (_, _) => _card.Background = Res<Brush>("SubtleFillColorTertiaryBrush");
        PointerExited += (_, _) => _card.Background = Res<Brush>("SubtleFillColorSecondaryBrush");
        // Every click goes through the scheme and target gate; a link it rejects does nothing.
        Click += (_, _) => ChatLinks.Open(_url);

        // Render whatever preview is already cached; the fetch waits for Loaded.
        Show(LinkPreviews.Shared.Known(_raw));

        Loaded += OnLoaded;
        Unloaded += (_, _) =>
        {
            _onScreen = false;
            // The text-scale event is static, so a detached chip left subscribed would stay
            // reachable through it.
            TextSize.Changed -= OnTextScaleChanged;
        };
        // The host fit depends on ActualWidth, so every resize re-fits it.
        SizeChanged += (_, _) => FitHost();
    }

    /// The app is quitting: drop the system text-scale subscription and
    /// every listener.
    internal static void StopForQuit()
    {
        TextSize.StopForQuit();
    }

    private static double ReadTextScale() => TextSize.Factor;

    private async void OnLoaded(object sender, RoutedEventArgs e)
    {
        _onScreen = true;
        // Loaded re-fires on re-attach; don't stack one callback per cycle.
        TextSize.Changed -= OnTextScaleChanged;
        TextSize.Changed += OnTextScaleChanged;
        ApplyTextScale(); // catch up on a change missed while detached
        if (_answered) return; // already showing a preview: no work
        LinkPreview preview = await LinkPreviews.Shared.PreviewAsync(_raw);
        // The chip may have been unloaded during the await; a null result keeps the current face.
        if (!_onScreen || preview == null) return;
        Show(preview); // never downgrade a good label to the raw URL
    }

    /// One render pass over already-known data, shared by the first build and
    /// by the post-attach fetch: the page's own icon or a globe until it has one.
    private void Show(LinkPreview preview)
    {
        // Show(null) leaves this false, so the next Loaded still fetches.
        _answered = preview != null;
        LinkChipFace face = LinkChips.Face(_raw, _url, preview);
        _title.Text = face.Title;
        _hostWhole = face.Host;
        FitHost();
        _host.Visibility = face.HostShown ? Visibility.Visible : Visibility.Collapsed;
        AutomationProperties.SetName(this, face.AccessibleName);

        if (preview?.Icon is { } icon)
        {
            // Decode the small cached size — scaling comes from DPI in layout,
            // not from decoding an extra hi-res copy.
            BitmapImage bitmap = new() { DecodePixelWidth = 36, DecodePixelType = DecodePixelType.Logical };
            Image image = new() { Source = bitmap, Width = IconSize, Height = IconSize, Stretch = Stretch.Uniform };
            AutomationProperties.SetAutomationId(image, "chat.link-chip.icon");
            _iconBox.Child = image;
            // The image is placed before decoding finishes; if decoding fails, the globe replaces
            // it.
            _ = SetSource(bitmap, icon);
        }
        else
        {
            FontIcon globe = new() { Glyph = "\uE774", FontSize = 15, Foreground = Res<Brush>("TextFillColorSecondaryBrush") };
            AutomationProperties.SetAutomationId(globe, "chat.link-chip.globe");
            _iconBox.Child = globe;
        }
    }

    private async Task SetSource(BitmapImage bitmap, byte[] bytes)
    {
        using InMemoryRandomAccessStream stream = new();
        await stream.WriteAsync(bytes.AsBuffer());
        // Rewind after writing, or the decoder reads from the end of the stream and gets nothing.
        stream.Seek(0);
        try
        {
            await bitmap.SetSourceAsync(stream);
        }
        catch (Exception e) when (e is COMException or ArgumentException)
        {
            _iconBox.Child = new FontIcon { Glyph = "\uE774", FontSize = 15, Foreground = Res<Brush>("TextFillColorSecondaryBrush") };
        }
    }

    private void OnTextScaleChanged()
    {
        if (AppShutdown.Stopping || !_onScreen) return;
        // The settings object raises its event off the UI thread; apply the
        // change on the UI queue.
        DispatcherQueue?.TryEnqueue(ApplyTextScale);
    }

    private void ApplyTextScale()
    {
        if (AppShutdown.Stopping || !_onScreen) return;
        double next = ReadTextScale();
        // Differences under 0.001 count as no change, so 1.0 against 1.0004 triggers no relayout.
        if (Math.Abs(next - _textScale) < 0.001) return;
        _textScale = next;
        // Only the two text blocks scale; their line heights and the chip
        // height grow with the factor.
        _title.LineHeight = LinkChipSize.TitleLine(_textScale);
        _host.LineHeight = LinkChipSize.HostLine(_textScale);
        // The pinned height set in the constructor has to follow the new factor, or the taller
        // text is clipped.
        Height = ChipHeight;
        // SizeChanged doesn't fire for a font change, and the host carries the
        // fit: re-measure its middle-truncated line against the new width.
        InvalidateMeasure();
        FitHost();
    }

    /// Keep the whole host: truncate its MIDDLE to the room left for text,
    /// so it stays one line and a domain keeps its tail.
    private void FitHost()
    {
        // ActualWidth is 0 before the first layout, which gives no room yet.
        double room = LinkChipSize.TextRoom(ActualWidth);
        if (room <= 0 || _hostWhole.Length == 0) { _host.Text = _hostWhole; return; } // pre-layout: whole for now
        // The target is one unit under the room, so a line that measures exactly at the limit
        // still fits.
        string fitted = LinkChipSize.MiddleTrim(_hostWhole, room - 1, MeasureHost);
        // Identical text is not reassigned, so repeated size passes leave the block alone.
        if (_host.Text != fitted) _host.Text = fitted;
    }

    private double MeasureHost(string text)
    {
        _hostMeasure.Text = text;
        // Infinite bounds with NoWrap give the line's natural single-line width.
        _hostMeasure.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
        return _hostMeasure.DesiredSize.Width;
    }

    /// Fit the chip to the offered width and keep its natural height.
    protected override Size MeasureOverride(Size available)
    {
        Size size = new(LinkChipFit.Width(available.Width), ChipHeight);
        // Children are measured at the fitted size, not the offered one. The height is always
        // ChipHeight, whatever is offered.
        base.MeasureOverride(size);
        return size;
    }

    protected override Size ArrangeOverride(Size final)
    {
        // Uses the same width rule as measure, so the arranged size matches the reported one.
        Size size = new(LinkChipFit.Width(final.Width), ChipHeight);
        base.ArrangeOverride(size);
        return size;
    }

    private static T Res<T>(string key) => ThemeBrushes.Res<T>(key);
}
