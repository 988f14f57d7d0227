using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using IxdaZo.Services;
using IxdaZo.Shell;
using Taltedex.Core.Artifacts;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using WinRT.Interop;
using Windows.ApplicationModel.DataTransfer;
using Windows.Storage;
using Windows.System;

namespace IxdaZo.Features.Artifacts;

/// <summary>Every command the Artifacts surface offers: share, open, open in chat, save,
/// copy, remove, alert.</summary>
static class ArtifactActions
{
    /// <summary>Stamp an app window's own handle onto a picker, share, or launch. An explicit
    /// window wins over App.Window.</summary>
    public static IntPtr Handle(Window window) => WindowNative.GetWindowHandle(window ?? App.Window);

    /// <summary>Open a string in the user's installed browser, after checking its shape.</summary>
    public static void OpenOutside(string value)
    {
        // Only http and https are launched; anything else is ignored.
        if (Uri.TryCreate(value, UriKind.Absolute, out var uri)
            && uri.Scheme is "http" or "https")
            _ = Launcher.LaunchUriAsync(uri);
    }

    public static void Copy(string text)
    {
        var package = new DataPackage();
        package.SetText(text);
        Clipboard.SetContent(package);
    }

    /// <summary>
    /// A record with no profile opens under "default".
    /// </summary>
    public static void ShowInChat(ArtifactRecord record) =>
        Navigator.Go(new ChatDestination(
            record.Profile ?? "default", record.SessionId, record.SessionTitle, ""));

