/*
 * Shows content dialogs one at a time. WinUI allows one open ContentDialog per window and throws
 * when a second one opens, so each call waits its turn behind the dialog already showing. A dialog
 * with no root, or one asked for while the app is stopping, is not shown and answers None.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;

namespace IxdaZo.Services;

public static class SafeDialog
{
    static readonly SemaphoreSlim Turn = new(1, 1);

    public static async Task<ContentDialogResult> ShowAsync(XamlRoot? root, ContentDialog dialog)
    {
        root ??= dialog.XamlRoot;
        if (root is null || AppShutdown.Stopping) return ContentDialogResult.None;
        await Turn.WaitAsync();
        try
        {
            // The window may have closed while this dialog waited.
            if (AppShutdown.Stopping || root.Content is null) return ContentDialogResult.None;
            dialog.XamlRoot = root;
            return await dialog.ShowAsync();
        }
        catch (Exception e) when (e is InvalidOperationException or System.Runtime.InteropServices.COMException)
        {
            AppLog.Error("dialog", e);
            return ContentDialogResult.None;
        }
        finally
        {
            Turn.Release();
        }
    }
}
