/*
 * Shows one plugin's dashboard page inside a WebView2 whose only origin is a made-up https host,
 * and answers every request to that host from this page. Navigation resolves a PluginPageTarget.
 * Reload then fetches the plugin's entry script and optional stylesheet through DashboardPagesApi.
 * ShowWebAsync builds a fresh WebView2, wires its request, message and navigation handlers, and
 * starts a watchdog. The page script reports its state and asks for fetches over web messages, and
 * each fetch is checked against the plugin's own routes before being forwarded. Visible state is
 * _phase plus the trouble text, and _disposed and per-load cancellation sources make late async
 * results drop out.
 */
using IxdaZo.Features.Settings;
using IxdaZo.Services;
using IxdaZo.Shell;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Navigation;
using Microsoft.Web.WebView2.Core;
using Taltedex.Core;
using Taltedex.Core.Capabilities;
using Taltedex.Core.Model;
using Taltedex.Core.Net;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using UiColors = Microsoft.UI.Colors;
using J = Taltedex.Core.J;

namespace IxdaZo.Features.Capabilities;

/// <summary>One installed plugin page, shown natively.
///
/// The page is its own bundle, so a settings screen could never show it.
/// The bundle runs inside a WebView2 pointed at hqplugin.invalid, which
/// WebResourceRequested serves by fetching the files from Taltedex, and which
/// may call that one plugin's own dashboard routes and nothing else.</summary>
public sealed class PluginWebPage : Page, IKeyRefreshing
{
    /// <summary>
    /// Origin that every page file and bridge request is served under. .invalid names never resolve
    /// in DNS, so the answers this host gets are the ones HandleResourceRequest builds. That
    /// handler also requires a '/' right after this prefix, so a longer look-alike host is not
    /// served.
    /// </summary>
    private const string AssetHost = "https://hqplugin.invalid";

    /// <summary>
    /// Captured on the constructing thread, which is the UI thread. Watchdog, fetch replies and
    /// process-failure callbacks all come back through this queue before they touch controls or the
    /// web view.
    /// </summary>
    private readonly DispatcherQueue _ui = DispatcherQueue.GetForCurrentThread();

    /// <summary>
    /// How long a load may stay in Phase.Loading before the watchdog fails it. The log text in
    /// StartWatchdog spells this out as 20 s, so keep both in step.
    /// </summary>
    private static readonly TimeSpan WatchdogTimeout = TimeSpan.FromSeconds(20);

    /// <summary>Local files the host page is built from.</summary>
    private static readonly string AssetsDir =
        Path.Combine(AppContext.BaseDirectory, "Assets", "PluginHost");

    private readonly TextBlock _title = new() { VerticalAlignment = VerticalAlignment.Center, TextTrimming = TextTrimming.CharacterEllipsis };
    private readonly ComboBox _botPicker = new() { MinWidth = 150, Visibility = Visibility.Collapsed, VerticalAlignment = VerticalAlignment.Center };
    /// <summary>
    /// Holds at most one WebView2 at a time. DisposeWeb removes the old one before ShowWebAsync
    /// adds the next.
    /// </summary>
    private readonly Grid _webHost = new();
    /// <summary>
    /// Covers the web view while loading or failed. RenderStatusOverlay rebuilds its child on every
    /// phase change.
    /// </summary>
    private readonly Border _statusOverlay = new() { HorizontalAlignment = HorizontalAlignment.Stretch, VerticalAlignment = VerticalAlignment.Stretch };
    /// <summary>
    /// Strip for fetch trouble that shows only while the page is Ready. Only NoteTrouble and
    /// RenderStatusOverlay change its visibility.
    /// </summary>
    private readonly Border _troubleBar = new()
    {
        Visibility = Visibility.Collapsed,
        CornerRadius = new CornerRadius(10),
        Padding = new Thickness(14, 10, 14, 10),
        Margin = new Thickness(16, 0, 16, 16),
        BorderThickness = new Thickness(1),
        VerticalAlignment = VerticalAlignment.Bottom
    };

    /// <summary>
    /// The page and bot profile currently shown. OnBotPicked replaces it with a new copy, and each
    /// load's handlers capture their own copy, so a later switch does not change what an earlier
    /// web view serves.
    /// </summary>
    private PluginPageTarget? _target;
    private WebView2? _web;
    /// <summary>
    /// Entry script and optional stylesheet from the last successful load. HandleResourceRequest
    /// serves them from memory. A null _cssBytes means the stylesheet was absent or failed, and its
    /// request then falls through to the route mapping.
    /// </summary>
    private byte[]? _bundleBytes;
    private byte[]? _cssBytes;

    /// <summary>
    /// Loading shows a spinner and Ready hides the overlay. Failed shows _failTitle and _failWords
    /// with a retry, and NeedsRestart offers the restart ask. Only Ready lets the trouble bar show.
    /// </summary>
    private enum Phase { Loading, Ready, Failed, NeedsRestart }

    private Phase _phase = Phase.Loading;
    /// <summary>
    /// Text for the Failed card. SetPhase overwrites both on every call, so other phases leave them
    /// empty.
    /// </summary>
    private string _failTitle = "", _failWords = "";
    /// <summary>
    /// Current trouble message, or null when there is none. NoteTrouble compares against it to skip
    /// rebuilding the bar for a repeated message.
    /// </summary>
    private string? _troubleWords;
    /// <summary>
    /// True while a restart ask is being prepared. It changes the ask button and blocks a second
    /// ask.
    /// </summary>
    private bool _askingRestart;
    /// <summary>
    /// Error line shown under the restart actions. Reload clears it.
    /// </summary>
    private string? _askNote;
    /// <summary>
    /// Set while ConfigureChrome refills the picker, so the SelectionChanged events that Clear and
    /// SelectedIndex raise are not taken as the user switching bots.
    /// </summary>
    private bool _suppressPicker;
    /// <summary>
    /// One source per load and one per watchdog. Starting a new one cancels the previous one, and
    /// the token captured by running work tells it that its result is stale.
    /// </summary>
    private CancellationTokenSource? _loadCts;
    private CancellationTokenSource? _watchdogCts;
    /// <summary>
    /// Set by Cleanup and cleared again in OnNavigatedTo. Async callbacks check it before they
    /// touch UI or post to the web view.
    /// </summary>
    private bool _disposed;

