/*
 * Shows the current gateway as a compact footer button with a connection-colour dot, the gateway
 * name fitted to the available width, an icon when several gateways exist and an accent dot for
 * news elsewhere, plus a flyout to switch, add or manage gateways. Render reads AppState.Gateways
 * and the RPC client state and sets the full name, colours, visibilities, tooltip and automation
 * text. MeasureOverride then fits that full name into the width left over, using a hidden
 * TextBlock as a width probe. Change events are handled only while the control is loaded and are
 * replayed on the UI thread's dispatcher.
 */
using System;
using Taltedex.Core;
using Taltedex.Core.Gateways;
using Taltedex.Core.Offline;
using Taltedex.Core.Rpc;
using IxdaZo.Features.Onboarding;
using IxdaZo.Services;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Automation.Peers;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Shapes;
using System.Linq;

namespace IxdaZo.Features.Gateways;

public sealed class GatewayFoot : UserControl
{
    /// <summary>
    /// Automation id set on the name TextBlock.
    /// </summary>
    public const string NameId = "shell.gateway";
    private readonly TaltedexClient _client;
    /// <summary>
    /// Captured at construction, so the control must be created on the UI thread; event handlers
    /// post their work back through it.
    /// </summary>
    private readonly DispatcherQueue _ui = DispatcherQueue.GetForCurrentThread();
    private readonly Ellipse _dot = new() { Width = 7, Height = 7 };
    private readonly TextBlock _name = new()
    {
        TextTrimming = TextTrimming.CharacterEllipsis,
        TextWrapping = TextWrapping.NoWrap, MaxLines = 1,
        VerticalAlignment = VerticalAlignment.Center,
        Margin = new Thickness(6, 0, 0, 0)
    };
    // Invisible width probe: every shortening reads the width a candidate really renders at.
    private readonly TextBlock _measure = new() { TextWrapping = TextWrapping.NoWrap, Opacity = 0, IsHitTestVisible = false };
    /// <summary>
    /// The untrimmed name chosen by Render; _name.Text may hold a shortened form of it.
    /// </summary>
    private string _whole = "";
    private readonly FontIcon _arrows = new() { Glyph = "\uE70D", FontSize = 9, Margin = new Thickness(4, 0, 0, 0) };
    private readonly Ellipse _news = new() { Width = 6, Height = 6, Margin = new Thickness(4, 0, 0, 0) };
    private readonly MenuFlyout _menu = new() { Placement = FlyoutPlacementMode.TopEdgeAlignedLeft };
    private readonly Button _button;
    /// <summary>
    /// When the connection first left Open after having been open; the Offline dot stays in the
    /// caution colour until HeaderLink.OfflineAfter has passed since then.
    /// </summary>
    private DateTimeOffset? _reconnectingSince;

    public GatewayFoot(TaltedexClient client)
    {
        _client = client;
        _name.Style = GuideKit.Style("CaptionTextBlockStyle");
        // The probe shares font size, style and brush with the name, so measured widths match what
        // the name renders at.
        _name.FontSize = _measure.FontSize = 11.55;
        _name.Foreground = GuideKit.Brush("HQLabel2Brush");
        _arrows.Foreground = GuideKit.Brush("HQLabel2Brush");
        _news.Fill = GuideKit.Brush("AccentFillColorDefaultBrush");
        _measure.Style = _name.Style;
        _measure.Foreground = _name.Foreground;
        AutomationProperties.SetAccessibilityView(_measure, AccessibilityView.Raw);
        AutomationProperties.SetAutomationId(_name, NameId);
        var row = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
        row.Children.Add(_dot);
        row.Children.Add(_name);
        row.Children.Add(_arrows);
        row.Children.Add(_news);
        // A zero-size Canvas lets the probe take part in layout without taking room in the row,
        // and the Raw view hides it from assistive tools.
        var probe = new Canvas { Width = 0, Height = 0, IsHitTestVisible = false };
        AutomationProperties.SetAccessibilityView(probe, AccessibilityView.Raw);
        probe.Children.Add(_measure);
        row.Children.Add(probe);
        _button = new Button
        {
            Content = row,
            Style = GuideKit.Style("QuietButtonStyle"),
            Flyout = _menu,
            Padding = new Thickness(8, 6, 8, 6),
            HorizontalAlignment = HorizontalAlignment.Left
        };
        // Opening asks for a forced gateway check and rebuilds the items, so the menu reflects
        // current rows each time it opens.
        _menu.Opening += (_, _) => { AppState.Gateways.CheckSoon(force: true); BuildMenu(); };
        Content = _button;
        // Handlers are attached only while loaded, and Render runs at once to catch up on changes
        // missed while unloaded.
        Loaded += (_, _) => { AppState.Gateways.Changed += OnChanged; _client.Rpc.StateChanged += OnState; Render(); };
        // Detaching on Unloaded stops the shared AppState and RPC events from reaching a control
        // that is out of the tree.
        Unloaded += (_, _) => { AppState.Gateways.Changed -= OnChanged; _client.Rpc.StateChanged -= OnState; };
    }

