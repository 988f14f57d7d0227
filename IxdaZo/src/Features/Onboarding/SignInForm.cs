using Taltedex.Core.Auth;
using Taltedex.Core.Gateways;
using Taltedex.Core.Net;
using Taltedex.Core.Onboarding;
using IxdaZo.Services;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Automation.Peers;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Windows.ApplicationModel.DataTransfer;
using Windows.System;
using DispatcherQueue = Microsoft.UI.Dispatching.DispatcherQueue;

namespace IxdaZo.Features.Onboarding;

/// <summary>
/// Sign-in that opens on one field and shows the ways in once the address
/// has been checked.
/// </summary>
public sealed class SignInForm : UserControl
{
    private readonly DispatcherQueue _ui;
    /// <summary>The window's life: cancelled when it closes or signs out, so
    /// nothing started here outlives what asked for it.</summary>
    private readonly CancellationToken _windowStop;
    private readonly TextBlock _heading;
    private readonly TextBlock _subtitle;
    private readonly TextBlock _footnote;
    private readonly TextBox _address;
    private readonly TextBox _username;
    private readonly TextBox _name;
    private readonly PasswordBox _password;
    private readonly ProgressRing _checkingRing;
    private readonly Button _paste;
    private readonly Button _continue;
    private readonly Button _quavavan;
    private readonly Button _signIn;
    private readonly HyperlinkButton _cancelQuavavan;
    private readonly HyperlinkButton _help;
    private readonly StackPanel _note, _notice, _error;
    private readonly StackPanel _options, _quavavanWay, _passwordWay, _orLine;
    private readonly StackPanel _nameField, _nameUnderAddress;
    private readonly TextBlock _noteText, _noticeText, _errorText;
    /// <summary>Debounce for the probe that fills the form in: one question
    /// when you stop typing, not one per keystroke.</summary>
    private CancellationTokenSource? _debounce;

    /// <summary>The address decided for, so we don't ask the same one twice
    /// just because focus left for the guide and came back.</summary>
    private string _asked = "";

    /// <summary>True only while the probe still owes this form its ways. A
    /// field can't be filled with the answer to somebody else's question.</summary>
    private bool _checking;
    private CancellationTokenSource? _quavavanCancel;

    /// <summary>The ways this gateway offers, null until the probe has been asked.</summary>
    public SignInWays? Ways { get; private set; }

    /// <summary>
    /// True while a way is talking to the gateway, for the card to lock the
    /// outer panel until it answers.
    /// </summary>
    public bool IsBusy { get; private set; }

    public event Action<bool>? BusyChanged;
    public event Action<GatewaySession, SignInOutcome>? SignedIn;

    public string Heading
    {
        get => _heading.Text;
        // A null heading falls back to the default. Any other heading changes the subtitle while
        // no ways are known.
        set { _heading.Text = value ?? "IxdaZo"; UpdateSubtitle(); }
    }

    /// <summary>
    /// What "Need help connecting?" does; the link shows only while this is set.
    /// </summary>
    public Action? OnHelp
    {
        get => _onHelp;
        // The link shows only while a handler is set.
        set { _onHelp = value; _help.Visibility = value == null ? Visibility.Collapsed : Visibility.Visible; }
    }
    private Action? _onHelp;

