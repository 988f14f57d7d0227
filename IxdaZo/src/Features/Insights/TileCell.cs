using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Windows.Foundation;
using Windows.ApplicationModel.DataTransfer;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.WindowsRuntime;
using Microsoft.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using Microsoft.UI.Text;
using Taltedex.Core.Insights;

namespace IxdaZo.Features.Insights
{
/// <summary>
/// One card. The same element in every view — what changes is the layout the cell builds
/// and the presentation here.
/// </summary>
public sealed class TileCell : Microsoft.UI.Xaml.Controls.Grid
{
    readonly Border _picture;
    readonly Microsoft.UI.Xaml.Controls.Grid _pictureContent;
    readonly TextBlock _name;
    readonly TextBlock _subtitle;
    readonly Border _mark;
    readonly Button _unpinBadge;
    readonly Button _resizeHandle;
    readonly TilesView _view;
    WebView2 _web;
    string _shownHtml;
    bool _live;
    bool _editing;
    bool _selected;
    uint? _resizePointer;
    Point _resizeStartPoint;
    double _resizeStartWidth;
    double _resizeStartHeight;
    bool _resizeDragged;

    public TilePin Pin { get; private set; }

    /// <summary>The whole card. The screen decides what to do with it.</summary>
    public event Action<TileCell> Activated;

    /// <summary>A message a tile's page sent. The screen decides which job it belongs to and which
    /// does not — a surface holds only the running ones, so a message from a finished job that somehow
    /// comes late is dropped there, not here where we do not know that it is late.</summary>
    public event Action<TileCell, TileWeb.Message, WebView2> WebMessage;

    /// <summary>The little badge, only while editing.</summary>
    public event Action<TileCell> UnpinRequested;

    /// <summary>The size the tile has been dragged to. A tile does not know which peer it is on;
    /// the screen does.</summary>
    public event Action<TileCell, TileSize> ResizeRequested;

    /// <summary>Selects the tile. Only while editing.</summary>
    public event Action<TileCell> SelectionToggled;

    /// <summary>The corner radius of a card.</summary>
    public const double Radius = 16;

    /// <summary>The symbol a card shows while it has no picture: one for a page, one per kind,
    /// and a different one where it failed.</summary>
    public static string Glyph(TilePin pin, bool failed)
    {
        // A failure takes precedence over kind, so a failed image shows the failure symbol rather
        // than the image one.
        if (failed) return pin.IsPage ? "\uE9CE" : "\uE91B";
        if (pin.IsPage) return "\uE9D2";
        return pin.Kind switch { TileKind.Image => "\uEB9F", TileKind.Link => "\uE71B", _ => "\uE8A5" };
    }

    // Derived from the panel's current metrics each time the cell is resized, so a drag keeps
    // working as the peer's gaps change — see OnResizeMoved.
    int _gridColumns = 2;
    /// <summary>
    /// These are used until the panel first calls SetGridMetrics.
    /// </summary>
    double _gridSide = 180, _gridSpacing = 12;

