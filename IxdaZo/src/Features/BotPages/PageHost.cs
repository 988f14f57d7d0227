// PageHost — the page shell: back button, title, a Refresh button, and the
// live-swapped body and bottom bar. Back walks the stack, and Escape walks it too.

using IxdaZo.Services;
using Taltedex.Core;
using Taltedex.Core.BotPages;
using Taltedex.Core.Model;
using Taltedex.Core.Rpc;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Navigation;
using Windows.System;
using DispatcherQueue = Microsoft.UI.Dispatching.DispatcherQueue;
using FontIcon = Microsoft.UI.Xaml.Controls.FontIcon;
using Rpc = Taltedex.Core.Rpc;
using WinUiGridLength = Microsoft.UI.Xaml.GridLength;
using WinUiGridUnit = Microsoft.UI.Xaml.GridUnitType;
using WinUiHorizontalAlignment = Microsoft.UI.Xaml.HorizontalAlignment;
using WinUiOrientation = Microsoft.UI.Xaml.Controls.Orientation;
using WinUiTextTrimming = Microsoft.UI.Xaml.TextTrimming;
using WinUiVerticalAlignment = Microsoft.UI.Xaml.VerticalAlignment;

namespace IxdaZo.Features.BotPages;

/// <summary>
/// The page shell. Back button, real title, a Refresh button, then the screen.
/// Back walks the stack, and Escape walks it too.
/// </summary>
public abstract class PageHost : Page, Shell.IKeyRefreshing
{
    private readonly Button _back;
    private readonly Microsoft.UI.Xaml.Controls.TextBlock _title;
    private readonly StackPanel _bar;
    private readonly ContentControl _body;
    private readonly Grid _overlay;

    private readonly List<Screen> _stack = new();
    private DispatcherQueue? _ui;
    private Taltedex.Core.TaltedexClient? _client;