    public SignInForm(string address = "", string username = "", string? notice = null)
    {
        _ui = DispatcherQueue.GetForCurrentThread();
        // Without a window this is the default token, which never cancels.
        _windowStop = App.Window?.Lifetime.StopToken ?? default;

        _heading = new TextBlock { Text = "IxdaZo", TextAlignment = TextAlignment.Center, TextWrapping = TextWrapping.Wrap, Style = GuideKit.Style("TitleLargeTextBlockStyle") };
        AutomationProperties.SetHeadingLevel(_heading, AutomationHeadingLevel.Level1);
        _subtitle = new TextBlock { TextAlignment = TextAlignment.Center, TextWrapping = TextWrapping.Wrap, MaxWidth = 360, Foreground = GuideKit.Brush("TextFillColorSecondaryBrush") };

        StackPanel header = new()
        {
            Spacing = 10, HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(0, 0, 0, 12),
            Children = { GuideKit.AppIcon(72), _heading, _subtitle },
        };

        _address = new TextBox { PlaceholderText = "my-mac.tail1234.ts.net", IsSpellCheckEnabled = false, Text = address };
        _address.InputScope = new InputScope { Names = { new InputScopeName(InputScopeNameValue.Url) } };
        AutomationProperties.SetName(_address, "Taltedex address");

        _checkingRing = new ProgressRing { Width = 18, Height = 18, IsActive = false, Visibility = Visibility.Collapsed };
        AutomationProperties.SetName(_checkingRing, "Checking the address");

        _paste = new Button { Content = "Paste", Padding = new Thickness(10, 4, 10, 4) };
        _paste.Click += async (_, _) => await PasteAsync();
        Grid addressRow = new() { ColumnSpacing = 8 };
        addressRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        addressRow.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        addressRow.Children.Add(_address);
        Grid statusSlot = new() { VerticalAlignment = VerticalAlignment.Center, Children = { _checkingRing, _paste } };
        Grid.SetColumn(statusSlot, 1);
        addressRow.Children.Add(statusSlot);

        var addressField = Field("Taltedex address", addressRow);
        _address.TextChanged += (_, _) => AddressChanged();
        _address.LostFocus += (_, _) => Ask();
        _address.KeyDown += Address_KeyDown;

        (_note, _noteText) = Line("\uE7BA", "SystemFillColorCautionBrush", "TextFillColorPrimaryBrush");
        (_notice, _noticeText) = Line("\uE946", "TextFillColorSecondaryBrush", "TextFillColorSecondaryBrush");
        (_error, _errorText) = Line("\uEA39", "SystemFillColorCriticalBrush", "SystemFillColorCriticalBrush");
        // Selectable so the error can be copied.
        _errorText.IsTextSelectionEnabled = true;

        // Continue starts enabled only when an address came in prefilled.
        _continue = new Button { Content = "Continue", Style = GuideKit.Style("AccentButtonStyle"), HorizontalAlignment = HorizontalAlignment.Stretch, MinHeight = 34, IsEnabled = address.Trim().Length > 0 };
        _continue.Click += (_, _) => Ask();

        _name = new TextBox { PlaceholderText = "Optional, like Home Mac", MaxLength = 60 };
        _name.KeyDown += (_, e) => { if (e.Key == VirtualKey.Enter) { e.Handled = true; SubmitFromName(); } };
        _nameField = Field("Name for this Taltedex", _name);
        _nameUnderAddress = new StackPanel();

        _quavavan = new Button { Style = GuideKit.Style("AccentButtonStyle"), HorizontalAlignment = HorizontalAlignment.Stretch, MinHeight = 34 };
        _quavavan.Click += (_, _) => SignInWithQuavavan();
        _cancelQuavavan = new HyperlinkButton { Content = "Cancel", HorizontalAlignment = HorizontalAlignment.Center, Visibility = Visibility.Collapsed };
        // Acts only on the newest attempt's source.
        _cancelQuavavan.Click += (_, _) => _quavavanCancel?.Cancel();
        _quavavanWay = new StackPanel { Spacing = 6, Children = { _quavavan, _cancelQuavavan } };
        _orLine = OrLine();

        _username = new TextBox { IsSpellCheckEnabled = false, Text = username };
        _username.KeyDown += (_, e) => { if (e.Key == VirtualKey.Enter) { e.Handled = true; _password.Focus(FocusState.Keyboard); } };
        _password = new PasswordBox();
        // Any edit takes the error border off the password.
        _password.PasswordChanged += (_, _) => _password.BorderBrush = null;
        _password.KeyDown += (_, e) => { if (e.Key == VirtualKey.Enter) { e.Handled = true; SignInWithPassword(); } };
        _signIn = new Button { HorizontalAlignment = HorizontalAlignment.Stretch, MinHeight = 34 };
        _signIn.Click += (_, _) => SignInWithPassword();
        _passwordWay = new StackPanel { Spacing = 12 };
        _passwordWay.Children.Add(Field("Username", _username));
        _passwordWay.Children.Add(Field("Password", _password));

        _options = new StackPanel { Spacing = 14, Visibility = Visibility.Collapsed, Children = { _nameUnderAddress, _quavavanWay, _orLine, _passwordWay } };

        _footnote = new TextBlock { FontSize = 12, TextWrapping = TextWrapping.Wrap, Foreground = GuideKit.Brush("TextFillColorSecondaryBrush"), Visibility = Visibility.Collapsed };

        _help = new HyperlinkButton { Content = "Need help connecting?", HorizontalAlignment = HorizontalAlignment.Center, Visibility = Visibility.Collapsed };
        _help.Click += (_, _) => OnHelp?.Invoke();

        StackPanel panel = new()
        {
            Spacing = 14, MaxWidth = 440, Padding = new Thickness(24, 12, 24, 32),
            Children = { header, addressField, _note, _continue, _options, _notice, _error, _footnote, _help },
        };

        Content = new ScrollViewer
        {
            HorizontalScrollMode = ScrollMode.Disabled,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            Content = new Grid { VerticalAlignment = VerticalAlignment.Center, Children = { panel } },
        };

        if (notice != null) Show(_notice, _noticeText, notice);
        // With no ways yet, this shows Continue and hides the options and the footnote.
        ApplyWays();

        Loaded += (_, _) =>
        {
            // Loaded can still fire after the window has been told to stop.
            if (_windowStop.IsCancellationRequested) return;
            if (Ways == null) _address.Focus(FocusState.Programmatic);
            // A prefilled address is decided for as soon as the form shows.
            if (_address.Text.Trim().Length > 0) Ask();
        };
    }

