/*
 * Carries out settings-file interactions on screen: confirmation dialogs, a JSON save picker that
 * writes bytes, an open picker that reads bytes, failure dialogs, success reporting and
 * screen-reader notifications. Pickers are owned by the settings window while it shows, otherwise
 * by the main window. Static overrides replace the picker paths entirely. Picker and file errors
 * are logged and returned as false or null rather than thrown.
 */
using Microsoft.Windows.Storage.Pickers;
using System.Runtime.InteropServices;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using IxdaZo.Services;
using Taltedex.Core.Settings;

namespace IxdaZo.Features.Settings;

/// <summary>
/// Real UI mediator for settings file actions.  Core owns interaction order and pure archive
/// policies; this class only realises confirmation, save/open dialogs, and truthful local results.
/// </summary>
internal sealed class SettingsFileUi : ISettingsFileUi
{
    private readonly FrameworkElement host;
    /// <summary>
    /// Receives the title and detail passed to Done.
    /// </summary>
    private readonly Action<string, string> success;

    public SettingsFileUi(FrameworkElement host, Action<string, string> hud)
    {
        this.host = host;
        success = hud;
    }

    private static Window? OwnerWindow() => (Window?)SettingsWindow.Showing ?? App.Window;

    // Narrow test seams: when unset, save/open use the WinAppSDK FileSavePicker/FileOpenPicker.
    internal static Func<string, byte[], Task<bool>>? SaveOverride { get; set; }
    internal static Func<Task<PickedSettingsFile>>? PickOverride { get; set; }

    public async Task<bool> ConfirmAsync(string title, string? message, string action)
    {
        // Making Cancel the default means pressing Enter does not run the action; only the primary
        // button returns true.
        var dialog = new ContentDialog
        {
            Title = title,
            PrimaryButtonText = action,
            CloseButtonText = "Cancel",
            DefaultButton = ContentDialogButton.Close
        };
        if (message is not null)
            dialog.Content = new TextBlock { Text = message, TextWrapping = TextWrapping.Wrap };
        return await SafeDialog.ShowAsync(host.XamlRoot, dialog) == ContentDialogResult.Primary;
    }

    public async Task<bool> SaveAsync(string fileName, byte[] data)
    {
        var save = SaveOverride;
        // An override skips the owner-window check and the picker.
        if (save is not null) return await save(fileName, data);
        var owner = OwnerWindow();
        // With no owner window, the picker cannot be parented, so the save reports false without
        // showing anything.
        if (owner is null) return false;
        var picker = new FileSavePicker(owner.AppWindow.Id)
        {
            SuggestedStartLocation = PickerLocationId.DocumentsLibrary
        };
        picker.FileTypeChoices.Add("JSON", new List<string> { ".json" });
        // The extension is stripped because the JSON file-type choice supplies .json.
        picker.SuggestedFileName = Path.GetFileNameWithoutExtension(fileName);
        try
        {
            var file = await picker.PickSaveFileAsync();
            // Cancelling the picker yields null, which reports false.
            if (file is null || string.IsNullOrEmpty(file.Path)) return false;
            await File.WriteAllBytesAsync(file.Path, data);
            return true;
        }
        catch (Exception ex) { AppLog.Error("settings", ex); return false; }
    }

    public async Task<PickedSettingsFile> PickAsync()
    {
        var choose = PickOverride;
        if (choose is not null) return await choose();
        var owner = OwnerWindow();
        // Null (with the warning suppressed) means no owner, a picker error or a cancel; a read
        // failure instead returns a PickedSettingsFile with null bytes.
        if (owner is null) return null!;
        var picker = new FileOpenPicker(owner.AppWindow.Id) { ViewMode = PickerViewMode.List, SuggestedStartLocation = PickerLocationId.DocumentsLibrary };
        picker.FileTypeFilter.Add(".json");
        PickFileResult? file;
        try
        {
            file = await picker.PickSingleFileAsync();
        }
        catch (Exception ex) { AppLog.Error("settings", ex); return null!; }
        if (file is null || string.IsNullOrEmpty(file.Path)) return null!;
        // Only IO, access and COM errors are caught here; other exceptions propagate to the
        // caller.
        try { return new PickedSettingsFile(await File.ReadAllBytesAsync(file.Path)); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or COMException)
        { AppLog.Note("settings", "import read failed: " + ex.GetType().Name); return new PickedSettingsFile(null); }
    }

    /// <summary>
    /// async void lets callers fire and forget, so the try/catch keeps dialog exceptions from
    /// escaping to the synchronization context.
    /// </summary>
    public async void Fail(string title, string reason)
    {
        try
        {
            var dialog = new ContentDialog { Title = title, Content = new TextBlock { Text = reason, TextWrapping = TextWrapping.Wrap },
                CloseButtonText = "OK", DefaultButton = ContentDialogButton.Close };
            await SafeDialog.ShowAsync(host.XamlRoot, dialog);
        }
        catch (Exception ex)
        {
            AppLog.Error("settings", ex);
        }
    }

    public void Done(string title, string detail) => success(title, detail);

    public static void Announce(FrameworkElement element, string text)
    {
        // Does nothing when the element has no automation peer; ImportantMostRecent with a fixed
        // activity id lets a newer status replace a pending one.
        Microsoft.UI.Xaml.Automation.Peers.FrameworkElementAutomationPeer
            .FromElement(element)?
            .RaiseNotificationEvent(
                Microsoft.UI.Xaml.Automation.Peers.AutomationNotificationKind.ActionCompleted,
                Microsoft.UI.Xaml.Automation.Peers.AutomationNotificationProcessing.ImportantMostRecent,
                text,
                "settings.file-status");
    }
}
