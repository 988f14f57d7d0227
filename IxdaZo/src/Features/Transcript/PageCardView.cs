/*
 * Shows one page attachment from a chat message as a card: a picture area (a grey skeleton until a
 * rendered picture from PagePictures.Shared arrives), a pin badge, and a row with the page's name
 * and a hint. The card folds down to just that row when a later message in the same session
 * carries the same page path, and it re-checks this whenever the owner's items change. Handlers on
 * the owner, the pin store and the shared picture source are attached in OnLoaded and removed in
 * OnUnloaded. Callbacks that may arrive off the UI thread are queued onto the DispatcherQueue
 * before they touch any element. Tapping, Enter or Space opens the page, and the context menu
 * lists further actions.
 */
#nullable enable

using System;
using System.Runtime.InteropServices.WindowsRuntime;
using Taltedex.Core.Attachments;
using Taltedex.Core.Insights;
using Taltedex.Core.Transcripts;
using IxdaZo.Features.Attachments;
using IxdaZo.Features.Insights;
using IxdaZo.Services;
using IxdaZo.ViewModels;
using Microsoft.UI;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using Windows.System;
using DispatcherQueue = Microsoft.UI.Dispatching.DispatcherQueue;
using Windows.UI.ViewManagement;

namespace IxdaZo.Features.Transcript;

/// <summary>
/// A Grid with three rows: a 260 px picture row, a zero-height row, and a star row for the label
/// row and the divider rule. The picture and the pin badge stay in row 0 by default.
/// </summary>
public sealed class PageCardView : Grid
{
    public bool Folded => _folded;

    public string PagePath => _page.Path;

    /// <summary>
    /// False while folded, even for a pinned page, because ShowPinned hides the badge then.
    /// </summary>
    public bool PinShown => _pin.Visibility == Visibility.Visible;

    public string NameShown => _name.Text;

    public string HintShown => _hint.Text;

    /// What the picture arrived as, when both ends are there to be kept.
    public PagePixels? PictureShown => _shown?.Pixels;

    /// How long it took, for the same reason.
    public TimeSpan? PictureTook => _landed is { } a && _asked is { } b ? a - b : null;

    /// What the card was, before the picture sized it.
    public double? HeightBeforePicture => _heightBefore;

    /// <summary>
    /// The text blocks use these line heights, and PageCards uses the same values for the card
    /// heights, so the measured height and the drawn text stay in step.
    /// </summary>
    public const double NameLine = 21, HintLine = 15;
    /// <summary>
    /// Fixed heights that MeasureOverride and ArrangeOverride return whatever the content, one for
    /// the unfolded card and one for the folded card.
    /// </summary>
    public static double CardHeight => PageCards.Height(NameLine, HintLine);
    public static double FoldedCardHeight => PageCards.FoldedHeight(NameLine, HintLine);

    private readonly PageSegment _page;
    private readonly ChatViewModel? _owner;
    private readonly string _messageId;
    /// <summary>
    /// Passed unchanged to PageCardPictures.Begin and PageCards.Face, which decide the picture step
    /// and the labels from it.
    /// </summary>
    private readonly bool _building;
    private readonly Border _picture;
    private readonly Border _pin;
    private readonly Border _rule;
    private readonly StackPanel _skeleton;
    private readonly TextBlock _name, _hint;
    private readonly FontIcon _open;
    private readonly Image _image;
    /// <summary>
    /// The picture on screen. A failed refresh keeps the old one, so once set it only ever changes
    /// to another picture.
    /// </summary>
    private PagePicture? _shown;
    /// <summary>
    /// Key of the most recent request. A callback whose key no longer matches is stale and must not
    /// replace the picture.
    /// </summary>
    private string? _wanted;
    /// <summary>
    /// Loaded can fire many times and the theme handler is never removed, so this flag makes sure
    /// it is attached only once.
    /// </summary>
    private bool _themeHooked;
    /// <summary>
    /// Set when a picture is asked for and when one is drawn. PictureTook is the difference between
    /// them.
    /// </summary>
    private DateTime? _asked, _landed;
    private double? _heightBefore;
    private bool _folded;

    /// <summary>
    /// Taken from the current client on each load. It stays null when there is no client, which
    /// hides pinning and its menu entry.
    /// </summary>
    private TilePinStore? _pins;