    private static StackPanel Field(string label, UIElement control) => new()
    {
        Spacing = 6,
        Children =
        {
            new TextBlock { Text = label, FontSize = 12, FontWeight = FontWeights.Medium, Foreground = GuideKit.Brush("TextFillColorSecondaryBrush") },
            control,
        },
    };

    private static (StackPanel Panel, TextBlock Text) Line(string glyph, string iconBrush, string textBrush)
    {
        var text = new TextBlock { TextWrapping = TextWrapping.Wrap, Foreground = GuideKit.Brush(textBrush) };
        Grid grid = new() { ColumnSpacing = 8 };
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.Children.Add(new FontIcon { Glyph = glyph, FontSize = 14, Foreground = GuideKit.Brush(iconBrush), VerticalAlignment = VerticalAlignment.Top, Margin = new Thickness(0, 2, 0, 0) });
        Grid.SetColumn(text, 1);
        grid.Children.Add(text);
        return (new StackPanel { Visibility = Visibility.Collapsed, Children = { grid } }, text);
    }

    private static StackPanel OrLine()
    {
        Grid grid = new() { ColumnSpacing = 10 };
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        var left = new Border { Height = 1, Background = GuideKit.Brush("DividerStrokeColorDefaultBrush"), VerticalAlignment = VerticalAlignment.Center };
        var label = new TextBlock { Text = "or with a password", FontSize = 12, Foreground = GuideKit.Brush("TextFillColorSecondaryBrush") };
        var right = new Border { Height = 1, Background = GuideKit.Brush("DividerStrokeColorDefaultBrush"), VerticalAlignment = VerticalAlignment.Center };
        Grid.SetColumn(label, 1);
        Grid.SetColumn(right, 2);
        grid.Children.Add(left);
        grid.Children.Add(label);
        grid.Children.Add(right);
        // The rule is decorative, so it is kept out of the screen reader's view.
        AutomationProperties.SetAccessibilityView(grid, AccessibilityView.Raw);
        return new StackPanel { Children = { grid } };
    }