    public TileCell(TilePin pin, TilesView view, bool showsName, string subtitle)
    {
        Pin = pin;
        _view = view;
        _pictureContent = new Microsoft.UI.Xaml.Controls.Grid();
        _picture = new Border
        {   // The shelf's picture is squarer: it is the shelf's list marker, not the grid's card.
            CornerRadius = new CornerRadius(view == TilesView.List ? 8 : Radius),
            Background = Kit.Brush("CardBackgroundFillColorSecondaryBrush"),
            BorderBrush = Kit.Brush("CardStrokeColorDefaultBrush"),
            BorderThickness = new Thickness(1),
            Child = _pictureContent,
        };
        _mark = new Border
        {
            HorizontalAlignment = HorizontalAlignment.Right, VerticalAlignment = VerticalAlignment.Top,
            Margin = new Thickness(7), Visibility = Visibility.Collapsed
        };
        _unpinBadge = new Button
        {
            Content = new FontIcon { Glyph = "\uE738", FontSize = 11 }, // dismiss
            Width = 26, Height = 26, Padding = new Thickness(0), CornerRadius = new CornerRadius(13),
            HorizontalAlignment = HorizontalAlignment.Left, VerticalAlignment = VerticalAlignment.Top,
            Margin = new Thickness(-8, -8, 0, 0), Visibility = Visibility.Collapsed
        };
        AutomationProperties.SetAutomationId(_unpinBadge, "pin.unpin-badge");
        _unpinBadge.Click += (_, _) => UnpinRequested?.Invoke(this);

        // Only while editing — the same rule as the badge. In view mode the tile's own button could
        // otherwise change a card's size without anyone having asked to edit.
        _resizeHandle = new Button
        {
            Content = new FontIcon { Glyph = "\uE740", FontSize = 10, Foreground = new SolidColorBrush(Microsoft.UI.Colors.White) },
            Width = 24, Height = 24, Padding = new Thickness(0), CornerRadius = new CornerRadius(12),
            Background = Kit.Brush("AccentFillColorDefaultBrush"),
            BorderThickness = new Thickness(0),
            HorizontalAlignment = HorizontalAlignment.Right, VerticalAlignment = VerticalAlignment.Bottom,
            Margin = new Thickness(0, 0, -6, -6), Visibility = Visibility.Collapsed,
        };
        AutomationProperties.SetAutomationId(_resizeHandle, "pin.resize-handle");
        _resizeHandle.PointerPressed  += OnResizePressed;
        _resizeHandle.PointerMoved    += OnResizeMoved;
        _resizeHandle.PointerReleased += OnResizeReleased;
        // Losing capture ends the drag the same way a release does, so a pointer that is taken
        // away cannot leave a drag half open.
        _resizeHandle.PointerCaptureLost += OnResizeReleased;
        _resizeHandle.Click += (_, _) =>
        {
            // A drag between sizes is not also a tap — the tap that ends a drag is still a Click.
            if (_resizeDragged) { _resizeDragged = false; return; }
            var all = TileSizes.All;
            // If the current size is not in the list, IndexOf gives −1 and the cycle starts at the
            // first size. Otherwise the last size wraps round to the first.
            int i   = Array.IndexOf(all, Pin.TileSize);
            ResizeRequested?.Invoke(this, all[(i + 1) % all.Length]);
        };

        _name = new TextBlock
        {
            FontSize = 12, TextTrimming = TextTrimming.CharacterEllipsis, TextWrapping = TextWrapping.NoWrap,
            Foreground = Kit.Brush("TextFillColorSecondaryBrush")
        };

        // Later children draw on top, so the health mark, the badge and the handle sit over the
        // picture.
        var cell = new Microsoft.UI.Xaml.Controls.Grid { Children = { _picture, _mark, _unpinBadge, _resizeHandle } };
        switch (view)
        {
            case TilesView.Grid:
                RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
                // A zero-height row keeps the layout the same whether or not the name is shown.
                RowDefinitions.Add(new RowDefinition { Height = showsName ? new GridLength(22) : new GridLength(0) });
                Children.Add(cell);
                _name.HorizontalAlignment = HorizontalAlignment.Center;
                _name.Margin = new Thickness(4, 4, 4, 0);
                Microsoft.UI.Xaml.Controls.Grid.SetRow(_name, 1);
                if (showsName) Children.Add(_name);
                break;

            case TilesView.Cards:
                // A card: the picture rounds into a head and the caption sits below it.
                var body = new Microsoft.UI.Xaml.Controls.Grid();
                body.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
                body.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
                // Only the top corners round and only the bottom edge gets a line, because the
                // outer border already draws the card's outline.
                _picture.CornerRadius = new CornerRadius(Radius, Radius, 0, 0);
                _picture.BorderThickness = new Thickness(0, 0, 0, 1);
                body.Children.Add(cell);
                _name.FontSize = 14; _name.FontWeight = FontWeights.SemiBold;
                _name.Foreground = Kit.Brush("TextFillColorPrimaryBrush");
                _subtitle = new TextBlock
                {
                    Text = subtitle, FontSize = 12,
                    Foreground = Kit.Brush("TextFillColorSecondaryBrush"), TextTrimming = TextTrimming.CharacterEllipsis
                };
                var caption = new StackPanel
                {
                    Padding = new Thickness(12, 8, 12, 9), Spacing = 1, Children = { _name, _subtitle }
                };
                Microsoft.UI.Xaml.Controls.Grid.SetRow(caption, 1);
                body.Children.Add(caption);
                Children.Add(new Border
                {
                    Child = body, CornerRadius = new CornerRadius(Radius),
                    Background = Kit.Brush("CardBackgroundFillColorDefaultBrush"),
                    BorderBrush = Kit.Brush("CardStrokeColorDefaultBrush"), BorderThickness = new Thickness(1),
                });
                break;

            default: // List
                ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(44) });
                ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                Padding = new Thickness(Radius, 6, Radius, 6);
                ColumnSpacing = 12;
                // Fixed to match the 44-wide first column, so the picture is square.
                cell.Height = 44;
                Children.Add(cell);
                _name.FontSize = 14;
                _name.Foreground = Kit.Brush("TextFillColorPrimaryBrush");
                _subtitle = new TextBlock
                {
                    Text = subtitle, FontSize = 12,
                    Foreground = Kit.Brush("TextFillColorSecondaryBrush"), TextTrimming = TextTrimming.CharacterEllipsis
                };
                var titles = new StackPanel
                {
                    VerticalAlignment = VerticalAlignment.Center, Spacing = 1, Children = { _name, _subtitle }
                };
                Microsoft.UI.Xaml.Controls.Grid.SetColumn(titles, 1);
                Children.Add(titles);
                _mark.Margin = new Thickness(-6); // the shelf's cell is small: keep the badge near its corner
                break;
        }

