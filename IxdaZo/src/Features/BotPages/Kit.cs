using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Taltedex.Core.BotPages;
using Taltedex.Core.Model;
using IxdaZo.Controls;
using IxdaZo.Services;
using Microsoft.UI;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Shapes;
using Windows.ApplicationModel.DataTransfer;

namespace IxdaZo.Features.BotPages;

/// <summary>
/// Server room primitives (03-design.md §7) — the shared building blocks
/// the nine bot pages reach for, like Services/CardViews.cs is for the
/// kanban cards. Keeps the pages phrasing one kit so they read as one HQ.
/// </summary>
public static class Kit
{
    /// <summary>Readable column width (design §2) — the content column never
    /// reads wider than ~680pt; the split view's detail pane grows.</summary>
    public const double ReadableWidth = 680;

    /// <summary>Design §10.1's phrasing — one word for the rule everywhere.</summary>
    public const string SlowPage = "Still loading… Your gateway is taking longer than usual.";

    public static T Res<T>(string key) => ThemeBrushes.Res<T>(key);

    public static Brush Secondary => Res<Brush>("TextFillColorSecondaryBrush");
    public static Brush Tertiary => Res<Brush>("TextFillColorTertiaryBrush");
    public static Brush Accent => Res<Brush>("AccentTextFillColorPrimaryBrush");
    /// <summary>
    /// Each read builds a new brush, so no instance is shared between callers.
    /// </summary>
    public static Brush Red => new SolidColorBrush(ColorHelper.FromArgb(255, 229, 62, 62));
    public static Brush Orange => new SolidColorBrush(ColorHelper.FromArgb(255, 240, 138, 0));
    public static Brush Green => new SolidColorBrush(ColorHelper.FromArgb(255, 48, 185, 77));

    // MARK: Text blocks

    public static TextBlock Text(string text, double size = 14, Brush? color = null, bool bold = false,
        bool wrap = true, int maxLines = 0) => new()
    {
        Text = text, FontSize = size,
        FontWeight = bold ? FontWeights.SemiBold : FontWeights.Normal,
        TextWrapping = wrap ? TextWrapping.Wrap : TextWrapping.NoWrap,
        TextTrimming = TextTrimming.CharacterEllipsis, MaxLines = maxLines,
        Foreground = color ?? Res<Brush>("HQLabelBrush"),
        IsTextSelectionEnabled = false,
    };

    /// <summary>Monospaced text for values (design §7: hashes, IDs, paths).</summary>
    public static TextBlock Mono(string text, double size = 12) => new()
    {
        Text = text, FontSize = size, FontFamily = Res<FontFamily>("CodeFont"),
        TextWrapping = TextWrapping.Wrap, IsTextSelectionEnabled = true,
    };

    public static TextBlock SectionLabel(string text) => new()
    {
        Text = text, FontSize = 12, FontWeight = FontWeights.SemiBold, Foreground = Secondary,
        Margin = new Thickness(12, 16, 0, 6),
    };

    /// <summary>The small footer under a card — a state change made, or a
    /// failure worth explaining (design §11.5's heard-note, naturalized).</summary>
    public static TextBlock Footer(string text, Brush? color = null) => new()
    {
        Text = text, FontSize = 12, Foreground = color ?? Secondary,
        TextWrapping = TextWrapping.Wrap, Margin = new Thickness(12, 6, 12, 0),
    };

    // MARK: Cards and rows

    /// <summary>A carded group: hairline separators between rows (00d's
    /// `.group`).</summary>
    public static Border Card(params UIElement[] rows)
    {
        var stack = new StackPanel();
        for (int i = 0; i < rows.Length; i++)
        {
            // A hairline goes before every row but the first, so n rows get n-1 separators. With
            // no rows the card is an empty bordered box.
            if (i > 0)
                stack.Children.Add(new Border
                {
                    Height = 1, Background = Res<Brush>("DividerStrokeColorDefaultBrush"),
                    Margin = new Thickness(14, 0, 0, 0),
                });
            stack.Children.Add(rows[i]);
        }
        return new Border
        {
            Child = stack, CornerRadius = new CornerRadius(8), BorderThickness = new Thickness(1),
            Background = Res<Brush>("CardBackgroundFillColorDefaultBrush"),
            BorderBrush = Res<Brush>("CardStrokeColorDefaultBrush"),
        };
    }