    public PageCardView(PageSegment page, ChatViewModel? owner, string messageId, bool building)
    {
        _page = page;
        _owner = owner;
        _messageId = messageId;
        _building = building;
        HorizontalAlignment = HorizontalAlignment.Left;
        Margin = new Thickness(0, 6, 0, 4);
        CornerRadius = new CornerRadius(12);
        BorderThickness = new Thickness(1);
        BorderBrush = Res<Brush>("CardStrokeColorDefaultBrush");
        Background = Res<Brush>("SubtleFillColorSecondaryBrush");
        // One tab stop, activated with Enter or Space.
        IsTabStop = true;
        UseSystemFocusVisuals = true;
        AutomationProperties.SetAutomationId(this, "chat.page-card");
        AutomationProperties.SetHelpText(this, "Opens the page");
        RowDefinitions.Add(new() { Height = new(260, GridUnitType.Pixel) });
        RowDefinitions.Add(new() { Height = new(0, GridUnitType.Pixel) });
        RowDefinitions.Add(new() { Height = new(1, GridUnitType.Star) });

        var skeleton = new StackPanel { Margin = new Thickness(24, 22, 24, 0), Spacing = 10 };
        skeleton.Children.Add(Bar(0.55, 14)); // the card's own title
        // Five thin bars under the title bar. The first four are 0.9 × 400 = 360 px wide and the
        // last is 0.4 × 400 = 160 px, like a paragraph's short final line.
        for (var i = 0; i < 5; i++) skeleton.Children.Add(Bar(i == 4 ? 0.4 : 0.9, 8)); // and a few lines of what it shows
        _skeleton = skeleton;
        // Starts collapsed and fully transparent. ShowPicture makes it visible and sets Opacity to
        // 1, so the 200 ms transition fades the picture in.
        _image = new Image { Stretch = Microsoft.UI.Xaml.Media.Stretch.Uniform, Margin = new Thickness(8), Opacity = 0, Visibility = Visibility.Collapsed, OpacityTransition = new ScalarTransition { Duration = TimeSpan.FromMilliseconds(200) } };
        var stage = new Grid();
        stage.Children.Add(skeleton);
        stage.Children.Add(_image);
        _picture = new Border { Background = Res<Brush>("SolidBackgroundFillColorTertiaryBrush"), Child = stage };
        // Screen readers skip the picture. The card's own accessible name, set in ShowFace,
        // describes it instead.
        AutomationProperties.SetAccessibilityView(_picture, Microsoft.UI.Xaml.Automation.Peers.AccessibilityView.Raw);
        Children.Add(_picture);

        // Collapsed until ShowPinned finds the page pinned and the card unfolded.
        _pin = new Border { Width = 22, Height = 22, CornerRadius = new CornerRadius(11), Margin = new Thickness(0, 8, 8, 0), HorizontalAlignment = HorizontalAlignment.Right, VerticalAlignment = VerticalAlignment.Top, Background = Res<Brush>("SystemFillColorCautionBrush"), Visibility = Visibility.Collapsed, Child = new FontIcon { Glyph = "\uE718", FontSize = 11, Foreground = new SolidColorBrush(Microsoft.UI.Colors.White) } };
        AutomationProperties.SetAutomationId(_pin, "chat.page-card.pin");
        Children.Add(_pin);

        _rule = new Border { Background = Res<Brush>("DividerStrokeColorDefaultBrush"), Height = 1, VerticalAlignment = VerticalAlignment.Top };
        Grid.SetRow(_rule, 2);
        Canvas.SetZIndex(_rule, 1); // floats over the picture
        Children.Add(_rule);

        var row = new Grid { Padding = new Thickness(12, 9, 12, 9), ColumnSpacing = 8 };
        row.ColumnDefinitions.Add(new() { Width = new GridLength(18) });
        row.ColumnDefinitions.Add(new() { Width = new GridLength(1, GridUnitType.Star) });
        row.ColumnDefinitions.Add(new() { Width = new GridLength(22) });
        var glyph = new FontIcon { Glyph = "\uE8A5", FontSize = HintLine, Foreground = Res<Brush>("TextFillColorSecondaryBrush"), VerticalAlignment = VerticalAlignment.Top, Margin = new Thickness(0, 2, 0, 0) };
        row.Children.Add(glyph);
        var labels = new StackPanel();
        _name = new TextBlock { FontSize = 14, LineHeight = NameLine, FontWeight = FontWeights.SemiBold, TextTrimming = TextTrimming.CharacterEllipsis, TextWrapping = TextWrapping.NoWrap, Foreground = Res<Brush>("TextFillColorPrimaryBrush") };
        _hint = new TextBlock { FontSize = 11, LineHeight = HintLine, Margin = new Thickness(0, 2, 0, 0), TextTrimming = TextTrimming.CharacterEllipsis, TextWrapping = TextWrapping.NoWrap, Foreground = Res<Brush>("TextFillColorSecondaryBrush") };
        AutomationProperties.SetAccessibilityView(_name, Microsoft.UI.Xaml.Automation.Peers.AccessibilityView.Raw);
        AutomationProperties.SetAccessibilityView(_hint, Microsoft.UI.Xaml.Automation.Peers.AccessibilityView.Raw);
        labels.Children.Add(_name);
        labels.Children.Add(_hint);
        Grid.SetColumn(labels, 1);
        row.Children.Add(labels);
        _open = new FontIcon { FontSize = 11, Foreground = Res<Brush>("TextFillColorTertiaryBrush"), VerticalAlignment = VerticalAlignment.Center };
        Grid.SetColumn(_open, 2);
        row.Children.Add(_open);
        Grid.SetRow(row, 2);
        Children.Add(row);

        // One action, over the picture: open the page. The rest sits in a menu.
        PointerEntered += (_, _) => Background = Res<Brush>("SubtleFillColorTertiaryBrush");
        PointerExited += (_, _) => Background = Res<Brush>("SubtleFillColorSecondaryBrush");
        // Marked handled so the tap does not bubble to parent elements. OpenAsync is not awaited;
        // it logs its own errors.
        Tapped += (_, e) => { e.Handled = true; _ = OpenAsync(); };
        KeyDown += (_, e) => { if (e.Key is VirtualKey.Enter or VirtualKey.Space) { e.Handled = true; _ = OpenAsync(); } };
        var menu = new MenuFlyout();
        // The menu is rebuilt on every opening, so the pin entry and its glyph match the current
        // state.
        menu.Opening += (_, _) => FillMenu(menu);
        ContextFlyout = menu;
        // Folded from the moment a later page exists; forced, since the card is not yet attached.
        SetFolded(FoldedNow(), force: true);
        Loaded += OnLoaded;
        Unloaded += OnUnloaded;
    }

