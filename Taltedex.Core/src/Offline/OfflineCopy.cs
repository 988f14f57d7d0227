namespace Taltedex.Core.Offline;

using System.Text.Json.Nodes;

/// <summary>
/// The words IxdaZo shows while its gateway is out of reach. Pure so they can be
/// unit tested without a shell, matching NotificationRules in Notifications.cs.
/// </summary>
public static class OfflineCopy
{
    public const string TryAgain = "Try Again";
    public const string DifferentGateway = "Change Address or Sign In";
    public const string SignInAgain = "Sign In Again";
    public static readonly string SignInAgainMessage =
        "IxdaZo couldn’t read your saved sign-in. Drafts on this PC are kept aside"
        + " and won’t move to the account you sign in with.";
    public const string Cancel = "Cancel";
    public const string Connecting = "Connecting…";
    public const string RetryingSpoken = "Trying again automatically";
    public const string UnreadableDetail = "Your saved sign-in could not be read.";
    public const string SignInAgainTitle = "Sign In Again?";

    /// <summary>Secure-storage failures while IxdaZo holds a valid session.</summary>
    public const string KeychainUnreadable = "keychain-unreadable";
    public const string KeychainLocked = "keychain-locked";
    public const string KeychainUnavailable = "keychain-unavailable";
    /// <summary>
    /// CardFor uses this set to show no card when a secure-storage failure left no address.
    /// </summary>
    public static readonly HashSet<string> KeychainReasons = new() { KeychainLocked, KeychainUnavailable, KeychainUnreadable };

    /// <summary>The title a screen falls back to.</summary>
    public const string DefaultTitle = "Can’t Reach Taltedex";
    public const string DefaultRecovery =
        "The computer running Taltedex may be asleep or on another network."
        + " IxdaZo keeps trying.";
    public const string QuavavanRecovery =
        "Your Quavavan agent may be stopped or still starting."
        + " If it’s stopped, start it on Quavavan Portal."
        + " IxdaZo keeps trying.";
    public static readonly string NoAddressRecovery =
        "Click Try Again to recover your saved connection before changing sign-in."
        + " Your local drafts are being kept.";
    public const string WaitingForNetwork = "Waiting for a connection…";
    public const string UnnamedCard = "The computer running Taltedex";

    /// <summary>
    /// With keychain-unavailable, ShowsSignInAgain offers Sign In Again once this many reads have
    /// failed, so the third failed read shows it. keychain-unreadable shows it at once.
    /// </summary>
    public const int UnavailableReadsBeforeSignIn = 3;

    /// <summary>The words of the button that switches to another gateway.</summary>
    public static string SwitchTo(string name) => $"Switch to {name}";

    public sealed record Screen(string Title, string Recovery);

    /// <summary>
    /// Keys must match the reason strings callers pass, including the Keychain constants. A key
    /// missing here falls back to DefaultTitle in ScreenFor.
    /// </summary>
    private static readonly Dictionary<string, Screen> ByReason = new()
    {
        ["keychain-locked"] = new("Unlock Your PC", "Your saved sign-in is protected until your PC is unlocked. IxdaZo reconnects as soon as it is."),
        ["keychain-unavailable"] = new("Can’t Open Your Saved Sign-In", "Your PC couldn’t open it just now. IxdaZo keeps trying. Your local drafts are being kept."),
        ["keychain-unreadable"] = new("Can’t Read Your Saved Sign-In", "Sign in again to continue. Drafts on this PC are kept aside, not moved to the account you sign in with."),
        ["network"] = new("You’re Offline", "Your PC isn’t connected to the internet. IxdaZo reconnects as soon as it is."),
        ["tailscale-off"] = new("Turn On Tailscale", "Turn on Tailscale to reach the computer running Taltedex. IxdaZo reconnects as soon as it’s on."),
        ["timeout"] = new("Taltedex Isn’t Answering", DefaultRecovery),
        ["tls"] = new("Can’t Verify Taltedex", "Your PC doesn’t trust the HTTPS certificate of the computer running Taltedex. IxdaZo keeps trying; if this continues, sign in with a trusted address."),
        ["gateway-outdated"] = new("Update Taltedex", "The computer running Taltedex has a version of Taltedex that’s too old for IxdaZo. Update Taltedex there; IxdaZo keeps trying."),
        ["rate-limited"] = new("Taltedex Is Busy", "It is limiting sign-ins right now. IxdaZo will try again shortly."),
        ["host-rejected"] = new("Taltedex Isn’t Accepting This Address", "Taltedex no longer accepts connections at the saved address. On the computer running Taltedex, check TALTEDEX_DASHBOARD_PUBLIC_URL in ~/.taltedex/.env; IxdaZo keeps trying."),
        ["not-taltedex"] = new("Can’t Reach Taltedex", "The saved address answered, but not as Taltedex. IxdaZo keeps trying; check the computer running Taltedex, or sign in with its current address."),
        ["blocked"] = new("Something Is Blocking Taltedex", "The saved address answered, but something in front of Taltedex turned your PC away: a proxy, a firewall or the network you’re on. You’re still signed in, and IxdaZo keeps trying."),
    };

