/*
 * Builds settings controls in code for the app's look: a clickable thumbnail card for each of the
 * two looks, a corner-radius row with a readout, sample controls, a slider and preset buttons, and
 * the chat bubbles page with its Tinted and Reply Bubbles switches. Each builder reads a
 * ThemeState snapshot once, when it builds, to choose radii, highlights and switch positions.
 * Changes go out only through ThemeService calls in event handlers. Several handlers read
 * ThemeService.State again when they fire, so they compare against the current value rather than
 * the snapshot. Brushes come from Kit.B by resource key, and automation names and ids are set on
 * the controls.
 */
using System;
using System.Linq;
using Taltedex.Core.Settings;
using Microsoft.UI;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Automation.Peers;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;


#nullable disable
namespace IxdaZo.Features.Settings
{
    /// <summary>
    /// The native panes — the settings categories that are the GUI's own controls, not taltedex's
    /// config.
    /// </summary>
    internal static partial class SettingsPanes
    {
        // ---- Desktop Look -------------------------------------------------------------------

        /// <summary>
        /// "Desktop Look" — one card per look: a miniature of the chrome that look draws, and
        /// the look's title with a check mark when it is the active one. Clicking a card
        /// switches to that look.
        /// </summary>
        private static Button LookCard(string title, bool isTaltedex, bool selected, ThemeState state)
        {
            // The card's own corner follows the Control shape radius only while the Desktop Look
            // is active; otherwise it stays at a fixed 12 whatever the radius setting is.
            var cardRadius = state.DesktopLook ? state.ShapeRadius(ShapeRole.Control, 12d) : 12d;
            // Math.Min keeps the Taltedex thumbnail frame at 9 or less, so a large setting cannot
            // outgrow the small frame. For example, a ShapeRadius of 20 gives 9, and a ShapeRadius
            // of 4 gives 4. The other look always uses 9.
            var mini = isTaltedex ? Math.Min(9d, state.ShapeRadius(ShapeRole.Control, 9d)) : 9d;
            // Same cap for the sample message bubble, using the Field role and 5.5. A ShapeRadius
            // of 3 gives 3, and anything above 5.5 is held at 5.5.
            var msgRadius = isTaltedex ? Math.Min(5.5, state.ShapeRadius(ShapeRole.Field, 5.5)) : 5.5;

            // A miniature of the thing each look actually draws, not a faithful render — but
            // faithful enough that a sighted user can tell the two apart.
            var bars = new StackPanel { Spacing = 6 };
            // The Taltedex thumbnail draws a faint line on the left and an outlined bubble on the
            // right. The other look draws two filled bubbles with a fixed radius of 5. Only the
            // Taltedex branch reacts to the radius setting.
            if (isTaltedex)
            {
                bars.Children.Add(new Border { Width = 68, Height = 6, CornerRadius = new CornerRadius(3), HorizontalAlignment = HorizontalAlignment.Left, Background = Kit.B("TextFillColorSecondaryBrush"), Opacity = 0.5 });
                bars.Children.Add(new Border { Width = 48, Height = 11, CornerRadius = new CornerRadius(msgRadius), HorizontalAlignment = HorizontalAlignment.Right, Background = Kit.B("HQMeBubbleBrush"), BorderBrush = Kit.B("AccentTextFillColorPrimaryBrush"), BorderThickness = new Thickness(1) });
            }
            else
            {
                bars.Children.Add(new Border { Width = 62, Height = 10, CornerRadius = new CornerRadius(5), HorizontalAlignment = HorizontalAlignment.Left, Background = Kit.B("HQBotBubbleBrush") });
                bars.Children.Add(new Border { Width = 44, Height = 10, CornerRadius = new CornerRadius(5), HorizontalAlignment = HorizontalAlignment.Right, Background = Kit.B("AccentFillColorDefaultBrush") });
            }

            // The frame uses mini, so only the Taltedex card's frame tracks the setting; the other
            // card's frame is always 9.
            var frame = new Border { Child = bars, Padding = new Thickness(8), MinHeight = 46, CornerRadius = new CornerRadius(mini), Background = Kit.B("HQPageBrush"), BorderBrush = Kit.B("CardStrokeColorDefaultBrush"), BorderThickness = new Thickness(1) };

            // The whole thumbnail and caption are one button — so the picture has to stay out
            // of the way for a screen reader, which announces the button's name instead.
            AutomationProperties.SetAccessibilityView(frame, AccessibilityView.Raw);

            // The star column lets the title take the free width, and the Auto column holds the
            // marker at the right edge. When the card is not selected, the second column stays
            // empty.
            var mark = new Grid();
            mark.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            mark.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            mark.Children.Add(new TextBlock { Text = title, FontWeight = FontWeights.SemiBold, VerticalAlignment = VerticalAlignment.Center });
            if (selected)
            {
                // The marker is created only for the selected card, and it uses the same accent
                // brush as the selected card's border.
                var marker = new FontIcon { Glyph = "\uE73E", FontSize = 12, VerticalAlignment = VerticalAlignment.Center, Foreground = Kit.B("AccentTextFillColorPrimaryBrush") };
                Grid.SetColumn(marker, 1);
                mark.Children.Add(marker);
            }

            var inner = new StackPanel { Spacing = 8 };
            inner.Children.Add(frame);
            inner.Children.Add(mark);

            var button = new Button
            {
                Content = inner,
                Padding = new Thickness(9),
                HorizontalAlignment = HorizontalAlignment.Stretch,
                HorizontalContentAlignment = HorizontalAlignment.Stretch,
                CornerRadius = new CornerRadius(cardRadius),
                Background = Kit.B("HQGroupedBrush"),
                BorderBrush = Kit.B(selected ? "AccentTextFillColorPrimaryBrush" : "CardStrokeColorDefaultBrush"),
                BorderThickness = new Thickness(selected ? 2 : 1),
            };
            // The name carries the selection state, so a screen reader hears ", selected" after
            // the look's name. The marker icon inside the card is not announced for this.
            AutomationProperties.SetName(button, title + " Look" + (selected ? ", selected" : ""));
            // The id depends on isTaltedex and not on the title, so it stays the same if the caption
            // text changes.
            AutomationProperties.SetAutomationId(button, isTaltedex ? "theme.desktopLook.desktop" : "theme.desktopLook.ios");
            // The click checks ThemeService.State at click time rather than the captured state or
            // selected. Clicking the look that is already active calls nothing.
            button.Click += (_, _) => { if (ThemeService.State.DesktopLook != isTaltedex) ThemeService.SetDesktopLook(isTaltedex); };
            return button;
        }