    /// <summary>
    /// Makes a pill-shaped skeleton bar: the corner radius is half the height, and the width is a
    /// fraction of 400 px.
    /// </summary>
    private static Border Bar(double fraction, double height) => new()
    {
        Height = height,
        CornerRadius = new CornerRadius(height / 2),
        HorizontalAlignment = HorizontalAlignment.Left,
        Width = 400 * fraction,
        Background = Res<Brush>("ControlFillColorSecondaryBrush"),
    };

    protected override Windows.Foundation.Size MeasureOverride(Windows.Foundation.Size available)
    {
        // The content is measured inside the fixed card size, so a large picture cannot stretch
        // the card; the Uniform stretch scales it down instead.
        var size = new Windows.Foundation.Size(PageCards.Width(available.Width), _folded ? FoldedCardHeight : CardHeight);
        base.MeasureOverride(size);
        return size;
    }

    protected override Windows.Foundation.Size ArrangeOverride(Windows.Foundation.Size final)
    {
        var size = new Windows.Foundation.Size(PageCards.Width(final.Width), _folded ? FoldedCardHeight : CardHeight);
        base.ArrangeOverride(size);
        return size;
    }

    private void OnLoaded(object sender, RoutedEventArgs e)
    {
        // Removing the handler before adding it keeps repeated Loaded events from attaching it
        // twice.
        if (_owner is not null) { _owner.ItemsChanged -= OnItems; _owner.ItemsChanged += OnItems; } // a later page folds this one
        if (AppState.Client is { } client) { _pins = TilesPage.PinsFor(client); _pins.Changed -= OnPins; _pins.Changed += OnPins; }
        PagePictures.Shared.TurnEnded -= OnTurnEnded; PagePictures.Shared.TurnEnded += OnTurnEnded;
        PagePictures.Shared.HeadLearnt -= OnHeadLearnt; PagePictures.Shared.HeadLearnt += OnHeadLearnt;
        // The picture cache key depends on Dark, so a theme change needs a fresh picture for the
        // new theme.
        if (!_themeHooked) { _themeHooked = true; ActualThemeChanged += (_, _) => { if (IsLoaded) LoadPicture(); }; }
        if (_owner is not null) PagePictures.Watch(_owner.Session);
        // Not forced, so this does nothing when the fold state is unchanged since construction.
        SetFolded(FoldedNow(), force: false);
        ShowPinned();
        if (!_folded) LoadPicture();
    }

