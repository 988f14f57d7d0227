/*
 * Shows content dialogs one at a time per window. WinUI allows one open ContentDialog per window and
 * throws when a second one opens, so each call waits its turn behind the dialog already showing there. A dialog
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
    static readonly System.Runtime.CompilerServices.ConditionalWeakTable<XamlRoot, SemaphoreSlim> Turns = new();

    public static async Task<ContentDialogResult> ShowAsync(XamlRoot? root, ContentDialog dialog)
    {
        root ??= dialog.XamlRoot;
        if (root is null || AppShutdown.Stopping) return ContentDialogResult.None;
        var turn = Turns.GetValue(root, _ => new SemaphoreSlim(1, 1));
        await turn.WaitAsync();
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
            turn.Release();
        }
    }
}
