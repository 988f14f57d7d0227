/*
 * Collects the actions every attachment viewer offers: decoding a preview bitmap, showing alert
 * and retry dialogs, and saving, sharing, copying or opening a file. Save reads straight from the
 * download path, while share, clipboard copy and the system launch each use a fresh copy from
 * NamedCopy that carries the display name. Window-bound steps fall back to App.Window.
 */
using Taltedex.Core.Artifacts;
using Taltedex.Core.Attachments;
using IxdaZo.Services;
using IxdaZo.Shell;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media.Imaging;
using Microsoft.Windows.Storage.Pickers;
using Windows.ApplicationModel.DataTransfer;
using Windows.Storage;
using Windows.Storage.Streams;
using Windows.System;

namespace IxdaZo.Features.Attachments;

/// <summary>User actions shared by every viewer.</summary>
internal static class MediaActions
{
    public static nint WindowHandle(Window? window = null) => WinRT.Interop.WindowNative.GetWindowHandle(window ?? App.Window!);

    /// <summary>Decode a display-sized image.</summary>
    public static async Task<BitmapImage?> BitmapAsync(string path, int decodeWidth)
    {
        if (string.IsNullOrEmpty(path)) throw new FileNotFoundException("Empty image path.");
        // Opened asynchronously and shared for read, write and delete, so the preview doesn't
        // block a writer or deleter of the same file.
        FileStream stream = new(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete, 4096, true);
        try
        {
            Windows.Storage.Streams.IRandomAccessStream access = stream.AsRandomAccessStream();
            using (access)
            {
                BitmapImage bitmap = new();
                // A width of zero or less leaves DecodePixelWidth unset, so the image decodes at
                // full size.
                if (decodeWidth > 0) bitmap.DecodePixelWidth = decodeWidth;
                await bitmap.SetSourceAsync(access);
                return bitmap;
            }
        }
        finally
        {
            await stream.DisposeAsync();
        }
    }

    /// <summary>Non-fatal dialog.</summary>
    public static Task AlertAsync(XamlRoot root, string title, string message)
        => SafeDialog.ShowAsync(root, new ContentDialog
        {
            Title = title,
            Content = new TextBlock { Text = message, TextWrapping = TextWrapping.Wrap },
            CloseButtonText = "OK",
            DefaultButton = ContentDialogButton.Close,
        });

    /// <summary>Ask whether to retry a failed step.</summary>
    public static async Task FailureAsync(XamlRoot root, string title, string message, Func<Task> retry)
    {
        ContentDialog dialog = new()
        {
            Title = title,
            Content = new TextBlock { Text = message, TextWrapping = TextWrapping.Wrap },
            CloseButtonText = "Cancel",
            PrimaryButtonText = "Try Again",
            DefaultButton = ContentDialogButton.Primary,
        };
        // Retry runs only on Try Again; Cancel or any other close just returns, and the retry is
        // awaited once, not looped.
        if (await SafeDialog.ShowAsync(root, dialog) == ContentDialogResult.Primary) await retry();
    }

