using Taltedex.Core.Browser;
using Microsoft.UI.Input;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Windows.System;
using Windows.UI.Core;

namespace IxdaZo.Features.Browser;

/// <summary>
/// The capture element behind the browser's keyboard sheet.
///
/// It is a <b>real</b> <see cref="TextBox"/> and <see cref="PasswordBox"/> — not a
/// fake accepting WinRT <c>CharacterReceived</c> — because only a genuine XAML text
/// control brings Windows' own <c>InputPaneService</c>, and with it the on-screen
/// keyboard. Those hosts are placed in the page, <b>anchored at its top-left corner</b>,
/// one pixel across and fully transparent. A <see cref="TextBox"/> almost never claims
/// focus programmatically, so the trusted tap drops a transparent Popup over the page
/// first, and the focus lands synchronously in the pointer-down — see
/// <c>WinBrowserView.RaiseKeyboard</c>.
///
/// The native text is <b>never</b> stored in the control: <c>BeforeTextChanging</c>
/// cancels every insert, which empties the keyboard's glyph look-ahead and the IME's
/// candidate window in the same stroke. The password control cannot be cleared that
/// way, so it is emptied again after every change.
/// </summary>
internal sealed class BrowserKeyField : Grid
{
    public Action<string>? OnText { get; set; }
    public Action<string>? OnKey { get; set; }
    public Action? OnCopyShortcut { get; set; }
    public Action? OnPasteShortcut { get; set; }
    public Action? OnSelectAllShortcut { get; set; }
    public Action<bool>? OnFocusChanged { get; set; }

    /// <summary>
    /// Asks the host to take focus away from the field; raised by <see cref="Lower"/>
    /// while the field holds focus.
    /// </summary>
    public Action? OnRequestFocusClear { get; set; }

    public bool IsFocused => focusedSlot is not null;
    public BrowserKeyboardSlot? FocusedSlot => focusedSlot;

    private readonly TextBox textBox;
    private readonly PasswordBox passwordBox;
    private BrowserKeyboardSlot activeSlot;
    private BrowserKeyboardSlot? focusedSlot;
    private char highSurrogate;

    public BrowserKeyField()
    {
        Width = 1;
        Height = 1;
        Opacity = 0;
        HorizontalAlignment = HorizontalAlignment.Left;
        VerticalAlignment = VerticalAlignment.Top;

        textBox = new TextBox { Width = 1, Height = 1, IsTabStop = false, AcceptsReturn = false };
        textBox.GotFocus += (_, _) =>
            SetFocus(activeSlot == BrowserKeyboardSlot.Password
                ? BrowserKeyboardSlot.Text : activeSlot);
        textBox.LostFocus += (_, _) => ClearFocus(isPassword: false);
        textBox.PreviewKeyDown += OnPreviewKeyDown;
        textBox.CharacterReceived += OnCharacterReceived;
        textBox.BeforeTextChanging += (_, e) =>
        {
            // Only inserts are cancelled. A change to empty text still goes through, so the
            // control stays empty.
            if (e.NewText.Length > 0)
            {
                e.Cancel = true;
            }
        };

        passwordBox = new PasswordBox { Width = 1, Height = 1, IsTabStop = false };
        passwordBox.GotFocus += (_, _) => SetFocus(BrowserKeyboardSlot.Password);
        passwordBox.LostFocus += (_, _) => ClearFocus(isPassword: true);
        passwordBox.PreviewKeyDown += OnPreviewKeyDown;
        passwordBox.CharacterReceived += OnCharacterReceived;
        passwordBox.PasswordChanged += (_, _) =>
        {
            // The length check stops the clearing assignment from emptying the password again in
            // an endless loop.
            if (passwordBox.Password.Length > 0)
            {
                passwordBox.Password = "";
            }
        };

        Children.Add(textBox);
        Children.Add(passwordBox);
    }

    /// <summary>
    /// Seat the field for a slot, choose the soft-keyboard layout to match, and focus
    /// the control. Called from <c>WinBrowserView.RaiseKeyboard</c> inside the
    /// trusted pointer-down — focus must be established synchronously.
    /// </summary>
    public void Raise(BrowserKeyboardSlot slot, BrowserKeyboardKind kind)
    {
        activeSlot = slot;
        // This drops any half surrogate pair from an earlier session, so it never joins the next
        // character.
        highSurrogate = default;
        if (slot == BrowserKeyboardSlot.Password)
        {
            // The password box takes no input scope, so the kind is ignored for the Password slot.
            passwordBox.Focus(FocusState.Programmatic);
        }
        else
        {
            ApplyKind(kind);
            textBox.Focus(FocusState.Programmatic);
        }
    }

    /// <summary>
    /// Switch the soft-keyboard layout for the already-focused control. Called when the
    /// overlay sheet is (re)revealed — e.g. after a login screen became a TOTP screen —
    /// so the visible keys match the control the agent is talking to. No-op while the
    /// secret control is focused (its layout is password, whatever the sheet says).
    /// </summary>
    public void UpdateKind(BrowserKeyboardKind kind)
    {
        if (activeSlot != BrowserKeyboardSlot.Password)
        {
            ApplyKind(kind);
        }
    }

