/*
 * Builds the WinUI settings panes. `Category` maps each settings category to a page of `Kit`
 * sections, and `PageFor` maps a string target to a titled factory that `Go` pushes onto the
 * `SettingsPage` stack. Most panes read the current value from `ThemeService`, local preference
 * stores or a gateway config store, and write back through setters. Panes whose layout follows a
 * choice hold their content in a `ContentControl` and rebuild it after each write. Gateway-backed
 * panes share one `GatewayConfigStore` per client from a weak table, refresh on its `Changed`
 * event through the UI dispatcher, and unsubscribe, commit and flush when unloaded.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Runtime.CompilerServices;
using System.Linq;
using System.Threading.Tasks;
using IxdaZo.Services;
using IxdaZo.Features.Composer;
using IxdaZo.Features.Transcript;
using IxdaZo.Features.Gateways;
using System.Net.Http;
using Windows.System;
using Windows.ApplicationModel.DataTransfer;
using Microsoft.UI;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Automation.Peers;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Taltedex.Core.Net;
using Taltedex.Core.Transcripts;
using Taltedex.Core.Settings;
using Taltedex.Core.Chat;
using Taltedex.Core.Gateways;
using Taltedex.Core.Composer;
using Taltedex.Core;

namespace IxdaZo.Features.Settings;

/// <summary>
/// The only shared state is the weak table of config stores and two static loggers set on first
/// use. Every builder here creates a new element tree on each call, so a pane picks up new values
/// only when it is built again or runs its own `Rebuild`.
/// </summary>
static class SettingsPanes
{
    /// <summary>The preferences that stay on this device, shared with the transcript and download paths.</summary>
    static Taltedex.Core.Transcripts.IPreferences Prefs => FilePreferences.Shared;

    /// <summary>One store per signed-in gateway, so every caller shares the same load, the same
    /// debounced saves, and the newest answer. Weak, so a store lives only as long as its client.</summary>
    static readonly System.Runtime.CompilerServices.ConditionalWeakTable<Taltedex.Core.TaltedexClient, Taltedex.Core.Settings.GatewayConfigStore> ConfigStores = new();

    // Fluent glyphs for the category icons.
    const string GBell = "\uEA8F", GHalf = "\uE793", GPalette = "\uE790", GDesktop = "\uE7F4", GText = "\uE8D2", GWrench = "\uE90F";
    /// <summary>
    /// Several glyphs are reused across panes, so the same setting shows the same icon in a
    /// category list and in its sub-page (`GFolder` in Chat and in the Taltedex category,
    /// `GPalette` for Theme and Backgrounds).
    /// </summary>
    const string GClock = "\uE823", GClip = "\uE723", GFolder = "\uE8B7", GSmile = "\uE76E", GSpeaker = "\uE767", GNote = "\uE8D6", GMic = "\uE720", GInfo = "\uE946", GPlay = "\uE768", GLink = "\uE8A7", GRing = "\uEA3A", GDensity = "\uE8FD", GBubbles = "\uE8F2", GSidebar = "\uE90C";

    /// <summary>
    /// Any category value without its own arm falls to `AboutCategory`. `Sounds` is the only
    /// builder here that takes no page, because nothing in it navigates to a sub-page.
    /// </summary>
    public static FrameworkElement Category(SettingsPage page, SettingsCategory c) => c switch
    {
        SettingsCategory.General => General(page),
        SettingsCategory.Appearance => Appearance(page),
        SettingsCategory.Chat => Chat(page),
        SettingsCategory.Sounds => Sounds(),
        SettingsCategory.Config => TaltedexCategory(page),
        _ => AboutCategory(page),
    };

    /// <summary>The panel a settings target names, with its title, ready to push onto Settings' own
    /// history stack so Back returns to the list.</summary>
    public static (string Title, Func<FrameworkElement> Make)? PageFor(SettingsPage page, string target) => target switch
    {
        "theme" => ("Theme", () => Theme()),
        "chat-bubbles" => ("Chat Bubbles", () => ChatBubblesPage()),
        "backgrounds" => ("Backgrounds", () => BackgroundsPane.Make()),
        "tool-calls" => ("Tool Calls", () => ToolCalls()),
        "notifications" => ("Notifications", () => Notifications()),
        "voice" => ("Voice", () => Voice()),
        "sessions" => ("Archiving & Project Folder", () => Sessions()),
        "browser-cloud" => ("Browser Use Cloud", () => IxdaZo.Features.Browser.BrowserFeature.BuildCloudSettingsContent()),
        "sidebar" => ("Sidebar", () => SidebarSettingsPage.Make()),
        "about" => ("About", () => About(page)),
        "diagnostics" => ("Diagnostics", () => DiagnosticsPane.Make()),
        "licenses" => ("Open-Source Licenses", () => Licenses(page)),
        _ => null,
    };

    /// <summary>
    /// `Push` receives the factory rather than a built element, together with the title `PageFor`
    /// paired with it.
    /// </summary>
    static void Go(SettingsPage page, string target)
    {
        // The positional pattern matches only a non-null tuple, so an unknown target, for which
        // `PageFor` returns null, pushes nothing and fails silently.
        if (PageFor(page, target) is var (title, make))
            page.Push(title, make);
    }

    // General

    static FrameworkElement General(SettingsPage page)
    {
        // The On/Off summary on the Notifications row is a snapshot taken when this page is built.
        // It does not follow later changes until General is built again.
        var prefs = NotificationPrefs.Load(Prefs);
        return Kit.Page(
            Kit.Section(rows: new[]
            {
                Kit.Nav(GBell, "Notifications", prefs.Enabled ? "On" : "Off", () => Go(page, "notifications"), "settings.notifications"),
            })
        );
    }

    // Appearance

    static FrameworkElement Appearance(SettingsPage page)
    {
        // One snapshot of the theme state feeds every row below. Rows that change a value go
        // through `ThemeService` setters rather than through this snapshot.
        var state = ThemeService.State;
        // A skin that only ships one look pins it, so the light-or-dark choice has nothing to vary and
        // the row says which look the skin uses instead of offering a picker that changes nothing.
        UIElement appearanceRow;
        // `ForcedBy` returns a look only for a skin that pins one. In that case the row is
        // read-only text showing that look's title.
        if (Taltedex.Core.Settings.Appearance.ForcedBy(state.Skin) is { } forced)
        {
            appearanceRow = Kit.Row(GHalf, "Light or Dark", null,
                new TextBlock { Text = Taltedex.Core.Settings.Appearance.Title(forced), Foreground = Kit.B("TextFillColorSecondaryBrush") },
                "row:appearance");
        }
        else
        {
            // Lists every `AppearanceSetting` value in enum order, each paired with its display
            // title, so a new enum member appears in the picker without further changes.
            var opts = new List<(string, AppearanceSetting)>();
            opts.AddRange(Enum.GetValues<AppearanceSetting>().Select(a => (Taltedex.Core.Settings.Appearance.Title(a), a)));
            // The current selection is read from `ThemeService.Chosen`, and a pick goes straight
            // to `SetAppearance`.
            appearanceRow = Kit.Picker(GHalf, "Light or Dark", null, opts, ThemeService.Chosen,
                a => ThemeService.SetAppearance(a), id: "row:appearance");
        }
        // Rows hidden in the current state are passed as null entries in the rows arrays, not left
        // out: Backgrounds under Desktop Look, and Density when `DensityRow.Shown` is false.
        return Kit.Page(
            Kit.Section("Look", SettingsWords.LookFooter(state), rows: new[]
            {
                appearanceRow,
                Kit.Nav(GPalette, "Theme", state.Skin.Label, () => Go(page, "theme"), "settings.theme-row"),
                Kit.Toggle(GDesktop, "Desktop Look", null, state.DesktopLook,
                    on => ThemeService.SetDesktopLook(on),
                    "row:desktop-look", true)
            }),
            Kit.Section("Text Size", SettingsWords.ScaleNote, rows: new[] { UiScaleRow() }),
            Kit.Section("Chats", rows: new[]
            {
                Kit.Nav(GBubbles, "Chat Bubbles", ChatBubbles.Value(state), () => Go(page, "chat-bubbles"), "settings.chat-bubbles-row"),
                // Hidden under Desktop Look; the value sums up both backgrounds in force.
                state.DesktopLook ? null : Kit.Nav(GPalette, "Backgrounds",
                    BackdropPainter.Prefs.Load(BackdropPlace.Dark).Summary(BackdropPainter.Prefs.Load(BackdropPlace.Light)),
                    () => Go(page, "backgrounds"), "settings.backgrounds"),
                ThinkingBarControl(),
            }),
            Kit.Section("Bots & Sessions", DensityRow.ListsNote(state), rows: new[]
            {
                DensityRow.Shown(state) ? DensityControl(state) : null,
                WorkingRingRow(),
            }),
            Kit.Section("App", rows: new[]
            {
                Kit.Nav(GSidebar, "Sidebar", null, () => Go(page, "sidebar"), "settings.tab-order"),
                ChatsUnderBotsControl(),
            })
        );
    }

    // Chat Bubbles

    static FrameworkElement ChatBubblesPage()
    {
        // The state is read once for the footer, the corners row and the style toggle.
        var state = ThemeService.State;
        // The footer paragraphs are joined with a blank line between them, forming a single footer
        // string.
        var footer = string.Join("\n\n", ChatBubbles.Footer(state, false));

        // "Tinted" is a specific look, not a generic on-off: off is the plain style, on is the tinted one.
        UIElement? styleRow = null;
        // When `ShowsStyle` is false, `styleRow` stays null and the section gets only the corners
        // row.
        if (ChatBubbles.ShowsStyle(state))
        {
            // The toggle reflects the style as `ChatBubbles.Shown` presents it, not the raw stored
            // value.
            var style = ChatBubbles.Shown(state.BubbleStyle);
            styleRow = Kit.Toggle(null, "Tinted", null, style == BubbleStyle.MapPreservingTint, on =>
            {
                // Reads `ThemeService.State` again instead of the captured `state`, so the
                // comparison uses the style in force at the moment of the toggle. A toggle that
                // lands on the style already shown writes nothing and causes no restyle.
                var next = on ? BubbleStyle.MapPreservingTint : BubbleStyle.None;
                if (next != ChatBubbles.Shown(ThemeService.State.BubbleStyle))
                    ThemeService.SetBubbleStyle(next);
            }, "theme.tintedBubbles", true);
        }
        // The automation id goes on the page itself, so tests can find the Chat Bubbles pane as a
        // whole.
        var page = Kit.Page(Kit.Section(null, footer, rows: new[] { BubbleCornersRow(state), styleRow }));
        AutomationProperties.SetAutomationId(page, "settings.chat-bubbles");
        return page;
    }

    /// <summary>How round your own bubbles are, with a preview above the slider.</summary>
    static FrameworkElement BubbleCornersRow(ThemeState state)
    {
        // The stored corner radius sets the slider's starting value, the preview bubble's radius
        // and the caption text.
        var corners = ChatBubbles.Corners(state);
        // `StepFrequency` 1 keeps the values whole within the `ChatBubbles.Range` bounds. The
        // thumb tooltip is off; the caption beside "Corners" shows the value instead.
        var slider = new Slider { Minimum = ChatBubbles.Range.Min, Maximum = ChatBubbles.Range.Max, StepFrequency = 1, Value = corners, IsThumbToolTipEnabled = false, HorizontalAlignment = HorizontalAlignment.Stretch };
        // Declared before it is assigned so the `ValueChanged` handler below can reshape this
        // bubble as the slider moves.
        Border mine;
        var preview = new StackPanel { Padding = new Thickness(14, 10, 14, 12), Spacing = 12, Tag = "theme.bubbleCorners" };
        var sample = new StackPanel { Spacing = 10 };
        // Sample incoming text in the primary text brush, above the user's own bubble.
        sample.Children.Add(new TextBlock { Text = "Your report is ready. It’s in Files, and I can send it to Ivy as well.", TextWrapping = TextWrapping.Wrap, Foreground = Kit.B("TextFillColorPrimaryBrush") });
        // Your own bubble carries the theme's contrast-chosen words on its own fill, rather than the
        // panel's secondary words, which the theme only tuned against its page.
        var mineWords = new TextBlock { Text = "Thanks!", Foreground = Kit.B("HQMeTextBrush") };
        // The words on the user's own bubble get the theme's contrast handling before the bubble
        // is built around them.
        ThemeService.ContrastWords(mineWords);
        sample.Children.Add(mine = new Border
        {
            Child = mineWords,
            Padding = new Thickness(12, 8, 12, 8), CornerRadius = new CornerRadius(corners),
            HorizontalAlignment = HorizontalAlignment.Right, Background = Kit.B("HQMeBubbleBrush"),
            BorderBrush = Kit.B("HQMeBorderBrush"), BorderThickness = new Thickness(1)
        });
        // The preview is decorative, so screen readers skip it. The slider carries the spoken
        // value through its item status.
        AutomationProperties.SetAccessibilityView(sample, AccessibilityView.Raw);
        preview.Children.Add(sample);

        // The label sits in a star column and the value in an auto column, which pushes the value
        // to the right edge.
        var captionRow = new Grid();
        captionRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        captionRow.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        captionRow.Children.Add(new TextBlock { Text = "Corners", Foreground = Kit.B("TextFillColorPrimaryBrush") });
        var captionPoints = new TextBlock { Text = ChatBubbles.CornersValue(corners), Foreground = Kit.B("TextFillColorSecondaryBrush") };
        Grid.SetColumn(captionPoints, 1);
        captionRow.Children.Add(captionPoints);
        AutomationProperties.SetAccessibilityView(captionRow, AccessibilityView.Raw);
        preview.Children.Add(captionRow);

        // Rounds the slider's value and writes only if it differs from the stored radius. For
        // example, a drag released at 12.4 commits 12 on pointer release; the capture-lost, key-up
        // or focus-loss events that follow then see 12 already stored and write nothing.
        void Commit()
        {
            var next = (int)Math.Round(slider.Value);
            if (next != ChatBubbles.Corners(ThemeService.State))
                ThemeService.SetBubbleCorners(next);
        }

        // Updates only local things: the caption text, the preview bubble's radius and the spoken
        // status. Nothing is stored until `Commit` runs.
        slider.ValueChanged += (_, e) =>
        {
            // Rounds the same way `Commit` does, so the preview matches exactly what a release at
            // this point would store.
            var next = (int)Math.Round(e.NewValue);
            captionPoints.Text = ChatBubbles.CornersValue(next);
            mine.CornerRadius = new CornerRadius(next);
            AutomationProperties.SetItemStatus(slider, ChatBubbles.CornersSpoken(next));
        };
        // Commit where the changing ends, not on every nudge, so a drag writes one setting and the
        // theme isn't restyled a hundred times a second under the thumb.
        slider.AddHandler(UIElement.PointerReleasedEvent, new PointerEventHandler((_, _) => Commit()), true);
        // The `true` argument makes these handlers receive events already marked handled, which
        // the slider's own thumb handling would otherwise hide. Capture loss covers a drag that
        // ends without a release over the slider.
        slider.AddHandler(UIElement.PointerCaptureLostEvent, new PointerEventHandler((_, _) => Commit()), true);
        // Key-up covers arrow-key and Page or Home key changes, which produce no pointer events.
        slider.AddHandler(UIElement.KeyUpEvent, new KeyEventHandler((_, _) => Commit()), true);
        // Focus loss is the last chance to commit a change made by any other route.
        slider.LostFocus += (_, _) => Commit();

        AutomationProperties.SetName(slider, "Bubble Corners");
        AutomationProperties.SetAutomationId(slider, "theme.bubbleCorners");
        // Sets the spoken status before any move, so a screen reader hears the current value on
        // first reaching the slider.
        AutomationProperties.SetItemStatus(slider, ChatBubbles.CornersSpoken(corners));

        // Three columns: a small square mark, the stretching slider, then a wide rounded mark,
        // showing the two ends of the range.
        var row = new Grid { ColumnSpacing = 10 };
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        var square = new Border { Width = 14, Height = 14, CornerRadius = new CornerRadius(2), BorderThickness = new Thickness(1.5), BorderBrush = Kit.B("TextFillColorSecondaryBrush"), VerticalAlignment = VerticalAlignment.Center };
        var round = new Border { Width = 22, Height = 12, CornerRadius = new CornerRadius(6), BorderThickness = new Thickness(1.5), BorderBrush = Kit.B("TextFillColorSecondaryBrush"), VerticalAlignment = VerticalAlignment.Center };
        // The end marks are decorative, so only the slider is exposed to accessibility tools.
        AutomationProperties.SetAccessibilityView(square, AccessibilityView.Raw);
        AutomationProperties.SetAccessibilityView(round, AccessibilityView.Raw);
        row.Children.Add(square);
        Grid.SetColumn(slider, 1);
        row.Children.Add(slider);
        Grid.SetColumn(round, 2);
        row.Children.Add(round);

        preview.Children.Add(row);
        return preview;
    }

    // Density

    static FrameworkElement DensityControl(ThemeState state)
    {
        // A row of toggle buttons that acts as one segmented control, with no spacing between the
        // segments.
        var seg = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 0 };
        AutomationProperties.SetName(seg, "Density");
        AutomationProperties.SetAutomationId(seg, "theme.density");
        // `Options` pairs each label with its density, in display order.
        var options = DensityRow.Options;
        for (int i = 0; i < options.Length; i++)
        {
            var (label, density) = options[i];
            var b = new ToggleButton
            {
                Content = label,
                IsChecked = state.Density == density,
                Padding = new Thickness(12, 4, 12, 4),
                MinWidth = 0,
                CornerRadius = new CornerRadius(i == 0 ? 4 : 0, i == options.Length - 1 ? 4 : 0, i == options.Length - 1 ? 4 : 0, i == 0 ? 4 : 0),
            };
            AutomationProperties.SetName(b, label);
            // The id suffix is the density's raw name from `ListDensities.Raw`, not its display
            // label.
            AutomationProperties.SetAutomationId(b, "theme.density." + Taltedex.Core.Settings.ListDensities.Raw(density));
            // A `ToggleButton` flips `IsChecked` on every click. Clicking the segment already in
            // force would therefore uncheck it, so the else branch checks it again and the segment
            // stays lit.
            b.Click += (_, _) =>
            {
                if (ThemeService.State.Density != density) ThemeService.SetDensity(density);
                else b.IsChecked = true;
            };
            seg.Children.Add(b);
        }
        // The segmented control becomes the trailing content of a standard `Kit` row.
        return Kit.Row(GDensity, "Density", null, seg, "row:density");
    }

    static FrameworkElement WorkingRingRow()
    {
        // Reads and writes the static `WorkingRing.IsOn` directly, with no state snapshot.
        var g = Kit.Toggle(GRing, "Working Ring", null, Taltedex.Core.Settings.WorkingRing.IsOn,
            on => Taltedex.Core.Settings.WorkingRing.IsOn = on, "row:working-ring", true);
        // Adds a second automation id to each `ToggleSwitch` directly inside the panel
        // `Kit.Toggle` returns. A switch nested deeper would not be found, and the loop would
        // change nothing.
        foreach (var t in g.Children.OfType<ToggleSwitch>())
            AutomationProperties.SetAutomationId(t, "theme.workingRing");
        return g;
    }

    /// <summary>
    /// Same shape as `WorkingRingRow`, with a description line and its own switch id.
    /// </summary>
    static FrameworkElement ThinkingBarControl()
    {
        var g = Kit.Toggle(null, "Thinking Bar", "Shows a live summary while the bot is reasoning through a reply.", Taltedex.Core.Settings.ThinkingBarRow.IsOn,
            on => Taltedex.Core.Settings.ThinkingBarRow.IsOn = on, "row:thinking-bar", true);
        foreach (var t in g.Children.OfType<ToggleSwitch>())
            AutomationProperties.SetAutomationId(t, "theme.thinkingBar");
        return g;
    }

    /// <summary>
    /// A picker bound straight to the static `ChatsUnderBotsRow` option list and current value.
    /// </summary>
    static FrameworkElement ChatsUnderBotsControl() => Kit.Picker(
        null, "Chats Under Bots", "Shows each bot’s recent chats directly beneath it in the sidebar.",
        Taltedex.Core.Settings.ChatsUnderBotsRow.Options,
        Taltedex.Core.Settings.ChatsUnderBotsRow.Current,
        v => Taltedex.Core.Settings.ChatsUnderBotsRow.Current = v, id: "row:chats-under-bots");

    /// <summary>
    /// One star column per preset, so the buttons share the row width equally whatever the number
    /// of presets.
    /// </summary>
    static FrameworkElement UiScaleRow()
    {
        var segmented = new Grid { ColumnSpacing = 0, Margin = new Thickness(0, 8, 0, 0) };
        var presets = ThemeState.ScalePresets;
        for (int i = 0; i < presets.Length; i++)
        {
            // Copied into a loop-local so each click handler keeps its own percentage; for
            // example, preset 125 labels its button "125%" and gets the id "theme.uiScale.125".
            var pct = presets[i];
            segmented.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            var b = new ToggleButton
            {
                Content = $"{pct}%",
                IsChecked = ThemeService.State.UiScalePercent == pct,
                HorizontalAlignment = HorizontalAlignment.Stretch,
                Padding = new Thickness(1, 4, 1, 4),
                MinWidth = 0,
                CornerRadius = new CornerRadius(i == 0 ? 4 : 0, i == presets.Length - 1 ? 4 : 0, i == presets.Length - 1 ? 4 : 0, i == 0 ? 4 : 0),
            };
            AutomationProperties.SetName(b, $"UI Scale {pct}%");
            AutomationProperties.SetAutomationId(b, $"theme.uiScale.{pct}");
            // Clicking the active scale re-checks the button instead of writing, the same as the
            // density segments.
            b.Click += (_, _) =>
            {
                if (ThemeService.State.UiScalePercent != pct) ThemeService.SetUiScale(pct);
                else b.IsChecked = true;
            };
            Grid.SetColumn(b, i);
            segmented.Children.Add(b);
        }

        // Built by hand instead of through `Kit.Row` so the buttons sit on their own line under
        // the heading. `Tag` holds a row id in the same "row:" form the `Kit` calls take.
        var row = new StackPanel { Padding = new Thickness(14, 10, 14, 12), Tag = "row:ui-scale" };
        var head = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 12 };
        head.Children.Add(new FontIcon { Glyph = GText, FontSize = 16 });
        head.Children.Add(new TextBlock { Text = "UI Scale" });
        row.Children.Add(head);
        row.Children.Add(segmented);
        return row;
    }

    // Theme — a card gallery, one themed preview per skin.

    static FrameworkElement Theme()
    {
        var state = ThemeService.State;
        // One column at large text sizes, two otherwise.
        var cols = ThemeService.AccessibilityTextSize ? 1 : 2;
        var grid = new Grid { ColumnSpacing = 12, RowSpacing = 12 };
        for (int c = 0; c < cols; c++) grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        // Cards are placed in catalog order, left to right, then top to bottom.
        var skins = SkinCatalog.All;
        for (int i = 0; i < skins.Count; i++)
        {
            // A new auto-height row starts each time a row fills. With five skins and two columns,
            // rows are added at indexes 0, 2 and 4; index 3 lands at row 1, column 1, and the last
            // row holds one card.
            if (i % cols == 0) grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            // A skin counts as chosen when its id equals the state's `SkinId`. The card's look is
            // fixed at build time.
            var card = SkinCard(skins[i], skins[i].Id == state.SkinId, state.DesktopLook);
            Grid.SetRow(card, i / cols);
            Grid.SetColumn(card, i % cols);
            grid.Children.Add(card);
        }

        var footer = new StackPanel { Spacing = 6 };
        footer.Children.Add(Kit.Footer("Themes include the Taltedex desktop app's themes and app-only options. Light or Dark (set in Appearance) applies on top."));
        // A second footer line appears only when the chosen skin has one look.
        if (state.Skin.HasOneLook)
            footer.Children.Add(Kit.Footer(SettingsWords.OneLookNote(state.Skin)));

        var content = new StackPanel { Spacing = 8 };
        content.Children.Add(grid);
        content.Children.Add(footer);
        // The High Contrast section exists only under Desktop Look; otherwise null is passed in
        // its place.
        return Kit.Page(
            content,
            state.DesktopLook
                ? Kit.Section(rows:
                [
                    Kit.Toggle(null, "High Contrast", null, state.HighContrast,
                        on => ThemeService.SetHighContrast(on),
                        "theme.highContrast", true),
                ], footer: "Sets your messages, boxes, lines and secondary text further apart from the page, in your theme’s own colors. For themes that look flat.")
                : null
        );
    }

    /// <summary>One option: name, a themed preview swatch, and a description that previews the look
    /// — tap to apply.</summary>
    static FrameworkElement SkinCard(Skin skin, bool chosen, bool desktop)
    {
        // Corners are tighter under Desktop Look, matching the card's own 4-versus-10 radius
        // below.
        var swatch = new Grid { Height = 72, CornerRadius = new CornerRadius(desktop ? 2 : 6) };
        // A one-look skin gets a single full-width swatch built from its `Light` seeds. Any other
        // skin gets two equal halves, light then dark.
        var seeds = skin.HasOneLook ? new[] { skin.Light } : new[] { skin.Light, skin.Dark };
        for (int i = 0; i < seeds.Length; i++)
        {
            swatch.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            var side = Swatch(seeds[i]);
            Grid.SetColumn(side, i);
            swatch.Children.Add(side);
        }

        var titleRow = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        titleRow.Children.Add(new TextBlock { Text = skin.Label, FontSize = 16, FontWeight = FontWeights.SemiBold, VerticalAlignment = VerticalAlignment.Center });
        // A skin that ships one look says so next to its name: a moon for a dark-only skin, a sun for a
        // light-only one.
        var pinned = skin.OnlyModeTag;
        if (pinned is not null)
        {
            // A pill holding a small icon and the tag text. The icon choice compares against the
            // exact string "Dark Only"; any other tag gets the other glyph.
            var tag = new Border
            {
                CornerRadius = new CornerRadius(9),
                Padding = new Thickness(8, 1, 8, 2),
                Background = Kit.B("HQPressedBrush"),
                Child = new StackPanel
                {
                    Orientation = Orientation.Horizontal,
                    Spacing = 4,
                    Children =
                    {
                        new FontIcon { Glyph = pinned == "Dark Only" ? "\uE708" : "\uE706", FontSize = 11, VerticalAlignment = VerticalAlignment.Center },
                        new TextBlock { Text = pinned, FontSize = 12, FontWeight = FontWeights.SemiBold },
                    },
                },
            };
            titleRow.Children.Add(tag);
        }
        var heading = new Grid();
        heading.Children.Add(titleRow);
        // The check mark shares the grid cell with the title row and is right-aligned, so it
        // overlays the heading's far end without taking a column.
        if (chosen)
        {
            heading.Children.Add(new FontIcon { Glyph = "\uE73E", FontSize = 14, Foreground = Kit.B("AccentTextFillColorPrimaryBrush"), HorizontalAlignment = HorizontalAlignment.Right });
        }

        var body = new StackPanel { Spacing = 6 };
        body.Children.Add(swatch);
        body.Children.Add(heading);
        body.Children.Add(new TextBlock { Text = skin.Description, FontSize = 13, TextWrapping = TextWrapping.Wrap, Foreground = Kit.B("TextFillColorSecondaryBrush") });

        // A plain button: Button already draws its own hover and press, and chosen-ness only needs
        // the accent border.
        var card = new Button
        {
            Content = body,
            Padding = new Thickness(10),
            HorizontalAlignment = HorizontalAlignment.Stretch,
            HorizontalContentAlignment = HorizontalAlignment.Stretch,
            VerticalAlignment = VerticalAlignment.Stretch,
            VerticalContentAlignment = VerticalAlignment.Top,
            CornerRadius = new CornerRadius(desktop ? 4 : 10),
            BorderThickness = new Thickness(chosen ? 2 : 1),
            Background = Kit.B("CardBackgroundFillColorDefaultBrush"),
            BorderBrush = chosen ? Kit.B("AccentFillColorDefaultBrush") : Kit.B("CardStrokeColorDefaultBrush"),
        };
        // Screen readers hear ", chosen" after the active skin's name, since the accent border
        // alone is only visible.
        AutomationProperties.SetName(card, skin.Label + (chosen ? ", chosen" : ""));
        AutomationProperties.SetHelpText(card, skin.Description);
        AutomationProperties.SetAutomationId(card, "theme.skin." + skin.Id);
        // `chosen` is captured when the card is built, so tapping the active card does nothing.
        // The new choice shows in the gallery only when these cards are built again.
        card.Click += (_, _) => { if (!chosen) ThemeService.PickSkin(skin.Id); };
        return card;
    }

    /// <summary>A mini window preview in the skin's own colors, straight from its seeds.</summary>
    static FrameworkElement Swatch(SkinSeeds s)
    {
        // Each call makes a new brush from an `Rgba` seed via `ThemeService.ToColor`, so no brush
        // is shared between swatches.
        static SolidColorBrush C(Rgba d) => new(ThemeService.ToColor(d));
        // Paints a tiny window from the seeds: page background, a brand bar with a text line
        // beside it, a muted line, and a card block.
        var frame = new Grid { Background = C(s.Background), Padding = new Thickness(8) };
        var col = new StackPanel { Spacing = 5 };
        var inMine = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 };
        inMine.Children.Add(new Border { Width = 26, Height = 8, CornerRadius = new CornerRadius(2), Background = C(s.Brand) });
        inMine.Children.Add(new Border { Width = 46, Height = 4, CornerRadius = new CornerRadius(2), Background = C(s.Foreground), VerticalAlignment = VerticalAlignment.Center });
        col.Children.Add(inMine);
        col.Children.Add(new Border { Width = 76, Height = 3, CornerRadius = new CornerRadius(1.5), HorizontalAlignment = HorizontalAlignment.Left, Background = C(s.MutedForeground) });
        col.Children.Add(new Border { Height = 12, CornerRadius = new CornerRadius(2), Background = C(s.Card) });
        frame.Children.Add(col);
        // A second child of the same grid cell, so this input box overlays the top-right corner of
        // the frame instead of stacking below the column.
        frame.Children.Add(new Border { Width = 28, Height = 9, CornerRadius = new CornerRadius(2), BorderThickness = new Thickness(1), BorderBrush = C(s.Border), Background = C(s.Input), HorizontalAlignment = HorizontalAlignment.Right, VerticalAlignment = VerticalAlignment.Top });
        return frame;
    }

    // The assistant

    /// <summary>Chat: Tool Calls, timestamps, the attachment cap, and the chat behavior switches.</summary>
    static FrameworkElement Chat(SettingsPage page)
    {
        // The attachment-size row is a self-contained control, wrapped here only for padding and a
        // row id.
        var cap = new StackPanel { Padding = new Thickness(14, 10, 14, 10), Tag = "row:attachment-limit" };
        cap.Children.Add(new IxdaZo.Features.Attachments.LargestAttachmentRow());
        // The Tool Calls row's value is the title of the current style, read when this page is
        // built.
        return Kit.Page(
            Kit.Section(rows: new UIElement[]
            {
                Kit.Nav(GWrench, "Tool Calls",
                    Taltedex.Core.Transcripts.ToolCallStyleWords.Title(ChatDisplaySettings.Style),
                    () => Go(page, "tool-calls"), "settings.tool-calls"),
                Kit.Toggle(GClock, "Fewer Timestamps",
                    "Shows a day line only when the date changes, and a time only under the bot’s replies.",
                    ChatDisplaySettings.FewerTimestamps, v => ChatDisplaySettings.FewerTimestamps = v,
                    "row:fewer-timestamps", true),
                cap,
                Kit.Toggle(null, "Greeting on Empty Chats", null,
                    ChatIntro.IsOn, v => ChatIntro.IsOn = v, "row:intro-splash", true),
                Kit.Toggle(GFolder, "Files Button in Chats", null,
                    ChatPrefs.FileBrowser, v => ChatPrefs.FileBrowser = v,
                    "row:file-browser", true),
                Kit.Toggle(GSmile, "Message Reactions",
                    "Adds Tapbacks to a message’s menu, and lets the bot react to yours.",
                    ChatDisplaySettings.Reactions, v => ChatDisplaySettings.Reactions = v,
                    "row:message-reactions", true),
            })
        );
    }

    /// <summary>How tool calls show in a chat: their style, and whether they stay after the reply.
    /// Rebuilt on every pick so the sections follow the choice.</summary>
    static FrameworkElement ToolCalls()
    {
        // `ToolCalls` returns this host, and `Rebuild` swaps its `Content`.
        var host = new ContentControl { IsTabStop = false, HorizontalContentAlignment = HorizontalAlignment.Stretch };

        // Rebuilds the whole page after each pick, so the After Reply section appears or
        // disappears as the style moves off or onto Off.
        void Rebuild()
        {
            var style = ChatDisplaySettings.Style;
            // One radio per enum value, in enum order. Each id ends in the value's display title,
            // so distinct titles keep the ids distinct.
            var rows = Enum.GetValues<ToolCallStyle>().Select(s =>
                Radio("style", ToolCallStyleWords.Title(s), ToolCallStyleWords.Detail(s),
                    s == style, () =>
                {
                    // Stores the style, logs it and rebuilds. Rebuilding also drops the radios
                    // whose captured `on` flags are now out of date.
                    ChatDisplaySettings.Style = s;
                    AppLog.Note("settings", $"tool call style set to {s}");
                    Rebuild();
                }, "settings.tool-call-style." + ToolCallStyleWords.Title(s))).ToArray();
            var after = ChatDisplaySettings.AfterReply;
            // Same radio pattern for what happens to steps after the reply, in a separate radio
            // group.
            var afterRows = Enum.GetValues<ToolCallsAfterReply>().Select(a =>
                Radio("after", ToolCallStyleWords.Title(a), null, a == after, () =>
                {
                    ChatDisplaySettings.AfterReply = a;
                    AppLog.Note("settings", $"tool calls after reply set to {a}");
                    Rebuild();
                }, "settings.tool-calls-after-reply." + ToolCallStyleWords.Title(a))).ToArray();
            // When the style is `Off`, the second section is null.
            host.Content = Kit.Page(
                Kit.Section("Tool Call Style", SettingsWords.ToolCallStyleFooter, rows),
                // Off has no column: every step is gone before the reply it would write under.
                style == ToolCallStyle.Off ? null : Kit.Section("Tool Calls After Reply",
                    "Hide shows each step while the bot works, then clears them when it replies (as in Telegram). A step that failed stays. To see a reply’s steps again, right-click it and choose Show Steps.", afterRows));
        }
        Rebuild();
        return host;
    }

    /// <summary>A radio row: the title with its description under it, named and identified for
    /// automation. Picking a row that's already on does nothing.</summary>
    static UIElement Radio(string group, string title, string? detail, bool on, Action pick, string id)
    {
        // The title, then an optional smaller secondary-coloured detail line, form the radio's
        // content.
        var text = new StackPanel { Spacing = 3 };
        text.Children.Add(new TextBlock { Text = title, TextWrapping = TextWrapping.Wrap });
        if (detail is not null)
            text.Children.Add(new TextBlock { Text = detail, FontSize = 12, TextWrapping = TextWrapping.Wrap, Foreground = Kit.B("TextFillColorSecondaryBrush") });
        // Radios with the same `GroupName` uncheck each other, so the "style" and "after" choices
        // stay independent.
        var radio = new RadioButton
        {
            Content = text,
            GroupName = group,
            IsChecked = on,
            Margin = new Thickness(14, 6, 14, 6),
            HorizontalAlignment = HorizontalAlignment.Stretch,
        };
        AutomationProperties.SetName(radio, title);
        AutomationProperties.SetAutomationId(radio, id);
        // The detail text becomes help text, so screen readers can read it after the name.
        if (detail is not null)
            AutomationProperties.SetHelpText(radio, detail);
        // `on` is the checked state at build time. Re-checking the row that was already on never
        // calls `pick`; any other row calls it once when checked.
        radio.Checked += (_, _) => { if (!on) pick(); };
        return radio;
    }

    // Sounds

    /// <summary>Sounds: Completion Sound on or off, and which of the built-in synth presets plays.</summary>
    static FrameworkElement Sounds()
    {
        // A settings wrapper over the local preferences. Its `IsOn` and `Variant` are read live on
        // each rebuild.
        var prefs = new Taltedex.Core.Settings.CompletionSoundPrefs(Prefs);
        var host = new ContentControl { IsTabStop = false, HorizontalContentAlignment = HorizontalAlignment.Stretch };
        void Rebuild()
        {
            UIElement? picker = null;
            // The sound picker exists only while Completion Sound is on; turning it off rebuilds
            // without it.
            if (prefs.IsOn)
            {
                // Looks up the stored variant's preset for the play button's name and tooltip.
                var preset = Taltedex.Core.Settings.CompletionSoundSynth.Find(prefs.Variant);
                var play = new Button { Content = new FontIcon { Glyph = GPlay, FontSize = 14 }, Padding = new Thickness(8, 6, 8, 6), Background = new SolidColorBrush(Microsoft.UI.Colors.Transparent), BorderThickness = new Thickness(0) };
                AutomationProperties.SetName(play, "Play " + preset.Name);
                ToolTipService.SetToolTip(play, "Play " + preset.Name);
                // Plays the variant stored at click time, read through `prefs`.
                play.Click += (_, _) => CompletionCue.Preview(prefs.Variant);
                var controls = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 };
                controls.Children.Add(play);
                ComboBox box = new ComboBox() { MinWidth = 180 };
                controls.Children.Add(box);
                foreach (var p in Taltedex.Core.Settings.CompletionSoundSynth.Presets) box.Items.Add(p.Name);
                // Set before the `SelectionChanged` handler is attached, so this initial selection
                // neither writes nor plays. A stored variant not among the presets gives index -1,
                // and the box starts with nothing selected.
                box.SelectedIndex = Taltedex.Core.Settings.CompletionSoundSynth.Presets.ToList().FindIndex(p => p.Id == prefs.Variant);
                // Said on the box itself: the word "Sound" above it names what the box is for, but
                // the box has no name of its own, so a screen reader said only "combo box, collapsed"
                // coming onto it — a control with no name anywhere.
                AutomationProperties.SetName(box, "Sound");
                AutomationProperties.SetAutomationId(box, "settings.sound");
                box.SelectionChanged += (_, _) =>
                {
                    // Index -1 means no selection, and there is nothing to store.
                    if (box.SelectedIndex < 0) return;
                    var id = Taltedex.Core.Settings.CompletionSoundSynth.Presets[box.SelectedIndex].Id;
                    // Re-picking the stored preset does nothing, so the sound does not replay.
                    if (id == prefs.Variant) return;
                    // Stores the preset, plays it once as a preview, then rebuilds so the play
                    // button names the new preset.
                    prefs.Variant = id; CompletionCue.Preview(id); Rebuild();
                };
                picker = Kit.Row(GNote, "Sound", null, controls, "row:sound");
            }
            host.Content = Kit.Page(
                Kit.Section(null, "Completion Sound plays when a bot’s reply finishes.", rows: new[]
                {
                    Kit.Toggle(GSpeaker, "Completion Sound", null, prefs.IsOn,
                        v => { prefs.IsOn = v; Rebuild(); }, "row:completion-sound",
                        true),
                    picker,
                })
            );
        }
        Rebuild();
        return host;
    }

    // Taltedex (gateway-backed Config)

    static FrameworkElement TaltedexCategory(SettingsPage page) =>
        Kit.Page(
            Kit.Section(null, "Voice’s Read Replies Aloud and Send Memo on Release, and the default project folder, are kept on this PC.", rows: new[]
            {
                Kit.Nav(GMic, "Voice", null, () => Go(page, "voice"), "settings.config.voice"),
                Kit.Nav(GFolder, "Archiving & Project Folder", null, () => Go(page, "sessions"), "settings.sessions"),
                Kit.Nav(GLink, "Browser Use Cloud", null, () => Go(page, "browser-cloud"), "settings.browser-cloud"),
            })
        );

    static Taltedex.Core.Settings.GatewayConfigStore ConfigStore(TaltedexClient client)
    {
        // `??=` installs the store's static logger only if none is set, so repeated calls leave an
        // existing logger in place.
        Taltedex.Core.Settings.GatewayConfigStore.Log ??= line => AppLog.Note("settings", line);
        // The weak table's factory only runs under its own lock, and only for a key nothing else
        // holds, so each gateway's client gets exactly one store for the app's lifetime.
        return ConfigStores.GetValue(client, c => new Taltedex.Core.Settings.GatewayConfigStore(new Taltedex.Core.Settings.GatewayConfigApi(c.Session), false));
    }

    // Archiving & Project Folder

    static FrameworkElement Sessions()
    {
        // Both a client and an account id are needed; the pattern binds both at once. Without them
        // the pane shows one informational row instead of editors.
        if (AppState.Client is not { AccountId: { } account } client)
            return Kit.Page(Kit.Section("Default Project Folder", SettingsWords.DefaultFolderFooter, rows: new[]
            {
                Kit.Row(null, "Connect to your gateway to change these settings.", null, null, null),
            }));
        // The auto-archive sections come from the shared store for this client, and the folder
        // section is keyed by account.
        return Kit.Page(AutoArchiveSections(ConfigStore(client)), DefaultFolderSection(account));
    }

    /// <summary>Auto-archive on or off, and after how many days, following the gateway store's load
    /// and save state. The days are committed on Enter, on leaving the box, and when the page goes.</summary>
    static FrameworkElement AutoArchiveSections(Taltedex.Core.Settings.GatewayConfigStore store)
    {
        // The status area sits above the auto-archive section, and `Sync` fills both.
        var root = new StackPanel { Spacing = 22 };
        var status = new ContentControl { IsTabStop = false, HorizontalContentAlignment = HorizontalAlignment.Stretch };
        // True while `Sync` writes the toggle, so the `Toggled` event that write raises is not
        // taken as a user change.
        var syncing = false;

        var toggle = new ToggleSwitch { OnContent = "", OffContent = "", MinWidth = 0 };
        AutomationProperties.SetName(toggle, "Auto-Archive Stale Chats");
        AutomationProperties.SetAutomationId(toggle, "sessions.auto-archive");
        toggle.Toggled += (_, _) =>
        {
            // Also skips a toggle that already matches the store, so only a real change reaches
            // `AutoArchive.Toggle`.
            if (syncing || toggle.IsOn == AutoArchive.Enabled(store)) return;
            AutoArchive.Toggle(store, toggle.IsOn);
        };

        // The numeric input scope offers a number keyboard on touch devices; it does not restrict
        // what can be typed.
        var days = new TextBox { PlaceholderText = "30", Width = 70, TextAlignment = TextAlignment.Right, InputScope = NumberScope() };
        AutomationProperties.SetName(days, "Archive After");
        AutomationProperties.SetAutomationId(days, "sessions.auto-archive-days");
        // The box is reset to whatever `AutoArchive.CommitDays` returns for the typed text, so the
        // box shows the value that call settles on.
        void CommitDays() => days.Text = AutoArchive.CommitDays(store, days.Text);
        // Enter is marked handled before committing, so the key does not travel further.
        days.KeyDown += (_, e) => { if (e.Key == global::Windows.System.VirtualKey.Enter) { e.Handled = true; CommitDays(); } };
        days.LostFocus += (_, _) => CommitDays();

        var daysLine = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        daysLine.Children.Add(days);
        daysLine.Children.Add(new TextBlock { Text = "days", VerticalAlignment = VerticalAlignment.Center, Foreground = Kit.B("TextFillColorSecondaryBrush") });
        var daysRow = Kit.Row(null, "Archive After", null, daysLine, "row:auto-archive-days");
        var daysWrap = new StackPanel();
        // A divider indented under the label column separates the days row from the toggle row.
        daysWrap.Children.Add(new Border { Height = 1, Margin = new Thickness(48, 0, 0, 0), Background = Kit.B("DividerStrokeColorDefaultBrush") });
        daysWrap.Children.Add(daysRow);

        var rows = new StackPanel();
        rows.Children.Add(Kit.Row(null, "Auto-Archive Stale Chats", null, toggle, "row:auto-archive"));
        rows.Children.Add(daysWrap);
        var section = Kit.Section(null, "Pinned chats are never archived, and nothing is deleted.", rows: new UIElement[] { rows });

        root.Children.Add(status);
        root.Children.Add(section);
        // The days box is filled from the store only once, on the first `Sync` that has a config.
        // Later syncs leave what the user is typing alone.
        var daysFilled = false;

        // Recomputes the whole status area and section visibility from the store each time, rather
        // than applying deltas.
        void Sync()
        {
            syncing = true;
            try
            {
                var cards = new List<UIElement>();
                // An unsaved-change failure shows first, above any load status.
                if (store.Failure is { } failure)
                    cards.Add(SaveFailureCard(store, failure));
                if (store.Config is null)
                {
                    // A failed first load offers a retry that forces a reload. A load still in
                    // progress shows a spinner row instead.
                    if (store.Phase == Taltedex.Core.Settings.GatewayConfigStore.LoadPhase.Failed)
                    {
                        var retry = Kit.Push("Try Again", () => store.LoadAsync(true));
                        AutomationProperties.SetAutomationId(retry, "settings.load-retry");
                        cards.Add(Kit.Section(null, null, rows: new UIElement[] { Kit.Row(null, "Couldn’t Load Settings", store.LoadError, retry, "settings.load-failure") }));
                    }
                    else
                    {
                        cards.Add(Kit.Section(null, null, rows: new UIElement[] { Kit.Row(null, "Loading…", null, new ProgressRing { IsActive = true, Width = 18, Height = 18 }, null) }));
                    }
                }
                var stack = new StackPanel { Spacing = 22 };
                foreach (var card in cards) stack.Children.Add(card);
                // With no cards, the status area is emptied entirely, so no gap is left above the
                // section.
                status.Content = cards.Count == 0 ? null : stack;
                // The editors stay hidden until a config exists, so no defaults appear as if they
                // had been loaded.
                section.Visibility = store.Config is null ? Visibility.Collapsed : Visibility.Visible;
                var on = AutoArchive.Enabled(store);
                toggle.IsOn = on;
                // The days row is shown only while auto-archive is on.
                daysWrap.Visibility = on ? Visibility.Visible : Visibility.Collapsed;
                if (store.Config is not null && !daysFilled)
                {
                    daysFilled = true;
                    days.Text = AutoArchive.StoredDays(store).ToString(CultureInfo.InvariantCulture);
                }
            }
            finally { syncing = false; }
        }
        // `Sync` touches controls, so it is posted to root's dispatcher queue rather than run
        // inside the `Changed` caller.
        void OnChanged() => root.DispatcherQueue?.TryEnqueue(Sync);

        store.Changed += OnChanged;
        // The store lives on with its client after the page goes. Unsubscribing stops updates to a
        // dead page, and committing days and flushing saves a typed value that saw no Enter or
        // focus loss.
        root.Unloaded += (_, _) =>
        {
            store.Changed -= OnChanged;
            CommitDays();
            store.Flush();
        };
        // Runs once before loading, so the page shows a spinner or the store's current config at
        // once. `LoadAsync(false)` then runs without being awaited.
        Sync();
        _ = store.LoadAsync(false);
        return root;
    }

    /// <summary>
    /// Number input scope for the days box.
    /// </summary>
    static InputScope NumberScope() => new() { Names = { new InputScopeName(InputScopeNameValue.Number) } };

    /// <summary>The store's unsaved-failure card as one settings row: what went wrong, a one-tap copy,
    /// Retry, and Dismiss. No kit row carries a failure, so it keeps this shape.</summary>
    static FrameworkElement SaveFailureCard(Taltedex.Core.Settings.GatewayConfigStore store, Taltedex.Core.Settings.GatewayConfigStore.SaveFailure failure)
    {
        // One padded panel: header, message, hidden detail, and the action buttons.
        var body = new StackPanel { Spacing = 6, Padding = new Thickness(14, 12, 14, 12) };

        var header = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 };
        header.Children.Add(new FontIcon { Glyph = "\uE7BA", FontSize = 14, Foreground = Kit.B("SystemFillColorCriticalBrush") });
        header.Children.Add(new TextBlock { Text = "Couldn’t Save Your Change", FontWeight = FontWeights.SemiBold, Foreground = Kit.B("SystemFillColorCriticalBrush") });
        body.Children.Add(header);
        body.Children.Add(new TextBlock { Text = failure.Text, TextWrapping = TextWrapping.Wrap, Foreground = Kit.B("TextFillColorPrimaryBrush") });

        // The technical detail stays collapsed until Details is pressed. It is monospaced and
        // selectable, and an empty string is used when there is none.
        var detail = new TextBlock { Text = failure.Detail ?? "", FontFamily = new Microsoft.UI.Xaml.Media.FontFamily("Consolas"), FontSize = 12, IsTextSelectionEnabled = true, Foreground = Kit.B("TextFillColorSecondaryBrush"), Visibility = Visibility.Collapsed };
        body.Children.Add(detail);

        var actions = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 18, Margin = new Thickness(0, 4, 0, 0) };
        Button? details = null;
        // The Details button exists only when there is detail to show, and hides itself once it
        // has revealed it.
        if (failure.Detail is not null)
        {
            // `details` is declared nullable beforehand because the lambda refers to the button it
            // is being assigned to.
            details = Kit.Push("Details", () => { detail.Visibility = Visibility.Visible; if (details is not null) details.Visibility = Visibility.Collapsed; }, primary: false);
            actions.Children.Add(details);
        }
        Button? copy = null;
        // Declared before assignment for the same reason: the handler relabels its own button.
        copy = Kit.Push("Copy", async () =>
        {
            // The copied text joins a heading line, the message and the detail with newlines,
            // dropping empty parts; with no detail, two lines are copied.
            var package = new DataPackage();
            package.SetText(string.Join("\n", new[] { "Couldn’t save your change", failure.Text, failure.Detail ?? "" }.Where(t => t.Length > 0)));
            Clipboard.SetContent(package);
            // The label shows "Copied" for two seconds, then reverts. A second click during that
            // time starts its own two-second delay.
            copy.Content = "Copied";
            await Task.Delay(2000);
            copy.Content = "Copy";
        });
        actions.Children.Add(copy);
        // Dismiss and Retry act on the store. The resulting `Changed` event makes `Sync` rebuild
        // the status area.
        actions.Children.Add(Kit.Push("Dismiss", store.DismissFailure));
        var retry = Kit.Push("Try Again", () => store.Retry());
        retry.FontWeight = FontWeights.SemiBold;
        AutomationProperties.SetAutomationId(retry, "settings.save-failure.retry");
        actions.Children.Add(retry);
        body.Children.Add(actions);

        AutomationProperties.SetAutomationId(body, "settings.save-failure");
        return Kit.Card(new UIElement[] { body });
    }

    static FrameworkElement DefaultFolderSection(string account)
    {
        // Starts from the stored path for this account under the "default" key, or empty when none
        // is stored.
        var folder = new TextBox { Text = DefaultProjectFolder.Path(account, "default") ?? "", PlaceholderText = "/Users/you/Projects/app", MinWidth = 300 };
        AutomationProperties.SetName(folder, "Default Project Folder");
        AutomationProperties.SetAutomationId(folder, "sessions.default-folder");
        var spinner = new ProgressRing { IsActive = false, Width = 16, Height = 16, Visibility = Visibility.Collapsed };
        var problem = new TextBlock { FontSize = 12, Foreground = Kit.B("SystemFillColorCriticalBrush"), Visibility = Visibility.Collapsed, TextWrapping = TextWrapping.Wrap };
        AutomationProperties.SetAutomationId(problem, "sessions.default-folder.problem");
        // True during a gateway check, so a second Enter or focus loss cannot start an overlapping
        // check.
        var checking = false;

        // Validates the typed folder against the gateway before storing it.
        async Task CommitAsync()
        {
            var path = folder.Text.Trim();
            // Compares the trimmed text with the stored path. For example, "  /a  " against stored
            // "/a" is unchanged, so no check runs.
            if (path == (DefaultProjectFolder.Path(account, "default") ?? "") || checking) return;
            problem.Visibility = Visibility.Collapsed;
            // Clearing needs no gateway round-trip: no path is the "use the gateway's home" answer.
            if (path.Length == 0) { DefaultProjectFolder.Set(null, account, "default"); return; }
            // With no client nothing is checked or written, and the box keeps the typed text.
            if (AppState.Client is not { } client) return;
            // The box is disabled and a spinner shown for the duration of the check. The `finally`
            // below undoes this on every path.
            checking = true; folder.IsEnabled = false; spinner.IsActive = true; spinner.Visibility = Visibility.Visible;
            try
            {
                // Only a folder the gateway reports as existing is stored. Otherwise the old path
                // stays, and an error line appears.
                if (await DefaultProjectFolder.ExistsAsync(client.Session, path))
                    DefaultProjectFolder.Set(path, account, "default");
                else
                {
                    problem.Text = "Couldn’t open the folder."; problem.Visibility = Visibility.Visible;
                }
            }
            catch (Exception ex) when (ex is GatewayException or HttpRequestException or OperationCanceledException)
            {
                // Nothing is written.
                AppLog.Note("settings", "default folder check failed: " + ex.GetType().Name);
                // Transport, gateway and cancellation errors show a generic line and log only the
                // exception type. Other exceptions are not caught here.
                problem.Text = "Couldn’t update the default folder."; problem.Visibility = Visibility.Visible;
            }
            finally { checking = false; folder.IsEnabled = true; spinner.IsActive = false; spinner.Visibility = Visibility.Collapsed; }
        }
        // Both triggers run the same commit, and the `checking` flag keeps them from overlapping.
        folder.KeyDown += async (_, e) => { if (e.Key == global::Windows.System.VirtualKey.Enter) { e.Handled = true; await CommitAsync(); } };
        folder.LostFocus += async (_, _) => await CommitAsync();

        var line = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 };
        line.Children.Add(folder);
        line.Children.Add(spinner);
        var detail = new StackPanel { Spacing = 4 };
        detail.Children.Add(line);
        detail.Children.Add(problem);
        return Kit.Section("Default Project Folder", SettingsWords.DefaultFolderFooter, rows: new[]
        {
            Kit.Row(null, "Folder", null, detail, "row:default-folder"),
        });
    }

    // Voice

    static FrameworkElement Voice()
    {
        var host = new ContentControl { IsTabStop = false, HorizontalContentAlignment = HorizontalAlignment.Stretch };
        void Rebuild()
        {
            // Read once per rebuild because the memo footer's wording depends on it.
            var sendOnRelease = VoicePrefs.SendOnRelease(Prefs);
            var rows = new List<UIElement> { Kit.Section("Read Aloud", SettingsWords.ReadRepliesHint, rows: new[]
            {
                Kit.Toggle(null, "Read Replies Aloud", null, VoicePrefs.ReadsRepliesAloud(Prefs), on => VoicePrefs.SetReadsRepliesAloud(Prefs, on), "voice.settings.read-replies", true),
            }) };
            // Toggling Send Memo on Release rebuilds the page so the section footer follows the
            // new value.
            rows.Add(Kit.Section("Voice Memos", SettingsWords.MemoNote(sendOnRelease), rows: new[]
            {
                Kit.Toggle(null, "Send Memo on Release", "When this is off, letting go stops the recording so you can play it back before sending.", sendOnRelease, on => { VoicePrefs.SetSendOnRelease(Prefs, on); Rebuild(); }, "voice.settings.send-on-release", true),
            }));
            // The setup opens against the XAML root of the current settings page, which may be
            // null.
            rows.Add(Kit.Section("Phone Calls", "Configure Telnyx calling, caller ID, and run setup checks.", rows:
            [
                Kit.Nav(null, "Phone Calls Setup…", null, () => IxdaZo.Features.PhoneCalls.PhoneCallsFeature.OpenSettingsAsync(SettingsPage.Current?.XamlRoot), "voice.settings.phone-calls"),
            ]));
            // Sections registered elsewhere through `SettingsHooks` are built fresh on each
            // rebuild and appended last.
            rows.AddRange(SettingsHooks.Voice.Select(make => (UIElement)make()));
            host.Content = Kit.Page(rows.ToArray());
        }
        Rebuild();
        return host;
    }

    // Notifications — the master switch disables the per-kind switches and previews while it's off.
    static FrameworkElement Notifications()
    {
        var host = new ContentControl { IsTabStop = false, HorizontalContentAlignment = HorizontalAlignment.Stretch };
        void Rebuild()
        {
            // Loaded fresh on each rebuild, so every row reflects the last save.
            var n = NotificationPrefs.Load(Prefs);
            // Each change saves a whole new prefs value and then rebuilds, so the per-kind and
            // preview switches follow the master switch at once.
            void Save(NotificationPrefs next) { next.Save(Prefs); Rebuild(); }
            var kindRows = new List<UIElement>{
                Kit.Toggle(null, "Enable Notifications", null, n.Enabled, on => Save(n with { Enabled = on }), "notifications.enabled", true) };
            // One switch per kind in `NotificationPrefs.Shown`, with an id ending in the kind,
            // enabled only while notifications are on.
            kindRows.AddRange(NotificationPrefs.Shown.Select(kind => (UIElement)Kit.Toggle(null, NotificationPrefs.Label(kind), NotificationPrefs.Detail(kind),
                n.Allows(kind), on => Save(n.WithKind(kind, on)), "notifications.kind." + kind, n.Enabled)));
            var rows = new List<UIElement> { Kit.Section(rows: kindRows.ToArray(),
                footer: SettingsWords.NotificationsOffFooter(false)) };
            // Shown as off while notifications are disabled, though the stored `Previews` value is
            // kept for when they come back on.
            rows.Add(Kit.Section(rows: new[]
            {
                Kit.Toggle(null, "Show Previews", null, n.Enabled && n.Previews,
                    on => Save(n with { Previews = on }), "notifications.previews", n.Enabled)
            }, footer: "Off, alerts only say who needs you."));
            // Banners are stored apart from `NotificationPrefs`, so this switch is read and
            // written on its own and is not gated by the master switch.
            rows.Add(Kit.Section(rows: new[]
            {
                Kit.Toggle(null, "Bot Activity Banners", null,
                    NotificationPrefs.Banners(Prefs), on => NotificationPrefs.SetBanners(Prefs, on), "notifications.banners", true),
            }, footer: "A banner at the top of IxdaZo when a bot you aren’t looking at finishes a reply."));
            // Hook-supplied sections come last, the same as on the Voice page.
            rows.AddRange(SettingsHooks.Notifications.Select(make => (UIElement)make()));
            host.Content = Kit.Page(rows.ToArray());
        }
        Rebuild();
        return host;
    }

    // About

    static FrameworkElement AboutCategory(SettingsPage page)
    {
        // The file actions belong to this page; clear any left from before.
        page.FileActions = null;
        // The file actions appear only with a signed-in client. Model favorites are passed only
        // when that client has an account id.
        var rows = new UIElement[]
        {
            Kit.Section(rows: new[] { Kit.Nav(GInfo, "About", null, () => Go(page, "about"), "settings.about") }),
            (AppState.Client is { } client
                ? FileActionsSection(page, ConfigStore(client), client.AccountId is { } account ? ComposerServices.Prefs(account) : null)
                : null),
        };
        return Kit.Page(rows);
    }

    /// <summary>Export, Import, Clear Model Favorites, and Reset to Defaults, with the result shown
    /// right here. Buttons carry ids the automation tests read.</summary>
    static FrameworkElement FileActionsSection(SettingsPage page, Taltedex.Core.Settings.GatewayConfigStore store, Taltedex.Core.Composer.ModelPrefs? models)
    {
        // Installs the file actions' logger once, as `ConfigStore` does for the store.
        Taltedex.Core.Settings.SettingsFileActions.Log ??= line => AppLog.Note("settings", line);
        var section = new StackPanel { Spacing = 6 };

        // The confirmation bar for a finished export, import, or reset; it closes on its own.
        var hud = new InfoBar { IsOpen = false, IsClosable = true, Severity = InfoBarSeverity.Success };
        // Handed to `SettingsFileUi` below as the callback that shows a finished action's title
        // and detail.
        AutomationProperties.SetAutomationId(hud, "settings.import-done");
        var status = new TextBlock { FontSize = 12, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(14, 0, 14, 0), Visibility = Visibility.Collapsed, Foreground = Kit.B("TextFillColorPrimaryBrush") };
        AutomationProperties.SetAutomationId(status, "settings.file-status");
        AutomationProperties.SetLiveSetting(status, AutomationLiveSetting.Polite);
        // A generation counter for the confirmation bar. Each message bumps it, and a timer closes
        // the bar only if no newer message has arrived.
        int hideHud = 0;
        var ui = new SettingsFileUi(section, (title, detail) =>
        {
            hud.Title = title;
            hud.Message = detail;
            hud.IsOpen = true;
            // For example, messages one second apart get generations 1 and 2. At 2.5 s the first
            // timer sees 2, not 1, and leaves the bar open; the second timer closes it a second
            // later.
            var mine = ++hideHud;
            // Only the newest message closes the bar.
            _ = Task.Delay(2500).ContinueWith(_ => section.DispatcherQueue?.TryEnqueue(() => { if (mine == hideHud) hud.IsOpen = false; }));
        });
        var actions = new Taltedex.Core.Settings.SettingsFileActions(store, ui)
        {
            Models = models,
        };
        // Stores the actions and their section on the page, which `AboutCategory` clears on each
        // build.
        page.FileActions = (actions, section);

        var exportButton = Kit.Push("Export Settings…", () => actions.ExportAsync());
        AutomationProperties.SetAutomationId(exportButton, "settings.export");
        var importButton = Kit.Push("Import Settings…", () => actions.PickImportAsync());
        AutomationProperties.SetAutomationId(importButton, "settings.import");
        var clearButton = Kit.Push("Clear Model Favorites…", () => actions.ConfirmClearModelsAsync());
        AutomationProperties.SetAutomationId(clearButton, "settings.clear-models");
        var reset = Kit.Push("Reset to Defaults…", () => actions.ConfirmResetAsync(), primary: true);
        AutomationProperties.SetAutomationId(reset, "settings.reset");
        // The reset button starts disabled if a reset is already running, and then follows
        // `ResettingChanged`.
        reset.IsEnabled = !actions.Resetting;
        // Status updates may arrive off the UI thread, so they are posted to the dispatcher. A
        // null text hides the line; a non-null one is also announced.
        actions.StatusChanged += text => section.DispatcherQueue?.TryEnqueue(() =>
        {
            status.Text = text ?? "";
            status.Visibility = text is null ? Visibility.Collapsed : Visibility.Visible;
            if (text is not null) SettingsFileUi.Announce(status, text);
        });
        actions.ResettingChanged += on => section.DispatcherQueue?.TryEnqueue(() => reset.IsEnabled = !on);

        section.Children.Add(hud);
        section.Children.Add(SettingsFileActionGroups.InCard(exportButton, importButton, clearButton, reset));
        section.Children.Add(status);
        section.Children.Add(Kit.Footer("Exported files leave out keys, tokens and passwords."));
        return section;
    }

    static FrameworkElement About(SettingsPage page)
    {
        var host = new ContentControl { IsTabStop = false, HorizontalContentAlignment = HorizontalAlignment.Stretch };
        // Shows the version already known, or "Unavailable". The refresh callback below replaces
        // it once the gateway answers.
        var gateway = new TextBlock { Text = SettingsFeature.Gateway().Version ?? "Unavailable", Foreground = Kit.B("TextFillColorSecondaryBrush") };
        AutomationProperties.SetAutomationId(gateway, "about.taltedex-version");
        // The version arrives from the gateway, so the line updates once it's known.
        SettingsFeature.RefreshVersion(() => gateway.DispatcherQueue.TryEnqueue(() => gateway.Text = SettingsFeature.Gateway().Version ?? "Unavailable"));

        void Rebuild()
        {
            // Whether the performance log is on decides if the Mark row exists. Turning the log on
            // or off rebuilds the page.
            var perf = PerformanceLogPrefs.IsEnabled(Prefs);
            UIElement? mark = null;
            if (perf)
            {
                // `Kit.Push` gets an empty action; the real handler is added afterwards because it
                // needs to refer to `markBtn` itself.
                var markBtn = Kit.Push("Mark a Slow Moment", () => { });
                AutomationProperties.SetAutomationId(markBtn, "about.mark");
                markBtn.Click += async (_, _) =>
                {
                    AppLog.Note("perf", "slow moment marked by user");
                    // The button is disabled while the mark is sent and for two seconds after, so
                    // one moment is not marked twice.
                    markBtn.Content = "Marked"; markBtn.IsEnabled = false;
                    await PerformanceLogPrefs.MarkSlowMomentAsync(AppState.Client?.Session, SettingsFeature.AppVersion);
                    await Task.Delay(2000);
                    markBtn.Content = "Mark a Slow Moment"; markBtn.IsEnabled = true;
                };
                mark = Kit.Row(null, "Mark a Slow Moment", "Flags this moment in the log on the computer running Taltedex.", markBtn, "about.mark");
            }
            host.Content = Kit.Page(
                Kit.Section("IxdaZo", footer: "Your personal agent, based on Taltedex Agent by Quavavan Research (MIT).", rows: new UIElement[]
                {
                    Kit.Value("Version", SettingsFeature.AppVersion, "about.version"),
                    Kit.Row(null, "Taltedex on Your Gateway", null, gateway, null),
                }),
                Kit.Section(rows: new[] { LinkRow("Support", "https://app.example/support"), LinkRow("Privacy Policy", "https://app.example/privacy"), Kit.Nav(null, "Open-Source Licenses", null, () => Go(page, "licenses"), "about.licenses") }),
                Kit.Section("Troubleshooting", rows: new UIElement[]
                {
                    Kit.Nav(null, "Diagnostics", null, () => Go(page, "diagnostics"), "about.diagnostics"),
                    Kit.Toggle(null, "Send Performance Logs to Taltedex", null, perf,
                        on => { PerformanceLogPrefs.SetEnabled(Prefs, on, AppLog.Note); Rebuild(); }, "about.perf-log", true),
                    Kit.Toggle(null, "Detailed Logging", DetailedLogging.Note, DetailedLogging.Enabled,
                        on => DetailedLogging.Set(Prefs, on, AppLog.Note),
                        "about.detailed-log", true),
                    mark,
                })
            );
        }
        Rebuild();
        return host;
    }

    /// <summary>The bundled open-source notices — a browsable list, each row opening its full
    /// license text.</summary>
    static FrameworkElement Licenses(SettingsPage page)
    {
        // An intro line and a card slot that shows a loading row until the notices arrive.
        var list = new Microsoft.UI.Xaml.Controls.StackPanel { Spacing = 6 };
        var intro = new Microsoft.UI.Xaml.Controls.TextBlock
        {
            Text = Taltedex.Core.Settings.LicenseNotices.Intro,
            FontSize = 13,
            TextWrapping = Microsoft.UI.Xaml.TextWrapping.Wrap,
            Margin = new Microsoft.UI.Xaml.Thickness(14, 0, 14, 8),
            Foreground = Kit.B("TextFillColorSecondaryBrush"),
        };
        Microsoft.UI.Xaml.Automation.AutomationProperties.SetAutomationId(intro, "licenses.intro");
        list.Children.Add(intro);
        var card = new Microsoft.UI.Xaml.Controls.ContentControl { IsTabStop = false, HorizontalContentAlignment = Microsoft.UI.Xaml.HorizontalAlignment.Stretch };
        var loading = new Microsoft.UI.Xaml.Controls.StackPanel { Orientation = Microsoft.UI.Xaml.Controls.Orientation.Horizontal, Spacing = 12, Padding = new Microsoft.UI.Xaml.Thickness(14, 12, 14, 12) };
        loading.Children.Add(new Microsoft.UI.Xaml.Controls.ProgressRing { IsActive = true, Width = 16, Height = 16 });
        loading.Children.Add(new Microsoft.UI.Xaml.Controls.TextBlock { Text = "Loading…", Foreground = Kit.B("TextFillColorSecondaryBrush") });
        card.Content = Kit.Card(new UIElement[] { loading });
        list.Children.Add(card);
        Microsoft.UI.Xaml.Automation.AutomationProperties.SetAutomationId(list, "licenses.list");

        // Read off the UI thread.
        _ = System.Threading.Tasks.Task.Run(Taltedex.Core.Settings.LicenseNotices.Load).ContinueWith(t =>
            list.DispatcherQueue?.TryEnqueue(() =>
            {
                // Runs whether the load succeeded or not. Only a successful, non-null result
                // becomes rows; a fault, cancellation or null shows the failure line.
                if (t.IsCompletedSuccessfully && t.Result is { } notices)
                {
                    card.Content = Kit.Card(notices.Select<LicenseNotice, UIElement>(n => LicenseRow(page, n)).ToArray());
                    return;
                }
                var failed = new TextBlock { Text = "The licenses couldn’t load.", Foreground = Kit.B("TextFillColorSecondaryBrush"), Margin = new Thickness(14, 12, 14, 12) };
                AutomationProperties.SetAutomationId(failed, "licenses.failed");
                card.Content = Kit.Card(new UIElement[] { failed });
            }));
        return Kit.Page(list);
    }

    /// <summary>One license in the list — its name, then its package version (or file path) right
    /// under it in the row.</summary>
    static Button LicenseRow(SettingsPage page, LicenseNotice notice)
    {
        // Each row pushes a page with that license's full text, titled by its name.
        var row = Kit.Nav(null, notice.Name, null, () =>
            page.Push(notice.Name, () => LicenseText(notice)), "license-row-" + notice.Name);
        if (notice.Meta.Length > 0)
        {
            // Reaches into the layout `Kit.Nav` built, finding the panel whose text block equals
            // the name, and adds the meta line under it. If the layout differs, the row stays
            // without meta and keeps its plain name.
            if (row.Content is Microsoft.UI.Xaml.Controls.Grid grid
                && grid.Children.OfType<Microsoft.UI.Xaml.Controls.StackPanel>()
                    .FirstOrDefault(p => p.Children.OfType<Microsoft.UI.Xaml.Controls.TextBlock>().Any(t => t.Text == notice.Name)) is { } text)
            {
                text.Children.Add(new Microsoft.UI.Xaml.Controls.TextBlock
                {
                    Text = notice.Meta,
                    FontSize = 12,
                    TextWrapping = Microsoft.UI.Xaml.TextWrapping.Wrap,
                    Foreground = Kit.B("TextFillColorSecondaryBrush"),
                });
                // The spoken name gains the meta, matching what the row now shows.
                Microsoft.UI.Xaml.Automation.AutomationProperties.SetName(row, notice.Name + ", " + notice.Meta);
            }
        }
        return row;
    }

    static FrameworkElement LicenseText(LicenseNotice notice)
    {
        var body = new Microsoft.UI.Xaml.Controls.StackPanel { Spacing = 12, Padding = new Microsoft.UI.Xaml.Thickness(14, 16, 14, 16) };
        // The meta line appears above the text only when the notice has one.
        if (notice.Meta.Length > 0)
            body.Children.Add(new Microsoft.UI.Xaml.Controls.TextBlock
            {
                Text = notice.Meta,
                FontSize = 13,
                FontWeight = Microsoft.UI.Text.FontWeights.SemiBold,
                Foreground = Kit.B("TextFillColorPrimaryBrush"),
            });
        // Starts empty and stays empty if reflowing fails; on success the reflowed text replaces
        // it.
        var text = new Microsoft.UI.Xaml.Controls.TextBlock
        {
            FontSize = 12,
            TextWrapping = Microsoft.UI.Xaml.TextWrapping.Wrap,
            IsTextSelectionEnabled = true,
            Foreground = Kit.B("TextFillColorSecondaryBrush"),
        };
        Microsoft.UI.Xaml.Automation.AutomationProperties.SetAutomationId(text, "license.text");
        body.Children.Add(text);
        // Reflowed off the UI thread.
        _ = System.Threading.Tasks.Task.Run(() => Taltedex.Core.Settings.LicenseNotices.Reflow(notice.Text))
            .ContinueWith(t => text.DispatcherQueue?.TryEnqueue(() => { if (t.IsCompletedSuccessfully) text.Text = t.Result; }));
        return body;
    }

    /// <summary>A link row: the row's look with a trailing link symbol, opened in the default browser.</summary>
    static Button LinkRow(string title, string url)
    {
        // A trailing link glyph in tertiary colour marks the row as external.
        var trailing = new FontIcon { Glyph = GLink, FontSize = 12, Foreground = Kit.B("TextFillColorTertiaryBrush") };
        var button = new Button
        {
            Content = Kit.Row(null, title, null, trailing, null),
            Padding = new Thickness(0),
            HorizontalAlignment = HorizontalAlignment.Stretch,
            HorizontalContentAlignment = HorizontalAlignment.Stretch,
            Background = new SolidColorBrush(Microsoft.UI.Colors.Transparent),
            BorderThickness = new Thickness(0),
            CornerRadius = new CornerRadius(0),
        };
        AutomationProperties.SetName(button, title);
        // The help text names only the link's host, taken from the URL.
        AutomationProperties.SetHelpText(button, "Opens " + new Uri(url).Host + " in your browser.");
        // Opens the link in the system's default handler. The launch result is not checked.
        button.Click += async (_, _) => await global::Windows.System.Launcher.LaunchUriAsync(new Uri(url));
        return button;
    }

    // Gateway

    public static FrameworkElement GatewayPage(SettingsPage page)
    {
        // Gateway details are read once. Without a client the page shows "Signed Out" only.
        var g = SettingsFeature.Gateway();
        if (AppState.Client is not { } client)
            return Kit.Page(Kit.Section(null, null, Kit.Row(null, "Signed Out", null, null, null)));
        // Copies the full session address, while the line beside it shows only `g.Host`.
        var copy = Kit.Push("Copy", () =>
        {
            var p = new DataPackage();
            p.SetText(client.Session.Address.ToString());
            Clipboard.SetContent(p);
        });
        var address = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        address.Children.Add(new TextBlock { Text = g.Host, Foreground = Kit.B("TextFillColorSecondaryBrush"), VerticalAlignment = VerticalAlignment.Center, IsTextSelectionEnabled = true });
        address.Children.Add(copy);

        var signOut = Kit.Push("Sign Out", async () =>
        {
            // A registered sign-out hook takes over with this page's XAML root. Otherwise the app
            // signs out itself and shows the sign-in window.
            if (IxdaZo.Shell.ShellExtensions.SignOut is { } sessions) await sessions(((UIElement)page).XamlRoot);
            else { await AppState.SignOutAsync(); App.Window?.ShowSignIn(null); }
        }, primary: true);
        AutomationProperties.SetAutomationId(signOut, "settings.sign-out");
        var gateways = Kit.Push("Manage Gateways…", ManageGatewaysView.Present, primary: false);
        var gatewayActions = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, Padding = new Thickness(14, 10, 14, 10) };
        gatewayActions.Children.Add(gateways);
        gatewayActions.Children.Add(signOut);
        // The account line shows the name `GatewayNaming` derives from the session's username, and
        // the status line combines state, bots and version.
        return Kit.Page(Kit.Section("Connection", null,
            Kit.Value("Name", g.Name, null),
            Kit.Row(null, "Address", null, address, null),
            Kit.Value("Account", Taltedex.Core.Gateways.GatewayNaming.AccountName(client.Session.Account.Username), null),
            Kit.Value("Saved Sign-In", "Windows Credential Locker", null),
            Kit.Value("Status", Taltedex.Core.Settings.SettingsWords.StatusLine(g.State, g.Bots, g.Version), "settings.gateway-status")),
            Kit.Card(new UIElement[] { gatewayActions }));
    }

}