    public PluginWebPage()
    {
        // Caching is disabled, so each visit builds a new page instance and goes through
        // OnNavigatedTo with a fresh target.
        NavigationCacheMode = NavigationCacheMode.Disabled;
        AutomationProperties.SetAutomationId(this, "plugin-web-page");

        var back = new Button
        {
            Content = Kit.Glyph("\uE72B", 14),
            Background = new SolidColorBrush(UiColors.Transparent),
            BorderThickness = new Thickness(0),
            Padding = new Thickness(8, 6, 8, 6),
            VerticalAlignment = VerticalAlignment.Center
        };
        AutomationProperties.SetName(back, "Back to Capabilities");
        ToolTipService.SetToolTip(back, "Back to Capabilities");
        back.Click += (_, _) => Navigator.Open("capabilities");

        PageBar.Title(_title, "plugin-page");
        AutomationProperties.SetName(_botPicker, "Bot");
        AutomationProperties.SetAutomationId(_botPicker, "plugin-web-page.bot");
        _botPicker.SelectionChanged += OnBotPicked;

        var reload = new Button
        {
            Content = Kit.Glyph("\uE72C", 14),
            Background = new SolidColorBrush(UiColors.Transparent),
            BorderThickness = new Thickness(0),
            Padding = new Thickness(8, 6, 8, 6),
            VerticalAlignment = VerticalAlignment.Center
        };
        AutomationProperties.SetName(reload, "Reload");
        AutomationProperties.SetAutomationId(reload, "plugin-web-page.reload");
        ToolTipService.SetToolTip(reload, "Reload");
        // Cancels any load in flight and starts again from fetching the entry script.
        reload.Click += (_, _) => Reload();

        // Four columns: back button, title taking the remaining width, bot picker and reload, with
        // every column but the title auto-sized.
        var bar = new Grid { Padding = PageBar.Padding(10, 10), ColumnSpacing = 8 };
        bar.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        bar.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        bar.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        bar.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        bar.Children.Add(back);
        Grid.SetColumn(_title, 1);
        bar.Children.Add(_title);
        Grid.SetColumn(_botPicker, 2);
        bar.Children.Add(_botPicker);
        Grid.SetColumn(reload, 3);
        bar.Children.Add(reload);

        // Later children draw above earlier ones. The trouble bar therefore overlaps the overlay,
        // and the overlay covers the web view.
        var host = new Grid();
        host.Children.Add(_webHost);
        host.Children.Add(_statusOverlay);
        host.Children.Add(_troubleBar);

        var root = new Grid();
        root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        root.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
        root.Children.Add(bar);
        Grid.SetRow(host, 1);
        root.Children.Add(host);

        Content = root;

        // The handler is removed before it is added, so repeated Loaded events never subscribe
        // twice. Cleanup removes it on unload.
        Loaded += (_, _) =>
        {
            ThemeService.Changed -= OnThemeChanged;
            ThemeService.Changed += OnThemeChanged;
            ApplyNativeGround();
        };
        // Unloaded and OnNavigatedFrom both call Cleanup. Each of its steps checks for null, so
        // running it twice does no extra work.
        Unloaded += (_, _) => Cleanup();
    }

    protected override void OnNavigatedTo(NavigationEventArgs e)
    {
        base.OnNavigatedTo(e);
        // Cleared so that an instance which earlier ran Cleanup can load again. Every load step
        // returns early while this flag is set.
        _disposed = false;
        var argument = (e.Parameter as PlaceArgs)?.Argument;
        // The navigation argument names the page to open. If it resolves to nothing, the first
        // listed plugin page opens instead. Only when none is listed does the empty state show.
        _target = PluginPagesService.ResolveTarget(argument);
        if (_target == null)
        {
            var first = PluginPagesService.Listed().FirstOrDefault();
            if (first != null) _target = PluginPagesService.ResolveTarget(first.Page);
        }

        if (_target == null)
        {
            _title.Text = "Plugin Page";
            SetPhase(Phase.Failed, "No Plugin Page Open",
                "Open a plugin’s page from Capabilities › Plugins.");
            return;
        }

        // ConfigureChrome runs before Reload so that the title and picker match the target being
        // loaded.
        ConfigureChrome(_target);
        Reload();
    }

    protected override void OnNavigatedFrom(NavigationEventArgs e)
    {
        base.OnNavigatedFrom(e);
        Cleanup();
    }

    /// <summary>
    /// Keyboard refresh goes through the same path as the reload button.
    /// </summary>
    public void KeyRefresh() => Reload();

    // ----- a page in another bot profile -----

    private void ConfigureChrome(PluginPageTarget target)
    {
        _title.Text = target.Page.Label;
        AutomationProperties.SetName(this, target.Page.Label);

        // Suppression covers both Clear and the SelectedIndex assignment below.
        _suppressPicker = true;
        _botPicker.Items.Clear();
        // The picker shows only when more than one profile carries this page. Example: OtherBots
        // (a, A), (b, B) with Profile b selects index 1. If the profile is not in the list, index
        // 0 is selected.
        if (target.OtherBots.Count > 1)
        {
            foreach (var (_, name) in target.OtherBots) _botPicker.Items.Add(name);
            var index = -1;
            for (var i = 0; i < target.OtherBots.Count; i++)
                if (target.OtherBots[i].Item1 == target.Profile) { index = i; break; }
            _botPicker.SelectedIndex = index >= 0 ? index : 0;
            _botPicker.Visibility = Visibility.Visible;
        }
        else _botPicker.Visibility = Visibility.Collapsed;
        _suppressPicker = false;
    }

    private void OnBotPicked(object sender, SelectionChangedEventArgs e)
    {
        // Ignores programmatic selection changes and a picker used before any target exists.
        if (_suppressPicker || _target == null) return;
        var index = _botPicker.SelectedIndex;
        if (index < 0 || index >= _target.OtherBots.Count) return;
        var (profile, name) = _target.OtherBots[index];
        // Picking the bot already shown does nothing, so no reload happens.
        if (profile == _target.Profile) return;

        // Looks up the same plugin's page in the chosen profile. When that profile has no entry
        // for it, the current page description is kept and only the profile and bot name change.
        var page = PluginPagesService.PageFor(_target.Page.Name, profile) ?? _target.Page;
        // `with` makes a new target value, so handlers of the previous web view keep the old
        // target and profile.
        _target = _target with { Page = page, Profile = profile, BotName = name };
        AppLog.Note("plugin-pages", "switched " + _target.Page.Name + " to another bot");
        Reload();
    }

