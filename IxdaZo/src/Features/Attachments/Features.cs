/*
 * Sets up the attachments feature and its composer tray. Register points the attachment services
 * at folders under the app root, installs a settings store and a photo normalizer, hooks every
 * chat opening, and maps the two attachment part types to their renderers. The private store keeps
 * a single optional integer limit in a small JSON file. AttachmentTray matches one reusable Tile
 * to each draft id on every Show call and reorders the row to fit the list, while tiles raise the
 * tray's events back to its owner. MediaContext holds a static current pairing of an attachment
 * center with a chat session.
 */
using Taltedex.Core.Attachments;
using IxdaZo.Services;
using IxdaZo.Shell;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using System.Text.Json.Nodes;

namespace IxdaZo.Features.Attachments;

// The host's one Attachments setup (§3): Windows normalizer in, per-type
// renderers on ChatExtensions, the account-bound center per client, and the
// one admin knob persisted in settings-attachments.json.
public static class AttachmentsFeature
{
    /// <summary>
    /// Per-client centers are rooted here through CenterFor; inline media goes to a separate folder
    /// set in Register.
    /// </summary>
    public static string Root => Path.Combine(AppPaths.Root, "attachments");

    public static void Register()
    {
        InlineMediaStore.Root = Path.Combine(AppPaths.Root, "media-inline");
        AttachmentLimit.Store = new SettingsFileStore();
        AttachmentCenter.Normalizer = new WindowsPhotoNormalizer();

        // Each chat that opens passes its context to ChatAttachments.Attach.
        ChatExtensions.OnOpen.Add(ctx => ChatAttachments.Attach(ctx));

        ChatExtensions.PartRenderers[typeof(Taltedex.Core.Model.AttachmentPart)] = AttachmentRenderers.Attachment;
        ChatExtensions.PartRenderers[typeof(Taltedex.Core.Model.GeneratedImagePart)] = AttachmentRenderers.Generated;
    }

    /// <summary>
    /// Every center shares the same Root and is keyed by the client passed in.
    /// </summary>
    public static AttachmentCenter CenterFor(Taltedex.Core.TaltedexClient client) => AttachmentCenter.For(client, Root);

    // Sign-out: the signed-out account's library and inline serves go with its
    // token (§3, §12).
    public static void SignedOut(string? accountId)
    {
        // The center handles the account first, then the inline store is purged as a whole,
        // whichever account signed out.
        AttachmentCenter.SignedOut(accountId);
        InlineMediaStore.Purge();
    }

    // The complete settings surface of the feature (§6): one stored integer.
    private sealed class SettingsFileStore : AttachmentLimit.IStore
    {
        private static string FilePath => Path.Combine(AppPaths.Root, "settings-attachments.json");

        /// <summary>
        /// Returns null when the file is missing or an IOException occurs; exceptions of any other
        /// type from reading or parsing reach the caller.
        /// </summary>
        public int? Read()
        {
            try
            {
                if (!File.Exists(FilePath)) return null;
                var root = Taltedex.Core.J.Parse(File.ReadAllText(FilePath));
                return (int?)Taltedex.Core.J.Int(root, "hqn.attachmentLimitMb");
            }
            catch (IOException) { return null; }
        }

        /// <summary>
        /// Replaces the whole file with a fresh object, so a null value writes an empty object and
        /// drops any stored limit; IO failures are logged instead of thrown.
        /// </summary>
        public void Write(int? value)
        {
            try
            {
                // File.WriteAllText does not create missing folders, so the app root is ensured
                // first.
                Directory.CreateDirectory(AppPaths.Root);
                var root = new JsonObject();
                if (value is { } v) root["hqn.attachmentLimitMb"] = v;
                File.WriteAllText(FilePath, root.ToJsonString());
            }
            catch (IOException e)
            {
                AppLog.Error("attachments", e);
            }
        }
    }
}

// The one composer tray: tiles with a remove dot.
internal sealed class AttachmentTray
{
    /// <summary>
    /// Tiles raise these events, but the tray never changes its own list: the owner must call Show
    /// again with the updated items to see a change.
    /// </summary>
    public event Action<DraftAttachment>? RemoveRequested;
    public event Action<DraftAttachment>? RetryRequested;
    public event Action<DraftAttachment>? OpenRequested;

    public ScrollViewer View { get; } = new()
    {
        HorizontalScrollBarVisibility = ScrollBarVisibility.Auto,
        HorizontalScrollMode = ScrollMode.Enabled,
        VerticalScrollBarVisibility = ScrollBarVisibility.Disabled,
        VerticalScrollMode = ScrollMode.Disabled,
    };

