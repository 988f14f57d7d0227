/*
 * Shows web pages in one native window made of a toolbar over a visible WebView2, and reads the
 * rendered page back as text. Open reuses the window held in the static _showing field by
 * navigating it, or builds a new one. Each completed navigation calls UpdateNavigationState, which
 * copies the engine's Source into _currentUrl, the site chip and the title, and refreshes the back
 * and forward buttons. ReadPageAsync runs a script in the page and passes its URL, title and text
 * to PreviewTabRules.Answer. Closing unhooks the theme handler, closes the engine and clears
 * _showing if it still points here.
 */
using Taltedex.Core.Browser;
using IxdaZo.Features.Capabilities;
using IxdaZo.Features.Settings;
using IxdaZo.Services;
using Microsoft.UI;
using Microsoft.UI.Text;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using System;
using System.Text.Json;
using System.Threading.Tasks;

namespace IxdaZo.Features.Browser;

/// <summary>Native window hosting a <b>visible WebView2.</b> Unlike the browser viewer,
/// the tab shows the page itself, rendered by the engine. The current page's rendering can be
/// read back for the model. Only one is open at a time; a new request navigates the open one.</summary>
public sealed class PreviewTabWindow : Microsoft.UI.Xaml.Window
{
    /// <summary>
    /// Set in the constructor and cleared on Closed only while it still refers to this window, so
    /// an older window closing cannot clear a newer one.
    /// </summary>
    private static PreviewTabWindow? _showing;

    public static PreviewTabWindow? Showing => _showing;

    public static void CloseOpen() => _showing?.Close();

    private readonly WebView2 _webView = new();

    private readonly Button _backButton;
    private readonly Button _forwardButton;
    private readonly Button _reloadButton;
    private readonly TextBlock _siteText;
    private readonly Button _copyButton;
    private readonly Button _openOutsideButton;
    private readonly Button _closeButton;
    /// <summary>
    /// Changed by Navigate and again after each completed navigation, from the web view's Source.
    /// Copy Link and Open in Browser use this value.
    /// </summary>
    private Uri _currentUrl;

    public Uri CurrentUrl => _currentUrl;