    // ----- loading -----

    private void Reload()
    {
        // Does nothing after Cleanup or before a target is resolved.
        if (_disposed || _target == null) return;

        // Cancelling the old load and watchdog first stops a slow earlier fetch or timer from
        // overwriting the phase of this new attempt.
        _loadCts?.Cancel();
        _watchdogCts?.Cancel();
        // Trouble and restart notes belong to the previous attempt, so they are cleared before the
        // spinner shows.
        NoteTrouble(null);
        _askNote = null;
        SetPhase(Phase.Loading);

        var target = _target;
        // A missing client means there is no signed-in session, so no fetch is tried.
        var client = AppState.Client;
        if (client == null)
        {
            SetPhase(Phase.Failed, "Couldn’t Open " + target.Page.Label, "Sign in to your gateway to open this page.");
            return;
        }

        // The load runs unawaited. Its token is the only link back, and it is checked after every
        // await.
        var cts = new CancellationTokenSource();
        _loadCts = cts;
        var api = new DashboardPagesApi(client.Session);
        _ = LoadBundleAsync(target, api, cts.Token);
    }

    private async Task LoadBundleAsync(PluginPageTarget target, DashboardPagesApi api,
        CancellationToken ct)
    {
        try
        {
            // The entry script is fetched first and is required. Paths come from AssetPath with
            // the target's profile, the same form HandleResourceRequest later compares request
            // paths against.
            var entryPath = PluginDashboardPage.AssetPath(target.Page.Name, target.Page.Entry, target.Profile);
            var entryAnswer = await api.FetchAssetAsync(entryPath, TimeSpan.FromSeconds(30), ct);
            if (!entryAnswer.Ok)
            {
                // A cancelled or abandoned load stays silent, so a stale failure never replaces
                // the state of a newer load.
                if (ct.IsCancellationRequested || _disposed) return;
                // A 404 gets its own advice: the plugin may be off for this bot or not yet loaded.
                // Other statuses are turned into words by PlainHttpWords.
                if (entryAnswer.Status == 404)
                    SetPhase(Phase.Failed, "Couldn’t Open " + target.Page.Label,
                        "Taltedex didn’t send this page’s files. Check that the plugin is on for "
                        + target.BotName + " in Plugins. If it was just installed, Taltedex may need a restart first.");
                else
                    SetPhase(Phase.Failed, "Couldn’t Open " + target.Page.Label,
                        PluginPageBridge.PlainHttpWords(entryAnswer.Status));
                return;
            }

            byte[]? cssBytes = null;
            if (!string.IsNullOrEmpty(target.Page.Css))
            {
                // Any stylesheet failure is ignored and the page loads without it. This catch also
                // swallows cancellation, which is why the token is checked again right after.
                try
                {
                    var cssPath = PluginDashboardPage.AssetPath(target.Page.Name, target.Page.Css!, target.Profile);
                    var cssAnswer = await api.FetchAssetAsync(cssPath, TimeSpan.FromSeconds(20), ct);
                    if (cssAnswer.Ok) cssBytes = cssAnswer.Body;
                }
                catch (Exception) { }
            }

            // Checked before the bytes are stored, so a cancelled load cannot swap the bundle
            // under a newer one.
            if (ct.IsCancellationRequested || _disposed) return;
            _bundleBytes = entryAnswer.Body;
            _cssBytes = cssBytes;
            await ShowWebAsync(target, api, ct);
        }
        catch (OperationCanceledException) { }
        catch (GatewayException ex)
        {
            // Gateway errors carry their own user text through CapabilitiesWords.Detail. Any other
            // error is shown as no answer.
            if (ct.IsCancellationRequested || _disposed) return;
            SetPhase(Phase.Failed, "Couldn’t Open " + target.Page.Label, CapabilitiesWords.Detail(ex));
        }
        catch (Exception ex)
        {
            if (ct.IsCancellationRequested || _disposed) return;
            // Only the exception's type name is logged, not its message.
            AppLog.Note("plugin-pages", target.Page.Name + " load error: " + ex.GetType().Name);
            SetPhase(Phase.Failed, "Couldn’t Open " + target.Page.Label, "Taltedex didn’t answer.");
        }
    }

