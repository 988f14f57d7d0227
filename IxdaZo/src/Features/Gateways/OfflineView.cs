/*
 * Paints a retryable gateway-startup failure screen entirely from an OfflineScreenModel: the
 * constructor builds the controls, wires the model's announcer and the countdown timer, then calls
 * Render once. Render lays out title, recovery text, gateway card, visible actions and one switch
 * button per other gateway, and ends in RenderStatus, which the 250 ms timer also calls to refresh
 * the status text, spinner and Try Again state. The timer runs only between Loaded and Unloaded.
 * EndCountdown is terminal: after it, neither the timer nor the model's announcements reach this
 * screen, and AppShutdown.Stopping suppresses both as well.
 */
using Taltedex.Core.Offline;
using IxdaZo.Features.Onboarding;
using IxdaZo.Services;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Automation.Peers;
using Microsoft.UI.Xaml.Controls;
using System;

namespace IxdaZo.Features.Gateways;

/// <summary>
/// <para>The screen shown while a gateway startup holds a retryable failure.</para>
/// <para>Every word comes from <see cref="OfflineScreenModel"/>; this class adds the controls,
/// the automation announcements and the countdown around it.</para></summary>
public sealed class OfflineView : UserControl
{
    /// <summary>
    /// The view only reads this model, except that it replaces the model's Announce callback in
    /// ObserveCountdown and again in EndCountdown.
    /// </summary>
    private readonly OfflineScreenModel _model
        ;

    private readonly TextBlock _title
        , _recovery, _cardName, _cardDetail, _status;

    /// <summary>
    /// Receives the key of the gateway the user picked from the switch buttons that Render builds.
    /// </summary>
    private readonly System.Action<string> _switch
        ;
    private readonly Border _card;
    private readonly Button _tryAgain;
    private readonly Button _different;
    private readonly Button _signInAgain;
    private readonly StackPanel _switches;
    private readonly ProgressRing _ring;
    /// <summary>
    /// At 250 ms the status text is recomputed four times a second; only StartCountdown starts it.
    /// </summary>
    private readonly DispatcherTimer _tick = new()
    { Interval = TimeSpan.FromMilliseconds(250) };
    /// <summary>
    /// Set once, by EndCountdown, and never cleared; every handler checks it before doing anything.
    /// </summary>
    private bool _ended;

    /// <summary>Build the offline screen around an already-computed model.</summary>
    public OfflineView(OfflineScreenModel model, Action tryAgain, Action differentGateway, Action signInAgain,
        Action<string> switchTo)
    {
        _model = model;
        _switch = switchTo;
        _title = new TextBlock
        {
            Style = GuideKit.Style("TitleTextBlockStyle"),
            TextAlignment = TextAlignment.Center,
            TextWrapping = TextWrapping.Wrap,
            HorizontalAlignment = HorizontalAlignment.Center
        };
        AutomationProperties.SetHeadingLevel(_title, AutomationHeadingLevel.Level1);
        _recovery = new TextBlock
        {
            TextAlignment = TextAlignment.Center,
            TextWrapping = TextWrapping.Wrap,
            MaxWidth = 360,
            Foreground = GuideKit.Brush("TextFillColorSecondaryBrush"),
            IsTextSelectionEnabled = true,
            HorizontalAlignment = HorizontalAlignment.Center
        };
        _cardName = new TextBlock { FontWeight = FontWeights.SemiBold, TextWrapping = TextWrapping.Wrap };
        _cardDetail = new TextBlock
        {
            FontSize = 13,
            TextWrapping = TextWrapping.Wrap,
            Foreground = GuideKit.Brush("TextFillColorSecondaryBrush")
        };
        _card = GuideKit.Card(new StackPanel
        {
            Spacing = 3,
            Children = { _cardName, _cardDetail }
        });

        _tryAgain = GuideKit.Action("Try Again", tryAgain, true);
        _different = GuideKit.Action("Change Address or Sign In", differentGateway);
        _signInAgain = GuideKit.Action("Sign In Again", signInAgain);
        _switches = new StackPanel { Spacing = 12 };

        _ring = new ProgressRing
        {
            Width = 16, Height = 16, IsActive = false, Visibility = Visibility.Collapsed
        };
        _status = new TextBlock
        {
            FontSize = 12,
            TextWrapping = TextWrapping.Wrap,
            TextAlignment = TextAlignment.Center,
            Foreground = GuideKit.Brush("TextFillColorSecondaryBrush")
        };
        AutomationProperties.SetLiveSetting(_status, AutomationLiveSetting.Polite);

        var ringRow = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 8,
            HorizontalAlignment = HorizontalAlignment.Center,
            MinHeight = 22,
            Children = { _ring, _status }
        };

        var posture = new StackPanel
        {
            Spacing = 14,
            Children = { _tryAgain, _different, _signInAgain, _switches }
        };