    /// <summary>
    /// Screen 1 and the overlay words itself from the outcome of its most recent
    /// attempt, which is also what Try Again tests.
    /// </summary>
    public static Screen ScreenFor(string reason, bool hasAddress, bool quavavan = false)
    {
        // A Quavavan-hosted timeout keeps the timeout title but swaps DefaultRecovery for
        // QuavavanRecovery. Without this check it would show the self-hosted wording.
        if (quavavan && hasAddress && reason == "timeout")
            return new(ByReason["timeout"].Title, QuavavanRecovery);
        // The null check is needed because Dictionary.TryGetValue throws on a null key. Unknown or
        // null reasons get DefaultTitle, with the no-address wording taking priority over the Quavavan
        // wording.
        return reason is not null && ByReason.TryGetValue(reason, out Screen screen)
            ? screen
            : new(DefaultTitle, !hasAddress ? NoAddressRecovery : quavavan ? QuavavanRecovery : DefaultRecovery);
    }

    /// <summary>Whether the address is a Quavavan-hosted agent.</summary>
    public static bool QuavavanHosted(Uri url) =>
        url?.Host.ToLowerInvariant().EndsWith(".agents.nousresearch.com", StringComparison.Ordinal) == true;

    /// <summary>The gateway card shown on the unreachable screens.</summary>
    public sealed record Card(string Name, string Detail);

    /// <summary>
    /// A saved address gets a card naming its gateway - its label, or its friendly
    /// name when there isn't one - with the dashboard host and the saved account on
    /// one muted line. A secure-storage failure, where no address has been read,
    /// gets none.
    /// </summary>
    public static Card CardFor(string reason, Uri url, string label, string accountName)
    {
        // With no URL, a keychain reason gets no card at all. Any other reason, including null,
        // gets the unnamed card saying the sign-in could not be read.
        if (url is null)
            return KeychainReasons.Contains(reason ?? "") ? null : new(UnnamedCard, UnreadableDetail);
        string given = label?.Trim() ?? "";
        string friendly = Gateways.GatewayNaming.FriendlyName(url);
        // A non-blank label wins, then the friendly name. If FriendlyName returns its "Your
        // Gateway" placeholder, the card uses UnnamedCard instead.
        string name = given.Length > 0 || friendly != "Your Gateway" ? (given.Length > 0 ? given : friendly) : UnnamedCard;
        string host = Gateways.GatewayNaming.Host(url, unnamedPort: true);
        // When no host can be derived, the whole URL is shown, unescaped so percent-encoding is
        // not displayed.
        if (host.Length == 0) host = Uri.UnescapeDataString(url.ToString());
        // Blank parts are dropped, so there is no stray separator. For example, "host · Sam"
        // becomes just "host" when there is no account name.
        string detail = string.Join(" · ", new[] { host, accountName?.Trim() ?? "" }.Where(s => s.Length > 0));
        return new(name, detail);
    }

    /// <summary>Nothing to change with no saved gateway; a different one belongs to the sign-in screen.</summary>
    public static bool ShowsDifferentGateway(bool hasAddress) => hasAddress;

    /// <summary>A saved sign-in the system cannot read will not recover by retrying.</summary>
    public static bool ShowsSignInAgain(string reason, int failedReads = 0) =>
        reason == KeychainUnreadable
        || (reason == KeychainUnavailable && failedReads >= UnavailableReadsBeforeSignIn);

    /// <summary>What the counter above Try Again reads.</summary>
    public static string Countdown(TimeSpan left) => $"Trying Again in {Math.Max(1, (int)Math.Ceiling(left.TotalSeconds))}\u00A0s";
}

/// <summary>
/// The reconnect schedule. Pure, so it can be unit tested like RetryPolicy,
/// SessionState and RpcClient's reply routing.
/// <para>
/// The worker still owns whether to reconnect and with what delay: a Retry-After is
/// the floor for that one attempt, never a replacement for this schedule.
/// </para>
/// </summary>
public static class RetryLadder
{
    /// <summary>The wait before each attempt, indexed by the worker's own counter.
    /// Fifth and later attempts hold the last step.</summary>
    public static readonly double[] Steps = { 3, 6, 12, 24, 30 };

    /// <summary>
    /// Only a Retry-After can reach this cap, since the largest step is 30 s.
    /// </summary>
    public static readonly TimeSpan Ceiling = TimeSpan.FromSeconds(120);

