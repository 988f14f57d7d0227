/*
 * Connects one chat view's composer to the attachment center shared per client, adding a "+"
 * button and menu, a Ctrl+Shift+A file-picker shortcut, paste and drop handling, and a chip tray
 * on the shelf. Pickers, camera, paste and drop all funnel into AddAsync, which hands picked items
 * to the center and queues a Refresh of the tray. The center owns each scope's draft (text plus
 * attachments), and this class mirrors it into the composer and tray, using _syncingText to stop
 * its own writes from echoing back. Center and session events are moved onto the page's dispatcher
 * queue, and the Closed handler saves the composer text and unsubscribes them.
 */
using Taltedex.Core.Attachments;
using Taltedex.Core.Chat;
using IxdaZo.Services;
using IxdaZo.Shell;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Input;
using Microsoft.Windows.Media.Capture;
using Windows.ApplicationModel.DataTransfer;
using Windows.Devices.Enumeration;
using Windows.Storage;
using Windows.Storage.Pickers;
using Windows.Storage.Streams;
using Windows.System;
using WinRT.Interop;

namespace IxdaZo.Features.Attachments;

/// <summary>
/// The chat composer's attachment surface: "+", paste, drop, the chip tray, preview,
/// open and retry.
/// </summary>
internal sealed class ChatAttachments
{
    /// <summary>Slots for the "+" menu's sections.</summary>
    public static class Slot
    {
        /// <summary>
        /// FillMenuAsync sorts sections by these values and places its own paste section at Paste.
        /// A provider at Memo (10) lands before it and one at Link (40) after it. OrderBy is stable
        /// and the paste section is appended last, so a provider registered at 30 comes before the
        /// paste item.
        /// </summary>
        public const int Pickers = 0;
        public const int Memo = 10;
        public const int Talk = 20;
        public const int Paste = 30;
        public const int Link = 40;
        public const int Folder = 50;
        public const int Snippets = 60;
        public const int More = 70;
    }

    /// <summary>Extra "+" menu sections. In menu order: slot ascending, registration
    /// order within a slot. One list per process.</summary>
    public static readonly List<(int Slot, Func<ChatContext, IEnumerable<MenuFlyoutItemBase>> Provider)> PlusMenuProviders = new();

    /// <summary>
    /// The per-scope limit compared against the center's Count. For example, with 13 attached the
    /// pickers and drop have room for 3.
    /// </summary>
    private const int Cap = 16;

    /// <summary>The note shown when no more attachments fit.</summary>
    public static string LimitNote => $"Up to {Cap} per message";

    private readonly ChatContext _ctx;
    private readonly ChatSession _session;
    private readonly AttachmentCenter _center;
    private readonly DispatcherQueue _ui;
    private readonly AttachmentTray _tray = new();
    private readonly Button _plus;
    private readonly MenuFlyout _menu = new() { Placement = FlyoutPlacementMode.TopEdgeAlignedLeft };
    private readonly MediaContext _media;
    /// <summary>
    /// Set while this class writes draft text into the composer, so OnTyped and the Closed handler
    /// don't write that same text back to the center.
    /// </summary>
    private bool _syncingText;
    /// <summary>
    /// Ids in the draft as of the last Refresh. OnItemChanged uses them to ignore item events from
    /// other drafts. Refresh replaces the set rather than editing it.
    /// </summary>
    private HashSet<string> _draftIds = new();
    /// <summary>
    /// Static, so the camera probe runs on the first menu open and every later chat view reuses the
    /// result.
    /// </summary>
    private static bool? _hasCamera;

