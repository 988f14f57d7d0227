/*
 * Copies text to the clipboard, or writes it to a temporary .txt file and opens the system share
 * sheet for the app window, falling back to a clipboard copy when there is no window.
 */
using System.IO;
using System.Threading.Tasks;
using Windows.ApplicationModel.DataTransfer;
using Windows.Storage;
using WinRT.Interop;

namespace IxdaZo.Features.Insights;

internal static class Share
{
    public static void Copy(string text)
    {
        var package = new DataPackage();
        package.SetText(text);
        Clipboard.SetContent(package);
    }

    public static async Task TextFileAsync(string text, string name)
    {
        var folder = Path.Combine(Path.GetTempPath(), "command-center-share");
        Directory.CreateDirectory(folder);
        // The name is also the file name, so sharing under the same name overwrites the earlier
        // file.
        var path = Path.Combine(folder, name + ".txt");
        await File.WriteAllTextAsync(path, text);
        if (App.Window is not { } window)
        {
            Copy(text);
            return;
        }
        var file = await StorageFile.GetFileFromPathAsync(path);
        var hwnd = WindowNative.GetWindowHandle(window);

        // Removes itself on the first request so repeated shares do not pile up handlers.
        void OnRequested(DataTransferManager sender, DataRequestedEventArgs e)
        {
            sender.DataRequested -= OnRequested;
            e.Request.Data.Properties.Title = name;
            e.Request.Data.SetStorageItems([file]);
        }

        // The handler is attached before the share UI opens so it is in place when the request
        // comes.
        DataTransferManagerInterop.GetForWindow(hwnd).DataRequested += OnRequested;
        DataTransferManagerInterop.ShowShareUIForWindow(hwnd);
    }
}