    private async Task ShowWebAsync(PluginPageTarget target, DashboardPagesApi api, CancellationToken ct)
    {
        // Each load gets a brand-new WebView2, so handlers, settings and page state from the
        // previous one never carry over.
        DisposeWeb();
        var web = new WebView2
        {
            HorizontalAlignment = HorizontalAlignment.Stretch,
            VerticalAlignment = VerticalAlignment.Stretch,
            DefaultBackgroundColor = ThemeService.ToColor(ThemeService.Tokens.Grouped)
        };
        AutomationProperties.SetAutomationId(web, "plugin-web-page.web");
        _web = web;
        _webHost.Children.Add(web);

        try
        {
            // Any failure creating the environment or the core is shown as WebView2 being
            // unavailable, after the usual stale-load check.
            var environment = await WebViewEnv.GetAsync();
            await web.EnsureCoreWebView2Async(environment);
        }
        catch (Exception ex)
        {
            if (ct.IsCancellationRequested || _disposed) return;
            AppLog.Note("plugin-pages", "WebView2 init failed: " + ex.GetType().Name);
            SetPhase(Phase.Failed, "Couldn’t Open " + target.Page.Label,
                "WebView2 isn’t available on this PC.");
            return;
        }

        // Besides cancellation, `_web != web` catches a newer load or Cleanup having replaced or
        // closed this view during the await.
        if (ct.IsCancellationRequested || _disposed || _web != web) return;

        var core = web.CoreWebView2;
        // Context menus, dev tools, status bar, zoom and browser shortcut keys are turned off, so
        // none of the browser's own controls reach the user.
        core.Settings.AreDefaultContextMenusEnabled = false;
        core.Settings.AreDevToolsEnabled = false;
        core.Settings.IsStatusBarEnabled = false;
        core.Settings.IsZoomControlEnabled = false;
        core.Settings.AreBrowserAcceleratorKeysEnabled = false;

        // Sets the page's preferred colour scheme from the app theme before the first navigation.
        ApplyPreferredColorScheme(core);

        // Every request to the asset host, of any resource type, raises WebResourceRequested so
        // this page can answer it.
        core.AddWebResourceRequestedFilter(AssetHost + "/*",
            CoreWebView2WebResourceContext.All);
        // Handlers capture this load's target and api rather than reading the fields, so a later
        // bot switch affects only the next web view.
        core.WebResourceRequested += (sender, args) => HandleResourceRequest(sender, args, target, api);

        // Messages from the page are either state notes or bridge fetch requests. HandleWebMessage
        // sorts them by channel.
        core.WebMessageReceived += (_, args) => HandleWebMessage(core, args, target, api);

        // Anything leaving the plugin’s host goes to the real browser.
        core.NavigationStarting += (_, args) => HandleNavigationStarting(args);
        core.NewWindowRequested += (_, args) => HandleNewWindow(args);

        // A failed browser process triggers a full reload on the UI thread, which also replaces
        // this web view.
        core.ProcessFailed += (_, _) =>
        {
            AppLog.Note("plugin-pages", target.Page.Name + " web process terminated; reloading");
            _ui.TryEnqueue(Reload);
        };

        // The first navigation goes to the plugin's tab path under the asset host, and
        // HandleResourceRequest answers that path with the generated host HTML. Example: TabPath
        // "dash" navigates to the host followed by "/dash".
        var path = PageUrlPath(target.Page);
        core.Navigate(AssetHost + path);
        // The watchdog starts once navigation is issued. A state note from the page is what
        // cancels it.
        StartWatchdog(target);
    }

    private void StartWatchdog(PluginPageTarget target)
    {
        // Only one watchdog runs at a time, so the previous one is cancelled.
        _watchdogCts?.Cancel();
        var cts = new CancellationTokenSource();
        _watchdogCts = cts;
        // The delay runs on the thread pool. Only the failure itself is posted back to the UI
        // thread.
        _ = Task.Run(async () =>
        {
            try
            {
                // Cancellation by a new load, by Cleanup or by a state note arrives as
                // OperationCanceledException and is ignored.
                await Task.Delay(WatchdogTimeout, cts.Token).ConfigureAwait(false);
                if (cts.IsCancellationRequested || _disposed) return;
                _ui.TryEnqueue(() =>
                {
                    // Checked again on the UI thread: the page must still be loading and show the
                    // same plugin, otherwise the timer does nothing. Only the page name is
                    // compared, so a bot switch of the same plugin still counts as the same
                    // target.
                    if (_disposed || _phase != Phase.Loading || _target?.Page.Name != target.Page.Name) return;
                    AppLog.Note("plugin-pages", target.Page.Name + " never reported ready within 20 s");
                    SetPhase(Phase.Failed, target.Page.Label + " Didn’t Start",
                        "Its page took too long to load. Try again.");
                });
            }
            catch (OperationCanceledException) { }
        }, cts.Token);
    }

    // ----- the hqplugin.invalid asset host -----

    private void HandleResourceRequest(CoreWebView2 core, CoreWebView2WebResourceRequestedEventArgs args,
        PluginPageTarget target, DashboardPagesApi api)
    {
        // Only URIs that are the asset host followed by '/' are handled. Anything else returns
        // without a response, so the request proceeds as normal. Example: the host followed by
        // "x/" fails the '/' test.
        var raw = args.Request.Uri;
        if (string.IsNullOrEmpty(raw)
            || !raw.StartsWith(AssetHost, StringComparison.OrdinalIgnoreCase)
            || raw.Length <= AssetHost.Length
            || raw[AssetHost.Length] != '/')
            return;

        // Drops any fragment, then splits the rest into path and query. Example:
        // "/assets/a.js?v=2#top" gives path "/assets/a.js" and query "?v=2".
        var rest = raw[AssetHost.Length..];
        var hash = rest.IndexOf('#');
        if (hash >= 0) rest = rest[..hash];
        var query = rest.IndexOf('?');
        var path = query >= 0 ? rest[..query] : rest;
        var queryString = query >= 0 ? rest[query..] : "";

        // Recomputed per request from the captured target, so these always match the page this web
        // view was built for.
        var page = target.Page;
        var pageUrlPath = PageUrlPath(page);
        var entryPath = PluginDashboardPage.AssetPath(page.Name, page.Entry, target.Profile);
        var cssPath = !string.IsNullOrEmpty(page.Css)
            ? PluginDashboardPage.AssetPath(page.Name, page.Css!, target.Profile)
            : null;

        // Fixed /__hq paths are served from the app's own PluginHost folder, never from the
        // server. A missing file becomes a 404 through RespondBytes.
        if (path == "/__hq/plugin-host.js") { RespondBytes(core, args, ReadHostAsset("plugin-host.js"), "application/javascript"); return; }
        if (path == "/__hq/tailwind.js") { RespondBytes(core, args, ReadHostAsset("tailwind.js"), "application/javascript"); return; }
        // The tab path, "/" and "/<plugin name>" all get the generated host HTML, built from the
        // current theme CSS and the local host stylesheet. The query string plays no part in this
        // match.
        if (path == pageUrlPath || path == "/" || path == "/" + page.Name)
        {
            var hostCss = ReadHostAssetText("plugin-host.css");
            var hostHtml = PluginPageBridge.BuildHostHtml(page, target.Profile,
                PluginPageTheme.CurrentCss(), hostCss, null, null);
            RespondBytes(core, args, Encoding.UTF8.GetBytes(hostHtml), "text/html; charset=utf-8");
            return;
        }
        // The entry and stylesheet paths are answered from the bytes fetched during load. A
        // stylesheet that was not fetched falls through to the mapping below.
        if (path == entryPath) { RespondBytes(core, args, _bundleBytes, "application/javascript"); return; }
        if (cssPath != null && path == cssPath && _cssBytes != null) { RespondBytes(core, args, _cssBytes, "text/css"); return; }

        // Anything else must map to this plugin’s own assets or routes.
        var mapped = PluginPageBridge.AllowedAssetPath(path, page.Name, target.Profile, queryString);
        // Asset mapping is tried first, for any method. Route mapping is tried only for GET, with
        // the query string appended to the path, while AllowedAssetPath takes the query
        // separately.
        if (mapped == null && string.Equals(args.Request.Method, "GET", StringComparison.OrdinalIgnoreCase))
            mapped = PluginPageBridge.AllowedPath(path + queryString, page.Name, target.Profile);
        // Unmapped paths get an immediate 404 without any network call.
        if (mapped == null)
        {
            RespondStatus(core, args, 404, "Not Found");
            return;
        }
        // The deferral lets the handler return now and answer later. FetchDeferredResourceAsync
        // completes it on every path, since an open deferral leaves the request pending.
        var resourceDeferral = args.GetDeferral();
        // The content type is chosen from the requested path, not from the server's answer.
        var mime = PluginPageBridge.ContentType(path);
        _ = FetchDeferredResourceAsync(core, args, resourceDeferral, api, mapped, mime);
    }

