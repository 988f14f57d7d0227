using System;
using System.Collections.Generic;
using Taltedex.Core.Gateways;
using Taltedex.Core.Net;
using Taltedex.Core.Offline;
using Taltedex.Core.Onboarding;
using IxdaZo.Services;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Media.Animation;

namespace IxdaZo.Features.Onboarding;

/// <summary>
/// First sign-in, and later Add Gateway. Navigation and Back are delegated to
/// Taltedex.Core.Onboarding.OnboardingStack, the screens build from GuideScreens, and this view
/// owns the frame and bar, the sign-in form (SignInForm) and chrome behaviours such as blocking
/// Cancel mid-verify.
/// </summary>
public sealed class OnboardingView : UserControl
{
    /// <summary>
    /// What the shell knows when it asks for onboarding.
    /// </summary>
    public sealed record Options
    {
        /// <summary>
        /// SheetTitle sets the mode: when it is non-null the view runs as a sheet, with Cancel
        /// shown and no welcome host, and when it is null it runs in the first-run window. The
        /// exact value "Add Gateway" also changes the form heading.
        /// </summary>
        public string? SheetTitle { get; init; }
        /// <summary>
        /// Handed to OnboardingStack as the step it starts on.
        /// </summary>
        public OnboardingGate.Entry Entry { get; init; } = OnboardingGate.Entry.Welcome;
        public string Address { get; init; } = "";
        public string Username { get; init; } = "";
        public string? Notice { get; init; }
        /// <summary>Other signed-in gateways that could be switched to: (key, display name).</summary>
        public IReadOnlyList<(string Key, string Name)> OtherGateways { get; init; }
            = Array.Empty<(string Key, string Name)>();
    }

    readonly Options _options;
    readonly OnboardingStack _stack;
    readonly SignInForm _form;
    readonly GuideContext _context;

    readonly Button _back, _cancel;
    readonly DropDownButton _others;
    readonly TextBlock _eyebrow;
    readonly Grid _bar;
    readonly ContentControl _host;
    /// <summary>A locked surface (the reconnect screen) covers the frame and blocks navigation and Cancel.</summary>
    bool _locked;

    /// <summary>
    /// Forwarded unchanged from SignInForm.SignedIn, and this view does not close itself when it
    /// fires.
    /// </summary>
    public event Action<GatewaySession, SignInOutcome>? SignedIn;
    /// <summary>
    /// Raised only from the Cancel button, and only when the view is neither busy nor locked.
    /// </summary>
    public event Action? Cancelled;

    /// <summary>
    /// Raised when the user picks another signed-in gateway to switch to instead.
    /// </summary>
    public event Action<string /* key */>? SwitchTo;

    public bool IsSheet => _options.SheetTitle != null;
    /// <summary>
    /// Mirrors the stack's Busy flag, which the form's BusyChanged handler sets.
    /// </summary>
    public bool IsBusy => _stack.Busy;
    public OnboardingStep Current => _stack.Current;