    public string WholeName => _whole;

    protected override Windows.Foundation.Size MeasureOverride(Windows.Foundation.Size available)
    {
        // Width of an icon without its horizontal margins, or 0 when collapsed so hidden icons
        // take no room from the name.
        static double Fixed(FrameworkElement e)
        {
            if (e.Visibility != Visibility.Visible) return 0;
            e.Measure(new Windows.Foundation.Size(double.PositiveInfinity, double.PositiveInfinity));
            return e.DesiredSize.Width - e.Margin.Left - e.Margin.Right;
        }
        // Horizontal space the button's padding and border take; with padding 8 and 8 and no
        // border this is 16.
        var innerX = _button.Padding.Left + _button.Padding.Right
                   + _button.BorderThickness.Left + _button.BorderThickness.Right;
        // The dot width and the name's 6-pixel left margin are taken off before
        // GatewayFootFit.NameRoom accounts for the icons.
        var beside = GatewayFootFit.NameRoom(available.Width - innerX - _dot.Width - 6,
                   Fixed(_arrows), Fixed(_news));
        // The probe-based MeasureName is passed in so each candidate text is checked at its real
        // rendered width.
        var shown = GatewayFootFit.Name(_whole, beside, MeasureName);
        _measure.Text = ""; // no probe geometry left to outlive the trim
        // Comparing first avoids assigning Text when nothing changed, so the measure pass does not
        // request more layout for nothing.
        if (_name.Text != shown) _name.Text = shown;
        // An infinite room leaves the name unbounded; a negative room is clamped to 0.
        _name.MaxWidth = double.IsPositiveInfinity(beside) ? double.PositiveInfinity : System.Math.Max(0, beside);
        return base.MeasureOverride(available);
    }

    /// <summary>
    /// Measures with infinite constraints so the width returned is the text's natural single-line
    /// width.
    /// </summary>
    private double MeasureName(string text)
    {
        _measure.Text = text;
        _measure.Measure(new Windows.Foundation.Size(double.PositiveInfinity, double.PositiveInfinity));
        return _measure.DesiredSize.Width;
    }

    private void OnChanged()
    {
        // Events may arrive off the UI thread; the stop and loaded checks are repeated inside the
        // callback because shutdown or unloading can happen before it runs.
        if (AppShutdown.Stopping) return;
        _ui.TryEnqueue(() =>
        {
            if (AppShutdown.Stopping || !IsLoaded) return;
            Render();
            // Only an open menu is rebuilt here; a closed one is rebuilt when it next opens.
            if (_menu.IsOpen) BuildMenu();
        });
    }

    private void OnState(ConnectionState _)
    {
        if (AppShutdown.Stopping) return;
        _ui.TryEnqueue(() =>
        {
            if (AppShutdown.Stopping || !IsLoaded) return;
            Render();
        });
    }

    /// <summary>
    /// After the connection has ever been open, both Connecting and Offline read as reconnecting;
    /// any other state is shown as signed out.
    /// </summary>
    public static string Status(ConnectionState state, bool everOpen) => state switch
    {
        ConnectionState.Open => "Connected",
        ConnectionState.Connecting => everOpen ? "Reconnecting…" : "Connecting…",
        ConnectionState.Offline => everOpen ? "Reconnecting…" : "Offline",
        _ => "Signed Out"
    };

