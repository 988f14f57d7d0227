/*
 * Wraps gateway reads and one kill for a session's background processes, the sub-agent roster, the
 * agent list and per-child output tails, plus a REST read of which sessions the server reports as
 * busy. Each RPC wrapper builds its params with ActivityStore.Params or ProfileParams, sends them
 * through client.Rpc with a fixed timeout, and turns a method-not-found GatewayException into null
 * or false. Any other exception reaches the caller. The ledger read goes through
 * client.Session.GetJsonAsync into WorkingLedgerSnapshot.Parse, and callers then narrow the result
 * with SessionIdsForProfile. No mutable state is shared, so calls can run in any order.
 */
using System.Text.Json.Nodes;
using Taltedex.Core.Net;

namespace Taltedex.Core.Activity;

/// <summary>
/// One immutable row from <c>session.working</c>.
/// Parity with iOS <c>TaltedexWorkingLedgerEntry</c>.
/// </summary>
public sealed record WorkingLedgerEntry(
    string SessionId,
    string Profile,
    string? Status = null,
    string? Kind = null)
{
    public string SessionId { get; init; } = SessionId;
    /// <summary>
    /// Parse stores an empty string here when the server row had no profile, and
    /// SessionIdsForProfile treats that as matching every profile.
    /// </summary>
    public string Profile { get; init; } = Profile;
    public string? Status { get; init; } = Status;
    public string? Kind { get; init; } = Kind;
}

/// <summary>
/// Server-authoritative busy/slush sessions at the instant a catch-up
/// handshake returned. Parity with iOS <c>TaltedexWorkingLedger</c>.
/// </summary>
public sealed record WorkingLedgerSnapshot(
    bool FromServe,
    IReadOnlySet<string> SessionIds,
    IReadOnlyList<WorkingLedgerEntry> Entries)
{
    /// <summary>
    /// One shared instance whose collections are empty and whose FromServe is false.
    /// </summary>
    public static readonly WorkingLedgerSnapshot Empty = new(
        FromServe: false,
        SessionIds: new HashSet<string>(StringComparer.Ordinal),
        Entries: Array.Empty<WorkingLedgerEntry>());

    /// <summary>Profile-filtered id set; empty/null profile means "default", entries without a profile match every profile.</summary>
    public IReadOnlySet<string> SessionIdsForProfile(string? profile)
    {
        // Example: a null or "" profile becomes "default", so entries with Profile "default" or ""
        // match, while an entry with "work" does not.
        var p = string.IsNullOrEmpty(profile) ? "default" : profile;
        // A fresh set is built on every call with ordinal comparison, so "Work" and "work" are
        // different profiles.
        var ids = new HashSet<string>(StringComparer.Ordinal);
        foreach (var e in Entries)
        {
            // If the same session id appears in several entries, the set keeps it only once.
            if (e.Profile.Length == 0 || string.Equals(e.Profile, p, StringComparison.Ordinal))
                ids.Add(e.SessionId);
        }
        return ids;
    }

    /// <summary>Parse the read-only ledger plugin route. Never throws on bad shape.</summary>
    public static WorkingLedgerSnapshot Parse(JsonNode? json, bool fromServe = false)
    {
        // Whenever J.Get does not yield an array under "sessions", the result is an empty snapshot
        // that still carries the fromServe flag, so bad shapes never throw.
        if (J.Get(json, "sessions") is not JsonArray arr)
        {
            return new WorkingLedgerSnapshot(
                fromServe,
                new HashSet<string>(StringComparer.Ordinal),
                Array.Empty<WorkingLedgerEntry>());
        }

        var ids = new HashSet<string>(StringComparer.Ordinal);
        // The array count is only an upper bound, because skipped rows make the list shorter.
        var entries = new List<WorkingLedgerEntry>(arr.Count);
        foreach (var node in arr)
        {
            if (node == null)
                continue;
            // "id" wins over "session_id", and a row with neither is dropped from both
            // collections. Duplicate ids stay as separate Entries but collapse in SessionIds.
            var sid = J.Text(node, "id") ?? J.Text(node, "session_id");
            if (sid == null)
                continue;
            // A missing profile becomes "", which SessionIdsForProfile reads as matching every
            // profile.
            var profile = J.Text(node, "profile") ?? "";
            ids.Add(sid);
            entries.Add(new WorkingLedgerEntry(
                sid,
                profile,
                J.Text(node, "status"),
                J.Text(node, "kind")));
        }

        // SessionIds is the unfiltered union across all profiles, and SessionIdsForProfile is the
        // profile-aware view.
        return new WorkingLedgerSnapshot(fromServe, ids, entries);
    }
}

