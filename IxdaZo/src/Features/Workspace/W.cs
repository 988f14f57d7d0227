using System;
using System.Threading.Tasks;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;

namespace IxdaZo.Features.Workspace;

/// <summary>
/// Shared parts of the side surfaces: theme brushes, a central state
/// card, a loading indicator, a confirmation dialog, and the small
/// text/icon builders every page uses. Kept here so the pages speak one
/// visual language.
/// </summary>
internal static class W
{
    public static T Res<T>(string key) => ThemeBrushes.Res<T>(key);

    /// <summary>
    /// Each access looks the resource up again; nothing is cached here.
    /// </summary>
    public static Brush Secondary => Res<Brush>("TextFillColorSecondaryBrush");
    public static Brush Tertiary => Res<Brush>("TextFillColorTertiaryBrush");
    public static Brush Accent => Res<Brush>("AccentTextFillColorPrimaryBrush");
    public static Brush Green => Res<Brush>("SystemFillColorSuccessBrush");
    public static Brush Red => Res<Brush>("SystemFillColorCriticalBrush");
    public static Brush Orange => Res<Brush>("SystemFillColorCautionBrush");
    public static FontFamily Mono => Res<FontFamily>("CodeFont");

    /// <summary>A text line, trimmed by default; wrap it only where every
    /// word is read (an answer, a reason) and never inside a row of fixed
    /// height, or it grows and throws the row's sizing off.</summary>
    public static TextBlock Text(string text, double size = 14, Brush? color = null,
        bool bold = false, bool wrap = false) =>
        new()
        {
            Text = text, FontSize = size,
            Foreground = color ?? Res<Brush>("HQLabelBrush"),
            FontWeight = bold ? FontWeights.SemiBold : FontWeights.Normal,
            TextWrapping = wrap ? TextWrapping.Wrap : TextWrapping.NoWrap,
            TextTrimming = wrap ? TextTrimming.None : TextTrimming.CharacterEllipsis,
            VerticalAlignment = VerticalAlignment.Center,
        };

    /// <summary>A Segoe Fluent icon, so the surfaces share the language of
    /// the host app.</summary>
    public static FontIcon Glyph(string glyph, double size = 16, Brush? color = null) =>
        new() { Glyph = glyph, FontSize = size, Foreground = color ?? Res<Brush>("HQLabelBrush"),
                VerticalAlignment = VerticalAlignment.Center };

    /// <summary>A quiet icon button for a stage header or a tool row.</summary>
    public static Button BarButton(string glyph, string label, string id)
    {
        var b = new Button { Content = Glyph(glyph, 15), Style = Res<Style>("QuietButtonStyle"),
            Padding = new Thickness(8, 6, 8, 6) };
        // The label doubles as tooltip and accessible name, since the button shows only a glyph.
        ToolTipService.SetToolTip(b, label);
        AutomationProperties.SetName(b, label);
        // The id gives UI automation a stable handle independent of the label text.
        AutomationProperties.SetAutomationId(b, id);
        return b;
    }

    /// <summary>Map symbol names onto Segoe Fluent glyphs.</summary>
    public static string Symbol(string name) => name switch
    {
        "folder" or "folder.badge.questionmark" => "\uE8B7", // Folder
        "arrow.triangle.branch"                 => "\uE8AB", // Fork
        "checkmark.circle"                      => "\uE930", // SkypeCircleCheck
        "terminal"                              => "\uE756", // CommandPrompt
        "lock" or "lock.fill"                   => "\uE72E", // Lock
        "arrow.down.circle"                     => "\uE896", // Download
        "rectangle.on.rectangle"                => "\uE8A7", // Copy
        "square.stack.3d.up"                    => "\uE81E", // Library
        "checkmark.shield" or "shield.lefthalf.filled" => "\uEA18", // Shield
        _                                       => "\uE7BA",
    };