    private readonly StackPanel _row = new()
    {
        Orientation = Orientation.Horizontal, Spacing = 8,
        Padding = new Microsoft.UI.Xaml.Thickness(6, 8, 6, 2),
    };
    /// <summary>
    /// Keyed by DraftAttachment.Id, so the same Tile, with its built face and loaded thumbnail, is
    /// kept across Show calls while the id stays in the list.
    /// </summary>
    private readonly Dictionary<string, Tile> _tiles = [];

    public AttachmentTray()
    {
        View.Content = _row;
        View.Visibility = Microsoft.UI.Xaml.Visibility.Collapsed;
        AutomationProperties.SetName(View, "Attachments");
    }

    /// <summary>
    /// Removes tiles whose ids are gone, then moves each remaining tile to its list index. Example:
    /// with A, B, C shown, Show([C, A]) drops B, leaving A, C; C is found at 1, taken out and put
    /// at 0, giving C, A; A is then already at 1.
    /// </summary>
    public void Show(IReadOnlyList<DraftAttachment> items)
    {
        var ids = items.Select(a => a.Id).ToHashSet();
        foreach (var stale in _tiles.Keys.Where(id => !ids.Contains(id)).ToList())
        {
            _row.Children.Remove(_tiles[stale].Root);
            _tiles.Remove(stale);
        }
        for (var index = 0; index < items.Count; index++)
        {
            var a = items[index];
            if (!_tiles.TryGetValue(a.Id, out var tile))
            {
                tile = new Tile(this);
                _tiles[a.Id] = tile;
            }
            tile.Update(a, index);
            var at = _row.Children.IndexOf(tile.Root);
            if (at != index)
            {
                if (at >= 0) _row.Children.RemoveAt(at);
                // Math.Min keeps the insert in range when the same id appears twice: for [A, A],
                // the second pass removes A from 0, leaving an empty row, and inserts it at 0
                // rather than 1, so that tile shows once.
                _row.Children.Insert(Math.Min(index, _row.Children.Count), tile.Root);
            }
        }
        // An empty list hides the whole tray.
        View.Visibility = items.Count > 0 ? Microsoft.UI.Xaml.Visibility.Visible : Microsoft.UI.Xaml.Visibility.Collapsed;
    }

    private static T Res<T>(string key) => ThemeBrushes.Res<T>(key);

    // One tile. The remove dot is a sibling of the body button, not inside
    // it, so its click can never also fire the body's action. The tooltip
    // carries the full filename, since the tiles truncate it.
    private sealed class Tile
    {
        public readonly Grid Root;
        private readonly AttachmentTray _tray;
        private readonly Button _body;
        private readonly Button _remove;
        private readonly Grid _face;
        private readonly Grid _overlay;
        private readonly Image _thumb;
        private DraftAttachment? _a;
        /// <summary>
        /// Path of the last thumbnail load started, so later updates for the same file don't reload
        /// it.
        /// </summary>
        private string? _thumbFor;

        public Tile(AttachmentTray tray)
        {
            _tray = tray;
            Root = new Grid { Height = 72, VerticalAlignment = VerticalAlignment.Top };
            _body = new Button
            {
                Padding = new Microsoft.UI.Xaml.Thickness(0),
                BorderThickness = new Microsoft.UI.Xaml.Thickness(0),
                Margin = new Microsoft.UI.Xaml.Thickness(0, 8, 8, 0),
                Background = new Microsoft.UI.Xaml.Media.SolidColorBrush(Microsoft.UI.Colors.Transparent),
            };
            // A failed draft opens its failure menu, a draft still preparing ignores the click,
            // and any other draft is handed to OpenRequested.
            _body.Click += (_, _) =>
            {
                if (_a is not { } a) return;
                if (a.Failure is not null) FailureMenu(a).ShowAt(_body);
                else if (!a.IsPreparing) _tray.OpenRequested?.Invoke(a);
            };
            _remove = new Button
            {
                Width = 22, Height = 22, Padding = new Microsoft.UI.Xaml.Thickness(0),
                CornerRadius = new Microsoft.UI.Xaml.CornerRadius(11),
                Content = new FontIcon { Glyph = "\uE711", FontSize = 9 },
                HorizontalAlignment = HorizontalAlignment.Right,
                VerticalAlignment = VerticalAlignment.Top,
                Margin = new Microsoft.UI.Xaml.Thickness(0, 0, -2, 0),
                Background = Res<Microsoft.UI.Xaml.Media.Brush>("SolidBackgroundFillColorTertiaryBrush"),
                BorderBrush = Res<Microsoft.UI.Xaml.Media.Brush>("CardStrokeColorDefaultBrush"),
                BorderThickness = new Microsoft.UI.Xaml.Thickness(1),
            };
            // Uses the draft from the latest Update at click time, not the one the tile was built
            // with.
            _remove.Click += (_, _) => { if (_a is { } a) _tray.RemoveRequested?.Invoke(a); };
            _face = new Grid();
            _overlay = new Grid();
            _thumb = new Image { Stretch = Microsoft.UI.Xaml.Media.Stretch.UniformToFill };
            _body.Content = _face;
            Root.Children.Add(_body);
            Root.Children.Add(_remove);
        }

