/*
 * Carries out the user actions on a saved item from the Artifacts feature: opening or sharing a
 * link, copying text, jumping to the source chat, and sharing, saving or launching a file. File
 * actions work on a copy named after the item's label, placed in a fresh temp folder, so the
 * stored file is never renamed or changed. Window-bound calls use the supplied window or fall back
 * to App.Window. Sharing attaches a one-shot handler before showing the share UI, and the handler
 * fills in the data when the system asks for it. Dialogs go through SafeDialog, failures while
 * saving are written to the app log under one area, and Glyph picks a row icon.
 */
using Taltedex.Core.Artifacts;

using IxdaZo.Services;
using IxdaZo.Shell;

using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.Windows.Storage.Pickers;

using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Windows.ApplicationModel.DataTransfer;
using Windows.Storage;
using Windows.System;

namespace IxdaZo.Features.Artifacts;

internal static class ArtifactActions
{
    private const string Area = "artifacts";

    /// <summary>
    /// A null window falls back to App.Window, so the share calls get a handle even when the caller
    /// passes none.
    /// </summary>
    public static IntPtr Handle(Microsoft.UI.Xaml.Window window) => WinRT.Interop.WindowNative.GetWindowHandle(window ?? App.Window);

    public static void OpenOutside(string value)
    {
        // Only absolute http and https links are launched, and any other value is silently
        // ignored; the launch is not awaited.
        if (Uri.TryCreate(value, UriKind.Absolute, out var uri) && (uri.Scheme == "http" || uri.Scheme == "https")) _ = Launcher.LaunchUriAsync(uri);
    }

    public static void Copy(string text) => SafeClipboard.TrySetText(text);

    /// <summary>
    /// A record with no profile opens under "default".
    /// </summary>
    public static void ShowInChat(ArtifactRecord record) =>
        Navigator.Go(new ChatDestination(record.Profile ?? "default", record.SessionId, record.SessionTitle, ""));