    /// <summary>
    /// The central state card: a glyph, a short title, an explanation, and
    /// the way onward. Every surface uses it for empty, missing, limited and
    /// failed.
    /// </summary>
    public static FrameworkElement State(string symbol, string title, string body,
        (string Title, Action Run)? primary = null, (string Title, Action Run)? secondary = null,
        string id = "workspace.state", Brush? ink = null, Brush? bodyInk = null)
    {
        var panel = new StackPanel
        {
            Spacing = 8, HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center, MaxWidth = 520, Margin = new Thickness(24),
        };
        AutomationProperties.SetAutomationId(panel, id);

        // Secondary by default: the state card is chrome, and a primary icon
        // there would be the strongest colour on a screen that means "nothing
        // to see". The caller widens this only for a failure worth noticing.
        panel.Children.Add(new FontIcon
        {
            Glyph = Symbol(symbol), FontSize = 40,
            Foreground = bodyInk ?? Secondary,
            HorizontalAlignment = HorizontalAlignment.Center,
            Margin = new Thickness(0, 0, 0, 6),
        });
        panel.Children.Add(new TextBlock
        {
            Text = title, FontSize = 20, FontWeight = FontWeights.SemiBold,
            TextAlignment = TextAlignment.Center, TextWrapping = TextWrapping.Wrap,
            Foreground = ink ?? Res<Brush>("HQLabelBrush"),
            HorizontalAlignment = HorizontalAlignment.Center,
        });
        // An empty body adds no block, so Spacing leaves no blank gap under the title.
        if (body.Length > 0)
        {
            panel.Children.Add(new TextBlock
            {
                Text = body, FontSize = 14, Foreground = bodyInk ?? Secondary,
                TextAlignment = TextAlignment.Center, TextWrapping = TextWrapping.Wrap,
                HorizontalAlignment = HorizontalAlignment.Center,
            });
        }

        // Buttons stack vertically and centred, so long titles do not push the card wider than
        // MaxWidth.
        var row = new StackPanel
        {
            Orientation = Orientation.Vertical, Spacing = 8,
            HorizontalAlignment = HorizontalAlignment.Center,
            Margin = new Thickness(0, 8, 0, 0),
        };
        if (primary is { } p)
        {
            var b = new Button { Content = p.Title, Style = Res<Style>("AccentButtonStyle"),
                HorizontalAlignment = HorizontalAlignment.Center };
            // Ids derive from the card's id, e.g. "workspace.state" gives
            // "workspace.state.primary".
            AutomationProperties.SetAutomationId(b, $"{id}.primary");
            b.Click += (_, _) => p.Run();
            row.Children.Add(b);
        }
        if (secondary is { } s)
        {
            var b = new Button { Content = s.Title, HorizontalAlignment = HorizontalAlignment.Center };
            AutomationProperties.SetAutomationId(b, $"{id}.secondary");
            b.Click += (_, _) => s.Run();
            row.Children.Add(b);
        }
        // Added only with a button, or its top margin would leave space under the text.
        if (row.Children.Count > 0) panel.Children.Add(row);
        return panel;
    }

    /// <summary>A small indeterminate ring with a word beside it; the
    /// loading state when the page has nothing true to measure against.</summary>
    public static FrameworkElement Loading(string? words = null)
    {
        var s = new StackPanel { Spacing = 10, HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center };
        AutomationProperties.SetAutomationId(s, "workspace.loading");
        s.Children.Add(new ProgressRing { IsActive = true, Width = 28, Height = 28 });
        // Without words the ring stands alone.
        if (words is not null)
            s.Children.Add(new TextBlock { Text = words, Foreground = Secondary,
                HorizontalAlignment = HorizontalAlignment.Center });
        return s;
    }

    /// <summary>
    /// Show a confirmation and wait for it. A destructive action is never
    /// the default button.
    ///
    /// Returns false when there is no root to show the dialog in, or when
    /// the dialog cannot be shown; the action then simply does not happen
    /// and the user can ask again.
    /// </summary>
    public static async Task<bool> AskAsync(XamlRoot root, string title, string message,
        string? action = null, bool destructive = false, TextBox? field = null)
    {
        // The parameter is not nullable, but a page not yet in a tree can still pass null.
        if (root is null) return false;
        var panel = new StackPanel { Spacing = 10 };
        if (message.Length > 0)
            panel.Children.Add(new TextBlock { Text = message, TextWrapping = TextWrapping.Wrap });
        if (field is not null) panel.Children.Add(field);

        var dialog = new ContentDialog
        {
            Title = title, Content = panel, XamlRoot = root,
            CloseButtonText = action is null ? "OK" : "Cancel",
            PrimaryButtonText = action ?? "",
            DefaultButton = action is null || destructive
                ? ContentDialogButton.Close : ContentDialogButton.Primary,
        };
        // ShowAsync throws when another ContentDialog is already open, or the root is gone; both
        // count as not confirmed.
        try { return await dialog.ShowAsync() == ContentDialogResult.Primary; }
        catch (Exception ex) when (ex is InvalidOperationException or System.Runtime.InteropServices.COMException)
        { return false; }
    }
}