    private async Task FetchDeferredResourceAsync(CoreWebView2 core,
        CoreWebView2WebResourceRequestedEventArgs args, Windows.Foundation.Deferral deferral,
        DashboardPagesApi api, string remote, string mime)
    {
        try
        {
            // No cancellation token is passed, so this fetch runs to its end even after the page
            // is left. The response is still set and the deferral still completed.
            var answer = await api.FetchAssetAsync(remote, TimeSpan.FromSeconds(30));
            // The response is set on the UI thread, and `finally` completes the deferral even if
            // building the response throws.
            _ui.TryEnqueue(() =>
            {
                try
                {
                    if (answer.Ok) RespondBytes(core, args, answer.Body, mime);
                    else RespondStatus(core, args, answer.Status, "Error");
                }
                finally { deferral.Complete(); }
            });
        }
        catch (Exception)
        {
            // Any thrown error becomes an empty 502 reply.
            _ui.TryEnqueue(() =>
            {
                try { RespondStatus(core, args, 502, "Bad Gateway"); }
                finally { deferral.Complete(); }
            });
        }
    }

    private static void RespondBytes(CoreWebView2 core, CoreWebView2WebResourceRequestedEventArgs args,
        byte[]? bytes, string contentType)
    {
        // Null bytes, such as a missing host asset, become a 404 instead of an empty 200.
        if (bytes == null)
        {
            RespondStatus(core, args, 404, "Not Found");
            return;
        }
        // The stream wraps the array read-only without copying it.
        var stream = new MemoryStream(bytes, false).AsRandomAccessStream();
        // no-store keeps the web view from caching anything, so a reload or a bot switch always
        // asks this handler again.
        var headers = "Content-Type: " + contentType + "\r\nCache-Control: no-store";
        args.Response = core.Environment.CreateWebResourceResponse(stream, 200, "OK", headers);
    }

    private static void RespondStatus(CoreWebView2 core, CoreWebView2WebResourceRequestedEventArgs args,
        int status, string reason)
    {
        // Error replies carry an empty body and only the no-store header.
        var stream = new MemoryStream(Array.Empty<byte>(), false).AsRandomAccessStream();
        args.Response = core.Environment.CreateWebResourceResponse(stream, status, reason,
            "Cache-Control: no-store");
    }

    // ----- the bridge -----

    private void HandleWebMessage(CoreWebView2 core, CoreWebView2WebMessageReceivedEventArgs args,
        PluginPageTarget target, DashboardPagesApi api)
    {
        // Malformed JSON and non-object messages are dropped with no reply, since there is no id
        // to answer.
        JsonNode? node;
        try { node = JsonNode.Parse(args.WebMessageAsJson); }
        catch (JsonException) { return; }
        if (node is not JsonObject obj) return;

        // "hqNote" messages carry state reports and get no reply. "hq" messages are fetch
        // requests. Any other channel is ignored.
        switch (J.Str(obj, "__hqChannel"))
        {
            case "hqNote":
                HandleStateNote(J.Obj(obj, "payload"), target);
                return;
            case "hq":
                break;
            default:
                return;
        }

        // A missing id becomes 0 and is echoed back in the reply.
        var id = J.Int(obj, "id") ?? 0L;
        // Only kind "fetch" with a string path is accepted. Anything else gets a 400 in the same
        // reply envelope as a real answer.
        if (J.Obj(obj, "payload") is not { } payload || J.Str(payload, "kind") != "fetch"
            || J.Str(payload, "path") is not { } rawPath)
        {
            PostReply(core, id, new JsonObject { ["status"] = 400, ["body"] = "{\"detail\":\"Bad request\"}" });
            return;
        }

        // Method defaults to GET and is upper-cased before it is checked against
        // PluginPageBridge.Methods. An unlisted method and a path outside the plugin both get a
        // 403 without contacting the server.
        var method = (J.Str(payload, "method") ?? "GET").ToUpperInvariant();
        var path = PluginPageBridge.Methods.Contains(method)
            ? PluginPageBridge.AllowedPath(rawPath, target.Page.Name, target.Profile) : null;
        if (path == null)
        {
            AppLog.Note("plugin-pages", target.Page.Name + " asked for a route outside its own: refused");
            PostReply(core, id, new JsonObject
            {
                ["status"] = 403,
                ["body"] = "{\"detail\":\"IxdaZo lets a plugin page call only its own plugin’s routes.\"}"
            });
            return;
        }

        // Content type is taken from the page's headers object, matched case-insensitively, and
        // defaults to application/json. No other header is passed on.
        var body = J.Str(payload, "body");
        var headers = J.Obj(payload, "headers");
        var contentType = headers?.FirstOrDefault(p => p.Key.Equals("content-type", StringComparison.OrdinalIgnoreCase)).Value?.ToString()
            ?? "application/json";
        _ = ExecuteBridgeFetchAsync(core, id, new HttpMethod(method), path, body, contentType, api);
    }

