/*
 * Implements the settings-file transfer interface on WinUI with native save and open pickers for
 * JSON, a confirmation dialog, a failure dialog, a toast passed through a host callback, and a
 * screen-reader notification. Both dialogs need the host element's XamlRoot and give up quietly
 * without it. The pickers are bound to the app window's handle before they are shown. When the
 * static overrides are set, they replace the save and pick paths entirely.
 */
using System.Runtime.InteropServices;
using Taltedex.Core.Settings;
using IxdaZo.Services;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation.Peers;
using Microsoft.UI.Xaml.Controls;
using Windows.Storage;
using Windows.Storage.Pickers;
using Windows.Storage.Streams;
using WinRT.Interop;

namespace IxdaZo.Features.Settings;

/// <summary>The WinUI half of the settings-file transfer: a native file picker,
/// a confirmation dialog, and a polite alert that can be raised on a given
/// control.</summary>
internal sealed class SettingsFileUi : ISettingsFileUi
{
    private readonly FrameworkElement _host;
    private readonly Action<string, string> _hud;

    public SettingsFileUi(FrameworkElement host, Action<string, string> hud)
    {
        _host = host;
        _hud = hud;
    }

    /// <summary>
    /// Desktop WinUI pickers must be tied to a window handle before they are shown, so both pickers
    /// pass this to InitializeWithWindow.
    /// </summary>
    private static nint Window() => WindowNative.GetWindowHandle(App.Window);

    // Test seam.
    internal static Func<string, byte[], Task<bool>>? SaveOverride { get; set; }
    /// <summary>
    /// These are static, so they are shared by every instance.
    /// </summary>
    internal static Func<Task<PickedSettingsFile>>? PickOverride { get; set; }

    public async Task<bool> ConfirmAsync(string title, string message, string action)
    {
        XamlRoot? root = _host.XamlRoot;
        // A host that is not yet in the visual tree has no XamlRoot, and this counts as the user
        // declining.
        if (root is null) return false;
        // The default button is Close, so pressing Enter cancels rather than confirms.
        var dialog = new ContentDialog
        {
            Title = title,
            PrimaryButtonText = action,
            CloseButtonText = "Cancel",
            DefaultButton = ContentDialogButton.Close,
            XamlRoot = root
        };
        if (message is not null)
            dialog.Content = new TextBlock { Text = message, TextWrapping = TextWrapping.Wrap };

        // Only one ContentDialog can be open at a time, so a failure to show is treated as a
        // decline.
        try { return await dialog.ShowAsync() == ContentDialogResult.Primary; }
        catch (Exception e) when (e is InvalidOperationException or COMException) { return false; }
    }

    public async Task<bool> SaveAsync(string fileName, byte[] data)
    {
        // The override receives the full file name, extension included.
        if (SaveOverride is { } save) return await save(fileName, data);

        var picker = new FileSavePicker { SuggestedStartLocation = PickerLocationId.DocumentsLibrary };
        picker.FileTypeChoices.Add("JSON", new List<string> { ".json" });
        // The .json extension comes from the type choice, so "prefs.json" is suggested as "prefs".
        picker.SuggestedFileName = Path.GetFileNameWithoutExtension(fileName);
        InitializeWithWindow.Initialize(picker, Window());

        StorageFile? file = await picker.PickSaveFileAsync();
        // A null file means the user cancelled the picker.
        if (file is null) return false;
        await FileIO.WriteBytesAsync(file, data);
        return true;
    }

    public async Task<PickedSettingsFile?> PickAsync()
    {
        if (PickOverride is { } pick) return await pick();

        var picker = new FileOpenPicker { ViewMode = PickerViewMode.List, SuggestedStartLocation = PickerLocationId.DocumentsLibrary };
        picker.FileTypeFilter.Add(".json");
        InitializeWithWindow.Initialize(picker, Window());

        StorageFile? file = await picker.PickSingleFileAsync();
        // A cancelled pick returns null, which is distinct from a PickedSettingsFile carrying null
        // bytes.
        if (file is null) return null;
        try
        {
            IBuffer buffer = await FileIO.ReadBufferAsync(file);
            // The array is sized from the buffer length, so ReadBytes fills it exactly.
            var bytes = new byte[buffer.Length];
            using var reader = DataReader.FromBuffer(buffer);
            reader.ReadBytes(bytes);
            return new PickedSettingsFile(bytes);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or COMException)
        {
            // A failed read is a genuine "this is not a file I can use", not a
            // cancellation — say so, once, in the log.
            AppLog.Note("settings", $"import read failed: {e.GetType().Name}");
            // Null bytes tell the caller the file was picked but could not be read.
            return new PickedSettingsFile(null);
        }
    }

    /// <summary>
    /// The caller cannot await this method, so it returns before the dialog closes.
    /// </summary>
    public async void Fail(string title, string reason)
    {
        XamlRoot? root = _host.XamlRoot;
        if (root is null) return;
        var dialog = new ContentDialog
        {
            Title = title,
            Content = new TextBlock { Text = reason, TextWrapping = TextWrapping.Wrap },
            CloseButtonText = "OK",
            DefaultButton = ContentDialogButton.Close,
            XamlRoot = root
        };
        try { await dialog.ShowAsync(); }
        catch (Exception e) when (e is InvalidOperationException or COMException) { }
    }

    /// <summary>Confirmation toast for a completed transfer.</summary>
    public void Done(string title, string detail)
    {
        // Forwards to the callback supplied to the constructor.
        _hud(title, detail);
    }

    /// <summary>The live-region equivalent for a transfer outcome, raised on
    /// the given element.</summary>
    public static void Announce(FrameworkElement element, string text)
        => FrameworkElementAutomationPeer.FromElement(element)?.RaiseNotificationEvent(
            AutomationNotificationKind.ActionCompleted, AutomationNotificationProcessing.ImportantMostRecent,
            text, "settings.file-status");
}