    /// <summary>
    /// Show or clear one notice. The card sizes this form when it appears,
    /// so a line from another page (the rotated token) must go in now or
    /// it's missing until the next rebuild.
    /// </summary>
    private static void Show(StackPanel line, TextBlock text, string? words)
    {
        text.Text = words ?? "";
        // Null and empty both hide the line.
        line.Visibility = string.IsNullOrEmpty(words) ? Visibility.Collapsed : Visibility.Visible;
    }

    /// <summary>
    /// Put an address in the form and decide for it, the way typing then
    /// leaving the field would. The guide calls this with what the tester
    /// typed there.
    /// </summary>
    public void Fill(string address)
    {
        if (IsBusy || _windowStop.IsCancellationRequested) return;
        // A password typed for one address is never carried over to a different one.
        if (address.Trim() != _address.Text.Trim()) _password.Password = "";
        _address.Text = address;
        Ask();
    }

    /// <summary>
    /// Leaving for the guide drops the password the same way.
    /// </summary>
    public void LeftForGuide() => _password.Password = "";

    /// <summary>
    /// Put the copied address in the form and decide for it, the way
    /// <see cref="Fill"/> does.
    /// </summary>
    private async Task PasteAsync()
    {
        try
        {
            var data = Clipboard.GetContent();
            // Clipboard content that isn't text is ignored.
            if (!data.Contains(StandardDataFormats.Text)) return;
            var text = await data.GetTextAsync();
            // Goes through Fill, which does nothing while a sign-in is running.
            Fill(SignInAddress.Pasted(text));
        }
        catch (Exception error)
        {
            // A clipboard failure is only logged; the form stays as it was.
            AppLog.Error("paste", error);
        }
    }

    // ---------------- Events ----------------

    private void AddressChanged()
    {
        if (_windowStop.IsCancellationRequested) return;
        _address.BorderBrush = null;
        _debounce?.Cancel();
        string text = _address.Text.Trim();
        // Paste only offers itself on an empty field with no probe running.
        _paste.Visibility = (text.Length == 0 && !_checking) ? Visibility.Visible : Visibility.Collapsed;
        _continue.IsEnabled = text.Length > 0 && !_checking && !IsBusy;

        if (text.Length == 0)
        {
            // A cleared field is asked again when the tester types in
            // something else, since "Continue" has nothing to do until then.
            _asked = "";
            // Forgetting the ways brings Continue back and hides the sign-in options.
            Ways = null;
            SetChecking(false);
            Show(_note, _noteText, null);
            ApplyWays();
            return;
        }

        // A pasted `/connect` line is data for this form, not an address:
        // fill the fields from it before anything else looks at the text.
        if (SignInAddress.FromConnectLink(text) is string typed)
        {
            // Setting Text raises TextChanged again, which re-enters here with the plain address.
            // This pass stops so it doesn't debounce the link text.
            _address.Text = typed;
            return;
        }

        // Each keystroke gets a fresh source; the one before it was cancelled above, so only the
        // last 600 ms wait survives.
        var source = _debounce = new();
        _ = Task.Delay(600, source.Token).ContinueWith(_ =>
        {
            // The continuation runs on the thread pool, so Ask, which touches controls, is queued
            // back onto the UI thread. A cancelled delay, meaning another keystroke came, asks
            // nothing.
            if (!_.IsCanceled && !_windowStop.IsCancellationRequested) _ui.TryEnqueue(Ask);
        }, TaskScheduler.Default);
    }

    /// <summary>
    /// Return has to mean something on the screen as it looks: Go means
    /// Go. With the password ways on offer it charges ahead with what's
    /// there, so a missing username shows as a focused empty field
    /// instead of a tap that rode past it.
    /// </summary>
    private void Address_KeyDown(object sender, KeyRoutedEventArgs e)
    {
        if (e.Key != VirtualKey.Enter) return;
        e.Handled = true;
        // With only Quavavan on offer, Enter signs in at once. Otherwise Ask, which does nothing for
        // an address already asked, then focus the first empty password field.
        if (Ways == SignInWays.Quavavan && WaysAreCurrent) { SignInWithQuavavan(); return; }
        Ask();
        if (Ways is { } ways && ways.ShowsPassword() && WaysAreCurrent)
            (_username.Text.Length == 0 ? (UIElement)_username : _password).Focus(FocusState.Keyboard);
    }

