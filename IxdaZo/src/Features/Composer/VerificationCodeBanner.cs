/*
 * A one-line banner for entering a verification code, built entirely in code. Show ties it to a
 * message id, and the field's text always passes through VerificationCodePrompt.Normalize before
 * it counts as a code. The send button is enabled only while that normalized text is non-empty.
 * Submit clears the field and raises SendRequested with the code but keeps MessageId. Dismiss
 * clears, collapses and raises DismissRequested, then drops MessageId; Hide does the same
 * silently.
 */
using Taltedex.Core.Chat;
using IxdaZo.Services;
using Microsoft.UI;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using UiThickness = Microsoft.UI.Xaml.Thickness;

namespace IxdaZo.Features.Composer;

/// <summary>
/// Compact one-line verification-code paste row shown above the composer when
/// the focused session shows a verification-code prompt. Hand-built (no XAML
/// file). The banner takes a typed code or a one-shot clipboard paste and
/// raises <see cref="SendRequested"/> with the normalized code.
/// </summary>
public sealed class VerificationCodeBanner : UserControl
{
    /// <summary>
    /// Automation id of the whole control; each child's id extends it with its own suffix.
    /// </summary>
    public const string Identifier = "composer.verificationCode";

    private readonly TextBox _codeBox;
    private readonly Button _sendButton;

    /// <summary>
    /// Set only by Show and cleared by Hide and Dismiss. Submit leaves it alone, so after a send
    /// the banner still targets the same message.
    /// </summary>
    public string? MessageId { get; private set; }

    public event Action<string>? SendRequested;
    public event Action? DismissRequested;

    public VerificationCodeBanner()
    {
        // Starts collapsed, so the banner is invisible until Show is called.
        Visibility = Visibility.Collapsed;
        AutomationProperties.SetAutomationId(this, Identifier);
        AutomationProperties.SetName(this, "Verification code");

        var safetyGlyph = new FontIcon
        {
            Glyph = "\uE8D7",
            FontSize = 14,
            Foreground = Ui.Res<Brush>("AccentTextFillColorPrimaryBrush"),
            VerticalAlignment = VerticalAlignment.Center
        };

        // NumericPin only hints at a digit keyboard and does not limit what can be typed, so
        // Normalize still decides what is usable.
        var inputScope = new Microsoft.UI.Xaml.Input.InputScope();
        inputScope.Names.Add(new Microsoft.UI.Xaml.Input.InputScopeName(
            Microsoft.UI.Xaml.Input.InputScopeNameValue.NumericPin));
        _codeBox = new TextBox
        {
            PlaceholderText = "Verification code",
            AcceptsReturn = false,
            TextWrapping = TextWrapping.NoWrap,
            IsSpellCheckEnabled = false,
            IsTextPredictionEnabled = false,
            InputScope = inputScope,
            BorderThickness = new UiThickness(0),
            Background = new SolidColorBrush(Colors.Transparent),
            MinHeight = 36,
            VerticalAlignment = VerticalAlignment.Center
        };
        AutomationProperties.SetName(_codeBox, "Verification code");
        AutomationProperties.SetAutomationId(_codeBox, "composer.verificationCode.field");
        // Every edit re-checks the normalized text, so the button follows content rather than raw
        // length.
        _codeBox.TextChanged += (_, _) => UpdateSendState();
        _codeBox.KeyDown += (_, ev) =>
        {
            if (ev.Key == Windows.System.VirtualKey.Enter)
            {
                // Marking the key handled keeps Enter and Escape from also reaching handlers above
                // the banner.
                ev.Handled = true;
                Submit();
            }
            else if (ev.Key == Windows.System.VirtualKey.Escape)
            {
                ev.Handled = true;
                Dismiss();
            }
        };

        var pasteButton = new Button
        {
            Content = new FontIcon { Glyph = "\uE77F", FontSize = 13 },
            Style = Ui.Res<Style>("QuietButtonStyle"),
            MinWidth = 36,
            MinHeight = 36,
            Padding = new UiThickness(6),
            VerticalAlignment = VerticalAlignment.Center
        };
        ToolTipService.SetToolTip(pasteButton, "Paste code");
        AutomationProperties.SetName(pasteButton, "Paste verification code");
        AutomationProperties.SetAutomationId(pasteButton, "composer.verificationCode.paste");
        // The paste task is started and discarded, so the click returns without waiting for the
        // clipboard read.
        pasteButton.Click += (_, _) => _ = PasteFromClipboardAsync();

        _sendButton = new Button
        {
            Content = "Send",
            IsEnabled = false,
            Background = new SolidColorBrush(Colors.Transparent),
            BorderThickness = new UiThickness(0),
            Foreground = Ui.Res<Brush>("AccentTextFillColorPrimaryBrush"),
            FontSize = 13,
            FontWeight = FontWeights.SemiBold,
            Padding = new UiThickness(10, 6, 10, 6),
            MinHeight = 36,
            VerticalAlignment = VerticalAlignment.Center
        };
        AutomationProperties.SetName(_sendButton, "Send Verification Code");
        AutomationProperties.SetAutomationId(_sendButton, "composer.verificationCode.send");
        _sendButton.Click += (_, _) => Submit();

        var dismissButton = new Button
        {
            Content = new FontIcon { Glyph = "\uE711", FontSize = 12 },
            Style = Ui.Res<Style>("QuietButtonStyle"),
            MinWidth = 36,
            MinHeight = 36,
            Padding = new UiThickness(6),
            VerticalAlignment = VerticalAlignment.Center
        };
        ToolTipService.SetToolTip(dismissButton, "Dismiss Verification Code");
        AutomationProperties.SetName(dismissButton, "Dismiss Verification Code");
        AutomationProperties.SetAutomationId(dismissButton, "composer.verificationCode.dismiss");
        dismissButton.Click += (_, _) => Dismiss();

        // Five columns: glyph (column 0 by default), the stretching field, then paste, send and
        // dismiss at their natural widths.
        var row = new Grid { ColumnSpacing = 4 };
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        row.Children.Add(safetyGlyph);
        Grid.SetColumn(_codeBox, 1);
        row.Children.Add(_codeBox);
        Grid.SetColumn(pasteButton, 2);
        row.Children.Add(pasteButton);
        Grid.SetColumn(_sendButton, 3);
        row.Children.Add(_sendButton);
        Grid.SetColumn(dismissButton, 4);
        row.Children.Add(dismissButton);

        var card = new Border
        {
            Child = row,
            CornerRadius = new CornerRadius(22),
            Padding = new UiThickness(14, 4, 6, 4),
            MinHeight = 44,
            Background = Ui.Res<Brush>("CardBackgroundFillColorDefaultBrush"),
            BorderBrush = Ui.Res<Brush>("CardStrokeColorDefaultBrush"),
            BorderThickness = new UiThickness(1)
        };
        // No WinUI focus border / pointer-over fill on the embedded TextBox.
        card.Resources["TextControlBorderThemeThicknessFocused"] = new UiThickness(0);
        card.Resources["TextControlBackgroundPointerOver"] = new SolidColorBrush(Colors.Transparent);
        card.Resources["TextControlBackgroundFocused"] = new SolidColorBrush(Colors.Transparent);
        Content = card;
    }

