/*
 * Holds the mutable state behind the setup card and raises Changed after each visible change, so a
 * presenter can re-read Look, which is rebuilt from the fields on every read. SetupAsync and
 * CheckAsync run the injected OnSetup and OnCheck callbacks, each guarded by its own flag, and
 * fold their results into Message, Error and Announce. While WindowsGateway is set, Look shows
 * only the Windows note and hides the heading, points, buttons, update notice, message and error.
 */
using System.Threading.Tasks;

namespace Taltedex.Core.Screen;

/// <summary>Platform-neutral presentation state for Taltedex's in-bot setup card.</summary>
public sealed class ScreenSetupCardState
{
    private bool _requested;
    private bool _needsUpdate;
    private bool _windows;

    public ScreenSetupCardState(bool controlOnly)
    {
        ControlOnly = controlOnly;
        Message = "";
        Error = "";
    }

    public bool ControlOnly { get; }
    public event System.Action? Changed;
    public System.Func<Task<ScreenSetupError?>>? OnSetup { get; set; }
    public System.Func<Task<string>>? OnCheck { get; set; }
    public System.Action<string>? Announce { get; set; }

    public bool Requested
    {
        get => _requested;
        set
        {
            // Equal assignments return early, so Changed fires only on a real change.
            // ShowRequested and SetupAsync write _requested directly and raise Changed once
            // themselves.
            if (value == _requested) return;
            _requested = value;
            Changed?.Invoke();
        }
    }

    public bool NeedsUpdate
    {
        get => _needsUpdate;
        set
        {
            if (value == _needsUpdate) return;
            _needsUpdate = value;
            Changed?.Invoke();
        }
    }

    public bool WindowsGateway
    {
        get => _windows;
        set
        {
            if (value == _windows) return;
            _windows = value;
            Changed?.Invoke();
        }
    }

    /// <summary>True only while a setup bundle is being attached/sent.</summary>
    public bool Busy { get; private set; }
    /// <summary>True while the agent's own clear setup belief is being read.</summary>
    public bool Checking { get; private set; }
    public string Message { get; private set; }
    public string Error { get; private set; }

    /// <summary>Presenter-owned copy and enabled state for native card controls.</summary>
    public ScreenSetupCardLook Look => new(
        ScreenSetupCopy.Heading(ControlOnly),
        HeadingShown: !_windows,
        WindowsNoteShown: _windows,
        PointsShown: !_windows,
        ButtonsShown: !_windows,
        UpdateShown: !_windows && _needsUpdate,
        Message: Message,
        MessageShown: !_windows && Message.Length > 0,
        Error: Error,
        ErrorShown: !_windows && Error.Length > 0,
        Primary: ScreenSetupCopy.Primary(_requested, ControlOnly, Busy),
        Check: ScreenSetupCopy.Check(Checking),
        Enabled: !Busy && !Checking,
        AutomationId: ControlOnly ? "screen.setup.card.control" : "screen.setup.card");

    /// <summary>
    /// Sets the backing field rather than Requested, so the flag and the new Message cause one
    /// Changed call instead of two.
    /// </summary>
    public void ShowRequested()
    {
        _requested = true;
        Message = "Setup was requested in your bot’s chat. Taltedex will report any permissions or requirements that still need attention.";
        Changed?.Invoke();
    }

    public async Task SetupAsync()
    {
        // A second call while Busy, or a call with no callback, returns silently without raising
        // Changed.
        if (Busy || OnSetup is null) return;
        Busy = true;
        // The previous error is cleared and shown cleared while the attempt runs.
        Error = "";
        Changed?.Invoke();
        ScreenSetupError? failure;
        // A ScreenSetupError is handled the same way whether OnSetup returns it or throws it.
        try { failure = await OnSetup(); }
        catch (ScreenSetupError error) { failure = error; }
        catch (System.Exception)
        {
            // Any other exception clears Busy and notifies before rethrowing, so Enabled (!Busy &&
            // !Checking) turns back on even though the caller sees the exception.
            Busy = false;
            Changed?.Invoke();
            throw;
        }
        Busy = false;
        if (failure is null)
        {
            // Success switches Primary's copy through _requested and replaces Message. On failure,
            // Message and the requested flag keep their old values.
            _requested = true;
            Message = "Setup was requested in your bot’s chat. Taltedex will report any permissions or requirements that still need attention.";
        }
        else
        {
            Error = failure.Message;
            Announce?.Invoke(failure.Message);
        }
        Changed?.Invoke();
    }

    public async Task CheckAsync()
    {
        if (Checking || OnCheck is null) return;
        Checking = true;
        Error = "";
        Changed?.Invoke();
        string? line = null;
        string? failure = null;
        try { line = await OnCheck(); }
        catch (System.Exception caught) { failure = ScreenWire.Message(caught); }
        Checking = false;
        // Only a returned line replaces Message and is announced. A failed check leaves the last
        // Message in place.
        if (line is not null)
        {
            Message = line;
            Announce?.Invoke(line);
        }
        if (failure is not null) Error = failure;
        Changed?.Invoke();
    }
}
