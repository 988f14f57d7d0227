/*
 * Shows a single, reusable window that previews a URL in WebView2 below a header of navigation
 * buttons and a site label. Open either retargets the existing window or builds a new one, and
 * both routes end in EnsureAndNavigateAsync, which creates the WebView2 core on first use and then
 * sets Source. After each completed navigation, UpdateNavigationState copies the WebView's real
 * Source into _currentUrl, the label and the title, and refreshes which buttons are enabled.
 * ReadPageAsync runs a script that collects the page's URL, title and body text and passes them to
 * PreviewTabRules.Answer for paging. Every step after an await checks _closed and
 * AppShutdown.Stopping, so no work continues once the window closes or the app stops.
 */
using Taltedex.Core.Browser;
using IxdaZo.Features.Capabilities;
using IxdaZo.Features.Settings;
using IxdaZo.Services;
using Microsoft.UI;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.Web.WebView2.Core;
using Windows.System;
using Kit = IxdaZo.Features.Capabilities.Kit;

namespace IxdaZo.Features.Browser;

/// <summary>A simple on-device preview tab for a URL linked from a message. One at a time — opening
/// another reuses the open one. This is intentionally distinct from the computer-use
/// `BrowserWindow`; it cannot be driven by the agent and has no action transcript.</summary>
public sealed class PreviewTabWindow : Window
{
    /// <summary>
    /// The open window; Open reuses it instead of creating a second one. Closed clears it only if
    /// it still points at this instance.
    /// </summary>
    private static PreviewTabWindow? _showing;
    private readonly WebView2 _webView = new();
    private readonly Button _backButton;
    private readonly Button _forwardButton;
    private readonly Button _reloadButton;
    private readonly TextBlock _siteText;
    private readonly Button _copyButton;
    private readonly Button _openOutsideButton;
    private readonly Button _closeButton;
    /// <summary>
    /// Starts as the requested URL and is replaced by the WebView's actual Source after each
    /// navigation, so redirects and in-page link clicks are reflected. Copy Link and Open in
    /// Browser act on this value.
    /// </summary>
    private Uri _currentUrl;
    /// <summary>
    /// Set in Closed. Navigate and every step after an await check it, so no navigation or script
    /// runs against a closed WebView.
    /// </summary>
    private bool _closed;

    public static PreviewTabWindow? Showing => _showing;
    public static void CloseOpen() => _showing?.Close();

    public Uri CurrentUrl => _currentUrl;

    /// <summary>
    /// Only absolute http or https URIs pass, and the scheme comparison ignores case. A relative
    /// Uri, or a file or mailto scheme, returns false, which both disables Open in Browser and
    /// stops its click handler.
    /// </summary>
    public static bool AllowsExternalLaunch(Uri url)
        => url is { IsAbsoluteUri: true }
           && (url.Scheme.Equals(Uri.UriSchemeHttp, StringComparison.OrdinalIgnoreCase)
               || url.Scheme.Equals(Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase));