    private async Task ExecuteBridgeFetchAsync(CoreWebView2 core, long id, HttpMethod method,
        string allowedPath, string? bodyText, string contentType, DashboardPagesApi api)
    {
        try
        {
            // No cancellation token is passed. The 60-second timeout bounds the call, and the
            // _disposed checks on the UI thread drop replies once the page is gone.
            var answer = await api.FetchBridgeAsync(method, allowedPath, bodyText, contentType,
                TimeSpan.FromSeconds(60));
            // The body is decoded as UTF-8 text for the reply, and an empty body becomes an empty
            // string.
            var text = answer.Body.Length > 0 ? Encoding.UTF8.GetString(answer.Body) : "";
            if (answer.Ok)
            {
                // A success clears any trouble bar left by an earlier failing call.
                _ui.TryEnqueue(() =>
                {
                    if (_disposed) return;
                    NoteTrouble(null);
                    PostReply(core, id, new JsonObject
                    {
                        ["status"] = answer.Status,
                        ["body"] = text
                    });
                });
                return;
            }

            // A route the server reports missing switches the whole page to NeedsRestart. 5xx, 408
            // and 429 show the trouble bar, and other errors, such as 403, go back only to the
            // page. Example: a 503 shows the bar, and the page still gets status 503 with its
            // words.
            var words = PluginPageBridge.PlainHttpWords(answer.Status);
            _ui.TryEnqueue(() =>
            {
                if (_disposed) return;
                if (PluginPageBridge.RouteMissing(answer.Status, text))
                    SetPhase(Phase.NeedsRestart);
                else if (answer.Status >= 500 || answer.Status == 408 || answer.Status == 429)
                    NoteTrouble(words);
                // The page always gets the raw status and body plus the plain words, whatever the
                // native UI did.
                PostReply(core, id, new JsonObject
                {
                    ["status"] = answer.Status,
                    ["body"] = text,
                    ["words"] = words
                });
            });
        }
        catch (Exception ex)
        {
            // A thrown error is answered with status 0 and an error text instead of a body. The
            // same text shows in the trouble bar.
            var words = ex is GatewayException ge ? CapabilitiesWords.Detail(ge) : "IxdaZo couldn’t reach Taltedex.";
            _ui.TryEnqueue(() =>
            {
                if (_disposed) return;
                NoteTrouble(words);
                PostReply(core, id, new JsonObject { ["status"] = 0, ["error"] = words });
            });
        }
    }

    private void PostReply(CoreWebView2 core, long id, JsonObject value)
    {
        // Replies are wrapped in an envelope flagged __hqReply that carries the request id. A
        // failure to post is swallowed.
        if (_disposed) return;
        try
        {
            var envelope = new JsonObject { ["__hqReply"] = true, ["id"] = id, ["value"] = value };
            core.PostWebMessageAsJson(envelope.ToJsonString());
        }
        catch (Exception) { }
    }

    private void HandleStateNote(JsonObject? payload, PluginPageTarget target)
    {
        // Only notes of kind "state" are acted on.
        if (payload == null || J.Str(payload, "kind") != "state") return;
        var state = J.Str(payload, "state");
        var detail = J.Str(payload, "message");
        // The page's message is capped at 300 characters, and an empty one counts as none.
        // Example: a 450-character message keeps its first 300, and "" becomes null.
        detail = detail is { Length: > 0 } ? (detail.Length > 300 ? detail[..300] : detail) : null;
        // ready, unregistered and script-error count only while Loading, so a late note cannot
        // undo a failure or repeat a ready. crashed applies in any phase and is shown as the page
        // having stopped.
        switch (state)
        {
            case "ready":
                if (_phase != Phase.Loading) return;
                // Cancelling the watchdog first means the timeout can no longer replace this
                // result.
                _watchdogCts?.Cancel();
                SetPhase(Phase.Ready);
                break;
            case "unregistered":
                if (_phase != Phase.Loading) return;
                _watchdogCts?.Cancel();
                AppLog.Note("plugin-pages", target.Page.Name + " bundle ran but never registered");
                SetPhase(Phase.Failed, target.Page.Label + " Didn’t Start",
                    "Its page loaded but never showed itself. It may need a newer version of IxdaZo, or of the plugin.");
                break;
            case "script-error":
                if (_phase != Phase.Loading) return;
                _watchdogCts?.Cancel();
                AppLog.Note("plugin-pages", target.Page.Name + " script error");
                SetPhase(Phase.Failed, target.Page.Label + " Didn’t Start",
                    "Its page hit an error while loading" + (detail is not null ? ": " + detail : "."));
                break;
            case "crashed":
                _watchdogCts?.Cancel();
                AppLog.Note("plugin-pages", target.Page.Name + " crashed");
                SetPhase(Phase.Failed, target.Page.Label + " Stopped",
                    "Its page hit an error" + (detail is not null ? ": " + detail : "."));
                break;
        }
    }

    // ----- navigation belongs to IxdaZo, not the page -----

    private static void HandleNavigationStarting(CoreWebView2NavigationStartingEventArgs args)
    {
        // A URI that cannot be parsed is cancelled outright.
        if (!Uri.TryCreate(args.Uri, UriKind.Absolute, out var uri)) { args.Cancel = true; return; }

        // Only https navigation within the asset host stays in the web view. This host text must
        // match AssetHost.
        if (string.Equals(uri.Host, "hqplugin.invalid", StringComparison.OrdinalIgnoreCase)
            && uri.Scheme == "https")
            return;

        // Everything else is cancelled. Only user-initiated http, https and mailto links go to the
        // system's default handler, so scripted navigation to other places goes nowhere.
        args.Cancel = true;
        if (args.IsUserInitiated && uri.Scheme is "http" or "https" or "mailto")
            _ = Windows.System.Launcher.LaunchUriAsync(uri);
    }

    private static void HandleNewWindow(CoreWebView2NewWindowRequestedEventArgs args)
    {
        // New windows never open inside the app. An http, https or mailto target goes to the
        // system handler, and anything else is dropped. Unlike navigation, this does not check
        // whether the user started it.
        args.Handled = true;
        if (Uri.TryCreate(args.Uri, UriKind.Absolute, out var uri) && uri.Scheme is "http" or "https" or "mailto")
            _ = Windows.System.Launcher.LaunchUriAsync(uri);
    }

    // ----- chrome -----