        var inner = new StackPanel
        {
            Spacing = 0,
            MaxWidth = 440,
            Padding = new Thickness(24, 32, 24, 32),
            VerticalAlignment = VerticalAlignment.Center
        };
        var head = new StackPanel
        {
            Spacing = 10,
            Margin = new Thickness(0, 0, 0, 24)
        };
        head.Children.Add(GuideKit.AppIcon(72));
        head.Children.Add(_title);
        head.Children.Add(_recovery);
        inner.Children.Add(head);
        _card.Margin = new Thickness(0, 0, 0, 24);
        inner.Children.Add(_card);
        inner.Children.Add(posture);
        ringRow.Margin = new Thickness(0, 20, 0, 0);
        inner.Children.Add(ringRow);

        Content = new ScrollViewer
        {
            Content = new Grid { Children = { inner } },
            HorizontalScrollMode = ScrollMode.Disabled
        };

        // The announcer is wired before the first paint, but ticking waits for Loaded, so a view
        // never added to the tree never ticks.
        ObserveCountdown();
        Render();
    }

    private void AnnounceStatus(string words)
        => FrameworkElementAutomationPeer.FromElement(_status)?.RaiseNotificationEvent(
               AutomationNotificationKind.Other,
               AutomationNotificationProcessing.MostRecent,
               words,
               "offline");

    /// <summary>Paint the model. Every word is the model's, so this screen cannot disagree
    /// with what the transitions wrote.</summary>
    public void Render()
    {
        var screen = _model.Screen;
        _title.Text = screen.Title;
        _recovery.Text = screen.Recovery;

        if (_model.Card is { } card)
        {
            _cardName.Text = card.Name;
            _cardDetail.Text = card.Detail;
            // An empty detail collapses its line, so a card with only a name leaves no blank row.
            _cardDetail.Visibility = card.Detail.Length > 0 ? Visibility.Visible : Visibility.Collapsed;
            _card.Visibility = Visibility.Visible;
        }
        else
        {
            _card.Visibility = Visibility.Collapsed;
        }

        _different.Visibility = _model.ShowsDifferentGateway
            ? Visibility.Visible
            : Visibility.Collapsed;
        _signInAgain.Visibility = _model.ShowsSignInAgain
            ? Visibility.Visible
            : Visibility.Collapsed;
        // The switch buttons are rebuilt from scratch on each Render, so repeated renders never
        // duplicate them.
        _switches.Children.Clear();
        foreach (var other in _model.OtherGateways)
        {
            // Each button's lambda captures this item's key, so button N switches to gateway N.
            var key = other.Key;
            _switches.Children.Add(GuideKit.Action(OfflineCopy.SwitchTo(other.Title),
                () => _switch(key)));
        }

        RenderStatus();
    }

    private void RenderStatus()
    {
        // The time is passed in rather than cached, so each tick can show a countdown that has
        // moved on.
        _status.Text = _model.StatusText(DateTimeOffset.UtcNow);
        // Screen readers get the model's spoken form, which may differ from the visible text.
        AutomationProperties.SetName(_status, _model.SpokenStatus);
        // The ring spins only while connecting with no recorded problem; if ConnectingNow is true
        // but Problem is non-empty, the ring stays hidden.
        var working = _model.ConnectingNow && string.IsNullOrEmpty(_model.Problem);
        _ring.IsActive = working;
        _ring.Visibility = working ? Visibility.Visible : Visibility.Collapsed;
        _tryAgain.IsEnabled = _model.TryAgainEnabled;
    }

    /// <summary>Move keyboard focus to the Try Again action.</summary>
    public void FocusStatus() => _tryAgain.Focus(FocusState.Programmatic);

    /// <summary>Route the model's announcements to the status text and tick the countdown
    /// only while this screen is loaded.</summary>
    private void ObserveCountdown()
    {
        // Announcements raised after EndCountdown or during shutdown are dropped rather than sent
        // to a screen that is going away.
        _model.Announce = words =>
        {
            if (!_ended && !AppShutdown.Stopping)
                AnnounceStatus(words);
        };
        _tick.Tick += Tick;
        Loaded += StartCountdown;
        Unloaded += PauseCountdown;
    }

    private void StartCountdown(object sender, RoutedEventArgs args)
    {
        if (!_ended && !AppShutdown.Stopping)
            _tick.Start();
    }

    private void PauseCountdown(object sender, RoutedEventArgs args)
    {
        // the screen left the tree: stop ticking until it loads again
        if (!_ended && _tick.IsEnabled)
            _tick.Stop();
    }

    private void Tick(object sender, object args)
    {
        // a late tick after the countdown ended or the app began stopping paints nothing
        if (!_ended && !AppShutdown.Stopping && _tick.IsEnabled)
            RenderStatus();
    }

    /// <summary>Take the countdown down for good: silence the announcer, detach the
    /// handlers and stop the timer.</summary>
    internal void EndCountdown()
    {
        // Repeated calls return here, so ending twice detaches nothing twice.
        if (_ended)
            return;
        _ended = true;
        // A no-op replaces the announcer so later model announcements go nowhere instead of
        // reaching this view.
        _model.Announce = static _ => { };
        try
        {
            Loaded -= StartCountdown;
            Unloaded -= PauseCountdown;
            _tick.Tick -= Tick;
        }
        finally
        {
            // the timer stops even when a detach raises
            if (_tick.IsEnabled)
                _tick.Stop();
        }
    }

}
