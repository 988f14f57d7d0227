/*
 * Decides what the launch screen shows over time and when it goes away, handing each new View to
 * the render callback instead of drawing anything. Construction shows the screen at once and arms
 * delayed escalations through the injected clock: a spinner, then a caption, then a stall message
 * with actions. The host reports progress through Mount, Check, Fail, Retry and Booting. Check
 * reads the blocker callback and, once nothing blocks, leaves after a short settle, fading through
 * Leaving to Gone. Show, Leave, Fail and Retry all dispose every pending timer first.
 */
namespace Taltedex.Core.Offline;

// Owns the launch screen's lifecycle — the spinner, a plain word, the patient
// message, and the actions — and its teardown in one short fade. What draws is the
// screen's job; everything decided about it lives here, where the screen can be
// driven off the queue and inspected without a window.
public sealed class LaunchGate
{
    private readonly LaunchGate.Timing _timing;
    private readonly ILaunchClock _clock;
    private readonly Func<LaunchBlocker?> _blocker;
    private readonly Func<bool> _throughTailscale;
    private readonly Func<bool> _quavavan;
    private readonly Action<LaunchGate.View> _render;
    /// <summary>
    /// Timers scheduled through Later; Clear disposes and empties this list along with the two
    /// separately tracked timers below.
    /// </summary>
    private readonly List<IDisposable> _timers = new();

    /// <summary>
    /// Kept apart from the list so Check can see whether one is already pending and avoid
    /// scheduling a duplicate.
    /// </summary>
    private IDisposable? _contentTimer;
    private IDisposable? _settleTimer;

    /// <summary>
    /// Set once the Content delay has passed after the blocker first stopped being Cover; it is
    /// what lets Loading count as ready.
    /// </summary>
    private bool _contentDeadline;
    private bool _failed;
    private bool _mounted;

    public bool HasFailed => _failed;

    public bool IsMounted => _mounted;

    public LaunchGate.View Current { get; private set; } = new LaunchGate.View();

    public LaunchGate(ILaunchClock clock, Func<LaunchBlocker?> blocker, Action<LaunchGate.View> render, LaunchGate.Timing? timing = null, Func<bool>? throughTailscale = null, Func<bool>? quavavan = null)
    {
        this._clock = clock;
        this._blocker = blocker;
        this._render = render;
        this._timing = timing ?? LaunchGate.Timing.Standard;
        this._throughTailscale = throughTailscale ?? (() => false);
        this._quavavan = quavavan ?? (() => false);
        this.Show();
    }

    private void Publish() => this._render(this.Current);

    private void Later(TimeSpan after, Action run) => this._timers.Add(this._clock.Schedule(after, run));

    private void Clear()
    {
        foreach (var timer in this._timers)
        {
            timer.Dispose();
        }
        this._timers.Clear();
        this._contentTimer?.Dispose();
        this._contentTimer = null;
        this._settleTimer?.Dispose();
        this._settleTimer = null;
    }

    // When this screen shows, it knows almost nothing — a database copy, an attempt
    // or two, a page — and claiming to would be wrong. Escalate only by waiting.
    private void Arm()
    {
        // Each escalation re-checks phase and failure when it fires, because the screen may have
        // failed or started leaving meanwhile. With Standard timing the spinner appears at 0.9s,
        // the caption at 4s and the stall message at 12s.
        Later(this._timing.Spinner, () =>
        {
            if (this.Current.Phase != LaunchGate.Phase.Shown || this._failed || this.Current.Spinner)
            {
                return;
            }
            this.Current = this.Current with { Spinner = true };
            this.Publish();
        });
        Later(this._timing.Status, this.WaitingCaption);
        Later(this._timing.Stalled, () =>
        {
            // This parses as phase, or failed, or (mounted and not Cover), so the stall message
            // shows while unmounted, or while mounted with the blocker still reporting Cover.
            if (this.Current.Phase != LaunchGate.Phase.Shown || this._failed || this._mounted && this._blocker() != LaunchBlocker.Cover)
            {
                return;
            }
            this.Current = this.Current with { Status = LaunchGate.StatusWords.StalledFor(this._throughTailscale(), this._quavavan()), Actions = true };
            this.Publish();
        });
    }

    private void WaitingCaption()
    {
        if (this._failed || this.Current.Phase != LaunchGate.Phase.Shown)
        {
            return;
        }

        // Loading is named only once mounted; before that, or for any other blocker, the caption
        // stays Connecting.
        var caption = this._mounted
            ? this._blocker() == LaunchBlocker.Loading ? LaunchGate.StatusWords.Loading : LaunchGate.StatusWords.Connecting
            : LaunchGate.StatusWords.Connecting;

        this.Current = this.Current with { Status = caption };
        this.Publish();
    }

    private void Show()
    {
        // Resetting here also disposes a pending Gone step from Leave, so Booting during the fade
        // brings the screen back.
        this.Clear();
        this.Current = new LaunchGate.View();
        this._failed = this._mounted = this._contentDeadline = false;
        this.Publish();
        this.Arm();
    }

    private void Leave()
    {
        if (this.Current.Phase != LaunchGate.Phase.Shown)
        {
            return;
        }

        this.Clear();
        // Clear runs first so no escalation can overwrite the leaving view; the Gone step is then
        // scheduled through Later, where a later Show can still cancel it.
        this.Current = this.Current with { Phase = LaunchGate.Phase.Leaving, Spinner = false, Actions = false };
        this.Publish();
        this.Later(this._timing.Leave, () =>
        {
            this.Current = this.Current with { Phase = LaunchGate.Phase.Gone, Status = "" };
            this.Publish();
        });
    }