        /// <summary>
        /// "Corners (Taltedex)" — the corner radius of the Desktop Look, from 0 to 20 pt. A
        /// heading with the current value and a "Reset" link (shown only off the 4 pt
        /// default), a preview of sample controls at that radius, the slider itself between a
        /// square and a rounded glyph, and a row of buttons that jump to common values.
        /// </summary>
        private static FrameworkElement TaltedexCornersRow(ThemeState state)
        {
            // The stored radius drives the readout, the Reset visibility, the slider and the preset
            // highlight.
            var points = state.DesktopCorners;
            var pane = new StackPanel { Padding = new Thickness(14, 10, 14, 12), Spacing = 10, Tag = "row:taltedex-corners" };

            // Three columns: the icon and label stretch in the first, and the readout and Reset
            // link sit at their natural widths to the right.
            var heading = new Grid { ColumnSpacing = 8 };
            heading.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            heading.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            heading.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            var labels = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 12 };
            labels.Children.Add(new FontIcon { Glyph = "\uE739", FontSize = 16, VerticalAlignment = VerticalAlignment.Center });
            labels.Children.Add(new TextBlock { Text = "Corners", VerticalAlignment = VerticalAlignment.Center });
            heading.Children.Add(labels);

            var readout = new TextBlock { Text = $"{points} pt", VerticalAlignment = VerticalAlignment.Center, Foreground = Kit.B("TextFillColorSecondaryBrush") };
            Grid.SetColumn(readout, 1);
            heading.Children.Add(readout);

            // Hidden at the default, 4 pt.
            var reset = new Microsoft.UI.Xaml.Controls.HyperlinkButton { Content = "Reset", Padding = new Thickness(4, 0, 4, 0), Visibility = points == 4 ? Visibility.Collapsed : Visibility.Visible };
            AutomationProperties.SetAutomationId(reset, "theme.desktopRadiusReset");
            // The handler only calls ThemeService; it changes none of the controls in this row
            // itself.
            reset.Click += (_, _) => ThemeService.ResetDesktopRadius();
            Grid.SetColumn(reset, 2);
            heading.Children.Add(reset);
            pane.Children.Add(heading);