    /// <summary>The normalized code inside the field, or null when the field
    /// contains nothing usable.</summary>
    public string? TrimmedCode
    {
        get
        {
            // Text that normalizes to nothing becomes null, so callers test only one empty case.
            var normalized = VerificationCodePrompt.Normalize(_codeBox.Text);
            return normalized.Length == 0 ? null : normalized;
        }
    }

    /// <summary>True when the send button is enabled, i.e. the field holds a
    /// usable (non-empty) verification code.</summary>
    public bool IsSendEnabled => _sendButton.IsEnabled;

    /// <summary>
    /// Shows the banner for the given detected prompt. Resets the field when
    /// the banner re-targets a different prompt line, so a stale code from a
    /// previous prompt never gets routed to the wrong one.
    /// </summary>
    public void Show(string messageId)
    {
        // For example, Show("a") twice while visible does nothing and keeps a half-typed code.
        // Show("b") afterwards clears the field. The same id while collapsed re-shows the banner
        // with its text kept.
        if (MessageId == messageId && Visibility == Visibility.Visible) return;
        if (MessageId != messageId)
        {
            MessageId = messageId;
            // The explicit UpdateSendState makes IsSendEnabled correct as soon as Show returns.
            _codeBox.Text = "";
            UpdateSendState();
        }
        Visibility = Visibility.Visible;
    }

    public void Hide()
    {
        // Unlike Dismiss, this raises no event, for when the caller itself decides the banner goes
        // away.
        MessageId = null;
        _codeBox.Text = "";
        UpdateSendState();
        Visibility = Visibility.Collapsed;
    }

    public void FocusCodeField()
    {
        _codeBox.Focus(FocusState.Programmatic);
    }

    public void Submit()
    {
        // Returns quietly when nothing usable is typed. This matters for the Enter key, which
        // reaches here even while the button is disabled.
        var code = TrimmedCode;
        if (code is null) return;
        // The field is cleared and the button disabled before the event fires, so a handler sees
        // an empty banner. A second Enter then sends nothing.
        _codeBox.Text = "";
        UpdateSendState();
        SendRequested?.Invoke(code);
    }

    private void Dismiss()
    {
        _codeBox.Text = "";
        UpdateSendState();
        // The banner collapses and the event fires before MessageId is cleared. This lets a
        // DismissRequested handler still read which prompt was dismissed.
        Visibility = Visibility.Collapsed;
        DismissRequested?.Invoke();
        MessageId = null;
    }

    private void UpdateSendState()
    {
        _sendButton.IsEnabled = TrimmedCode is not null;
    }

    private async Task PasteFromClipboardAsync()
    {
        // A null result from SafeClipboard or content without text leaves the field untouched.
        var content = SafeClipboard.TryGetContent();
        if (content is null || !content.Contains(Windows.ApplicationModel.DataTransfer.StandardDataFormats.Text)) return;

        string text;
        try
        {
            text = await content.GetTextAsync();
        }
        catch (Exception)
        {
            // Any failure while reading the text ends the paste silently, leaving whatever the
            // user had typed.
            return;
        }

        var normalized = VerificationCodePrompt.Normalize(text);
        // Clipboard text that normalizes to nothing does not overwrite the current field.
        if (normalized.Length == 0) return;

        // One-shot fill: the user reviews the pasted code before sending,
        // rather than auto-sending.
        _codeBox.Text = normalized;
        // Moves the caret to the end of the pasted code so further typing appends to it.
        _codeBox.SelectionStart = normalized.Length;
        UpdateSendState();
        // Focus returns to the field, so Enter sends the reviewed code without a click.
        _codeBox.Focus(FocusState.Programmatic);
    }
}
