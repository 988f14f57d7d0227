/*
 * Shows a clickable chat card whose content comes from BrowserChatCardModel. A click passes the
 * model's current scope to OnOpen, and the card stays collapsed while the model has no chip.
 * Session events (run state, runtime binding, stored id) only ask the model to recompute; model
 * changes then restyle the card. All of this work is posted through the DispatcherQueue captured
 * at construction, and each step re-checks disposal and app shutdown. Loaded and Unloaded tell the
 * model whether the card is on screen, and Dispose detaches everything.
 */
using System;
using IxdaZo.Features.Capabilities;
using Taltedex.Core.Browser;
using Taltedex.Core.Chat;
using Microsoft.UI;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using IxdaZo.Services;

namespace IxdaZo.Features.Browser;

/// <summary>
/// Clickable block in a chat. Hidden until the model has a chip to show;
/// a click opens the browser sidebar with the card's current scope.
/// </summary>
public sealed class BrowserChatCard : UserControl, IDisposable
{
    /// <summary>
    /// The three ask brushes share one RGB and differ only in alpha (0x22 fill, 0x70 border, 0xFF
    /// icon). Being static, they are shared by every card instance.
    /// </summary>
    static readonly SolidColorBrush AskBackground =
        new(Windows.UI.Color.FromArgb(0x22, 0xF7, 0x63, 0x0C));
    static readonly SolidColorBrush AskBorder =
        new(Windows.UI.Color.FromArgb(0x70, 0xF7, 0x63, 0x0C));
    static readonly SolidColorBrush AskAccent =
        new(Windows.UI.Color.FromArgb(0xFF, 0xF7, 0x63, 0x0C));

    readonly ChatSession _session;
    readonly BrowserChatCardModel _model;
    readonly DispatcherQueue _ui;
    readonly Border _frame;
    readonly Button _button;
    readonly FontIcon _icon;
    readonly TextBlock _label;
    bool _disposed;

    /// <summary>Fired (UI thread) with the card's current scope on click.</summary>
    public Action<BrowserScope>? OnOpen { get; set; }

    public BrowserChatCard(ChatSession session, Taltedex.Core.Browser.BrowserService service,
        Func<BrowserScope> scope)
    {
        _session = session;
        // Captured from the constructing thread, so the card must be built on the UI thread; every
        // later handler posts back to this queue before touching controls.
        _ui = DispatcherQueue.GetForCurrentThread();
        // Busy is passed as a lambda, so the model reads the session's live state each time it
        // evaluates rather than a value fixed here.
        _model = new BrowserChatCardModel(
            service, scope, () => session.Busy);

        Margin = new Thickness(0, 0, 0, 4);
        // Hidden until the card has something to show.
        Visibility = Visibility.Collapsed;
        AutomationProperties.SetAutomationId(this, "browser.chatCard");

        _icon = new FontIcon
        {
            Glyph = "\uE774",
            FontSize = 15,
            VerticalAlignment = VerticalAlignment.Center,
        };
        _label = new TextBlock
        {
            FontSize = 13,
            TextWrapping = TextWrapping.Wrap,
            MaxLines = 2,
            TextTrimming = TextTrimming.CharacterEllipsis,
            VerticalAlignment = VerticalAlignment.Center,
        };
        var chevron = new FontIcon
        {
            Glyph = "\uE76C",
            FontSize = 11,
            Foreground = Kit.Tertiary,
            VerticalAlignment = VerticalAlignment.Center,
        };

        // The icon and chevron size to content, while the star column gives the label the
        // remaining width. The label wraps to at most two lines and then ellipsizes.
        var grid = new Grid { ColumnSpacing = 10 };
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.Children.Add(_icon);
        Grid.SetColumn(_label, 1);
        grid.Children.Add(_label);
        Grid.SetColumn(chevron, 2);
        grid.Children.Add(chevron);

        _button = new Button
        {
            Content = grid,
            HorizontalAlignment = HorizontalAlignment.Stretch,
            HorizontalContentAlignment = HorizontalAlignment.Stretch,
            Background = new SolidColorBrush(Colors.Transparent),
            BorderThickness = new Thickness(0),
            Padding = new Thickness(12, 8, 12, 8),
            CornerRadius = new CornerRadius(11),
        };
        // The scope is fetched from the model at click time, so a click always reports the scope
        // as it is then, not as it was at construction.
        _button.Click += (_, _) => OnOpen?.Invoke(_model.CurrentScope());

        _frame = new Border
        {
            CornerRadius = new CornerRadius(12),
            BorderThickness = new Thickness(1),
            Child = _button,
        };
        Content = _frame;

        _model.Changed += OnModelChanged;
        // Re-evaluate the model when the session's run state changes.
        _session.RunningChanged += OnSessionRunningChanged;
        // Also re-evaluate when the session's runtime or stored id becomes known.
        _session.RuntimeBound += OnSessionRuntimeBound;
        _session.StoredIdResolved += OnSessionStoredIdResolved;
        // The guard keeps a card that was disposed before loading from re-enabling its model.
        // Unloaded has no guard and only turns visibility off.
        Loaded += (_, _) => { if (!_disposed) _model.SetVisible(true); };
        Unloaded += (_, _) => _model.SetVisible(false);
    }