/// <summary>
/// Read-only RPCs behind the Activity rail's "Running in the background"
/// process-table card and the C# problems panel child-agent summary.
/// Availability-gated exactly like <see cref="ActivityStore"/>: a gateway
/// without these methods surfaces as a null (or false) result, never an error toast.
/// </summary>
public static class BackgroundProcessesApi
{
    /// <summary>Timeout for page-owned process-list reads. Parity with iOS <c>processListReadTimeout</c> (10s).</summary>
    public static readonly TimeSpan ProcessListTimeout = TimeSpan.FromSeconds(10);

    /// <summary>Timeout for process-kill. Parity with iOS <c>processKillTimeout</c> (10s).</summary>
    public static readonly TimeSpan ProcessKillTimeout = TimeSpan.FromSeconds(10);

    /// <summary>Timeout for subagent roster (C# panel, easter). iOS <c>activityLoadTimeout</c> family (10s).</summary>
    public static readonly TimeSpan RosterTimeout = TimeSpan.FromSeconds(10);

    /// <summary>Timeout for the plugin-route working ledger (REST, not JSON-RPC).</summary>
    public static readonly TimeSpan LedgerTimeout = TimeSpan.FromSeconds(10);

    /// <summary>Params for the foreground background-process table read.</summary>
    public static JsonObject ProcessListParams(string sessionId, string? profile = null)
        => ActivityStore.Params(sessionId, profile);

    /// <summary>
    /// Params for killing one background process. The row id is sent under
    /// <c>process_id</c>.
    /// </summary>
    public static JsonObject ProcessKillParams(string sessionId, string processId, string? profile = null)
        => ActivityStore.Params(sessionId, profile, ("process_id", processId));

    /// <summary>Params for subagent roster reads (helpers, tools, structured children).</summary>
    public static JsonObject ProfileParams(string? profile)
    {
        var p = new JsonObject();
        // "default" and empty profiles are left out so the gateway applies its own default.
        // Example: "work" gives {"profile":"work"}, while null or "default" gives {}.
        if (!string.IsNullOrEmpty(profile) && !string.Equals(profile, "default", StringComparison.Ordinal))
            p["profile"] = profile!;
        return p;
    }

    /// <summary>
    /// Ask the daemon which processes it still owns for one session (problems
    /// card, per-process Kill). Null result (gateway without process activity,
    /// or a null read) = unavailable; empty list = no live processes.
    /// </summary>
    public static async Task<IReadOnlyList<BackgroundProcess>?> ListProcessesAsync(
        TaltedexClient client,
        string sessionId,
        string? profile = null,
        CancellationToken ct = default)
    {
        // A blank session id returns an empty list without any request, which callers will read as
        // "no live processes" rather than "unavailable".
        if (string.IsNullOrWhiteSpace(sessionId)) return Array.Empty<BackgroundProcess>();
        try
        {
            var raw = await client.Rpc.RequestAsync(
                "process.list",
                ProcessListParams(sessionId, profile),
                ProcessListTimeout,
                ct).ConfigureAwait(false);
            return BackgroundProcess.ParseList(raw);
        }
        catch (GatewayException ex) when (IsMethodNotFound(ex))
        {
            // Only method-not-found maps to null. Other gateway errors, timeouts and cancellation
            // still reach the caller.
            return null;
        }
    }

    /// <summary>
    /// Stop one daemon-side background process by row id (per-trace process card
    /// Kill). False when the daemon reports <c>ok</c> or <c>killed</c> as false,
    /// a <c>not_found</c> status, or the method is unavailable; true otherwise.
    /// </summary>
    public static async Task<bool> KillProcessAsync(
        TaltedexClient client,
        string sessionId,
        string processId,
        string? profile = null,
        CancellationToken ct = default)
    {
        // Blank ids fail immediately and send no request.
        if (string.IsNullOrWhiteSpace(sessionId) || string.IsNullOrWhiteSpace(processId)) return false;
        try
        {
            var raw = await client.Rpc.RequestAsync(
                "process.kill",
                ProcessKillParams(sessionId, processId, profile),
                ProcessKillTimeout,
                ct).ConfigureAwait(false);
            // The == false comparisons let a null from J.Bool pass, so only an explicitly reported
            // false counts as failure.
            if (J.Bool(raw, "ok") == false || J.Bool(raw, "killed") == false) return false;
            // The status check ignores case, so "NOT_FOUND" also returns false.
            if (string.Equals(J.Text(raw, "status"), "not_found", StringComparison.OrdinalIgnoreCase))
                return false;
            // Example: a reply of {"ok":true,"status":"killed"} passes both checks and returns
            // true.
            return true;
        }
        catch (GatewayException ex) when (IsMethodNotFound(ex))
        {
            // A missing method looks the same as a failed kill, so callers cannot tell the two
            // apart from the bool.
            return false;
        }
    }