    private void OnUnloaded(object sender, RoutedEventArgs e)
    {
        // The theme handler is left attached, but its IsLoaded check stops it from acting while
        // the card is unloaded.
        if (_owner is not null) _owner.ItemsChanged -= OnItems;
        if (_pins is not null) _pins.Changed -= OnPins;
        PagePictures.Shared.TurnEnded -= OnTurnEnded;
        PagePictures.Shared.HeadLearnt -= OnHeadLearnt;
    }

    /// <summary>
    /// Null when there is no owner or no page context for its session. LoadPicture then shows only
    /// the skeleton.
    /// </summary>
    private PageContext? Context => PagePictures.Context(_owner?.Session);
    private bool Dark => ActualTheme == ElementTheme.Dark;

    /// <summary>
    /// Events for other contexts are ignored, and so are events for folded cards, which show no
    /// picture.
    /// </summary>
    private void OnTurnEnded(PageContext context) { if (context == Context && !_folded) LoadPicture(); }

    /// <summary>
    /// HeadLearnt may be raised off the UI thread, so ShowFace is queued to run on the card's
    /// dispatcher.
    /// </summary>
    private void OnHeadLearnt() => DispatcherQueue.TryEnqueue(ShowFace);

    /// <summary>
    /// PageCardPictures.Begin chooses the step from three facts: the building flag, whether a
    /// picture is shown, and whether the cache has one. Wait shows the skeleton, ShowCached draws
    /// the cached picture at once, and any other step requests a new rendering.
    /// </summary>
    private void LoadPicture()
    {
        var context = Context;
        if (context is not { } c) { ShowPicture(null); return; }
        var shots = PagePictures.Shared;
        var cached = shots.Cached(_page.Path, c, Dark);
        switch (PageCardPictures.Begin(_building, _shown is not null, cached is not null))
        {
            case PageCardPictureStep.Wait:
                ShowPicture(null);
                return;
            case PageCardPictureStep.ShowCached:
                // _landed is only updated when the cached picture differs from the one shown, so
                // re-showing the same picture keeps the old timing.
                _asked = DateTime.UtcNow;
                ShowPicture(cached);
                return;
            default:
                // Without a picture yet the skeleton stands in; one already shown stays until the new one lands.
                if (_shown is null) ShowPicture(null);
                // The key is stored before the request so the callback can tell whether it is
                // still the latest one.
                var key = _wanted = shots.Key(_page.Path, c, Dark);
                _asked = DateTime.UtcNow;
                shots.Picture(_page.Path, _page.Name, c, Dark, PageShape.Phone, image =>
                    DispatcherQueue.TryEnqueue(() =>
                    {
                        // The result counts as current only if no newer request replaced _wanted
                        // and the key recomputed now still matches; a theme or context change
                        // makes it stale. Arrived then combines this with whether an image came
                        // and whether one is already shown, giving Show, Failed or neither.
                        var arrival = PageCardPictures.Arrived(_wanted == key && Context is { } now && shots.Key(_page.Path, now, Dark) == key, image is not null, _shown is not null);
                        if (arrival == PageCardArrival.Show) ShowPicture(image);
                        else if (arrival == PageCardArrival.Failed) ShowPicture(null, failed: true);
                        ShowFace(); // the picture may have brought the page's title with it
                    }));
                break;
        }
    }