    /// <summary>
    /// The check before enqueueing skips posting work needlessly. The check inside the lambda
    /// covers disposal or shutdown that happens between posting and running.
    /// </summary>
    void OnSessionRunningChanged(bool _)
    {
        if (_disposed || AppShutdown.Stopping) return;
        _ui.TryEnqueue(() => { if (!_disposed && !AppShutdown.Stopping) _model.Update(); });
    }

    void OnSessionRuntimeBound(string _)
    {
        if (_disposed || AppShutdown.Stopping) return;
        _ui.TryEnqueue(() => { if (!_disposed && !AppShutdown.Stopping) _model.Update(); });
    }

    void OnSessionStoredIdResolved(string _, string __)
    {
        if (_disposed || AppShutdown.Stopping) return;
        _ui.TryEnqueue(() => { if (!_disposed && !AppShutdown.Stopping) _model.Update(); });
    }

    /// <summary>
    /// The chip is captured as raised and applied later on the UI thread, where Apply repeats the
    /// disposal and shutdown check.
    /// </summary>
    void OnModelChanged(BrowserChatChip? chip)
    {
        if (_disposed || AppShutdown.Stopping) return;
        _ui.TryEnqueue(() => Apply(chip));
    }

    /// <summary>
    /// A null chip collapses the card. Otherwise the label text and the button's accessible name
    /// both use the chip's words, and an asking chip gets semibold text and the orange brushes
    /// instead of the theme card brushes.
    /// </summary>
    void Apply(BrowserChatChip? chip)
    {
        if (_disposed || AppShutdown.Stopping) return;
        if (chip is null)
        {
            Visibility = Visibility.Collapsed;
            return;
        }
        Visibility = Visibility.Visible;
        _label.Text = chip.Words;
        _label.FontWeight = chip.Asking ? FontWeights.SemiBold : FontWeights.Normal;
        AutomationProperties.SetName(_button, chip.Words);

        if (chip.Asking)
        {
            _frame.Background = AskBackground;
            _frame.BorderBrush = AskBorder;
            _icon.Foreground = AskAccent;
        }
        else
        {
            _frame.Background = Kit.Brush("CardBackgroundFillColorDefaultBrush");
            _frame.BorderBrush = Kit.Brush("CardStrokeColorDefaultBrush");
            _icon.Foreground = Kit.Accent;
        }
    }

    /// <summary>
    /// A second call returns at once. Handlers are removed before the model is disposed, and any
    /// lambdas already queued see _disposed and do nothing.
    /// </summary>
    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        _model.Changed -= OnModelChanged;
        _session.RunningChanged -= OnSessionRunningChanged;
        _session.RuntimeBound -= OnSessionRuntimeBound;
        _session.StoredIdResolved -= OnSessionStoredIdResolved;
        _model.Dispose();
    }
}