    /// <summary>Copy a download into its own temp folder under its real name — something to save
    /// or share always exists, named the way the user expects. The download's extension is added
    /// when the name doesn't carry it, so the copy stays renderable.</summary>
    public static string NamedCopy(string path, string name)
    {
        // Each call gets its own GUID-named folder, so the copy can keep the exact display name
        // without clashing with an earlier copy of the same name.
        string folder = Path.Combine(Path.GetTempPath(), "HQNShare-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(folder);
        string safe = AttachmentCenter.SafeName(string.IsNullOrWhiteSpace(name) ? Path.GetFileName(path) : name);
        string extension = Path.GetExtension(path);
        // The extension is added only when it exists, the name lacks it, and MediaKinds and
        // FileWindowRoute class the name with that extension as an Office file shown extracted;
        // otherwise the safe name stands.
        if (extension.Length > 0
            && !safe.EndsWith(extension, StringComparison.OrdinalIgnoreCase)
            && MediaKinds.Kind(safe + extension) == MediaKind.Office
            && FileWindowRoute.For(safe + extension, 1) == FileWindowShows.Extracted)
            safe += extension;
        string copy = Path.Combine(folder, safe);
        File.Copy(path, copy, true);
        return copy;
    }

    /// <summary>Save a copy to a user-chosen file, with the picker owned by the given window
    /// (the main one by default).</summary>
    public static async Task<bool> SaveAsAsync(string path, string name, Microsoft.UI.Xaml.Window? window = null)
    {
        Microsoft.UI.Xaml.Window owner = window ?? App.Window!;
        if (owner == null) return false;
        FileSavePicker picker = new(owner.AppWindow.Id)
        {
            SuggestedStartLocation = PickerLocationId.PicturesLibrary,
        };
        // The offered type comes from the name, then the path, then .bin: a name of photo.png
        // gives a "PNG file" choice of .png and a suggested name of photo.
        string extension = Path.GetExtension(name).Length > 0 ? Path.GetExtension(name) : Path.GetExtension(path);
        if (extension.Length == 0) extension = ".bin";
        picker.FileTypeChoices.Add(extension.TrimStart('.').ToUpperInvariant() + " file", [extension]);
        picker.SuggestedFileName = Path.GetFileNameWithoutExtension(name.Length > 0 ? name : path);
        // Cancelling returns false; an exception from picking or copying is logged and returns
        // false, while one from building the picker reaches the caller.
        try
        {
            var result = await picker.PickSaveFileAsync();
            if (result == null || string.IsNullOrEmpty(result.Path)) return false;
            File.Copy(path, result.Path, true);
            return true;
        }
        catch (Exception ex)
        {
            AppLog.Error("attachments", ex);
            return false;
        }
    }

    /// <summary>Show the system share sheet for a named copy of the file.</summary>
    public static async Task ShareAsync(string path, string name, Microsoft.UI.Xaml.Window? window = null)
    {
        string copy = NamedCopy(path, name);
        StorageFile file = await StorageFile.GetFileFromPathAsync(copy);
        nint hwnd = WindowHandle(window);
        DataTransferManager manager = DataTransferManagerInterop.GetForWindow(hwnd);
        // The handler is attached before the share UI is shown so it is in place when the sheet
        // asks for data.
        manager.DataRequested += OnDataRequested;
        DataTransferManagerInterop.ShowShareUIForWindow(hwnd);
        void OnDataRequested(DataTransferManager sender, DataRequestedEventArgs args)
        {
            // It unsubscribes on its first call, so a later share from the same window doesn't
            // also hand over this file.
            manager.DataRequested -= OnDataRequested;
            args.Request.Data.Properties.Title = Path.GetFileName(copy);
            args.Request.Data.SetStorageItems([file]);
            if (MediaKinds.Kind(copy) == MediaKind.Image)
                args.Request.Data.SetBitmap(RandomAccessStreamReference.CreateFromFile(file));
        }
    }

    /// <summary>Put the image and the file itself on the clipboard.</summary>
    public static async Task CopyImageAsync(string path, string name)
    {
        // The clipboard gets the named copy, so a pasted file carries the display name; the bitmap
        // is set whatever the file's kind.
        StorageFile file = await StorageFile.GetFileFromPathAsync(NamedCopy(path, name));
        DataPackage package = new() { RequestedOperation = DataPackageOperation.Copy };
        package.SetBitmap(RandomAccessStreamReference.CreateFromFile(file));
        package.SetStorageItems([file]);
        SafeClipboard.TrySetContent(package);
    }

    public static void CopyText(string text) => SafeClipboard.TrySetText(text);

    /// <summary>Open with the system, offering the app picker when the default launch fails.</summary>
    public static async Task OpenAsync(string path, string name)
    {
        // A file with its own focused window opens there first.
        if (FileWindows.Open?.Invoke(path, name, null) == true) return;
        // Reached when no file window took the file, including when FileWindows.Open is null,
        // since the null-conditional result is then not true.
        StorageFile file = await StorageFile.GetFileFromPathAsync(NamedCopy(path, name));
        bool opened = await Launcher.LaunchFileAsync(file);
        // A failed default launch retries once with the application picker shown; the log records
        // only the first attempt's result.
        if (!opened) await Launcher.LaunchFileAsync(file, new LauncherOptions { DisplayApplicationPicker = true });
        AppLog.Note("attachments", $"opened a {MediaKinds.Kind(path)} file: {opened}");
    }
}
