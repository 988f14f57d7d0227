/*
 * Builds the Theme settings pane and the row controls it is assembled from. Each control reads its
 * starting value from ThemeService.State or a static preference and writes changes back through a
 * ThemeService setter or a static property setter. The segmented Density and UI Scale pickers
 * never let a click uncheck the option in use. Clicking another option calls the matching setter,
 * and that setter is the only thing that changes the stored choice. The bubble-corner slider
 * redraws its preview on every step, but only stores the value when the gesture ends. Theme()
 * takes one snapshot of the state and builds the skin card grid, the footer notes and the optional
 * High Contrast section from it.
 */
namespace IxdaZo.Features.Settings;

using System.Linq;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Automation.Peers;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Input;
using Taltedex.Core.Settings;
using Taltedex.Core.Sessions;

/// The settings catalog's control-building helpers and the Theme pane.
internal static partial class SettingsPanes
{
    // MARK: - Controls

    /// Corners slider for the chat bubbles, with a live preview of a bot reply and
    /// one of your own messages above it.
    private static FrameworkElement BubbleCornersRow(ThemeState state)
    {
        // r is the current corner radius. It sets both preview bubbles, the slider's starting
        // value and the header text, so they all agree when the row first appears.
        var r = ChatBubbles.Corners(state);
        var panel = new StackPanel { Padding = new Thickness(14, 10, 14, 12), Spacing = 12, Tag = "theme.bubbleCorners" };

        var examples = new StackPanel { Spacing = 10 };
        var body = new TextBlock
        {
            Text = "Your report is ready. It’s in Files, and I can send it to Ivy as well.",
            TextWrapping = TextWrapping.Wrap,
            Foreground = Kit.B("TextFillColorPrimaryBrush"),
        };
        // With plain replies applied, the bot sample is bare text with no bubble. Even with a
        // bubble, it keeps radius r, because the slider handler below only reshapes the "mine"
        // bubble.
        if (state.AppliedPlainReplies) examples.Children.Add(body); else
            examples.Children.Add(new Border
            {
                Child = body,
                Padding = new Thickness(12, 8, 12, 8),
                CornerRadius = new CornerRadius(r),
                HorizontalAlignment = HorizontalAlignment.Left,
                Background = Kit.B("HQBotBubbleBrush"),
            });
        var mineContent = new TextBlock { Text = "Thanks!", Foreground = Kit.B("HQMeTextBrush") };
        ThemeService.ContrastWords(mineContent);
        var mine = new Border
        {
            Child = mineContent,
            Padding = new Thickness(12, 8, 12, 8),
            CornerRadius = new CornerRadius(r),
            HorizontalAlignment = HorizontalAlignment.Right,
            Background = Kit.B("HQMeBubbleBrush"),
            BorderBrush = Kit.B("HQMeBorderBrush"),
            BorderThickness = new Thickness(1),
        };
        examples.Children.Add(mine);
        // The samples are hidden from screen readers as raw content. The slider's ItemStatus
        // carries the spoken value instead.
        AutomationProperties.SetAccessibilityView(examples, AccessibilityView.Raw);
        panel.Children.Add(examples);

        var header = new Grid();
        header.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        header.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        header.Children.Add(new TextBlock { Text = "Corners", Foreground = Kit.B("TextFillColorPrimaryBrush") });
        var points = new TextBlock
        {
            Text = ChatBubbles.CornersValue(r),
            Foreground = Kit.B("TextFillColorSecondaryBrush"),
        };
        Grid.SetColumn(points, 1);
        header.Children.Add(points);
        // Hidden for the same reason: the number shown here is already announced through the
        // slider.
        AutomationProperties.SetAccessibilityView(header, AccessibilityView.Raw);
        panel.Children.Add(header);

        // StepFrequency 1 keeps Value whole, so the (int) casts in the handlers drop nothing. The
        // thumb tooltip is off because the header already shows the value.
        var slider = new Slider
        {
            Minimum = ChatBubbles.Range.Item1, Maximum = ChatBubbles.Range.Item2,
            StepFrequency = 1, Value = r,
            IsThumbToolTipEnabled = false,
            HorizontalAlignment = HorizontalAlignment.Stretch,
        };
        AutomationProperties.SetName(slider, "Bubble Corners");
        AutomationProperties.SetAutomationId(slider, "theme.bubbleCorners");
        AutomationProperties.SetItemStatus(slider, ChatBubbles.CornersSpoken(r));
        // This fires on every drag or key step. It only updates the preview, the label and the
        // spoken status, and never stores anything.
        slider.ValueChanged += (_, e) =>
        {
            var value = (int)e.NewValue;
            mine.CornerRadius = new CornerRadius(value);
            points.Text = ChatBubbles.CornersValue(value);
            AutomationProperties.SetItemStatus(slider, ChatBubbles.CornersSpoken(value));
        };
        // Slider marks its pointer events handled internally, so these subscribe with
        // handledEventsToo set to true. Without that, they would not fire. Capture loss covers a
        // drag that ends without a normal release.
        slider.AddHandler(UIElement.PointerReleasedEvent, new PointerEventHandler((s, e) =>
            ThemeService.SetBubbleCorners((int)slider.Value)), true);
        slider.AddHandler(UIElement.PointerCaptureLostEvent, new PointerEventHandler((s, e) =>
            ThemeService.SetBubbleCorners((int)slider.Value)), true);
        // Keyboard drags (arrows, Home/End, PageUp/Down) commit on key-up too.
        slider.AddHandler(UIElement.KeyUpEvent, new KeyEventHandler((s, e) =>
            ThemeService.SetBubbleCorners((int)slider.Value)), true);
        // Focus can leave with no key-up at all (click elsewhere first) -- commit
        // on focus-loss too, only when the value actually changed.
        slider.LostFocus += (_, _) =>
        {
            // Compares the clamped slider value with the stored corners, so focus leaving after a
            // commit writes nothing. For example, if 12 is stored and the slider shows 12, nothing
            // happens; if it shows 18, SetBubbleCorners(18) runs.
            if (Math.Clamp((int)slider.Value, ThemeState.MinCorners, ThemeState.MaxCorners) != ChatBubbles.Corners(ThemeService.State)) ThemeService.SetBubbleCorners((int)slider.Value);
        };

        // Three columns: a small, nearly square grip on the left and a rounder pill on the right.
        // The 14×14 grip has radius 2 and the 22×12 pill has radius 6, framing the slider between
        // the sharp and round ends.
        var indicator = new Grid { ColumnSpacing = 10 };
        indicator.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        indicator.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        indicator.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        var leftGrip = new Border
        {
            Width = 14, Height = 14,
            CornerRadius = new CornerRadius(2),
            BorderThickness = new Thickness(1.5),
            BorderBrush = Kit.B("TextFillColorSecondaryBrush"),
            VerticalAlignment = VerticalAlignment.Center,
        };
        var rightGrip = new Border
        {
            Width = 22, Height = 12,
            CornerRadius = new CornerRadius(6),
            BorderThickness = new Thickness(1.5),
            BorderBrush = Kit.B("TextFillColorSecondaryBrush"),
            VerticalAlignment = VerticalAlignment.Center,
        };
        AutomationProperties.SetAccessibilityView(leftGrip, AccessibilityView.Raw);
        AutomationProperties.SetAccessibilityView(rightGrip, AccessibilityView.Raw);
        indicator.Children.Add(leftGrip);
        Grid.SetColumn(slider, 1);
        indicator.Children.Add(slider);
        Grid.SetColumn(rightGrip, 2);
        indicator.Children.Add(rightGrip);
        panel.Children.Add(indicator);
        return panel;
    }

