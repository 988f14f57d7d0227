/*
 * Builds the kanban pages' UI in code: theme-looked-up brushes, fixed and per-status colors, text
 * blocks, cards, buttons, bot names and faces, dialogs, clipboard text and the window handle. All
 * dialog helpers go through ShowAsync, which attaches the dialog to a XamlRoot and turns a missing
 * root or a failed show into ContentDialogResult.None, so callers treat a failure like a
 * dismissal. NoticeLine owns one InfoBar and a counter shared by Show, Clear and its timers, so
 * only the most recent message's timer may close the bar.
 */
using System.Text.Json.Nodes;
using Taltedex.Core;
using Microsoft.UI;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Shapes;
using Windows.ApplicationModel.DataTransfer;
using IxdaZo.Controls;
using IxdaZo.Services;
using Taltedex.Core.Kanban;
using Task = System.Threading.Tasks.Task;
using TextAlignment = Microsoft.UI.Xaml.TextAlignment;

namespace IxdaZo.Features.Kanban;

internal static class PageKit
{
    /// <summary>
    /// Nothing is cached here: Brush and every brush property below (Secondary, Tertiary and so on)
    /// ask ThemeBrushes again on each read.
    /// </summary>
    public static Brush Brush(string key) => ThemeBrushes.Get(key);
    /// <summary>
    /// The resource is cast, so a key whose value is not a Style throws InvalidCastException.
    /// </summary>
    public static Style Style(string key) => (Style)Application.Current.Resources[key];
    public static Brush Solid(Windows.UI.Color c) => new SolidColorBrush(c);
    public static Windows.UI.Color Rgb(byte r, byte g, byte b) => Windows.UI.Color.FromArgb(255, r, g, b);
    public static Brush Secondary => Brush("TextFillColorSecondaryBrush");
    public static Brush Tertiary => Brush("TextFillColorTertiaryBrush");
    public static Brush Critical => Brush("SystemFillColorCriticalBrush");
    public static Brush Accent => Brush("AccentTextFillColorPrimaryBrush");
    public static Brush Success => Brush("SystemFillColorSuccessBrush");
    public static Brush Caution => Brush("SystemFillColorCautionBrush");
    public static readonly Windows.UI.Color Red = Rgb(255, 59, 48);
    public static readonly Windows.UI.Color Orange = Rgb(255, 159, 10);
    public static readonly Windows.UI.Color Green = Rgb(48, 185, 77);
    public static readonly Windows.UI.Color Blue = Rgb(10, 132, 255);

    /// <summary>
    /// Wrapping and trimming go together: wrap true wraps with no trimming, wrap false keeps one
    /// line cut with an ellipsis. A null color falls back to the primary text brush.
    /// </summary>
    public static TextBlock Text(string text, double size = 14, bool bold = false, Brush color = null, bool wrap = true,
        bool alignCenter = false) => new()
    {
        Text = text, FontSize = size,
        TextAlignment = alignCenter ? TextAlignment.Center : TextAlignment.Left,
        FontWeight = bold ? FontWeights.SemiBold : FontWeights.Normal,
        TextWrapping = wrap ? TextWrapping.Wrap : TextWrapping.NoWrap,
        TextTrimming = wrap ? TextTrimming.None : TextTrimming.CharacterEllipsis,
        Foreground = color ?? Brush("TextFillColorPrimaryBrush"),
        IsTextSelectionEnabled = false
    };

    public static TextBlock Header(string text) => new()
    {
        Text = text, FontSize = 13, FontWeight = FontWeights.SemiBold,
        Foreground = Secondary, Margin = new Thickness(0, 14, 0, 4)
    };

    public static Border Card(UIElement child, double padding = 12) => new()
    {
        Child = child, Padding = new Thickness(padding), CornerRadius = new CornerRadius(8),
        Background = Brush("CardBackgroundFillColorDefaultBrush"),
        BorderBrush = Brush("CardStrokeColorDefaultBrush"), BorderThickness = new Thickness(1)
    };

    /// <summary>
    /// The handler drops sender and args and runs the action on every click.
    /// </summary>
    public static Button Quiet(string text, Action click)
    {
        var b = new Button { Content = text, Style = Style("QuietButtonStyle") };
        b.Click += (_, _) => click();
        return b;
    }

    public static Button Push(string text, Action click, bool accent = false)
    {
        var b = new Button { Content = text };
        if (accent) b.Style = Style("AccentButtonStyle");
        b.Click += (_, _) => click();
        return b;
    }

    /// <summary>A card washed in one tone, its outline in the same tone a little stronger.</summary>
    public static Border TintedCard(UIElement child, Windows.UI.Color tone, double padding = 12) => new()
    {
        Child = child, Padding = new Thickness(padding), CornerRadius = new CornerRadius(8),
        Background = new SolidColorBrush(tone) { Opacity = 0.12 },
        BorderBrush = new SolidColorBrush(tone) { Opacity = 0.35 }, BorderThickness = new Thickness(1)
    };

