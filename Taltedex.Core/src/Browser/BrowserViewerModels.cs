/*
 * Models the browser viewer's state as immutable records: a closed set of setup stages, the notice
 * shown while the viewer is empty, and the bar's state. Setup stages are told apart by type, and
 * the four that carry no data are shared singletons.
 */
namespace Taltedex.Core.Browser;

public abstract record BrowserViewerSetup
{
    /// <summary>
    /// Private, so only the nested records can derive, which keeps the set of stages closed for the
    /// switch in DebugName.
    /// </summary>
    private BrowserViewerSetup()
    {
    }

    public sealed record Checking : BrowserViewerSetup
    {
        /// <summary>
        /// Records compare by value, so a fresh Checking still equals this instance.
        /// </summary>
        public static readonly Checking Instance = new();
    }

    public sealed record Failed(string Message) : BrowserViewerSetup;

    public sealed record Missing : BrowserViewerSetup
    {
        public static readonly Missing Instance = new();
    }

    public sealed record Update : BrowserViewerSetup
    {
        public static readonly Update Instance = new();
    }

    public sealed record Drift(BrowserEmptyCopy Copy) : BrowserViewerSetup;

    public sealed record Ready : BrowserViewerSetup
    {
        public static readonly Ready Instance = new();
    }

    /// <summary>
    /// Short label for logs; Failed includes its message, e.g. failed(timeout), while Drift leaves
    /// out its copy.
    /// </summary>
    public string DebugName => this switch
    {
        Checking => "checking",
        Failed failed => $"failed({failed.Message})",
        Missing => "missing",
        Update => "update",
        Drift => "drift",
        Ready => "ready",
        _ => "unknown"
    };
}

public sealed record BrowserViewerEmptyState(
    bool Spinner,
    bool Icon,
    string Title,
    string Body,
    string ActionTitle,
    bool ActionEnabled,
    string ProblemText)
{
    /// <summary>
    /// The stage's notice as the viewer words it: a spinner while connecting, the icon with the
    /// settings hint, and a button that is shown disabled while <paramref name="showAction"/> is false.
    /// </summary>
    public BrowserViewerEmptyState(bool isConnecting, string title, string body, bool showAction = true,
        bool showSettingsHint = false, string? action = null, string? problem = null)
        : this(isConnecting, showSettingsHint, title, body, action!, showAction, problem!)
    {
    }
}

/// <summary>
/// WaitingText is optional and stays null unless given.
/// </summary>
public sealed record BrowserViewerBarState(
    BrowserViewerBarMode Mode,
    bool TakeEnabled,
    bool Typing,
    string? Caption,
    string? WaitingText = null);