    /// <summary>
    /// Ways only count for the exact text now in the field, and not while a probe for it is still
    /// out.
    /// </summary>
    private bool WaysAreCurrent => Ways != null && !_checking && _asked == _address.Text.Trim();

    private void SetChecking(bool on)
    {
        _checking = on;
        _checkingRing.IsActive = on;
        _checkingRing.Visibility = on ? Visibility.Visible : Visibility.Collapsed;
        _paste.Visibility = (!on && _address.Text.Trim().Length == 0) ? Visibility.Visible : Visibility.Collapsed;
        _continue.Content = on ? "Checking…" : "Continue";
        _continue.IsEnabled = !on && !IsBusy && _address.Text.Trim().Length > 0;
    }

    public async void Ask()
    {
        if (_windowStop.IsCancellationRequested) return;
        _debounce?.Cancel();
        string text = _address.Text.Trim();
        // Decide for an address once. It's what "Continue" is for, so
        // tabbing through the fields doesn't re-ask the gateway.
        if (text.Length == 0 || text == _asked) return;
        // Recorded before the await, so a second Ask for the same text while the probe runs
        // returns early. A newer Ask overwrites it, which makes this one's answer drop below.
        _asked = text;

        // "my box" is not an address, and the probe must not pretend it
        // is: it'd fail, and the card would say "We can't reach my box"
        // for a box the tester never entered. Ask for the address first.
        if (!SignInAddress.LooksLikeAddress(text))
        {
            // Text that isn't an address gets both ways offered and no probe.
            Ways = SignInWays.Both;
            SetChecking(false);
            Show(_note, _noteText, null);
            ApplyWays();
            return;
        }

        SetChecking(true);
        SignIn.Probe probe;
        // A cancel is only swallowed when the window is stopping. A gateway error still settles
        // the ways, from an Unknown probe.
        try { probe = await AppState.SignIn.ProbeAsync(GatewayAddress.FromTyped(text), _windowStop); }
        catch (OperationCanceledException) when (_windowStop.IsCancellationRequested) { return; }
        catch (GatewayException) { probe = SignIn.Probe.Unknown; }
        // A newer ask, or the form leaving the screen, decides instead of this one.
        if (_windowStop.IsCancellationRequested || _asked != text) return;
        // The answer is for the address it was asked about, and only for
        // as long as the field still holds it: sign-in fills this same
        // connection's name, and one still being guessed under a different
        // address would sign that name to the wrong box.
        if (_address.Text.Trim() != text) { _asked = ""; return; }

        SetChecking(false);
        Ways = SignInWaysExtensions.From(probe);
        Show(_note, _noteText, SignInCopy.ProbeNote(probe));
        AppLog.Note("signin", $"address probe settled: known={probe.Known} answered={probe.Answered}");
        ApplyWays();
        // Not focused: deciding for an address is what "Continue" is for.
        // Moving the cursor on its own would swallow what the tester types next.
    }

    // ---------------- Layout ----------------

    private void UpdateSubtitle() => _subtitle.Text = Ways == null && _heading.Text != "IxdaZo"
        ? "Paste or type the address of your Taltedex, then sign in."
        : Taltedex.Core.Onboarding.SignInCopy.Subtitle(Ways);