    /// <summary>
    /// A null picture never clears the image. With failed set it hides the skeleton, leaving an
    /// empty mat.
    /// </summary>
    private void ShowPicture(PagePicture? picture, bool failed = false)
    {
        if (picture is not null && !ReferenceEquals(picture, _shown))
        {
            // The height is recorded before the new picture is drawn, for HeightBeforePicture.
            _heightBefore = ActualHeight;
            var px = picture.Pixels;
            var bitmap = new WriteableBitmap(px.Width, px.Height);
            // The copy is capped at width × height × 4 bytes. For a 100 × 50 picture that is
            // 20,000 bytes, so a longer Bgra array cannot overrun the buffer.
            using (var stream = bitmap.PixelBuffer.AsStream()) stream.Write(px.Bgra, 0, Math.Min(px.Bgra.Length, px.Width * px.Height * 4));
            // The bitmap does not redraw after its pixel buffer is written until Invalidate is
            // called.
            bitmap.Invalidate();
            _image.Source = bitmap;
            _image.Visibility = Visibility.Visible;
            // Without the transition the opacity change takes effect at once instead of fading.
            if (!AnimationsEnabled()) _image.OpacityTransition = null; // the OS setting for animations
            _image.Opacity = 1;
            _landed = DateTime.UtcNow;
            // The mat takes the picture's corner colour, so the picture doesn't show an outline against it.
            _picture.Background = px.CornerColor() is { } corner ? new SolidColorBrush(Windows.UI.Color.FromArgb(255, corner.Item1, corner.Item2, corner.Item3)) : Res<Brush>("SolidBackgroundFillColorTertiaryBrush");
        }
        _shown = picture ?? _shown; // a failed refresh keeps the frame it had
        // The skeleton shows only while nothing has been drawn and no failure was reported.
        _skeleton.Visibility = _shown is not null || failed ? Visibility.Collapsed : Visibility.Visible;
        ShowFace();
    }

    /// <summary>
    /// ItemsChanged may come from another thread, so the fold check runs on the dispatcher.
    /// </summary>
    private void OnItems() => DispatcherQueue.TryEnqueue(() => SetFolded(FoldedNow(), force: false));
    private void OnPins() => DispatcherQueue.TryEnqueue(ShowPinned);

    private bool FoldedNow()
    {
        if (_owner is null) return false; // no chat to compare against
        // Latest maps each page path to the message that carries it last. For example, if messages
        // A and B both carry this page and B is later, the card in A folds and the card in B stays
        // open.
        return PageCards.Latest(_owner.Session.Messages).TryGetValue(_page.Path, out var latest) && latest != _messageId;
    }

    private void SetFolded(bool folded, bool force = false)
    {
        // The constructor forces this because _folded already starts false, so an unchanged value
        // would otherwise skip the first layout setup.
        if (!force && folded == _folded) return;
        _folded = folded;
        // A zero-height row 0 removes the picture area, and with it the pin badge drawn over it.
        RowDefinitions[0].Height = new GridLength(folded ? 0 : 260, GridUnitType.Pixel);
        // The picture and its rule go when there is a later version of this page.
        var picture = !folded;
        _picture.Visibility = _rule.Visibility = picture ? Visibility.Visible : Visibility.Collapsed;
        _open.Glyph = folded ? "\uE74B" : "\uE740";
        ShowFace();
        ShowPinned();
        InvalidateMeasure();
        // A forced call comes from the constructor, before the card is loaded; OnLoaded loads the
        // picture then.
        if (picture && !force && IsLoaded) LoadPicture();
    }

    private void ShowFace()
    {
        // The title comes from the page head that PagePictures.Shared has learnt for this context,
        // if there is one.
        var face = PageCards.Face(_page.Name, Context is { } c ? PagePictures.Shared.Head(_page.Path, c)?.Title : null, _folded, _building, _shown is not null);
        _name.Text = face.Name;
        _hint.Text = face.Hint;
        AutomationProperties.SetName(this, face.AccessibleName);
    }

    /// <summary>
    /// Returns null when there is no owner; pinning and the pin menu entry depend on it.
    /// </summary>
    private (string Profile, string MediaSessionId, string Title)? Chat() => _owner is null ? null : (_owner.Session.Profile, _owner.Session.MediaSessionId, _owner.Session.Title);
    /// <summary>
    /// Pins are keyed by profile and path, so one pin covers this page in every chat of the same
    /// profile.
    /// </summary>
    private bool Pinned => _pins is not null && Chat() is { } c && _pins.IsPinned(c.Profile, _page.Path);

