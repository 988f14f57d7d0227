namespace Taltedex.Core.Screen;

public sealed record ScreenFallbackModel(ScreenSession.Fallback Reason, string Blocker, bool Managed, bool Visible);

public sealed record ScreenViewerState
{
    public string Title { get; init; } = "";
    public string Subtitle { get; init; } = "";
    public string StageLabel { get; init; } = "";
    public bool StageHidden { get; init; }
    public bool StageDimmed { get; init; }
    public bool StageControl { get; init; }
    public bool StageCovered { get; init; }
    public bool BarHidden { get; init; }
    public ScreenBarModel Bar { get; init; } = new();
    public ScreenNotesModel Notes { get; init; } = new();
    public ScreenPanelModel Panel { get; init; } = new();
    /// <summary>
    /// This has no real default, so every state must be built with Fallback set.
    /// </summary>
    public ScreenFallbackModel Fallback { get; init; } = null!;
    public bool FallbackShown { get; init; }
    public bool KeepAwake { get; init; }
    public bool Zoomable { get; init; }
    public bool InCompact { get; init; }
    public ScreenPill? Pill { get; init; }
}

/// <summary>Zoom steps, keys and factors for the screen stage.</summary>
public static class ScreenZoomSteps
{
    /// <summary>The factor one zoom step scales the stage by.</summary>
    public const double StepFactor = 1.5;

    /// <summary>The zoom step a typed key stands for, if any.</summary>
    public static ScreenZoomStep? ForKey(string input) => input switch
    {
        "=" or "+" => ScreenZoomStep.ZoomIn,
        "-" or "_" => ScreenZoomStep.ZoomOut,
        "0" => ScreenZoomStep.Fit,
        _ => null,
    };

    /// <summary>
    /// Fit has no factor, so null tells the caller to fit instead of scale.
    /// </summary>
    public static double? Factor(this ScreenZoomStep step) => step switch
    {
        ScreenZoomStep.ZoomIn => StepFactor,
        ScreenZoomStep.ZoomOut => 1 / StepFactor,
        _ => null,
    };

    /// <summary>A scroll delta as a gentle zoom factor, clamped to one step either way.</summary>
    public static double ScrollFactor(double dy, bool discrete)
    {
        // NaN, infinite or zero deltas leave the zoom unchanged.
        if (!double.IsFinite(dy) || dy == 0) return 1;
        // Example: a discrete dy of 20 gives 2^0.5 ≈ 1.41. A dy of 40 gives 2, which is clamped to
        // 1.5. Continuous scrolling needs five times the delta for the same factor. A negative dy
        // zooms out, down to a floor of 1/1.5 ≈ 0.67.
        var factor = Math.Pow(2, dy / (discrete ? 40.0 : 200.0));
        return Math.Min(StepFactor, Math.Max(1 / StepFactor, factor));
    }

    /// <summary>Shortcut rows shown for the zoom keys.</summary>
    public static readonly IReadOnlyList<(string Key, bool Modifier, string Label)> Keys =
    [
        ("=", false, "Zoom In"),
        ("+", true, "Zoom In"),
        ("-", false, "Zoom Out"),
        ("0", false, "Fit Screen"),
    ];
}

/// <summary>
/// What the viewer asks of the page that shows it. Every member has a default that does nothing,
/// so a host implements only what its platform supports.
/// </summary>
public interface IScreenViewerHost
{
    void Render(ScreenViewerState state)
    {
    }

    /// <summary>Whether the field owns the system keyboard right now.</summary>
    bool KeyboardFocused => false;

    /// <summary>Gain system-keyboard ownership.</summary>
    void RaiseKeyboard()
    {
    }

    /// <summary>Release system-keyboard ownership.</summary>
    void LowerKeyboard()
    {
    }

    void Haptic(ScreenHaptic kind)
    {
    }

    /// <summary>Speaks a screen-reader announcement.</summary>
    void Announce(string text)
    {
    }

    void CopyText(string text)
    {
    }

    /// <summary>
    /// Null means the clipboard could not be read or the host has no clipboard.
    /// </summary>
    Task<string?> ReadClipboard() => Task.FromResult<string?>(null);

    /// <summary>Re-seats the stage on the given view.</summary>
    void SetStageView(ScreenView view, bool animated)
    {
    }

    /// <summary>Scales the stage by the given factor.</summary>
    void ZoomStage(double factor)
    {
    }

    /// <summary>Zooms the stage back to fit the whole screen.</summary>
    void FitStage()
    {
    }

    /// <summary>Holds the display awake while streaming.</summary>
    void KeepAwake(bool on)
    {
    }

    void PresentControlSetup(Action gone)
    {
        // Hosts without a setup screen report it gone at once, so callers waiting on it continue.
        gone();
    }

