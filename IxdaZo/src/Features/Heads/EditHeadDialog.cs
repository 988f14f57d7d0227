/*
 * Builds and runs the Edit Head dialog for one bot. The constructor wires every control to an
 * EditHeadModel and subscribes Rebuild to the model's Changed event, so each edit goes to the
 * model, which then drives a rebuild of most panels from model.Draft. The two text boxes and the
 * glyph section are created once and only updated in place, and the _building flag stops their
 * TextChanged handlers from feeding those updates back into the model. Save defers the dialog
 * close until the model's SaveAsync finishes, passing MirrorPngAsync so the model can obtain a PNG
 * rendered off screen in _mirrorHost.
 */
using Taltedex.Core;
using Taltedex.Core.Heads;
using Taltedex.Core.Model;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using Microsoft.UI.Xaml.Shapes;
using Microsoft.UI.Xaml.Automation;
using System.Linq;
using Windows.Storage;
using Windows.Storage.Streams;
using Windows.Graphics.Imaging;
using System.Runtime.InteropServices.WindowsRuntime;
using Microsoft.UI.Text;
using System.Text.Json;
using IxdaZo.Services;

namespace IxdaZo.Features.Heads;

/// <summary>Make A Bot’s Head. Saving sends the recipe and a 288px PNG of
/// the head the user is seeing. Shuffle, Remix and My Style are shared
/// machinery (Taltedex.Core.Heads); this class only draws them.</summary>
public sealed class EditHeadDialog
{
    /// <summary>
    /// Style JSON location under AppPaths.Root; the constructor's load callback returns null when
    /// the file is absent, and its save callback creates the folder first.
    /// </summary>
    static string StylePath => System.IO.Path.Combine(AppPaths.Root, "head-style.json");

    readonly EditHeadModel _model;
    readonly TaltedexClient _client;
    readonly ContentDialog _dialog;
    /// <summary>
    /// Holds the large preview, the old-theme notice and the Shuffle/Undo row; Rebuild clears and
    /// refills it every time.
    /// </summary>
    readonly StackPanel _top = new() { Spacing = 8, HorizontalAlignment = HorizontalAlignment.Stretch };
    /// <summary>
    /// Scrolling content, whose child order (notice, describe, parts A, glyph, parts B) is fixed
    /// once in the constructor.
    /// </summary>
    readonly StackPanel _body = new() { Spacing = 22, Padding = new Thickness(0, 0, 12, 12) };
    readonly TextBox _describe;
    readonly TextBox _glyph;
    readonly StackPanel _glyphSection;
    /// <summary>
    /// Created once; Rebuild only changes its text and visibility.
    /// </summary>
    readonly TextBlock _understood = Footnote("");
    readonly StackPanel _notice = new();
    /// <summary>
    /// The rebuilt parts are split into two panels around the glyph section, so the persistent
    /// glyph and describe text boxes are never recreated while the user types in them.
    /// </summary>
    readonly StackPanel _partsA = new() { Spacing = 22 };
    readonly StackPanel _partsB = new() { Spacing = 22 };
    /// <summary>
    /// Zero-size host that places the off-screen face inside the dialog's visual tree, which
    /// RenderTargetBitmap needs in order to capture it.
    /// </summary>
    readonly Canvas _mirrorHost = new() { Width = 0, Height = 0 };
    /// <summary>
    /// Set after a successful reset, because Hide() closes the dialog with ContentDialogResult.None
    /// and ShowAsync would otherwise report false.
    /// </summary>
    bool _reset;
    /// <summary>
    /// True only while Rebuild runs; text handlers check it so programmatic Text assignments do not
    /// call back into the model.
    /// </summary>
    bool _building;