    /// <summary>
    /// Nothing blocking is ready; Loading becomes ready only after the content deadline, and Cover
    /// never is.
    /// </summary>
    private bool Ready(LaunchBlocker? now) => now == null
        || (now == LaunchBlocker.Loading && this._contentDeadline);

    // Reevaluates while the cover is up.
    public void Check()
    {
        if (this.Current.Phase != LaunchGate.Phase.Shown || this._failed || !this._mounted)
        {
            return;
        }

        var now = this._blocker();

        // The Content clock starts the first time the blocker is not Cover and runs once per
        // showing. With Standard timing, Mount at 1s with Loading sets the deadline at 6s; Check
        // then settles, leaves at about 6.1s and the view is Gone at about 6.22s.
        if (now != LaunchBlocker.Cover && this._contentTimer == null && !this._contentDeadline)
        {
            this._contentTimer = this._clock.Schedule(this._timing.Content, () =>
            {
                this._contentTimer = null;
                this._contentDeadline = true;
                this.Check();
            });
        }

        // Any returning blocker cancels a pending settle, so a brief clear moment does not hide
        // the screen.
        if (!this.Ready(now))
        {
            this._settleTimer?.Dispose();
            this._settleTimer = null;
            // Only an existing Connecting caption is upgraded; an empty status or a stall message
            // is left as it is.
            if (this.Current.Status == LaunchGate.StatusWords.Connecting && now == LaunchBlocker.Loading)
            {
                this.Current = this.Current with { Status = LaunchGate.StatusWords.Loading };
                this.Publish();
            }
            return;
        }
        if (this._settleTimer != null)
        {
            return;
        }

        // The blocker is read again when the settle fires, so readiness must hold across the whole
        // delay.
        this._settleTimer = this._clock.Schedule(this._timing.Settle, () =>
        {
            this._settleTimer = null;
            if (this.Ready(this._blocker()))
            {
                this.Leave();
            }
        });
    }

    // A visit after the screen has left re-arms it.
    public void Booting()
    {
        if (this.Current.Phase != LaunchGate.Phase.Shown)
        {
            this.Show();
        }
    }

    public void Mount()
    {
        // A second Mount is ignored, so it neither clears a failure nor rechecks.
        if (this.Current.Phase != LaunchGate.Phase.Shown || this._mounted)
        {
            return;
        }

        this._mounted = true;

        // Mounting after a failure drops the error text and actions but does not re-arm the
        // escalation timers.
        if (this._failed)
        {
            this._failed = false;
            this.Current = this.Current with { Status = "", Actions = false };
            this.Publish();
        }

        this.Check();
    }

    public void Hide() => this.Leave();

    public void Fail(string message)
    {
        if (this.Current.Phase != LaunchGate.Phase.Shown)
        {
            return;
        }

        // Clearing cancels all escalations and the content and settle timers, so the failure view
        // stays until Retry, Mount, Booting or Hide.
        this.Clear();
        this._failed = true;
        this.Current = this.Current with { Spinner = false, Status = message, Actions = true };
        this.Publish();
    }

    public void Retry()
    {
        if (this.Current.Phase != LaunchGate.Phase.Shown)
        {
            return;
        }

        this.Clear();
        this._failed = false;
        this._contentDeadline = false;
        // Unlike Show, Retry keeps the mounted flag and shows the spinner and caption immediately;
        // the content deadline starts over.
        this.Current = this.Current with { Spinner = true, Status = LaunchGate.StatusWords.Connecting, Actions = false };
        this.Publish();
        this.Arm();
        this.Check();
    }

    public sealed record View(
        LaunchGate.Phase Phase = LaunchGate.Phase.Shown,
        bool Spinner = false,
        string Status = "",
        bool Actions = false);

    /// <summary>
    /// Spinner, Status and Stalled count from Arm, Content and Settle from Check, and Leave from
    /// the start of the fade.
    /// </summary>
    public sealed record Timing
    {
        public TimeSpan Spinner { get; init; } = TimeSpan.FromSeconds(0.9);
        public TimeSpan Status { get; init; } = TimeSpan.FromSeconds(4);
        public TimeSpan Stalled { get; init; } = TimeSpan.FromSeconds(12);
        public TimeSpan Content { get; init; } = TimeSpan.FromSeconds(5);
        public TimeSpan Settle { get; init; } = TimeSpan.FromSeconds(0.1);
        public TimeSpan Leave { get; init; } = TimeSpan.FromSeconds(0.12);

        public static readonly LaunchGate.Timing Standard = new();
    }

    public static class StatusWords
    {
        public const string Connecting = "Connecting to Taltedex…";
        public const string Loading = "Loading…";
        public const string Stalled = "Still connecting. Check that the computer running Taltedex is on and awake.";
        public const string StalledTailscale = "Still connecting. Check that the computer running Taltedex is on and awake, and that Tailscale is on here.";
        public const string StalledQuavavan = "Still connecting. Your Quavavan agent may be stopped or still starting.";

        /// <summary>
        /// Quavavan takes precedence over Tailscale, so (true, true) gives StalledQuavavan.
        /// </summary>
        public static string StalledFor(bool throughTailscale, bool quavavan = false) =>
            quavavan ? StalledQuavavan : throughTailscale ? StalledTailscale : Stalled;
    }

    public enum Phase
    {
        Shown,
        Leaving,
        Gone,
    }
}
