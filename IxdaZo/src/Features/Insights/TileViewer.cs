/*
 * Shows one pinned tile file in a modal overlay and renders it by the kind TileFiles reports: HTML
 * in a WebView2, an image from its hosted URL or from downloaded bytes, Markdown through
 * MarkdownRenderer, or otherwise wrapped monospaced text. The constructor builds the dimmed
 * backdrop, the header and the body border. Loaded starts the first LoadAsync, and the reload
 * button, Ctrl+R, ReloadAsync and the error retry all call it again. _web, _shownHtml and
 * _themeKey link the WebView to theme changes: ApplyThemeAsync re-shows the last HTML when the
 * theme key differs. Close sets _closed, which is checked after every await so late results are
 * dropped, and it releases the WebView before raising Closed.
 */
using System;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Threading.Tasks;
using IxdaZo.Features.Insights;
using IxdaZo.Features.Settings;
using IxdaZo.Controls;
using IxdaZo.Services;
using Microsoft.UI;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Automation.Peers;
using Microsoft.Web.WebView2.Core;
using Windows.Foundation;
using Taltedex.Core.Net;
using Taltedex.Core.Insights;
using Microsoft.UI.Xaml.Media.Imaging;

namespace IxdaZo.Features.Insights;

public sealed class TileViewer : Grid
{
    private readonly GatewaySession _session;
    private readonly TilePin _pin;
    private readonly Border _body;
    private readonly TextBlock _sub;
    private readonly string _fileName;
    /// <summary>
    /// Captured on the constructing thread so that theme events raised elsewhere can be queued back
    /// onto it.
    /// </summary>
    private readonly Microsoft.UI.Dispatching.DispatcherQueue _ui;
    /// <summary>
    /// Null until the first HTML load, and null again after CloseWeb.
    /// </summary>
    private Microsoft.UI.Xaml.Controls.WebView2? _web;
    /// <summary>
    /// The last HTML shown, kept so that a theme change can re-show the same page.
    /// </summary>
    private string? _shownHtml;
    /// <summary>
    /// The theme key last applied to the WebView; an event carrying the same key does nothing.
    /// </summary>
    private string? _themeKey;
    /// <summary>
    /// Set once by Close; every step after an await checks it.
    /// </summary>
    private bool _closed;

    public event Action? Closed;
    public event Action<TilePin, TileWeb.Message, WebView2>? WebMessage;
    public event Action<TilePin>? ShareRequested;

    public TileViewer(GatewaySession session, TilePin pin, string name, string? status = null)
    {
        _session = session;
        _pin = pin;
        _fileName = pin.Label;
        _ui = DispatcherQueue.GetForCurrentThread();
        Background = new Microsoft.UI.Xaml.Media.SolidColorBrush(Windows.UI.Color.FromArgb(0x66, 0, 0, 0));

        var title = new TextBlock { Text = name, FontWeight = FontWeights.SemiBold, FontSize = 15,
            HorizontalAlignment = HorizontalAlignment.Center, TextTrimming = TextTrimming.CharacterEllipsis };
        AutomationProperties.SetHeadingLevel(title, AutomationHeadingLevel.Level1);
        _sub = new TextBlock { FontSize = 12, Foreground = Kit.Brush("TextFillColorSecondaryBrush"),
            HorizontalAlignment = HorizontalAlignment.Center, TextTrimming = TextTrimming.CharacterEllipsis };
        SetStatus(status);
        var titles = new StackPanel { VerticalAlignment = VerticalAlignment.Center, Children = { title, _sub } };

        var bar = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 2,
            HorizontalAlignment = HorizontalAlignment.Right, VerticalAlignment = VerticalAlignment.Center };
        if (pin.IsPage) bar.Children.Add(Kit.BarButton("\uE72C", "Reload", () => _ = LoadAsync(true)));
        bar.Children.Add(Kit.BarButton("\uE72D", "Share…", () => ShareRequested?.Invoke(_pin)));
        var done = new Button { Content = "Done", FontWeight = FontWeights.SemiBold, Margin = new Thickness(8, 0, 0, 0) };
        done.Click += (_, _) => Close();
        bar.Children.Add(done);

        var header = new Grid
        {
            Padding = new Thickness(16, 10, 12, 10),
            MinHeight = 56,
            Children = { titles, bar },
        };

        _body = new Border();
        var panel = new Grid
        {
            MaxWidth = 780,
            Margin = new Thickness(24, 40, 24, 24),
            CornerRadius = new CornerRadius(14),
            Background = Kit.Brush("SolidBackgroundFillColorBaseBrush"),
            BorderBrush = Kit.Brush("CardStrokeColorDefaultBrush"),
            BorderThickness = new Thickness(1),
        };
        panel.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        panel.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
        panel.Children.Add(header);
        Grid.SetRow(_body, 1);
        panel.Children.Add(_body);
        Children.Add(panel);
        AutomationProperties.SetAutomationId(panel, "tile.sheet");

