using Taltedex.Core.Capabilities;
using IxdaZo.Services;
using Microsoft.UI;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Automation.Peers;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using Microsoft.UI.Xaml.Shapes;
using Windows.ApplicationModel.DataTransfer;
using Windows.System;

namespace IxdaZo.Features.Capabilities;

/// <summary>
/// The small kit the pages are built from. Rows are buttons, cards are grouped lists, icons come
/// from the system font: nothing is drawn that the platform would not draw itself. Brushes are read by
/// key at the moment they are used, so the pages follow light and dark without a remount.
/// </summary>
static class Kit
{
    // System Fluent glyphs shared by the Connectors section and its leaf views.
    public const string Chevron = "\uE76C", More = "\uE712", Search = "\uE721", Refresh = "\uE72C",
        Add = "\uE710", Back = "\uE72B", Check = "\uE73E", Plug = "\uE71B", Sparkles = "\uE945",
        Hammer = "\uE90F", Puzzle = "\uEA86", Key = "\uE8D7", Bag = "\uE719", Globe = "\uE774",
        Folder = "\uE8B7", Info = "\uE946", Warning = "\uE7BA", Close = "\uE711", OpenOut = "\uE8A7", Sort = "\uE8CB";

    // ------------------------------------------------------------ Brushes

    public static T Res<T>(string key) => ThemeBrushes.Res<T>(key);

    /// <summary>
    /// Each brush is looked up on every call. Holding one in a field would keep the theme that was
    /// current when it was read.
    /// </summary>
    public static Brush Brush(string key) => Res<Brush>(key);
    public static Brush Primary => Brush("HQLabelBrush");
    public static Brush Secondary => Brush("TextFillColorSecondaryBrush");
    public static Brush Tertiary => Brush("TextFillColorTertiaryBrush");
    public static Brush Accent => Brush("AccentTextFillColorPrimaryBrush");
    public static Brush Critical => Brush("SystemFillColorCriticalBrush");
    public static Brush Caution => Brush("SystemFillColorCautionBrush");
    public static Brush Success => Brush("SystemFillColorSuccessBrush");

    // ------------------------------------------------------------ Primitives

    public static TextBlock Text(string text, double size = 14, bool secondary = false, bool bold = false,
        bool wrap = true, Brush? color = null, bool selectable = false) => new()
    {
        Text = text,
        FontSize = size,
        FontWeight = bold ? FontWeights.SemiBold : FontWeights.Normal,
        TextWrapping = wrap ? TextWrapping.Wrap : TextWrapping.NoWrap,
        TextTrimming = wrap ? TextTrimming.None : TextTrimming.CharacterEllipsis,
        Foreground = color ?? (secondary ? Secondary : Primary),
        IsTextSelectionEnabled = selectable
    };

    public static FontIcon Glyph(string glyph, double size = 14, Brush? color = null) =>
        new() { Glyph = glyph, FontSize = size, Foreground = color ?? Primary };