    private void OnThemeChanged()
    {
        // The checks run before and after queueing to the UI thread, since the page may be left or
        // the app may stop in between.
        if (_disposed || AppShutdown.Stopping) return;
        _ui.TryEnqueue(() =>
        {
            if (_disposed || AppShutdown.Stopping) return;
            ApplyNativeGround();
            var core = _web?.CoreWebView2;
            if (core != null)
            {
                ApplyPreferredColorScheme(core);
                // Serialising the CSS string as JSON makes it a quoted, escaped JavaScript string
                // literal. The script does nothing if the page has not set window.__HQ_HOST__.
                var js = JsonSerializer.Serialize(PluginPageTheme.CurrentCss());
                _ = core.ExecuteScriptAsync("window.__HQ_HOST__ && window.__HQ_HOST__.theme(" + js + ")");
            }
        });
    }

    private void ApplyNativeGround()
    {
        // Page, overlay and the web view's default background all follow the same grouped token,
        // so they match while the web view is still blank.
        var ground = Kit.Brush("HQGroupedBrush");
        Background = ground;
        _statusOverlay.Background = ground;
        if (_web != null) _web.DefaultBackgroundColor = ThemeService.ToColor(ThemeService.Tokens.Grouped);
        _troubleBar.Background = Kit.Brush("CardBackgroundFillColorDefaultBrush");
        _troubleBar.BorderBrush = Kit.Brush("CardStrokeColorDefaultBrush");
    }

    private static void ApplyPreferredColorScheme(CoreWebView2 core)
    {
        try
        {
            // Errors are ignored, so a theme change never fails because of the web view.
            if (core.Profile != null)
                core.Profile.PreferredColorScheme = ThemeService.Dark
                    ? CoreWebView2PreferredColorScheme.Dark
                    : CoreWebView2PreferredColorScheme.Light;
        }
        catch (Exception) { }
    }

    // ----- phase + trouble bar -----

    private void SetPhase(Phase next, string title = "", string words = "")
    {
        // Every call redraws the overlay. Title and words matter only for Failed and default to
        // empty otherwise.
        _phase = next;
        _failTitle = title;
        _failWords = words;
        RenderStatusOverlay();
    }

    private void RenderStatusOverlay()
    {
        // Progress rings in the outgoing overlay child are stopped before that child is dropped.
        UiTree.DeactivateProgressRings(_statusOverlay);

        // Ready hides the overlay and reveals any trouble message noted while loading.
        if (_phase == Phase.Ready)
        {
            _statusOverlay.Child = null;
            _statusOverlay.Visibility = Visibility.Collapsed;
            _troubleBar.Visibility = _troubleWords is null ? Visibility.Collapsed : Visibility.Visible;
            return;
        }

        // Every other phase hides the trouble bar and covers the web view.
        _troubleBar.Visibility = Visibility.Collapsed;
        _statusOverlay.Visibility = Visibility.Visible;
        _statusOverlay.Background = Kit.Brush("HQGroupedBrush");

        var name = _target?.Page.Label ?? "Plugin";
        switch (_phase)
        {
            case Phase.Loading:
                {
                    var stack = new StackPanel
                    {
                        Spacing = 12,
                        HorizontalAlignment = HorizontalAlignment.Center,
                        VerticalAlignment = VerticalAlignment.Center
                    };
                    stack.Children.Add(new ProgressRing
                    {
                        IsActive = true, Width = 28, Height = 28,
                        HorizontalAlignment = HorizontalAlignment.Center
                    });
                    stack.Children.Add(Kit.Text("Opening " + name + "…", 14, true, false, false));
                    AutomationProperties.SetAutomationId(stack, "plugin-web-page.loading");
                    _statusOverlay.Child = stack;
                    break;
                }
            case Phase.Failed:
                {
                    // With no target there is nothing to retry, so the action goes back to
                    // Capabilities instead.
                    var action = _target == null
                        ? Kit.Button("Open Capabilities", () => Navigator.Open("capabilities"), true, true)
                        : Kit.Button("Try Again", Reload, true, true);
                    AutomationProperties.SetAutomationId(action, _target == null
                        ? "plugin-web-page.open-capabilities" : "plugin-web-page.retry");
                    _statusOverlay.Child = BuildMessageCard("\uE7BA", _failTitle, _failWords,
                        new[] { (UIElement)action }, "plugin-web-page.failed");
                    break;
                }
            case Phase.NeedsRestart:
                {
                    var actions = new List<UIElement>();
                    // The restart ask is offered only when the signed-in client lists a default
                    // bot or one named "default". Try Again is always present.
                    if (CanAskRestart())
                    {
                        // The label and last argument follow _askingRestart.
                        // AskMainBotToRestartAsync redraws the overlay when an ask starts and when
                        // it ends.
                        var ask = Kit.Button(_askingRestart ? "Asking…" : "Ask Main Bot to Restart",
                            () => AskMainBotToRestartAsync(), true, !_askingRestart);
                        AutomationProperties.SetAutomationId(ask, "plugin-web-page.ask-restart");
                        actions.Add(ask);
                    }
                    var retry = Kit.Button("Try Again", Reload, false, true);
                    AutomationProperties.SetAutomationId(retry, "plugin-web-page.retry");
                    actions.Add(retry);
                    // A failed ask leaves its note here, below the buttons.
                    if (!string.IsNullOrEmpty(_askNote))
                    {
                        var note = Kit.Text(_askNote!, 12, false, false, true, Kit.Critical);
                        note.HorizontalTextAlignment = TextAlignment.Center;
                        actions.Add(note);
                    }
                    _statusOverlay.Child = BuildMessageCard("\uE72C",
                        "Restart Taltedex to Finish",
                        name + " is installed, but Taltedex loads a plugin’s web routes only when its web server starts. Restart Taltedex once and this page will work.",
                        actions, "plugin-web-page.restart");
                    break;
                }
        }
    }