    /// <summary>The file named as the card has it: the stored name when there is one, the
    /// path's own last component when it's empty. Both the share and the open in the default
    /// app go through here, so they cannot disagree about what the user is handing over.</summary>
    static string Named(string path, string name)
    {
        // Each call gets its own GUID-named folder, so the copy can carry the card's exact name
        // without clashing with an earlier share or open of a same-named file.
        var folder = Path.Combine(Path.GetTempPath(), "HQNShare-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(folder);
        // An empty stored name falls back to the path's last component. Invalid filename
        // characters become '_', so "a/b.txt" becomes "a_b.txt".
        var clean = new string((name.Length > 0 ? name : Path.GetFileName(path))
            .Select(c => Path.GetInvalidFileNameChars().Contains(c) ? '_' : c).ToArray());
        // A name without an extension takes the stored file's, so the copy still opens.
        if (Path.GetExtension(clean).Length == 0) clean += Path.GetExtension(path);
        var target = Path.Combine(folder, clean);
        // This copies into the temp folder, so the share target or app works on the copy rather
        // than the file at path.
        File.Copy(path, target, overwrite: true);
        return target;
    }

    public static async Task ShareFileAsync(string path, string name, Window window = null)
    {
        // The file is resolved before the share UI opens, so the handler can fill the request
        // without awaiting.
        var file = await StorageFile.GetFileFromPathAsync(Named(path, name));
        var handle = Handle(window);
        var manager = DataTransferManagerInterop.GetForWindow(handle);
        manager.DataRequested += OnShareRequested;
        DataTransferManagerInterop.ShowShareUIForWindow(handle);
        void OnShareRequested(DataTransferManager sender, DataRequestedEventArgs args)
        {
            // The handler removes itself first because the manager belongs to the window;
            // otherwise later shares from that window would run it again.
            manager.DataRequested -= OnShareRequested;
            args.Request.Data.Properties.Title = file.Name;
            args.Request.Data.SetStorageItems(new[] { file });
        }
    }

    /// <summary>Share a link through the same Windows share picker as files.</summary>
    public static void ShareLink(string value, Window window = null)
    {
        // Relative or unparsable strings return without showing the share sheet.
        if (!Uri.TryCreate(value, UriKind.Absolute, out var url)) return;
        var handle = Handle(window);
        var manager = DataTransferManagerInterop.GetForWindow(handle);
        manager.DataRequested += OnShareRequested;
        DataTransferManagerInterop.ShowShareUIForWindow(handle);
        void OnShareRequested(DataTransferManager sender, DataRequestedEventArgs args)
        {
            manager.DataRequested -= OnShareRequested;
            args.Request.Data.Properties.Title = value;
            args.Request.Data.SetWebLink(url);
        }
    }

    public static async Task<bool> SaveAsAsync(string path, string name, Window window = null)
    {
        var picker = new Windows.Storage.Pickers.FileSavePicker
        {
            SuggestedStartLocation = Windows.Storage.Pickers.PickerLocationId.DocumentsLibrary,
        };
        // The stored name's extension wins over the path's. For example, name "report" with path
        // "x.pdf" gives ".pdf" and the choice "PDF file".
        var extension = Path.GetExtension(name).Length > 0
            ? Path.GetExtension(name) : Path.GetExtension(path);
        if (extension.Length == 0) extension = ".bin";
        picker.FileTypeChoices.Add(extension.TrimStart('.').ToUpperInvariant() + " file",
            new List<string> { extension });
        // The extension is dropped because the picker appends the chosen type.
        picker.SuggestedFileName = Path.GetFileNameWithoutExtension(name.Length > 0 ? name : path);
        InitializeWithWindow.Initialize(picker, Handle(window));
        var target = await picker.PickSaveFileAsync();
        // Null means the user cancelled, and nothing is copied.
        if (target == null) return false;
        var source = await StorageFile.GetFileFromPathAsync(path);
        await source.CopyAndReplaceAsync(target);
        return true;
    }

    public static async Task OpenInDefaultAppAsync(string path, string name)
    {
        var file = await StorageFile.GetFileFromPathAsync(Named(path, name));
        // If the default launch returns false, for example when no app is associated, the launch
        // is retried with the app picker.
        if (!await Launcher.LaunchFileAsync(file))
            await Launcher.LaunchFileAsync(file, new LauncherOptions { DisplayApplicationPicker = true });
    }

    public static async Task AlertAsync(XamlRoot root, string title, string message)
    {
        if (root == null) return;
        var dialog = new ContentDialog
        {
            Title = title,
            Content = new TextBlock { Text = message, TextWrapping = TextWrapping.Wrap },
            CloseButtonText = "OK",
            DefaultButton = ContentDialogButton.Close,
            XamlRoot = root,
        };
        try { await dialog.ShowAsync(); } catch (Exception e) when (e is InvalidOperationException or System.Runtime.InteropServices.COMException) { }
    }

    /// <summary>The single approved way to remove an Artifact: confirm first, then remove.</summary>
    public static async Task<bool> ConfirmRemoveAsync(XamlRoot root, ArtifactRecord record)
    {
        // Without a root no dialog can show, so removal is reported as not confirmed.
        if (root == null) return false;
        var dialog = new ContentDialog
        {
            Title = ArtifactPageWords.RemoveTitle(record.Label),
            Content = new TextBlock
            {
                Text = "It’s removed from Artifacts, Tiles and Bot Info in every chat "
                    + "that names it. The file or link itself isn’t deleted. This can’t be undone.",
                TextWrapping = TextWrapping.Wrap,
            },
            PrimaryButtonText = "Remove Artifact",
            CloseButtonText = "Cancel",
            DefaultButton = ContentDialogButton.Close,
            XamlRoot = root,
        };
        // Only the primary button confirms. Cancel, Escape or a failed show all return false.
        try { return await dialog.ShowAsync() == ContentDialogResult.Primary; }
        catch (Exception e) when (e is InvalidOperationException or System.Runtime.InteropServices.COMException) { return false; }
    }

    /// <summary>SF Symbol name to an equivalent Segoe glyph; a miss falls back to a generic
    /// document.</summary>
    public static string Glyph(string symbol) => symbol switch
    {
        "link" => "\uE71B",
        "photo" => "\uEB9F",
        "safari" => "\uE774",
        "doc.text" => "\uE8A5",
        "doc.richtext" => "\uEA90",
        "tablecells" => "\uE80A",
        "music.note" => "\uE8D6",
        "film" => "\uE8B2",
        "doc.zipper" => "\uE7B8",
        _ => "\uE7C3",
    };

    public static void Log(string text) => AppLog.Note("artifacts", text);
}