    /// <summary>A dialog's primary button, for turning it on and off.</summary>
    public static DialogButton Primary(ContentDialog dialog) => new(dialog);

    /// <summary>
    /// Keeps no state of its own. IsEnabled reads and writes the dialog's IsPrimaryButtonEnabled
    /// directly, so it always matches the dialog.
    /// </summary>
    public sealed class DialogButton(ContentDialog dialog)
    {
        public bool IsEnabled
        {
            get => dialog.IsPrimaryButtonEnabled;
            set => dialog.IsPrimaryButtonEnabled = value;
        }
    }

    /// <summary>
    /// Uses SystemAccentColor from the app resources only if it is there and is a Color, otherwise
    /// Blue. Opacity goes on the brush, not the color: AccentWash(0.2) paints the accent at 20%.
    /// </summary>
    public static Brush AccentWash(double opacity)
    {
        var brush = new SolidColorBrush(
            Application.Current.Resources.TryGetValue("SystemAccentColor", out var ac) && ac is Windows.UI.Color c
                ? c : Blue);
        brush.Opacity = opacity;
        return brush;
    }

    public static Ellipse Dot(Windows.UI.Color color, double size = 8) => new()
    {
        Width = size, Height = size, Fill = Solid(color), VerticalAlignment = VerticalAlignment.Center
    };

    /// <summary>The single semantic color per status.</summary>
    public static Windows.UI.Color Tone(string status) => status switch
    {
        "blocked"   => Rgb(255, 59, 48),
        "triage"    => Rgb(142, 142, 147),
        "todo"      => Rgb(108, 108, 112),
        "scheduled" => Rgb(175, 82, 222),
        "ready"     => Rgb(10, 132, 255),
        "running"   => Rgb(48, 209, 88),
        "review"    => Rgb(255, 159, 10),
        _           => Rgb(142, 142, 147),
    };

    /// <summary>
    /// Returns a new brush on each call, built from Tone's color.
    /// </summary>
    public static Brush StatusBrush(string status) => Solid(Tone(status));

    /// <summary>The installation's bots, as the client knows them.</summary>
    public static System.Collections.Generic.IReadOnlyList<Taltedex.Core.Model.Bot> Bots => AppState.Client?.Bots ?? System.Array.Empty<Taltedex.Core.Model.Bot>();

    /// <summary>A profile's display name: the known bot's own, otherwise the profile name in title case;
    /// no profile says "No One".</summary>
    public static string BotName(string? profile)
    {
        // Checks run in this order: null or empty gives "No One", an exact match on a known bot's
        // Name gives its DisplayName, whitespace-only or "default" gives "Taltedex", and anything
        // else is title-cased. The bot match uses the untrimmed profile.
        if (string.IsNullOrEmpty(profile)) return "No One";
        var bot = Bots.FirstOrDefault(b => b.Name == profile);
        if (bot != null) return bot.DisplayName;
        var trimmed = profile.Trim();
        // Whitespace-only and "default" profiles both read as "Taltedex".
        if (trimmed.Length == 0 || trimmed == "default") return "Taltedex";
        // Dashes and underscores become spaces, runs of spaces collapse, and only each word's
        // first letter is raised. For example, "code_review-bot" becomes "Code Review Bot" and
        // "my-BOT" becomes "My BOT".
        return string.Join(" ", trimmed.Replace('-', ' ').Replace('_', ' ')
            .Split(' ', StringSplitOptions.RemoveEmptyEntries)
            .Select(w => char.ToUpperInvariant(w[0]) + w[1..]));
    }

    /// <summary>A bot's face: the known bot's head, or a head carrying the profile's name. A dashed outline
    /// means "no assignee".</summary>
    public static FrameworkElement Face(string? profile, double size = 20)
    {
        // Only null draws the dashed outline. An empty string still gets a BotHead, and its name
        // comes from BotName as "No One".
        if (profile == null)
        {
            var hat = new Rectangle { Width = size, Height = size, RadiusX = size * 0.28, RadiusY = size * 0.28,
                Stroke = Tertiary, StrokeThickness = 1, StrokeDashArray = new DoubleCollection { 2, 2 },
                VerticalAlignment = VerticalAlignment.Top };
            return hat;
        }
        var head = new BotHead { Width = size, Height = size, VerticalAlignment = VerticalAlignment.Top };
        // A known bot hands the whole Bot to the head. An unknown profile gives only a display
        // name.
        var bot = Bots.FirstOrDefault(b => b.Name == profile);
        if (bot != null) head.Bot = bot;
        else head.DisplayName = BotName(profile);
        return head;
    }

    /// <summary>
    /// Without a root the dialog is never shown. The root has to be set before ShowAsync.
    /// InvalidOperationException and COMException from the show both come back as None.
    /// </summary>
    public static async Task<ContentDialogResult> ShowAsync(XamlRoot? root, ContentDialog dialog)
    {
        if (root == null) return ContentDialogResult.None;
        dialog.XamlRoot = root;
        try { return await dialog.ShowAsync(); }
        catch (InvalidOperationException) { return ContentDialogResult.None; }
        catch (System.Runtime.InteropServices.COMException) { return ContentDialogResult.None; }
    }

