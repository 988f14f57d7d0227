/*
 * Builds the Backgrounds settings pane, whose whole page a local Render closure rebuilds and swaps
 * into one host control after each choice. Render loads App state and the selected place's state,
 * then lays out a Chats/App switch, a "Use App Background" toggle for Chats, None and photo
 * buttons, Solids and Classic swatch grids, and Dim, Blur and Soft Cards adjustments when an
 * effective source exists. Handlers write through BackdropPrefs and then call Render, or the
 * redraw delegate handed to the grid builders, so highlights and the summary follow the saved
 * prefs. The captured place variable decides which place every handler writes to.
 */
using System.Runtime.InteropServices;
using Taltedex.Core.Settings;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Media;
using Windows.Storage.Pickers;
using Thickness = Microsoft.UI.Xaml.Thickness;

namespace IxdaZo.Features.Settings;

internal static class BackgroundsPane
{
    public static FrameworkElement Make()
    {
        // The host object is returned once and stays fixed; each Render only replaces its Content.
        var host = new ContentControl { IsTabStop = false, HorizontalContentAlignment = HorizontalAlignment.Stretch };
        // Captured by every closure below, so switching the segment changes the place that later
        // clicks write to.
        var place = BackdropPlace.Chats;
        void Render()
        {
            var prefs = BackdropPainter.Prefs;
            var appState = prefs.Load(BackdropPlace.App);
            // App reuses the state already loaded; Chats loads its own. Effective values take
            // appState so the chosen place can resolve against App settings.
            var placeState = place == BackdropPlace.App ? appState : prefs.Load(BackdropPlace.Chats);
            var activeSrc = placeState.EffectiveSource(appState);
            var activeSolid = placeState.EffectiveIsSolid(appState);
            var segment = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 0 };
            (string, BackdropPlace, int)[] places = { ("Chats", BackdropPlace.Chats, 0), ("App", BackdropPlace.App, 1) };
            foreach (var (label, target, i) in places)
            {
                // Corner radii go top-left, top-right, bottom-right, bottom-left: index 0 gives
                // (6,0,0,6), rounding the left end, and index 1 gives (0,6,6,0), rounding the
                // right end, so the two buttons read as one segmented control.
                var t = new ToggleButton { Content = label, IsChecked = place == target, Padding = new Thickness(16, 6, 16, 6),
                    CornerRadius = new CornerRadius(i == 0 ? 6 : 0, i == 1 ? 6 : 0, i == 1 ? 6 : 0, i == 0 ? 6 : 0) };
                AutomationProperties.SetAutomationId(t, "backgrounds.place." + label.ToLowerInvariant());
                // IsChecked is recomputed from place on each render, so after a click exactly one
                // button shows as checked.
                t.Click += (_, _) => { place = target; Render(); };
                segment.Children.Add(t);
            }
            var content = new List<UIElement> { segment };
            // The App place has no "same as App" option, so this toggle appears only for Chats.
            if (place == BackdropPlace.Chats)
            {
                content.Add(Kit.Section(null, "Draws the App Background behind chats using Chats’ own Dim and Blur settings.",
                    Kit.Toggle(null, "Use App Background", null, placeState.SameAsApp, on => { prefs.SetSameAsApp(on); Render(); }, "backgrounds.same-as-app", true)));
            }
            var pick = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, Padding = new Thickness(14, 10, 14, 10) };
            var none = new Button { Content = "None" };
            AutomationProperties.SetAutomationId(none, "backgrounds.none");
            // Clears only the place currently shown.
            none.Click += (_, _) => { prefs.Clear(place); Render(); };
            var photo = new Button { Content = "Choose Photo…" };
            AutomationProperties.SetAutomationId(photo, "backgrounds.photo");
            // A null name means the picker was cancelled or the copy failed; prefs stay unchanged
            // and no re-render happens.
            photo.Click += async (_, _) => { var file = await PickPhotoAsync(place); if (file != null) { prefs.SetPhoto(place, file); Render(); } };
            pick.Children.Add(none);
            pick.Children.Add(photo);
            content.Add(Kit.Section(null, "Current: " + placeState.Summary(appState), pick));
            content.Add(TileSection("Solids", BuildSolidsGrid(prefs, place, placeState, Render)));
            content.Add(TileSection("Classic", BuildClassicGrid(prefs, place, placeState, Render)));
            // With no effective source there is nothing to dim or blur, so the Adjustments section
            // is left out.
            if (activeSrc != null)
            {
                var dim = new Slider { Minimum = 0, Maximum = 80, Value = placeState.Dim, StepFrequency = 5, Width = 180, IsThumbToolTipEnabled = false };
                var dimLabel = new TextBlock { Text = $"{placeState.Dim}%", Foreground = Kit.B("TextFillColorSecondaryBrush"),
                    VerticalAlignment = VerticalAlignment.Center };
                // This handler does not call Render, because rebuilding the page would replace the
                // slider being dragged. It rounds the value (34.6 becomes 35), updates the label
                // and saves it directly.
                dim.ValueChanged += (_, e) => { int n = (int)Math.Round(e.NewValue); dimLabel.Text = $"{n}%"; prefs.SetDim(place, n); };
                var dimRow = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
                dimRow.Children.Add(dim);
                dimRow.Children.Add(dimLabel);
                // Solid sources get no Blur toggle; the null entry is passed to Section like the
                // other optional rows.
                UIElement? blur = activeSolid ? null : Kit.Toggle(null, "Blur", null, placeState.Blur, on => { prefs.SetBlur(place, on); Render(); }, "backgrounds.blur", true);
                // Soft Cards exists only for App, and SetCards takes no place argument.
                UIElement? cards = place == BackdropPlace.App ? Kit.Toggle(null, "Soft Cards", null, placeState.Cards, on => { prefs.SetCards(on); Render(); }, "backgrounds.cards", true) : null;
                content.Add(Kit.Section("Adjustments", activeSolid ? "Studio Matte solids stay crisp without blur." : "Dim overlays the page color to keep text readable.",
                    Kit.Row(null, "Dim", null, dimRow, "backgrounds.dim"), blur, cards));
            }
            var page = Kit.Page(content.ToArray());
            AutomationProperties.SetAutomationId(page, "settings.backgrounds");
            host.Content = page;
        }
        Render();
        return host;
    }

    private static StackPanel TileSection(string title, FrameworkElement grid) => new()
    {
        Spacing = 8,
        Children =
        {
            new TextBlock
            {
                Text = title, FontSize = 13, FontWeight = Microsoft.UI.Text.FontWeights.SemiBold,
                Margin = new Thickness(14, 0, 0, 0), Foreground = Kit.B("TextFillColorSecondaryBrush"),
            },
            grid,
        },
    };

    private static Grid BuildSolidsGrid(BackdropPrefs prefs, BackdropPlace place, BackdropState state, Action redraw)
    {
        // Four equal star columns. Rows are added on demand, one for each run of four tiles.
        var grid = new Grid { ColumnSpacing = 8, RowSpacing = 8 };
        for (int c = 0; c < 4; c++)
        {
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        }
        bool dark = ThemeService.Dark;
        var tint = ThemeService.Tokens.Tint;
        // One extra slot for the Custom tile after the presets. With 7 presets there are 8 slots:
        // rows are added at i=0 and i=4, and Custom lands in row 1, column 3.
        int slots = BackdropCatalog.Solids.Count + 1; // presets + Custom
        for (int i = 0; i < slots; i++)
        {
            if (i % 4 == 0)
            {
                grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            }
            FrameworkElement tile;
            if (i < BackdropCatalog.Solids.Count)
            {
                var preset = BackdropCatalog.Solids[i];
                // When the state mirrors App, no tile is marked chosen, even if the stored source
                // matches.
                bool chosen = !state.SameAsApp && state.Source is BackdropSource.Preset p && p.Id == preset.Id;
                // Swatch colors are resolved from the theme's dark flag and tint at build time, so
                // a theme change shows only after the next render.
                var zones = BackdropCatalog.StudioMatteStops(BackdropCatalog.ResolveSolidBase(new BackdropSource.Preset(preset.Id), dark, tint), dark);
                tile = SwatchTile(preset.Label, zones.Start, zones.Mid, zones.End, chosen,
                    "backgrounds.preset." + preset.Id, () => { prefs.SetPreset(place, preset.Id); redraw(); });
            }
            else
            {
                // Last cell: Custom — asks for a #RRGGBB value.
                bool chosen = !state.SameAsApp && state.Source is BackdropSource.CustomColor;
                // With no custom color yet, the tile and dialog start from 0x4A84FE, the same
                // value the dialog's placeholder shows.
                uint hex = state.Source is BackdropSource.CustomColor cc ? cc.Hex : 0x4A84FE;
                var adapted = OkLabSolidAdapt.Adapt(Rgba.Hex(hex), dark, false);
                var zones = BackdropCatalog.StudioMatteStops(adapted, dark);
                tile = SwatchTile("Custom", zones.Start, zones.Mid, zones.End, chosen,
                    "backgrounds.custom-color", async () =>
                    {
                        // A null result (cancelled, or no XamlRoot) leaves prefs untouched and
                        // skips the redraw.
                        if (await PickCustomHexAsync(hex) is uint picked)
                        {
                            prefs.SetCustomColor(place, picked);
                            redraw();
                        }
                    });
            }
            // Index maps to a cell row-major: i=5 goes to row 1, column 1.
            Grid.SetRow(tile, i / 4);
            Grid.SetColumn(tile, i % 4);
            grid.Children.Add(tile);
        }
        return grid;
    }

    private static Grid BuildClassicGrid(BackdropPrefs prefs, BackdropPlace place, BackdropState state, Action redraw)
    {
        var grid = new Grid { ColumnSpacing = 8, RowSpacing = 8 };
        for (int c = 0; c < 4; c++)
        {
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        }
        bool dark = ThemeService.Dark;
        var tint = ThemeService.Tokens.Tint;
        // Classic presets have no Custom slot, so the tile count equals the catalog count.
        for (int i = 0; i < BackdropCatalog.Classic.Count; i++)
        {
            if (i % 4 == 0)
            {
                grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            }
            var preset = BackdropCatalog.Classic[i];
            bool chosen = !state.SameAsApp && state.Source is BackdropSource.Preset p && p.Id == preset.Id;
            // Glow tracks the live accent; the others are fixed history.
            var top = preset.Id == "glow" ? OkLabSolidAdapt.Adapt(tint, dark, true) : Rgba.Hex(dark ? preset.DarkHex : preset.LightHex);
            // A LightAccent of zero means no accent in either theme, because only the light value
            // is tested. Mid then equals top, and the three stops share top's color.
            var mid = preset.LightAccent != 0 ? Rgba.Hex(dark ? preset.DarkAccent : preset.LightAccent) : top;
            // The middle stop passes top.Mix(50, mid), so it sits between top and mid.
            var tile = SwatchTile(preset.Label, top, top.Mix(50, mid), mid, chosen,
                "backgrounds.preset." + preset.Id, () => { prefs.SetPreset(place, preset.Id); redraw(); });
            Grid.SetRow(tile, i / 4);
            Grid.SetColumn(tile, i % 4);
            grid.Children.Add(tile);
        }
        return grid;
    }

    /// <summary>
    /// Draws a three-stop vertical gradient (offsets 0, 0.45 and 1) above a trimmed label inside a
    /// button. The chosen tile gets a 2px accent border and ", chosen" appended to its automation
    /// name.
    /// </summary>
    private static Button SwatchTile(string label, Rgba top, Rgba mid, Rgba bottom, bool chosen, string id, Action onClick)
    {
        var gradient = new LinearGradientBrush { StartPoint = new Windows.Foundation.Point(0.5, 0), EndPoint = new Windows.Foundation.Point(0.5, 1) };
        gradient.GradientStops.Add(new GradientStop { Offset = 0, Color = ThemeService.ToColor(top) });
        gradient.GradientStops.Add(new GradientStop { Offset = 0.45, Color = ThemeService.ToColor(mid) });
        gradient.GradientStops.Add(new GradientStop { Offset = 1, Color = ThemeService.ToColor(bottom) });
        var swatch = new Border { Height = 64, CornerRadius = new CornerRadius(6), Background = gradient };
        var stack = new StackPanel { Spacing = 4 };
        stack.Children.Add(swatch);
        stack.Children.Add(new TextBlock { Text = label, FontSize = 12, HorizontalAlignment = HorizontalAlignment.Center, TextTrimming = TextTrimming.CharacterEllipsis });
        var button = new Button
        {
            Content = stack,
            Padding = new Thickness(6),
            HorizontalAlignment = HorizontalAlignment.Stretch,
            HorizontalContentAlignment = HorizontalAlignment.Stretch,
            CornerRadius = new CornerRadius(8),
            BorderThickness = new Thickness(chosen ? 2 : 1),
            BorderBrush = chosen ? Kit.B("AccentFillColorDefaultBrush") : Kit.B("CardStrokeColorDefaultBrush"),
            Background = Kit.B("CardBackgroundFillColorDefaultBrush"),
        };
        AutomationProperties.SetName(button, label + (chosen ? ", chosen" : ""));
        AutomationProperties.SetAutomationId(button, id);
        button.Click += (_, _) => onClick();
        return button;
    }

    /// <summary>Asks for a #RRGGBB value for the Backgrounds Custom slot.</summary>
    private static async Task<uint?> PickCustomHexAsync(uint initial)
    {
        // A ContentDialog needs a XamlRoot. This takes the settings page's root, or else the main
        // window's, and returns null without showing anything if neither exists.
        XamlRoot? xamlRoot = SettingsPage.Current?.XamlRoot ?? App.Window?.Content?.XamlRoot;
        if (xamlRoot == null)
        {
            return null;
        }
        var input = new TextBox { Text = BackdropPrefs.HexString(initial), PlaceholderText = "#4A84FE" };
        var err = new TextBlock { Foreground = Kit.B("SystemFillColorCriticalBrush"), FontSize = 12, Visibility = Visibility.Collapsed };
        var body = new StackPanel { Spacing = 8 };
        body.Children.Add(new TextBlock
        {
            Text = "Enter a hex color (#RRGGBB). Taltedex adapts it in OKLab for Light and Dark modes.",
            TextWrapping = TextWrapping.Wrap,
            Foreground = Kit.B("TextFillColorSecondaryBrush"),
        });
        body.Children.Add(input);
        body.Children.Add(err);
        var dialog = new ContentDialog
        {
            Title = "Custom Color",
            Content = body,
            PrimaryButtonText = "Apply",
            CloseButtonText = "Cancel",
            DefaultButton = ContentDialogButton.Primary,
            XamlRoot = xamlRoot,
        };
        uint? parsed = null;
        // Invalid text cancels the primary click, so the dialog stays open with the error shown.
        // Only a successful parse lets it close as Primary.
        dialog.PrimaryButtonClick += (_, args) =>
        {
            parsed = BackdropPrefs.ParseHex(input.Text);
            if (parsed == null)
            {
                err.Text = "Enter a 6-digit hex color such as #4A84FE.";
                err.Visibility = Visibility.Visible;
                args.Cancel = true;
            }
        };
        // Cancel or dismissal returns null. On Primary, parsed is non-null because failed parses
        // kept the dialog open.
        if (await dialog.ShowAsync() != ContentDialogResult.Primary)
        {
            return null;
        }
        return parsed;
    }

    private static async Task<string?> PickPhotoAsync(BackdropPlace place)
    {
        if (App.Window == null)
        {
            return null;
        }
        var picker = new FileOpenPicker { ViewMode = PickerViewMode.Thumbnail, SuggestedStartLocation = PickerLocationId.PicturesLibrary };
        // Only the image extensions listed by MediaKinds are offered, each with a leading dot
        // added.
        foreach (var ext in Taltedex.Core.Attachments.MediaKinds.ImageExtensions)
        {
            picker.FileTypeFilter.Add("." + ext);
        }
        // Desktop WinUI pickers must be tied to a window handle before they are shown.
        WinRT.Interop.InitializeWithWindow.Initialize(picker, WinRT.Interop.WindowNative.GetWindowHandle(App.Window));
        try
        {
            var file = await picker.PickSingleFileAsync();
            if (file == null)
            {
                return null;
            }
            // The photo is copied into the place's own folder, which is created if missing.
            string folder = BackdropPainter.PhotoFolder(place);
            Directory.CreateDirectory(folder);
            string extension = Path.GetExtension(file.Name);
            if (string.IsNullOrEmpty(extension))
            {
                extension = ".jpg";
            }
            // A new GUID name keeps copies distinct. Files without an extension are saved as .jpg.
            string name = Guid.NewGuid().ToString("N") + extension;
            File.Copy(file.Path, Path.Combine(folder, name), true);
            // Only the bare file name is returned; prefs store it and the folder comes from
            // PhotoFolder.
            return name;
        }
        catch (Exception ex)
        {
            Services.AppLog.Error("backdrop", ex);
            return null;
        }
    }
}