    private ChatAttachments(ChatContext ctx)
    {
        _ctx = ctx;
        _session = ctx.Session;
        _center = AttachmentsFeature.CenterFor(_session.Client);
        _ui = ctx.Page.DispatcherQueue;
        _media = new MediaContext(_center, _session);
        // The most recently built view becomes the current media context. Closed clears it only if
        // it still points at this view's context.
        MediaContext.Current = _media;

        _plus = new Button
        {
            Style = (Style)Application.Current.Resources["QuietButtonStyle"],
            Content = new FontIcon { Glyph = "\uE710", FontSize = 14 },
            Flyout = _menu,
            VerticalAlignment = VerticalAlignment.Bottom,
        };
        ToolTipService.SetToolTip(_plus, "Attach");
        AutomationProperties.SetName(_plus, "Attach");
        AutomationProperties.SetAutomationId(_plus, "composer.plus");
        // The menu is rebuilt on every opening, so the limit state and clipboard contents reflect
        // that moment.
        _menu.Opening += (_, _) => _ = FillMenuAsync();
        ctx.ComposerLeading.Children.Add(_plus);

        var pickFiles = new KeyboardAccelerator
        {
            Key = VirtualKey.A,
            Modifiers = VirtualKeyModifiers.Control | VirtualKeyModifiers.Shift,
        };
        pickFiles.Invoked += (_, e) =>
        {
            e.Handled = true;
            _ = PickFilesAsync();
        };
        // Hidden placement suppresses the accelerator tooltips.
        ctx.Page.KeyboardAcceleratorPlacementMode = KeyboardAcceleratorPlacementMode.Hidden;
        ctx.Page.KeyboardAccelerators.Add(pickFiles);

        _tray.RemoveRequested += a => _center.Remove(a.Id, Scope);
        _tray.RetryRequested += a => _center.Retry(a.Id, true);
        _tray.OpenRequested += a => _ = OpenTileAsync(a);
        ctx.Shelf.Children.Add(_tray.View);

        // The draft counts as content while it holds any attachment.
        ctx.HasDraftContent.Add(() => _center.Count(Scope) > 0);
        // Sending is held while any attachment is still preparing.
        ctx.HoldsSend.Add(() => _center.GetDraft(Scope).Attachments.Any(a => a.IsPreparing));
        ctx.SendHandlers.Add(TakeSend);

        // Restores the stored draft text only into an empty composer, so text already typed is
        // never overwritten.
        var (text, _) = _center.GetDraft(Scope);
        if (ctx.Composer.Text.Length == 0 && text.Length > 0)
        {
            _syncingText = true;
            ctx.Composer.Text = text;
            ctx.Composer.SelectionStart = text.Length;
            _syncingText = false;
        }
        ctx.Composer.TextChanged += OnTyped;
        ctx.Composer.Paste += OnPaste;
        // Both handlers pass handledEventsToo = true, so drags over child controls such as the
        // composer still reach them.
        ctx.Page.AllowDrop = true;
        ctx.Page.AddHandler(UIElement.DragOverEvent,
            new DragEventHandler(OnDragOver), true);
        ctx.Page.AddHandler(UIElement.DropEvent, new DragEventHandler(OnDrop), true);

        _center.DraftChanged += OnDraftChanged;
        _center.ItemChanged += OnItemChanged;
        _session.SendReturned += OnSendReturned;
        ctx.Closed += () =>
        {
            // Keeps the last typed text in the center's draft when the view closes.
            if (!_syncingText) _center.SetText(Scope, Profile, ctx.Composer.Text);
            _center.DraftChanged -= OnDraftChanged;
            _center.ItemChanged -= OnItemChanged;
            _session.SendReturned -= OnSendReturned;
            ctx.Composer.TextChanged -= OnTyped;
            ctx.Composer.Paste -= OnPaste;
            if (MediaContext.Current == _media) MediaContext.Current = null;
        };

        // The first Refresh fills the tray and _draftIds from the stored draft.
        Refresh();
    }

    /// <summary>Called by the shell once per chat view.</summary>
    public static void Attach(ChatContext ctx) => new ChatAttachments(ctx);

    /// <summary>
    /// Read live from the session on every use, so all center calls target the session's current
    /// draft.
    /// </summary>
    private string Scope => _session.DraftScope;
    private string Profile => _session.Profile;
    private int Count => _center.Count(Scope);
    private bool CanAttach => Count < Cap;

    private void OnTyped(object sender, TextChangedEventArgs e)
    {
        if (!_syncingText) _center.SetText(Scope, Profile, _ctx.Composer.Text);
    }

    private void OnDraftChanged(string scope)
    {
        // The scope check happens on the raising thread; the work then runs on the UI thread
        // through TryEnqueue.
        if (scope != Scope) return;
        _ui.TryEnqueue(() =>
        {
            var (text, _) = _center.GetDraft(Scope);
            // Same empty-composer rule as in the constructor. It lets a draft restored by the
            // center appear without clobbering typing.
            if (_ctx.Composer.Text.Length == 0 && text.Length > 0)
            {
                _syncingText = true;
                _ctx.Composer.Text = text;
                _ctx.Composer.SelectionStart = text.Length;
                _syncingText = false;
            }
            Refresh();
        });
    }

    private void OnItemChanged(string id)
    {
        // Only items in the displayed draft trigger a refresh.
        if (_draftIds.Contains(id)) _ui.TryEnqueue(Refresh);
    }

    private void OnSendReturned(string reason)
    {
        // The tray is refreshed after any returned send, whatever the reason string.
        _ui.TryEnqueue(Refresh);
    }