    private void ApplyWays()
    {
        UpdateSubtitle();
        _continue.Visibility = Ways == null ? Visibility.Visible : Visibility.Collapsed;
        _options.Visibility = Ways == null ? Visibility.Collapsed : Visibility.Visible;
        _footnote.Visibility = Ways == null ? Visibility.Collapsed : Visibility.Visible;

        if (Ways is not { } way) return;
        _footnote.Text = SignInCopy.Footnote(way);
        _quavavanWay.Visibility = way.ShowsQuavavan() ? Visibility.Visible : Visibility.Collapsed;
        _orLine.Visibility = way == SignInWays.Both ? Visibility.Visible : Visibility.Collapsed;
        _passwordWay.Visibility = way.ShowsPassword() ? Visibility.Visible : Visibility.Collapsed;

        // The name for this connection goes where there's one to fill in:
        // under the address when there's nothing else to do ("my box" face),
        // in the password way when there's a password ("our team's server"
        // face). Moving the field preserves what was typed in it, so the
        // probe's answer doesn't wipe it out.
        _nameUnderAddress.Children.Clear();
        // An element can have only one parent in WinUI, so both fields are taken out of wherever
        // they were before one is added back. _signIn is re-added last, which keeps it under the
        // name.
        _passwordWay.Children.Remove(_nameField);
        _passwordWay.Children.Remove(_signIn);
        // With only Quavavan on offer there is no sign-in button, so the name sits under the address.
        if (way == SignInWays.Quavavan) _nameUnderAddress.Children.Add(_nameField);
        else
        {
            _passwordWay.Children.Add(_nameField);
            _passwordWay.Children.Add(_signIn);
        }
        _signIn.Style = way == SignInWays.Password ? GuideKit.Style("AccentButtonStyle") : GuideKit.Style("DefaultButtonStyle");

        // Also repaints the button contents and the Continue rule for the new layout.
        ApplyBusy(null);
    }

    private enum Way { Quavavan, Password }

    private void ApplyBusy(Way? busy)
    {
        IsBusy = busy != null;
        BusyChanged?.Invoke(IsBusy);
        _address.IsEnabled = _username.IsEnabled = _password.IsEnabled = _name.IsEnabled = !IsBusy;
        _quavavan.IsEnabled = _signIn.IsEnabled = _help.IsEnabled = !IsBusy;
        // Same rule as in AddressChanged and SetChecking: there must be text, no probe running and
        // no sign-in running.
        _continue.IsEnabled = !IsBusy && !_checking && _address.Text.Trim().Length > 0;
        _quavavan.Content = Busy(busy == Way.Quavavan, "Sign in with Quavavan");
        _signIn.Content = Busy(busy == Way.Password, "Sign In");
        _cancelQuavavan.Visibility = busy == Way.Quavavan ? Visibility.Visible : Visibility.Collapsed;
    }