    /// <summary>
    /// Builds one ToggleButton per density option, side by side with no spacing, so they read as a
    /// single segmented control.
    /// </summary>
    private static FrameworkElement DensityControl(ThemeState state)
    {
        var row = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 0 };
        AutomationProperties.SetName(row, "Density");
        AutomationProperties.SetAutomationId(row, "theme.density");
        var options = DensityRow.Options;
        for (var i = 0; i < options.Length; i++)
        {
            var (label, value) = options[i];
            // Checked state comes from the state passed in. A ToggleButton flips itself on click,
            // which is why the handler below re-checks the current option.
            var button = new ToggleButton { Content = label, IsChecked = state.Density == value };
            button.Padding = new Thickness(12, 4, 12, 4);
            button.MinWidth = 0;
            // CornerRadius runs top-left, top-right, bottom-right, bottom-left. With three
            // options, the first is (4,0,0,4), the middle is all 0 and the last is (0,4,4,0). A
            // lone option gets 4 on every corner.
            button.CornerRadius = new CornerRadius(i == 0 ? 4 : 0, i == options.Length - 1 ? 4 : 0,
                i == options.Length - 1 ? 4 : 0, i == 0 ? 4 : 0);
            AutomationProperties.SetName(button, label);
            AutomationProperties.SetAutomationId(button, "theme.density." + ListDensities.Raw(value));
            button.Click += (_, _) =>
            {
                // This compares against the live ThemeService.State, not the snapshot, so it holds
                // even after a change since the pane was built.
                if (ThemeService.State.Density == value) button.IsChecked = true;
                else ThemeService.SetDensity(value);
            };
            row.Children.Add(button);
        }
        // Kit.Row wraps the segment strip with a glyph, the "Density" title and its tag.
        return Kit.Row("\uE8FD", "Density", null, row, "row:density");
    }

    /// Chats under bots: Hidden / Alphabetical / Time.
    private static FrameworkElement BotChatsStyleControl()
    {
        // Options are label/value pairs in BotChatsStylePrefs.All order. Picking one writes
        // Current straight back, and the picker is 240 wide.
        var options = BotChatsStylePrefs.All
            .Select(k => (BotChatsStylePrefs.Label(k), value: k))
            .ToList();
        return Kit.Picker(null, "Chats Under Bots Style", null, options,
            BotChatsStylePrefs.Current, v => BotChatsStylePrefs.Current = v,
            "row:bot-chats-style", Kit.DefaultPickerMaxWidth);
    }

    /// The Working Ring toggle.
    private static FrameworkElement WorkingRingRow()
    {
        var control = Kit.Toggle("\uEA3A", "Working Ring", null,
                                 WorkingRing.IsOn, on => WorkingRing.IsOn = on, "row:working-ring");
        // OfType only searches the control's direct children. A ToggleSwitch nested deeper inside
        // would not get this automation id.
        foreach (var toggle in control.Children.OfType<ToggleSwitch>())
            AutomationProperties.SetAutomationId(toggle, "theme.workingRing");
        return control;
    }

    /// The Thinking Bar toggle.
    private static FrameworkElement ThinkingBarControl()
    {
        var control = Kit.Toggle(null, "Thinking Bar",
                         "Shows a live summary while the bot is reasoning through a reply.",
                         ThinkingBarRow.IsOn, on => ThinkingBarRow.IsOn = on,
                         "row:thinking-bar");
        // Same single-level search as the Working Ring row, so the id only lands on a ToggleSwitch
        // that is a direct child.
        foreach (var toggle in control.Children.OfType<ToggleSwitch>())
            AutomationProperties.SetAutomationId(toggle, "theme.thinkingBar");
        return control;
    }

    /// Optional preview rows beneath each bot in the sidebar.
    private static FrameworkElement ChatsUnderBotsControl() => Kit.Picker(null,
        "Chats Under Bots", "Shows each bot’s recent chats directly beneath it in the sidebar.",
        ChatsUnderBotsRow.Options, ChatsUnderBotsRow.Current,
        v => ChatsUnderBotsRow.Current = v, "row:chats-under-bots", 240);

    /// The UI Scale row: one segment per preset percent under a full-width header;
    /// clicking the segment already in use keeps it checked.
    private static FrameworkElement UiScaleRow()
    {
        // Each preset gets a star column of its own, so the buttons split the full width equally.
        // Slim padding and MinWidth 0 let many presets fit.
        var seg = new Grid { ColumnSpacing = 0, Margin = new Thickness(0, 8, 0, 0) };
        var presets = ThemeState.ScalePresets;
        for (var i = 0; i < presets.Length; i++)
        {
            var percent = presets[i];
            seg.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            // The checked preset is read from the live ThemeService.State, since this builder
            // takes no state parameter.
            var button = new ToggleButton { Content = percent + "%", IsChecked = ThemeService.State.UiScalePercent == percent };
            button.HorizontalAlignment = HorizontalAlignment.Stretch;
            button.Padding = new Thickness(1, 4, 1, 4);
            button.MinWidth = 0;
            button.CornerRadius = new CornerRadius(i == 0 ? 4 : 0, i == presets.Length - 1 ? 4 : 0,
                i == presets.Length - 1 ? 4 : 0, i == 0 ? 4 : 0);
            AutomationProperties.SetName(button, $"UI Scale {percent}%");
            AutomationProperties.SetAutomationId(button, "theme.uiScale." + percent);
            button.Click += (_, _) =>
            {
                // Same rule as Density: clicking the preset in use only re-checks it, and any
                // other preset goes through SetUiScale.
                if (ThemeService.State.UiScalePercent == percent) button.IsChecked = true;
                else ThemeService.SetUiScale(percent);
            };
            Grid.SetColumn(button, i);
            seg.Children.Add(button);
        }
        // This is built by hand rather than with Kit.Row, so the segment strip can sit under the
        // header at full width instead of beside it.
        var body = new StackPanel { Padding = new Thickness(14, 10, 14, 12), Tag = "row:ui-scale" };
        var header = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 12 };
        header.Children.Add(new FontIcon { Glyph = "\uE8D2", FontSize = 16 });
        header.Children.Add(new TextBlock { Text = "UI Scale" });
        body.Children.Add(header);
        body.Children.Add(seg);
        return body;
    }

    // MARK: - Panes

    private static FrameworkElement Theme()
    {
        // One snapshot feeds the card selection, the footer note and the High Contrast section, so
        // they agree for this build.
        var state = ThemeService.State;

        // The skin card grid: one column at large text sizes, two otherwise.
        var columns = ThemeService.AccessibilityTextSize ? 1 : 2;
        var grid = new Grid { ColumnSpacing = 12, RowSpacing = 12 };
        for (var i = 0; i < columns; i++)
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        var cards = SkinCatalog.All;
        for (var i = 0; i < cards.Count; i++)
        {
            // A new row starts whenever i is a multiple of the column count. With 5 cards in two
            // columns, they land in rows 0, 0, 1, 1, 2, and card 4 sits at row 2, column 0.
            if (i % columns == 0) grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            // A card is marked selected when its Id matches the snapshot's SkinId.
            var card = SkinCard(cards[i], cards[i].Id == state.SkinId, state);
            Grid.SetRow(card, i / columns);
            Grid.SetColumn(card, i % columns);
            grid.Children.Add(card);
        }

        var footer = new StackPanel { Spacing = 6 };
        footer.Children.Add(Kit.Footer("Themes include the Taltedex desktop app's themes and app-only options. Light or Dark (set in Appearance) applies on top."));
        // The extra note appears only for a skin with HasOneLook, and its text comes from
        // SettingsWords.OneLookNote.
        if (state.Skin.HasOneLook)
            footer.Children.Add(Kit.Footer(SettingsWords.OneLookNote(state.Skin)));

        var content = new StackPanel { Spacing = 8 };
        content.Children.Add(grid);
        content.Children.Add(footer);
        // The High Contrast section is passed only when DesktopLook is on; otherwise Kit.Page
        // receives null for it.
        return Kit.Page(
            content,
            state.DesktopLook ? Kit.Section(null,
                "Sets your messages, boxes, lines and secondary text further apart from the page, in your theme’s own colors. For themes that look flat.",
                Kit.Toggle(null, "High Contrast", null, state.HighContrast,
                           on => ThemeService.SetHighContrast(on), "theme.highContrast")) : null);
    }
}
