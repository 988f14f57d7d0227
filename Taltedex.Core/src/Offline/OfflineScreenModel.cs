/*
 * Holds the offline screen's state and derives its wording from OfflineCopy, so the card, the
 * visible status line and the spoken status read the same fields. SetStatus is the only setter for
 * retry timing and connecting state, and it announces transitions through Announce while recording
 * them in Announced.
 */
namespace Taltedex.Core.Offline;

// One place for the screen's state, so the card's words, the status line, and the
// announcements come from the same text.
public sealed class OfflineScreenModel
{
    public string? Reason { get; set; }
    public Uri? Url { get; set; }
    public string? Label { get; set; }
    public string? AccountName { get; set; }
    public int KeychainReads { get; set; }
    public IReadOnlyList<OtherGateway> OtherGateways { get; set; } = Array.Empty<OtherGateway>();

    public DateTimeOffset? Due { get; private set; }
    public bool ConnectingNow { get; private set; }
    public string? Problem { get; set; }

    public OfflineCopy.Screen Screen =>
        OfflineCopy.ScreenFor(this.Reason, this.Url != null, OfflineCopy.QuavavanHosted(this.Url));

    /// <summary>
    /// Only the network reason with no retry scheduled and no attempt running counts as waiting for
    /// the network.
    /// </summary>
    private bool WaitsForNetwork => this.Reason == "network" && this.Due == null && !this.ConnectingNow;

    public OfflineCopy.Card Card => OfflineCopy.CardFor(this.Reason, this.Url, this.Label, this.AccountName);

    public bool ShowsDifferentGateway => OfflineCopy.ShowsDifferentGateway(this.Url != null);
    public bool ShowsSignInAgain => OfflineCopy.ShowsSignInAgain(this.Reason, this.KeychainReads);
    public bool TryAgainEnabled => !this.ConnectingNow;

    public void SetStatus(DateTimeOffset? due, bool connecting)
    {
        // "Trying again automatically" is said when a retry time appears after having none or
        // after an attempt; "Connecting…" wins when an attempt starts, and a due time passed while
        // connecting is dropped.
        var leftPatch = due != null && !connecting && (this.Due == null || this.ConnectingNow);
        var beganTrying = connecting && !this.ConnectingNow;
        this.Due = connecting ? null : due;
        this.ConnectingNow = connecting;

        if (beganTrying)
        {
            this.Say("Connecting…");
        }
        else if (leftPatch)
        {
            this.Say("Trying again automatically");
        }
    }

    public string StatusText(DateTimeOffset now)
    {
        // Order: a problem, then an attempt in progress, then waiting for the network, then a
        // countdown to Due; otherwise empty.
        if (!string.IsNullOrEmpty(this.Problem))
        {
            return this.Problem;
        }
        if (this.ConnectingNow)
        {
            return "Connecting…";
        }
        if (this.WaitsForNetwork)
        {
            return "Waiting for a connection…";
        }
        return this.Due is { } due ? OfflineCopy.Countdown(RetryLadder.Remaining(due, now)) : "";
    }

    // Empty until there is something worth saying.
    public string SpokenStatus
    {
        get
        {
            if (!string.IsNullOrEmpty(this.Problem))
            {
                return this.Problem;
            }
            if (this.ConnectingNow)
            {
                return "Connecting…";
            }
            if (this.WaitsForNetwork)
            {
                return "Waiting for a connection…";
            }
            // Same order as StatusText, but a fixed phrase replaces the countdown, so this does
            // not change as time passes.
            return this.Due != null ? "Trying again automatically" : "";
        }
    }

    public Action<string> Announce { get; set; } = _ => { };
    public List<string> Announced { get; } = new();

    private void Say(string words)
    {
        // Recorded before the callback runs, so Announced holds the words even if Announce throws.
        this.Announced.Add(words);
        this.Announce(words);
    }

    public sealed record OtherGateway(string Key, string Title);
}