    private void Render()
    {
        var gw = AppState.Gateways;
        var rows = gw.Rows;
        var multi = rows.Count > 1;
        var switchingId = gw.SwitchingTo;
        var switchingTitle = switchingId is null
            ? null
            : rows.FirstOrDefault(r => r.Key == switchingId)?.Title;
        var current = rows.FirstOrDefault(r => r.IsCurrent);
        // A pending switch shows the target's switching phrase; otherwise the current row's title,
        // falling back to the session host.
        var name = switchingTitle is null
            ? current?.Title ?? _client.Session.Address.Base.Host
            : GatewaySwitchWords.Switching(switchingTitle);

        var s = _client.Rpc.State;
        // ??= keeps the first drop time, so repeated renders while still down do not restart the
        // grace period.
        if (s == ConnectionState.Open) _reconnectingSince = null;
        else if (_client.Rpc.EverOpen) _reconnectingSince ??= DateTimeOffset.UtcNow;

        // Only a new full name triggers a new measure, where it is trimmed again.
        if (_whole != name)
        {
            _whole = name;
            _name.Text = name;
            InvalidateMeasure();
        }

        _name.Opacity = switchingTitle is null ? 1 : 0.6;
        _dot.Fill = GuideKit.Brush(s switch
        {
            ConnectionState.Open => "SystemFillColorSuccessBrush",
            ConnectionState.Connecting => "SystemFillColorCautionBrush",
            ConnectionState.Offline when _client.Rpc.EverOpen
                && (DateTimeOffset.UtcNow - _reconnectingSince) < HeaderLink.OfflineAfter
                => "SystemFillColorCautionBrush",
            _ => "SystemFillColorCriticalBrush"
        });

        var news = multi && switchingTitle is null && gw.OtherNews > 0;
        var arrows0 = _arrows.Visibility;
        var news0 = _news.Visibility;
        _arrows.Visibility = multi ? Visibility.Visible : Visibility.Collapsed;
        _news.Visibility = news ? Visibility.Visible : Visibility.Collapsed;
        // Showing or hiding an icon changes the room left for the name, so layout must run again.
        if (arrows0 != _arrows.Visibility || news0 != _news.Visibility) InvalidateMeasure();

        // When another row shares the current title, the host and port are added to the tooltip to
        // tell them apart.
        var host = current is not null && rows.Any(r => r.Key != current.Key && r.Title == current.Title)
                   && switchingTitle is null
            ? $" ({current.HostAndPort})" : "";
        var status = Status(s, _client.Rpc.EverOpen);
        ToolTipService.SetToolTip(_button, status + ": " + name + host);
        AutomationProperties.SetName(_button, "Gateway " + name + ", " + status
            + (news ? ", news on another gateway" : ""));
        AutomationProperties.SetHelpText(_button, "Shows your gateways.");
        // The button is disabled while a switch is in progress.
        _button.IsEnabled = switchingTitle is null;
    }

    private void BuildMenu()
    {
        // Items are rebuilt from scratch each time rather than updated in place.
        _menu.Items.Clear();
        var gw = AppState.Gateways;
        var rows = gw.Rows;
        if (rows.Count > 1)
        {
            foreach (var row in rows)
            {
                var item = new ToggleMenuFlyoutItem
                {
                    Text = row.Title,
                    IsChecked = row.IsCurrent,
                    IsEnabled = gw.SwitchingTo is null,
                    KeyboardAcceleratorTextOverride = row.MenuStatus(rows)
                };
                // The word always, not just in an open menu.
                var word = row.MenuStatus(rows);
                AutomationProperties.SetName(item, row.Title + (word is { Length: > 0 } ? ", " + word : ""));
                // The key is copied so the click handler keeps this row's key.
                var key = row.Key;
                item.Click += (_, _) =>
                {
                    // Clicking a toggle item flips its check mark; for the current row it is set
                    // back to checked, otherwise a switch starts and a later change event rebuilds
                    // the menu.
                    if (row.IsCurrent) item.IsChecked = true; else LaunchFlow.SwitchAsync(key);
                };
                _menu.Items.Add(item);
            }
            // The separator only appears when there is a gateway list to separate from the fixed
            // items.
            _menu.Items.Add(new MenuFlyoutSeparator());
        }
        _menu.Items.Add(AddGatewayItem());
        _menu.Items.Add(ManageGatewaysItem());
    }

    /// <summary>
    /// Builds a new item on each call, since a menu item can belong to only one menu.
    /// </summary>
    public static MenuFlyoutItem AddGatewayItem()
    {
        var item = new MenuFlyoutItem { Text = "Add Gateway…", Icon = new FontIcon { Glyph = "\uE710" } };
        item.Click += (_, _) => LaunchFlow.AddGateway();
        return item;
    }

    public static MenuFlyoutItem ManageGatewaysItem()
    {
        var item = new MenuFlyoutItem { Text = "Manage Gateways…", Icon = new FontIcon { Glyph = "\uE713" } };
        item.Click += (_, _) => ManageGatewaysView.Present();
        return item;
    }
}
