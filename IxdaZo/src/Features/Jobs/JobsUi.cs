using Taltedex.Core;
using IxdaZo.Controls;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;

namespace IxdaZo.Features.Jobs
{
    /// Small XAML constructors shared by the page and its sheets. Resource lookups go
    /// through public helpers.
    internal static class JobsUi
    {
        /// <summary>
        /// All resource lookups go through ThemeBrushes, so theme resolution lives in one place.
        /// </summary>
        public static T Res<T>(string key) => ThemeBrushes.Res<T>(key);

        // Real WinUI theme brushes — Fill brushes for areas/controls, Text brushes for type.
        public static Brush Brush(string key) => Res<Brush>(key);
        public static Brush Secondary => Brush("TextFillColorSecondaryBrush");
        public static Brush Tertiary => Brush("TextFillColorTertiaryBrush");
        public static Brush Red => Brush("SystemFillColorCriticalBrush");
        public static Brush Orange => Brush("SystemFillColorCautionBrush");
        public static Brush Accent => Brush("AccentTextFillColorPrimaryBrush");

        /// <summary>
        /// A maxLines of 0 means no line limit. With wrap off, or once maxLines is reached,
        /// overflowing text ends in an ellipsis.
        /// </summary>
        public static TextBlock Text(string text, double size = 14, Brush? color = null,
            bool bold = false, bool wrap = true, int maxLines = 0) => new()
        {
            Text = text,
            FontSize = size,
            FontWeight = bold ? FontWeights.SemiBold : FontWeights.Normal,
            Foreground = color ?? Brush("HQLabelBrush"),
            TextWrapping = wrap ? TextWrapping.Wrap : TextWrapping.NoWrap,
            TextTrimming = TextTrimming.CharacterEllipsis,
            MaxLines = maxLines,
        };

        /// An inset grouped area — a card in a settings form.
        public static Border Card(UIElement child, Thickness? padding = null) => new()
        {
            Child = child,
            Padding = padding ?? new Thickness(16, 10, 16, 10),
            Background = Brush("CardBackgroundFillColorDefaultBrush"),
            BorderBrush = Brush("CardStrokeColorDefaultBrush"),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(10),
        };

        public static TextBlock Header(string text) => new()
        {
            Text = text,
            FontSize = 13,
            FontWeight = FontWeights.SemiBold,
            Margin = new Thickness(16, 16, 0, 6),
        };

        public static Button Quiet(UIElement content, string name, RoutedEventHandler click)
        {
            var b = new Button { Content = content, Style = Res<Style>("QuietButtonStyle") };
            // The same name serves as tooltip and screen-reader name, since the content can be any
            // element, possibly just a glyph.
            ToolTipService.SetToolTip(b, name);
            AutomationProperties.SetName(b, name);
            b.Click += click;
            return b;
        }

        public static FontIcon Glyph(string glyph, double size = 14, Brush? color = null)
        {
            var icon = new FontIcon { Glyph = glyph, FontSize = size };
            // Foreground is left unset when no color is given, so the icon inherits it from its
            // container.
            if (color is not null) icon.Foreground = color;
            return icon;
        }

        /// The Profiles page's bot-head avatar — the real generative identity for that bot
        /// (its deterministic profile form). Falls back to a name wash for a bot the store
        /// hasn't seen — a job moved to a profile created elsewhere.
        public static FrameworkElement Face(string profile, double size)
        {
            var head = new BotHead { Width = size, Height = size, VerticalAlignment = VerticalAlignment.Top };
            var bot = JobsServices.Bot(profile);
            // A known bot gets its full avatar. An unknown profile gets only a name-based head.
            if (bot is not null) head.Bot = bot;
            else head.DisplayName = JobsServices.BotName(profile);
            // The list row's AutomationProperties.Name already carries the profile — the
            // face would double-read it to a screen reader.
            AutomationProperties.SetAccessibilityView(head, Microsoft.UI.Xaml.Automation.Peers.AccessibilityView.Raw);
            return head;
        }

        /// Grid placement inline, for an element built in the same expression that adds it.
        public static T WithRow<T>(this T element, int row) where T : UIElement { element.SetValue(Grid.RowProperty, row); return element; }
        public static T WithColumn<T>(this T element, int column) where T : UIElement { element.SetValue(Grid.ColumnProperty, column); return element; }
        public static T WithColumnSpan<T>(this T element, int span) where T : UIElement { element.SetValue(Grid.ColumnSpanProperty, span); return element; }

        /// A label/value row, trailing-aligned value.
        public static Grid Labeled(string label, string value, Brush? valueColor = null)
        {
            var row = new Grid { ColumnSpacing = 12, Padding = new Thickness(0, 6, 0, 6) };
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            // The label column sizes to its text, and the value takes the rest.
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            row.Children.Add(Text(label));
            var v = Text(value, color: valueColor ?? Secondary);
            v.HorizontalAlignment = HorizontalAlignment.Right;
            // HorizontalAlignment puts a short value at the right edge, and TextAlignment keeps
            // its wrapped lines right-aligned too.
            v.TextAlignment = Microsoft.UI.Xaml.TextAlignment.Right;
            // This lets the value be selected and copied.
            v.IsTextSelectionEnabled = true;
            Grid.SetColumn(v, 1);
            row.Children.Add(v);
            return row;
        }

        /// <summary>
        /// A 1 px line plus 2 px above and below takes 5 px of height.
        /// </summary>
        public static Border Separator() => new()
        {
            Height = 1,
            Background = Brush("DividerStrokeColorDefaultBrush"),
            Margin = new Thickness(0, 2, 0, 2),
        };
    }
}
