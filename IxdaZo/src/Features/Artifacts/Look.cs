using Microsoft.UI;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Windows.Foundation;
using IxdaZo.Services;

namespace IxdaZo.Features.Artifacts;

/// <summary>Styling the viewer shares so the group bar, the toolbar and the content read as one
/// chrome. Nothing here is parsing — that lives in <c>Taltedex.Core.Artifacts</c>.</summary>
static class Look
{
    public static Brush Brush(string key) => ThemeBrushes.Get(key);
    public static FontFamily Mono => (FontFamily)Application.Current.Resources["CodeFont"];

    /// <summary>A tinted label. The state pages and the viewer all want the same wrapped text;
    /// building it once keeps them from drifting.</summary>
    public static TextBlock Text(string text, double size = 14, string brush = "TextFillColorPrimaryBrush",
        bool semibold = false) => new()
        {
            Text = text,
            FontSize = size,
            Foreground = Brush(brush),
            TextWrapping = TextWrapping.Wrap,
            FontWeight = semibold ? FontWeights.SemiBold : FontWeights.Normal,
        };

    /// <summary>The viewer's small state pages: a glyph, a title, the reason behind it, and the
    /// one or two things that help.</summary>
    public static StackPanel State(string glyph, string title, string words = "",
        (string, Action)? primary = null, (string, Action)? secondary = null)
    {
        var state = new StackPanel { Spacing = 8, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center, MaxWidth = 420, Margin = new Thickness(24) };
        state.Children.Add(new FontIcon { Glyph = glyph, FontSize = 40, Foreground = Brush("TextFillColorTertiaryBrush") });
        var heading = Text(title, 18, semibold: true);
        heading.TextAlignment = TextAlignment.Center;
        heading.HorizontalAlignment = HorizontalAlignment.Center;
        state.Children.Add(heading);
        // With no reason text the body line is left out, so the title sits directly above the
        // buttons.
        if (!string.IsNullOrEmpty(words))
        {
            var body = Text(words, 13, "TextFillColorSecondaryBrush");
            body.TextAlignment = TextAlignment.Center;
            body.HorizontalAlignment = HorizontalAlignment.Center;
            state.Children.Add(body);
        }
        // A null action adds no button, so a page can offer zero, one or two ways out.
        if (primary is var (title1, action1))
        {
            var button = new Button { Content = title1, HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(0, 6, 0, 0), Style = (Style)Application.Current.Resources["AccentButtonStyle"] };
            button.Click += (_, _) => action1();
            state.Children.Add(button);
        }
        if (secondary is var (title2, action2))
        {
            var button = new Button { Content = title2, HorizontalAlignment = HorizontalAlignment.Center };
            button.Click += (_, _) => action2();
            state.Children.Add(button);
        }
        return state;
    }

    public static StackPanel Modes(int selected, Action<int> picked) => Segments(["Preview", "Source"], selected, picked, "artifact.text.mode");

    /// <summary>A segmented control, such as the toolbar's <c>[ Preview | Source ]</c>. The strip
    /// carries the automation id, each segment its title, and the selected one reports itself
    /// through its item status.</summary>
    public static StackPanel Segments(IReadOnlyList<string> titles, int selected, Action<int> picked, string id)
    {
        var strip = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 2, Padding = new Thickness(2), CornerRadius = new CornerRadius(8),
            Background = Brush("ControlAltFillColorSecondaryBrush"), BorderBrush = Brush("CardStrokeColorDefaultBrush"), BorderThickness = new Thickness(1), VerticalAlignment = VerticalAlignment.Center };
        AutomationProperties.SetAutomationId(strip, id);

        // Repaints every segment, not just the old and new one, so exactly one reads as selected.
        // It casts each child to Button, so only the buttons added below may go in the strip.
        void Paint()
        {
            for (var i = 0; i < strip.Children.Count; i++)
            {
                var button = (Button)strip.Children[i];
                var active = i == selected;
                button.Background = active ? Brush("ControlFillColorDefaultBrush") : new SolidColorBrush(Colors.Transparent);
                button.BorderBrush = active ? Brush("ControlStrokeColorDefaultBrush") : new SolidColorBrush(Colors.Transparent);
                button.FontWeight = active ? FontWeights.SemiBold : FontWeights.Normal;
                // The status is cleared on unselected segments so a stale "selected" never stays
                // behind.
                AutomationProperties.SetItemStatus(button, active ? "selected" : "");
            }
        }

        for (var i = 0; i < titles.Count; i++)
        {
            // A for loop shares one variable across iterations. Without this copy every click
            // handler would see titles.Count.
            var index = i;
            var button = new Button
            {
                Content = titles[i],
                Padding = new Thickness(14, 3, 14, 4),
                MinWidth = 56,
                CornerRadius = new CornerRadius(6),
                BorderThickness = new Thickness(1),
                FontSize = 13,
            };
            AutomationProperties.SetName(button, titles[i]);
            button.Click += (_, _) =>
            {
                // Clicking the segment already selected neither repaints nor calls picked.
                if (selected == index) return;
                // The strip keeps its own selection in the captured parameter; later changes from
                // outside are not reflected here.
                selected = index;
                Paint();
                picked(index);
            };
            strip.Children.Add(button);
        }
        Paint();
        return strip;
    }

    public static async Task EnsureAsync(WebView2 web)
    {
        // Artifact web views share the app's one environment, which lives under AppPaths.Root.
        await web.EnsureCoreWebView2Async(await WebViewEnv.GetAsync());
    }

    /// <summary>An artifact never navigates its own web view. A click that leaves the local page is
    /// an external navigation and goes to the OS.</summary>
    public static void Guard(WebView2 web, string file)
    {
        // Matching is by prefix on the absolute file URI, so fragments and queries on the same
        // page stay in place.
        var page = new Uri(file).AbsoluteUri;
        web.CoreWebView2.NavigationStarting += (_, args) =>
        {
            if (args.Uri.StartsWith(page, StringComparison.OrdinalIgnoreCase)
                || args.Uri.StartsWith("about:", StringComparison.Ordinal)
                || args.Uri.StartsWith("data:", StringComparison.Ordinal)) return;
            args.Cancel = true;
            // Only user clicks go to the browser; a script-driven redirect is cancelled and
            // dropped.
            if (args.IsUserInitiated) ArtifactActions.OpenOutside(args.Uri);
        };
        web.CoreWebView2.NewWindowRequested += (_, args) =>
        {
            // New windows never open in the app, whether or not the user asked for them.
            args.Handled = true;
            if (args.IsUserInitiated) ArtifactActions.OpenOutside(args.Uri);
        };
    }
}