    /// <summary>A row: label left, optional value right, 14pt padding,
    /// 44pt minimum (CaptureRow is the view-code home for this). The value
    /// side shrinks and ellipsizes before the label does.</summary>
    public static Grid Row(UIElement left, UIElement? right = null, double minHeight = 44)
    {
        var grid = new Grid
        {
            Padding = new Thickness(14, 8, 14, 8), MinHeight = minHeight, ColumnSpacing = 12,
            ColumnDefinitions =
            {
                new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) },
                new ColumnDefinition { Width = GridLength.Auto },
            },
        };
        // Both sides are centred vertically so a short value lines up with a taller or wrapped
        // label in the 44 minimum height.
        if (left is FrameworkElement le) le.VerticalAlignment = Microsoft.UI.Xaml.VerticalAlignment.Center;
        grid.Children.Add(left);
        if (right != null)
        {
            if (right is FrameworkElement re) re.VerticalAlignment = Microsoft.UI.Xaml.VerticalAlignment.Center;
            Grid.SetColumn((FrameworkElement)right, 1);
            grid.Children.Add(right);
        }
        return grid;
    }

    /// <summary>A display row — label left, value right (00d's `.f-row`).</summary>
    public static Grid Fact(string label, string value, bool copyable = true)
    {
        var v = Text(value, 14, Secondary, wrap: true);
        v.TextAlignment = TextAlignment.Right;
        v.HorizontalAlignment = Microsoft.UI.Xaml.HorizontalAlignment.Right;
        var grid = Row(Text(label), v);
        // One automation name for the whole row, so a screen reader announces label and value
        // together, e.g. "Model, gpt-4".
        AutomationProperties.SetName(grid, label + ", " + value);
        // The copy menu copies the value alone, not the label.
        if (copyable) grid.ContextFlyout = CopyMenu(value);
        return grid;
    }

    public static MenuFlyout CopyMenu(string value)
    {
        var copy = new MenuFlyoutItem { Text = "Copy", Icon = new FontIcon { Glyph = "\uE8C8" } };
        copy.Click += (_, _) => CopyText(value);
        return new MenuFlyout { Items = { copy } };
    }

    public static void CopyText(string value)
    {
        var package = new DataPackage();
        package.SetText(value);
        // Replaces whatever the clipboard held with plain text only.
        Clipboard.SetContent(package);
    }

    /// <summary>A chevron for rows that push the detail pane.</summary>
    public static FontIcon Chevron() => new()
    {
        Glyph = "\uE76C", FontSize = 11, Foreground = Tertiary,
    };

    /// <summary>A row that opens a detail: full-width plain button, 44pt
    /// minimum, chevron right — the causes–repair control left-to-right, and
    /// a link row for the countable type stats.</summary>
    public static Button LinkRow(UIElement content, Action open, bool chevron = true,
        string? name = null)
    {
        var row = Row(content, chevron ? Chevron() : null);
        // The button supplies the 14/8 padding and the 44 minimum height, so the inner row's
        // padding is zeroed to avoid doubling it.
        row.Padding = new Thickness(0);
        var button = new Button
        {
            Content = row, HorizontalAlignment = Microsoft.UI.Xaml.HorizontalAlignment.Stretch,
            HorizontalContentAlignment = Microsoft.UI.Xaml.HorizontalAlignment.Stretch,
            Background = new SolidColorBrush(Colors.Transparent),
            BorderThickness = new Thickness(0),
            Padding = new Thickness(14, 8, 14, 8),
            MinHeight = 44, CornerRadius = new CornerRadius(8),
        };
        if (name != null) AutomationProperties.SetName(button, name);
        button.Click += (_, _) => open();
        return button;
    }

    /// <summary>A flat push — accent when primary, secondary otherwise, red
    /// when destructive.</summary>
    public static Button Push(string title, Action click, bool accent = false, bool destructive = false)
    {
        var b = new Button { Content = title };
        if (accent) b.Style = Res<Style>("AccentButtonStyle");
        if (destructive) b.Foreground = Red;
        b.Click += (_, _) => click();
        return b;
    }

    // MARK: Messaging

    /// <summary>`● text` — a status dot beside wrapping text (00d's
    /// `.status`; design §8.5).</summary>
    public static StackPanel StatusLine(string text, Brush dot, bool error = false, int lines = 2) =>
        new()
        {
            Orientation = Microsoft.UI.Xaml.Controls.Orientation.Horizontal, Spacing = 6,
            Children = { new Ellipse { Width = 8, Height = 8, Fill = dot, VerticalAlignment = Microsoft.UI.Xaml.VerticalAlignment.Center },
                Text(text, 13, error ? Red : Secondary, wrap: true, maxLines: lines) },
        };

    // MARK: Pages

    /// <summary>
    /// A page: a centered, readable-width VerticalStackPanel in a
    /// ScrollViewer — content centers at 680 pt in a wide split (§2).
    /// </summary>
    public static ScrollViewer Column(out StackPanel content, double width = ReadableWidth)
    {
        content = new StackPanel
        {
            MaxWidth = width,
            Padding = new Thickness(20, 8, 20, 28),
            HorizontalAlignment = Microsoft.UI.Xaml.HorizontalAlignment.Stretch,
        };
        // Disabling horizontal scrolling constrains the content to the viewport width so text
        // wraps. A stretched panel with a MaxWidth narrower than the viewport centres itself.
        return new ScrollViewer { Content = content, HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled };
    }

    /// <summary>An empty or error state — rendered as a page's content,
    /// never a dialog (design §10 line 4, §11.2).</summary>
    public static FrameworkElement State(string glyph, string title, string text,
        params Button[] actions)
    {
        var heading = Text(title, 18, bold: true, wrap: true);
        heading.TextAlignment = TextAlignment.Center;
        var stack = new StackPanel
        {
            Spacing = 8,
            HorizontalAlignment = Microsoft.UI.Xaml.HorizontalAlignment.Center,
            VerticalAlignment = Microsoft.UI.Xaml.VerticalAlignment.Center,
            MaxWidth = 440, Margin = new Thickness(20, 40, 20, 60),
            Children =
            {
                new FontIcon { Glyph = glyph, FontSize = 36, Foreground = Tertiary,
                    Margin = new Thickness(0, 0, 0, 4) },
                heading,
            },
        };
        // An empty body text adds no paragraph, leaving only glyph and title.
        if (text.Length > 0)
        {
            var body = Text(text, 14, Secondary, wrap: true);
            body.TextAlignment = TextAlignment.Center;
            stack.Children.Add(body);
        }
        // With no actions no button row is added, so no stray 8 top margin is left.
        if (actions.Length > 0)
        {
            var row = new StackPanel
            {
                Orientation = Microsoft.UI.Xaml.Controls.Orientation.Horizontal, Spacing = 8,
                HorizontalAlignment = Microsoft.UI.Xaml.HorizontalAlignment.Center,
                Margin = new Thickness(0, 8, 0, 0),
            };
            foreach (var b in actions) row.Children.Add(b);
            stack.Children.Add(row);
        }
        return stack;
    }

    /// <summary>An error banner (design §11.2, §11.8) — rendered as a
    /// page's content, never a dialog. "Not available" is honest-limit
    /// §5's shared banner (`PagesRest.NotAvailableBody`).</summary>
    public static FrameworkElement Error(string title, string reason, Action retry,
        string? page = null, string? glyph = null)
    {
        // Only this exact reason text takes the not-available path. Any other wording, even a near
        // match, falls through to the error state with Try Again and Copy Details.
        if (reason == "Not available on this Taltedex. Updating Taltedex may add it.")
            return State(glyph ?? "\uE7BA", "Not Available on This Taltedex",
                PagesRest.NotAvailableBody(page ?? PagesRest.PageName(title)));
        var copy = new Button { Content = "Copy Details" };
        // The button reads "Copied" for 2000 ms, then reverts. Each click starts its own delay, so
        // quick repeat clicks revert on the first delay's schedule.
        copy.Click += async (_, _) =>
        {
            CopyText(title + "\n" + reason);
            copy.Content = "Copied";
            await Task.Delay(2000);
            copy.Content = "Copy Details";
        };
        return State("\uE7BA", title, reason, Push("Try Again", retry), copy);
    }

    /// <summary>A search that found nothing (design §9.5, §10.6).</summary>
    public static FrameworkElement SearchMiss(string words) => State("\uE721",
        ListSearch.MissTitle(words), "Check the spelling, or try another word.");

    /// <summary>
    /// The first load, and only the first load (design §10.1 line 1):
    /// column-width rounded bars under 'Loading…' plus the slow-load
    /// message at 15 s — offering Try Again once the retry arrives
    /// (design §5.4), since the spinner may otherwise turn forever.
    /// </summary>
    public static FrameworkElement Loading(string label, Action? retry = null)
    {
        const double readable = ReadableWidth;
        var stack = new StackPanel
        {
            Spacing = 10, MaxWidth = readable, Padding = new Thickness(20, 16, 20, 0),
            HorizontalAlignment = Microsoft.UI.Xaml.HorizontalAlignment.Stretch,
        };
        AutomationProperties.SetName(stack, label);
        // Added above the ring and bars so the slow message and Try Again appear at the top. It
        // stays collapsed until the timer fires.
        var slow = new StackPanel { Spacing = 6, Visibility = Visibility.Collapsed };
        slow.Children.Add(Text(SlowPage, 13, Secondary));
        if (retry != null) slow.Children.Add(Push("Try Again", retry));
        stack.Children.Add(slow);
        stack.Children.Add(new ProgressRing { IsActive = true, Width = 24, Height = 24,
            HorizontalAlignment = Microsoft.UI.Xaml.HorizontalAlignment.Left });
        for (int i = 0; i < 6; i++)
            stack.Children.Add(new Border
            {
                Height = 40, CornerRadius = new CornerRadius(6),
                Background = Res<Brush>("SubtleFillColorSecondaryBrush"),
            });
        // The timer fires once: Tick stops it before revealing the slow message, so the message
        // appears 15 s after the panel loads.
        var timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(15) };
        timer.Tick += (_, _) => { timer.Stop(); slow.Visibility = Visibility.Visible; };
        // Starting on Loaded rather than at construction counts the 15 s from when the placeholder
        // is actually shown. Stopping on Unloaded keeps a removed placeholder from ticking. A
        // reload restarts the count, but the message stays visible once shown.
        stack.Loaded += (_, _) => timer.Start();
        stack.Unloaded += (_, _) => timer.Stop();
        return stack;
    }

    /// <summary>A bot picker row: the selected bot's head and the title
    /// left, a combo box of the bots right; a pick reports the bot's name.</summary>
    public static Grid BotPicker(string title, IReadOnlyList<Bot> bots, string selected,
        Action<string> changed)
    {
        var box = new ComboBox { MinWidth = 180 };
        foreach (var bot in bots)
            box.Items.Add(new ComboBoxItem { Content = bot.DisplayName, Tag = bot.Name });
        // FindIndex gives -1 for a name not in the list, which clamps to 0. An unknown selection
        // shows the first bot in the box while the head below gets no BotHead.
        box.SelectedIndex = Math.Max(0, bots.ToList().FindIndex(b => b.Name == selected));
        AutomationProperties.SetName(box, title);
        // Subscribed after the initial SelectedIndex, so building the picker never reports a
        // change. Only later user picks call `changed`. Items without a string Tag are ignored.
        box.SelectionChanged += (_, _) =>
        {
            if (box.SelectedItem is ComboBoxItem item && item.Tag is string name) changed(name);
        };
        var head = new StackPanel
        {
            Orientation = Microsoft.UI.Xaml.Controls.Orientation.Horizontal, Spacing = 12,
        };
        var current = bots.FirstOrDefault(b => b.Name == selected);
        if (current != null)
            head.Children.Add(new BotHead { Bot = current, DisplayName = current.DisplayName,
                Width = 28, Height = 28 });
        head.Children.Add(new TextBlock { Text = title,
            VerticalAlignment = Microsoft.UI.Xaml.VerticalAlignment.Center });
        return Row(head, box);
    }

    // MARK: Dialogs

    /// <summary>
    /// A dialog on the given host's XamlRoot. The ShowAsync race signature
    /// (COMException "already showing") is caught and skipped — the queued
    /// action is simply dropped, the repo's Confirmations.cs handling.
    /// </summary>
    public static async Task<ContentDialogResult> Show(XamlRoot? root, ContentDialog dialog)
    {
        // Without a XamlRoot nothing is shown, and the result is None. Confirm then answers false
        // and Failure skips its retry.
        if (root == null) return ContentDialogResult.None;
        dialog.XamlRoot = root;
        try
        {
            return await dialog.ShowAsync();
        }
        catch (Exception ex) when (ex is InvalidOperationException || ex is System.Runtime.InteropServices.COMException)
        {
            // Swallowed failures also return None, so a dialog that could not open reads as
            // cancelled, never as confirmed.
            AppLog.Note("pages", "a dialog was already open");
            return ContentDialogResult.None;
        }
    }

    public static async Task<bool> Confirm(XamlRoot? root, string title, string message,
        string action, bool destructive = true)
    {
        // With destructive true the Close (Cancel) button is the default, so Enter cancels. Only
        // an explicit click on the action button returns true.
        var result = await Show(root, new ContentDialog
        {
            Title = title, Content = Text(message),
            PrimaryButtonText = action, CloseButtonText = "Cancel",
            DefaultButton = destructive ? ContentDialogButton.Close : ContentDialogButton.Primary,
        });
        return result == ContentDialogResult.Primary;
    }

    /// <summary>A failure dialog, naming the action that failed (design §8.7).</summary>
    public static async Task Failure(XamlRoot? root, string title, string reason, Func<Task>? retry = null)
    {
        var dialog = new ContentDialog
        {
            Title = title, Content = Text(reason),
            CloseButtonText = "OK", DefaultButton = ContentDialogButton.Close,
        };
        if (retry != null) dialog.PrimaryButtonText = "Try Again";
        // Retry runs only when a retry was given and the user chose Try Again. Closing, Escape or
        // a dialog that never opened all skip it.
        if (await Show(root, dialog) == ContentDialogResult.Primary && retry != null) await retry();
    }

    /// <summary>
    /// A lightweight HUD — 'Written' after a successful toggle (01 §4.2),
    /// 'Copied' after Copy Key. The repo's TeachingTip-HUD pattern
    /// (Integration/Windowing.cs ShowHud).
    /// </summary>
    public static void Hud(Panel? host, string text)
    {
        // The tip must sit in a live panel to open, so with no host nothing is shown.
        if (host == null) return;
        var tip = new TeachingTip { Title = text, IsLightDismissEnabled = true,
            PreferredPlacement = TeachingTipPlacementMode.Bottom };
        host.Children.Add(tip);
        tip.IsOpen = true;
        // The tip is closed and removed from the host after 1.6 s. Light dismiss may close it
        // sooner, but removal still waits for the timer, so the host holds no leftover tips.
        var timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1.6) };
        timer.Tick += (_, _) =>
        {
            timer.Stop(); tip.IsOpen = false;
            host.Children.Remove(tip);
        };
        timer.Start();
    }

    /// <summary>
    /// The Agent page's restart notice (design §8.6, §10.3.2): what
    /// restart: true interrupts plus the two-step restart control, shared
    /// with the kit notice's restart phase so those are the same Row.
    /// </summary>
    /// <param name="text">The text of the first line; shows beside an
    /// orange glyph when `onlyProgress` is false.</param>
    /// <param name="onlyProgress">The per-row gateway-restart notice's
    /// simpler form (design section 10.5): a progress ring and short words
    /// only, no glyph, no restart control.</param>
    public static FrameworkElement RestartNotice(string text, GatewayActionRun run,
        bool canWrite, Action restart, bool onlyProgress = false)
    {
        var stack = new StackPanel { Spacing = 8 };
        // The plain text row; skipped entirely in the progress-only form.
        if (!onlyProgress)
        {
            var line = new StackPanel
            {
                Orientation = Microsoft.UI.Xaml.Controls.Orientation.Horizontal, Spacing = 8,
                Children =
                {
                    new FontIcon { Glyph = "\uE72C", FontSize = 14, Foreground = Orange },
                    Text(text, 14, wrap: true),
                },
            };
            stack.Children.Add(line);
        }
        // A null result means the current phase has no words, and the status row is left out
        // entirely.
        var words = GatewayRestartWords.Words(run.Current);
        if (words is { } w)
        {
            var row = new StackPanel
            {
                Orientation = Microsoft.UI.Xaml.Controls.Orientation.Horizontal, Spacing = 8,
            };
            if (w.Busy) row.Children.Add(new ProgressRing { IsActive = true, Width = 16, Height = 16 });
            // Red for errors, secondary for in-progress or untracked phases, green for any other
            // settled phase.
            row.Children.Add(Text(w.Title, 13, w.Failed ? Red
                : w.Busy || run.Current is GatewayActionRun.Phase.Untracked ? Secondary : Green, wrap: true));
            stack.Children.Add(row);
        }
        // The restart button appears only in the full form, only with write access, and never
        // while a run is busy, so a second restart cannot be started mid-run.
        if (!onlyProgress && canWrite && !run.IsBusy)
        {
            var b = Push("Restart Gateway…", restart);
            b.HorizontalAlignment = Microsoft.UI.Xaml.HorizontalAlignment.Left;
            stack.Children.Add(b);
        }
        return Card(Row(stack));
    }

    /// <summary>The short restart confirmation (design section 10.5): cancel
    /// is the default and the Escape.</summary>
    public static Task<bool> ConfirmRestart(XamlRoot? root) => Confirm(root,
        "Restart Your Gateway?",
        "Bots stop for a moment and running replies are interrupted.", "Restart", destructive: true);

    /// <summary>Return on a text box = the row's primary action (§4 table).</summary>
    public static void OnEnter(Control c, Action run) => c.KeyDown += (_, e) =>
    {
        // Marked handled so the Enter press stops routing further up the tree after running the
        // action.
        if (e.Key == Windows.System.VirtualKey.Enter) { e.Handled = true; run(); }
    };
}