    private void Refresh()
    {
        var (_, attachments) = _center.GetDraft(Scope);
        // _draftIds is rebuilt from the same snapshot the tray shows, so both stay in step.
        _draftIds = new HashSet<string>(attachments.Select(a => a.Id));
        _tray.Show(attachments);
        _ctx.RefreshComposer();
    }

    /// <summary>Enter: store the text, take the draft and send it with its attachments.</summary>
    private bool TakeSend(string text)
    {
        // With no attachments it returns false and leaves the draft untouched.
        if (_center.Count(Scope) == 0) return false;
        // The text is stored first so TakeForSend hands back exactly the text being sent, together
        // with its attachments.
        _center.SetText(Scope, Profile, text);
        var (staged, attachments) = _center.TakeForSend(Scope);
        // The send runs without being awaited, so true is returned before it finishes. Failures
        // are only logged in SendAsync.
        _ = SendAsync(staged, attachments);
        return true;
    }

    private async Task SendAsync(string text, IReadOnlyList<DraftAttachment> attachments)
    {
        try
        {
            await _session.SendAsync(text, attachments, _center);
        }
        catch (Exception ex) { AppLog.Error("attachments", ex); }
    }

    /// <summary>"+": Camera (when a camera exists), Photos, Files; then the provider
    /// sections and the paste section in ascending slot order, one separator each.</summary>
    private async Task FillMenuAsync()
    {
        _menu.Items.Clear();
        // Fullness is captured before the camera probe is awaited.
        var full = !CanAttach;
        _hasCamera ??= await HasCameraAsync();
        var headers = new List<MenuFlyoutItem>();
        if (_hasCamera == true)
            headers.Add(Item("Camera", "\uE722", "composer.plus.camera", () => _ = CameraAsync()));
        headers.Add(Item("Photos", "\uEB9F", "composer.plus.photos", () => _ = PickPhotosAsync()));
        headers.Add(Item("Files", "\uE8A5", "composer.plus.files", () => _ = PickFilesAsync()));
        // When full, the limit note goes first and the picker items are shown disabled.
        if (full)
        {
            _menu.Items.Add(new MenuFlyoutItem { Text = LimitNote, IsEnabled = false });
            foreach (var h in headers) h.IsEnabled = false;
        }
        foreach (var h in headers) _menu.Items.Add(h);
        // Provider calls are wrapped in lambdas so each runs only while the sections are walked.
        // Empty sections are skipped, and every non-empty one gets a separator before it.
        var sections = PlusMenuProviders.Select(p => (p.Slot, Items: (Func<IEnumerable<MenuFlyoutItemBase>>)(() => p.Provider(_ctx))))
            .Append((Slot.Paste, PasteItems))
            .OrderBy(s => s.Slot);
        foreach (var (_, items) in sections)
        {
            var secs = items().ToList();
            if (secs.Count == 0) continue;
            _menu.Items.Add(new MenuFlyoutSeparator());
            foreach (var m in secs) _menu.Items.Add(m);
        }
    }

    private IEnumerable<MenuFlyoutItemBase> PasteItems()
    {
        // Offers an item only when the clipboard holds a bitmap. The item is disabled when the
        // limit is reached.
        var content = Clipboard.GetContent();
        if (!content.Contains(StandardDataFormats.Bitmap))
            yield break;
        var item = Item("Paste Image", "\uE77F", "composer.plus.paste",
            () => _ = PasteAsync(content));
        item.IsEnabled = CanAttach;
        yield return item;
    }

    private static MenuFlyoutItem Item(string text, string glyph, string id, Action click)
    {
        var item = new MenuFlyoutItem
        {
            Text = text,
            Icon = new FontIcon { Glyph = glyph },
        };
        AutomationProperties.SetAutomationId(item, id);
        item.Click += (_, _) => click();
        return item;
    }

    private static async Task<bool> HasCameraAsync()
    {
        try
        {
            // Any failure in the device query counts as having no camera.
            var cams = await DeviceInformation.FindAllAsync(DeviceClass.VideoCapture);
            return cams.Count > 0;
        }
        catch (Exception ex) { AppLog.Error("attachments", ex); return false; }
    }

    private int Remaining(int perPick) => Math.Min(perPick, Cap - Count);

    /// <summary>Photos / Files pickers share one path to the attachment center.</summary>
    private async Task PickPhotosAsync()
    {
        var picker = new FileOpenPicker
        {
            ViewMode = PickerViewMode.Thumbnail,
            SuggestedStartLocation = PickerLocationId.PicturesLibrary,
        };
        // MediaKinds lists extensions without the dot, so it is added here.
        foreach (var ext in MediaKinds.ImageExtensions.Concat(MediaKinds.VideoExtensions))
            picker.FileTypeFilter.Add("." + ext);
        await PickAsync(picker, PickSource.Photos);
    }

