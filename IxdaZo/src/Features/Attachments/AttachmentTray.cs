/*
 * Keeps a sideways-scrolling row of tiles in step with the list of draft attachments it is handed,
 * one tile per attachment id. Show compares the new list with the tiles it holds: tiles whose ids
 * are gone are torn down, surviving tiles are updated and moved to their new position, and new ids
 * get a fresh tile, so a tile and its loaded thumbnail last across calls. Each tile draws a photo
 * thumbnail or a file/link card, lays the upload state over it, and raises the tray's open, remove
 * and retry events. The tray never changes the attachments itself; it only raises events for
 * others to act on.
 */
using Taltedex.Core.Attachments;
using Microsoft.UI;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using IxdaZo.Services;

namespace IxdaZo.Features.Attachments;

/// <summary>The hairline band between the message list and composer: one small, square tile per
/// attachment, each a thumbnail or a kind icon.</summary>
internal sealed class AttachmentTray
{
    /// <summary>
    /// Raised by a tile's ✕, its body tap or its failure menu, carrying the DraftAttachment that
    /// tile held when the control was used.
    /// </summary>
    public event Action<DraftAttachment>? RemoveRequested;
    public event Action<DraftAttachment>? RetryRequested;
    public event Action<DraftAttachment>? OpenRequested;

    /// <summary>
    /// The control to place in the layout; it hosts the row and stays collapsed until Show receives
    /// at least one item.
    /// </summary>
    public ScrollViewer View { get; } = new ScrollViewer();

