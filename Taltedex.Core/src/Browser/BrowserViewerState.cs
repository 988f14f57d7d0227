namespace Taltedex.Core.Browser;

using System.Collections.Generic;

/// <summary>
/// The browser's whole visible state in one value: what the strip title reads, which setup the
/// whole window shows instead of the browser, what the kept frame's emptiness looks like, whether
/// the picture is hidden, what the address line holds, and what each bar shows.
/// </summary>
public sealed record BrowserViewerState
{
    /// <summary>The title over the bar.</summary>
    public string Title { get; init; } = "";

    /// <summary>Which setup the window shows instead of the browser, if any.</summary>
    public BrowserViewerSetup Setup { get; init; } = BrowserViewerSetup.Checking.Instance;

    /// <summary>What the kept frame is empty of, or nothing when it is not.</summary>
    public BrowserViewerEmptyState? Empty { get; init; }

    /// <summary>Whether the picture is hidden entirely.</summary>
    public bool StageHidden { get; init; } = true;

    /// <summary>Whether the cursor is drawn over the stage.</summary>
    public bool StageShowsCursor { get; init; }

    /// <summary>Whether the address line is readable.</summary>
    public bool AddressVisible { get; init; }

    /// <summary>The address line's text.</summary>
    public string AddressText { get; init; } = "";

    /// <summary>Whether the current address is https.</summary>
    public bool AddressSecure { get; init; }

    /// <summary>Whether the address line holds focus, so its text is being typed rather than shown.</summary>
    public bool EditingAddress { get; init; }

    /// <summary>Whether the blank-state note is showing.</summary>
    public bool BlankNoteVisible { get; init; }

    /// <summary>The note's body under its caption.</summary>
    public string BlankNoteBody { get; init; } = "";

    /// <summary>Whether the ask line is showing.</summary>
    public bool AskVisible { get; init; }

    /// <summary>What the ask line is asking.</summary>
    public string AskTitle { get; init; } = "";

    /// <summary>The ask line's detail text.</summary>
    public string AskBody { get; init; } = "";

    /// <summary>The open pages, in tab order.</summary>
    public IReadOnlyList<BrowserTab> Tabs { get; init; } = System.Array.Empty<BrowserTab>();

    /// <summary>Which page the strip marks as current.</summary>
    public string CurrentTabId { get; init; } = "";

    /// <summary>Whether the live page is followed rather than last shown.</summary>
    public bool Follow { get; init; } = true;

    /// <summary>Which tools bar is showing and how its buttons read.</summary>
    public BrowserViewerBarState Bar { get; init; } = new (BrowserViewerBarMode.None, false, false, null, null);

    /// <summary>The latest note, inline over the bar, or blank for none.</summary>
    public string NoticeText { get; init; } = "";

    /// <summary>The hint under the field, or blank.</summary>
    public string HintText { get; init; } = "";

    /// <summary>Whether the last page is showing.</summary>
    public bool ShowingLastPage { get; init; }

    /// <summary>Whether the loaded page is live.</summary>
    public bool Live { get; init; }

    /// <summary>Whether the loaded page is the user's own.</summary>
    public bool Mine { get; init; }

    /// <summary>Whether a page is loaded at all.</summary>
    public bool HasPage { get; init; }

    /// <summary>One human line saying how the app is being paced, or blank for nothing worth the strip.</summary>
    public string PacingSummary { get; init; } = "";
}

/// <summary>
/// The browser viewer's host, the contract a GUI implements so the viewer's logic reaches the
/// screen without naming one toolkit: the viewer computes an immutable <see cref="BrowserViewerState"/>
/// and the view draws it. Every member has a default, so a host implements only what it can do.
/// </summary>
public interface IBrowserViewerHost
{
    /// <summary>Draw this state. The view re-renders from it, so the host holds nothing the state owns.</summary>
    void Render(BrowserViewerState state) { }

    /// <summary>Paint a decoded frame of a page of <paramref name="pageSize"/> over the stage.</summary>
    void ShowFrame(BrowserDecodedImage image, BrowserSize pageSize) { }

    /// <summary>Clear the stage.</summary>
    void ClearStage() { }

    /// <summary>Play a named haptic, or do nothing where the device has none.</summary>
    void Haptic(BrowserHaptic kind) { }

    /// <summary>Announce a short message to the host's notification surface, or do nothing where it has none.</summary>
    void Announce(string text) { }

    /// <summary>Put text on the host's clipboard. No-op by default, for a host with no clipboard.</summary>
    void CopyText(string text) { }

    /// <summary>Read the host's clipboard as text; null where there is no readable clipboard or it
    /// holds nothing to read.</summary>
    System.Threading.Tasks.Task<string?> ReadClipboardAsync() => System.Threading.Tasks.Task.FromResult<string?>(null);

    /// <summary>Whether a keyboard of the app's own is up right now; false by default.</summary>
    bool KeyboardFocused => false;

    /// <summary>Which slot the app's own keyboard is up in, or null where none is up.</summary>
    BrowserKeyboardSlot? FocusedSlot => null;

    /// <summary>Raise the app's keyboard in <paramref name="slot"/>, standing at <paramref name="kind"/>.</summary>
    void RaiseKeyboard(BrowserKeyboardSlot slot, BrowserKeyboardKind kind) { }

    /// <summary>Switch the standing keyboard to <paramref name="kind"/> without raising it again.</summary>
    void UpdateKeyboard(BrowserKeyboardKind kind) { }

    /// <summary>Put the app's keyboard away.</summary>
    void LowerKeyboard() { }

    /// <summary>Take the keys without dropping the keyboard.</summary>
    void TakeKeys() { }

    /// <summary>Show a page's sheet over the stage.</summary>
    void ShowPageDialog(BrowserPageDialog dialog) { }

    /// <summary>Take the page's sheet off the stage again.</summary>
    void DismissPageDialog() { }

    /// <summary>Offer the update of the helper named <paramref name="helperName"/>, on the update
    /// sheet where <paramref name="useUpdateSheet"/> says so; no-op by default.</summary>
    void OfferPopupsUpdate(bool useUpdateSheet, string helperName) { }

    /// <summary>Say why the helper's update did not install, so the host can warn about it on the
    /// update sheet; no-op by default.</summary>
    void ShowInstallFailure(string helperName, string reason) { }

    /// <summary>Open the plugins screen; no-op by default.</summary>
    void OpenPlugins() { }

    /// <summary>Take the browser off the window without closing it; no-op by default.</summary>
    void Dismiss() { }

    /// <summary>The stage's live size and pointer metrics; (0,0) at scale 1 by default for a host with no stage of its own.</summary>
    (double Width, double Height, double Scale) StageMetrics => (0, 0, 1);
}