    private static object Busy(bool on, string idle) => on
        ? new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, Children = { new ProgressRing { Width = 16, Height = 16, IsActive = true }, new TextBlock { Text = "Signing In…" } } }
        : idle;

    // ---------------- Actions ----------------

    /// <summary>
    /// Enter in the username box just moves on to the password. Enter in
    /// the name box signs in the way that's on offer.
    /// </summary>
    private void SubmitFromName()
    {
        if (Ways is not { } way) return;
        if (way == SignInWays.Quavavan) SignInWithQuavavan(); else SignInWithPassword();
    }

    private void ClearProblems()
    {
        Show(_error, _errorText, null);
        Show(_notice, _noticeText, null);
        _address.BorderBrush = null;
        _password.BorderBrush = null;
    }

    public void SignInWithQuavavan()
    {
        if (IsBusy || _windowStop.IsCancellationRequested) return;
        ClearProblems();

        string text = _address.Text.Trim();
        if (text.Length == 0)
        {
            Fail(SignInCopy.EnterAddressThen("Sign in with Quavavan"), markAddress: true, markPassword: false);
            return;
        }

        // Linked to the window's token, so closing the window cancels the browser sign-in as well.
        // The Cancel link only cancels this attempt.
        _quavavanCancel = CancellationTokenSource.CreateLinkedTokenSource(_windowStop);
        var ct = _quavavanCancel.Token;
        Run(Way.Quavavan, async () =>
        {
            GatewayAddress address = GatewayAddress.FromTyped(text);
            var session = await AppState.SignIn.QuavavanAsync(address,
                async url =>
                {
                    // A cancel that lands before the browser opens stops it from opening.
                    ct.ThrowIfCancellationRequested();
                    // LaunchUriAsync returns false when nothing was launched. Throwing turns that
                    // into an error shown on the form.
                    if (!await Windows.System.Launcher.LaunchUriAsync(url)) throw new GatewayException("quavavan-failed", "Couldn't open your web browser.");
                },
                ct, name: _name.Text);
            // Brings the app back in front after the round trip through the browser.
            if (!_windowStop.IsCancellationRequested) App.Window?.BringToFront();
            return session;
        });
    }

    public void SignInWithPassword()
    {
        if (IsBusy || _windowStop.IsCancellationRequested) return;
        ClearProblems();

        string text = _address.Text.Trim(), user = _username.Text.Trim(), secret = _password.Password;
        if (text.Length == 0 || user.Length == 0 || secret.Length == 0)
        {
            // Only an empty address is marked; a missing username or password only gets the
            // message.
            Fail(Taltedex.Core.Onboarding.SignInCopy.Messages["missing-fields"], markAddress: text.Length == 0, markPassword: false);
            return;
        }
        Run(Way.Password, () => AppState.SignIn.PasswordAsync(GatewayAddress.FromTyped(text), user, secret, _windowStop, name: _name.Text));
    }

    /// <summary>
    /// Shared by both sign-in ways. The form never disposes a session it has handed to SignedIn, so
    /// the subscriber owns it from then on. Every other path ends with the session disposed and
    /// SignedIn raised with a null session.
    /// </summary>
    private async void Run(Way way, Func<Task<GatewaySession>> attempt)
    {
        // Paint the lock and the spinner before the call runs.
        ApplyBusy(way);
        // Cleared again in case the attempt starts without going through ClearProblems.
        _errorText.Text = "";
        _error.Visibility = Visibility.Collapsed;
        GatewaySession? session = null;
        try
        {
            session = await attempt();

            // Confirm the gateway's API/engine versions while still busy, so we
            // can tell whether this Taltedex speaks HQ's protocol before handing
            // the session to the host. Reject a poor API/engine before entering.
            var compatibility = await GatewayCompatibility.CappedAsync(ct => SignIn.CompatibilityAsync(session, ct), stop: _windowStop);
            // The try-block's return still runs the finally, so the form is unlocked before
            // control goes back.
            SignedIn?.Invoke(session, compatibility.Outdated is { } outdated ? new SignInOutcome(outdated) : SignInOutcome.Enter);
            return;
        }
        catch (GatewayException error)
        {
            // A poor API/engine or a gateway that turns this address away is the gateway's
            // fault, not the form's: the form keeps the address, name and username to read and
            // fix, and shows the remedy in plain words, never a raw SDK string.
            if (error.Code is GatewayErrors.Upgrade or GatewayErrors.Misconfigured)
                AppLog.Note("signin", $"the gateway can't keep a sign-in: {error.Code}");

            // Unreachable marks the address and AuthFailed marks the password. Any other code only
            // shows the message.
            Fail(Taltedex.Core.Onboarding.SignInCopy.Message(error), error.Code == GatewayErrors.Unreachable, error.Code == GatewayErrors.AuthFailed);
        }
        finally { ApplyBusy(null); }
        // Only reached after a GatewayException. A session the sign-in did return, before the
        // compatibility check failed, is dropped here; the form stays, unlocked by ApplyBusy.
        session?.Dispose();
    }

    private void Fail(string message, bool markAddress, bool markPassword)
    {
        Show(_error, _errorText, message);
        var problem = GuideKit.Brush("SystemFillColorCriticalBrush");
        // If both are marked, the password ends up with focus because it is focused last.
        if (markAddress) { _address.BorderBrush = problem; _address.Focus(FocusState.Programmatic); }
        if (markPassword) { _password.BorderBrush = problem; _password.Focus(FocusState.Programmatic); }
    }
}