    // The on-disk file keeps its name; sharing / pickers want a clean one. Copy it aside with the
    // user's label on it and the right extension.
    private static string Named(string path, string name)
    {
        // Each call gets its own GUID-named folder, so two items with the same label never
        // overwrite each other's copy.
        var folder = Path.Combine(Path.GetTempPath(), "HQNShare-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(folder);
        // An empty label falls back to the source file name, and each invalid file-name character
        // becomes '_', so "Q1/Q2 report.pdf" becomes "Q1_Q2 report.pdf".
        var leaf = new string((name.Length > 0 ? name : Path.GetFileName(path)).Select(c => Path.GetInvalidFileNameChars().Contains(c) ? '_' : c).ToArray());
        if (Path.GetExtension(leaf).Length == 0) leaf += Path.GetExtension(path);
        var dst = Path.Combine(folder, leaf);
        File.Copy(path, dst, overwrite: true);
        return dst;
    }

    public static async Task ShareFileAsync(string path, string name, Microsoft.UI.Xaml.Window? window = null)
    {
        var file = await StorageFile.GetFileFromPathAsync(Named(path, name));
        var handle = Handle(window);
        var manager = DataTransferManagerInterop.GetForWindow(handle);
        // The handler must be attached before the share UI opens, because the UI raises
        // DataRequested to collect its content; the handler then detaches itself on its first run.
        manager.DataRequested += OnRequested;
        DataTransferManagerInterop.ShowShareUIForWindow(handle);
        void OnRequested(DataTransferManager sender, DataRequestedEventArgs args)
        {
            manager.DataRequested -= OnRequested;
            args.Request.Data.Properties.Title = file.Name;
            args.Request.Data.SetStorageItems(new[] { file });
        }
    }

    public static void ShareLink(string value, Microsoft.UI.Xaml.Window? window = null)
    {
        // Unlike OpenOutside, any absolute scheme is accepted for sharing.
        if (!Uri.TryCreate(value, UriKind.Absolute, out var url)) return;
        var handle = Handle(window);
        var manager = DataTransferManagerInterop.GetForWindow(handle);
        manager.DataRequested += OnRequested;
        DataTransferManagerInterop.ShowShareUIForWindow(handle);
        void OnRequested(DataTransferManager sender, DataRequestedEventArgs args)
        {
            manager.DataRequested -= OnRequested;
            args.Request.Data.Properties.Title = value;
            args.Request.Data.SetWebLink(url);
        }
    }

    public static async Task<bool> SaveAsAsync(string path, string name, Microsoft.UI.Xaml.Window? window = null)
    {
        var win = window ?? App.Window;
        // With no window there is nothing to own the picker, so the method reports no save.
        if (win == null) return false;
        var picker = new FileSavePicker(win.AppWindow.Id) { SuggestedStartLocation = PickerLocationId.DocumentsLibrary };
        // The extension comes from the label first, then from the path, and otherwise defaults to
        // ".bin"; label "notes" with path "x.md" gives ".md" and the choice "MD file".
        var ext = Path.GetExtension(name).Length > 0 ? Path.GetExtension(name) : Path.GetExtension(path);
        if (ext.Length == 0) ext = ".bin";
        picker.FileTypeChoices.Add(ext.TrimStart('.').ToUpperInvariant() + " file", new[] { ext });
        picker.SuggestedFileName = Path.GetFileNameWithoutExtension(name.Length > 0 ? name : path);
        try
        {
            var dest = await picker.PickSaveFileAsync();
            if (dest == null || string.IsNullOrEmpty(dest.Path)) return false;
            // The original path is copied, not a renamed temp copy, to wherever the user picked.
            File.Copy(path, dest.Path, overwrite: true);
            return true;
        }
        catch (Exception ex) { AppLog.Error(Area, ex); return false; }
    }

    public static async Task OpenInDefaultAppAsync(string path, string name)
    {
        var file = await StorageFile.GetFileFromPathAsync(Named(path, name));
        // If no default app handles the file, it is launched again with the application picker;
        // the second result is ignored.
        if (!await Launcher.LaunchFileAsync(file)) _ = await Launcher.LaunchFileAsync(file, new LauncherOptions { DisplayApplicationPicker = true });
    }

    public static Task AlertAsync(XamlRoot root, string title, string message) =>
        SafeDialog.ShowAsync(root, new ContentDialog { Title = title, Content = new TextBlock { Text = message, TextWrapping = TextWrapping.Wrap }, CloseButtonText = "OK", DefaultButton = ContentDialogButton.Close });

    public static async Task<bool> ConfirmRemoveAsync(XamlRoot root, ArtifactRecord record)
    {
        var dialog = new ContentDialog
        {
            Title = ArtifactPageWords.RemoveTitle(record.Label),
            Content = new TextBlock { Text = "It’s removed from Artifacts, Tiles and Bot Info in every chat that names it. The file or link itself isn’t deleted. This can’t be undone.", TextWrapping = TextWrapping.Wrap },
            PrimaryButtonText = "Remove Artifact", CloseButtonText = "Cancel", DefaultButton = ContentDialogButton.Close,
        };
        // Only the primary button counts as consent; Cancel is the default button, so a dismissed
        // dialog returns false.
        return await SafeDialog.ShowAsync(root, dialog) == ContentDialogResult.Primary;
    }

    // SF Symbol → Segoe Fluent glyph, so the rows keep their "this is a link / a photo / a PDF /
    // a spreadsheet" look.
    public static string Glyph(string symbol) => symbol switch
    {
        "link" => "\uE71B",            // Link
        "photo" => "\uEB9F",
        "safari" => "\uE774",          // Globe
        "doc.text" => "\uE8A5",        // Document
        "doc.richtext" => "\uEA90",
        "tablecells" => "\uE80A",
        "music.note" => "\uE8D6",
        "film" => "\uE8B2",
        "doc.zipper" => "\uE7B8",
        _ => "\uE7C3",                 // Page
    };

    /// <summary>
    /// Notes go under the same "artifacts" area as the save errors.
    /// </summary>
    public static void Log(string text) => AppLog.Note(Area, text);
}