    public void Lower()
    {
        highSurrogate = default;
        // This only asks the host. focusedSlot stays set until a LostFocus actually arrives.
        if (focusedSlot is not null)
        {
            OnRequestFocusClear?.Invoke();
        }
    }

    private void ApplyKind(BrowserKeyboardKind kind)
    {
        InputScopeNameValue name = kind switch
        {
            BrowserKeyboardKind.Decimal => InputScopeNameValue.Number,
            BrowserKeyboardKind.Email => InputScopeNameValue.EmailSmtpAddress,
            BrowserKeyboardKind.Url => InputScopeNameValue.Url,
            BrowserKeyboardKind.Tel => InputScopeNameValue.TelephoneNumber,
            BrowserKeyboardKind.Search => InputScopeNameValue.Search,
            _ => InputScopeNameValue.Default,
        };
        InputScope scope = new InputScope();
        scope.Names.Add(new InputScopeName(name));
        textBox.InputScope = scope;
    }

    private void SetFocus(BrowserKeyboardSlot slot)
    {
        bool hadFocus = focusedSlot is not null;
        focusedSlot = slot;
        highSurrogate = default;
        // OnFocusChanged(true) fires only on the move from unfocused. Switching between the two
        // controls does not raise it again.
        if (!hadFocus)
        {
            OnFocusChanged?.Invoke(true);
        }
    }

    private void ClearFocus(bool isPassword)
    {
        // A LostFocus that doesn't match the recorded slot is ignored. Then a late LostFocus from
        // the control being left can't clear focus the other control already holds.
        if (isPassword != (focusedSlot == BrowserKeyboardSlot.Password))
        {
            return;
        }

        focusedSlot = null;
        highSurrogate = default;
        OnFocusChanged?.Invoke(false);
    }

    // === Input ===

    private static bool IsDown(VirtualKey key)
    {
        return InputKeyboardSource.GetKeyStateForCurrentThread(key)
                                  .HasFlag(CoreVirtualKeyStates.Down);
    }

    private void OnPreviewKeyDown(object sender, KeyRoutedEventArgs e)
    {
        bool control = IsDown(VirtualKey.Control);
        bool alt = IsDown(VirtualKey.Menu);

        // Ctrl+Alt is excluded because Windows reports AltGr that way. AltGr characters must still
        // arrive as text.
        if (control && !alt)
        {
            if (e.Key == VirtualKey.C)
            {
                OnCopyShortcut?.Invoke();
                e.Handled = true;
                return;
            }
            if (e.Key == VirtualKey.V)
            {
                OnPasteShortcut?.Invoke();
                e.Handled = true;
                return;
            }
            if (e.Key == VirtualKey.A)
            {
                OnSelectAllShortcut?.Invoke();
                e.Handled = true;
                return;
            }
        }

        // Only these keys are forwarded by name. Everything else is left to CharacterReceived.
        string? forwarded = e.Key switch
        {
            VirtualKey.Enter => "Enter",
            VirtualKey.Back => "Backspace",
            VirtualKey.Tab => "Tab",
            VirtualKey.Escape => "Escape",
            VirtualKey.Left => "ArrowLeft",
            VirtualKey.Right => "ArrowRight",
            VirtualKey.Up => "ArrowUp",
            VirtualKey.Down => "ArrowDown",
            VirtualKey.Delete => "Delete",
            VirtualKey.Home => "Home",
            VirtualKey.End => "End",
            VirtualKey.PageUp => "PageUp",
            VirtualKey.PageDown => "PageDown",
            _ => null,
        };
        if (forwarded is null)
        {
            return;
        }

        highSurrogate = default;
        OnKey?.Invoke(forwarded);
        e.Handled = true;
    }

    private void OnCharacterReceived(UIElement sender, CharacterReceivedRoutedEventArgs e)
    {
        e.Handled = true;
        char c = e.Character;

        bool control = IsDown(VirtualKey.Control);
        bool alt = IsDown(VirtualKey.Menu);
        // Ctrl chords yield control characters. Their shortcuts are already handled in the
        // key-down path.
        if (control && !alt)
        {
            return;
        }
        // Control characters and DEL are dropped here. Enter, Backspace and Tab reach the browser
        // through OnKey instead.
        if (c < ' ' || c == '\u007f')
        {
            return;
        }

        // A high surrogate waits for its low half. For example, U+1F600 arrives as D83D then DE00
        // and is sent as one two-char string.
        if (char.IsHighSurrogate(c))
        {
            highSurrogate = c;
            return;
        }

        if (char.IsLowSurrogate(c))
        {
            // A low surrogate with no pending high half is dropped.
            if (highSurrogate != default)
            {
                Span<char> pair = stackalloc char[2];
                pair[0] = highSurrogate;
                pair[1] = c;
                string chunk = new string(pair);
                highSurrogate = default;
                OnText?.Invoke(chunk);
            }
            return;
        }

        // Any ordinary character discards a pending high surrogate.
        highSurrogate = default;
        OnText?.Invoke(c.ToString());
    }
}
