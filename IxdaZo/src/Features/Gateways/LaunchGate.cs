using Taltedex.Core.Shell;
using IxdaZo.Features.Onboarding;
using IxdaZo.Services;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Automation.Peers;
using Microsoft.UI.Xaml.Controls;
using System;
using System.Collections.Generic;

namespace IxdaZo.Features.Gateways;

/// <summary>Bridges the shell's timers and the UI thread for <see cref="Taltedex.Core.Offline.LaunchGate"/>.</summary>
internal sealed class DispatcherClock : Taltedex.Core.Offline.ILaunchClock, IDisposable
{
    /// <summary>
    /// Only ever read on the UI thread: every alarm gets its timer from this queue.
    /// </summary>
    private DispatcherQueue _ui;
    private readonly HashSet<Alarm>
        _armed;
    private bool _ended;

    /// <summary>bind the UI queue the gate arms its retries and rechecks on</summary>
    public DispatcherClock(DispatcherQueue ui)
    {
        _ui = ui;
        _armed = [];
    }

    public DateTimeOffset Now
        => DateTimeOffset.UtcNow;

    public IDisposable Schedule(TimeSpan after, Action run)
    {
        // The alarm is returned even when it was never armed. Disposing it then does nothing, so
        // callers can always dispose what they get back.
        var a = new Alarm(this);
        // never arm once this clock is disposed or the app is stopping
        if (!_ended && !AppShutdown.Stopping)
            a.Start(_ui.CreateTimer(), after, run);
        return a;
    }

    public void Dispose()
    {
        _ended = true;
        ShutdownPlan.CloseEach(_armed, static alarm => alarm.Dispose());
    }

    /// <summary>One armed retry or recheck. Disposing it detaches and stops its timer,
    /// so a late tick runs nothing</summary>
    private sealed class Alarm : IDisposable
    {
        private DispatcherClock _clock; private DispatcherQueueTimer _timer; private Action _run;
        /// <summary>the clock that tracks this alarm</summary>
        public Alarm(DispatcherClock clock) => _clock = clock;

        /// <summary>register, then arm; a timer that refuses leaves the alarm disarmed
        /// and the exception escaping to the caller</summary>
        internal void Start(DispatcherQueueTimer timer, TimeSpan after, Action run)
        {
            // The timer is stored before registering so the catch below can find it in Dispose,
            // stop it and unregister the alarm again.
            _timer = timer;
            _run = run;
            _clock._armed.Add(this);
            try { timer.Interval = after; timer.IsRepeating = false; timer.Tick += Tick; timer.Start(); }
            catch { Dispose(); throw; }
        }

        private void Tick(DispatcherQueueTimer sender, object args)
        {
            // Capture the action first because Dispose clears it.
            var fire = _run;
            // Unregister before running, so an action that schedules again sees this alarm already
            // gone.
            Dispose();
            if (!AppShutdown.Stopping)
                fire?.Invoke();
        }

        public void Dispose()
        {
            var timer = _timer;
            // A second Dispose, or one on an alarm that was never started, returns here.
            if (timer is null)
                return;
            _timer = null;
            _run = null;
            _clock._armed.Remove(this);
            // detach so a late tick finds nothing and stop so an unfired one is gone;
            // the timer stops even when the detach raises
            try { timer.Tick -= Tick; }
            finally { timer.Stop(); }
        }
    }
}

/// <summary>
/// The screen a launch sits on while <see cref="Taltedex.Core.Offline.LaunchGate"/> connects:
/// the application icon, a spinner, a status caption and the retry actions.
/// <see cref="Render"/> paints the gate's view.
/// </summary>
public sealed class LaunchView : UserControl
{
    private readonly ProgressRing _spinner
        ;
    private readonly TextBlock _caption
        ;
    private readonly StackPanel _actions
        ;
    private readonly Button _different;
    private string _spoken;

    /// <summary>build the launch screen with its retry and change-gateway actions</summary>
    public LaunchView(Action tryAgain, Action differentGateway)
    {
        // Starts empty, so the first non-empty caption is always announced.
        _spoken = "";
        var name = GuideKit.AppIcon(96);
        AutomationProperties.SetName(name, "IxdaZo");

        // Hidden with Opacity rather than Visibility so it keeps its space and the caption does
        // not jump when it appears.
        _spinner = new ProgressRing { Width = 24, Height = 24, IsActive = false, Opacity = 0 };
        _caption = new TextBlock { TextAlignment = TextAlignment.Center, TextWrapping = TextWrapping.Wrap, MaxWidth = 360,
            Foreground = GuideKit.Brush("TextFillColorSecondaryBrush"), MinHeight = 40 };

        var retry = GuideKit.Action("Try Again", tryAgain, true);
        _different = GuideKit.Action("Change Address or Sign In", differentGateway);
        _actions = new StackPanel { Spacing = 12, Width = 300, Visibility = Visibility.Collapsed, Children = { retry, _different } };

        var stack = new StackPanel { Spacing = 18, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
        foreach (var child in new UIElement[] { name, _spinner, _caption, _actions })
            stack.Children.Add(child);
        Content = new Grid { Children = { stack } };
    }

    public bool OffersDifferentGateway
    {
        set => _different.Visibility = value ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>Paint the gate's view and announce a caption that changed.</summary>
    public void Render(Taltedex.Core.Offline.LaunchGate.View view)
    {
        _spinner.IsActive = view.Spinner;
        _spinner.Opacity = view.Spinner ? 1 : 0;
        // The Connected phase shows no caption, whatever Status holds.
        var words = view.Phase == Taltedex.Core.Offline.LaunchGate.Phase.Leaving ? "" : view.Status;
        _caption.Text = words;
        _actions.Visibility = view.Actions ? Visibility.Visible : Visibility.Collapsed;
        Opacity = view.Phase == Taltedex.Core.Offline.LaunchGate.Phase.Shown ? 1 : 0;
        // Only a caption that is non-empty and different from the last one announced is spoken. An
        // empty caption leaves _spoken as it was, so the same caption returning after Connected is
        // not spoken again.
        if (words.Length > 0 && words != _spoken)
        {
            _spoken = words;
            FrameworkElementAutomationPeer.FromElement(_caption)?
                .RaiseNotificationEvent(AutomationNotificationKind.Other,
                    AutomationNotificationProcessing.MostRecent,
                    words,
                    "launch");
        }
    }
}