    public OnboardingView(Options options)
    {
        _options = options;
        _stack = new OnboardingStack(root: !IsSheet, entry: options.Entry);
        // Screens built by GuideScreens navigate through this view's Go, and Fill routes through
        // ShowForm so that its busy and locked checks still apply.
        _context = new GuideContext
        {
            Go = Go,
            Fill = a => ShowForm(a),
            Centred = !IsSheet,
        };
        _form = new SignInForm(options.Address, options.Username, options.Notice)
        {
            Heading = options.SheetTitle == "Add Gateway" ? "Add another Taltedex." : "Sign in to Taltedex.",
            OnHelp = () => Go(_stack.HelpStep),
        };
        // Busy state flows from the form into the stack, and ApplyBar then disables Back and
        // Cancel. This is what blocks Cancel while a sign-in is being verified.
        _form.BusyChanged += busy => { _stack.Busy = busy; ApplyBar(); };
        _form.SignedIn += (s, outcome) => SignedIn?.Invoke(s, outcome);

        _back = new Button { Content = new FontIcon { Glyph = "\uE72B", FontSize = 14 }, Style = GuideKit.Style("QuietButtonStyle") };
        AutomationProperties.SetName(_back, "Back");
        ToolTipService.SetToolTip(_back, "Back");
        _back.Click += (_, _) => Back();

        _eyebrow = new TextBlock
        {
            VerticalAlignment = VerticalAlignment.Center,
            Style = GuideKit.Style("CaptionTextBlockStyle"),
            Foreground = GuideKit.Brush("TextFillColorSecondaryBrush"),
        };
        _cancel = new Button { Content = "Cancel", Visibility = IsSheet ? Visibility.Visible : Visibility.Collapsed };
        // A click is ignored, not refused with a disabled button, when the view is locked.
        // ApplyBar also hides the button in that case.
        _cancel.Click += (_, _) => { if (!_stack.Busy && !_locked) Cancelled?.Invoke(); };
        _others = new DropDownButton { Content = "Gateways", Visibility = Visibility.Collapsed };
        // The flyout is built once. With no other gateways the dropdown has no flyout and stays
        // collapsed, and ApplyBar later shows it only on the Connect step.
        if (options.OtherGateways.Count > 0)
        {
            var flyout = new MenuFlyout { Placement = FlyoutPlacementMode.BottomEdgeAlignedRight };
            foreach (var (key, name) in options.OtherGateways)
            {
                var item = new MenuFlyoutItem { Text = OfflineCopy.SwitchTo(name), Icon = new FontIcon { Glyph = "\uE8AB" } };
                // Each item captures its own key. A pick is ignored while busy, and the dropdown
                // is hidden while locked.
                item.Click += (_, _) => { if (!_stack.Busy) SwitchTo?.Invoke(key); };
                flyout.Items.Add(item);
            }
            _others.Flyout = flyout;
            _others.Visibility = Visibility.Visible;
        }

        // Columns run back, eyebrow (stretching to fill), gateways, cancel. _back stays in the
        // default column 0. ApplyBar restores MinHeight 44 after a welcome style is removed.
        _bar = new Grid
        {
            Padding = new Thickness(12, 8, 12, 4),
            ColumnSpacing = 8,
            MinHeight = 44,
            ColumnDefinitions =
            {
                new ColumnDefinition { Width = GridLength.Auto },
                new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) },
                new ColumnDefinition { Width = GridLength.Auto },
                new ColumnDefinition { Width = GridLength.Auto },
            },
            Children = { _back, _eyebrow, _others, _cancel },
        };
        Grid.SetColumn(_eyebrow, 1);
        Grid.SetColumn(_others, 2);
        Grid.SetColumn(_cancel, 3);
        _host = new ContentControl
        {
            IsTabStop = false,
            HorizontalContentAlignment = HorizontalAlignment.Stretch,
            VerticalContentAlignment = VerticalAlignment.Stretch,
            ContentTransitions = new TransitionCollection { new ContentThemeTransition() },
        };

        // The bar sits in an auto row above the body, which takes the remaining height.
        var sheet = new Grid
        {
            RowDefinitions =
            {
                new RowDefinition { Height = GridLength.Auto },
                new RowDefinition { Height = new GridLength(1, GridUnitType.Star) },
            },
            Children = { _bar },
        };
        sheet.Children.Add(_host);
        // The body goes in the star row, and the bar keeps the default row 0.
        Grid.SetRow(_host, 1);
        // In the first-run window the content is wrapped in a welcome host; a sheet keeps its chrome.
        Content = IsSheet ? sheet : (_rootRoom = new WelcomeScaleHost(sheet));
        // The entry step is rendered before first display, so the host and the bar already match
        // the stack.
        Render();
    }

    public void Go(OnboardingStep step)
    {
        // The lock takes precedence over the stack. When the stack refuses the step, nothing is
        // logged or redrawn.
        if (_locked || !_stack.Go(step, out var forward)) return;
        AppLog.Note("onboard", $"onboarding step reached: {step}");
        // The form is told it was left only on a forward move, not when the stack moves backward.
        if (forward) _form.LeftForGuide();
        Render();
    }

    public void Back()
    {
        // Back does nothing while locked, or when the stack reports it cannot go back.
        if (_locked || !_stack.Back()) return;
        Render();
    }

    /// <summary>Show the sign-in form with an address filled, going there first. Refused while busy.</summary>
    public bool ShowForm(string address)
    {
        if (_stack.Busy || _locked) return false;
        // The view moves to Connect first so that Render places the form in the host, and the
        // address is filled afterwards.
        Go(OnboardingStep.Connect);
        _form.Fill(address);
        return true;
    }

    /// <summary>
    /// Replace the current screen with <paramref name="screen"/> and lock navigation and Cancel.
    /// </summary>
    public void PushLocked(FrameworkElement screen)
    {
        // The stack itself is left unchanged. Go, Back, ShowForm and Cancel all check _locked, and
        // nothing in this class clears it again.
        _locked = true;
        _host.Content = screen;
        // Hides Back, Cancel and the gateways dropdown, and blanks the eyebrow.
        ApplyBar();
    }

    /// <summary>
    /// Set in the constructor only in first-run mode; in a sheet it stays null, so the ShowWelcome
    /// call in ApplyBar is skipped.
    /// </summary>
    readonly WelcomeScaleHost? _rootRoom;

    void Render()
    {
        var current = _stack.Current;
        // Connect reuses the single form instance, so typed entries survive navigation. Every
        // other step is built anew by GuideScreens.Build on each render.
        _host.Content = current == OnboardingStep.Connect ? (UIElement)_form : GuideScreens.Build(current, _context);
        ApplyBar();
    }

    void ApplyBar()
    {
        // Non-null only in first-run mode, while unlocked, when the host currently shows a
        // WelcomeScreen.
        var welcome = !IsSheet && !_locked ? _host.Content as WelcomeScreen : null;
        _rootRoom?.ShowWelcome(welcome != null);
        _eyebrow.Visibility = welcome == null ? Visibility.Visible : Visibility.Collapsed;
        if (welcome != null)
        {
            // The welcome screen supplies the bar's style, so the fixed 44 minimum height is
            // cleared to let that style govern it.
            _bar.ClearValue(FrameworkElement.MinHeightProperty);
            _bar.Style = welcome.GuideBarStyle;
        }
        else if (_bar.ReadLocalValue(FrameworkElement.StyleProperty) is Style)
        {
            // This runs only when a local style was set earlier, on leaving a welcome screen. It
            // then restores the default bar; otherwise the constructor values stand.
            _bar.ClearValue(FrameworkElement.StyleProperty);
            _bar.MinHeight = 44;
        }
        // Back is hidden when locked or when there is nowhere to go back to. While busy it stays
        // visible but disabled.
        _back.Visibility = !_locked && _stack.CanGoBack ? Visibility.Visible : Visibility.Collapsed;
        _back.IsEnabled = !_stack.Busy;
        _cancel.IsEnabled = !_stack.Busy;
        _cancel.Visibility = IsSheet && !_locked ? Visibility.Visible : Visibility.Collapsed;
        // The switcher appears only on the Connect step, when other gateways exist and the view is
        // not locked.
        _others.Visibility = !_locked && _options.OtherGateways.Count > 0 && _stack.Current == OnboardingStep.Connect
            ? Visibility.Visible : Visibility.Collapsed;
        // The eyebrow is empty while locked, because the locked screen replaces the step it would
        // describe.
        _eyebrow.Text = _locked ? "" : OnboardingStack.Eyebrow(_stack.Current);
    }
}