    /// <summary>A settings section: an optional header, a rounded card of rows, an optional footer note.
    /// <paramref name="headerExtra"/> rides on the right of the header.</summary>
    public static StackPanel Section(string? header, IEnumerable<UIElement> rows, string? footer = null,
        UIElement? headerExtra = null, UIElement? footerElement = null)
    {
        var page = new StackPanel { Spacing = 0, Margin = new Thickness(0, 0, 0, 18) };
        if (header != null || headerExtra != null)
        {
            var head = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, Margin = new Thickness(14, 0, 0, 6) };
            if (header != null)
                head.Children.Add(new TextBlock
                {
                    Text = header,
                    FontSize = 13,
                    FontWeight = FontWeights.SemiBold,
                    Foreground = Secondary
                });
            if (headerExtra != null) head.Children.Add(headerExtra);
            page.Children.Add(head);
        }
        // Rows are materialised once, so the sequence is enumerated a single time. With no rows,
        // no card is drawn at all, only the header and footer parts.
        var list = rows.ToList();
        if (list.Count > 0)
        {
            var stack = new StackPanel();
            for (var i = 0; i < list.Count; i++)
            {
                // A divider goes before every row but the first: three rows get two lines.
                if (i > 0) stack.Children.Add(new Rectangle
                {
                    Height = 1,
                    Fill = Brush("DividerStrokeColorDefaultBrush"),
                    // Rows are inset by their own padding; stop short of that so the line hugs the
                    // content edge rather than spanning the card's rounded corners.
                    Margin = new Thickness(14, 0, 0, 0)
                });
                stack.Children.Add(list[i]);
            }
            page.Children.Add(new Microsoft.UI.Xaml.Controls.Border
            {
                Child = stack,
                CornerRadius = new CornerRadius(8),
                Background = Brush("CardBackgroundFillColorDefaultBrush"),
                BorderBrush = Brush("CardStrokeColorDefaultBrush"),
                BorderThickness = new Thickness(1)
            });
        }
        // A null or empty footer adds nothing.
        if (footer is { Length: > 0 }) page.Children.Add(new TextBlock
        {
            Text = footer,
            FontSize = 12,
            Foreground = Secondary,
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(14, 6, 14, 0)
        });
        if (footerElement is not null)
        {
            // The footer sits in the section's left inset, matching the note text above it.
            footerElement.SetValue(FrameworkElement.MarginProperty, new Thickness(14, 6, 14, 0));
            page.Children.Add(footerElement);
        }
        return page;
    }

    /// <summary>A child in a row's own padded cell.</summary>
    public static Microsoft.UI.Xaml.Controls.Border Pad(UIElement child, double vertical = 9) =>
        new() { Child = child, Padding = new Thickness(14, vertical, 12, vertical) };

    /// <summary>A generic row: a leading element, wrapped title and subtitle, a trailing element, and an
    /// optional chevron. With a <paramref name="click"/> the whole row is one button; without, it is a
    /// static line. A <paramref name="tint"/> colours the title, as for a row that acts like a link.</summary>
    public static UIElement Row(string title, string? subtitle = null, UIElement? leading = null,
        UIElement? trailing = null, Action? click = null, bool chevron = false, string? tip = null,
        bool boldTitle = false, Brush? subtitleColor = null, UIElement? subtitleElement = null,
        bool mono = false, int subtitleLines = 2, Brush? tint = null)
    {
        // Icon | middle (which takes all the spare width) | a compact cluster at the end.
        var grid = new Grid { ColumnSpacing = 12 };
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        // With no column set, the leading element sits in the first, auto-width column.
        if (leading != null) grid.Children.Add(leading);

        var middle = new StackPanel { Spacing = 1, VerticalAlignment = VerticalAlignment.Center };
        var t = Text(title, 14, bold: boldTitle, color: tint);
        if (mono) t.FontFamily = Res<Microsoft.UI.Xaml.Media.FontFamily>("CodeFont");
        middle.Children.Add(t);
        if (subtitleElement != null)
        {
            // An element of the caller's in place of the plain subtitle.
            middle.Children.Add(subtitleElement);
        }
        else if (!string.IsNullOrEmpty(subtitle))
        {
            // Text sets no-wrap here, but the next lines switch it to wrapping. The result wraps
            // up to subtitleLines lines and ellipsises the last.
            var s = Text(subtitle, 12, wrap: false, color: subtitleColor ?? Secondary);
            // A line cap stops a long description stretching the rows and wrecking the layout.
            s.MaxLines = subtitleLines;
            s.TextWrapping = TextWrapping.Wrap;
            s.TextTrimming = TextTrimming.CharacterEllipsis;
            middle.Children.Add(s);
        }
        Grid.SetColumn(middle, 1);
        grid.Children.Add(middle);

        var tail = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, VerticalAlignment = VerticalAlignment.Center };
        if (trailing != null) tail.Children.Add(trailing);
        if (chevron) tail.Children.Add(Glyph(Chevron, 12, Tertiary));
        Grid.SetColumn(tail, 2);
        grid.Children.Add(tail);

        // The tooltip hangs on the title block only, not the leading or trailing elements.
        if (tip != null) ToolTipService.SetToolTip(middle, tip);

        // The static row's padding equals the button's padding below, so clickable and static rows
        // line up in one card.
        if (click == null) return Pad(grid);

        var button = new Microsoft.UI.Xaml.Controls.Button
        {
            Content = grid,
            HorizontalAlignment = HorizontalAlignment.Stretch,
            HorizontalContentAlignment = HorizontalAlignment.Stretch,
            Background = new SolidColorBrush(Colors.Transparent),
            BorderThickness = new Thickness(0),
            Padding = new Thickness(14, 9, 12, 9),
            CornerRadius = new CornerRadius(0)
        };
        // Assistive technology hears only the title, not the subtitle or trailing content.
        AutomationProperties.SetName(button, title);
        button.Click += (_, _) => click();
        return button;
    }

    /// <summary>A toggle row whose whole right side is the switch.</summary>
    public static ToggleSwitch Switch(bool on, string name, Action<bool> changed, bool enabled = true)
    {
        // Empty on and off content with a zero MinWidth removes the switch's label and the width
        // reserved for it. The -8 right margin pushes it into the row's end padding.
        var sw = new ToggleSwitch
        {
            IsOn = on,
            OnContent = "",
            OffContent = "",
            MinWidth = 0,
            IsEnabled = enabled,
            Margin = new Thickness(0, 0, -8, 0)
        };
        AutomationProperties.SetName(sw, name);
        var ready = false;
        sw.Loaded += (_, _) => ready = true;
        // Toggled events raised before the switch has loaded are dropped through the ready flag,
        // so only user flips after load reach the callback.
        sw.Toggled += (_, _) => { if (ready && sw.IsOn != on) { on = sw.IsOn; changed(on); } };
        return sw;
    }

    /// <summary>A row whose trailing element is a switch.</summary>
    public static UIElement SwitchRow(string title, bool on, Action<bool> changed, bool enabled = true,
        string? subtitle = null, bool bold = false) =>
        Row(title, subtitle, trailing: Switch(on, title, changed, enabled), boldTitle: bold, subtitleLines: 2);

    /// <summary>A plain command button for a row or a card footer.</summary>
    public static Microsoft.UI.Xaml.Controls.Button Button(string title, Action click, bool accent = false,
        bool enabled = true, string? name = null)
    {
        var b = new Microsoft.UI.Xaml.Controls.Button { Content = title, IsEnabled = enabled };
        if (accent) b.Style = Res<Style>("AccentButtonStyle");
        AutomationProperties.SetName(b, name ?? title);
        b.Click += (_, _) => click();
        return b;
    }

    /// <summary>A hyperlink-styled button that runs its action.</summary>
    public static HyperlinkButton Link(string title, Action click)
    {
        var h = new HyperlinkButton { Content = title, Padding = new Thickness(0) };
        h.Click += (_, _) => click();
        return h;
    }

    /// <summary>A row that browses to something else: an accent title, an optional count and a trailing chevron.</summary>
    public static UIElement BrowseRow(string title, int? count, Action click, string? name = null)
    {
        var grid = new Grid();
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.Children.Add(Text(title, 14, color: Accent));
        var tail = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        // N0 groups by the current culture, so 1234 shows as "1,234" under en-US. A null count
        // shows no number; zero shows "0".
        if (count is { } n) tail.Children.Add(Text(n.ToString("N0"), 14, secondary: true));
        tail.Children.Add(Glyph(Chevron, 12, Tertiary));
        Grid.SetColumn(tail, 1);
        grid.Children.Add(tail);

        var b = new Microsoft.UI.Xaml.Controls.Button
        {
            Content = grid,
            HorizontalAlignment = HorizontalAlignment.Stretch,
            HorizontalContentAlignment = HorizontalAlignment.Stretch,
            Background = new SolidColorBrush(Colors.Transparent),
            BorderThickness = new Thickness(0),
            Padding = new Thickness(14, 10, 12, 10)
        };
        AutomationProperties.SetName(b, name ?? title);
        b.Click += (_, _) => click();
        return b;
    }

    /// <summary>An inline notice: an icon, a message, an optional single action, and a close button.</summary>
    public static UIElement Notice(string text, string glyph = Info, Brush? tint = null,
        string? action = null, Action? run = null, Action? close = null)
    {
        var grid = new Grid { ColumnSpacing = 10 };
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.Children.Add(Glyph(glyph, 16, tint ?? Success));

        var stack = new StackPanel { Spacing = 8 };
        stack.Children.Add(Text(text, 13));
        // The action button appears only when both its words and its action are given.
        if (action != null && run != null)
        {
            stack.Children.Add(new Microsoft.UI.Xaml.Controls.Button { Content = action, HorizontalAlignment = HorizontalAlignment.Left }
                .Also(b => b.Click += (_, _) => run()));
        }
        Grid.SetColumn(stack, 1);
        grid.Children.Add(stack);

        // Without a close action there is no close button, and the third column stays empty.
        if (close != null)
        {
            var x = new Microsoft.UI.Xaml.Controls.Button
            {
                Content = Glyph(Close, 10),
                Background = new SolidColorBrush(Colors.Transparent),
                BorderThickness = new Thickness(0),
                VerticalAlignment = VerticalAlignment.Top
            };
            AutomationProperties.SetName(x, "Close");
            ToolTipService.SetToolTip(x, "Close");
            x.Click += (_, _) => close();
            Grid.SetColumn(x, 2);
            grid.Children.Add(x);
        }
        return Pad(grid, 10);
    }

    /// <summary>
    /// Returns the same instance, so a control can be configured inside an object expression.
    /// </summary>
    public static T Also<T>(this T value, Action<T> act) { act(value); return value; }

    /// <summary>A page that could not load: one reason and a way out, so it is never a blank screen.</summary>
    public static UIElement LoadError(string title, string reason, Action retry)
    {
        var stack = new StackPanel { Spacing = 6 };
        stack.Children.Add(Text(title, 15, bold: true));
        stack.Children.Add(Text(reason, 13, secondary: true));
        stack.Children.Add(new Microsoft.UI.Xaml.Controls.Button { Content = "Try Again", Margin = new Thickness(0, 4, 0, 0) }
            .Also(b => b.Click += (_, _) => retry()));
        return Section(null, new[] { Pad(stack, 12) });
    }

    /// <summary>A plain explanatory line, secondary by default.</summary>
    public static UIElement Plain(string text, bool secondary = true) => Pad(Text(text, secondary: secondary), 12);

    /// <summary>Placeholder rows for a list that has not loaded yet.</summary>
    public static UIElement Skeletons(int n = 3, string? header = null) =>
        Section(header, Enumerable.Range(0, n).Select(_ =>
        {
            var c = new StackPanel { Spacing = 8 };
            c.Children.Add(new Rectangle { Width = 120, Height = 14, RadiusX = 6, RadiusY = 6, Fill = Brush("SubtleFillColorSecondaryBrush"), HorizontalAlignment = HorizontalAlignment.Left });
            c.Children.Add(new Rectangle { Height = 11, RadiusX = 6, RadiusY = 6, Fill = Brush("SubtleFillColorSecondaryBrush") });
            // Placeholders are hidden from the accessibility tree, so screen readers skip the fake
            // rows.
            AutomationProperties.SetAccessibilityView(c, AccessibilityView.Raw);
            return Pad(c, 12) as UIElement;
        }));

    /// <summary>An indeterminate ring beside a line: a check or a refresh is under way.</summary>
    public static UIElement Busy(string words) => Pad(new StackPanel
    {
        Orientation = Orientation.Horizontal,
        Spacing = 10,
        Children = { new ProgressRing { IsActive = true, Width = 16, Height = 16 }, Text(words, secondary: true) }
    }, vertical: 10);

    // ------------------------------------------------------------ Status

    /// <summary>The small circle beside a status line, drawn from the system's semantic brushes.</summary>
    public static Brush DotBrush(ConnectorTone tone) => tone switch
    {
        ConnectorTone.Good => Success,
        ConnectorTone.Warn => Caution,
        ConnectorTone.Bad => Critical,
        _ => Tertiary
    };

    public static Brush WordsBrush(ConnectorTone tone) => tone switch
    {
        ConnectorTone.Warn => Caution,
        ConnectorTone.Bad => Critical,
        _ => Secondary
    };

    /// <summary>A dot and its words, the wording and colour a check decides on.</summary>
    public static UIElement StatusLine(string words, ConnectorTone tone, string? spoken = null)
    {
        var line = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 };
        line.Children.Add(new Ellipse
        {
            Width = 7,
            Height = 7,
            Fill = DotBrush(tone),
            VerticalAlignment = VerticalAlignment.Center
        });
        line.Children.Add(Text(words, 12, wrap: false, color: WordsBrush(tone)));
        // The spoken name replaces the visible words when given.
        AutomationProperties.SetName(line, spoken ?? words);
        return line;
    }

    /// <summary>The same outcome as a trailing pill: calm colours on neutral ground.</summary>
    public static UIElement Badge(string words, ConnectorTone tone) => new Microsoft.UI.Xaml.Controls.Border
    {
        Child = Text(words, 11, bold: true, wrap: false,
            color: tone is > ConnectorTone.Good and < ConnectorTone.Warn ? Secondary : DotBrush(tone)),
        Padding = new Thickness(8, 2, 8, 2),
        CornerRadius = new CornerRadius(10),
        Background = Brush("SubtleFillColorSecondaryBrush")
    };

    /// <summary>A neutral square with a drawn glyph, for the marketplace rows that carry no picture of
    /// their own.</summary>
    public static UIElement Tile(string glyph, double size = 34) =>
        new Microsoft.UI.Xaml.Controls.Border
        {
            Width = size,
            Height = size,
            CornerRadius = new CornerRadius(size * 0.24),
            Background = Brush("SubtleFillColorSecondaryBrush"),
            Child = Glyph(glyph, size * 0.46, Secondary).Also(g =>
            {
                g.HorizontalAlignment = HorizontalAlignment.Center;
                g.VerticalAlignment = VerticalAlignment.Center;
            })
        };

    /// <summary>A glyph for a name that brings no picture: the first rule the name answers to, read in
    /// this order, else a plug.</summary>
    public static string SymbolFor(string name)
    {
        // Lower-casing with the invariant culture makes the rules match whatever the case of the
        // name and the machine's culture. A null name throws here.
        var lower = name.ToLowerInvariant();
        // Split once into the words the rules recognise.
        var tokens = System.Text.RegularExpressions.Regex.Split(lower, @"[^\p{L}\p{N}]+")
            .Where(t => t.Length > 0).ToArray();
        // A short rule has to start or end one of the name's words; a longer one may sit anywhere in it.
        bool H(string w) => w.Length <= 4 ? tokens.Any(t => t.StartsWith(w) || t.EndsWith(w)) : lower.Contains(w);
        // Rules are tried in array order and the first hit wins, so "file-search" gets the folder,
        // not the search glyph. Rules of four letters or fewer must start or end a word: "Google
        // Maps" splits into "google" and "maps", and "map" starts "maps", so it gets the map
        // glyph. "mongodb" ends with "db". Longer rules match anywhere in the whole lowered name,
        // across word breaks too. With no hit, FirstOrDefault gives a default tuple whose Glyph is
        // null, which falls through to the plug. An empty name has no words and matches nothing.
        return new (string Needle, string Glyph)[]
            {
                ("browser", Globe), ("chrome", Globe), ("web", Globe),
                ("fetch", "\uE896"),
                ("file", Folder), ("drive", Folder),
                ("memory", "\uE8F1"),
                ("terminal", "\uE756"), ("shell", "\uE756"), ("git", "\uE8AB"),
                ("sql", "\uEE94"), ("postgres", "\uEE94"), ("database", "\uEE94"), ("db", "\uEE94"),
                ("time", "\uE823"), ("calendar", "\uE787"),
                ("mail", "\uE715"), ("search", Search),
                ("map", "\uE826"), ("weather", "\uE9CA"),
                ("image", "\uEB9F"), ("photo", "\uEB9F"),
                ("voice", "\uE720"), ("audio", "\uE720"),
                ("note", "\uE70B"), ("think", "\uE8F1")
            }
            .FirstOrDefault(p => H(p.Needle)).Glyph ?? Plug;
    }

    /// <summary>A catalog logo: the picture at the URL the catalog gave, else a drawn glyph chosen by
    /// name.</summary>
    public static UIElement Logo(string? url, string name, double size = 34)
    {
        // Tile geometry scales with size: at 34 the corners are 8.16 and the glyph 15.64.
        var fallback = Tile(SymbolFor(name), size);
        // A URL that does not parse as absolute, or that is not https, never reaches an image
        // source; the drawn tile alone is returned.
        if (url is null || !Uri.TryCreate(url, UriKind.Absolute, out var uri) || uri.Scheme != "https")
            return fallback;

        // An SVG needs its own image source; anything else decodes as a bitmap.
        var grid = new Grid { Width = size, Height = size };
        // The tile goes in first so it lies beneath the picture. It stays visible while the
        // picture loads and after it fails.
        grid.Children.Add(fallback);
        // SVG is chosen by the path's extension alone. AbsolutePath leaves out the query, so
        // "logo.svg?v=2" still counts. Both sources render at twice the layout size: 34 gives 68
        // pixels.
        var source = uri.AbsolutePath.EndsWith(".svg", StringComparison.OrdinalIgnoreCase)
            ? (ImageSource)new SvgImageSource(uri) { RasterizePixelWidth = size * 2, RasterizePixelHeight = size * 2 }
            : new BitmapImage(uri) { DecodePixelWidth = (int)(size * 2) };
        // Branded marks are often dark artwork without their own plate: give the logo a white face so it
        // reads on dark shell chrome; it shows over the drawn tile once the picture opens.
        var face = new Microsoft.UI.Xaml.Controls.Border
        {
            CornerRadius = new CornerRadius(size * 0.24),
            Background = new SolidColorBrush(Colors.White),
            Child = new Image
            {
                Source = source,
                Stretch = Stretch.Uniform,
                Margin = new Thickness(size * 0.12)
            },
            Opacity = 0
        };
        // The face starts at opacity 0 and only shows once its source opens. On failure it is
        // removed, leaving the tile as the whole logo.
        switch (source)
        {
            case BitmapImage b:
                b.ImageOpened += (_, _) => face.Opacity = 1;
                b.ImageFailed += (_, _) => grid.Children.Remove(face);
                break;
            case SvgImageSource svg:
                svg.Opened += (_, _) => face.Opacity = 1;
                svg.OpenFailed += (_, _) => grid.Children.Remove(face);
                break;
        }
        // Added after the tile so it draws on top of it.
        grid.Children.Add(face);
        return grid;
    }

    /// <summary>The page head: the logo, the title, its status and kind, and a description.</summary>
    public static UIElement Header(string title, UIElement logo, (string Words, ConnectorTone Tone)? state,
        string? kind, string description = "")
    {
        var head = new Grid { ColumnSpacing = 14 };
        head.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        head.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        head.Children.Add(logo);

        var name = new StackPanel { Spacing = 5, VerticalAlignment = VerticalAlignment.Center };
        name.Children.Add(Text(title, 20, bold: true));
        var badges = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 };
        // The badge row is added only when it holds something, so an empty row adds no extra
        // spacing under the title.
        if (state is { } st) badges.Children.Add(Badge(st.Words, st.Tone));
        if (kind is not null) badges.Children.Add(Text(kind, 12, secondary: true, wrap: false)
            .Also(t => t.VerticalAlignment = VerticalAlignment.Center));
        if (badges.Children.Count > 0) name.Children.Add(badges);
        Grid.SetColumn(name, 1);
        head.Children.Add(name);

        var stack = new StackPanel { Spacing = 10 };
        stack.Children.Add(head);
        // An empty description adds no line.
        if (description.Length > 0) stack.Children.Add(Text(description, 13, secondary: true));
        return Section(null, new[] { Pad(stack, 12) });
    }

    // ------------------------------------------------------------ Flyout

    /// <summary>Shows a dialog on the given root; without a root, or when another dialog is open there,
    /// it reads as no answer.</summary>
    public static async Task<ContentDialogResult> Show(XamlRoot? root, ContentDialog dialog)
    {
        // Without a root nothing is shown, and the caller sees the same result as a dismissal.
        if (root is null) return ContentDialogResult.None;
        dialog.XamlRoot = root;
        // Only these two exception types are turned into no answer; any other propagates to the
        // caller.
        try { return await dialog.ShowAsync(); }
        catch (Exception ex) when (ex is System.InvalidOperationException or System.Runtime.InteropServices.COMException)
        {
            // Another dialog is already open here; report it rather than surfacing a crash.
            AppLog.Note("capabilities", "a dialog was already open");
            // Callers cannot tell this apart from the user closing the dialog.
            return ContentDialogResult.None;
        }
    }

    /// <summary>A failure the user acknowledges, with an optional retry.</summary>
    public static async void Fail(XamlRoot? root, string title, string reason, Action? retry = null)
    {
        // With no retry, the primary text is empty and the dialog has only OK.
        var dialog = new ContentDialog
        {
            Title = title,
            Content = Text(reason),
            CloseButtonText = "OK",
            DefaultButton = ContentDialogButton.Close,
            PrimaryButtonText = retry != null ? "Try Again" : ""
        };
        // Only the primary button runs the retry; closing, or no dialog at all, does nothing.
        if (await Show(root, dialog) == ContentDialogResult.Primary) retry?.Invoke();
    }

    /// <summary>Asks before an action; true only when the user picks it.</summary>
    public static async Task<bool> Confirm(XamlRoot? root, string title, string message,
        string action, bool destructive = false)
    {
        // For a destructive action the default button is Cancel, so pressing Enter does not run
        // it.
        var dialog = new ContentDialog
        {
            Title = title,
            Content = message is { Length: > 0 } ? Text(message) : null,
            PrimaryButtonText = action,
            CloseButtonText = "Cancel",
            DefaultButton = destructive ? ContentDialogButton.Close : ContentDialogButton.Primary
        };
        if (destructive)
        {
            // Danger is a tint, never a fill: the default button stays the button the user knows.
            dialog.PrimaryButtonStyle = new Style(typeof(Microsoft.UI.Xaml.Controls.Button)).Also(s =>
            {
                // Based on the default button style, so the button keeps its usual shape and fill
                // and only its text turns critical.
                s.BasedOn = Res<Style>("DefaultButtonStyle");
                s.Setters.Add(new Setter(Control.ForegroundProperty, Critical));
            });
        }
        // Cancel, dismissal, a missing root or a busy root all give false.
        return await Show(root, dialog) == ContentDialogResult.Primary;
    }
    /// <summary>Opens a link in the system's default app.</summary>
    public static async void Open(string url)
    {
        // A string that does not parse as absolute is dropped without notice, and a failed launch
        // is swallowed.
        if (Uri.TryCreate(url, UriKind.Absolute, out var uri))
            try { await Launcher.LaunchUriAsync(uri); }
            catch (Exception)
            {
            }
    }

    /// <summary>Copy text to the clipboard.</summary>
    public static void Copy(string text)
    {
        var pkg = new DataPackage();
        pkg.SetText(text);
        Clipboard.SetContent(pkg);
    }

    /// <summary>The clipboard as text, trimmed; a clipboard without text or one that cannot be read
    /// reads as nothing at all rather than an error.</summary>
    public static async Task<string?> Paste()
    {
        try
        {
            var content = Clipboard.GetContent();
            // Only a clipboard that offers text is read. The text comes back trimmed, and any
            // other content gives null.
            return content.Contains(StandardDataFormats.Text) ? (await content.GetTextAsync()).Trim() : null;
        }
        catch (Exception)
        {
            // Any failure reading the clipboard reads as nothing.
            return null;
        }
    }

    // ------------------------------------------------------------ Rows and states

    /// <summary>A menu item with an optional glyph.</summary>
    public static MenuFlyoutItem Item(string text, string? glyph, Action click, bool enabled = true)
    {
        var item = new MenuFlyoutItem { Text = text, IsEnabled = enabled };
        // A null glyph leaves the item without an icon.
        if (glyph is not null) item.Icon = new FontIcon { Glyph = glyph };
        item.Click += (_, _) => click();
        return item;
    }

    /// <summary>
    /// The item flips its own check mark on click. The callback is not handed the new state, so the
    /// caller tracks it.
    /// </summary>
    public static ToggleMenuFlyoutItem CheckItem(string text, bool on, Action click, bool enabled = true)
    {
        var item = new ToggleMenuFlyoutItem { Text = text, IsChecked = on, IsEnabled = enabled };
        item.Click += (_, _) => click();
        return item;
    }

    /// <summary>A compact rounded action button for a row.</summary>
    public static Microsoft.UI.Xaml.Controls.Button RowAction(string title, Action click, string? name = null)
    {
        var b = new Microsoft.UI.Xaml.Controls.Button
        {
            Content = title,
            Padding = new Thickness(12, 3, 12, 4),
            FontWeight = FontWeights.SemiBold,
            CornerRadius = new CornerRadius(12)
        };
        AutomationProperties.SetName(b, name ?? title);
        b.Click += (_, _) => click();
        return b;
    }

    /// <summary>An indeterminate progress ring.</summary>
    public static UIElement Spinner(double size = 16) => new ProgressRing { IsActive = true, Width = size, Height = size };

    /// <summary>A link that may leave the app. A metadata string can carry any scheme, and a problem card
    /// renders its server's own text, so anything but https or a localhost page is not opened on that
    /// say-so.</summary>
    public static Uri? SafeLink(string? link)
    {
        // A null or relative link gives null.
        if (!Uri.TryCreate(link, UriKind.Absolute, out var uri)) return null;
        if (uri.Scheme == Uri.UriSchemeHttps) return uri;
        // The `or` belongs to the host pattern, so both loopback hosts are accepted only under
        // plain http. Any other scheme or host comes back as null.
        var loopback = uri.Scheme == Uri.UriSchemeHttp && uri.Host is "127.0.0.1" or "localhost";
        return loopback ? uri : null;
    }
}