    void Dismiss()
    {
    }

    /// <summary>Takes the arrow and Enter keys so a focused control cannot consume them.</summary>
    void TakeKeys()
    {
    }
}

/// <summary>The setup submissions kept per account and profile, shared by every viewer: a setup
/// already in flight for a key is joined rather than started again.</summary>
public sealed class ScreenSetupLedger
{
    // key → task: present while a setup is in flight; removed once it has finished.
    private readonly HashSet<string> _submitted = [];
    private readonly Dictionary<string, Task<ScreenSetupError>> _inFlight = [];

    public static ScreenSetupLedger Shared { get; } = new();

    public static string Key(string accountId, string profile) => accountId + '|' + profile;

    public bool Submitted(string key) => _submitted.Contains(key);

    public void MarkSubmitted(string key) => _submitted.Add(key);

    /// <summary>True while this key's own setup task is in flight.</summary>
    public bool InFlight(string key) => _inFlight.ContainsKey(key);

    /// <summary>
    /// True while a setup is in flight or after one was marked submitted.
    /// </summary>
    public bool Requested(string key) => _submitted.Contains(key) || _inFlight.ContainsKey(key);

    /// <summary>Runs <paramref name="run"/> for this key with the in-flight claim held until it returns;
    /// a second request for the same key while it runs awaits the same task.</summary>
    public async Task<ScreenSetupError> Request(string key, Func<Task<ScreenSetupError>> run)
    {
        // Joiners get the first request's result or exception, and they never remove the claim.
        if (_inFlight.TryGetValue(key, out var existing)) return await existing;

        // The claim is published before the run starts; it is removed only while this same task still owns the key.
        var release = new TaskCompletionSource();
        // The run is gated so the claim below is stored before any of run's code executes.
        // Otherwise a request for the same key made during run's synchronous start would find no
        // claim and start a second setup.
        var task = Started(release.Task, run);
        _inFlight[key] = task;
        // Opening the gate only after the claim is stored lets run begin on this call's stack with
        // the claim already visible.
        release.SetResult();
        try
        {
            return await task;
        }
        finally
        {
            // The claim is removed only if it still belongs to this task, so a newer claim for the
            // key is never dropped.
            if (_inFlight.TryGetValue(key, out var current) && current == task) _inFlight.Remove(key);
        }
    }

    private static async Task<ScreenSetupError> Started(Task gate, Func<Task<ScreenSetupError>> run)
    {
        await gate;
        return await run();
    }

    /// <summary>True, and the key marked submitted, when a setup is queued or was already submitted
    /// and <paramref name="resume"/> is false; otherwise false.</summary>
    public bool AlreadyThere(string key, bool hasQueuedSetup, bool resume)
    {
        // A queued setup always counts. A past submission counts only when not resuming. In either
        // case the key is marked submitted.
        if (!hasQueuedSetup && !(_submitted.Contains(key) && !resume)) return false;
        _submitted.Add(key);
        return true;
    }

    /// <summary>Wires a viewer's setup request, its requested query, the cloud agent action and the
    /// session ownership check through this ledger.</summary>
    public void Configure(ScreenViewerController viewer, string accountId,
        Func<bool, Task<ScreenSetupError>> request, Action openCloudAgent,
        Func<string, bool>? ownsSession)
    {
        var key = Key(accountId, viewer.Profile);
        // A joined request runs with the first caller's resume flag, not its own.
        viewer.RequestSetup = resume => Request(key, () => request(resume));
        viewer.SetupRequested = () => Requested(key);
        viewer.OpenCloudAgent = openCloudAgent;
        // An empty runtime is never owned. A null check leaves OwnsSession null.
        viewer.OwnsSession = ownsSession is null ? null : (runtime =>
            runtime.Length > 0 && ownsSession(runtime));
    }
}

/// <summary>Wording of the computer info row and its setup failure message.</summary>
public static class ScreenInfoRowWords
{
    public const string Header = "Computer";

    public const string Live = "Live";

    public static string Subtitle(ScreenKind kind) => kind == ScreenKind.Screenshots
        ? "See what was on its screen last"
        : "See its desktop live";

    public static (string Title, string Description, string Button) SetupFailed(ScreenSetupError failure) =>
        ("Couldn’t Start Screen Setup", ScreenWire.Plain(failure.Message), "OK");
}

/// <summary>Coordinates in the image's own space — independent of how the image is currently drawn.</summary>
public readonly record struct ScreenPoint(double X, double Y)
{
    public static readonly ScreenPoint Zero = new(0, 0);
}

/// <summary>The image's size in its own space.</summary>
public readonly record struct ScreenSize(double Width, double Height)
{
    public static readonly ScreenSize Zero = new(0, 0);
}