    private async Task PickFilesAsync()
    {
        if (!CanAttach) return;
        var picker = new FileOpenPicker
        {
            ViewMode = PickerViewMode.List,
            SuggestedStartLocation = PickerLocationId.DocumentsLibrary,
        };
        picker.FileTypeFilter.Add("*");
        await PickAsync(picker, PickSource.Files);
    }

    private async Task PickAsync(FileOpenPicker picker, PickSource source)
    {
        // A desktop WinUI app must bind the picker to its window handle before showing it.
        InitializeWithWindow.Initialize(picker, MediaActions.WindowHandle());
        IReadOnlyList<StorageFile> files;
        try
        {
            // A cancelled picker yields an empty list, so nothing is added and no alert appears.
            files = await picker.PickMultipleFilesAsync();
        }
        catch (Exception ex) { AppLog.Error("attachments", ex); return; }
        // At most 8 files are taken per pick, and never more than the room left. With room 5 and
        // 10 files chosen, 5 are staged and dropped is true. With room 0, picks is empty and
        // dropped leads AddAsync to show the limit alert.
        var room = Cap - Count;
        var picks = files
            .Take(Math.Min(8, room))
            .Select(f => new PickedItem(f.Path, f.Name,
                source == PickSource.Photos && MediaKinds.Kind(f.Name) != MediaKind.Image
                    ? PickSource.Files : source))
            .ToList();
        await AddAsync(picks, files.Count > Math.Min(8, room));
    }

    /// <summary>Camera: a single JPEG photo from the capture dialog.</summary>
    private async Task CameraAsync()
    {
        try
        {
            // The capture dialog is tied to the main window's id. A cancelled capture returns
            // null, and nothing is added.
            var ui = new CameraCaptureUI(App.Window.AppWindow.Id)
            {
                PhotoSettings = { Format = CameraCaptureUIPhotoFormat.Jpeg },
            };
            if (await ui.CaptureFileAsync(CameraCaptureUIMode.Photo) is { } file)
                await AddAsync(new[] { new PickedItem(file.Path, "camera.jpg", PickSource.Camera) });
        }
        catch (Exception ex)
        {
            AppLog.Error("attachments", ex);
            await MediaActions.AlertAsync(_ctx.Page.XamlRoot, "Couldn’t Attach",
                "Couldn’t save the camera photo.");
        }
    }

    private void OnPaste(object sender, TextControlPasteEventArgs e)
    {
        var content = Clipboard.GetContent();
        // Only file or bitmap clipboard content is intercepted. Everything else falls through to
        // the normal text paste.
        if (!content.Contains(StandardDataFormats.StorageItems)
            && !content.Contains(StandardDataFormats.Bitmap))
            return;
        // Text with an image pastes as text.
        if (content.Contains(StandardDataFormats.Text) &&
            !content.Contains(StandardDataFormats.StorageItems))
            return;
        // Marking the event handled stops the text box from also pasting.
        e.Handled = true;
        _ = PasteAsync(content);
    }

    /// <summary>Paste: file packages add the files; an image package saves
    /// `clipboard.png` into a fresh temp dir and stages it with the Clipboard source.</summary>
    private async Task PasteAsync(DataPackageView content)
    {
        // The limit is checked at paste time and answered with an alert.
        if (!CanAttach)
        {
            await LimitAlert();
            return;
        }
        try
        {
            // File packages take precedence over bitmaps when the clipboard holds both.
            if (content.Contains(StandardDataFormats.StorageItems))
            {
                var items = await content.GetStorageItemsAsync();
                await AddItemsAsync(items);
            }
            else
            {
                var refImage = await content.GetBitmapAsync();
                using var image = await refImage.OpenReadAsync();
                // A fresh directory per paste keeps repeated "clipboard.png" pastes from
                // overwriting each other.
                var dir = Path.Combine(Path.GetTempPath(), "HQNPaste-" + Guid.NewGuid().ToString("N"));
                Directory.CreateDirectory(dir);
                var path = Path.Combine(dir, "clipboard.png");
                await using (var stream = File.Create(path))
                    await image.AsStreamForRead().CopyToAsync(stream);
                await AddAsync(new[] { new PickedItem(path, "clipboard.png", PickSource.Clipboard) });
            }
        }
        catch (Exception ex)
        {
            AppLog.Error("attachments", ex);
            await MediaActions.AlertAsync(_ctx.Page.XamlRoot, "Couldn’t Attach",
                "Couldn’t read the selected photo or video.");
        }
    }

