/*
 * Shows a compose dialog for messaging one saved profile and returns the trimmed message plus
 * whether the chat should open afterwards. ShowAsync builds a header, a multiline input and an
 * open-chat toggle. When saved prompts exist, it also adds buttons for up to five of them, and
 * each button overwrites the input. A TextChanged handler keeps the Send button's enabled state in
 * step with the input. After the awaited show, only a Send result with non-blank text produces a
 * Result; every other outcome gives null.
 */
using Taltedex.Core;
using Taltedex.Core.Composer;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using ComposerServices = IxdaZo.Features.Composer.ComposerServices;
using static IxdaZo.Features.Kanban.PageKit;

namespace IxdaZo.Features.QuickActions;

internal static class FavoriteQuickAskDialog
{
    /// <summary>
    /// OpenChat is the toggle's state at the moment Send closes the dialog.
    /// </summary>
    public sealed record Result(string Message, bool OpenChat);

    /// <summary>Compose a message to a saved profile, with a one-toggle escape into the Chat.</summary>
    public static async Task<Result?> ShowAsync(XamlRoot root, string botProfile, string botName, bool defaultOpenChat, string? initialMessage = null)
    {
        // A null root returns null, exactly like Cancel.
        if (root == null) return null;

        // Send starts enabled only for a non-blank initialMessage. For example, passing "  "
        // leaves it disabled until real text is typed.
        var dialog = new ContentDialog
        {
            Title = "Ask " + botName,
            PrimaryButtonText = "Send",
            CloseButtonText = "Cancel",
            DefaultButton = ContentDialogButton.Primary,
            IsPrimaryButtonEnabled = !string.IsNullOrWhiteSpace(initialMessage),
        };
        AutomationProperties.SetAutomationId(dialog, "favorites.quick-ask-sheet");

        var face = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 10,
            VerticalAlignment = VerticalAlignment.Center,
        };
        face.Children.Add(Face(botProfile, 28));
        face.Children.Add(new TextBlock
        {
            Text = "Message " + botName,
            FontSize = 13,
            Foreground = Secondary,
            VerticalAlignment = VerticalAlignment.Center,
        });

        // A null initialMessage becomes an empty box, so Text is never null when read after close.
        var input = new TextBox
        {
            AcceptsReturn = true,
            Text = initialMessage ?? "",
            PlaceholderText = $"Ask {botName} anything…",
            TextWrapping = TextWrapping.Wrap,
            MinHeight = 96,
            MaxHeight = 200,
        };
        AutomationProperties.SetAutomationId(input, "favorites.quick-ask.input");
        AutomationProperties.SetName(input, "Message for " + botName);
        // Whitespace-only text disables Send, matching the trim-and-empty check applied after the
        // dialog closes.
        input.TextChanged += (_, _) => dialog.IsPrimaryButtonEnabled = !string.IsNullOrWhiteSpace(input.Text);

        // Starts at the caller's defaultOpenChat, so the caller decides the default behaviour
        // after sending.
        var openToggle = new ToggleSwitch
        {
            Header = "Open the Chat",
            OnContent = "Jump to chat after sending",
            OffContent = "Send in background",
            IsOn = defaultOpenChat,
        };
        AutomationProperties.SetAutomationId(openToggle, "favorites.quick-ask.open");

        var content = new StackPanel { Spacing = 10, MinWidth = 380 };
        content.Children.Add(face);
        content.Children.Add(input);
        content.Children.Add(openToggle);

        // Saved Prompts inline: the first five can be dropped in without leaving the dialog.
        var prompts = ComposerServices.Prompts.Prompts.Take(5).ToList();
        // With no saved prompts, the heading and list are skipped entirely.
        if (prompts.Count > 0)
        {
            content.Children.Add(new TextBlock
            {
                Text = "Saved Prompts",
                FontSize = 12,
                FontWeight = FontWeights.SemiBold,
                Foreground = Secondary,
                Margin = new Thickness(0, 4, 0, 0),
            });
            var list = new StackPanel { Spacing = 4 };
            foreach (var prompt in prompts)
            {
                var stack = new StackPanel { Spacing = 1 };
                stack.Children.Add(new TextBlock
                {
                    Text = prompt.DisplayTitle,
                    FontSize = 12.5,
                    FontWeight = FontWeights.SemiBold,
                    MaxLines = 1,
                    TextTrimming = TextTrimming.CharacterEllipsis,
                });
                // The preview line is added only when non-empty, so title-only prompts render as a
                // single line.
                if (!string.IsNullOrEmpty(prompt.Preview))
                {
                    stack.Children.Add(new TextBlock
                    {
                        Text = prompt.Preview,
                        FontSize = 11.5,
                        Foreground = Secondary,
                        MaxLines = 1,
                        TextTrimming = TextTrimming.CharacterEllipsis,
                    });
                }

                var button = new Button
                {
                    Content = stack,
                    HorizontalAlignment = HorizontalAlignment.Stretch,
                    HorizontalContentAlignment = HorizontalAlignment.Left,
                    Padding = new Thickness(10, 6, 10, 6),
                };
                AutomationProperties.SetName(button, "Use prompt " + prompt.DisplayTitle);
                // The handler replaces whatever was typed, puts the caret at the end and refocuses
                // the input so the user can keep editing. The text change also fires TextChanged,
                // which re-enables Send when the prompt text is non-blank.
                button.Click += (_, _) =>
                {
                    input.Text = prompt.Text;
                    input.SelectionStart = input.Text.Length;
                    input.Focus(FocusState.Programmatic);
                };
                list.Children.Add(button);
            }
            content.Children.Add(list);
        }

        dialog.Content = new ScrollViewer { Content = content, MaxHeight = 520 };

        // Focus the input once the dialog is on screen.
        input.Loaded += (_, _) => input.Focus(FocusState.Programmatic);

        // The returned ContentDialogResult alone decides whether anything is sent.
        var result = await Kanban.PageKit.ShowAsync(root, dialog);
        // Cancel, or any close other than Send, returns null.
        if (result != ContentDialogResult.Primary) return null;
        // The message is trimmed even though Send requires non-blank text, so surrounding
        // whitespace is dropped: "  hi " becomes "hi".
        var text = input.Text.Trim();
        // This second emptiness check guarantees a returned Message is never empty.
        return text.Length == 0 ? null : new Result(text, openToggle.IsOn);
    }
}