    /// <summary>
    /// Private; only ShowAsync creates instances.
    /// </summary>
    EditHeadDialog(Bot bot, TaltedexClient client, XamlRoot root)
    {
        _client = client;
        // The model gets the bot, its stored head state and the two style-file callbacks, so it
        // never touches the disk itself.
        _model = new EditHeadModel(bot, HeadStore.State(bot),
            () => File.Exists(StylePath) ? File.ReadAllText(StylePath) : null,
            json => { Directory.CreateDirectory(AppPaths.Root); File.WriteAllText(StylePath, json); });

        _describe = new TextBox { PlaceholderText = "sleepy purple cat with goggles", IsSpellCheckEnabled = false };
        AutomationProperties.SetName(_describe, "Describe it");
        // Every keystroke goes to the model; the dialog does no parsing and only displays
        // model.UnderstoodWords after the next rebuild.
        _describe.TextChanged += (_, _) => { if (!_building) _model.Describe(_describe.Text); };

        _glyph = new TextBox { PlaceholderText = "✨", MaxLength = 16, FontSize = 20 };
        AutomationProperties.SetName(_glyph, "Emoji or Letters");
        _glyph.TextChanged += (_, _) =>
        {
            // Skipped during Rebuild, whose own assignment to _glyph.Text would otherwise loop
            // back here.
            if (_building) return;
            var text = _glyph.Text;
            // Whitespace-only text is ignored so clearing the box leaves the current glyph in
            // place, and text that cleans to the glyph already in the draft causes no Set call.
            if (text.Trim().Length == 0 || HeadRecord.CleanGlyph(text) == _model.Draft.Glyph) return;
            _model.Set(h => h.Glyph = HeadRecord.CleanGlyph(text));
        };

        // Built once; Rebuild only toggles its visibility depending on the theme.
        _glyphSection = Section("Emoji or Letters", null, _glyph);
        _body.Children.Add(_notice);
        _body.Children.Add(Section("Describe it", null, _describe, _understood));
        _body.Children.Add(_partsA);
        _body.Children.Add(_glyphSection);
        _body.Children.Add(_partsB);

        _dialog = new ContentDialog
        {
            XamlRoot = root,
            Title = "Edit Head",
            PrimaryButtonText = "Save",
            CloseButtonText = "Cancel",
            DefaultButton = ContentDialogButton.Primary,
            IsPrimaryButtonEnabled = false,
        };
        // Row 0 sizes to content and holds the preview plus the mirror host, which has no row set
        // and so sits in row 0; row 1 takes the remaining space for the scroller.
        _dialog.Content = new Grid { MinWidth = 460, RowDefinitions =
            { new RowDefinition { Height = GridLength.Auto }, new RowDefinition { Height = new GridLength(1, GridUnitType.Star) } },
            Children = { _top, _mirrorHost }};
        // Only the body scrolls, so the preview in row 0 stays visible, and the cap keeps the
        // dialog from growing past 560px.
        var scroll = new ScrollViewer { Content = _body, MaxHeight = 560, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
        Grid.SetRow(scroll, 1);
        ((Grid)_dialog.Content).Children.Add(scroll);
        _dialog.PrimaryButtonClick += OnSave;

        // Subscribe first, then build once, so the dialog has content before it is shown.
        _model.Changed += Rebuild;
        Rebuild();
    }

    /// <summary>
    /// Returns true when the head was saved or reset, and false on Cancel or any other close.
    /// </summary>
    public static async Task<bool> ShowAsync(Bot bot, TaltedexClient client, XamlRoot root)
    {
        var dialog = new EditHeadDialog(bot, client, root);
        var result = await dialog._dialog.ShowAsync();
        // A successful reset closes through Hide, so _reset is checked as well as the Primary
        // result.
        return result == ContentDialogResult.Primary || dialog._reset;
    }

    /// <summary>
    /// Adapts the client's RPC channel to the RpcCall delegate shape that the model's SaveAsync
    /// takes; a new delegate is made on each access.
    /// </summary>
    RpcCall Rpc => (verb, args, timeout, ct) => _client.Rpc.RequestAsync(verb, args, timeout, ct);

    /// <summary>
    /// async void because it is an event handler; the deferral is what makes the dialog wait for
    /// it.
    /// </summary>
    async void OnSave(ContentDialog sender, ContentDialogButtonClickEventArgs args)
    {
        // Cancelling keeps the dialog open when there is nothing to save or a save is already in
        // flight.
        if (!_model.HasChanges || _model.Saving) { args.Cancel = true; return; }
        // The close waits on the deferral, so setting Cancel after the await still takes effect;
        // when SaveAsync returns false the dialog stays open. The finally completes the deferral
        // even if the save throws.
        var deferral = args.GetDeferral();
        try { args.Cancel = !await _model.SaveAsync(Rpc, _model.Draft, MirrorPngAsync); }
        finally { deferral.Complete(); }
    }

    /// <summary>
    /// Reset passes no draft and no PNG renderer to SaveAsync; on success it marks _reset and
    /// closes the dialog itself.
    /// </summary>
    async void OnReset()
    {
        if (_model.Saving) return;
        if (await _model.SaveAsync(Rpc, null, null)) { _reset = true; _dialog.Hide(); }
    }

    // MARK: - The edit itself

    void Rebuild()
    {
        // Always reset in finally, so an exception during the build cannot leave both text boxes
        // permanently ignored.
        _building = true;
        try
        {
            var model = _model;
            // During a save the button shows progress and is disabled, and the body stops taking
            // input so the draft cannot change while it is being sent.
            _dialog.PrimaryButtonText = model.Saving ? "Saving…" : "Save";
            _dialog.IsPrimaryButtonEnabled = model.HasChanges && !model.Saving;
            _body.IsHitTestVisible = !model.Saving;

            _top.Children.Clear();
            // The main preview always draws the current draft at 96px.
            var face = new HeadFace(model.Draft.Head, 96)
            {
                HorizontalAlignment = HorizontalAlignment.Center,
            };
            AutomationProperties.SetName(face, $"{model.Bot.Name}’s head");
            AutomationProperties.SetHelpText(face, HeadLabels.Describe(model.Draft));
            _top.Children.Add(face);
            // Shown only when the model reports a theme this app no longer draws.
            if (model.OtherTheme is { } other)
                _top.Children.Add(Center(Footnote($"This bot wears a {other} head, which IxdaZo no longer draws. Saving makes it a Shapes head.")));

            var surprise = new StackPanel
            {
                Orientation = Orientation.Horizontal, Spacing = 24,
                HorizontalAlignment = HorizontalAlignment.Center,
            };
            surprise.Children.Add(Plain("Shuffle", () => model.Shuffle()));
            // Enabled only when the model holds an undo step.
            var undo = Plain("Undo", model.UndoLast);
            undo.IsEnabled = model.Undo != null;
            surprise.Children.Add(undo);
            _top.Children.Add(surprise);

            _notice.Children.Clear();
            // The critical brush may be missing from the resources; red is the fallback.
            if (model.Notice is { } notice)
                _notice.Children.Add(new TextBlock { Text = notice, TextWrapping = TextWrapping.Wrap, Foreground = Res("SystemFillColorCriticalBrush") ?? new SolidColorBrush(Microsoft.UI.Colors.Red) });

            _understood.Text = model.UnderstoodWords ?? "";
            // Collapsed while the model has no understood words, so no empty footnote takes up
            // space.
            _understood.Visibility = model.UnderstoodWords == null ? Visibility.Collapsed : Visibility.Visible;

            _partsA.Children.Clear();
            _partsA.Children.Add(Themes());
            _partsA.Children.Add(Ideas());
            // Each tuple becomes one titled row of tiles for one draft field.
            foreach (var (title, options, names, field) in model.Strips)
                _partsA.Children.Add(Strip(title, options, names, field));

            // The glyph box is visible only for the "glyph" theme.
            _glyphSection.Visibility = model.Draft.Theme == "glyph" ? Visibility.Visible : Visibility.Collapsed;
            // The box is rewritten only when its cleaned text differs from the draft, so text the
            // user is typing that cleans to the same glyph is left alone; the TextChanged this
            // raises returns early because _building is set.
            if (model.Draft.Theme == "glyph" && HeadRecord.CleanGlyph(_glyph.Text) != model.Draft.Glyph)
                _glyph.Text = model.Draft.Glyph;

            _partsB.Children.Clear();
            _partsB.Children.Add(Colours());
            // Matrix heads get no Extras section.
            if (model.Draft.Theme != "matrix")
                _partsB.Children.Add(Extras());
            _partsB.Children.Add(MyStyle());
            // Reset is offered only when the head the dialog opened with was a saved one.
            if (model.Opened.Saved)
            {
                var reset = new Button { Content = "Reset Head", Foreground = Res("SystemFillColorCriticalBrush") };
                reset.Click += (_, _) => OnReset();
                _partsB.Children.Add(reset);
            }
        }
        finally { _building = false; }
    }

    // MARK: - Sections

    UIElement Themes()
    {
        // Tiles go into a 4-column grid; with 6 themes, index 5 lands at row 1, column 1.
        var grid = Columns(4);
        foreach (var (theme, i) in HeadLabels.OfferedThemes.Select((t, i) => (t, i)))
        {
            var selected = _model.Draft.Theme == theme;
            // The selected tile shows the real draft, and every other tile shows the draft
            // converted with Themed, so each preview shows what this head would look like in that
            // theme.
            var preview = new HeadFace((selected ? _model.Draft : EditHeadModel.Themed(_model.Draft, theme)).Head,
                60);
            var tile = Tile(new StackPanel
            {
                Spacing = 6, HorizontalAlignment = HorizontalAlignment.Center,
                Children = { preview, new TextBlock
                {
                    Text = HeadLabels.Name(HeadLabels.Themes, theme),
                    HorizontalAlignment = HorizontalAlignment.Center, FontSize = 13,
                    FontWeight = FontWeights.Medium,
                    Foreground = selected ? Res("AccentTextFillColorPrimaryBrush") : Res("TextFillColorPrimaryBrush"),
                }},
            }, selected, () => _model.PickTheme(theme));
            AutomationProperties.SetName(tile, HeadLabels.Name(HeadLabels.Themes, theme));
            Place(grid, tile, i, 4);
        }
        return Section("Theme", null, grid);
    }

    UIElement Ideas()
    {
        var row = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 10 };
        // Idea tiles are never marked selected; picking one replaces the whole draft through
        // SetWhole.
        foreach (var (idea, i) in _model.Ideas.Select((h, i) => (h, i)))
        {
            var tile = Tile(new HeadFace(idea.Head, 56), false, () => _model.SetWhole(idea));
            // Accessible names count from 1, so the first idea is "Idea 1".
            AutomationProperties.SetName(tile, $"Idea {i + 1}: {HeadLabels.Summary(idea)}");
            row.Children.Add(tile);
        }
        return Section($"Ideas for {_model.Bot.Name}", null, Scroller(row));
    }