    private PreviewTabWindow(Uri initialUrl)
    {
        _currentUrl = initialUrl;
        _showing = this;
        Title = PreviewTabRules.Site(initialUrl);

        var root = new Grid
        {
            Background = Features.Settings.ThemeService.BrushFor("HQPageBrush"),
        };
        // The header row sizes to its buttons, and the star row gives the WebView all remaining
        // height.
        root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        root.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });

        var header = new Grid
        {
            Padding = new Thickness(10, 8, 10, 8),
            ColumnSpacing = 4,
        };
        header.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        header.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        header.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        // Seven columns hold three buttons, the star-width site column and three more buttons. The
        // star column takes the leftover width, so a long site name is trimmed with an ellipsis
        // instead of pushing the buttons off the header.
        header.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        header.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        header.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        header.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        // Back and Forward check CanGoBack and CanGoForward again at click time, because the
        // enabled state is refreshed only when a navigation completes.
        _backButton = NavButton("\uE72B", "Back", "preview.back", () => { if (_webView.CanGoBack) _webView.GoBack(); });
        _forwardButton = NavButton("\uE72A", "Forward", "preview.forward", () => { if (_webView.CanGoForward) _webView.GoForward(); });
        // When no core exists yet, because the first navigation has not finished creating it or
        // creation failed, Reload retries creation and navigation to _currentUrl.
        _reloadButton = NavButton("\uE72C", "Reload", "preview.reload", () => { if (_webView.CoreWebView2 is not null) _webView.Reload(); else _ = EnsureAndNavigateAsync(_currentUrl); });

        _siteText = new TextBlock
        {
            Text = PreviewTabRules.Site(initialUrl),
            FontSize = 13,
            FontWeight = FontWeights.SemiBold,
            VerticalAlignment = VerticalAlignment.Center,
            HorizontalAlignment = HorizontalAlignment.Center,
            TextTrimming = TextTrimming.CharacterEllipsis,
        };
        var siteBubble = new Border
        {
            Child = _siteText,
            CornerRadius = new CornerRadius(8),
            Padding = new Thickness(12, 6, 12, 6),
            Background = Kit.Brush("ControlFillColorDefaultBrush"),
            Margin = new Thickness(6, 0, 6, 0),
        };

        _copyButton = NavButton("\uE8C8", "Copy Link", "preview.copy",
            () => Kit.Copy(_currentUrl.AbsoluteUri));
        // The scheme check repeats at click time, since _currentUrl may have changed after the
        // enabled state was last set.
        _openOutsideButton = NavButton("\uE8A7", "Open in Browser", "preview.openOutside",
            () => { if (AllowsExternalLaunch(_currentUrl)) _ = Launcher.LaunchUriAsync(_currentUrl); });
        // Initial state only; UpdateNavigationState recomputes it after every navigation.
        _openOutsideButton.IsEnabled = AllowsExternalLaunch(_currentUrl);
        _closeButton = NavButton("\uE711", "Close", "preview.close", Close);

        Grid.SetColumn(_backButton, 0); header.Children.Add(_backButton);
        Grid.SetColumn(_forwardButton, 1); header.Children.Add(_forwardButton);
        Grid.SetColumn(_reloadButton, 2); header.Children.Add(_reloadButton);
        Grid.SetColumn(siteBubble, 3); header.Children.Add(siteBubble);
        Grid.SetColumn(_copyButton, 4); header.Children.Add(_copyButton);
        Grid.SetColumn(_openOutsideButton, 5); header.Children.Add(_openOutsideButton);
        Grid.SetColumn(_closeButton, 6); header.Children.Add(_closeButton);

        root.Children.Add(header);
        Grid.SetRow(_webView, 1);
        root.Children.Add(_webView);
        Content = root;
        try
        {
            // Same scaling as the viewer window: at scale 2.0 the window is 2040x1480 pixels with
            // a minimum of 960x720.
            var scale = App.Window?.Content?.XamlRoot?.RasterizationScale ?? 1.0;
            AppWindow.Resize(new Windows.Graphics.SizeInt32(
                (int)(1020 * scale), (int)(740 * scale)));
            if (AppWindow.Presenter is Microsoft.UI.Windowing.OverlappedPresenter p)
            {
                p.PreferredMinimumWidth = (int)(480 * scale);
                p.PreferredMinimumHeight = (int)(360 * scale);
            }
        }
        catch (Exception ex)
        {
            Services.AppLog.Note("browser", $"preview window sizing failed ({ex.GetType().Name})");
        }

        // NavigationCompleted fires whether a navigation succeeded or failed, so the buttons and
        // label refresh either way.
        _webView.NavigationCompleted += (_, _) => UpdateNavigationState();
        // Not awaited; EnsureAndNavigateAsync catches and logs its own failures.
        _ = EnsureAndNavigateAsync(initialUrl);
        FollowTheme();
        ThemeService.Changed += FollowTheme;

        Closed += (_, _) =>
        {
            // Set before the WebView closes, so async steps that resume afterwards return early.
            // Exceptions from closing the WebView are ignored so the static slot is still cleared.
            _closed = true;
            ThemeService.Changed -= FollowTheme;
            try { _webView.Close(); } catch { }
            if (ReferenceEquals(_showing, this)) _showing = null;
        };
    }

    /// <summary>Open `url` in the preview tab, reusing the open one if there is one.</summary>
    public static PreviewTabWindow Open(Uri url)
    {
        if (_showing is { } existing)
        {
            // Reuse path: retarget the existing window, then bring it to the front.
            existing.Navigate(url);
            existing.Activate();
            return existing;
        }
        var w = new PreviewTabWindow(url);
        w.Activate();
        return w;
    }

    public void Navigate(Uri url)
    {
        // A closed window ignores new URLs.
        if (_closed) return;
        _currentUrl = url;
        _siteText.Text = PreviewTabRules.Site(url);
        Title = _siteText.Text;
        _ = EnsureAndNavigateAsync(url);
        // Runs at once instead of waiting for NavigationCompleted. When the core already exists,
        // EnsureAndNavigateAsync reaches the Source assignment without awaiting, so Source already
        // holds url here.
        UpdateNavigationState();
    }

    // The WebView2 core is created lazily, on the first navigation.
    private async Task EnsureAndNavigateAsync(Uri url)
    {
        // Checked before and after each await, because the window can close or the app can stop
        // while environment creation or core creation is pending.
        if (_closed || AppShutdown.Stopping) return;
        try
        {
            if (_webView.CoreWebView2 is null)
            {
                // The core is built on the WebView environment returned by WebViewEnv.GetAsync.
                var env = await WebViewEnv.GetAsync();
                if (_closed || AppShutdown.Stopping) return;
                await _webView.EnsureCoreWebView2Async(env);
            }
            if (_closed || AppShutdown.Stopping) return;
            _webView.Source = url;
        }
        catch (Exception ex)
        {
            Services.AppLog.Note("browser", $"preview navigate failed: {ex.GetType().Name}");
        }
    }

    /// <summary>Ordinary read-only DOM text from whichever page currently owns this tab — no
    /// click/press/type/key primitives come with it, so it is the agent-safe tool (never the
    /// computer-use one). `start`/`count` page a large DOM text answer.</summary>
    public async Task<string?> ReadPageAsync(int? start = null, int? count = null)
    {
        if (_closed || AppShutdown.Stopping) return null;
        try
        {
            // Reading also creates the core when none exists, so the script always has a core to
            // run against.
            if (_webView.CoreWebView2 is null)
            {
                var env = await WebViewEnv.GetAsync();
                if (_closed || AppShutdown.Stopping) return null;
                await _webView.EnsureCoreWebView2Async(env);
            }
            if (_closed || _webView.CoreWebView2 is null) return null;
            const string script = "JSON.stringify({ url: location.href, title: document.title || '', text: (document.body && document.body.innerText) || '' })";
            var raw = await _webView.ExecuteScriptAsync(script);
            // ExecuteScriptAsync returns its result JSON-encoded. Because the script returns the
            // string from JSON.stringify, raw is a quoted JSON string literal: the first pass
            // decodes it to the inner JSON text, and the second pass parses that text into an
            // object. The literal null means the script produced no value.
            if (string.IsNullOrEmpty(raw) || raw == "null") return null;
            var inner = System.Text.Json.JsonSerializer.Deserialize<string>(raw);
            if (string.IsNullOrEmpty(inner)) return null;
            using var doc = System.Text.Json.JsonDocument.Parse(inner);
            var root = doc.RootElement;
            // A missing or null url falls back to _currentUrl. A missing title or text becomes an
            // empty string.
            var url = root.TryGetProperty("url", out var u) ? u.GetString() ?? _currentUrl.AbsoluteUri : _currentUrl.AbsoluteUri;
            var title = root.TryGetProperty("title", out var t) ? t.GetString() ?? "" : "";
            var text = root.TryGetProperty("text", out var x) ? x.GetString() ?? "" : "";
            return PreviewTabRules.Answer(new PreviewPage(url, title, text), start, count);
        }
        catch
        {
            // Any failure, such as a script error, malformed JSON or a closed WebView, returns
            // null, the same result a closed window gives.
            return null;
        }
    }

    private void UpdateNavigationState()
    {
        // Source is null until the core has navigated, and the label keeps the requested URL until
        // then.
        var src = _webView.Source;
        if (src is not null)
        {
            _currentUrl = src;
            _siteText.Text = PreviewTabRules.Site(src);
            Title = _siteText.Text;
        }
        _backButton.IsEnabled = _webView.CanGoBack;
        _forwardButton.IsEnabled = _webView.CanGoForward;
        _openOutsideButton.IsEnabled = AllowsExternalLaunch(_currentUrl);
    }

    private void FollowTheme()
    {
        // The theme is set on the root grid, not on the window itself, and follows the main
        // window's content.
        if (App.Window?.Content is FrameworkElement hq && Content is FrameworkElement root)
            root.RequestedTheme = hq.RequestedTheme;
    }

    /// <summary>
    /// The name string serves as both the accessible name and the tooltip. The automation id gives
    /// UI automation a stable handle that does not change with the visible text.
    /// </summary>
    private static Button NavButton(string glyph, string name, string automationId, Action click)
    {
        var btn = new Button
        {
            Content = new FontIcon { Glyph = glyph, FontSize = 14 },
            MinWidth = 36,
            MinHeight = 36,
            Background = new SolidColorBrush(Colors.Transparent),
            BorderThickness = new Thickness(0),
        };
        AutomationProperties.SetName(btn, name);
        AutomationProperties.SetAutomationId(btn, automationId);
        ToolTipService.SetToolTip(btn, name);
        btn.Click += (_, _) => click();
        return btn;
    }
}
