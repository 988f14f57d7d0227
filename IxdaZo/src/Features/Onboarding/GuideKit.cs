using Taltedex.Core.Onboarding;
using IxdaZo.Features.Settings;
using Markdig;
using Markdig.Syntax;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Automation.Peers;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Documents;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;

namespace IxdaZo.Features.Onboarding;

/// <summary>
/// Building blocks for the introductions, kept apart from the pages: one scrolling shell, the
/// numbered steps, and the cards that hold a command with a copy button under it.
/// </summary>
public static class GuideKit
{
    /// <summary>Every page is this wide, whatever size the window is.</summary>
    public const double ContentWidth = 440;

    /// <summary>A semantic brush by key.</summary>
    public static Brush Brush(string key) => ThemeBrushes.Get(key);

    /// <summary>A control style by key, for the few surfaces drawn in code rather than XAML.</summary>
    public static Style Style(string key) => (Style)Application.Current.Resources[key];

    /// <summary>The monospace font used for code.</summary>
    public static FontFamily CodeFont => (FontFamily)Application.Current.Resources["CodeFont"];

    /// <summary>The app's own icon, so the introductions are framed by Taltedex.</summary>
    public static Image AppIcon(double side = 72) =>
        new()
        {
            Source = new BitmapImage(new Uri("ms-appx:///Assets/IxdaZo-256.png")),
            Width = side,
            Height = side,
            HorizontalAlignment = HorizontalAlignment.Center,
        };

    /// <summary>
    /// The shared page shape: scrolling, centred, one column of fixed width, with the
    /// navigation down at the bottom where people expect it.
    /// </summary>
    public static FrameworkElement Page(
        string heading,
        IEnumerable<UIElement> content,
        IEnumerable<UIElement>? footer = null,
        TextBlock? error = null,
        bool centred = false)
    {
        // Top padding drops to 0 when centred, so the column sits on the true vertical centre
        // rather than 12 below it.
        StackPanel stack = new()
        {
            Spacing = 18,
            MaxWidth = ContentWidth,
            Padding = new Thickness(24, centred ? 0 : 12, 24, 32),
        };
        // An empty heading adds no element, so a page without a title has no empty level-1 heading
        // for a screen reader to land on.
        if (heading.Length > 0)
            stack.Children.Add(Heading(heading));
        foreach (UIElement element in content)
            stack.Children.Add(element);
        // The error sits after the content and above the footer, next to the buttons whose action
        // it reports.
        if (error is not null)
            stack.Children.Add(error);
        if (footer is not null)
        {
            StackPanel actions = new() { Spacing = 12, Margin = new Thickness(0, 8, 0, 0) };
            foreach (UIElement element in footer)
                actions.Children.Add(element);
            stack.Children.Add(actions);
        }
        // Scrolling is vertical only; the fixed-width column is never panned sideways.
        return new ScrollViewer
        {
            Content = new Grid
            {
                Children = { stack },
                HorizontalAlignment = HorizontalAlignment.Stretch,
                VerticalAlignment = centred ? VerticalAlignment.Center : VerticalAlignment.Top,
            },
            HorizontalScrollMode = ScrollMode.Disabled,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
        };
    }

    public static TextBlock Heading(string text)
    {
        TextBlock block = new()
        {
            Text = text,
            TextWrapping = TextWrapping.Wrap,
            Style = Style("TitleTextBlockStyle"),
        };
        // Level 1 lets screen reader users jump straight to the page title by heading.
        AutomationProperties.SetHeadingLevel(block, AutomationHeadingLevel.Level1);
        return block;
    }

    /// <summary>Body copy, with markdown links left live where <paramref name="onLink"/> is given.</summary>
    public static TextBlock Paragraph(string markup, Action<string>? onLink = null, bool small = false, bool primary = false)
    {
        TextBlock block = new()
        {
            TextWrapping = TextWrapping.Wrap,
            Foreground = Brush(primary ? "TextFillColorPrimaryBrush" : "TextFillColorSecondaryBrush"),
            FontSize = small ? 13 : 14,
            LineHeight = small ? 19 : 21,
            IsTextSelectionEnabled = onLink is null,
        };
        Fill(block.Inlines, markup, onLink);
        // The accessible name comes from GuideText.Plain over the same markup, not from the
        // inlines Fill builds.
        AutomationProperties.SetName(block, GuideText.Plain(markup));
        return block;
    }

