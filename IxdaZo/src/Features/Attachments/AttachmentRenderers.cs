/*
 * Builds the on-screen elements for a chat message's attachments. Attachment sends image parts to
 * Photos, which lays out one PhotoTile or a canvas of tiles, and sends every other part to a
 * FileRow; Generated handles generated-image parts. Photo tiles and generated images fetch their
 * bytes through Original, which needs a live MediaContext.Current, and share ImageMenu for Save
 * As, Share and Copy. FileRow keeps one CancellationTokenSource that marks a download in flight,
 * so a second activation cancels it. Its static OpenGatewayFileAsync also serves too-large photo
 * tiles and the fallback link of a failed generated image.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using IxdaZo.Services;
using Taltedex.Core.Attachments;
using Taltedex.Core.Model;
using Taltedex.Core.Transcripts;
using Microsoft.UI;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using Microsoft.UI.Xaml.Shapes;
using Windows.System;
using DispatcherQueue = Microsoft.UI.Dispatching.DispatcherQueue;


namespace IxdaZo.Features.Attachments;

/// Renders a message's attachments: photos in a grid, a clickable file row with its own menu, and
/// inline-generated images. A failed photo shows a dashed tile that retries on click, or says "too large"
/// when the photo can't be loaded inline.
internal static class AttachmentRenderers
{
    static T Res<T>(string key) => ThemeBrushes.Res<T>(key);

    /// <summary>
    /// The cast throws InvalidCastException for any part that is not an AttachmentPart. The role
    /// decides alignment and size bounds for the whole set.
    /// </summary>
    public static UIElement Attachment(ChatPart part, ChatMessage message)
    {
        var a = ((AttachmentPart)part).Attachment;
        var mine = message.Role == Role.User;
        if (a.IsImage)
        {
            // Consecutive photos share one grid, attributed once: only the first part of the run renders the set.
            var photos = message.Attachments.Where(x => x.IsImage).ToList();
            // Compares by reference against the first image AttachmentPart in message.Parts. With
            // three image parts, the first returns a grid of all three and the other two return
            // collapsed Borders. The grid's photos come from message.Attachments, not from Parts.
            if (!ReferenceEquals(message.Parts.OfType<AttachmentPart>().First(p => p.Attachment.IsImage), part))
                return new Border { Visibility = Visibility.Collapsed };
            return Photos(photos, mine, message.Id);
        }
        return new FileRow(a, mine).Root;
    }

    /// A single photo at its own aspect, or several laid out on a canvas with a "+n" badge on the last tile.
    static FrameworkElement Photos(IReadOnlyList<MessageAttachment> photos, bool mine, string messageId)
    {
        // One viewer list is shared by every tile, so the viewer can page across the whole set.
        // Each entry fetches its bytes lazily through Original only when the viewer asks.
        var viewer = photos.Select(p => new ViewerItem(p.Name, () => Original(p))).ToList();
        if (photos.Count == 1)
        {
            // A single photo is fitted within a bound of 320 for the user's own messages and 280
            // for others, from its pixel size.
            var (w, h) = MediaLayout.Single(mine ? 320 : 280, photos[0].PixelWidth, photos[0].PixelHeight);
            var single = new PhotoTile(photos[0], w, h, mine, viewer, 0, 0);
            single.Root.Margin = new Thickness(0, 0, 0, 6);
            single.Root.HorizontalAlignment = mine ? HorizontalAlignment.Right : HorizontalAlignment.Left;
            return single.Root;
        }
        // The frame count drives the loop below, and photos[i] is read by frame index. The `more`
        // value goes only to the last tile, which shows a "+n" badge when it is positive.
        var (frames, more) = MediaLayout.Grid(mine ? 320 : 400, photos.Count);
        // The canvas is the bounding box of all frames. Frames at (0,0,200×200) and
        // (204,0,116×200) give a width of 320 and a height of 200.
        var canvas = new Canvas
        {
            Width = frames.Max(f => f.X + f.Width), Height = frames.Max(f => f.Y + f.Height),
            Margin = new Thickness(0, 0, 0, 6),
            HorizontalAlignment = mine ? HorizontalAlignment.Right : HorizontalAlignment.Left
        };
        AutomationProperties.SetName(canvas, $"{photos.Count} photos");
        for (var i = 0; i < frames.Count; i++)
        {
            var frame = frames[i];
            var tile = new PhotoTile(photos[i], frame.Width, frame.Height, mine, viewer, i, i == frames.Count - 1 ? more : 0);
            Canvas.SetLeft(tile.Root, frame.X);
            Canvas.SetTop(tile.Root, frame.Y);
            canvas.Children.Add(tile.Root);
        }
        return canvas;
    }

    /// Still bytes for the viewer's pager: the upload's own file for a queued part, the original for
    /// a sent one. Fails outside a live media context.
    static Task<string?> Original(MessageAttachment a)
    {
        // With no context, this returns a faulted task instead of throwing. Callers therefore meet
        // the Unavailable error at their await, inside the same catch blocks as any load failure.
        var m = MediaContext.Current;
        return m is null
            ? Task.FromException<string?>(new MediaLoadException(MediaLoadException.Kinds.Unavailable))
            : m.Center.Media.ImageAsync(a, m.Profile, m.SessionId);
    }

    /// Standard image menu: Save As / Share / Copy Image, each fetching the original when clicked.
    static MenuFlyout ImageMenu(Func<Task<string?>> original, string name, XamlRoot? root)
    {
        var menu = new MenuFlyout();
        // Builds one menu item whose click runs the action on a freshly fetched original.
        void Item(string text, string glyph, string failure, Func<string, Task> act)
        {
            var item = new MenuFlyoutItem { Text = text, Icon = new FontIcon { Glyph = glyph } };
            // Run passes itself as the retry callback to FailureAsync, so each retry repeats the
            // fetch and the action with the same failure title. MediaLoadException shows its
            // FileMessage and is not logged. Any other exception is logged and shows its Message.
            async Task Run(string failure, Func<string, Task> act)
            {
                try { await act(await original()); }
                catch (MediaLoadException ex) { await MediaActions.FailureAsync(root, failure, ex.FileMessage, () => Run(failure, act)); }
                catch (Exception ex) { AppLog.Error("attachments", ex); await MediaActions.FailureAsync(root, failure, ex.Message, () => Run(failure, act)); }
            }
            // The handler discards the task. Failures are handled inside Run, not by the click
            // event.
            item.Click += (_, _) => _ = Run(failure, act);
            menu.Items.Add(item);
        }
        Item("Save As…", "\uE74E", "Couldn’t Save", p => MediaActions.SaveAsAsync(p, name));
        Item("Share…", "\uE72D", "Couldn’t Share", p => MediaActions.ShareAsync(p, name));
        Item("Copy Image", "\uE8C8", "Couldn’t Copy", p => MediaActions.CopyImageAsync(p, name));
        return menu;
    }

    // ---- Inline-generated images --------------------------------------------

    /// Inline-generated image: a placeholder while the renderer has no file yet, otherwise the image loaded
    /// in place, with a link to open it if loading fails.
    public static UIElement Generated(ChatPart part, ChatMessage message)
    {
        var info = ((GeneratedImagePart)part).Image;
        // The frame is sized from the image info with 320 as the bound, and it keeps that size
        // while the image is pending.
        var (w, h) = info.Frame(320);
        var root = new Grid
        {
            Width = w, Height = h, CornerRadius = new CornerRadius(18),
            Margin = new Thickness(0, 2, 0, 8), HorizontalAlignment = HorizontalAlignment.Left,
            Background = Res<Brush>("SubtleFillColorTertiaryBrush")
        };
        // With no source yet, the tile shows only a placeholder icon: no load starts, and it has
        // no tap handler or menu.
        if (info.Source is not { } src)
        {
            root.Children.Add(new FontIcon
            {
                Glyph = "\uEB9F", FontSize = 28,
                Foreground = Res<Brush>("TextFillColorTertiaryBrush")
            });
            AutomationProperties.SetName(root, "Rendering image");
            return root;
        }
        // Only an absolute https URI becomes a Remote source. Anything else, such as a relative
        // path or an http URI, is treated as a gateway path, and only then are the pixel
        // dimensions passed along.
        var attachment = Uri.TryCreate(src, UriKind.Absolute, out var url) && url.Scheme == Uri.UriSchemeHttps
            ? new MessageAttachment(AttachmentKind.Image, new AttachmentSource.Remote(url), info.Name)
            : new MessageAttachment(AttachmentKind.Image, new AttachmentSource.Gateway(src), info.Name,
                info.PixelWidth, info.PixelHeight);
        // The image starts transparent so the frame's background shows until the bitmap is ready.
        var image = new Image { Stretch = Stretch.UniformToFill, Opacity = 0 };
        root.Children.Add(image);
        AutomationProperties.SetName(root, "Image, " + info.Name);
        root.IsTabStop = true;
        var viewer = new List<ViewerItem> { new(info.Name, () => Original(attachment)) };
        root.Tapped += (_, e) => { e.Handled = true; MediaViewerWindow.Show(viewer, 0); };
        // The menu is attached on Loaded because it needs root.XamlRoot, which is only set once
        // the element is in a live tree.
        root.Loaded += (_, _) => root.ContextFlyout = ImageMenu(() => Original(attachment), info.Name, root.XamlRoot);
        // Loading runs without being awaited. All its failures are caught inside and turned into
        // the link fallback.
        _ = LoadGeneratedAsync(root, image, attachment, info, w);
        return root;

        static async Task LoadGeneratedAsync(Grid root, Image image, MessageAttachment a, GeneratedImageInfo info, double w)
        {
            try
            {
                // Decodes at twice the display width, rounded up: a frame 320 wide decodes at 640
                // pixels.
                image.Source = await MediaActions.BitmapAsync(await Original(a), (int)Math.Ceiling(w * 2));
                image.Opacity = 1;
            }
            catch (Exception ex)
            {
                // A MediaLoadException is an expected load failure and is only shown. Other
                // exceptions are also logged.
                if (ex is not MediaLoadException) AppLog.Error("attachments", ex);
                // On failure a link that opens the image replaces the rounded frame entirely.
                root.Children.Clear();
                // NaN clears the fixed size so the grid shrinks to fit the link instead of keeping
                // the empty frame.
                root.Width = double.NaN;
                root.Height = double.NaN;
                root.Background = null;
                var link = new HyperlinkButton { Content = "Open image: " + info.Name };
                link.Click += async (_, _) =>
                {
                    // A remote image opens in the shell. A gateway image goes through
                    // OpenGatewayFileAsync with no progress callback, so the default openIt opens
                    // it after download.
                    if (a.Source is AttachmentSource.Remote remote) await Launcher.LaunchUriAsync(remote.Url);
                    else await FileRow.OpenGatewayFileAsync(a, root.XamlRoot, null);
                };
                root.Children.Add(link);
            }
        }
    }

    // ---- Photo tiles ---------------------------------------------------------

    /// One photo tile: its image menu is attached once loaded. A too-large photo opens through the gateway
    /// file route on click; any other failure shows a dashed tile that retries on click.
    sealed class PhotoTile
    {
        /// <summary>
        /// Root is the only element callers place. The image, the overlay for spinner or failure,
        /// and the optional badge stack inside it in that order.
        /// </summary>
        public readonly Grid Root;
        readonly Image _image = new() { Stretch = Stretch.UniformToFill, VerticalAlignment = VerticalAlignment.Top };
        readonly Grid _overlay = new();
        readonly MessageAttachment _a;
        readonly double _w, _h;
        readonly bool _mine;
        readonly IReadOnlyList<ViewerItem> _viewer;
        readonly int _index;
        /// <summary>
        /// _failed makes a click retry the load, and _tooLarge makes a click open the file instead.
        /// _watching stops the upload overlay from being added twice while the tile stays loaded.
        /// </summary>
        bool _failed, _tooLarge, _watching;

        /// <summary>
        /// index is this photo's position in the shared viewer list. more is the badge count, and 0
        /// means no badge.
        /// </summary>
        public PhotoTile(MessageAttachment a, double w, double h, bool mine, IReadOnlyList<ViewerItem> viewer, int index, int more)
        {
            _a = a; _w = w; _h = h; _mine = mine; _viewer = viewer; _index = index;
            Root = new Grid
            {
                Width = w, Height = h, CornerRadius = new CornerRadius(12),
                Background = Res<Brush>("SubtleFillColorTertiaryBrush")
            };
            Root.Children.Add(_image);
            Root.Children.Add(_overlay);
            if (more > 0)
            {
                var badge = new Grid { Background = new SolidColorBrush(Windows.UI.Color.FromArgb(115, 0, 0, 0)) }; // fixed #73000000
                badge.Children.Add(new TextBlock
                {
                    Text = "+" + more, FontSize = 24, FontWeight = FontWeights.Medium,
                    Foreground = new SolidColorBrush(Colors.White),
                    HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center
                });
                Root.Children.Add(badge);
            }
            Root.BorderBrush = Res<Brush>("CardStrokeColorDefaultBrush");
            Root.BorderThickness = new Thickness(0.5);
            // A photo named exactly "Photo" is announced once instead of as "Photo, Photo".
            AutomationProperties.SetName(Root, a.Name == "Photo" ? "Photo" : "Photo, " + a.Name);
            AutomationProperties.SetHelpText(Root, more > 0 ? $"Opens this photo and {more} more" : "Opens the photo");
            Root.IsTabStop = true;
            Root.Tapped += (_, e) => { e.Handled = true; Activate(); };
            Root.KeyDown += (_, e) =>
            {
                if (e.Key == VirtualKey.Enter || e.Key == VirtualKey.Space) { e.Handled = true; Activate(); }
            };
            // Loaded can fire again when the tile re-enters the tree. The menu is rebuilt each
            // time, and WatchUpload relies on Unloaded having reset _watching.
            Root.Loaded += (_, _) =>
            {
                Root.ContextFlyout = AttachmentRenderers.ImageMenu(() => AttachmentRenderers.Original(a), a.Name, Root.XamlRoot);
                WatchUpload();
            };
            // Loading starts in the constructor, before the tile is in the tree, and is not
            // awaited.
            _ = LoadAsync();
        }

        /// Shows upload progress over the tile while one of the user's own local parts is still uploading.
        void WatchUpload()
        {
            if (_watching) return;
            // Upload progress applies only to a Local source, with a live context, on the user's
            // own message. Any other tile returns without adding an overlay.
            if (_a.Source is not AttachmentSource.Local local) return;
            var m = MediaContext.Current;
            if (m is null || !_mine) return;
            _watching = true;
            var ring = new ProgressRing { IsIndeterminate = false, Maximum = 100, Width = 24, Height = 24,
                Foreground = new SolidColorBrush(Colors.White) };
            var scrim = new Grid
            {
                Background = new SolidColorBrush(Windows.UI.Color.FromArgb(77, 0, 0, 0)), // fixed #4D000000
                Visibility = Visibility.Collapsed
            };
            scrim.Children.Add(ring);
            Root.Children.Add(scrim);
            void Signal()
            {
                // Signal reads the draft item's current upload state each time. Any state other
                // than Uploading, including a missing item, hides the scrim and clears the item
                // status.
                if (m.Center.Item(local.DraftId)?.Upload is UploadState.Uploading up)
                {
                    // Sent 512 of Total 2048 gives a ring value of 25.
                    ring.Value = up.Total > 0 ? 100.0 * up.Sent / up.Total : 0; // 0 until a size is known
                    ring.IsActive = true;
                    scrim.Visibility = Visibility.Visible;
                    AutomationProperties.SetItemStatus(Root, $"Uploading, {(int)ring.Value} percent");
                }
                else
                {
                    scrim.Visibility = Visibility.Collapsed;
                    AutomationProperties.SetItemStatus(Root, "");
                }
            }
            // Changes for other items are ignored. Matching ones are queued onto Root's dispatcher
            // before Signal touches the UI.
            void OnChanged(string id) { if (id == local.DraftId) Root.DispatcherQueue.TryEnqueue(Signal); }
            m.Center.ItemChanged += OnChanged;
            // On unload, the handler unsubscribes, resets the guard, removes the scrim and removes
            // itself, so the next Loaded starts with a fresh overlay and subscription.
            void OnUnloaded(object sender, RoutedEventArgs e) { m.Center.ItemChanged -= OnChanged; _watching = false; Root.Children.Remove(scrim); Root.Unloaded -= OnUnloaded; }
            Root.Unloaded += OnUnloaded;
            // The first Signal shows the state as it is now, without waiting for a change event.
            Signal();
        }

        void Activate()
        {
            // The too-large check comes first, so a too-large tile opens the file through the
            // gateway route and never retries the inline load.
            if (_tooLarge)
            {
                _ = FileRow.OpenGatewayFileAsync(_a, Root.XamlRoot, null);
                return;
            }
            if (_failed) { _ = LoadAsync(); return; }
            // A loaded tile, or one still loading, opens the shared viewer at its own index.
            MediaViewerWindow.Show(_viewer, _index);
        }

        async Task LoadAsync()
        {
            // A retry clears the previous failure state and overlay before fetching again.
            _failed = false;
            _overlay.Children.Clear();
            // A spinner only once loading takes longer than 600 ms.
            var load = Original(_a);
            var slow = Task.Delay(600);
            // If the delay wins but the load has finished by then, no spinner is added.
            if (await Task.WhenAny(load, slow) == slow && !load.IsCompleted)
                _overlay.Children.Add(new ProgressRing { IsActive = true, Width = 16, Height = 16 });
            try
            {
                var path = await load;
                // Decodes at twice the tile width, rounded up: a 150.5-wide tile decodes at 301
                // pixels.
                _image.Source = await MediaActions.BitmapAsync(path, (int)Math.Ceiling(_w * 2d));
                // Clearing the overlay removes the spinner, if one was shown.
                _overlay.Children.Clear();
            }
            catch (MediaLoadException ex) when (ex.Kind == MediaLoadException.Kinds.TooLarge)
            {
                _tooLarge = true;
                Failure("Photo too large to load", "Click to open");
                AutomationProperties.SetName(Root, "Photo too large to load. Click to open.");
            }
            catch (Exception ex)
            {
                // Only exceptions that are not MediaLoadException are logged. Every non-TooLarge
                // failure makes the next click retry.
                if (ex is not MediaLoadException) AppLog.Error("attachments", ex);
                _failed = true;
                Failure("Couldn’t load photo", "Click to try again");
                AutomationProperties.SetName(Root, $"Couldn’t load {_a.Name}. Click to try again.");
            }
        }

        /// <summary>
        /// Replaces the overlay with a dashed rounded outline, 4 units on and 3 off, plus a centred
        /// icon.
        /// </summary>
        void Failure(string title, string action)
        {
            _overlay.Children.Clear();
            _overlay.Children.Add(new Rectangle
            {
                Stroke = Res<Brush>("CardStrokeColorDefaultBrush"), StrokeThickness = 1,
                StrokeDashArray = new DoubleCollection { 4, 3 }, RadiusX = 12, RadiusY = 12
            });
            var stack = new StackPanel
            {
                HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center,
                Spacing = 4
            };
            stack.Children.Add(new FontIcon { Glyph = "\uE72C", FontSize = 22 });
            // Tiles shorter than 120 show the icon alone. Taller ones add the title, the action
            // hint and the trimmed file name.
            if (_h >= 120)
            {
                stack.Children.Add(new TextBlock
                {
                    Text = title, FontSize = 14, FontWeight = FontWeights.Medium,
                    HorizontalAlignment = HorizontalAlignment.Center
                });
                stack.Children.Add(new TextBlock
                {
                    Text = action, FontSize = 13,
                    Foreground = Res<Brush>("AccentTextFillColorPrimaryBrush"),
                    HorizontalAlignment = HorizontalAlignment.Center
                });
                stack.Children.Add(new TextBlock
                {
                    Text = _a.Name, FontSize = 12, Foreground = Res<Brush>("TextFillColorTertiaryBrush"),
                    MaxWidth = _w - 16, TextTrimming = TextTrimming.CharacterEllipsis,
                    HorizontalAlignment = HorizontalAlignment.Center
                });
            }
            _overlay.Children.Add(stack);
        }
    }

    // ---- File rows -----------------------------------------------------------

    /// One file under a message: an icon tile, the file name over its detail line, and its own menu
    /// (Open / Share / Copy). A local copy opens directly; otherwise the gateway copy downloads with
    /// percent and a second click cancels, then that copy opens.
    internal sealed class FileRow
    {
        public readonly Grid Root = new()
        {
            ColumnSpacing = 10, Padding = new Thickness(12),
            Margin = new Thickness(0, 0, 0, 4), CornerRadius = new CornerRadius(10)
        };
        readonly MessageAttachment _a;
        readonly TextBlock _detail;
        /// <summary>
        /// Non-null only while a download is in flight. ActivateAsync reads it to turn a second
        /// click into a cancel.
        /// </summary>
        CancellationTokenSource? _download;

        public FileRow(MessageAttachment a, bool mine)
        {
            _a = a;
            Root.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            Root.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            // The user's own rows use translucent white over the bubble. Others use the theme's
            // secondary subtle fill.
            Root.Background = mine
                ? new SolidColorBrush(Windows.UI.Color.FromArgb(30, 255, 255, 255)) // bubble on-accent at 0.12
                : Res<Brush>("SubtleFillColorSecondaryBrush");

            var accentBrush = Res<Brush>("AccentFillColorDefaultBrush");
            var iconTile = new Border
            {
                Width = 40, Height = 40, CornerRadius = new CornerRadius(20),
                VerticalAlignment = VerticalAlignment.Center,
                // Theme accent at 15% for others; translucent white for mine.
                Background = mine ? new SolidColorBrush(Windows.UI.Color.FromArgb(56, 255, 255, 255))
                          : new SolidColorBrush(Accent(0.15))
            };
            // Links get a fixed glyph. Every other kind takes its glyph from MediaKinds by media
            // kind.
            iconTile.Child = new FontIcon
            {
                Glyph = a.Kind == AttachmentKind.Link ? "\uE71B" : MediaKinds.Glyph(a.MediaKind),
                FontSize = 17,
                Foreground = mine ? new SolidColorBrush(Colors.White) : accentBrush
            };
            Root.Children.Add(iconTile);

            var textStack = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
            // onAccent is set only for the user's own rows. Otherwise the name falls back to the
            // primary text brush.
            var onAccent = mine ? Res<Brush>("TextOnAccentFillColorPrimaryBrush") : null;
            textStack.Children.Add(new TextBlock
            {
                Text = a.Name, FontSize = 14, FontWeight = FontWeights.SemiBold,
                MaxLines = 2, TextWrapping = TextWrapping.Wrap, TextTrimming = TextTrimming.CharacterEllipsis,
                Foreground = onAccent ?? Res<Brush>("TextFillColorPrimaryBrush")
            });
            _detail = new TextBlock
            {
                Text = Detail(), FontSize = 12,
                Foreground = mine ? Res<Brush>("TextOnAccentFillColorSecondaryBrush") : Res<Brush>("TextFillColorSecondaryBrush")
            };
            textStack.Children.Add(_detail);
            Grid.SetColumn(textStack, 1);
            Root.Children.Add(textStack);

            var kind = a.Kind is AttachmentKind.Folder ? "Folder" : a.Kind is AttachmentKind.Link ? "Link" : "File";
            // Links are announced by their gateway path when present, else by name. Other kinds
            // announce kind, name and detail.
            AutomationProperties.SetName(Root, a.Kind is AttachmentKind.Link
                ? "Link, " + (a.GatewayPath ?? a.Name)
                : $"{kind}, {a.Name}, {Detail()}");
            // Folders get no tab stop or tap and key handlers, so they cannot be activated. They
            // still get the menu, which for them holds only the copy item.
            if (a.Kind is not AttachmentKind.Folder)
            {
                AutomationProperties.SetHelpText(Root, a.Kind is AttachmentKind.Link ? "Opens the page" : "Opens the file");
                Root.IsTabStop = true;
                Root.Tapped += (_, e) => { e.Handled = true; _ = ActivateAsync(); };
                Root.KeyDown += (_, e) =>
                {
                    if (e.Key == VirtualKey.Enter || e.Key == VirtualKey.Space) { e.Handled = true; _ = ActivateAsync(); }
                };
            }
            Root.ContextFlyout = Menu();
        }

        /// System accent (with a literal fallback) at the given opacity.
        static Windows.UI.Color Accent(double alpha)
        {
            // Falls back to a fixed color when the resource is missing or is not a Color.
            var c = Microsoft.UI.Xaml.Application.Current.Resources.TryGetValue("SystemAccentColor", out var v) && v is Windows.UI.Color col
                ? col : Windows.UI.Color.FromArgb(255, 0, 120, 212);
            // The alpha is truncated: 0.15 × 255 = 38.25 becomes 38.
            return Windows.UI.Color.FromArgb((byte)(alpha * 255), c.R, c.G, c.B);
        }

        string Detail() => _a.Kind is AttachmentKind.Link ? "Link" : _a.Detail;

        MenuFlyout Menu()
        {
            var menu = new MenuFlyout();
            // Open and Share are offered only for Image and File kinds. Every other kind gets only
            // the copy item.
            if (_a.Kind is AttachmentKind.Image or AttachmentKind.File)
            {
                var open = new MenuFlyoutItem { Text = "Open", Icon = new FontIcon { Glyph = "\uE8E5" } };
                open.Click += (_, _) => _ = ActivateAsync();
                menu.Items.Add(open);
                var share = new MenuFlyoutItem { Text = "Share…", Icon = new FontIcon { Glyph = "\uE72D" } };
                share.Click += (_, _) => _ = ShareAsync();
                menu.Items.Add(share);
            }
            var copy = new MenuFlyoutItem { Text = _a.Kind is AttachmentKind.Link ? "Copy Link" : "Copy Path", Icon = new FontIcon { Glyph = "\uE8C8" } };
            // Copies the gateway path when there is one, else the name.
            copy.Click += (_, _) => MediaActions.CopyText(_a.GatewayPath ?? _a.Name);
            menu.Items.Add(copy);
            return menu;
        }

        async Task ShareAsync()
        {
            try
            {
                // An existing local file is shared as is. Otherwise the gateway copy is downloaded
                // without opening it.
                var path = _a.Source is AttachmentSource.Local l && File.Exists(l.LocalPath)
                    ? l.LocalPath
                    : await DownloadAsync(false);
                // A null path means the download was cancelled or failed, and the failure was
                // already shown, so nothing is shared. Other exceptions are only logged.
                if (path is not null) await MediaActions.ShareAsync(path, _a.Name);
            }
            catch (Exception ex) { AppLog.Error("attachments", ex); }
        }

        async Task ActivateAsync()
        {
            // A link hands the URL to the shell.
            if (_a.Kind is AttachmentKind.Link)
            {
                var text = _a.GatewayPath ?? _a.Name;
                if (Uri.TryCreate(text.Contains("://") ? text : "https://" + text, UriKind.Absolute, out var url))
                    await Launcher.LaunchUriAsync(url);
                return;
            }
            // This check comes after the link branch and before the local-file check. So while a
            // download runs, any activation cancels it, even if a local copy has appeared.
            if (_download is not null) // second click cancels
            {
                _download.Cancel();
                return;
            }
            // A local copy opens with no network.
            if (_a.Source is AttachmentSource.Local l && File.Exists(l.LocalPath))
                await MediaActions.OpenAsync(l.LocalPath, _a.Name);
            else if (await DownloadAsync(true) is { } path)
                await MediaActions.OpenAsync(PageEncoding.DrawableFile(path), _a.Name);
        }

        /// <summary>
        /// The opening flag is passed through to OpenGatewayFileAsync. openIt is false, so the
        /// caller decides whether to open the returned file.
        /// </summary>
        async Task<string?> DownloadAsync(bool opening = false)
        {
            // This is set before the first await and cleared in finally, so it is non-null only
            // while a download is in flight. A download started while another runs (Share during
            // Open) shares its token, and only the first one clears it and the detail line.
            var first = _download is null;
            _download ??= new CancellationTokenSource();
            var ui = Root.DispatcherQueue;
            try
            {
                return await OpenGatewayFileAsync(_a, Root.XamlRoot,
                    (got, total) => ui.TryEnqueue(() =>
                    {
                        // Progress is shown only once a total is known: 3 of 4 bytes gives
                        // "Downloading… 75 %". Updates are queued onto the row's dispatcher.
                        if (total > 0) _detail.Text = $"Downloading… {(int)(100.0 * got / total)} %";
                    }),
                    _download.Token, openIt: false,
                    opening: opening);
            }
            catch (OperationCanceledException)
            {
                // On cancel, "Cancelled" stays for 1.5 s, and only then does finally restore the
                // detail line and clear the token.
                _detail.Text = "Cancelled";
                await Task.Delay(1500);
                return null;
            }
            finally
            {
                if (first)
                {
                    _download = null;
                    _detail.Text = Detail();
                }
            }
        }

        /// Streams the gateway copy of a file to the cache and, when asked, opens it. Shows an alert and
        /// returns null when the gateway can't be reached or the file can't be loaded.
        public static async Task<string?> OpenGatewayFileAsync(
            MessageAttachment a, XamlRoot? root, Action<long, long>? progress, CancellationToken ct = default,
            bool openIt = true, bool? opening = null)
        {
            // Shared by file rows, too-large photo tiles and the generated-image fallback. Any
            // missing context or gateway path ends in an alert and null.
            var m = MediaContext.Current;
            if (m is null || a.GatewayPath is not { } gw)
            {
                await MediaActions.AlertAsync(root, "Couldn't Open File", "Couldn’t reach your gateway. Try again.");
                return null;
            }
            try
            {
                var file = await m.Center.Media.GatewayFileAsync(gw, a.Name, m.Profile, m.SessionId, progress, ct,
                    PageCards.ReadsFresh(a.Name, opening ?? openIt), true);
                // The file is opened only when openIt is set. Either way the cached path is
                // returned.
                if (openIt) await MediaActions.OpenAsync(PageEncoding.DrawableFile(file), a.Name);
                return file;
            }
            catch (MediaLoadException ex)
            {
                // Only MediaLoadException becomes an alert. Cancellation and other exceptions
                // reach the caller; DownloadAsync catches the cancellation.
                await MediaActions.AlertAsync(root, "Couldn't Open File", ex.FileMessage);
                return null;
            }
        }
    }
}