    /// <summary>Accept file drops while there is room.</summary>
    private void OnDragOver(object sender, DragEventArgs e)
    {
        // Drags without files are left unhandled. Handled is set even when full, so the refusal
        // caption still shows.
        if (!e.DataView.Contains(StandardDataFormats.StorageItems)) return;
        e.Handled = true;
        if (CanAttach)
        {
            e.AcceptedOperation = DataPackageOperation.Copy;
            e.DragUIOverride.Caption = "Drop to Attach";
        }
        else
        {
            e.AcceptedOperation = DataPackageOperation.None;
            e.DragUIOverride.Caption = "No Room for More Files";
        }
        e.DragUIOverride.IsCaptionVisible = true;
    }

    /// <summary>
    /// Async void as an event handler; its body catches and logs failures.
    /// </summary>
    private async void OnDrop(object sender, DragEventArgs e)
    {
        if (!e.DataView.Contains(StandardDataFormats.StorageItems)) return;
        e.Handled = true;
        // Awaiting the item list outlives routed-event delivery unless a deferral is held.
        if (!CanAttach) return;
        // When full, the handler returns before taking a deferral. Otherwise the deferral is
        // completed in finally whether or not the add succeeds.
        var deferral = e.GetDeferral();
        try
        {
            var items = await e.DataView.GetStorageItemsAsync();
            await AddItemsAsync(items);
        }
        catch (Exception ex) { AppLog.Error("attachments", ex); }
        finally { deferral.Complete(); }
    }

    /// <summary>Drop and paste share one path: folders are skipped and the files
    /// are added as plain files, as many as there is room for.</summary>
    private async Task AddItemsAsync(IReadOnlyList<IStorageItem> items)
    {
        // OfType drops folders. A drop or paste of only folders returns silently.
        var files = items.OfType<StorageFile>().ToList();
        if (files.Count == 0) return;
        // With room 2 and 5 files, the first 2 are staged and dropped is true, so the
        // too-many-files message follows.
        var room = Cap - Count;
        var picks = files
            .Take(room)
            .Select(f => new PickedItem(f.Path, f.Name, PickSource.Files))
            .ToList();
        await AddAsync(picks, dropped: files.Count > room);
    }

    /// <summary>
    /// dropped means some items were left out for lack of room.
    /// </summary>
    private async Task AddAsync(IReadOnlyList<PickedItem> picks, bool dropped = false)
    {
        // An empty pick alerts only when items were left out. For example, a picker used at the
        // limit alerts, while a cancelled one stays silent.
        if (picks.Count == 0)
        {
            if (dropped) await LimitAlert();
            return;
        }
        // The center returns a message per rejected item. The refresh is queued whatever was
        // rejected.
        var rejected = await _center.AddPicksAsync(Scope, Profile, picks);
        _ui.TryEnqueue(Refresh);
        // The first rejection message wins over the too-many-files message, so at most one alert
        // is shown. The logged count can be 0 when only the overflow triggered it.
        var message = rejected.FirstOrDefault()
                      ?? (dropped ? new AttachmentPrepareException(
                          AttachmentPrepareException.Reason.TooManyFiles, null).Message : null);
        if (message != null)
        {
            AppLog.Note("attachments", $"{rejected.Count} item(s) couldn't attach");
            // The alert is queued on the UI thread.
            _ui.TryEnqueue(() => _ = MediaActions.AlertAsync(
                _ctx.Page.XamlRoot, "Couldn’t Attach", message));
        }
    }

    /// <summary>
    /// Uses the same too-many-files message text that AddAsync shows.
    /// </summary>
    private Task LimitAlert() =>
        MediaActions.AlertAsync(_ctx.Page.XamlRoot, "Couldn’t Attach",
            new AttachmentPrepareException(AttachmentPrepareException.Reason.TooManyFiles, null).Message);

    private async Task OpenTileAsync(DraftAttachment a)
    {
        // A link tile stores its URL in Name and is launched only if it parses as an absolute URI.
        if (a.IsLink)
        {
            if (Uri.TryCreate(a.Name, UriKind.Absolute, out var uri))
                await Launcher.LaunchUriAsync(uri);
        }
        else if (File.Exists(a.LocalFile))
        {
            // Images open in the media viewer as a single item at index 0. Other kinds are handed
            // to MediaActions.OpenAsync. A tile whose local file is missing does nothing.
            if (a.Kind == DraftKind.Image)
                MediaViewerWindow.Show(new[]
                {
                    new ViewerItem(a.Name, () => Task.FromResult<string?>(a.LocalFile)),
                }, 0);
            else
                await MediaActions.OpenAsync(a.LocalFile, a.Name);
        }
    }
}