    private void ShowPinned()
    {
        var pinned = Pinned;
        // A folded card hides the badge but still reports "Pinned" as its item status.
        _pin.Visibility = pinned && !_folded ? Visibility.Visible : Visibility.Collapsed;
        AutomationProperties.SetItemStatus(this, pinned ? "Pinned" : "");
    }

    private void FillMenu(MenuFlyout menu)
    {
        menu.Items.Clear();
        // The menu is told whether pinning is possible at all and whether the page is pinned now.
        foreach (var action in PageCards.Menu(_pins is not null && Chat() is not null, Pinned))
        {
            // Each known id gets its own glyph, and the pin glyph flips with the pin state.
            // Unknown ids get a default glyph.
            var glyph = action.Id switch { "page.open" => "\uE8A7", "page.pin" => Pinned ? "\uE77A" : "\uE718", "page.share" => "\uE72D", "page.save" => "\uE74E", _ => "\uE8C8" };
            var item = new MenuFlyoutItem { Text = action.Title, Icon = new FontIcon { Glyph = glyph } };
            AutomationProperties.SetAutomationId(item, action.Id); // the id tells the items apart for automation
            // The id is copied into a local so each Click handler keeps its own action's id.
            var id = action.Id;
            item.Click += (_, _) => Act(id);
            menu.Items.Add(item);
        }
    }

    private void Act(string id)
    {
        // Ids not listed here do nothing.
        switch (id)
        {
            case "page.open": _ = OpenAsync(); break;
            case "page.pin": TogglePin(); break;
            case "page.share": _ = WithFileAsync(p => MediaActions.ShareAsync(p, _page.Name)); break;
            case "page.save": _ = WithFileAsync(p => MediaActions.SaveAsAsync(p, _page.Name)); break;
            case "page.copy-path": MediaActions.CopyText(_page.Path); break;
        }
    }

    private void TogglePin()
    {
        if (_pins is null || Chat() is not { } c) return;
        if (_pins.IsPinned(c.Profile, _page.Path)) _pins.Unpin(TilePin.Key(c.Profile, _page.Path));
        else _pins.Pin(TilePin.Make(TileKind.File, _page.Path, _page.Name, c.Profile, c.MediaSessionId, c.Title, null));
        // Updates the badge at once; the store's Changed event will also queue another ShowPinned.
        ShowPinned();
    }

    /// <summary>
    /// Null when no attachment is found for the path. Open, share and save then do nothing.
    /// </summary>
    private MessageAttachment? File() =>
        AttachmentHydration.ReplyAttachment(_page.Path);

    public async System.Threading.Tasks.Task OpenAsync()
    {
        if (File() is not { } file) return;
        // OpenAsync passes true as the last argument, where WithFileAsync passes false and uses
        // the returned local path.
        try { await AttachmentRenderers.FileRow.OpenGatewayFileAsync(file, XamlRoot, null, default, true); }
        catch (Exception ex) { IxdaZo.Services.AppLog.Error("page-cards", ex); }
    }

    private async System.Threading.Tasks.Task WithFileAsync(Func<string, System.Threading.Tasks.Task> act)
    {
        if (File() is not { } file) return;
        // The action runs only when a local path comes back. Errors from fetching the file and
        // from the action are logged, not thrown.
        try { if (await AttachmentRenderers.FileRow.OpenGatewayFileAsync(file, XamlRoot, null, default, false) is { } local) await act(local); }
        catch (Exception ex) { IxdaZo.Services.AppLog.Error("page-cards", ex); }
    }

    private static bool AnimationsEnabled()
    {
        // If the setting cannot be read, animations count as enabled and the fade stays on.
        try { return new Windows.UI.ViewManagement.UISettings().AnimationsEnabled; }
        catch (Exception) { return true; }
    }

    /// <summary>
    /// All brush lookups go through ThemeBrushes.
    /// </summary>
    private static T? Res<T>(string key) => ThemeBrushes.Res<T>(key);
}