    /// <summary>
    /// Turns inline markdown into runs: emphasis, inline code, and links. Code keeps the mono
    /// face so a brand name stays legible.
    /// </summary>
    public static void Fill(InlineCollection inlines, string markup, Action<string>? onLink)
    {
        foreach (GuideText.Span span in GuideText.Parse(markup))
        {
            switch (span.Kind)
            {
                case GuideText.Kind.Bold:
                    inlines.Add(new Run { Text = span.Text, FontWeight = FontWeights.SemiBold });
                    break;
                case GuideText.Kind.Key:
                    inlines.Add(new Run { Text = span.Text, FontWeight = FontWeights.SemiBold, FontFamily = CodeFont });
                    break;
                case GuideText.Kind.Code:
                    inlines.Add(new Run { Text = span.Text, FontFamily = CodeFont });
                    break;
                // A link runs only when both a handler and an address exist; otherwise it falls to
                // default and shows its text as a plain run.
                case GuideText.Kind.Link when onLink is not null && span.Address is not null:
                {
                    // Held in a local, already checked non-null by the case guard, for the click
                    // handler to capture.
                    string target = span.Address;
                    Hyperlink link = new();
                    link.Inlines.Add(new Run { Text = span.Text });
                    // The raw address goes to the callback unchecked; whether it opens is decided
                    // there, for example by OpenLink.
                    link.Click += (_, _) => onLink(target);
                    inlines.Add(link);
                    break;
                }
                default:
                    inlines.Add(new Run { Text = span.Text });
                    break;
            }
        }
    }