    readonly StackPanel _row = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, Padding = new Thickness(6, 8, 6, 2) };
    /// <summary>
    /// Tiles keyed by attachment id, at most one per id, so a tile is reused for as long as its id
    /// stays in the list.
    /// </summary>
    readonly Dictionary<string, Tile> _tiles = new();

    public AttachmentTray()
    {
        View.HorizontalScrollBarVisibility = ScrollBarVisibility.Auto;
        View.HorizontalScrollMode = ScrollMode.Enabled;
        // Vertical scrolling is off, so the row is laid out within the band's height and only
        // scrolls sideways.
        View.VerticalScrollBarVisibility = ScrollBarVisibility.Disabled;
        View.VerticalScrollMode = ScrollMode.Disabled;
        View.Content = _row;
        View.Visibility = Visibility.Collapsed;
        // Names the band for screen readers.
        AutomationProperties.SetName(View, "Attachments");
    }

    /// <summary>
    /// Call with the full current list each time; ids missing from it lose their tiles, and list
    /// order becomes row order.
    /// </summary>
    public void Show(IReadOnlyList<DraftAttachment> items)
    {
        var ids = items.Select(a => a.Id).ToHashSet();
        // The stale keys are copied with ToList first, because removing from a Dictionary while
        // enumerating it throws.
        foreach (var id in _tiles.Keys.Where(id => !ids.Contains(id)).ToList())
        {
            var gone = _tiles[id];
            // Rings are stopped before the tile is disposed and leaves the row, so no animation
            // keeps running on a detached tile.
            UiTree.DeactivateProgressRings(gone.Root);
            gone.Dispose();
            _row.Children.Remove(gone.Root);
            _tiles.Remove(id);
        }
        for (var index = 0; index < items.Count; index++)
        {
            var a = items[index];
            try
            {
                // A new id gets its tile registered before Update, so a failed Update leaves the
                // tile in place for the next Show to retry and insert.
                if (!_tiles.TryGetValue(a.Id, out var tile))
                {
                    tile = new Tile(this);
                    _tiles[a.Id] = tile;
                }
                tile.Update(a, index);
                // Order changes (a remove reshuffles what's left) — re-home without rebuilding.
                var current = _row.Children.IndexOf(tile.Root);
                // Example: row [A, B], list [B, A]. At index 0, B is found at 1, removed and
                // inserted at 0, giving [B, A]; at index 1, A is already in place. A new tile has
                // current -1 and is only inserted.
                if (current != index)
                {
                    if (current >= 0) _row.Children.RemoveAt(current);
                    // Math.Min keeps the insert in range when an earlier item's tile never reached
                    // the row because its Update threw.
                    _row.Children.Insert(Math.Min(index, _row.Children.Count), tile.Root);
                }
            }
            catch (Exception ex)
            {
                // One tile's failure must not hide its siblings.
                AppLog.Error("attachments", ex);
            }
        }
        View.Visibility = items.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
    }

    static T Res<T>(string key) => ThemeBrushes.Res<T>(key);

    /// <summary>One thumbnail-or-icon tile with the upload-state overlay and the ✕.</summary>
    sealed class Tile
    {
        /// <summary>
        /// Fixed at 72 high: the body's top margin of 8 plus a 64-high face.
        /// </summary>
        public readonly Grid Root;
        readonly AttachmentTray _tray;
        readonly Button _body;
        readonly Button _remove;
        readonly Grid _face;
        readonly Grid _overlay;
        readonly Image _thumb;
        /// <summary>
        /// The ring shown while uploading, kept so progress updates only change its value;
        /// ClearOverlay sets it back to null.
        /// </summary>
        ProgressRing? _uploadingRing;
        /// <summary>
        /// Null until the first Update; both click handlers check for that.
        /// </summary>
        DraftAttachment _a = null!;
        /// <summary>
        /// Path of the last thumbnail requested, so repeated Updates for the same file don't decode
        /// it again.
        /// </summary>
        string? _thumbFor;
        // Where the wording sits — its text changes without rebuilding the row.
        TextBlock? _fileDetail;

        public Tile(AttachmentTray tray)
        {
            _tray = tray;
            Root = new Grid { Height = 72, VerticalAlignment = VerticalAlignment.Top };
            // The photo and the ✕ are the tile's two buttons: a Grid-fill tap surface with the
            // ✕ over its corner.
            var body = new Button { Padding = new Thickness(0), BorderThickness = new Thickness(0), Background = new SolidColorBrush(Colors.Transparent) };
            _face = new Grid();
            _overlay = new Grid();
            _thumb = new Image { Stretch = Microsoft.UI.Xaml.Media.Stretch.UniformToFill };
            // A failed attachment opens the failure menu instead of opening; one still preparing
            // ignores the tap.
            body.Click += (_, _) =>
            {
                if (_a is null)
                    return;
                if (_a.Failure is not null)
                    FailureMenu(_a).ShowAt(body);
                else if (!_a.IsPreparing)
                    _tray.OpenRequested?.Invoke(_a);
            };
            _body = body;
            // A 22-square button with an 11 corner radius, so a circle, pinned to the top-right
            // over the photo's corner.
            var remove = new Button
            {
                Width = 22,
                Height = 22,
                Padding = new Thickness(0),
                CornerRadius = new CornerRadius(11),
                HorizontalAlignment = HorizontalAlignment.Right,
                VerticalAlignment = VerticalAlignment.Top,
                Margin = new Thickness(0, 0, -2, 0),
                Background = Res<Microsoft.UI.Xaml.Media.Brush>("SolidBackgroundFillColorTertiaryBrush"),
                BorderBrush = Res<Microsoft.UI.Xaml.Media.Brush>("CardStrokeColorDefaultBrush"),
                BorderThickness = new Thickness(1),
                Content = new FontIcon { Glyph = "\uE711", FontSize = 9 },
            };
            remove.Click += (_, _) =>
            {
                if (_a is not null)
                    _tray.RemoveRequested?.Invoke(_a);
            };
            _remove = remove;
            // Outer margin gives the ✕ head room over the photo's corner.
            body.Margin = new Thickness(0, 8, 8, 0);
            body.Content = _face;
            Root.Children.Add(body);
            Root.Children.Add(remove);
        }

        /// <summary>
        /// Built fresh on each tap, so it reflects that moment's reason and retry offer and raises
        /// events with that attachment.
        /// </summary>
        MenuFlyout FailureMenu(DraftAttachment a)
        {
            var menu = new MenuFlyout();
            // The reason is a disabled item, so it reads as a heading rather than a command.
            menu.Items.Add(new MenuFlyoutItem { Text = a.Failure?.Reason ?? "Couldn’t upload", IsEnabled = false });
            menu.Items.Add(new MenuFlyoutSeparator());
            if (a.OffersRetry)
            {
                var retry = new MenuFlyoutItem { Text = "Try Again", Icon = new FontIcon { Glyph = "\uE72C" } };
                retry.Click += (_, _) => _tray.RetryRequested?.Invoke(a);
                menu.Items.Add(retry);
            }
            var remove = new MenuFlyoutItem { Text = "Remove", Icon = new FontIcon { Glyph = "\uE74D" } };
            remove.Click += (_, _) => _tray.RemoveRequested?.Invoke(a);
            menu.Items.Add(remove);
            return menu;
        }

        public void Update(DraftAttachment a, int index)
        {
            // Rebuild the face when the kind changes; update the wording in place otherwise.
            var rebuild = _a is null || _a.Kind != a.Kind;
            // rebuild was computed from the previous attachment before this overwrite; the first
            // Update always builds the face.
            _a = a;
            if (rebuild)
                BuildFace(a);
            else if (_fileDetail is not null)
                _fileDetail.Text = FileDetailText(a);
            // Only a ready image on disk loads a thumbnail, once per path; _thumb keeps its source
            // across face rebuilds.
            if (a.Kind == DraftKind.Image && !a.IsPreparing && _thumbFor != a.LocalFile && File.Exists(a.LocalFile))
            {
                _thumbFor = a.LocalFile;
                _ = LoadThumb(a.LocalFile);
            }
            // A waiting file or photo is dimmed to 0.6; a waiting link stays at full strength.
            _face.Opacity = a.Upload is UploadState.Waiting && !a.IsLink ? 0.6 : 1.0;
            string? status = null;
            switch (a.Upload)
            {
                case UploadState.Uploading u:
                    // Example: Sent 512 of Total 2048 gives 0.25, a ring value of 25 and
                    // "Uploading, 25 percent". A Total of 0 gives 0, and Sent above Total is
                    // clamped to 1.
                    var fraction = u.Total <= 0 ? 0.0 : Math.Clamp((double)u.Sent / u.Total, 0, 1);
                    // The ring is built only on entering the uploading state; later progress just
                    // moves its value.
                    if (_uploadingRing is null)
                    {
                        ClearOverlay();
                        // Alpha 77 of 255 dims the tile behind the ring to about 30% black.
                        _overlay.Background = new SolidColorBrush(Windows.UI.Color.FromArgb(77, 0, 0, 0));
                        _uploadingRing = new ProgressRing
                        {
                            IsActive = true,
                            IsIndeterminate = false,
                            Maximum = 100,
                            Value = fraction * 100,
                            Width = 24,
                            Height = 24,
                            Foreground = new SolidColorBrush(Colors.White),
                        };
                        _overlay.Children.Add(_uploadingRing);
                    }
                    else
                        _uploadingRing.Value = fraction * 100;
                    status = $"Uploading, {(int)(fraction * 100)} percent";
                    break;
                default:
                    // Every other state starts from an empty overlay, so leaving uploading drops
                    // the ring and its dimming.
                    ClearOverlay();
                    switch (a.Upload)
                    {
                        case UploadState.Preparing:
                            _overlay.Children.Add(new ProgressRing { IsActive = true, Width = 20, Height = 20 });
                            status = "Preparing";
                            break;
                        // A waiting link gets no status; states not listed here leave the overlay
                        // empty and the status null.
                        case UploadState.Waiting when !a.IsLink:
                            status = "Waiting for connection";
                            break;
                        case UploadState.Failed:
                            _overlay.Children.Add(new FontIcon
                            {
                                Glyph = "\uEB90",
                                FontSize = 22,
                                Foreground = Res<Microsoft.UI.Xaml.Media.Brush>("SystemFillColorCriticalBrush"),
                                HorizontalAlignment = HorizontalAlignment.Center,
                                VerticalAlignment = VerticalAlignment.Center,
                            });
                            status = "Couldn’t upload";
                            break;
                    }
                    break;
            }
            var kindWord = a.Kind switch
            {
                DraftKind.Image => "Photo, ",
                DraftKind.Link => "Link, ",
                _ => "File, ",
            };
            var name = kindWord + a.Name;
            AutomationProperties.SetName(_body, name);
            AutomationProperties.SetItemStatus(_body, status ?? "");
            // Ids follow the tile's position and are reset on every Show, so after a reorder they
            // name the slot, not the attachment.
            AutomationProperties.SetAutomationId(_body, $"composer.tray.tile.{index}");
            var removeName = a.IsLink ? "Remove link" : "Remove " + a.Name;
            AutomationProperties.SetName(_remove, removeName);
            AutomationProperties.SetAutomationId(_remove, $"composer.tray.remove.{index}");
            ToolTipService.SetToolTip(_remove, removeName);
            // A failed tile's tooltip shows the failure reason in place of the name.
            ToolTipService.SetToolTip(_body, a.Failure?.Reason ?? a.Name);
        }

        public void Dispose() => ClearOverlay();

        void ClearOverlay()
        {
            // Rings are deactivated before removal so their animation stops.
            foreach (var child in _overlay.Children)
            {
                if (child is ProgressRing ring)
                    ring.IsActive = false;
            }
            _overlay.Children.Clear();
            _overlay.Background = null;
            // Nulled so the next uploading state builds a new ring rather than updating one no
            // longer shown.
            _uploadingRing = null;
        }

        static string FileDetailText(DraftAttachment a)
        {
            // Links always read "Link"; files read "Preparing…" until ready, then their detail
            // from name and size.
            if (a.IsLink) return "Link";
            return a.IsPreparing ? "Preparing…" : MediaKinds.Detail(a.Name, a.ByteSize);
        }

        /// <summary>
        /// Started without awaiting, so errors are caught and logged here instead of surfacing
        /// unobserved.
        /// </summary>
        async Task LoadThumb(string path)
        {
            try
            {
                _thumb.Source = await MediaActions.BitmapAsync(path, 128);
            }
            catch (Exception ex)
            {
                AppLog.Error("attachments", ex);
            }
        }

        /// <summary>
        /// Replaces the face's content for the attachment's kind; the overlay grid is kept and
        /// added back on top.
        /// </summary>
        void BuildFace(DraftAttachment a)
        {
            // Detach the thumbnail from its previous frame before reuse.
            ClearOverlay();
            _face.Children.Clear();
            // Cleared so an image face, which has no detail line, is never written to by Update's
            // in-place path.
            _fileDetail = null;
            // An element can have only one parent, so _thumb is taken out of its old Border before
            // a new Border may adopt it.
            if (_thumb.Parent is Border border) border.Child = null;
            if (VisualTreeHelper.GetParent(_thumb) is Border clip) clip.Child = null;
            if (a.Kind == DraftKind.Image)
            {
                // Photos are fixed 64 by 64, with the overlay's corners matched to the frame's
                // radius of 10.
                _face.Width = 64;
                _face.Height = 64;
                _face.Children.Add(new Border
                {
                    CornerRadius = new CornerRadius(10),
                    Child = _thumb,
                    Background = Res<Microsoft.UI.Xaml.Media.Brush>("SubtleFillColorTertiaryBrush"),
                    BorderBrush = Res<Microsoft.UI.Xaml.Media.Brush>("CardStrokeColorDefaultBrush"),
                    BorderThickness = new Thickness(0.5),
                });
                _overlay.CornerRadius = new CornerRadius(10);
            }
            else
            {
                // The file card: a rounded tile with subtle fill and rule, icon left, wording to
                // its right, two lines, ellipsised. A link is the same card with a link mark.
                _face.Width = double.NaN;
                _face.Height = 64;
                var kind = a.IsLink ? MediaKind.Link : MediaKinds.Kind(a.Name);
                // The face's width is automatic, so these bounds set the card's width to between
                // 160 and 240.
                var row = new Grid
                {
                    ColumnSpacing = 10,
                    Padding = new Thickness(12, 12, 14, 12),
                    MinWidth = 160,
                    MaxWidth = 240,
                };
                // The icon column sizes to the icon and the text column takes the rest, which lets
                // the name and detail ellipsise.
                row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                row.Children.Add(new Border
                {
                    Width = 40,
                    Height = 40,
                    CornerRadius = new CornerRadius(10),
                    Background = Res<Microsoft.UI.Xaml.Media.Brush>("SubtleFillColorTertiaryBrush"),
                    VerticalAlignment = VerticalAlignment.Center,
                    Child = new FontIcon { Glyph = a.IsLink ? "\uE71B" : MediaKinds.Glyph(kind), FontSize = 18 },
                });
                var copy = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
                copy.Children.Add(new TextBlock
                {
                    Text = a.Name,
                    FontSize = 14,
                    FontWeight = FontWeights.SemiBold,
                    TextTrimming = TextTrimming.CharacterEllipsis,
                    MaxLines = 1,
                });
                // Kept in a field so Update can change this line without rebuilding the card.
                _fileDetail = new TextBlock
                {
                    Text = FileDetailText(a),
                    FontSize = 12,
                    Foreground = Res<Microsoft.UI.Xaml.Media.Brush>("TextFillColorSecondaryBrush"),
                    TextTrimming = TextTrimming.CharacterEllipsis,
                };
                copy.Children.Add(_fileDetail);
                Grid.SetColumn(copy, 1);
                row.Children.Add(copy);
                _face.Children.Add(new Border
                {
                    CornerRadius = new CornerRadius(14),
                    Child = row,
                    Background = Res<Microsoft.UI.Xaml.Media.Brush>("SolidBackgroundFillColorBaseBrush"),
                    BorderBrush = Res<Microsoft.UI.Xaml.Media.Brush>("CardStrokeColorDefaultBrush"),
                    BorderThickness = new Thickness(0.5),
                });
                _overlay.CornerRadius = new CornerRadius(14);
            }
            // Added last so the overlay draws above the thumbnail or card.
            _face.Children.Add(_overlay);
        }
    }
}
