namespace Taltedex.Core.Artifacts;

/// <summary>
/// The life of an HTML file's preview pane, as the pure rules behind it: each start is a numbered
/// attempt, and anything an older attempt reports (a late timer, a navigation of a replaced web
/// view) is ignored. A start fails when the web view doesn't come up within <see cref="StartLimit"/>
/// or the page doesn't draw within <see cref="DrawLimit"/>; leaving the screen mid-load parks the
/// page, and coming back starts it again.
/// </summary>
public sealed class PagePreviewLife
{
    public static readonly TimeSpan StartLimit = TimeSpan.FromSeconds(15);
    public static readonly TimeSpan DrawLimit = TimeSpan.FromSeconds(20);

    int _attempt;
    bool _webReady;

    public PagePreviewPhase Phase { get; private set; } = PagePreviewPhase.Pending;

    /// <summary>Why the last attempt failed; null unless failed.</summary>
    public string? Reason { get; private set; }

    public bool IsReady => Phase == PagePreviewPhase.Shown;

    /// <summary>The pane is on screen: a page not started (or parked) starts, and a shown page
    /// whose web view is gone starts again.</summary>
    public PagePreviewDecision OnScreen(bool webAlive) => Phase switch
    {
        PagePreviewPhase.Pending => Start(),
        PagePreviewPhase.Shown when !webAlive => Start(),
        _ => new(PagePreviewStep.Ignore, _attempt, "already " + Phase.ToString().ToLowerInvariant()),
    };

    /// <summary>Off screen mid-load, the attempt is parked; its late work is then ignored.</summary>
    public void OffScreen()
    {
        if (Phase == PagePreviewPhase.Loading) Phase = PagePreviewPhase.Pending;
    }

    public void Close() => Phase = PagePreviewPhase.Closed;

    /// <summary>Try Again after a failure, or any time the pane is still open.</summary>
    public PagePreviewDecision Retry() =>
        Phase == PagePreviewPhase.Closed ? new(PagePreviewStep.Ignore, _attempt, "closed") : Start();

    public PagePreviewDecision WebReady(int attempt, bool ready)
    {
        if (Stale(attempt) is { } late) return late;
        // A web view replaced or gone during its start is dropped; the newer attempt carries on.
        if (!ready) return new(PagePreviewStep.Ignore, attempt, "web view replaced");
        _webReady = true;
        return new(PagePreviewStep.Watch, attempt);
    }

    public PagePreviewDecision NavigationDone(int attempt, bool success, string status)
    {
        if (Stale(attempt) is { } late) return late;
        if (!success) return Fail(attempt, "The page didn’t load here (" + status + "). Its text is under Source.");
        Phase = PagePreviewPhase.Shown;
        return new(PagePreviewStep.ShowPage, attempt);
    }

    /// <summary>The page's process went: a shown page fails as well as a loading one.</summary>
    public PagePreviewDecision ProcessGone(int attempt)
    {
        if (attempt != _attempt || Phase is not (PagePreviewPhase.Loading or PagePreviewPhase.Shown))
            return new(PagePreviewStep.Ignore, attempt, "process of an old attempt");
        return Fail(attempt, "The page stopped. Its text is under Source.");
    }

    public PagePreviewDecision Threw(int attempt, string error) =>
        Stale(attempt) ?? Fail(attempt, "The page couldn’t start here (" + error + "). Its text is under Source.");

    public PagePreviewDecision StartTimedOut(int attempt) =>
        Stale(attempt) ?? (_webReady ? new(PagePreviewStep.Ignore, attempt, "started in time")
            : Fail(attempt, "The page viewer didn’t start. Its text is under Source."));

    public PagePreviewDecision TimedOut(int attempt) =>
        Stale(attempt) ?? Fail(attempt, "The page didn’t draw in time. Its text is under Source.");

    PagePreviewDecision Start()
    {
        _attempt++;
        _webReady = false;
        Reason = null;
        Phase = PagePreviewPhase.Loading;
        return new(PagePreviewStep.Start, _attempt);
    }

    PagePreviewDecision? Stale(int attempt) =>
        attempt != _attempt || Phase != PagePreviewPhase.Loading
            ? new(PagePreviewStep.Ignore, attempt, "attempt " + attempt + " is over")
            : null;

    PagePreviewDecision Fail(int attempt, string reason)
    {
        Phase = PagePreviewPhase.Failed;
        Reason = reason;
        return new(PagePreviewStep.ShowFailure, attempt, reason);
    }
}