    UIElement Strip(string title, string[] options, Dictionary<string, string> names, string field)
    {
        var row = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 10 };
        // Each tile previews the draft with only this one field changed to its option, and the
        // tile whose option equals the current value gets the accent border.
        var current = EditHeadModel.Field(_model.Draft, field);
        foreach (var option in options)
        {
            var tile = Tile(new HeadFace(EditHeadModel.With(_model.Draft, field, option).Head, 56),
                current == option, () => _model.Set(h => EditHeadModel.Assign(h, field, option)));
            AutomationProperties.SetName(tile, HeadLabels.Name(names, option));
            row.Children.Add(tile);
        }
        // When names has no entry for the current value, GetValueOrDefault gives null and Section
        // shows no value in the header.
        return Section(title, names.GetValueOrDefault(current), Scroller(row));
    }

    UIElement Colours()
    {
        var grid = Columns(6);
        // The ring marks the palette entry equal to HeadRecord.Offered of the draft colour, while
        // the header name is looked up from the raw draft colour.
        var offered = HeadRecord.Offered(_model.Draft.Color);
        for (var i = 0; i < _model.Palette.Length; i++)
        {
            var colour = _model.Palette[i];
            var swatch = new Ellipse { Width = 38, Height = 38, Fill = HeadDrawing.Brush(HeadTones.Swatch(colour)),
                Stroke = colour == "paper" ? Res("ControlStrokeColorDefaultBrush") : null, StrokeThickness = 1 };
            var ring = new Border
            {
                Padding = new Thickness(4), CornerRadius = new CornerRadius(25),
                Child = swatch, BorderThickness = new Thickness(2.5),
                BorderBrush = offered == colour ? Res("AccentFillColorDefaultBrush") : new SolidColorBrush(Microsoft.UI.Colors.Transparent),
            };
            var button = new Button { Content = ring, Padding = new Thickness(0),
                Background = new SolidColorBrush(Microsoft.UI.Colors.Transparent), BorderThickness = new Thickness(0),
                HorizontalAlignment = HorizontalAlignment.Center };
            // Each swatch sets only the colour field of the draft.
            button.Click += (_, _) => _model.Set(h => h.Color = colour);
            AutomationProperties.SetName(button, HeadLabels.Name(HeadLabels.Colors, colour));
            Place(grid, button, i, 6);
        }
        return Section("Color", HeadLabels.Colors.GetValueOrDefault(_model.Draft.Color), grid);
    }

    UIElement Extras()
    {
        var draft = _model.Draft;
        var rows = new StackPanel { Spacing = 12 };

        // Robot heads get antenna and ears choices, shape heads a backdrop choice, and every other
        // theme a tile choice plus options that depend on the theme.
        switch (draft.Theme)
        {
            case "robot":
                rows.Children.Add(Choice("Antenna", HeadRecord.Antennas, HeadLabels.Antennas, draft.Antenna, v => _model.Set(h => h.Antenna = v)));
                rows.Children.Add(Choice("Ears", HeadRecord.Ears, HeadLabels.Ears, draft.EarsKind, v => _model.Set(h => h.EarsKind = v)));
                break;
            case "shape":
                // Shape heads may choose no backdrop ("none"), which the tile choice for other
                // themes does not offer.
                rows.Children.Add(Choice("Backdrop", ["none", "dark", "light", "color"], HeadLabels.Tiles, draft.Tile, v => _model.Set(h => h.Tile = v)));
                if (draft.Form == "blob")
                    rows.Children.Add(Remix("New Blob"));
                break;
            default:
                rows.Children.Add(Choice("Tile", ["dark", "light", "color"], HeadLabels.Tiles, draft.Tile, v => _model.Set(h => h.Tile = v)));
                // The pattern test reads as Pattern being "ring" or "bloom", so dots heads get an
                // Eyes choice only with those two patterns; orb heads always get it.
                if (draft.Theme == "orb" || (draft.Theme == "dots" && draft.Pattern is "ring" or "bloom"))
                    rows.Children.Add(Choice("Eyes", ["off", "on"], new Dictionary<string, string> { ["off"] = "Off", ["on"] = "On" },
                        draft.Eyes ? "on" : "off", v => _model.Set(h => h.Eyes = v == "on")));
                if (draft.Theme == "pixel")
                    rows.Children.Add(Remix("New Creature"));
                if (draft.Theme == "orb")
                    rows.Children.Add(Remix("New Light"));
                // Dots heads offer a pattern remix unless the pattern is "face".
                if (draft.Theme == "dots" && draft.Pattern != "face")
                    rows.Children.Add(Remix("New Pattern"));
                break;
        }
        return Section("Extras", null, Card(rows));
    }

    UIElement MyStyle()
    {
        var row = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 12 };
        var set = new Button { Content = "Set as My Style" };
        set.Click += (_, _) => _model.SetStyle();
        // Use stays disabled until the model holds a saved style.
        var use = new Button { Content = "Use My Style", IsEnabled = _model.Style != null };
        use.Click += (_, _) => _model.UseStyle();
        row.Children.Add(set);
        row.Children.Add(use);
        return Section("My Style", null, Footnote("Keep one look for all your bots. Each bot keeps its own color."), row);
    }

    /// <summary>
    /// A label on the left and a row of toggle buttons on the right; IsChecked comes from current
    /// at build time only, and a click just calls set, so the shown check state follows the next
    /// rebuild.
    /// </summary>
    static UIElement Choice(string title, string[] options, Dictionary<string, string> names,
        string current, Action<string> set)
    {
        var grid = new Grid { ColumnDefinitions = { new ColumnDefinition(), new ColumnDefinition { Width = GridLength.Auto } } };
        grid.Children.Add(new TextBlock { Text = title, VerticalAlignment = VerticalAlignment.Center });
        var buttons = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 2 };
        foreach (var option in options)
        {
            var button = new ToggleButton
            {
                Content = HeadLabels.Name(names, option), IsChecked = option == current, MinWidth = 52,
            };
            button.Click += (_, _) => set(option);
            buttons.Children.Add(button);
        }
        AutomationProperties.SetName(buttons, title);
        Grid.SetColumn(buttons, 1);
        grid.Children.Add(buttons);
        return grid;
    }

    /// <summary>
    /// A Remix row whose link asks the model to remix the draft; only the link text differs between
    /// themes.
    /// </summary>
    UIElement Remix(string label)
    {
        var grid = new Grid { ColumnDefinitions = { new ColumnDefinition(), new ColumnDefinition { Width = GridLength.Auto } } };
        grid.Children.Add(new TextBlock { Text = "Remix", VerticalAlignment = VerticalAlignment.Center });
        var button = Plain(label, () => _model.Remix());
        Grid.SetColumn(button, 1);
        grid.Children.Add(button);
        return grid;
    }

    // MARK: - Plumbing

    static StackPanel Section(string title, string? value, params UIElement[] content)
    {
        var header = new Grid { ColumnDefinitions = { new ColumnDefinition(), new ColumnDefinition { Width = GridLength.Auto } } };
        header.Children.Add(new TextBlock { Text = title, FontWeight = FontWeights.SemiBold, Foreground = Res("TextFillColorSecondaryBrush") });
        if (value != null)
        {
            var text = new TextBlock { Text = value, Foreground = Res("TextFillColorSecondaryBrush") };
            Grid.SetColumn(text, 1);
            header.Children.Add(text);
        }
        var stack = new StackPanel { Spacing = 8 };
        stack.Children.Add(header);
        foreach (var element in content) stack.Children.Add(element);
        return stack;
    }

    /// <summary>
    /// Unselected tiles get a transparent border of the same 2.5px thickness, so selecting a tile
    /// changes its colour without shifting the layout.
    /// </summary>
    static Button Tile(UIElement content, bool selected, Action click)
    {
        var tile = new Button
        {
            Content = content, Padding = new Thickness(6), CornerRadius = new CornerRadius(14),
            Background = Res("CardBackgroundFillColorDefaultBrush"),
            HorizontalAlignment = HorizontalAlignment.Stretch, BorderThickness = new Thickness(2.5),
            BorderBrush = selected ? Res("AccentFillColorDefaultBrush") : new SolidColorBrush(Microsoft.UI.Colors.Transparent),
        };
        tile.Click += (_, _) => click();
        return tile;
    }

    /// <summary>
    /// A hyperlink-styled button for light actions such as Shuffle, Undo and Remix.
    /// </summary>
    static ButtonBase Plain(string label, Action click)
    {
        var button = new HyperlinkButton { Content = label, FontWeight = FontWeights.Medium };
        button.Click += (_, _) => click();
        return button;
    }

    static Border Card(UIElement content) => new()
    {
        Child = content, Padding = new Thickness(16), CornerRadius = new CornerRadius(16),
        Background = Res("CardBackgroundFillColorDefaultBrush"),
    };

    /// <summary>
    /// Scrolls horizontally only, so long rows of tiles never grow the dialog's height.
    /// </summary>
    static ScrollViewer Scroller(UIElement content) => new()
    {
        Content = content,
        HorizontalScrollBarVisibility = ScrollBarVisibility.Auto,
        VerticalScrollBarVisibility = ScrollBarVisibility.Disabled,
        HorizontalScrollMode = ScrollMode.Enabled,
        VerticalScrollMode = ScrollMode.Disabled,
        Padding = new Thickness(0, 2, 0, 8),
    };

    /// <summary>
    /// Columns share the width equally; rows are added later by Place.
    /// </summary>
    static Grid Columns(int count)
    {
        var grid = new Grid { ColumnSpacing = 10, RowSpacing = 10 };
        for (var i = 0; i < count; i++) grid.ColumnDefinitions.Add(new ColumnDefinition());
        return grid;
    }

    /// <summary>
    /// Adds auto-sized rows until the target row exists, then places by row-major index; index 7
    /// with 4 columns goes to row 1, column 3.
    /// </summary>
    static void Place(Grid grid, FrameworkElement child, int index, int columns)
    {
        while (grid.RowDefinitions.Count <= index / columns) grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        Grid.SetRow(child, index / columns);
        Grid.SetColumn(child, index % columns);
        grid.Children.Add(child);
    }

    static TextBlock Footnote(string text) => new()
    {
        Text = text, FontSize = 12, TextWrapping = TextWrapping.Wrap,
        Foreground = Res("TextFillColorSecondaryBrush"),
    };

    static UIElement Center(FrameworkElement e) { e.HorizontalAlignment = HorizontalAlignment.Center;
        if (e is TextBlock t) t.TextAlignment = TextAlignment.Center; return e; }

    /// <summary>
    /// Gives null when the key is missing or the resource is not a Brush; callers either fall back
    /// or leave the property unset.
    /// </summary>
    static Brush? Res(string key)
        => Application.Current.Resources.TryGetValue(key, out var value) ? value as Brush : null;

    // MARK: - Saving

    /// <summary>The PNG of the head the user is holding, drawn off screen at
    /// 288px. If rendering fails for any reason, save nothing.</summary>
    async Task<byte[]?> MirrorPngAsync(Head head)
    {
        // Drawn at 288px so the capture below matches the saved size.
        var face = new HeadFace(head, 288);
        // The face sits inside the dialog's visual tree but is pushed 4000px left, out of sight.
        Canvas.SetLeft(face, -4000);
        _mirrorHost.Children.Add(face);
        try
        {
            // A fixed wait gives the face time to lay out and draw before the capture. Themed and
            // Matrix heads (both drawn from SVG) wait 400 ms; every other head waits 60 ms.
            await Task.Delay(head.Themed != null || head.Theme == HeadTheme.Matrix ? 400 : 60);
            // RenderAsync is asked for 288×288, but the bitmap's pixel size can differ, so the
            // encoder takes the actual PixelWidth and PixelHeight and then scales to 288 with its
            // transform.
            var bitmap = new RenderTargetBitmap();
            await bitmap.RenderAsync(face, 288, 288);
            // GetPixelsAsync returns premultiplied BGRA8 pixels, which is why the encoder is told
            // exactly that format.
            var pixels = (await bitmap.GetPixelsAsync()).ToArray();

            using var stream = new InMemoryRandomAccessStream();
            var encoder = await BitmapEncoder.CreateAsync(BitmapEncoder.PngEncoderId, stream);
            encoder.SetPixelData(BitmapPixelFormat.Bgra8, BitmapAlphaMode.Premultiplied,
                (uint)bitmap.PixelWidth, (uint)bitmap.PixelHeight, 96, 96, pixels);
            encoder.BitmapTransform.ScaledWidth = 288;
            encoder.BitmapTransform.ScaledHeight = 288;
            encoder.BitmapTransform.InterpolationMode = BitmapInterpolationMode.Fant;
            await encoder.FlushAsync();

            // The encoder has left the stream position at the end, so it is rewound before the
            // whole PNG is read back into an array of the stream's size.
            var bytes = new byte[stream.Size];
            stream.Seek(0);
            await stream.ReadAsync(bytes.AsBuffer(), (uint)bytes.Length, InputStreamOptions.None);
            return bytes;
        }
        catch (Exception ex)
        {
            // Any failure is logged and returns null rather than throwing into the save.
            AppLog.Error("heads", ex);
            return null;
        }
        finally { _mirrorHost.Children.Remove(face); }
    }
}
