/*
 * Connects one chat composer to the shared attachment center, using the session's draft scope as
 * the key for all reads and writes. Input arrives from the "+" menu, the Ctrl+Shift+A files
 * picker, paste into the text box, and drag-and-drop on the page. Each of these becomes a list of
 * picked items, and AddAsync passes the list to the center. The center raises draft and item
 * events, which are marshalled to the UI thread and run Refresh to redraw the tray and composer.
 * The composer's send handlers call TakeSend first, which hands the text and attachments to the
 * session, and the Closed handler undoes every subscription made in the constructor.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Taltedex.Core.Attachments;
using Taltedex.Core.Chat;
using IxdaZo.Services;
using IxdaZo.Shell;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.Windows.Storage.Pickers;
using Microsoft.Windows.Media.Capture;
using Windows.ApplicationModel.DataTransfer;
using Windows.Devices.Enumeration;
using Windows.Storage;
using Windows.Storage.Streams;
using Windows.System;
using DispatcherQueue = Microsoft.UI.Dispatching.DispatcherQueue;
using DispatcherQueuePriority = Microsoft.UI.Dispatching.DispatcherQueuePriority;
using DispatcherQueueHandler = Microsoft.UI.Dispatching.DispatcherQueueHandler;

namespace IxdaZo.Features.Attachments;

/// <summary>
/// Everything about attachments at the composer: the "+" menu, drag-and-drop and
/// clipboard paste, the tray, and sending. One instance is attached per composer when
/// the page builds. While it is attached, <see cref="Current"/> points at it.
/// </summary>
internal sealed class ChatAttachments
{
    /// <summary>Sort keys for the "+" menu: the built-in items, then everything else in id
    /// order. Slots are spread so a feature can sit between or beside them.</summary>
    public static class Slot
    {
        public const int Pickers = 0;
        public const int Memo = 10;
        public const int Talk = 20;
        public const int Paste = 30;
        public const int Link = 40;
        public const int Folder = 50;
        public const int Snippets = 60;
        public const int More = 70;
    }

    /// <summary>Extra "+" menu sections. A provider runs each time the menu opens,
    /// receives this composer, and returns zero or more menu items (empty lists are
    /// skipped). Sections sort by slot then registration order.</summary>
    public static readonly List<(int slot, System.Func<ChatContext, IEnumerable<MenuFlyoutItemBase>> items)> PlusMenuProviders = new();

    /// <summary>
    /// Shown as a disabled first entry in the "+" menu when the draft already holds 16 items.
    /// </summary>
    public static string LimitNote => $"Up to {16} per message";

    private readonly ChatContext _ctx;
    private readonly ChatSession _session;
    private readonly AttachmentCenter _center;
    private readonly DispatcherQueue _ui;
    private readonly AttachmentTray _tray = new();
    private readonly Button _plus;
    private readonly MenuFlyout _menu = new() { Placement = Microsoft.UI.Xaml.Controls.Primitives.FlyoutPlacementMode.TopEdgeAlignedLeft };
    private readonly MediaContext _media;
    private readonly DragEventHandler _dragOverHandler;
    private readonly DragEventHandler _dropHandler;
    private readonly KeyboardAccelerator _attachFilesAccelerator;
    /// <summary>
    /// Ids of the items in this composer's draft, rebuilt by each Refresh. OnItemChanged reads it
    /// to ignore items that belong to other drafts.
    /// </summary>
    private HashSet<string> _draftIds = new();
    /// <summary>
    /// True while code is setting the composer text, so OnTyped and the Closed handler do not write
    /// that text back to the center.
    /// </summary>
    private bool _syncingText;
    /// <summary>
    /// Set by the Closed handler. Queued UI callbacks check it because they can still run after the
    /// composer is torn down.
    /// </summary>
    private bool _closed;
    /// <summary>
    /// Static so the device query runs once per process and is shared by every composer. It stays
    /// null until the probe finishes, and during that time the Camera item is left out of the menu.
    /// </summary>
    private static bool? _hasCamera;
    private static System.Threading.Tasks.Task? _cameraProbe;

    /// <summary>The live attachment service while a composer is on screen, or null.
    /// The most recently attached composer wins.</summary>
    internal static ChatAttachments? Current { get; private set; }

    /// <summary>
    /// The constructor registers the instance with events, the page and the static Current, so the
    /// caller never needs to keep a reference.
    /// </summary>
    public static void Attach(ChatContext ctx) => new ChatAttachments(ctx);

    private ChatAttachments(ChatContext ctx)
    {
        _ctx = ctx;
        _session = ctx.Session;
        _center = AttachmentsFeature.CenterFor(_session.Client);
        _ui = ctx.Page.DispatcherQueue;
        _media = new MediaContext(_center, _session);
        // Both statics are overwritten by each new composer. The Closed handler clears them only
        // if they still point at this instance.
        MediaContext.Current = _media;
        Current = this;
        EnsureCameraChecked();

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
        _menu.Opening += (_, _) => FillMenu();
        ctx.ComposerLeading.Children.Add(_plus);

        // Ctrl+Shift+A opens the Files picker.
        _attachFilesAccelerator = new KeyboardAccelerator { Key = VirtualKey.A, Modifiers = VirtualKeyModifiers.Control | VirtualKeyModifiers.Shift };
        _attachFilesAccelerator.Invoked += (s, e) =>
        {
            e.Handled = true;
            _ = PickFilesAsync();
        };
        // Hidden stops the accelerator from showing a key tip in the page's tooltips.
        ctx.Page.KeyboardAcceleratorPlacementMode = KeyboardAcceleratorPlacementMode.Hidden;
        ctx.Page.KeyboardAccelerators.Add(_attachFilesAccelerator);

        _tray.RemoveRequested += a => _center.Remove(a.Id, Scope);
        _tray.RetryRequested += a => _center.Retry(a.Id, true);
        _tray.OpenRequested += a => _ = OpenTileAsync(a);
        ctx.Shelf.Children.Add(_tray.View);
        // The composer counts as having draft content whenever attachments exist, even if the text
        // is empty.
        ctx.HasDraftContent.Add(() => _center.Count(Scope) > 0);
        // Send is held while any attachment is still preparing. Refresh calls RefreshComposer
        // whenever items change, so the composer reads this again.
        ctx.HoldsSend.Add(() => _center.GetDraft(Scope).Attachments.Any(a => a.IsPreparing));
        ctx.SendHandlers.Add(TakeSend);

        // A text draft saved by an earlier composer for the same scope is restored only if the box
        // is empty, so text already in the box is never overwritten.
        var (text, _) = _center.GetDraft(Scope);
        if (ctx.Composer.Text.Length == 0 && text.Length > 0)
        {
            _syncingText = true;
            ctx.Composer.Text = text; // hydrate cleared-out text
            ctx.Composer.SelectionStart = text.Length;
            _syncingText = false;
        }

        ctx.Composer.TextChanged += OnTyped;
        ctx.Composer.Paste += OnPaste;
        _dragOverHandler = OnDragOver;
        _dropHandler = OnDrop;
        ctx.Page.AllowDrop = true;
        // Passing true for handledEventsToo delivers drag events to the page even when a child
        // control, such as the text box, has already handled them.
        ctx.Page.AddHandler(UIElement.DragOverEvent, _dragOverHandler, true);
        ctx.Page.AddHandler(UIElement.DropEvent, _dropHandler, true);

        _center.DraftChanged += OnDraftChanged;
        _center.ItemChanged += OnItemChanged;
        _session.SendReturned += OnSendReturned;

        ctx.Closed += () =>
        {
            // Keep the typed text: the conversation may be reopened.
            if (!_syncingText) _center.SetText(Scope, Profile, ctx.Composer.Text);
            _closed = true;
            _tray.Show([]); // break the tray's references into the removed visual tree
            _center.DraftChanged -= OnDraftChanged;
            _center.ItemChanged -= OnItemChanged;
            _session.SendReturned -= OnSendReturned;
            ctx.Composer.TextChanged -= OnTyped;
            ctx.Composer.Paste -= OnPaste;
            ctx.Page.KeyboardAccelerators.Remove(_attachFilesAccelerator);
            ctx.Page.RemoveHandler(UIElement.DragOverEvent, _dragOverHandler);
            ctx.Page.RemoveHandler(UIElement.DropEvent, _dropHandler);
            if (MediaContext.Current == _media) MediaContext.Current = null;
            if (ReferenceEquals(Current, this)) Current = null;
        };

        Refresh();
    }

    /// <summary>
    /// Derived from the session on every access rather than cached, so each center call uses the
    /// session's current scope.
    /// </summary>
    private string Scope => _session.DraftScope;
    private string Profile => _session.Profile;
    private int Count => _center.Count(Scope);
    /// <summary>
    /// The limit of 16 is counted across the whole draft. For example, with 15 items CanAttach is
    /// true and with 16 it is false.
    /// </summary>
    private bool CanAttach => Count < 16;

    private void OnTyped(object sender, TextChangedEventArgs e)
    {
        // Each keystroke stores the text in the center, which is what lets a reopened conversation
        // restore it.
        if (!_closed && !_syncingText) _center.SetText(Scope, Profile, _ctx.Composer.Text);
    }

    private void OnDraftChanged(string scope)
    {
        // DraftChanged can fire for any scope. Events for other drafts are dropped before any work
        // is queued.
        if (_closed || AppShutdown.Stopping || scope != Scope) return;
        _ui.TryEnqueue(() =>
        {
            // Checked again inside the callback because closing or shutdown may happen between
            // enqueueing and running.
            if (_closed || AppShutdown.Stopping) return;
            var (text, _) = _center.GetDraft(Scope);
            // Same hydration rule as in the constructor: fill the box only when it is empty and
            // the draft has text.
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
        // Preparing, ready, and failed transitions change both tray content and whether the
        // current draft can be sent. Refresh only for items in this composer's draft.
        if (!_closed && !AppShutdown.Stopping && _draftIds.Contains(id))
            _ui.TryEnqueue(() =>
            {
                if (!_closed && !AppShutdown.Stopping) Refresh();
            });
    }

    /// <summary>Our queued turn came back un-run; its attachments are waiting in
    /// the draft again, so show them.</summary>
    private void OnSendReturned(string reason)
    {
        if (_closed || AppShutdown.Stopping) return;
        _ui.TryEnqueue(() =>
        {
            if (_closed || AppShutdown.Stopping) return;
            Refresh();
        });
    }

    private void Refresh()
    {
        // Refresh must run on the UI thread. Every event path reaches it through TryEnqueue.
        var draft = _center.GetDraft(Scope).Attachments;
        var ids = new HashSet<string>();
        foreach (var id in draft.Select(a => a.Id)) ids.Add(id);
        // A new set replaces the old one instead of clearing it in place, so any earlier reference
        // still sees a complete set.
        _draftIds = ids;
        _tray.Show(draft);
        _ctx.RefreshComposer();
    }

    /// <summary>Send button / Enter asks here first. Attachments are the host's to
    /// send; with none, the plain text path runs.</summary>
    private bool TakeSend(string text)
    {
        // Returning false leaves the send to the composer's plain text path. Returning true claims
        // the send.
        if (_center.Count(Scope) == 0) return false;
        // The text passed in is stored first so that TakeForSend returns the final text together
        // with the attachments.
        _center.SetText(Scope, Profile, text);
        var (message, attachments) = _center.TakeForSend(Scope);
        // Runs without being awaited, so TakeSend returns at once. SendAsync logs errors itself,
        // so none are lost.
        _ = SendAsync(message, attachments);
        return true;
    }

    private async System.Threading.Tasks.Task SendAsync(string text, IReadOnlyList<DraftAttachment> attachments)
    {
        try
        {
            await _session.SendAsync(text, attachments, _center);
        }
        catch (System.Exception ex)
        {
            AppLog.Error("attachments", ex);
        }
    }

    private static void EnsureCameraChecked()
    {
        // Either a known result or a probe already running is enough to skip, so at most one probe
        // is ever started.
        if (_hasCamera != null || _cameraProbe != null) return;
        _cameraProbe = System.Threading.Tasks.Task.Run(async () => _hasCamera = await HasCameraAsync());
    }

    private void FillMenu()
    {
        _menu.Items.Clear();
        // At the limit, the capture items stay in the menu but are disabled, with the limit note
        // placed above them.
        var atLimit = !CanAttach;
        var capture = new List<MenuFlyoutItem>();
        if (_hasCamera == true)
        {
            capture.Add(Item("Camera", "\uE722", "composer.plus.camera", () => Defer(() => _ = CameraAsync())));
        }
        capture.Add(Item("Photos", "\uEB9F", "composer.plus.photos", () => Defer(() => _ = PickPhotosAsync())));
        capture.Add(Item("Files", "\uE8A5", "composer.plus.files", () => Defer(() => _ = PickFilesAsync())));
        if (atLimit)
        {
            // Say why capture is unavailable before listing the unavailable actions.
            _menu.Items.Add(new MenuFlyoutItem { Text = LimitNote, IsEnabled = false });
            foreach (var item in capture) item.IsEnabled = false;
        }
        foreach (var item in capture) _menu.Items.Add(item);

        // Each provider is wrapped in a closure over this composer's context, so it runs only
        // while the menu is being filled.
        var sections = PlusMenuProviders.Select(p => (p.slot, items: (System.Func<IEnumerable<MenuFlyoutItemBase>>)(() => p.items(_ctx)))).ToList();
        // The built-in Paste section is added last. OrderBy is a stable sort, so a provider
        // registered at Slot.Paste appears before it.
        sections.Add((Slot.Paste, PasteItems));
        foreach (var section in sections.OrderBy(s => s.slot))
        {
            var items = section.items().ToList();
            // An empty section adds nothing, not even its separator, so there are never two
            // separators in a row.
            if (items.Count == 0) continue;
            _menu.Items.Add(new MenuFlyoutSeparator());
            foreach (var item in items) _menu.Items.Add(item);
        }
    }

    /// <summary>Menu actions run after the menu flyout closes, so two flyout
    /// transitions are never in flight at once.</summary>
    private void Defer(System.Action action)
        => _ui.TryEnqueue(DispatcherQueuePriority.Low, new DispatcherQueueHandler(() => action()));

    /// <summary>Paste Image, only while the clipboard holds a picture.</summary>
    private IEnumerable<MenuFlyoutItemBase> PasteItems()
    {
        bool hasImage;
        // PasteItems is an iterator, so this clipboard read happens while FillMenu runs ToList. If
        // it fails, the error is logged and the section stays empty.
        try { hasImage = Clipboard.GetContent().Contains(StandardDataFormats.Bitmap); }
        catch (System.Exception ex) { AppLog.Error("attachments", ex); yield break; }
        if (!hasImage) yield break;

        var item = Item("Paste Image", "\uE77F", "composer.plus.paste", () => Defer(() => _ = PasteFromClipboardAsync()));
        // The item is still listed at the limit so the option stays visible, but it is disabled.
        item.IsEnabled = CanAttach;
        yield return item;
    }

    private static MenuFlyoutItem Item(string text, string glyph, string id, System.Action click)
    {
        var item = new MenuFlyoutItem { Text = text, Icon = new FontIcon { Glyph = glyph } };
        AutomationProperties.SetAutomationId(item, id);
        // Every click is passed to the given action. Callers wrap their actions in Defer.
        item.Click += (_, _) => click();
        return item;
    }

    /// <summary>At least one camera device — for the menu entry only.</summary>
    private static async System.Threading.Tasks.Task<bool> HasCameraAsync()
    {
        // Any error while enumerating devices counts as no camera, so the Camera item is hidden.
        try { return (await DeviceInformation.FindAllAsync(DeviceClass.VideoCapture)).Count > 0; }
        catch (System.Exception ex) { AppLog.Error("attachments", ex); return false; }
    }

    // The slice of the per-pick limit that still fits in the draft.
    private int Remaining(int perPick) => System.Math.Min(perPick, 16 - Count);

    /// <summary>The photos and videos picker.</summary>
    private async System.Threading.Tasks.Task PickPhotosAsync()
    {
        // The limit is checked before the picker opens, and PickAsync checks the remaining room
        // again after the user picks.
        if (!CanAttach || App.Window is not { } window) return;
        var picker = new FileOpenPicker(window.AppWindow.Id)
        {
            ViewMode = PickerViewMode.Thumbnail,
            SuggestedStartLocation = PickerLocationId.PicturesLibrary,
        };
        foreach (var ext in MediaKinds.ImageExtensions.Concat(MediaKinds.VideoExtensions))
            picker.FileTypeFilter.Add("." + ext);
        await PickAsync(picker, PickSource.Picker);
    }

    /// <summary>Files of any type.</summary>
    private async System.Threading.Tasks.Task PickFilesAsync()
    {
        if (!CanAttach || App.Window is not { } window) return;
        var picker = new FileOpenPicker(window.AppWindow.Id)
        {
            ViewMode = PickerViewMode.List,
            SuggestedStartLocation = PickerLocationId.DocumentsLibrary,
        };
        // "*" makes the picker accept every file type.
        picker.FileTypeFilter.Add("*");
        await PickAsync(picker, PickSource.FilePicker);
    }

    private async System.Threading.Tasks.Task PickAsync(FileOpenPicker picker, PickSource source)
    {
        IReadOnlyList<PickFileResult>? files;
        try
        {
            files = await picker.PickMultipleFilesAsync();
        }
        catch (System.Exception ex)
        {
            AppLog.Error("attachments", ex);
            return;
        }
        // A null result or an empty list means the user cancelled, so nothing happens.
        if (files == null || files.Count == 0) return;
        // Results without a file system path are dropped before the limit is applied.
        var withPath = files.Where(f => !string.IsNullOrEmpty(f.Path)).ToList();
        if (withPath.Count == 0) return;
        // Each pick takes at most 8 files and never more than the free room. For example, with 12
        // items already in the draft, room is 4. Picking 10 files takes 4 and sets dropped, so the
        // too-many alert is shown.
        var room = System.Math.Max(0, 16 - Count);
        var items = withPath
            .Take(System.Math.Min(8, room))
            .Select(f =>
            {
                var fileName = System.IO.Path.GetFileName(f.Path);
                var itemSource = source == PickSource.Picker
                    && MediaKinds.Kind(fileName) == MediaKind.Other
                    ? PickSource.FilePicker
                    : source;
                return new PickedItem(f.Path, fileName, itemSource);
            })
            .ToList();
        await AddAsync(items, dropped: withPath.Count > System.Math.Min(8, room));
    }

    /// <summary>Adds already-picked items to this composer's draft.</summary>
    internal System.Threading.Tasks.Task AddPickedFilesAsync(IReadOnlyList<PickedItem> picks)
        => AddAsync(picks);

    /// <summary>Takes a photo with the camera capture UI and attaches it.</summary>
    private async System.Threading.Tasks.Task CameraAsync()
    {
        // A cancelled capture returns null and adds nothing. A capture failure or an add failure
        // shows an alert.
        if (!CanAttach || App.Window is not { } window) return;
        try
        {
            var file = await new CameraCaptureUI(window.AppWindow.Id)
                {
                    PhotoSettings = { Format = CameraCaptureUIPhotoFormat.Jpeg },
                }
                .CaptureFileAsync(CameraCaptureUIMode.Photo);
            if (file == null) return;
            // The item is always given the name camera.jpg, whatever the file on disk is called.
            await AddAsync([new PickedItem(file.Path, "camera.jpg", PickSource.Camera)]);
        }
        catch (System.Exception ex)
        {
            AppLog.Error("attachments", ex);
            await MediaActions.AlertAsync(_ctx.Page.XamlRoot, "Couldn’t Attach", "Couldn’t save the camera photo.");
        }
    }

    private void OnPaste(object sender, TextControlPasteEventArgs e)
    {
        DataPackageView content;
        // Only the clipboard reads are inside the try. If any of them fails, the event is left
        // unhandled and the default paste runs.
        bool hasFiles, hasBitmap, hasText;
        try
        {
            content = Clipboard.GetContent();
            hasFiles = content.Contains(StandardDataFormats.StorageItems);
            // Screenshots often arrive as bitmaps with no file behind them. Text must win
            // when both are present: paste the text instead.
            hasBitmap = !hasFiles && content.Contains(StandardDataFormats.Bitmap);
            hasText = hasBitmap && content.Contains(StandardDataFormats.Text);
        }
        catch (System.Exception ex)
        {
            AppLog.Error("attachments", ex);
            return;
        }
        if (!hasFiles && !hasBitmap) return;
        if (hasText) return; // plain text wins; the image is usually a rich-text paste artifact
        // Marking the event handled stops the text box from also pasting, for example a file path
        // as text.
        e.Handled = true;
        _ = PasteAsync(content);
    }

    /// <summary>Paste Image from the menu: attach whatever is on the clipboard.</summary>
    private async System.Threading.Tasks.Task PasteFromClipboardAsync()
    {
        DataPackageView content;
        try
        {
            content = Clipboard.GetContent();
        }
        catch (System.Exception ex)
        {
            AppLog.Error("attachments", ex);
            return;
        }
        // Unlike OnPaste, this path does not check for text, so a bitmap is attached even when
        // text is also on the clipboard.
        await PasteAsync(content);
    }

    /// <summary>Files on the clipboard go the same way as dropped files. A bitmap with no
    /// file behind it is written to a fresh temp folder as clipboard.png and attached; the
    /// folder is removed afterwards.</summary>
    private async System.Threading.Tasks.Task PasteAsync(DataPackageView content)
    {
        // At the limit, the alert is shown and the clipboard is not read.
        if (!CanAttach)
        {
            await LimitAlert();
            return;
        }
        string? pasteFolder = null;
        try
        {
            if (content.Contains(StandardDataFormats.StorageItems))
            {
                var items = await content.GetStorageItemsAsync();
                await AddItemsAsync(items);
                return;
            }

            // Any content without storage items is treated as a bitmap. If it has none, the call
            // throws and the catch below shows the alert.
            var reference = await content.GetBitmapAsync();
            using var raw = await reference.OpenReadAsync();
            // Moves the stream to the start before copying it to the file.
            raw.Seek(0);
            // A new folder for each paste, named with a GUID, means concurrent pastes never write
            // to the same clipboard.png.
            pasteFolder = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "HQNPaste-" + System.Guid.NewGuid().ToString("N"));
            System.IO.Directory.CreateDirectory(pasteFolder);
            var dest = System.IO.Path.Combine(pasteFolder, "clipboard.png");
            await using (var png = System.IO.File.Create(dest))
            {
                await raw.AsStreamForRead().CopyToAsync(png);
            }
            await AddAsync(new[] { new PickedItem(dest, "clipboard.png", PickSource.Clipboard) });
        }
        catch (System.Exception ex)
        {
            AppLog.Error("attachments", ex);
            await MediaActions.AlertAsync(_ctx.Page.XamlRoot, "Couldn’t Attach", "Couldn’t read the selected photo or video.");
        }
        finally
        {
            // The folder is deleted on every exit, including after AddAsync returns. Only IO and
            // access errors are swallowed.
            if (pasteFolder != null)
                try { System.IO.Directory.Delete(pasteFolder, true); }
                catch (System.Exception ex) when (ex is System.IO.IOException or System.UnauthorizedAccessException) { /* file stays until temp cleanup */ }
        }
    }

    /// <summary>Files dragged over the page: offer a copy while there is room.</summary>
    private void OnDragOver(object sender, DragEventArgs e)
    {
        try
        {
            // Drags without files are left unhandled so other targets can take them.
            if (!e.DataView.Contains(StandardDataFormats.StorageItems)) return;
        }
        catch (System.Exception ex)
        {
            AppLog.Error("attachments", ex);
            return;
        }
        // Marked handled so the accepted operation and the caption set below are the ones used.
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
    /// Drop handlers in WinUI must be async void. Because of that, every failure inside is caught
    /// and logged.
    /// </summary>
    private async void OnDrop(object sender, DragEventArgs e)
    {
        try
        {
            if (!e.DataView.Contains(StandardDataFormats.StorageItems)) return;
        }
        catch (System.Exception ex)
        {
            AppLog.Error("attachments", ex);
            return;
        }
        e.Handled = true;
        // At the limit, the drop is consumed and nothing is added. The drag-over caption has
        // already reported that there is no room.
        if (!CanAttach) return;
        // The deferral keeps the data view usable across the awaits below. It is completed in
        // finally, so it is completed even when the read fails.
        var deferral = e.GetDeferral();
        try
        {
            var items = await e.DataView.GetStorageItemsAsync();
            await AddItemsAsync(items);
        }
        catch (System.Exception ex)
        {
            AppLog.Error("attachments", ex);
        }
        finally
        {
            deferral.Complete();
        }
    }

    private async System.Threading.Tasks.Task AddItemsAsync(IReadOnlyList<IStorageItem> items)
    {
        // Only files are kept. Dropped or pasted folders are ignored without any message.
        var files = items.OfType<StorageFile>().ToList();
        if (files.Count == 0) return;
        // Unlike the pickers, there is no per-pick cap here, only the room left in the draft. For
        // example, with 14 items and 5 dropped files, 2 are added and the too-many alert is shown.
        var room = 16 - Count;
        var picks = files
            .Take(room)
            .Select(f => new PickedItem(f.Path, f.Name, PickSource.FilePicker))
            .ToList();
        await AddAsync(picks, dropped: files.Count > room);
    }

    private async System.Threading.Tasks.Task AddAsync(IReadOnlyList<PickedItem> picks, bool dropped = false)
    {
        if (picks.Count == 0)
        {
            // An empty list with dropped set means nothing fitted, so only the limit alert is
            // shown.
            if (dropped) await LimitAlert();
            return;
        }
        // The center returns a rejection message for each item it refused to add. Refresh is
        // queued whether or not anything was added.
        var rejections = await _center.AddPicksAsync(Scope, Profile, picks);
        _ui.TryEnqueue(() =>
        {
            if (!_closed && !AppShutdown.Stopping) Refresh();
        });
        // Only one alert is shown: the first rejection if there is one, otherwise the too-many
        // message when items were cut. The full count goes to the log.
        var first = rejections.FirstOrDefault()
            ?? (dropped ? new AttachmentPrepareException(AttachmentPrepareException.Reason.LimitReached, null).Message : null);
        if (first != null)
        {
            AppLog.Note("attachments", $"{rejections.Count} item(s) couldn't attach");
            _ui.TryEnqueue(() => MediaActions.AlertAsync(_ctx.Page.XamlRoot, "Couldn’t Attach", first));
        }
    }

    private System.Threading.Tasks.Task LimitAlert() => MediaActions.AlertAsync(_ctx.Page.XamlRoot, "Couldn’t Attach", new AttachmentPrepareException(AttachmentPrepareException.Reason.LimitReached, null).Message);

    private async System.Threading.Tasks.Task OpenTileAsync(DraftAttachment a)
    {
        if (a.IsLink)
        {
            // For link tiles the name holds the URL. A name that is not an absolute URI does
            // nothing.
            if (System.Uri.TryCreate(a.Name, System.UriKind.Absolute, out var uri))
                await Launcher.LaunchUriAsync(uri);
            return;
        }

        // A file that has gone from disk is ignored without any message.
        if (!System.IO.File.Exists(a.LocalFile)) return;
        // Images open in the in-app viewer as a single item. All other kinds go to
        // MediaActions.OpenAsync.
        if (a.Kind == DraftKind.Image)
            MediaViewerWindow.Show([new ViewerItem(a.Name, () => System.Threading.Tasks.Task.FromResult(a.LocalFile))], 0);
        else await MediaActions.OpenAsync(a.LocalFile, a.Name);
    }
}
