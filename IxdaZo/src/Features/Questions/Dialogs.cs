using System;
using System.Threading.Tasks;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;

namespace IxdaZo.Features.Questions;

/// Serialises `ContentDialog`s. XAML allows one per window, and a standing queue can
/// deliver a second event while the first is still on screen — opening two would
/// throw. Everything that shows a dialog routes through here.
internal static class Dialogs
{
    private static ContentDialog? _open;

    public static bool Busy => _open is not null;

    /// Shows `dialog`, or returns `ContentDialogResult.None` without showing it when
    /// another is up (or there is no root) and for any error raised while shown.
    /// Callers must treat None as a dismissal.
    public static async Task<ContentDialogResult> ShowAsync(ContentDialog dialog, XamlRoot? root)
    {
        // A refused dialog returns before its XamlRoot is set, so it is never touched.
        if (root is null || _open is not null) return ContentDialogResult.None;
        dialog.XamlRoot = root;
        // _open is claimed before the await, so a call arriving while this dialog is up sees Busy
        // and gets None.
        _open = dialog;
        // _open is cleared afterwards only if it still names this dialog.
        try { return await dialog.ShowAsync(); }
        catch (Exception) { return ContentDialogResult.None; }
        finally { if (_open == dialog) _open = null; }
    }

    public static void Hide(ContentDialog dialog)
    {
        // Dialogs that are not the open one are ignored, including ones already closed.
        if (_open == dialog) dialog.Hide();
    }

    /// <summary>
    /// Close is the default button, so Enter cancels. A refused or failed dialog counts as false.
    /// </summary>
    public static async Task<bool> ConfirmAsync(XamlRoot? root, string title, string message, string primary, string cancel = "Cancel")
        => await ShowAsync(new ContentDialog
        {
            Title = title,
            Content = new TextBlock { Text = message, TextWrapping = TextWrapping.Wrap, IsTextSelectionEnabled = true },
            PrimaryButtonText = primary,
            CloseButtonText = cancel,
            DefaultButton = ContentDialogButton.Close,
        }, root) == ContentDialogResult.Primary;
}