    /// <summary>
    /// The close button is the default, so Enter cancels. The result is true only when the action
    /// button was pressed.
    /// </summary>
    public static async Task<bool> ConfirmAsync(XamlRoot root, string title, string message, string action, string cancel = "Cancel")
    {
        var dlg = new ContentDialog
        {
            Title = title, Content = Text(message), PrimaryButtonText = action, CloseButtonText = cancel,
            DefaultButton = ContentDialogButton.Close,
        };
        return await ShowAsync(root, dlg) == ContentDialogResult.Primary;
    }

    /// <summary>
    /// "Try Again" appears, and becomes the default, only when retry is given. Retry runs after the
    /// dialog has closed and is awaited, so a retry that fails again can open a fresh FailedAsync.
    /// </summary>
    public static async Task FailedAsync(XamlRoot root, string title, string reason, Func<Task>? retry = null)
    {
        var dlg = new ContentDialog
        {
            Title = title, Content = Text(reason), CloseButtonText = "OK",
            DefaultButton = retry == null ? ContentDialogButton.Close : ContentDialogButton.Primary,
        };
        if (retry != null) dlg.PrimaryButtonText = "Try Again";
        if (await ShowAsync(root, dlg) == ContentDialogResult.Primary && retry != null)
            await retry();
    }

    /// <summary>
    /// Returns the box text on the action button, even when it is empty. Cancel or a failed show
    /// returns null.
    /// </summary>
    public static async Task<string?> PromptAsync(XamlRoot root, string title, string message, string value = "", string action = "OK",
        string placeholder = "")
    {
        var box = new TextBox { Text = value, PlaceholderText = placeholder };
        var panel = new StackPanel { Spacing = 8 };
        panel.Children.Add(Text(message, size: 13, color: Secondary));
        panel.Children.Add(box);
        var dlg = new ContentDialog
        {
            Title = title, Content = panel, PrimaryButtonText = action, CloseButtonText = "Cancel",
            DefaultButton = ContentDialogButton.Primary,
        };
        // Focus and select-all wait for Loaded, since the box is not in the visual tree until the
        // dialog shows. Selecting all lets the user type over the starting value.
        box.Loaded += (_, _) => { box.Focus(FocusState.Programmatic); box.SelectAll(); };
        return await ShowAsync(root, dlg) == ContentDialogResult.Primary ? box.Text : null;
    }

    /// <summary>
    /// Replaces whatever the clipboard holds with the text alone.
    /// </summary>
    public static void Copy(string text)
    {
        var dp = new DataPackage();
        dp.SetText(text);
        Clipboard.SetContent(dp);
    }

    /// <summary>
    /// Gives the Win32 handle of App.Window, for interop calls that need an owner window.
    /// </summary>
    public static nint WindowHandle() => WinRT.Interop.WindowNative.GetWindowHandle(App.Window);
}

/// <summary>One InfoBar posting a short message for a few seconds, with an optional action button.</summary>
internal sealed class NoticeLine
{
    /// <summary>
    /// The bar starts closed and opens only through Show.
    /// </summary>
    public InfoBar Bar { get; } = new()
    {
        IsOpen = false, IsClosable = true, Severity = InfoBarSeverity.Informational,
        Margin = new Thickness(16, 0, 16, 12),
        VerticalAlignment = VerticalAlignment.Bottom, HorizontalAlignment = HorizontalAlignment.Center,
        MaxWidth = 520,
    };
    /// <summary>
    /// Counts Show and Clear calls. Each timer remembers the count from when its Show ran and acts
    /// only if the count is unchanged.
    /// </summary>
    private int _shown;

    public void Show(string text, int seconds = 3, string? title = null, string? action = null, Action? onAction = null)
    {
        // Suppose Show runs at 0s (count 1) and again at 2s (count 2). At 3s the first timer sees
        // 1 ≠ 2 and leaves the bar open, and the second timer closes it at 5s.
        var shown = ++_shown;
        Bar.Title = title ?? "";
        Bar.Message = text;
        if (action != null && onAction != null)
        {
            var button = new Button { Content = action };
            // The bar closes before onAction runs, so an action that calls Show again leaves its
            // own message open.
            button.Click += (_, _) => { Bar.IsOpen = false; onAction(); };
            Bar.ActionButton = button;
        }
        else Bar.ActionButton = null;
        Bar.IsOpen = true;
        // The timer is not awaited, so Show returns right away.
        _ = HideLater(shown, seconds);
    }

    /// <summary>
    /// Raising the counter makes every pending timer a no-op.
    /// </summary>
    public void Clear() { _shown++; Bar.IsOpen = false; Bar.ActionButton = null; }

    private async System.Threading.Tasks.Task HideLater(int shown, int seconds)
    {
        await System.Threading.Tasks.Task.Delay(TimeSpan.FromSeconds(seconds));
        // Closes the bar only if no Show or Clear has happened since this message was posted.
        if (shown == _shown) Bar.IsOpen = false;
    }
}