        // OriginalSource is this grid only when the tap lands on the backdrop itself, since taps
        // inside the panel report a child element.
        Tapped += (_, e) => { if (ReferenceEquals(e.OriginalSource, this)) Close(); };
        KeyDown += (_, e) => { if (e.Key == Windows.System.VirtualKey.Escape) { e.Handled = true; Close(); } };
        // Hidden placement stops the Ctrl+R accelerator from showing a tooltip.
        KeyboardAcceleratorPlacementMode = KeyboardAcceleratorPlacementMode.Hidden;
        KeyboardAccelerators.Add(Accel(Windows.System.VirtualKey.R, () => _ = LoadAsync(true)));

        ActualThemeChanged += (_, _) => _ = ApplyThemeAsync();
        // ThemeService.Changed is a static event, so Close must unsubscribe or the service keeps
        // this viewer reachable.
        ThemeService.Changed += OnThemeServiceChanged;
        Loaded += (_, _) =>
        {
            // Focus inside the sheet lets Escape reach the KeyDown handler above.
            done.Focus(FocusState.Programmatic);
            _ = LoadAsync(false);
        };
    }

    // May be raised off the UI thread; hop to UI.
    private void OnThemeServiceChanged() =>
        _ui.TryEnqueue(() =>
        {
            if (!_closed) _ = ApplyThemeAsync();
        });

    private async Task ApplyThemeAsync()
    {
        // Nothing can be themed until the WebView has a CoreWebView2.
        if (_closed || _web?.CoreWebView2 == null) return;
        var dark = ActualTheme == ElementTheme.Dark;
        var key = TileWeb.ThemeKey(dark);
        if (_themeKey == key) return;
        // The key is stored before the await, so a second call for the same theme returns early
        // instead of applying it twice.
        _themeKey = key;
        if (!await TileWeb.ApplyThemeAsync(_web, dark) || _closed || _shownHtml == null) return;
        // _web is checked again because CloseWeb can run while ApplyThemeAsync is awaited.
        if (_web?.CoreWebView2 != null) TileWeb.Show(_web, _shownHtml);
    }

    public Microsoft.UI.Xaml.Controls.WebView2? WebView => _web;

    private static KeyboardAccelerator Accel(Windows.System.VirtualKey key, Action run)
    {
        var a = new KeyboardAccelerator { Key = key, Modifiers = Windows.System.VirtualKeyModifiers.Control };
        a.Invoked += (_, e) => { e.Handled = true; run(); };
        return a;
    }

    public void SetStatus(string? status)
    {
        // For a file labelled notes.md, a null status gives "notes.md" and "Saved" gives "notes.md
        // · Saved".
        _sub.Text = status == null ? _fileName : $"{_fileName} · {status}";
    }

    public void Close()
    {
        // Done, Escape and a backdrop tap can all call Close, so only the first call has any
        // effect.
        if (_closed) return;
        _closed = true;
        ThemeService.Changed -= OnThemeServiceChanged;
        UiTree.DeactivateProgressRings(_body);
        CloseWeb();
        Closed?.Invoke();
    }

    private void CloseWeb()
    {
        var web = _web;
        if (web == null) return;
        // Fields are cleared before web.Close so code awaiting elsewhere sees no WebView, and the
        // next WebView starts with no theme key.
        _web = null;
        _shownHtml = null;
        _themeKey = null;
        // The body is detached only if it still holds this WebView; it may already show an error.
        if (ReferenceEquals(_body.Child, web)) _body.Child = null;
        try { web.Close(); } catch { }
    }

    public TilePin Pin => _pin;

    public Task ReloadAsync() => LoadAsync(true);

    private async Task LoadAsync(bool fresh)
    {
        if (_closed) return;
        // The spinner appears only when the body is empty. A page reload keeps the current WebView
        // visible while fetching, and retry empties the body first.
        if (_body.Child is null) _body.Child = new ProgressRing { IsActive = true, Width = 28, Height = 28 };
        try
        {
            switch (TileFiles.OpeningOf(_pin))
            {
                case TileFiles.Opening.Html:
                    var html = await TileFiles.TextAsync(_session, _pin);
                    if (_closed) return;
                    // The WebView is created once and reused by later reloads.
                    if (_web == null)
                    {
                        UiTree.DeactivateProgressRings(_body);
                        var wv = new WebView2();
                        _web = wv;
                        _body.Child = wv;
                        var dark = ActualTheme == ElementTheme.Dark;
                        // The key matches the theme handed to PrepareAsync, so a later theme event
                        // acts only if the theme really differs.
                        _themeKey = TileWeb.ThemeKey(dark);
                        if (!await TileWeb.PrepareAsync(wv, dark, talks: true, inTile: false))
                        {
                            // The WebView is closed here only when it has been orphaned; if it is
                            // still current the error path below drops it and offers a retry.
                            if (_closed || !ReferenceEquals(_web, wv)) { try { wv.Close(); } catch { } return; }
                            throw new System.Runtime.InteropServices.COMException("WebView preparation failed.");
                        }
                        // Close or the error path may have run CloseWeb during PrepareAsync,
                        // leaving this control stale.
                        if (_closed || !ReferenceEquals(_web, wv))
                        {
                            try { wv.Close(); } catch { }
                            return;
                        }
                        // Attached once per WebView; parsed messages are forwarded with the
                        // WebView that is current at that moment.
                        wv.CoreWebView2.WebMessageReceived += (_, e) =>
                        {
                            if (_closed) return;
                            var m = TileWeb.Read(e);
                            if (m != null && _web is { } w) WebMessage?.Invoke(_pin, m, w);
                        };
                    }
                    // Stored before showing so ApplyThemeAsync can repaint the same HTML.
                    _shownHtml = html;
                    TileWeb.Show(_web!, html);
                    break;
                case TileFiles.Opening.Image:
                    BitmapImage image;
                    // A hosted pin with an absolute URL is loaded by BitmapImage directly; any
                    // other pin is downloaded through the session.
                    if (TileFiles.IsHosted(_pin) && System.Uri.TryCreate(_pin.Value, UriKind.Absolute, out var hostedUri))
                    {
                        image = new BitmapImage(hostedUri);
                    }
                    else
                    {
                        var bytes = await TileFiles.ImageAsync(_session, _pin);
                        if (_closed) return;
                        image = new BitmapImage();
                        using var stream = new Windows.Storage.Streams.InMemoryRandomAccessStream();
                        await stream.WriteAsync(bytes.AsBuffer());
                        // Rewinding to 0 lets SetSourceAsync read the bytes just written from the
                        // start; the using disposes the stream after decoding.
                        stream.Seek(0);
                        await image.SetSourceAsync(stream);
                    }
                    // Checked again because both branches may have awaited.
                    if (_closed) return;
                    UiTree.DeactivateProgressRings(_body);
                    _body.Child = new ScrollViewer { Content = new Image { Source = image, Stretch = Stretch.Uniform },
                        ZoomMode = ZoomMode.Enabled, HorizontalScrollBarVisibility = ScrollBarVisibility.Auto };
                    break;
                case TileFiles.Opening.Markdown:
                    var md = await TileFiles.TextAsync(_session, _pin);
                    if (_closed) return;
                    var host = new StackPanel { Padding = new Thickness(20, 12, 20, 24), MaxWidth = 720 };
                    // Input is capped at 2_097_152 characters (2 × 1024 × 1024). A
                    // 3,000,000-character note renders only its first 2,097,152.
                    MarkdownRenderer.Render(md.Length > 2_097_152 ? md[..2_097_152] : md, host);
                    UiTree.DeactivateProgressRings(_body);
                    _body.Child = new ScrollViewer { Content = host };
                    break;
                default:
                    var text = await TileFiles.TextAsync(_session, _pin);
                    if (_closed) return;
                    UiTree.DeactivateProgressRings(_body);
                    // Horizontal scrolling is disabled so the text wraps to the sheet width; the
                    // same character cap applies.
                    _body.Child = new ScrollViewer { Content = new TextBlock
                    {
                        Text = text.Length > 2_097_152 ? text[..2_097_152] : text,
                        IsTextSelectionEnabled = true,
                        FontFamily = (Microsoft.UI.Xaml.Media.FontFamily)Microsoft.UI.Xaml.Application.Current.Resources["CodeFont"],
                        FontSize = 12, Margin = new Thickness(20, 12, 20, 24), TextWrapping = TextWrapping.Wrap,
                    }, HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled };
                    break;
            }
        }
        catch (Exception ex) when (ex is GatewayException or PagesMessageException or System.Runtime.InteropServices.COMException)
        {
            if (_closed) return;
            // Dropping the WebView makes a retry build and prepare a new one.
            CloseWeb();
            UiTree.DeactivateProgressRings(_body);
            // Image pins get different failure wording from FailureText.
            var image = _pin.Kind == TileKind.Image;
            // Retry empties the body so the spinner shows again before the reload.
            _body.Child = Kit.Error("Couldn’t Open This File", TileFiles.FailureText(ex, image),
                () => { _body.Child = null; _ = LoadAsync(true); });
        }
    }
}