    protected PageHost()
    {
        _back = new Button
        {
            Content = new FontIcon { Glyph = "\uE72B", FontSize = 14 },
            Visibility = Visibility.Collapsed,
            Style = Kit.Res<Style>("QuietButtonStyle"),
        };
        AutomationProperties.SetName(_back, "Back");
        ToolTipService.SetToolTip(_back, "Back");
        // Pop ignores the click when only one screen is left.
        _back.Click += async (_, _) => await Pop();

        _title = new Microsoft.UI.Xaml.Controls.TextBlock
        {
            VerticalAlignment = WinUiVerticalAlignment.Center,
            TextTrimming = WinUiTextTrimming.CharacterEllipsis,
        };
        Shell.PageBar.Title(_title);

        _bar = new StackPanel { Orientation = WinUiOrientation.Horizontal, Spacing = 6, VerticalAlignment = WinUiVerticalAlignment.Center };

        var refresh = new Button
        {
            Content = new FontIcon { Glyph = "\uE72C", FontSize = 14 }, // Refresh
            Style = Kit.Res<Style>("QuietButtonStyle"),
        };
        AutomationProperties.SetName(refresh, "Refresh");
        ToolTipService.SetToolTip(refresh, "Refresh (Ctrl+R)");
        // Top is null when signed out, so Refresh does nothing then.
        refresh.Click += (_, _) => Top?.Refresh();

        var head = new Grid
        {
            Padding = Shell.PageBar.Padding(10, 8),
            ColumnSpacing = 8,
        };
        head.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        head.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, WinUiGridUnit.Star) });
        head.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        head.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        head.Children.Add(_back);
        Grid.SetColumn(_title, 1);
        head.Children.Add(_title);
        Grid.SetColumn(_bar, 2);
        head.Children.Add(_bar);
        Grid.SetColumn(refresh, 3);
        head.Children.Add(refresh);

        _body = new ContentControl { IsTabStop = false, HorizontalContentAlignment = WinUiHorizontalAlignment.Stretch, VerticalContentAlignment = WinUiVerticalAlignment.Stretch };
        _overlay = new Grid();

        var root = new Grid();
        root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        root.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, WinUiGridUnit.Star) });
        root.Children.Add(head);
        Grid.SetRow(_body, 1);
        root.Children.Add(_body);
        Grid.SetRowSpan(_overlay, 2);
        root.Children.Add(_overlay);
        Content = root;

        // Ctrl+R refreshes — wherever keyboard focus sits.
        Key(VirtualKey.R, VirtualKeyModifiers.Control, () => Top?.Refresh());

        KeyDown += (_, e) =>
        {
            // Skips Escape that something else has already handled.
            if (e.Key != VirtualKey.Escape || e.Handled) return;
            // Marked handled even when nothing pops, so Escape stops at the page.
            e.Handled = true;
            // The top screen gets Escape first. The first screen is never popped.
            if (Top?.Escape() != true && _stack.Count > 1)
                _ = Pop(); // the one way back
        };

        // Alt+Left goes back, only when the stack actually has somewhere to back to.
        Key(VirtualKey.Left, VirtualKeyModifiers.Menu, () => { if (_stack.Count > 1) _ = Pop(); });
    }

    private void Key(VirtualKey key, VirtualKeyModifiers mods, Action run)
    {
        var a = new KeyboardAccelerator { Key = key, Modifiers = mods };
        a.Invoked += (_, e) => { e.Handled = true; run(); };
        // Hidden keeps accelerator hints out of tooltips. Setting it on every call is harmless
        // because the value never changes.
        KeyboardAcceleratorPlacementMode = KeyboardAcceleratorPlacementMode.Hidden;
        KeyboardAccelerators.Add(a);
    }

    // ---- screens -------------------------------------------------------------

    protected abstract Screen First(object? argument);

    /// <summary>The overlay above the page's head and body, for the HUD.</summary>
    public Panel Overlay => _overlay;

    /// <summary>
    /// Null while the stack is empty: when signed out.
    /// </summary>
    public Screen? Top => _stack.Count > 0 ? _stack[^1] : null;

    /// <summary>The signed-in client, or null.</summary>
    public Taltedex.Core.TaltedexClient? Client => _client;

    Taltedex.Core.BotPages.IPagesGateway? _gateway;

    /// <summary>
    /// The one set of calls every Page screen makes for a bot. Built from the
    /// client when the page is navigated to; null without a client.
    /// </summary>
    public Taltedex.Core.BotPages.IPagesGateway? Gateway => _gateway;

    /// <summary>The connection state, kept current while a Page is open.</summary>
    public bool Online => _client?.Rpc.State == Taltedex.Core.Rpc.ConnectionState.Open;

    public event Action<bool>? OnlineChanged;

    /// <summary>The signed-in account, or empty.</summary>
    public string Account => _client?.AccountId ?? "";

    // The bot pages' own store, wherever the state folder actually is.
    public static BotChoiceStore Choices { get; } = new(Path.Combine(AppPaths.Root, "bot-pages.json"));

    /// <summary>The bots a conversation picker offers.</summary>
    public IReadOnlyList<Bot> BotChoices => Taltedex.Core.BotPages.BotChoiceStore.Choices(_client?.Bots ?? []);

    /// <summary>A profile's working name, else its readable name.</summary>
    public string BotName(string profile)
        => _client?.Bots?.FirstOrDefault(b => b.Name == ((string.IsNullOrEmpty(profile)) ? "default" : profile))?.DisplayName
           ?? ProfileName.Readable(profile ?? "default");

    /// <summary>
    /// Can be raised off the UI thread, so the work is queued on the page's dispatcher. Before the
    /// first navigation, _ui is null and the change is dropped.
    /// </summary>
    private void StateChanged(Rpc.ConnectionState state)
    {
        _ui?.TryEnqueue(() =>
        {
            OnlineChanged?.Invoke(state == Rpc.ConnectionState.Open);
            Top?.Redraw();
        });
    }

    public void KeyRefresh() => Top?.Refresh();

    // ---- lifecycle --------------------------------------------------------------

    protected override void OnNavigatedTo(NavigationEventArgs e)
    {
        // Captured here. Ui and StateChanged marshal to this queue.
        _ui = DispatcherQueue.GetForCurrentThread();

        // The argument is passed to the first screen on a fresh open, or to Reopened.
        var carried = (e.Parameter as Shell.PlaceArgs)?.Argument;

        // Returning to the same page instance with the same client keeps the
        // user's place. A new client is a fresh page: it opens at its first screen.
        if (_client is not null && ReferenceEquals(_client, AppState.Client) && _stack.Count > 0)
        {
            _client.Rpc.StateChanged += StateChanged;
            Top?.Shown();
            Reopened(carried);
            return;
        }

        _client = AppState.Client;
        // A new gateway is built for each new client, and stays null when signed out.
        _gateway = _client is null ? null : new Taltedex.Core.BotPages.ClientPagesGateway(_client);

        // Unsubscribed in OnNavigatedFrom, so a page that has closed stops receiving state
        // changes.
        if (_client is not null) _client.Rpc.StateChanged += StateChanged;

        _stack.Clear();
        if (_client is null)
        {
            // The stack stays empty, so Top is null and Back, Escape and Refresh do nothing.
            _body.Content = Kit.State("\uE7BA", "Not Signed In", "");
            return;
        }

        Push(First(carried));
    }

    /// <summary>A screen that was left open comes back, left where it was.</summary>
    protected virtual void Reopened(object? argument) { }

    protected override void OnNavigatedFrom(NavigationEventArgs e)
    {
        // Each screen gets Left; the stack and client are kept, so coming back with the same
        // client keeps the place and shows the top screen again.
        if (_client is not null) _client.Rpc.StateChanged -= StateChanged;
        foreach (var s in _stack) s.Left();
    }

    // ---- the stack ----------------------------------------------------------------

    public void Push(Screen s)
    {
        // Host is set before Draw, so Build and Bar can use it. Shown comes after the screen is
        // drawn.
        s.Host = this;
        _stack.Add(s);
        Draw();
        s.Shown();
    }

    public async Task Pop()
    {
        // Never removes the first screen. CanLeave can veto, and then the stack is left unchanged.
        if (_stack.Count <= 1 || Top is not { } top) return;
        if (!await top.CanLeave()) return;

        _stack.RemoveAt(_stack.Count - 1);
        // Removed first, so Top is already the screen below when Left runs.
        top.Left();
        Draw();
        Top?.Shown();
    }

    public void PopTo(Screen s)
    {
        // Stops at s, or at the first screen if s isn't on the stack. CanLeave isn't asked, and
        // the new top doesn't get Shown.
        while (_stack.Count > 1 && !ReferenceEquals(Top, s))
        {
            var last = _stack[^1];
            _stack.RemoveAt(_stack.Count - 1);
            last.Left();
        }
        Draw();
    }

    internal void Draw()
    {
        if (Top is not { } s) return;
        DrawBar();
        // The body is rebuilt from scratch on every draw.
        _body.Content = s.Build();
    }

    internal void DrawBar()
    {
        if (Top is not { } s) return;

        _title.Text = s.Title;
        _back.Visibility = _stack.Count > 1 ? Visibility.Visible : Visibility.Collapsed;

        // The bar holds only the current top screen's controls.
        _bar.Children.Clear();
        foreach (var e in s.Bar())
        {
            // Some screens build their bottom-bar controls once. Re-parenting the
            // same WinUI element throws, so detach first; no-op on a fresh instance.
            if (e is FrameworkElement { Parent: Panel oldParent } fe)
                oldParent.Children.Remove(fe);
            _bar.Children.Add(e);
        }
    }

    // ---- small things every screen wants -------------------------------------------

    public void Ui(Action run)
    {
        // Runs inline on the UI thread, or before any navigation has captured a dispatcher.
        // Otherwise it is queued.
        if (_ui is null || _ui.HasThreadAccess)
        {
            run();
            return;
        }
        _ui.TryEnqueue(() => run());
    }

    public void Hud(string text) => Kit.Hud(_overlay, text);
}
