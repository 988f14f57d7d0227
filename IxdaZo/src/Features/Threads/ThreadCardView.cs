/*
 * Builds the element for one chat thread in the message list: a full card when open, a one-line
 * chip when folded. Both forms are buttons whose click hands the thread to the caller's onOpen
 * callback, and both take colours from theme resources through ThemeBrushes. Texts come from
 * ThreadRules, and a thread with a problem is marked with one fixed brush on the side rule, the
 * subject and the problem text.
 */
using Taltedex.Core.Chat;
using Taltedex.Core.Model;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Windows.UI;

namespace IxdaZo.Features.Threads;

/// A thread in the message list: a compact chip when folded, a card with its messages when open.
public static class ThreadCardView
{
    /// <summary>
    /// One fixed brush shared by every card, so the problem colour does not follow the theme.
    /// </summary>
    static readonly Brush ProblemBrush = new SolidColorBrush(Color.FromArgb(255, 220, 38, 38));

    public static UIElement Build(ChatThread thread, bool isOpen, Action<ChatThread> onOpen)
        => isOpen ? BuildOpen(thread, onOpen) : BuildFolded(thread, onOpen);

    static UIElement BuildOpen(ChatThread thread, Action<ChatThread> onOpen)
    {
        var primary = ThemeBrushes.Get("TextFillColorPrimaryBrush");
        var secondary = ThemeBrushes.Get("TextFillColorSecondaryBrush");
        // Only the accent lookup goes through TryBrush; if it throws, the side rule uses the
        // secondary text brush instead.
        var accent = TryBrush("AccentFillColorDefaultBrush", secondary);
        var card = ThemeBrushes.Get("CardBackgroundFillColorDefaultBrush");
        var cardStroke = ThemeBrushes.Get("CardStrokeColorDefaultBrush");

        var (name, subject) = ThreadRules.Header(thread);
        // Only the first item of the pair is used.
        var (shown, _) = ThreadRules.Shown(thread);

        // A fixed 3-pixel column holds the coloured rule; the star column gives the content the
        // remaining width.
        var row = new Grid { ColumnSpacing = 10 };
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(3) });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        var rule = new Border
        {
            Width = 3, CornerRadius = new CornerRadius(1.5),
            Background = thread.Problem is null ? accent : ProblemBrush,
            VerticalAlignment = VerticalAlignment.Stretch
        };
        row.Children.Add(rule);

        var content = new StackPanel { Spacing = 6 };
        // Icon, name and chevron size to their content and the subject has the only star column,
        // so it alone shrinks and ends in an ellipsis when the header is narrow.
        var header = new Grid { ColumnSpacing = 6 };
        header.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        header.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        header.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        header.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        var meta = new FontIcon { Glyph = "\uE8BD", FontSize = 12, Foreground = secondary, VerticalAlignment = VerticalAlignment.Center };
        var nameText = new TextBlock { Text = name, FontSize = 12.5, FontWeight = Microsoft.UI.Text.FontWeights.SemiBold,
            Foreground = secondary, VerticalAlignment = VerticalAlignment.Center };
        // A missing subject is collapsed, so no lone separator dot shows.
        var subjectText = new TextBlock { Text = subject is null ? "" : "· " + subject, FontSize = 12,
            Foreground = thread.Problem is null ? secondary : ProblemBrush, VerticalAlignment = VerticalAlignment.Center,
            TextTrimming = TextTrimming.CharacterEllipsis, Visibility = subject is null ? Visibility.Collapsed : Visibility.Visible };
        var chevron = new FontIcon { Glyph = "\uE76C", FontSize = 10, Foreground = secondary, VerticalAlignment = VerticalAlignment.Center };
        Grid.SetColumn(nameText, 1); Grid.SetColumn(subjectText, 2); Grid.SetColumn(chevron, 3);
        header.Children.Add(meta); header.Children.Add(nameText); header.Children.Add(subjectText); header.Children.Add(chevron);
        content.Children.Add(header);

        // Each shown message, clipped.
        foreach (var m in shown)
        {
            // Messages that are empty after trimming add no row.
            var text = m.Text.Trim();
            if (text.Length == 0) continue;
            var isQ = m.Role == Role.User;
            // Text longer than 240 characters keeps its first 239, drops trailing whitespace and
            // gains an ellipsis, so a 300-character message shows at most 240 characters before
            // any "You: " prefix; text of exactly 240 stays whole.
            var clipped = text.Length > 240 ? text[..239].TrimEnd() + "…" : text;
            content.Children.Add(new TextBlock
            {
                Text = isQ ? "You: " + clipped : clipped,
                FontSize = 13, FontWeight = isQ ? Microsoft.UI.Text.FontWeights.Medium : Microsoft.UI.Text.FontWeights.Normal,
                Foreground = isQ ? secondary : primary, TextWrapping = TextWrapping.Wrap
            });
        }

        // Only a non-empty problem is shown, and it takes precedence: the progress line appears
        // only when there is none.
        if (thread.Problem is { Length: > 0 } problem)
            content.Children.Add(new TextBlock { Text = problem, FontSize = 12, Foreground = ProblemBrush, TextWrapping = TextWrapping.Wrap });
        else if (thread.Running)
        {
            var running = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 };
            running.Children.Add(new ProgressRing { IsActive = true, Width = 12, Height = 12 });
            running.Children.Add(new TextBlock { Text = "Replying in thread…", FontSize = 12, Foreground = secondary, VerticalAlignment = VerticalAlignment.Center });
            content.Children.Add(running);
        }

        Grid.SetColumn(content, 1);
        row.Children.Add(content);

        // The whole card is one button, stretched up to 540 pixels wide, so a click anywhere on it
        // calls onOpen.
        var button = new Button
        {
            Content = row,
            HorizontalAlignment = HorizontalAlignment.Stretch,
            HorizontalContentAlignment = HorizontalAlignment.Stretch,
            MaxWidth = 540,
            Padding = new Thickness(10, 8, 12, 8),
            CornerRadius = new CornerRadius(10),
            Background = card,
            BorderBrush = cardStroke,
            BorderThickness = new Thickness(1),
            Margin = new Thickness(0, 4, 0, 4)
        };
        button.Click += (_, _) => onOpen(thread);
        Microsoft.UI.Xaml.Automation.AutomationProperties.SetAutomationId(button, "chat.thread");
        // The accessible name joins name and subject with a comma instead of the visible separator
        // dot.
        Microsoft.UI.Xaml.Automation.AutomationProperties.SetName(button, subject is null ? name : name + ", " + subject);
        return button;
    }

    static UIElement BuildFolded(ChatThread thread, Action<ChatThread> onOpen)
    {
        var secondary = ThemeBrushes.Get("TextFillColorSecondaryBrush");
        var subtle = ThemeBrushes.Get("SubtleFillColorSecondaryBrush");
        var cardStroke = ThemeBrushes.Get("CardStrokeColorDefaultBrush");
        var name = ThreadRules.Name(thread);
        var tail = ThreadRules.FoldedTail(thread);
        // When FoldedTail returns null the chip shows only the name.
        var line = tail is null ? name : name + " · " + tail;

        var content = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 };
        content.Children.Add(new FontIcon { Glyph = "\uE8BD", FontSize = 11, Foreground = secondary, VerticalAlignment = VerticalAlignment.Center });
        content.Children.Add(new TextBlock { Text = line, FontSize = 12, Foreground = secondary, VerticalAlignment = VerticalAlignment.Center });
        content.Children.Add(new FontIcon { Glyph = "\uE76C", FontSize = 9, Foreground = secondary, VerticalAlignment = VerticalAlignment.Center });

        // Left alignment keeps the chip as wide as its one line instead of filling the row.
        var button = new Button
        {
            Content = content,
            HorizontalAlignment = HorizontalAlignment.Left,
            Padding = new Thickness(10, 5, 10, 5),
            CornerRadius = new CornerRadius(12),
            Background = subtle,
            BorderBrush = cardStroke,
            BorderThickness = new Thickness(1),
            Margin = new Thickness(0, 3, 0, 3)
        };
        button.Click += (_, _) => onOpen(thread);
        Microsoft.UI.Xaml.Automation.AutomationProperties.SetAutomationId(button, "chat.thread");
        // Screen readers get the same text as the visible line.
        Microsoft.UI.Xaml.Automation.AutomationProperties.SetName(button, line);
        return button;
    }

    /// <summary>
    /// Returns the themed brush for key, or fallback when the lookup throws for any reason.
    /// </summary>
    static Brush TryBrush(string key, Brush fallback)
    {
        try { return ThemeBrushes.Get(key); } catch { return fallback; }
    }
}