            // The sample chips set no corner radius of their own here, and they mix a filled
            // button, an outlined button, a tag and a sent bubble.
            var primary = new Border { Padding = new Thickness(10, 4, 10, 4), Background = Kit.B("AccentFillColorDefaultBrush"), Child = new TextBlock { Text = "Primary", FontSize = 11, FontWeight = FontWeights.SemiBold, Foreground = Kit.B("TextOnAccentFillColorPrimaryBrush") } };
            var outlined = new Border { Padding = new Thickness(10, 4, 10, 4), BorderBrush = Kit.B("CardStrokeColorDefaultBrush"), BorderThickness = new Thickness(1), Child = new TextBlock { Text = "Button", FontSize = 11, Foreground = Kit.B("TextFillColorPrimaryBrush") } };
            var tag = new Border { Padding = new Thickness(8, 3, 8, 3), Background = Kit.B("HQSettingsFieldBrush"), Child = new TextBlock { Text = "Tag", FontSize = 10, FontWeight = FontWeights.Medium, Foreground = Kit.B("TextFillColorSecondaryBrush") } };
            var hiBubble = new Border { Padding = new Thickness(9, 3, 9, 3), HorizontalAlignment = HorizontalAlignment.Right, Background = Kit.B("HQMeBubbleBrush"), BorderBrush = Kit.B("HQMeBorderBrush"), BorderThickness = new Thickness(1), Child = new TextBlock { Text = "Hi!", FontSize = 11, Foreground = Kit.B("HQMeTextBrush") } };
            // Three Auto columns hold the chips at their natural width, and the last star column
            // takes the rest. Because the bubble is right-aligned inside it, the bubble sits at
            // the far right edge.
            var chipRow = new Grid { ColumnSpacing = 8 };
            chipRow.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            chipRow.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            chipRow.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            chipRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            chipRow.Children.Add(primary);
            Grid.SetColumn(outlined, 1);
            chipRow.Children.Add(outlined);
            Grid.SetColumn(tag, 2);
            chipRow.Children.Add(tag);
            Grid.SetColumn(hiBubble, 3);
            chipRow.Children.Add(hiBubble);

            var previewCard = new Border { Child = chipRow, Padding = new Thickness(10), Background = Kit.B("HQEditorBrush"), BorderBrush = Kit.B("CardStrokeColorDefaultBrush"), BorderThickness = new Thickness(1) };
            // A sample, not something to operate — kept out of the screen reader's way.
            AutomationProperties.SetAccessibilityView(previewCard, AccessibilityView.Raw);
            pane.Children.Add(previewCard);

            // Called after the preview card is in the pane, with the same rounded points value the
            // readout shows.
            _desktopRadiusRow = (readout, [primary, outlined, tag, hiBubble]);
            UpdateDesktopRadiusPreview(points);

            // Range 0 to 20 in whole steps, starting at the rounded value. The thumb tooltip is
            // off because the heading readout already shows the number.
            var slider = new Slider
            {
                Minimum = 0,
                Maximum = 20,
                StepFrequency = 1,
                Value = points,
                IsThumbToolTipEnabled = false,
                HorizontalAlignment = HorizontalAlignment.Stretch,
            };
            AutomationProperties.SetName(slider, "Taltedex Corners");
            AutomationProperties.SetAutomationId(slider, "theme.desktopRadius");
            // The item status is written once, from the value at build time.
            AutomationProperties.SetItemStatus(slider, $"{points} points");
            slider.ValueChanged += OnDesktopRadiusSliding;
            // Passing true registers these handlers for events the Slider has already marked
            // handled. The Slider handles pointer and key input itself, so a plain += subscription
            // would not see them.
            slider.AddHandler(UIElement.PointerReleasedEvent, new PointerEventHandler(OnDesktopRadiusPointerReleased), true);
            slider.AddHandler(UIElement.PointerCaptureLostEvent, new PointerEventHandler(OnDesktopRadiusPointerCaptureLost), true);
            slider.AddHandler(UIElement.KeyUpEvent, new KeyEventHandler(OnDesktopRadiusKeyUp), true);
            // LostFocus is a routed event subscribed normally, alongside the pointer and key hooks
            // above.
            slider.LostFocus += OnDesktopRadiusLostFocus;