    /// <summary>A row the participant chooses: a glyph, a title with one supporting sentence, an arrow.</summary>
    public static Button ChoiceRow(string glyph, string title, string text, Action action)
    {
        Grid grid = new()
        {
            ColumnSpacing = 14,
            Padding = new Thickness(4, 6, 4, 6),
            ColumnDefinitions =
            {
                new ColumnDefinition { Width = GridLength.Auto },
                new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) },
                new ColumnDefinition { Width = GridLength.Auto },
            },
        };
        grid.Children.Add(new FontIcon
        {
            Glyph = glyph, FontSize = 20, Foreground = Brush("AccentTextFillColorPrimaryBrush"),
            VerticalAlignment = VerticalAlignment.Center,
        });
        StackPanel texts = new() { Spacing = 2 };
        texts.Children.Add(new TextBlock { Text = title, FontWeight = FontWeights.SemiBold, TextWrapping = TextWrapping.Wrap });
        texts.Children.Add(new TextBlock
        {
            Text = text, FontSize = 13, TextWrapping = TextWrapping.Wrap,
            Foreground = Brush("TextFillColorSecondaryBrush"),
        });
        Grid.SetColumn(texts, 1);
        grid.Children.Add(texts);
        FontIcon chevron = new()
        {
            Glyph = "\uE76C", FontSize = 11,                        // chevron right
            Foreground = Brush("TextFillColorTertiaryBrush"),
            VerticalAlignment = VerticalAlignment.Center,
        };
        Grid.SetColumn(chevron, 2);
        grid.Children.Add(chevron);
        Button row = new()
        {
            Content = grid,
            HorizontalAlignment = HorizontalAlignment.Stretch,
            HorizontalContentAlignment = HorizontalAlignment.Stretch,
            Padding = new Thickness(12, 8, 12, 8),
        };
        // The content is a grid, so the name is set here: title "Copy" and text "Paste it" read as
        // "Copy. Paste it".
        AutomationProperties.SetName(row, title + ". " + text);
        row.Click += (_, _) => action();
        return row;
    }

    /// <summary>The primary button of a step: the accent fill, full width of its column.</summary>
    public static Button Action(string title, Action action, bool prominent = true)
    {
        Button button = new() { Content = title, HorizontalAlignment = HorizontalAlignment.Stretch, MinHeight = 34 };
        if (prominent)
            button.Style = Style("AccentButtonStyle");
        button.Click += (_, _) => action();
        return button;
    }

    /// <summary>A secondary destination that should not compete with the page's one action.</summary>
    public static HyperlinkButton Link(string title, Action action)
    {
        HyperlinkButton button = new() { Content = title, Padding = new Thickness(0, 4, 0, 4) };
        button.Click += (_, _) => action();
        return button;
    }

    /// <summary>The step list a page walks through, each row a numbered step and its copy.</summary>
    public static StackPanel Steps(IReadOnlyList<string> steps, Action<string>? onLink = null)
    {
        StackPanel list = new() { Spacing = 14 };
        for (int number = 0; number < steps.Count; number++)
            list.Children.Add(StepRow(number + 1, Paragraph(steps[number], onLink, primary: true)));
        return list;
    }

    public static Grid StepRow(int number, UIElement content)
    {
        Grid grid = new()
        {
            ColumnSpacing = 12,
            ColumnDefinitions =
            {
                new ColumnDefinition { Width = GridLength.Auto },
                new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) },
            },
        };
        Border badge = new()
        {
            Width = 26, Height = 26, CornerRadius = new CornerRadius(13),
            VerticalAlignment = VerticalAlignment.Top,
            Background = Brush("AccentFillColorDefaultBrush"),
            Child = new TextBlock
            {
                Text = number.ToString(),
                FontWeight = FontWeights.SemiBold,
                FontSize = 13,
                Foreground = Brush("TextOnAccentFillColorPrimaryBrush"),
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
            },
        };
        // Raw keeps the badge out of the automation tree, so the number is not announced as a
        // separate element.
        AutomationProperties.SetAccessibilityView(badge, AccessibilityView.Raw);
        grid.Children.Add(badge);
        // Grid.SetColumn needs a FrameworkElement; any other UIElement stays in column 0 on top of
        // the badge.
        if (content is FrameworkElement element)
            Grid.SetColumn(element, 1);
        grid.Children.Add(content);
        return grid;
    }

    /// <summary>A quiet panel for the one thing worth reading twice.</summary>
    public static Border Note(string markup) => Card(Paragraph(markup, small: true));

    public static Border Card(UIElement child) =>
        new()
        {
            Child = child,
            Padding = new Thickness(14, 12, 14, 12),
            CornerRadius = new CornerRadius(8),
            Background = Brush("CardBackgroundFillColorDefaultBrush"),
            BorderBrush = Brush("CardStrokeColorDefaultBrush"),
            BorderThickness = new Thickness(1),
        };

    /// <summary>A command, shown exactly, on a grey panel and kept available to select.</summary>
    public static Border Block(string text) =>
        new()
        {
            Child = new TextBlock
            {
                Text = text,
                FontFamily = CodeFont,
                FontSize = 13,
                TextWrapping = TextWrapping.Wrap,
                IsTextSelectionEnabled = true,
            },
            Padding = new Thickness(12, 10, 12, 10),
            CornerRadius = new CornerRadius(6),
            Background = Brush("SubtleFillColorSecondaryBrush"),
        };

    /// <summary>One quiet line under a button: where a copy went, or why one failed.</summary>
    public static TextBlock StatusLine() =>
        new()
        {
            FontSize = 13,
            TextWrapping = TextWrapping.Wrap,
            Foreground = Brush("TextFillColorSecondaryBrush"),
            Visibility = Visibility.Collapsed,
        };

    public static void Say(TextBlock line, string text)
    {
        line.Text = text;
        // Empty text collapses the line, so it takes no room in its stack until there is something
        // to say.
        line.Visibility = text.Length > 0 ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>
    /// One command together with its copy button and its status line, so no page has to respell
    /// the same three lines of wiring. The text is resolved at the moment of the click.
    /// </summary>
    public static Border CommandCard(
        OnboardingCopy.FeedbackKind kind, string copyTitle, GuideActions actions,
        Func<bool> tailnetOnly, UIElement? body = null, string? block = null)
    {
        StackPanel content = new() { Spacing = 10 };
        // Order in the card: the command block, then the body, then the copy button, then its
        // status line.
        if (block is not null)
            content.Children.Add(Block(block));
        if (body is not null)
            content.Children.Add(body);
        TextBlock status = StatusLine();
        Button copy = new()
        {
            Content = copyTitle,
            Style = Style("AccentButtonStyle"),
            HorizontalAlignment = HorizontalAlignment.Stretch,
        };
        copy.Click += (_, _) =>
        {
            Say(status, "");
            // tailnetOnly is read at the click, so the copied command follows the switch as it is
            // now, not as it was when the card was built.
            Say(status, actions.Copy(OnboardingCopy.Text(kind, tailnetOnly()))
                ? OnboardingCopy.Copied(kind)
                : OnboardingCopy.CouldNotCopy(kind));
        };
        content.Children.Add(copy);
        content.Children.Add(status);
        return Card(content);
    }

    /// <summary>A closed detail with a header, for the fallback a participant may never need.</summary>
    public static Expander Disclosure(string title, UIElement content) =>
        new()
        {
            Header = title,
            Content = content,
            HorizontalAlignment = HorizontalAlignment.Stretch,
            HorizontalContentAlignment = HorizontalAlignment.Stretch,
        };

    /// <summary>
    /// A switch that says what changes when it is on. The switch shows no text of its own, so
    /// the automation name carries its label.
    /// </summary>
    public static StackPanel TailnetToggle(SetupReach reach, Action changed)
    {
        // Empty On and Off content keep the switch from drawing its own labels; the text beside it
        // is the label.
        ToggleSwitch toggle = new() { IsOn = reach.TailnetOnly, OnContent = "", OffContent = "" };
        // The accessible name repeats the visible title, since the switch has no text of its own.
        AutomationProperties.SetName(toggle, "This PC already uses Tailscale");
        toggle.Toggled += (_, _) =>
        {
            // Reach is written before changed runs, so the callback already sees the new value.
            reach.TailnetOnly = toggle.IsOn;
            changed();
        };
        Grid row = new()
        {
            ColumnSpacing = 12,
            ColumnDefinitions =
            {
                new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) },
                new ColumnDefinition { Width = GridLength.Auto },
            },
        };
        StackPanel texts = new() { Spacing = 2 };
        texts.Children.Add(new TextBlock { Text = "This PC already uses Tailscale", FontWeight = FontWeights.SemiBold, TextWrapping = TextWrapping.Wrap });
        texts.Children.Add(new TextBlock
        {
            Text = "Keep Taltedex off the internet: only devices on your Tailscale network can reach it.",
            FontSize = 13, TextWrapping = TextWrapping.Wrap,
            Foreground = Brush("TextFillColorSecondaryBrush"),
        });
        row.Children.Add(texts);
        Grid.SetColumn(toggle, 1);
        row.Children.Add(toggle);
        return new StackPanel { Children = { row } };
    }

    /// <summary>
    /// Error text is selectable, so the message and the address in it can be copied.
    /// </summary>
    public static TextBlock ErrorLine() =>
        new()
        {
            TextWrapping = TextWrapping.Wrap,
            Foreground = Brush("SystemFillColorCriticalBrush"),
            Visibility = Visibility.Collapsed,
            IsTextSelectionEnabled = true,
        };

    /// <summary>
    /// Opens a web address in the default browser and says when that does not work, rather than
    /// leaving the participant with a button that seemed to do nothing.
    /// </summary>
    public static async void OpenLink(
        GuideActions actions, string address, TextBlock error, Func<string, string>? failure = null)
    {
        // A previous error is cleared first, so a successful retry leaves no stale message.
        Say(error, "");
        // A relative or malformed address fails TryCreate and gets the same message as a refused
        // launch; Open is never called without a Uri.
        if (!(Uri.TryCreate(address, UriKind.Absolute, out Uri? uri) && await actions.Open(uri)))
            Say(error, (failure ?? OnboardingCopy.CouldNotOpen)(address));
    }
}