    /// <summary>
    /// Raw <c>subagent.roster</c> snapshot, or null when the gateway has no such
    /// method. Includes <c>helpers</c>, structured <c>children</c>, and tool/file
    /// counts — the same read the easter peek uses, reused by the C# panel.
    /// </summary>
    public static async Task<JsonNode?> ReadSubagentRosterAsync(
        TaltedexClient client,
        string? profile = null,
        CancellationToken ct = default)
    {
        try
        {
            // The reply is returned unparsed, and the caller picks out helpers, children and
            // counts itself.
            return await client.Rpc.RequestAsync(
                "subagent.roster",
                ProfileParams(profile),
                RosterTimeout,
                ct).ConfigureAwait(false);
        }
        catch (GatewayException ex) when (IsMethodNotFound(ex))
        {
            return null;
        }
    }

    /// <summary>
    /// Raw <c>agents.list</c> snapshot (stateless fallback for the subagent tree).
    /// </summary>
    public static async Task<JsonNode?> ReadAgentsListAsync(
        TaltedexClient client,
        string? profile = null,
        CancellationToken ct = default)
    {
        try
        {
            // This read uses ActivityStore.ReadTimeout, not RosterTimeout, even though it takes
            // the same profile params.
            return await client.Rpc.RequestAsync(
                "agents.list",
                ProfileParams(profile),
                ActivityStore.ReadTimeout,
                ct).ConfigureAwait(false);
        }
        catch (GatewayException ex) when (IsMethodNotFound(ex))
        {
            return null;
        }
    }

    /// <summary>
    /// Structured subagent tail for one child (C# problems panel, blocked-child
    /// follow), using the method and params from
    /// <see cref="ActivityStore.SubagentTailRequest"/>. Null = missing ids or no
    /// method — callers keep roster-only rows.
    /// </summary>
    public static async Task<HelperTailReport?> ReadSubagentTailAsync(
        TaltedexClient client,
        string sessionId,
        string childId,
        string? profile = null,
        CancellationToken ct = default)
    {
        // Missing ids return null before any request, the same signal as an unavailable method.
        if (string.IsNullOrWhiteSpace(sessionId) || string.IsNullOrWhiteSpace(childId)) return null;
        // The method name comes from ActivityStore, and the catch below applies to whichever name
        // it returns.
        var (method, p) = ActivityStore.SubagentTailRequest(sessionId, profile, childId);
        try
        {
            var raw = await client.Rpc.RequestAsync(method, p, ActivityStore.ReadTimeout, ct).ConfigureAwait(false);
            // childId goes to the parser together with the reply, so the report is keyed by the id
            // that was requested.
            return HelperTailReport.Parse(childId, raw);
        }
        catch (GatewayException ex) when (IsMethodNotFound(ex))
        {
            return null;
        }
    }

    /// <summary>
    /// Load plugin-route working ledger (<c>session.working{,.serve}</c> parity).
    /// Null when the route answers 404 or 503.
    /// </summary>
    public static async Task<WorkingLedgerSnapshot?> ReadWorkingLedgerAsync(
        TaltedexClient client,
        bool serve = false,
        CancellationToken ct = default)
    {
        // The serve flag picks the route and is also stored on the snapshot as FromServe.
        var path = serve
            ? "/api/plugins/ixdazo-push/serve/working"
            : "/api/plugins/ixdazo-push/sessions/working";
        try
        {
            var json = await client.Session.GetJsonAsync(
                path,
                query: null,
                timeout: LedgerTimeout,
                ct).ConfigureAwait(false);
            // Shape problems yield an empty snapshot here, so null is reserved for the 404 and 503
            // cases below.
            return WorkingLedgerSnapshot.Parse(json, fromServe: serve);
        }
        catch (GatewayException ex) when (ex.Status == 404 || ex.Status == 503)
        {
            // Plugin route not mounted on this profile / daemon access gated —
            // callers fall back to in-transcript inference only.
            return null;
        }
    }

    /// <summary>
    /// -32601 is the JSON-RPC method-not-found code. Other codes are passed as int, together with
    /// the message, to ActivityStore.IsMethodNotFound, so gateways that signal the missing method
    /// differently are caught too.
    /// </summary>
    internal static bool IsMethodNotFound(GatewayException e)
        => e.RpcCode == -32601 || ActivityStore.IsMethodNotFound((int)e.RpcCode, e.Message);
}