            // A square glyph on the left end of the slider and a rounded one on the right.
            var sliderRow = new Grid { ColumnSpacing = 10 };
            sliderRow.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            sliderRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            sliderRow.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            // The end glyphs have fixed radii of 2 and 6 and do not follow the setting. Both are
            // hidden from screen readers just below.
            var squareEnd = new Border { Width = 14, Height = 14, CornerRadius = new CornerRadius(2), BorderThickness = new Thickness(1.5), BorderBrush = Kit.B("TextFillColorSecondaryBrush"), VerticalAlignment = VerticalAlignment.Center };
            var roundEnd = new Border { Width = 22, Height = 12, CornerRadius = new CornerRadius(6), BorderThickness = new Thickness(1.5), BorderBrush = Kit.B("TextFillColorSecondaryBrush"), VerticalAlignment = VerticalAlignment.Center };
            AutomationProperties.SetAccessibilityView(squareEnd, AccessibilityView.Raw);
            AutomationProperties.SetAccessibilityView(roundEnd, AccessibilityView.Raw);
            sliderRow.Children.Add(squareEnd);
            Grid.SetColumn(slider, 1);
            sliderRow.Children.Add(slider);
            Grid.SetColumn(roundEnd, 2);
            sliderRow.Children.Add(roundEnd);
            pane.Children.Add(sliderRow);

            // Buttons under the slider that jump straight to common values.
            var notches = new[] { 0, 4, 8, 12, 16, 20 };
            // The 20 left and right margins inset the preset row from the slider row's edges.
            var ticks = new Grid { Margin = new Thickness(20, 0, 20, 0) };
            foreach (var tick in notches)
            {
                // Each notch adds one equal star column, so the six presets share the width
                // evenly.
                ticks.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                // Only the notch equal to the rounded value is bold and in the primary text
                // colour. A value between notches, such as 5, highlights none of them.
                var label = new Button
                {
                    Content = tick.ToString(),
                    FontSize = 11,
                    FontWeight = tick == points ? FontWeights.SemiBold : FontWeights.Normal,
                    Foreground = Kit.B(tick == points ? "TextFillColorPrimaryBrush" : "TextFillColorTertiaryBrush"),
                    Background = new SolidColorBrush(Colors.Transparent),
                    BorderThickness = new Thickness(0),
                    Padding = new Thickness(4, 2, 4, 2),
                    HorizontalAlignment = HorizontalAlignment.Center,
                };
                AutomationProperties.SetName(label, $"{tick} points");
                AutomationProperties.SetAutomationId(label, $"theme.desktopRadius.{tick}");
                // Each iteration of a C# foreach gets its own tick variable, so every button sends
                // its own value, for example 12, and not the last one in the array.
                label.Click += (_, _) => ThemeService.SetDesktopRadius(tick);
                // The notch values are all different, so IndexOf returns the loop position; 12
                // lands in column 3.
                Grid.SetColumn(label, Array.IndexOf(notches, tick));
                ticks.Children.Add(label);
            }
            pane.Children.Add(ticks);

            return pane;
        }

        /// <summary>The readout and sample chips of the Corners row on screen, which the slider's
        /// handlers reshape while it moves.</summary>
        private static (TextBlock Readout, Border[] Chips)? _desktopRadiusRow;

        /// <summary>Shows a radius on the row's readout and sample chips without storing it.</summary>
        private static void UpdateDesktopRadiusPreview(int points)
        {
            if (_desktopRadiusRow is not var (readout, chips)) return;
            readout.Text = $"{points} pt";
            foreach (var chip in chips) chip.CornerRadius = new CornerRadius(points);
        }

        private static void OnDesktopRadiusSliding(object sender, RangeBaseValueChangedEventArgs e)
        {
            UpdateDesktopRadiusPreview((int)e.NewValue);
            AutomationProperties.SetItemStatus((Slider)sender, $"{(int)e.NewValue} points");
        }

