using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media.Imaging;
using Windows.ApplicationModel.DataTransfer;
using Windows.Foundation;
using Windows.Storage;
using Windows.Storage.Pickers;
using Windows.Storage.Streams;
using Windows.System;
using Taltedex.Core.Artifacts;
using Taltedex.Core.Attachments;
using WinRT.Interop;

namespace IxdaZo.Features.Attachments;

/// <summary>Platform actions shared by transcript and composer chips: system open, save,
/// share, image copy, and decoded bitmaps.</summary>
internal static class MediaActions
{
    /// <summary>A decoded bitmap is reused while it is still alive, so showing the same
    /// picture again does not re-decode it.</summary>
    private static readonly Dictionary<(string Path, int Width), WeakReference<BitmapImage>> Bitmaps = new();

    /// <summary>The window a picker or the share sheet anchors to — the given window, else
    /// the app window.</summary>
    public static IntPtr WindowHandle(Window? window = null) => WindowNative.GetWindowHandle(window ?? App.Window);

    /// <summary>
    /// Decodes the image at path, scaled to decodeWidth pixels wide. A width of 0 or less keeps the
    /// native size and is cached under its own key.
    /// </summary>
    public static async Task<BitmapImage?> BitmapAsync(string path, int decodeWidth)
    {
        // Entries are keyed by path and decode width, so one picture shown at two sizes is decoded
        // twice. A dead entry stays until the same key is decoded again and overwrites it.
        if (Bitmaps.TryGetValue((path, decodeWidth), out var reference) && reference.TryGetTarget(out var existing))
            return existing;
        var file = await StorageFile.GetFileFromPathAsync(path);
        using var stream = await file.OpenReadAsync();
        var bitmap = new BitmapImage();
        if (decodeWidth > 0) bitmap.DecodePixelWidth = decodeWidth;
        await bitmap.SetSourceAsync(stream);
        Bitmaps[(path, decodeWidth)] = new WeakReference<BitmapImage>(bitmap);
        return bitmap;
    }

    /// <summary>Plain one-button dialog.</summary>
    public static async Task AlertAsync(XamlRoot? root, string title, string message)
    {
        // Without a XamlRoot there is nothing to anchor the dialog to, so nothing is shown.
        if (root is null) return;
        var dialog = new ContentDialog
        {
            Title = title,
            Content = new TextBlock { Text = message, TextWrapping = Microsoft.UI.Xaml.TextWrapping.Wrap },
            CloseButtonText = "OK",
            DefaultButton = ContentDialogButton.Close,
            XamlRoot = root,
        };
        // WinUI allows only one open ContentDialog at a time. A failure to show is swallowed, so
        // the alert is dropped instead of crashing.
        try { await dialog.ShowAsync(); } catch (Exception ex) when (ex is InvalidOperationException or System.Runtime.InteropServices.COMException) { }
    }

    /// <summary>Share/save failures get a Try Again affordance.</summary>
    public static async Task FailureAsync(XamlRoot? root, string title, string message, Func<Task> retry)
    {
        if (root is null) return;
        var dialog = new ContentDialog
        {
            Title = title,
            Content = new TextBlock { Text = message, TextWrapping = Microsoft.UI.Xaml.TextWrapping.Wrap },
            CloseButtonText = "Cancel",
            PrimaryButtonText = "Try Again",
            DefaultButton = ContentDialogButton.Primary,
            XamlRoot = root,
        };
        try
        {
            // The retry runs inside the try, so its own InvalidOperationException or COMException
            // is swallowed too.
            if (await dialog.ShowAsync() == ContentDialogResult.Primary) await retry();
        }
        catch (Exception ex) when (ex is InvalidOperationException or System.Runtime.InteropServices.COMException) { }
    }