        Background = new SolidColorBrush(Microsoft.UI.Colors.Transparent); // a hit target across the whole cell
        Tapped += (_, e) =>
        {
            // Handled, so the tap does not also reach the panel the cell sits in.
            e.Handled = true;
            // A selection tap in edit mode: the card is being chosen for an instruction of its own.
            if (_editing) SelectionToggled?.Invoke(this);
            else          Activated?.Invoke(this);
        };
        IsTabStop = false;
        AutomationProperties.SetAutomationId(this, "pin.tile");
        SetName(pin.Name);
    }

    /// <summary>The cell-side maths the resize handle needs: columns, cell size and spacing. Pushed
    /// from the panel every time it measures, because the handle has to be sized with the grid the
    /// pin actually lands on, not the one this build happened to start with.</summary>
    public void SetGridMetrics(int columns, double cellSide, double spacing)
    {
        // These floors keep the stride in OnResizeMoved at least 64, so its division never sees
        // zero or a negative number. They also keep at least two columns for Fitting.
        _gridColumns = Math.Max(2, columns);
        _gridSide    = Math.Max(60, cellSide);
        _gridSpacing = Math.Max(4, spacing);
    }

    void OnResizePressed(object sender, PointerRoutedEventArgs e)
    {
        // A press that is ignored here leaves _resizePointer null, so the move and release
        // handlers ignore that pointer as well.
        if (!_editing || _view != TilesView.Grid) return;

        _resizePointer    = e.Pointer.PointerId;
        // Both points are taken against the parent rather than the cell, so the origin does not
        // move when the cell is resized mid-drag. Without a parent it falls back to the cell
        // itself.
        _resizeStartPoint = e.GetCurrentPoint(Parent as UIElement ?? this).Position;
        // ActualWidth and ActualHeight are 0 before the first layout, so the start size falls back
        // to one cell side.
        _resizeStartWidth = ActualWidth  > 0 ? ActualWidth  : _gridSide;
        _resizeStartHeight= ActualHeight > 0 ? ActualHeight : _gridSide;
        _resizeDragged    = false;

        _resizeHandle.CapturePointer(e.Pointer);
        e.Handled = true;
    }

    void OnResizeMoved(object sender, PointerRoutedEventArgs e)
    {
        if (_resizePointer != e.Pointer.PointerId) return;

        var p    = e.GetCurrentPoint(Parent as UIElement ?? this).Position;
        double dx = p.X - _resizeStartPoint.X;
        double dy = p.Y - _resizeStartPoint.Y;

        // A movement of more than 6 in either axis turns the press into a drag. The flag then
        // stays set until the next press or the Click that ends the drag, so small jitters
        // afterwards still resize.
        if (Math.Abs(dx) > 6 || Math.Abs(dy) > 6) _resizeDragged = true;
        if (!_resizeDragged) return;

        double stride = _gridSide + _gridSpacing;
        // A span of n cells is n·side + (n−1)·spacing wide, so adding one spacing makes it a whole
        // number of strides. With side 180 and spacing 12, a one-cell tile (180) dragged 200 to
        // the right gives (180 + 200 + 12) / 192 ≈ 2.04, which rounds to 2 columns. The floor of 1
        // keeps a drag past the start from asking for zero cells.
        int wantColumns = Math.Max(1, (int)Math.Round((_resizeStartWidth  + dx + _gridSpacing) / stride));
        int wantRows    = Math.Max(1, (int)Math.Round((_resizeStartHeight + dy + _gridSpacing) / stride));

        var size = TileSizes.Fitting(wantColumns, wantRows, _gridColumns);
        // Compared with Pin, which changes only through Update, so moving within one size raises
        // the event once rather than on every move.
        if (size != Pin.TileSize) ResizeRequested?.Invoke(this, size);
        e.Handled = true;
    }

    void OnResizeReleased(object sender, PointerRoutedEventArgs e)
    {
        if (_resizePointer != e.Pointer.PointerId) return;
        _resizePointer = null;
        _resizeHandle.ReleasePointerCapture(e.Pointer);
        e.Handled = true;
    }

    public void Update(TilePin pin)
    {
        Pin = pin;
        // Only the handle's name is refreshed here. The name text and the picture are left as they
        // are.
        AutomationProperties.SetName(_resizeHandle, $"Resize {_name.Text} ({TileSizes.Title(pin.TileSize)})");
    }

    public void SetName(string name)
    {
        _name.Text = name;
        AutomationProperties.SetName(this, name);
        AutomationProperties.SetName(_resizeHandle, $"Resize {name} ({TileSizes.Title(Pin.TileSize)})");
    }

    public void SetSubtitle(string text)
    {
        // The caption, updated in place — only views that have one.
        if (_subtitle is not null) _subtitle.Text = text;
    }

    public void SetSelected(bool selected)
    {
        // Selection exists only while editing, so asking to select outside edit mode clears it
        // instead.
        _selected = selected && _editing;
        _picture.BorderBrush = _selected ? Kit.Brush("AccentFillColorDefaultBrush") : Kit.Brush("CardStrokeColorDefaultBrush");
        _picture.BorderThickness = new Thickness(_selected ? 2 : 1);
    }

    public void SetEditing(bool editing)
    {
        _editing = editing;
        // The badge and the handle appear only in the grid view, even while editing in the others.
        bool showsHandle = editing && _view == TilesView.Grid;
        _unpinBadge.Visibility  = showsHandle ? Visibility.Visible : Visibility.Collapsed;
        _resizeHandle.Visibility= showsHandle ? Visibility.Visible : Visibility.Collapsed;
        AutomationProperties.SetName(_unpinBadge, "Unpin " + _name.Text);
        AutomationProperties.SetName(_resizeHandle, $"Resize {_name.Text} ({TileSizes.Title(Pin.TileSize)})");
        if (!editing && _selected) SetSelected(false); // leaving edit mode takes the selection with it
        // In edit mode the page must not take taps, so they reach the cell and toggle selection.
        if (_web is not null) _web.IsHitTestVisible = _live && !editing; // the picture stays a drop target
    }

    /// <summary>A corner badge for a job that is waiting, running, failed or gone — in every view at once, so the
    /// answer to “has that agent finished” never depends on which view made it.</summary>
    public void SetHealth(TileJobs.Health health)
    {
        UIElement glyph;
        glyph = health.Kind switch
        {
            TileJobs.HealthKind.Failed => new FontIcon { Glyph = "\uE783" /* warning */, FontSize = 11, Foreground = new SolidColorBrush(Microsoft.UI.Colors.White) },
            TileJobs.HealthKind.Late   => new FontIcon { Glyph = "\uE823" /* UnPin */, FontSize = 11 },
            TileJobs.HealthKind.Paused => new FontIcon { Glyph = "\uE769" /* Remote */, FontSize = 9 },
            TileJobs.HealthKind.Updating=> new ProgressRing { Width = 12, Height = 12, IsActive = true },
            _ => null,
        };

        // A health kind without a glyph hides the mark and drops its old content.
        if (glyph is null)
        {
            _mark.Visibility = Visibility.Collapsed;
            _mark.Child = null;
        }
        else
        {
            bool danger = health.Kind == TileJobs.HealthKind.Failed;
            // A new child is built on each call, so a Running ring starts fresh every time health
            // is set.
            _mark.Child = new Microsoft.UI.Xaml.Controls.Grid { Width = 22, Height = 22, Children = { glyph } };
            _mark.Width = _mark.Height = 22; _mark.CornerRadius = new CornerRadius(11);
            _mark.Background = danger ? new SolidColorBrush(Kit.Red) : Kit.Brush("AcrylicInAppFillColorDefaultBrush");
            _mark.BorderBrush = Kit.Brush("CardStrokeColorDefaultBrush");
            _mark.BorderThickness = new Thickness(danger ? 0 : 1);
            _mark.Visibility = Visibility.Visible;
            // For example "tile.health.running", from the kind's name in lower case.
            AutomationProperties.SetAutomationId(_mark, "tile.health." + health.Kind.ToString().ToLowerInvariant());
        }
        string said = TileJobs.Spoken(health);
        // SetName resets this to the bare name, so the spoken health is lost until SetHealth runs
        // again.
        AutomationProperties.SetName(this, said is null ? _name.Text : _name.Text + ", " + said);
    }

    /// <summary>What the card shows: an image, or — for a page — the page itself.</summary>
    public void ShowPicture(TilePictures.Entry entry, bool showsName, bool dark, bool allowWeb)
    {
        // Gone, or failed with nothing to show.
        bool gone = entry is { Gone: true } || (entry is { Failure: not null } && entry.Html is null && entry.Image is null);

        // A page with its document: run it in the card.
        if (entry?.Html is { } carried && Pin.IsPage && allowWeb)
        {
            _live = entry.Head?.Live ?? false;
            if (_web is null)
            {
                _pictureContent.Children.Clear();
                _web = new WebView2 { IsHitTestVisible = _live && !_editing, IsTabStop = _live };
                AutomationProperties.SetAutomationId(_web, "live-tile");
                _pictureContent.Children.Add(_web);
                // Not awaited: the card shows the empty WebView2 at once and the page arrives when
                // it is ready.
                _shownHtml = carried;
                _ = StartWeb(_web, dark);
            }
            else if (_shownHtml != carried)
            {
                _shownHtml = carried;
                if (_web.CoreWebView2 is not null) TileWeb.Show(_web, carried);
            }
            // Reapplied on every call, because the entry can turn live or stop being live while
            // the same WebView2 stays.
            _web.IsHitTestVisible = _live && !_editing;
            return;
        }

        // An image tile: a picture, not something that runs.
        if (Pin.Kind == TileKind.Image && !gone)
        {
            BitmapImage bitmap = null;
            // Only an absolute https URL is loaded from the web. Any other hosted value falls back
            // to the embedded bytes.
            if (TileFiles.IsHosted(Pin) && Uri.TryCreate(Pin.Value, UriKind.Absolute, out var url) && url.Scheme == "https")
            {
                // A hosted picture is loaded from its URL.
                bitmap = new BitmapImage(url);
            }
            else if (entry?.Image is { } embedded)
            {
                // Decoding at 480 wide, with no height set, keeps the aspect ratio and bounds the
                // memory a large embedded image takes.
                bitmap = new BitmapImage { DecodePixelWidth = 480 };
                _ = SetSourceOrFail(bitmap, embedded);
            }

            // With neither a URL nor bytes, the card falls through to the symbol.
            if (bitmap is not null)
            {
                _pictureContent.Children.Clear();
                _pictureContent.Children.Add(new Image
                {
                    Source = bitmap, Stretch = Microsoft.UI.Xaml.Media.Stretch.UniformToFill,
                    HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center,
                });
                return;
            }
        }

        // Dropping the reference makes StartWeb's check fail for a WebView2 still starting, so it
        // never gets a document or a message handler. A later page entry builds a fresh one.
        _web = null;
        _pictureContent.Children.Clear();

        // A missing entry for a page or image means it has not loaded yet. Other kinds have no
        // picture to wait for and show their symbol at once.
        if (entry is null && (Pin.IsPage || Pin.Kind == TileKind.Image))
        {
            // A page that has not drawn yet, or an image whose file has not arrived yet.
            _pictureContent.Children.Add(new ProgressRing { IsActive = true, Width = 20, Height = 20 });
            return;
        }

        var symbol = new Microsoft.UI.Xaml.Controls.StackPanel
        {
            Spacing = 8, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center,
            Children =
            {
                Symbol(gone),
            }
        };
        if (_view == TilesView.Grid && !showsName)
        {
            // A card with a blank where its name would be tells the reader less than the
            // same card with the name.
            if (gone || (!Pin.IsPage && Pin.Kind != TileKind.Image))
            {
                symbol.Children.Add(new TextBlock
                {
                    Text = _name.Text, FontSize = 12, FontWeight = FontWeights.Medium,
                    TextAlignment = TextAlignment.Center, TextWrapping = TextWrapping.Wrap,
                    MaxLines = 3, TextTrimming = TextTrimming.CharacterEllipsis, Margin = new Thickness(10, 0, 10, 0)
                });
            }
        }
        _pictureContent.Children.Add(symbol);
    }

    static async Task SetSource(BitmapImage bitmap, byte[] bytes)
    {
        using var stream = new Windows.Storage.Streams.InMemoryRandomAccessStream();
        await stream.WriteAsync(bytes.AsBuffer());
        // Writing leaves the position at the end, and SetSourceAsync reads from the current
        // position.
        stream.Seek(0);
        try { await bitmap.SetSourceAsync(stream); }
        catch (Exception ex) when (ex is COMException || ex is ArgumentException) { /* unreadable: the symbol stays */ }
    }

    async Task SetSourceOrFail(BitmapImage bitmap, byte[] bytes)
    {
        await SetSource(bitmap, bytes);
        // Nothing decoded: the failure symbol replaces the empty image, if that image is still shown.
        if (bitmap.PixelWidth > 0) return;
        var shown = _pictureContent.Children.Count == 1 ? _pictureContent.Children[0] as Image : null;
        if (ReferenceEquals(shown?.Source, bitmap)) ShowFailed();
    }

    /// <summary>The card's symbol: the kind's glyph, or the gone one, dimmed.</summary>
    FontIcon Symbol(bool gone) => new()
    {
        Glyph = Glyph(Pin, gone), FontSize = _view == TilesView.List ? 18 : 26,
        Foreground = gone ? Kit.Brush("TextFillColorTertiaryBrush") : Kit.Brush("AccentTextFillColorPrimaryBrush"),
    };

    void ShowFailed()
    {
        _pictureContent.Children.Clear();
        var symbol = Symbol(true);
        symbol.HorizontalAlignment = HorizontalAlignment.Center;
        symbol.VerticalAlignment = VerticalAlignment.Center;
        _pictureContent.Children.Add(symbol);
    }

    async Task StartWeb(WebView2 web, bool dark)
    {
        if (!await TileWeb.PrepareAsync(web, dark, talks: true, inTile: true))
        {
            // A WebView2 that could not start gives way to the failure symbol; the next read of the
            // page builds a new one.
            if (web == _web) { _web = null; ShowFailed(); }
            return;
        }
        // The message handler is attached only after this check, so a WebView2 the card has
        // dropped never raises WebMessage.
        if (web != _web) return; // the card has moved on since
        web.CoreWebView2.WebMessageReceived += (_, e) =>
        {
            var message = TileWeb.Read(e);
            // Messages TileWeb.Read cannot make sense of come back null and are not raised.
            if (message is not null) WebMessage?.Invoke(this, message, web);
        };
        TileWeb.Show(web, _shownHtml);
    }

    /// <summary>A running instruction put a new page on the card — same WebView2, new document.</summary>
    public void Reload(string html)
    {
        // This does nothing for the document already shown. Before the WebView2 has started, StartWeb
        // shows the document noted here.
        if (_web is null || html == _shownHtml) return;
        _shownHtml = html;
        if (_web.CoreWebView2 is not null) TileWeb.Show(_web, html);
    }

    public bool HasWeb => _web is not null;
}
}