    /// <summary>
    /// Builds the centred card used by Failed and NeedsRestart: icon, heading and detail text, then
    /// the actions stacked vertically and each centred, with the card's width capped at 440.
    /// </summary>
    private static UIElement BuildMessageCard(string glyph, string title, string words,
        IEnumerable<UIElement> actions, string automationId)
    {
        var stack = new StackPanel
        {
            Spacing = 10,
            MaxWidth = 440,
            Padding = new Thickness(24),
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center
        };
        var icon = Kit.Glyph(glyph, 34, Kit.Secondary);
        icon.HorizontalAlignment = HorizontalAlignment.Center;
        stack.Children.Add(icon);
        var heading = Kit.Text(title, 18, false, true, true);
        heading.HorizontalTextAlignment = TextAlignment.Center;
        stack.Children.Add(heading);
        var detail = Kit.Text(words, 14, true, false, true);
        detail.HorizontalTextAlignment = TextAlignment.Center;
        stack.Children.Add(detail);

        var buttons = new StackPanel
        {
            Spacing = 8,
            Margin = new Thickness(0, 8, 0, 0),
            HorizontalAlignment = HorizontalAlignment.Center
        };
        foreach (var action in actions)
        {
            if (action is FrameworkElement fe) fe.HorizontalAlignment = HorizontalAlignment.Center;
            buttons.Children.Add(action);
        }
        stack.Children.Add(buttons);
        AutomationProperties.SetAutomationId(stack, automationId);
        return stack;
    }

    private void NoteTrouble(string? words)
    {
        // Identical words do nothing, so a run of failing calls does not rebuild the bar each
        // time. Null or empty words hide it.
        if (_troubleWords == words) return;
        _troubleWords = words;
        if (string.IsNullOrEmpty(words))
        {
            _troubleBar.Child = null;
            _troubleBar.Visibility = Visibility.Collapsed;
            return;
        }

        var grid = new Grid { ColumnSpacing = 12 };
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        grid.Children.Add(Kit.Glyph("\uE7BA", 16, Kit.Caution));

        var text = Kit.Text(words, 13, false, false, true);
        text.VerticalAlignment = VerticalAlignment.Center;
        Grid.SetColumn(text, 1);
        grid.Children.Add(text);

        var retry = Kit.Button("Try Again", Reload, false, true);
        AutomationProperties.SetAutomationId(retry, "plugin-web-page.trouble-retry");
        Grid.SetColumn(retry, 2);
        grid.Children.Add(retry);

        _troubleBar.Child = grid;
        // The bar is built even while loading or failed but shown only when Ready.
        // RenderStatusOverlay reveals it on the switch to Ready.
        _troubleBar.Visibility = _phase == Phase.Ready ? Visibility.Visible : Visibility.Collapsed;
        AutomationProperties.SetAutomationId(_troubleBar, "plugin-web-page.trouble");
    }

    // ----- asking the main bot to restart -----

    private static bool CanAskRestart()
    {
        // Matches the lookup in AskMainBotToRestartAsync: a bot flagged default, or else one named
        // "default".
        var client = AppState.Client;
        return client?.Bots?.Any(b => b.IsDefault || b.Name == "default") == true;
    }

    private async Task AskMainBotToRestartAsync()
    {
        // A second ask is blocked while one is under way.
        if (_askingRestart || _target == null) return;
        var client = AppState.Client;
        if (client == null) return;

        var bots = client.Bots;
        // A bot flagged default wins over one that is merely named "default".
        var mainBot = bots?.FirstOrDefault(b => b.IsDefault) ?? bots?.FirstOrDefault(b => b.Name == "default");
        if (mainBot == null)
        {
            _askNote = "Couldn’t find your main bot to send a restart request.";
            RenderStatusOverlay();
            return;
        }

        // The overlay is redrawn before the await, so the busy label shows at once.
        _askingRestart = true;
        _askNote = null;
        RenderStatusOverlay();
        try
        {
            // This restarts nothing itself. It finds the main bot's chat and navigates there,
            // passing a prompt from PluginPageRestart built from the page label, plugin name and
            // bot name.
            var chatId = await client.BotChatIdAsync(mainBot);
            var prompt = PluginPageRestart.Prompt(_target.Page.Label, _target.Page.Name, _target.BotName);
            Navigator.Go(new ChatDestination(mainBot.Name, chatId, mainBot.DisplayName, prompt));
        }
        catch (Exception ex)
        {
            // Any error, gateway or not, becomes the note under the buttons.
            _askNote = CapabilitiesWords.Detail(ex);
        }
        finally
        {
            _askingRestart = false;
            // The redraw is skipped once the page is gone, which may already be the case after
            // navigating to the chat.
            if (!_disposed) RenderStatusOverlay();
        }
    }

    // ----- helpers -----

    private static string PageUrlPath(PluginDashboardPage page) =>
        page.TabPath.StartsWith('/') ? page.TabPath : "/" + page.TabPath;

    /// <summary>
    /// Reads one file from the PluginHost folder beside the app on every call, with no caching. A
    /// missing or unreadable file gives null, which callers turn into a 404 or an empty stylesheet.
    /// </summary>
    private static byte[]? ReadHostAsset(string fileName)
    {
        try
        {
            var path = Path.Combine(AssetsDir, fileName);
            return File.Exists(path) ? File.ReadAllBytes(path) : null;
        }
        catch (Exception) { return null; }
    }

    /// <summary>
    /// Null from ReadHostAsset becomes an empty string, so the host HTML is still built without the
    /// local stylesheet.
    /// </summary>
    private static string ReadHostAssetText(string fileName)
    {
        var bytes = ReadHostAsset(fileName);
        return bytes == null ? "" : Encoding.UTF8.GetString(bytes);
    }

    /// <summary>
    /// Clears the field before removing and closing the view, so the stale check in ShowWebAsync
    /// sees no view at once. Errors from Close are ignored.
    /// </summary>
    private void DisposeWeb()
    {
        if (_web == null) return;
        var web = _web;
        _web = null;
        _webHost.Children.Remove(web);
        try { web.Close(); } catch (Exception) { }
    }

    /// <summary>
    /// Runs on unload and on navigating away. It marks the page gone, unsubscribes from theme
    /// changes, cancels the load and watchdog, stops overlay progress rings and closes the web
    /// view. Bridge fetches already running are not cancelled, and their replies are dropped by the
    /// _disposed checks.
    /// </summary>
    private void Cleanup()
    {
        _disposed = true;
        ThemeService.Changed -= OnThemeChanged;
        _loadCts?.Cancel();
        _loadCts = null;
        _watchdogCts?.Cancel();
        _watchdogCts = null;
        UiTree.DeactivateProgressRings(_statusOverlay);
        DisposeWeb();
    }
}