    /// <summary>A temp copy carrying the real filename — a stored file keeps its storage
    /// name, and a shared file is only as good as the name a friend receives.</summary>
    public static string NamedCopy(string path, string name)
    {
        // A fresh GUID folder per call keeps copies with the same display name from colliding or
        // replacing one another.
        var directory = Path.Combine(Path.GetTempPath(), "HQNShare-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(directory);
        var safe = AttachmentCenter.SafeName(string.IsNullOrWhiteSpace(name) ? Path.GetFileName(path) : name);
        var extension = Path.GetExtension(path);
        // The stored file's extension is appended only when the display name lacks it, is not a
        // known media kind, and would route to the text view. This lets the system handler still
        // recognise the file.
        if (extension is { Length: > 0 } && !safe.EndsWith(extension, StringComparison.OrdinalIgnoreCase)
            && MediaKinds.Kind(safe) == MediaKind.Unsupported && FileWindowRoute.For(safe, 1) == FileWindowShows.Text)
            safe += extension;
        var target = Path.Combine(directory, safe);
        File.Copy(path, target, overwrite: true);
        return target;
    }

    /// <summary>Save As: pick a file named like the original and copy the stored file over
    /// it; returns whether a file was saved.</summary>
    public static async Task<bool> SaveAsAsync(string path, string name, Window? window = null)
    {
        var picker = new FileSavePicker { SuggestedStartLocation = PickerLocationId.PicturesLibrary };
        // The name's extension wins over the stored path's. The picker needs at least one file
        // type, hence ".bin". For example, "report.pdf" gives the choice "PDF file" with ".pdf".
        var extension = Path.GetExtension(name).Length > 0 ? Path.GetExtension(name) : Path.GetExtension(path);
        if (extension.Length == 0) extension = ".bin";
        picker.FileTypeChoices.Add(extension.TrimStart('.').ToUpperInvariant() + " file", new List<string> { extension });
        picker.SuggestedFileName = Path.GetFileNameWithoutExtension(name.Length > 0 ? name : path);
        InitializeWithWindow.Initialize(picker, WindowHandle(window)); // the SDK says pickers are not initialized by default
        var destination = await picker.PickSaveFileAsync();
        if (destination is null) return false;                  // cancel
        var source = await StorageFile.GetFileFromPathAsync(path);
        await source.CopyAndReplaceAsync(destination);          // overwrite like any Save dialog
        return true;
    }

    public static async Task ShareAsync(string path, string name, Window? window = null)
    {
        var copy = NamedCopy(path, name);
        var file = await StorageFile.GetFileFromPathAsync(copy);
        var handle = WindowHandle(window);
        var manager = DataTransferManagerInterop.GetForWindow(handle);
        // Declared before assignment so the lambda can refer to itself when unsubscribing.
        TypedEventHandler<DataTransferManager, DataRequestedEventArgs>? handler = null;
        handler = (_, args) =>
        {
            manager.DataRequested -= handler; // one-shot handler
            args.Request.Data.Properties.Title = Path.GetFileName(copy);
            args.Request.Data.SetStorageItems(new IStorageItem[] { file });
            // Images also go as a bitmap for share targets that take no files.
            if (Taltedex.Core.Attachments.MediaKinds.Kind(copy) == MediaKind.Image)
                args.Request.Data.SetBitmap(RandomAccessStreamReference.CreateFromFile(file));
        };
        // Subscribes before the share UI opens, because the sheet raises DataRequested.
        manager.DataRequested += handler;
        DataTransferManagerInterop.ShowShareUIForWindow(handle);
    }

    public static async Task CopyImageAsync(string path, string name)
    {
        var copy = NamedCopy(path, name);
        var file = await StorageFile.GetFileFromPathAsync(copy);
        var package = new DataPackage { RequestedOperation = DataPackageOperation.Copy };
        package.SetBitmap(RandomAccessStreamReference.CreateFromFile(file));
        package.SetStorageItems(new IStorageItem[] { file });
        Clipboard.SetContent(package);
        Clipboard.Flush(); // persist past the process exit
    }

    public static void CopyText(string text)
    {
        var package = new DataPackage();
        package.SetText(text);
        Clipboard.SetContent(package);
    }

    /// <summary>Open: the app's file window first, else the system handler with a named
    /// copy so the title matches the attachment, falling back to the Windows app picker.
    /// The outcome is recorded in the app log.</summary>
    public static async Task OpenAsync(string path, string name)
    {
        // the system-launch paths below are the fallback for when the file window declines
        if (IxdaZo.Shell.FileWindows.Open?.Invoke(path, name, null) == true) return;
        var file = await StorageFile.GetFileFromPathAsync(NamedCopy(path, name));
        var opened = await Launcher.LaunchFileAsync(file);
        // The app picker is tried only when the default launch fails. The log records only the
        // first attempt.
        if (!opened) await Launcher.LaunchFileAsync(file, new LauncherOptions { DisplayApplicationPicker = true });
        Services.AppLog.Note("attachments", $"opened a {Taltedex.Core.Attachments.MediaKinds.Kind(path)} file: {opened}");
    }
}
