using Taltedex.Core.Screen;
using IxdaZo.Services;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;

namespace IxdaZo.Features.Screen;

/// The setup screen as a sheet over the live view, for getting Screen Control ready. The user can leave and come back - the view under it never goes.
internal static class ScreenSetupSheet
{
    /// <summary>
    /// At most one sheet is kept. PresentAsync does nothing while this is set.
    /// </summary>
    private static ContentDialog? _open;

    /// <summary>The setup card on the open sheet, so the view can be allowed to start once there's something shared.</summary>
    public static ScreenSetupCard? Card { get; private set; }

    /// <summary>Whether the sheet is on screen.</summary>
    public static bool IsOpen => _open != null;

    public static async Task PresentAsync(ScreenViewerPage page)
    {
        // Does nothing when a sheet is already up or the page isn't in a live tree.
        if (_open is not null || page.XamlRoot is not { } root) return;
        var state = ScreenSetupSheetModel.Card(page.Viewer);
        state.Announce = page.Announce;
        var card = new ScreenSetupCard(state);
        var dialog = new ContentDialog
        {
            Title = "Screen Control",
            CloseButtonText = "Done",
            DefaultButton = ContentDialogButton.Close,
            XamlRoot = root,
            RequestedTheme = page.RequestedTheme,
            Content = new ScrollViewer { Content = card, VerticalScrollBarVisibility = ScrollBarVisibility.Auto, MinWidth = 360, MaxWidth = 520, Padding = new Thickness(0, 12, 0, 24) },
        };
        AutomationProperties.SetAutomationId(dialog, "screen.setup.sheet");
        AutomationProperties.SetName(dialog, "Screen Control");
        // Set before showing so IsOpen, Card and CloseOpen work while the dialog is up.
        _open = dialog;
        Card = card;
        AppLog.Note("screen", "control setup: shown");
        // Finishes when the dialog closes, by Done or by Hide. The finally clears both fields so
        // the sheet can open again.
        try { await dialog.ShowAsync(); }
        catch (Exception ex) { AppLog.Error("screen", ex); }
        finally { _open = null; Card = null; AppLog.Note("screen", "control setup: gone"); }
    }

    /// <summary>Hides the setup sheet when it's up.</summary>
    public static void CloseOpen() => _open?.Hide();
}