        /// <summary>
        /// Built fresh on each click. The first item is disabled and only shows the reason, and Try
        /// Again is added only when the draft offers a retry.
        /// </summary>
        private MenuFlyout FailureMenu(DraftAttachment a)
        {
            var menu = new MenuFlyout();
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
            // The face is rebuilt only on the first update or when the kind or the preparing flag
            // changes; other changes only refresh the overlay, opacity and labels.
            var shapeChanged = _a is null || _a.Kind != a.Kind || _a.IsPreparing != a.IsPreparing;
            _a = a;
            if (shapeChanged) BuildFace(a);

            // Needs a finished image whose file exists and differs from the last one loaded.
            if (a.Kind == DraftKind.Image && !a.IsPreparing && _thumbFor != a.LocalFile && File.Exists(a.LocalFile))
            {
                _thumbFor = a.LocalFile;
                // Not awaited. _thumbFor is set before the load, so a failed load is not tried
                // again for the same path.
                _ = LoadThumb(a.LocalFile);
            }

            _overlay.Children.Clear();
            _overlay.Background = null;
            // Non-link drafts waiting for a connection are dimmed to 60%.
            _face.Opacity = a.Upload is UploadState.Waiting && !a.IsLink ? 0.6 : 1;

            string? status = null;
            switch (a.Upload)
            {
                case UploadState.Preparing:
                    _overlay.Children.Add(new ProgressRing { IsActive = true, Width = 20, Height = 20 });
                    status = "Preparing";
                    break;
                // A waiting link matches no case, so it gets no overlay and no status.
                case UploadState.Waiting when !a.IsLink:
                    status = "Waiting for connection";
                    break;
                case UploadState.Uploading { } u:
                    // Example: Sent 512 of Total 2048 gives 0.25, a ring value of 25 and the
                    // status "Uploading, 25 percent"; a Total of 0 shows 0 instead of dividing by
                    // zero.
                    var fraction = u.Total > 0 ? (double)u.Sent / u.Total : 0;
                    _overlay.Background = new Microsoft.UI.Xaml.Media.SolidColorBrush(Windows.UI.Color.FromArgb(0x4D, 0, 0, 0));
                    _overlay.Children.Add(new ProgressRing
                    {
                        IsActive = true, IsIndeterminate = false, Maximum = 100,
                        Value = fraction * 100, Width = 24, Height = 24,
                        Foreground = new Microsoft.UI.Xaml.Media.SolidColorBrush(Microsoft.UI.Colors.White),
                    });
                    status = $"Uploading, {(int)(fraction * 100)} percent";
                    break;
                case UploadState.Failed:
                    _overlay.Children.Add(new FontIcon
                    {
                        Glyph = "\uEB90", FontSize = 22, HorizontalAlignment = HorizontalAlignment.Center,
                        VerticalAlignment = VerticalAlignment.Center,
                        Foreground = Res<Microsoft.UI.Xaml.Media.Brush>("SystemFillColorCriticalBrush"),
                    });
                    status = "Couldn’t upload";
                    break;
            }

            var kindWord = a.Kind switch { DraftKind.Image => "Photo", DraftKind.Link => "Link", _ => "File" };
            var name = $"{kindWord}, {a.Name}";
            AutomationProperties.SetName(_body, name);
            AutomationProperties.SetItemStatus(_body, status ?? "");
            // Automation ids carry the list position, so they change when a tile moves.
            AutomationProperties.SetAutomationId(_body, $"composer.tray.tile.{index}");
            var removeName = a.IsLink ? "Remove link" : $"Remove {a.Name}";
            AutomationProperties.SetName(_remove, removeName);
            AutomationProperties.SetAutomationId(_remove, $"composer.tray.remove.{index}");
            ToolTipService.SetToolTip(_remove, removeName);
            // A failure reason replaces the filename in the body's tooltip.
            ToolTipService.SetToolTip(_body, a.Failure?.Reason ?? a.Name);
        }