    /// <param name="attempt">0-based; what RpcClient's reconnect loop counts up.</param>
    public static TimeSpan Wait(int attempt, TimeSpan? retryAfter = null)
    {
        // The clamp covers out-of-range counters: a negative attempt waits 3 s, and attempt 9
        // waits 30 s.
        TimeSpan step = TimeSpan.FromSeconds(Steps[Math.Clamp(attempt, 0, Steps.Length - 1)]);
        // A null or non-positive Retry-After leaves the step. Otherwise the larger of the two is
        // used, capped at Ceiling. For example, attempt 0 with Retry-After 10 s gives 10 s,
        // attempt 2 with Retry-After 5 s gives 12 s, and Retry-After 300 s gives 120 s.
        return retryAfter is not { } floor || floor <= TimeSpan.Zero
            ? step
            : floor > Ceiling ? Ceiling : floor > step ? floor : step;
    }

    /// <summary>Never negative.</summary>
    public static TimeSpan Remaining(DateTimeOffset due, DateTimeOffset now) =>
        due <= now ? TimeSpan.Zero : due - now;
}

/// <summary>The header link's own reconnect policy.</summary>
public static class HeaderLink
{
    public const string Reconnecting = "Reconnecting…";
    public const string Offline = "Offline";
    public const string SignedOut = "Signed Out";
    public static readonly TimeSpan OfflineAfter = TimeSpan.FromSeconds(120);

    /// <summary>
    /// The words the toolbar link shows. A brief pause is never shown as offline, and
    /// an initial reconnect stays "Connecting…" instead of looking like a failed
    /// start. Null leaves the words the signed-out screen gave it.
    /// </summary>
    public static string Words(Rpc.ConnectionState state, bool everOpen, TimeSpan? reconnectingFor)
    {
        // current is 0 for Offline and 1 for Connecting; the value only matters before the link
        // has ever opened.
        int current;
        switch (state)
        {
            // SignedOut is returned before anything else, so no reconnect timing overrides it.
            case Rpc.ConnectionState.SignedOut: return SignedOut;
            case Rpc.ConnectionState.Offline: current = 0; break;
            case Rpc.ConnectionState.Connecting: current = 1; break;
            // Any other state returns null, leaving the link's words unchanged.
            default: return null;
        }
        // Before the first successful open, Connecting returns null so the link keeps
        // "Connecting…" instead of showing a reconnect. Offline still reads Offline.
        if (!everOpen)
            return current == 0 ? Offline : null;
        // Once the link has opened, both Offline and Connecting read Reconnecting until
        // OfflineAfter has passed. A null duration counts as zero, so it reads Reconnecting.
        return (reconnectingFor ?? TimeSpan.Zero) >= OfflineAfter ? Offline : Reconnecting;
    }
}

/// <summary>
/// The checks in Text run in order: networkDown wins over offline, offline over a non-failed
/// attempt, and only a failed one is worded by reason.
/// </summary>
public static class ReconnectNotice
{
    public const string NetworkDown =
        "Network unavailable. Check your network or VPN connection.";
    public static readonly string ReconnectingText =
        "Reconnecting to the computer running Taltedex…";

    /// <summary>How long after IxdaZo is back it still says the lost-connection
    /// words before the handshake's own welcome returns.</summary>
    public static readonly TimeSpan Hold = TimeSpan.FromSeconds(4);

    /// <summary>
    /// What the composer notice says.
    /// <para><paramref name="offline"/> carries the retry countdown while no socket is
    /// open. The wording is meant for someone who has never met a websocket.</para>
    /// </summary>
    public static string Text(bool networkDown, string reason = null, bool failed = true, bool offline = false) =>
        networkDown ? NetworkDown
        : offline ? OfflineCause(reason, failed) + " IxdaZo keeps trying."
        : !failed ? ReconnectingText
        : reason switch
        {
            "tailscale-off" => "Turn on Tailscale to reach the computer running Taltedex. Reconnecting…",
            "timeout" => "The computer running Taltedex is slow to answer — still trying…",
            "rate-limited" => "The computer running Taltedex is busy — still trying…",
            "" or "unreachable" or null => "Can’t reach the computer running Taltedex. Check your network or VPN connection. Reconnecting…",
            _ => "Can’t connect to the computer running Taltedex right now. Reconnecting…",
        };

    /// <summary>The machine, not the socket: bare words read as if IxdaZo had closed.</summary>
    private static string OfflineCause(string reason, bool failed) =>
        !failed ? "The computer running Taltedex is out of reach." : reason switch
        {
            "tailscale-off" => "Turn on Tailscale to reach the computer running Taltedex.",
            "timeout" => "The computer running Taltedex is slow to answer.",
            "rate-limited" => "The computer running Taltedex is busy.",
            "" or "unreachable" or null => "Can’t reach the computer running Taltedex. Check your network or VPN connection.",
            _ => "Can’t connect to the computer running Taltedex right now.",
        };
}

/// <summary>Startup and account-storage words shared by desktop and the acceptance test.</summary>
public static class StartupProblems
{
    public static readonly string CouldNotStart = "IxdaZo couldn’t start. Click Try Again.";
    public static readonly string Storage = "IxdaZo couldn’t switch this PC’s saved app data to this account. Your drafts are kept. If PC storage is almost full, free up some space, then try again.";
}