    private PreviewTabWindow(Uri initialUrl)
    {
        _currentUrl = initialUrl;
        _showing = this;
        Title = PreviewTabRules.Site(initialUrl);

        Grid shell = new()
        {
            Background = ThemeService.BrushFor("HQPageBrush")
        };
        // Row 0 sizes to the toolbar, and row 1 gives all the remaining height to the web view.
        shell.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        shell.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });

        Grid toolbar = new()
        {
            Padding = new Microsoft.UI.Xaml.Thickness(10, 8, 10, 8),
            ColumnSpacing = 4
        };
        // Seven columns: three auto columns for back, forward and reload, a star column that
        // stretches the site chip, and three auto columns for copy, open-outside and close. The
        // SetColumn indexes below depend on this order.
        toolbar.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        toolbar.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        toolbar.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        toolbar.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        toolbar.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        toolbar.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        toolbar.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        // Back and forward check CanGoBack and CanGoForward again when clicked, because the
        // buttons' enabled state only changes in UpdateNavigationState.
        _backButton = NavButton("\uE72B", "Back", "preview.back", () => { if (_webView.CanGoBack) _webView.GoBack(); });
        _forwardButton = NavButton("\uE72A", "Forward", "preview.forward", () => { if (_webView.CanGoForward) _webView.GoForward(); });
        _reloadButton = NavButton("\uE72C", "Reload", "preview.reload", () => _webView.Reload());

        _siteText = new TextBlock
        {
            Text = PreviewTabRules.Site(initialUrl),
            FontSize = 13,
            FontWeight = FontWeights.SemiBold,
            VerticalAlignment = VerticalAlignment.Center,
            HorizontalAlignment = HorizontalAlignment.Center,
            TextTrimming = TextTrimming.CharacterEllipsis
        };
        Border chip = new()
        {
            Child = _siteText,
            CornerRadius = new CornerRadius(8),
            Padding = new Microsoft.UI.Xaml.Thickness(12, 6, 12, 6),
            Background = Kit.Brush("ControlFillColorDefaultBrush"),
            Margin = new Microsoft.UI.Xaml.Thickness(6, 0, 6, 0)
        };

        _copyButton = NavButton("\uE8C8", "Copy Link", "preview.copy", () => Kit.Copy(_currentUrl.AbsoluteUri!));
        // The launch result is discarded, so a failed launch goes unreported.
        _openOutsideButton = NavButton("\uE8A7", "Open in Browser", "preview.openOutside", () => _ = Windows.System.Launcher.LaunchUriAsync(_currentUrl));
        _closeButton = NavButton("\uE711", "Close", "preview.close", Close);

        Grid.SetColumn(_backButton, 0); toolbar.Children.Add(_backButton);
        Grid.SetColumn(_forwardButton, 1); toolbar.Children.Add(_forwardButton);
        Grid.SetColumn(_reloadButton, 2); toolbar.Children.Add(_reloadButton);
        Grid.SetColumn(chip, 3); toolbar.Children.Add(chip);
        Grid.SetColumn(_copyButton, 4); toolbar.Children.Add(_copyButton);
        Grid.SetColumn(_openOutsideButton, 5); toolbar.Children.Add(_openOutsideButton);
        Grid.SetColumn(_closeButton, 6); toolbar.Children.Add(_closeButton);
        shell.Children.Add(toolbar);

        Grid.SetRow(_webView, 1);
        shell.Children.Add(_webView);

        Content = shell;

        // Size it from the main window's scale, since this window is not attached to anything yet.
        try
        {
            // If the main window, its content or its XamlRoot is missing, the scale falls back to
            // 1.0. At a scale of 1.5 the window becomes 1530 by 1110 physical pixels. If sizing
            // throws, only the exception type is logged and the window keeps its default size.
            double scale = App.Window?.Content?.XamlRoot?.RasterizationScale ?? 1.0;
            AppWindow.Resize(new Windows.Graphics.SizeInt32((int)(1020 * scale), (int)(740 * scale)));
            if (AppWindow.Presenter is OverlappedPresenter presenter)
            {
                presenter.PreferredMinimumWidth = (int)(480 * scale);
                presenter.PreferredMinimumHeight = (int)(360 * scale);
            }
        }
        catch (Exception ex) { AppLog.Note("browser", "preview window sizing failed (" + ex.GetType().Name + ")"); }

        // This handler is attached before Source is set, so the first navigation also updates the
        // chip and the buttons.
        _webView.NavigationCompleted += (_, _) => UpdateNavigationState();
        _webView.Source = initialUrl;
        FollowTheme();
        // It is removed again in Closed, so the shared event stops calling into a closed window.
        ThemeService.Changed += FollowTheme;

        Closed += (_, _) =>
        {
            ThemeService.Changed -= FollowTheme;
            // Any exception from closing the engine is swallowed so that the _showing reset below
            // still runs.
            try { _webView.Close(); } catch (Exception) { }
            if (_showing == this) _showing = null;
        };
    }

    /// <summary>Open the preview tab, or navigate the open one to <paramref name="url"/>.</summary>
    public static PreviewTabWindow Open(Uri url)
    {
        // An open window is navigated and brought forward rather than opening a second one.
        var existing = _showing;
        if (existing != null)
        {
            existing.Navigate(url);
            existing.Activate();
            return existing;
        }

        var window = new PreviewTabWindow(url);
        window.Activate();
        return window;
    }

    public void Navigate(Uri url)
    {
        // The chip and title show the requested address at once. UpdateNavigationState later
        // overwrites them with the Source the engine reports.
        _currentUrl = url;
        _siteText.Text = PreviewTabRules.Site(url);
        Title = _siteText.Text;
        _webView.Source = url;
        UpdateNavigationState();
    }

    /// <summary>The <i>rendering engine's</i> answer for the current page (not bytes): URL,
    /// title, and its readable text, sliceable with <paramref name="start"/>/<paramref name="count"/>.</summary>
    public async Task<string?> ReadPageAsync(int? start = null, int? count = null)
    {
        try
        {
            // Makes sure the engine exists before a script is run against it.
            await _webView.EnsureCoreWebView2Async();
            string raw = await _webView.ExecuteScriptAsync(
                "JSON.stringify({ url: location.href, title: document.title || '', text: (document.body && document.body.innerText) || '' })");
            if (string.IsNullOrEmpty(raw) || raw == "null") return null;
            string json = JsonSerializer.Deserialize<string>(raw)!;
            if (string.IsNullOrEmpty(json)) return null;
            using JsonDocument doc = JsonDocument.Parse(json);
            JsonElement root = doc.RootElement;
            // A missing or null url falls back to _currentUrl, and a missing title or text becomes
            // an empty string.
            string url = root.TryGetProperty("url", out JsonElement urlElement)
                ? urlElement.GetString() ?? _currentUrl.AbsoluteUri
                : _currentUrl.AbsoluteUri;
            string title = root.TryGetProperty("title", out JsonElement titleElement) ? titleElement.GetString() ?? "" : "";
            string body = root.TryGetProperty("text", out JsonElement textElement) ? textElement.GetString() ?? "" : "";
            // start and count are passed on unchanged, and PreviewTabRules.Answer does the
            // slicing.
            return PreviewTabRules.Answer(new PreviewPage(url, title, body), start, count);
        }
        catch (Exception) { return null; }
    }

    private void UpdateNavigationState()
    {
        // Source can be null before any navigation. In that case only the button states are
        // refreshed.
        if (_webView.Source is Uri source)
        {
            _currentUrl = source;
            _siteText.Text = PreviewTabRules.Site(source);
            Title = _siteText.Text;
        }

        _backButton.IsEnabled = _webView.CanGoBack;
        _forwardButton.IsEnabled = _webView.CanGoForward;
    }

    private void FollowTheme()
    {
        var root = App.Window?.Content as FrameworkElement;
        // The theme is set on the shell content, because the window itself has no RequestedTheme.
        if (root != null && Content is FrameworkElement content)
            content.RequestedTheme = root.RequestedTheme;
    }

    private static Button NavButton(string glyph, string name, string automationId, Action click)
    {
        var b = new Button
        {
            Content = new FontIcon { Glyph = glyph, FontSize = 14 },
            MinWidth = 36, MinHeight = 36,
            Background = new SolidColorBrush(Colors.Transparent),
            BorderThickness = new Microsoft.UI.Xaml.Thickness(0)
        };
        // The same name serves as the accessible name and the tooltip, and the automation id gives
        // UI automation a fixed identifier.
        AutomationProperties.SetName(b, name);
        AutomationProperties.SetAutomationId(b, automationId);
        ToolTipService.SetToolTip(b, name);
        b.Click += (_, _) => click();
        return b;
    }
}
