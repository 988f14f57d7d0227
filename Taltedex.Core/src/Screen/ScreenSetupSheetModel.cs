/*
 * Builds a control-only setup card for the sheet and wires in the remembered request status, a
 * request callback and a check callback. The viewer overload takes all three from a
 * ScreenViewerController.
 */
using System;
using System.Threading.Tasks;

namespace Taltedex.Core.Screen;

/// <summary>Platform-neutral model for the Done-only in-app setup sheet.</summary>
public static class ScreenSetupSheetModel
{
    public const string Title = "Screen Control";
    public const string Close = "Done";
    public const string AutomationId = "screen.setup.sheet";

    public static ScreenSetupCardState Card(
        Func<bool> setupRequested,
        Func<bool, bool, Task<ScreenSetupError?>> requestSetup,
        Func<Task<string>> check)
    {
        var state = new ScreenSetupCardState(controlOnly: true);
        // A remembered request is user-visible status and must not then prompt.
        if (setupRequested()) state.ShowRequested();
        // Requested is read each time setup runs, so a card shown as requested passes true as the
        // first argument; the second argument is always true.
        state.OnSetup = () => requestSetup(state.Requested, true);
        state.OnCheck = check;
        return state;
    }

    public static ScreenSetupCardState Card(ScreenViewerController viewer) => Card(
        () => viewer.SetupRequestedBefore,
        viewer.RequestSetupAsync,
        viewer.CheckSetupAsync);
}
