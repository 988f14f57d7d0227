using System.Text.Json.Nodes;
using Taltedex.Core.Bots;
using Taltedex.Core.Net;

namespace Taltedex.Core.Sessions;

/// <summary>
/// Live status for the roster: which sessions the gateway is running now, and which of
/// those are paused at an approval or a question.
///
/// We read <c>session.active_list</c> -- the one call that reports running sessions,
/// their status, <i>and</i> their stored ids -- and hold back snapshots that predate a
/// turn this client watched end. One light call serves every window.
///
/// Apart from <see cref="ReadAsync"/>, pure merge bookkeeping. Every mutation and
/// snapshot holds one lock.
/// </summary>
public sealed class LiveStatus
{
    /// <summary>Stored session ids with a turn in flight, or just paused at an approval/question.</summary>
    public IReadOnlySet<string> Working { get; private set; } = new HashSet<string>();
    /// <summary>
    /// This is always a subset of Working, because every waiting chat is also counted as working.
    /// </summary>
    public IReadOnlySet<string> Waiting { get; private set; } = new HashSet<string>();

    /// <summary>
    /// These are the ids the previous poll reported as waiting. A waiting status needs two polls in
    /// a row to be confirmed.
    /// </summary>
    HashSet<string> _waitingOnce = [];
    /// <summary>
    /// Stored id mapped to the time its turn ended. Entries older than sixty seconds are pruned on
    /// each Apply.
    /// </summary>
    readonly Dictionary<string, DateTimeOffset> _endedAt = [];
    readonly object _gate = new();

    /// <summary>
    /// Map a running-session list to stored session id -&gt; status. When a chat has
    /// several entries, the strongest status wins.
    /// </summary>
    public static Dictionary<string, string> Statuses(JsonNode? result)
    {
        // An unknown status ranks 0, so it can only fill an id not yet seen. For example,
        // "starting" followed by "waiting" for one id yields "waiting".
        var rank = new Dictionary<string, int>
        {
            ["waiting"] = 3, // approval or question
            ["working"] = 2, // generating
            ["starting"] = 1, // attached, not yet generating
        };
        var byId = new Dictionary<string, string>();
        if (result?["sessions"] is not JsonArray sessions)
            return byId;
        foreach (var entry in sessions)
        {
            var id = RosterText.Trimmed(entry?["session_key"]);
            var status = RosterText.Trimmed(entry?["status"]);
            // Entries without a key or a status are skipped.
            if (id is null || status is null) continue;
            if (!byId.TryGetValue(id, out var current)
                || rank.GetValueOrDefault(status) > rank.GetValueOrDefault(current))
                byId[id] = status;
        }
        return byId;
    }

    /// <summary>
    /// A turn just ended: remember that, so an <c>active_list</c> snapshot whose request
    /// began before the end cannot resurrect the chat as "working" or "waiting" for the
    /// next sixty seconds.
    /// </summary>
    public bool TurnEnded(string storedId)
    {
        lock (_gate)
        {
            _endedAt[storedId] = DateTimeOffset.UtcNow;
            _waitingOnce.Remove(storedId); // one-shot waiting hints cease with the turn
            // The end time is recorded even when nothing changes here, so a late snapshot is still
            // held back.
            if (!Working.Contains(storedId) && !Waiting.Contains(storedId))
                return false;
            // The sets are replaced rather than changed in place, so a caller holding the previous
            // set never sees it change.
            Working = Working.Where(id => id != storedId).ToHashSet();
            Waiting = Waiting.Where(id => id != storedId).ToHashSet();
            return true;
        }
    }

    /// <summary>
    /// Apply a status snapshot, holding back anything that predates a turn this client
    /// just watched end. Returns whether Working or Waiting changed.
    /// <paramref name="started"/> is when the request that produced
    /// <paramref name="statuses"/> was sent.
    /// </summary>
    public bool Apply(IReadOnlyDictionary<string, string> statuses, DateTimeOffset? started = null)
    {
        lock (_gate)
        {
            return ApplyLocked(statuses, started ?? DateTimeOffset.UtcNow);
        }
    }

    bool ApplyLocked(IReadOnlyDictionary<string, string> all, DateTimeOffset started)
    {
        // Ended turns are remembered for sixty seconds.
        var now = DateTimeOffset.UtcNow;
        // The keys are copied to a list first, because a dictionary cannot be modified while it is
        // enumerated.
        foreach (var id in _endedAt
            .Where(kv => now - kv.Value >= TimeSpan.FromSeconds(60))
            .Select(kv => kv.Key).ToList())
            _endedAt.Remove(id);
        // A status is kept only if the turn ended before the request was sent. A turn that ended
        // at t=5 hides a snapshot requested at t=3 but not one requested at t=6.
        var fresh = all.Where(kv =>
            !_endedAt.TryGetValue(kv.Key, out var ended) || ended < started).ToDictionary();
        var polledWaiting = fresh.Where(kv => kv.Value == "waiting").Select(kv => kv.Key).ToHashSet();
        // A chat counts as waiting once two polls in a row report it, or while it
        // already does.
        var waiting = polledWaiting.Where(id => _waitingOnce.Contains(id) || Waiting.Contains(id)).ToHashSet();
        // This is replaced on every poll. A chat that is not reported as waiting leaves Waiting at
        // once.
        _waitingOnce = polledWaiting;
        // "starting" counts as neither working nor waiting.
        var working = fresh.Where(kv => kv.Value is "working" or "waiting").Select(kv => kv.Key).ToHashSet();
        // An unchanged poll is no reason to rebuild the menu.
        if (waiting.SetEquals(Waiting) && working.SetEquals(Working)) return false;
        Waiting = waiting;
        Working = working;
        return true;
    }

    /// <summary>
    /// One light read goes to the gateway, whose session.active_list lists
    /// its running sessions with stored keys. A failed read keeps everything known so far.
    /// </summary>
    public async Task<bool> ReadAsync(IListsGateway gw, CancellationToken ct = default)
    {
        // The time is taken before the call, so a turn that ends while the call is in flight masks
        // this result.
        var started = DateTimeOffset.UtcNow;
        try
        {
            var result = await gw.CallAsync(
                "session.active_list", new JsonObject(), TimeSpan.FromSeconds(15), ct);
            return Apply(Statuses(result), started);
        }
        catch (GatewayException) { return false; }
    }
}