        // The thumbnail loads straight from the local file.
        private async Task LoadThumb(string path)
        {
            try
            {
                // Decoded at size 128; on the IO, access or COM errors caught below the thumbnail
                // is left empty.
                var source = await MediaActions.BitmapAsync(path, 128);
                _thumb.Source = source;
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException or System.Runtime.InteropServices.COMException) { }
        }

        private void BuildFace(DraftAttachment a)
        {
            _face.Children.Clear();
            // A XAML element can have only one parent, so the shared _thumb must be detached from
            // its old Border before a new Border takes it.
            if (_thumb.Parent is Border parent) parent.Child = null;

            if (a.Kind == DraftKind.Image)
            {
                _face.Width = 64;
                _face.Height = 64;
                _face.Children.Add(new Border
                {
                    CornerRadius = new Microsoft.UI.Xaml.CornerRadius(10),
                    Child = _thumb,
                    Background = Res<Microsoft.UI.Xaml.Media.Brush>("SubtleFillColorTertiaryBrush"),
                    BorderBrush = Res<Microsoft.UI.Xaml.Media.Brush>("CardStrokeColorDefaultBrush"),
                    BorderThickness = new Microsoft.UI.Xaml.Thickness(0.5),
                });
                _overlay.CornerRadius = new Microsoft.UI.Xaml.CornerRadius(10);
            }
            else
            {
                // NaN lets the width follow the content, which the row keeps between 160 and 240.
                _face.Width = double.NaN;
                _face.Height = 64;
                // Non-link kinds come from the filename alone.
                var kind = a.IsLink ? MediaKind.Link : MediaKinds.Kind(a.Name);

                // Icon tile, then the name and a kind/size subtitle.
                var row = new Grid { ColumnSpacing = 10, Padding = new Microsoft.UI.Xaml.Thickness(12, 12, 14, 12), MinWidth = 160, MaxWidth = 240 };
                row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                row.Children.Add(new Border
                {
                    Width = 40, Height = 40, CornerRadius = new Microsoft.UI.Xaml.CornerRadius(10),
                    Background = Res<Microsoft.UI.Xaml.Media.Brush>("SubtleFillColorTertiaryBrush"),
                    VerticalAlignment = VerticalAlignment.Center,
                    Child = new FontIcon { Glyph = a.IsLink ? "\uE71B" : MediaKinds.Glyph(kind), FontSize = 18 },
                });
                var text = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
                text.Children.Add(new TextBlock { Text = a.Name, FontSize = 14, FontWeight = Microsoft.UI.Text.FontWeights.SemiBold,
                    TextTrimming = TextTrimming.CharacterEllipsis, MaxLines = 1 });
                text.Children.Add(new TextBlock
                {
                    Text = a.IsLink ? "Link" : a.IsPreparing ? "Preparing…" : MediaKinds.Detail(a.Name, a.ByteSize),
                    FontSize = 12, Foreground = Res<Microsoft.UI.Xaml.Media.Brush>("TextFillColorSecondaryBrush"),
                    TextTrimming = TextTrimming.CharacterEllipsis,
                });
                Grid.SetColumn(text, 1);
                row.Children.Add(text);
                _face.Children.Add(new Border
                {
                    CornerRadius = new Microsoft.UI.Xaml.CornerRadius(14),
                    Child = row,
                    Background = Res<Microsoft.UI.Xaml.Media.Brush>("SolidBackgroundFillColorBaseBrush"),
                    BorderBrush = Res<Microsoft.UI.Xaml.Media.Brush>("CardStrokeColorDefaultBrush"),
                    BorderThickness = new Microsoft.UI.Xaml.Thickness(0.5),
                });
                _overlay.CornerRadius = new Microsoft.UI.Xaml.CornerRadius(14);
            }
            // Added last so it draws over the face. The Clear at the start of this method has
            // already detached it, so adding it again is allowed.
            _face.Children.Add(_overlay);
        }
    }
}

// Where a media verb gets its Center and its attachments namespace from.
internal sealed record MediaContext(AttachmentCenter Center, Taltedex.Core.Chat.ChatSession Session)
{
    /// <summary>
    /// Static and settable by anyone; null until something assigns it.
    /// </summary>
    public static MediaContext? Current { get; set; }
    public string Profile => Session.Profile;
    /// <summary>
    /// Comes from the session's MediaSessionId, not from any identifier of the center.
    /// </summary>
    public string SessionId => Session.MediaSessionId;
}