        /// <summary>Stores the slider's radius once a drag or key step ends, only when it differs
        /// from the stored one.</summary>
        private static void CommitDesktopRadius(object sender)
        {
            var value = (int)((Slider)sender).Value;
            if (value != ThemeService.State.DesktopCorners) ThemeService.SetDesktopRadius(value);
        }

        private static void OnDesktopRadiusPointerReleased(object sender, PointerRoutedEventArgs e) => CommitDesktopRadius(sender);
        private static void OnDesktopRadiusPointerCaptureLost(object sender, PointerRoutedEventArgs e) => CommitDesktopRadius(sender);
        private static void OnDesktopRadiusKeyUp(object sender, KeyRoutedEventArgs e) => CommitDesktopRadius(sender);
        private static void OnDesktopRadiusLostFocus(object sender, RoutedEventArgs e) => CommitDesktopRadius(sender);

        // ---- Chat Bubbles ---------------------------------------------------------------------

        /// <summary>
        /// The page the <c>settings.chat-bubbles</c> pane shows: Bubble Corners, the Tinted
        /// switch when the style can be chosen, and the Reply Bubbles switch, disabled with a
        /// note when the current theme rules it out.
        /// </summary>
        private static FrameworkElement ChatBubblesPage()
        {
            // One snapshot feeds the footer text, the switch positions and the corners row.
            var state = ThemeService.State;

            // Whether the chats have a backdrop, after the overall one is taken into account.
            var panes = BackdropPainter.Prefs;
            var overall = panes.Load(BackdropPlace.App);
            var paneBackdrop = panes.Load(BackdropPlace.Chats).EffectiveSource(overall) != null;

            // The footer paragraphs depend on both the theme state and whether the chats end up
            // with a backdrop. They are joined with a blank line between them into one text block.
            var paragraphs = Taltedex.Core.Settings.ChatBubbles.Footer(state, paneBackdrop);
            var text = string.Join("\n\n", paragraphs);

            BubbleStyle shown;

            // The switch stays null when ShowsStyle is false, and the null is still passed to
            // Kit.Section below.
            UIElement tintedToggle = null;
            if (ChatBubbles.ShowsStyle(state))
            {
                // On the switch means the bot's bubbles are tinted; off means plain bubbles.
                shown = ChatBubbles.Shown(state.BubbleStyle);
                // The switch starts from the style as passed through ChatBubbles.Shown, not from
                // the raw stored style.
                tintedToggle = Kit.Toggle(null, "Tinted", null, shown == BubbleStyle.Tinted, on =>
                {
                    var chosen = on ? BubbleStyle.Tinted : BubbleStyle.Solid;
                    // Compares against the current state when the switch fires, so switching to
                    // the style already shown does not call SetBubbleStyle.
                    if (chosen != ChatBubbles.Shown(ThemeService.State.BubbleStyle)) ThemeService.SetBubbleStyle(chosen);
                }, "theme.tintedBubbles", true);
            }
            // A non-null note means the theme rules Reply Bubbles out. The note then replaces the
            // usual description, and the last argument to Kit.Toggle becomes false.
            var disabledNote = ChatBubbles.ReplyBubblesDisabledNote(state, ThemeService.Dark);
            var repliesToggle = Kit.Toggle(null, "Reply Bubbles",
                disabledNote ?? "Off: a bot’s replies have no bubble. Their words go the full width of the chat, straight on the page. Your own messages keep theirs.",
                ChatBubbles.ReplyBubblesOn(state, ThemeService.Dark), on => ThemeService.SetPlainReplies(!on),
                "row:reply-bubbles", disabledNote == null);

            // The cast requires Kit.Toggle to return a Panel. Only its direct ToggleSwitch
            // children get the id; a switch nested deeper is not found.
            foreach (var switchControl in ((Panel)repliesToggle).Children.OfType<ToggleSwitch>())
                AutomationProperties.SetAutomationId(switchControl, "theme.replyBubbles");

            // The corners row, the optional Tinted switch and the replies switch go into one
            // section, with the footer text passed alongside them.
            var page = Kit.Page(
                Kit.Section(null, text, BubbleCornersRow(state), tintedToggle, repliesToggle));

            // The page's id is the same string as the pane name the summary refers to.
            AutomationProperties.SetAutomationId(page, "settings.chat-bubbles");
            return page;
        }

    }
}
