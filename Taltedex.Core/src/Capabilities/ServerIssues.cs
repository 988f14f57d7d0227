using System.Text.Json.Nodes;
using Taltedex.Core.Composer;

namespace Taltedex.Core.Capabilities;

/// <summary>MCP connectors that are not usable, scoped to one account. The list is kept in the store per account
/// so the next session starts from what the last one left; entries older than <see cref="Lifetime"/> are ignored.</summary>
public sealed class ServerIssues
{
    /// <summary>How long a stored problem outlives its last sighting.</summary>
    public static readonly TimeSpan Lifetime = TimeSpan.FromHours(24);
    /// <summary>How long a new failure has to last before it is recorded as an issue.</summary>
    public static readonly TimeSpan Debounce = TimeSpan.FromSeconds(10);
    /// <summary>Interval at which a confirmed problem is re-checked.</summary>
    public static readonly TimeSpan ConfirmStep = TimeSpan.FromHours(1);
    /// <summary>How many profiles one sweep covers at most.</summary>
    public const int SweepLimit = 30;

    private readonly IKeyValueStore _store;
    private readonly Func<DateTimeOffset> _now;
    private readonly object _gate = new();
    private List<ServerIssue> _stored = new();
    private readonly Dictionary<string, DateTimeOffset> _firstFailure = new();
    private string _account = "";

    public ServerIssues(IKeyValueStore store, Func<DateTimeOffset>? now = null)
    {
        _store = store;
        _now = now ?? (() => DateTimeOffset.UtcNow);
    }

    /// <summary>Raised whenever the list changes.</summary>
    public event Action? Changed;

    /// <summary>Stored entries still within their lifetime.</summary>
    public IReadOnlyList<ServerIssue> Issues
    {
        get
        {
            lock (_gate)
            {
                var cutoff = _now() - Lifetime;
                // Rows past their lifetime stay in _stored but are filtered out here, newest
                // SeenAt first, so every read re-applies the cutoff.
                var list = new List<ServerIssue>(_stored.Where(i => i.LastSeen > cutoff).OrderByDescending(i => i.SeenAt));
                return new ValueList<ServerIssue>(list);
            }
        }
    }

    public int Count => Issues.Count;

    /// <summary>One line naming the problem, or how many connectors need attention. Null when there is nothing to name.</summary>
    public string? Summary
    {
        get
        {
            var issues = Issues;
            if (issues.Count == 0) return null;
            if (issues.Count > 1) return $"{issues.Count} connectors need attention";
            var name = ConnectorTitle.Title(issues[0].Name);
            return issues[0].Kind == IssueKind.NeedsAuth
                ? $"{name} needs you to sign in again"
                : $"{name} is unreachable";
        }
    }

    /// <summary>The issue count as row text, null when there are none.</summary>
    public string? RowText => Count switch { 0 => null, 1 => "1 Issue", var n => $"{n} Issues" };

    /// <summary>
    /// One store key per account, so account "a" reads and writes "capabilities.serverIssues.a".
    /// </summary>
    private static string Key(string account) => $"capabilities.serverIssues.{account}";

    /// <summary>Start reporting for one account, restoring what the last session of it left.</summary>
    public void Use(string account)
    {
        lock (_gate)
        {
            // Switching to the same account again keeps the current list and the pending
            // first-failure stamps.
            if (account == _account) return;
            _account = account;
            // Pending stamps belong to the previous account and must not debounce the new one.
            _firstFailure.Clear();
        }
        var restored = new List<ServerIssue>();
        // An empty account reads nothing and ends with an empty list, which Set does not persist.
        if (account.Length > 0)
        {
            var raw = _store.Get(Key(account));
            if (raw is not null && J.Parse(raw) is JsonArray arr)
            {
                var cutoff = _now() - Lifetime;
                foreach (var node in arr)
                {
                    var profile = J.Text(node, "profile");
                    // Entries missing a profile, name or seenAt are skipped, and any kind other
                    // than "needs-auth" restores as an error.
                    if (profile is null) continue;
                    var name = J.Text(node, "name");
                    if (name is null) continue;
                    var seenAt = J.Num(node, "seenAt");
                    if (seenAt is not { } seenMs) continue;
                    var kind = J.Str(node, "kind") == "needs-auth" ? IssueKind.NeedsAuth : IssueKind.Error;
                    var issue = new ServerIssue(profile, name, kind, DateTimeOffset.FromUnixTimeMilliseconds((long)seenMs),
                        J.Num(node, "confirmedAt") is { } confMs ? DateTimeOffset.FromUnixTimeMilliseconds((long)confMs) : null);
                    // Expired entries are dropped on restore, so they are gone from the store at
                    // the next write.
                    if (issue.LastSeen > cutoff) restored.Add(issue);
                }
            }
        }
        Set(restored);
    }

    /// <summary>Sign-out: drops the account's stored list, and the shown list too when it is the current account.</summary>
    public void SignOut(string account)
    {
        // The stored list is cleared even when the account is not the current one.
        _store.Set(Key(account), null);
        bool mine;
        lock (_gate)
        {
            mine = account == _account;
            if (mine) _firstFailure.Clear();
        }
        if (mine) Set(new());
    }

    // MARK: fold one sweep

    /// <summary>How a present server reads: disabled servers are no issue, an OAuth server without tokens needs auth,
    /// and a failed status is an error.</summary>
    public static IssueKind? KindOf(McpServer server)
    {
        if (!server.Enabled) return null;
        // Only an explicit false counts; a null token flag does not mark the server as needing
        // auth.
        if (server.Auth == "oauth" && server.OauthTokensPresent == false) return IssueKind.NeedsAuth;
        if (server.Status == "failed") return IssueKind.Error;
        return null;
    }

    /// <summary>Fold one sweep into the stored list for <paramref name="profile"/>: errors debounce, good reads clear,
    /// other profiles keep their rows.</summary>
    public void Report(string profile, IEnumerable<McpServer> servers)
    {
        var now = _now();
        List<ServerIssue> next;
        bool changed;
        lock (_gate)
        {
            var cutoff = now - Lifetime;
            // Other profiles keep their unexpired rows, while this profile's rows are rebuilt, so
            // a server missing from the sweep loses its row.
            next = _stored.Where(i => i.LastSeen > cutoff && i.Profile != profile).ToList();
            var mine = _stored.Where(i => i.Profile == profile)
                .GroupBy(i => i.Name).ToDictionary(g => g.Key, g => g.First());
            var failing = new HashSet<string>();
            foreach (var s in servers)
            {
                if (KindOf(s) is not { } kind) continue;
                // Debounce key, e.g. profile "default" and server "files" give "default::files".
                var key = $"{profile}::{s.Name}";
                if (kind == IssueKind.Error)
                {
                    failing.Add(key);
                    // An already recorded error skips the debounce.
                    if (mine.TryGetValue(s.Name, out var incumbent) && incumbent.Kind == IssueKind.Error)
                    {
                        // an error already recorded stays, restamped
                        next.Add(incumbent.Confirmed(now));
                        continue;
                    }
                    if (!_firstFailure.TryGetValue(key, out var since))
                    {
                        // The first sighting only starts the clock; no row yet.
                        _firstFailure[key] = now;
                        continue;
                    }
                    // First seen at 0s, a sweep at 4s still waits, and a sweep at 12s records it;
                    // the row waits for a sweep at least 10s after the first.
                    if (now - since < Debounce) continue;
                }
                // Needs-auth reaches here with no debounce. A kind change makes a new row with a
                // fresh SeenAt.
                if (mine.TryGetValue(s.Name, out var old) && old.Kind == kind)
                {
                    next.Add(old.Confirmed(now));
                    continue;
                }
                next.Add(new ServerIssue(profile, s.Name, kind, now));
            }
            // Servers of this profile that no longer fail lose their pending first-failure stamp.
            foreach (var key in _firstFailure.Keys.Where(k => k.StartsWith(profile + "::") && !failing.Contains(k)).ToList())
                _firstFailure.Remove(key);
            changed = Commit(next);
        }
        if (changed) Changed?.Invoke();
    }

    /// <summary>A server recovered or was removed: its row goes, and a pending first failure starts over.</summary>
    public void Clear(string profile, string name)
    {
        bool changed;
        lock (_gate)
        {
            _firstFailure.Remove($"{profile}::{name}");
            // Issues is already filtered, so this also prunes expired rows.
            changed = Commit(Issues.Where(i => !(i.Profile == profile && i.Name == name)).ToList());
        }
        if (changed) Changed?.Invoke();
    }

    /// <summary>Drop a profile's rows outright.</summary>
    public void Forget(string profile)
    {
        bool changed;
        lock (_gate)
        {
            foreach (var k in _firstFailure.Keys.Where(k => k.StartsWith(profile + "::")).ToList()) _firstFailure.Remove(k);
            changed = Commit(Issues.Where(i => i.Profile != profile).ToList());
        }
        if (changed) Changed?.Invoke();
    }

    private void Set(List<ServerIssue> next)
    {
        // Raised after the lock is released.
        if (Commit(next)) Changed?.Invoke();
    }

    private bool Commit(List<ServerIssue> next)
    {
        // When the ordered list equals the stored one, nothing is written and Changed is not
        // raised.
        var ordered = next.OrderByDescending(i => i.SeenAt).ToList();
        string account;
        lock (_gate)
        {
            if (ordered.SequenceEqual(_stored)) return false;
            _stored = ordered;
            account = _account;
            // With no account the list lives only in memory.
            if (account.Length > 0)
            {
                if (ordered.Count == 0)
                {
                    // An empty list removes the key instead of storing an empty array.
                    _store.Set(Key(account), null);
                }
                else
                {
                    var arr = new JsonArray();
                    foreach (var issue in ordered)
                    {
                        var node = new JsonObject { ["profile"] = issue.Profile, ["name"] = issue.Name };
                        node["kind"] = issue.Kind == IssueKind.NeedsAuth ? "needs-auth" : "error";
                        // Unix milliseconds, matching the FromUnixTimeMilliseconds read in Use.
                        node["seenAt"] = issue.SeenAt.ToUnixTimeMilliseconds();
                        // Omitted when null; Use reads a missing confirmedAt as null.
                        if (issue.ConfirmedAt is { } at) node["confirmedAt"] = at.ToUnixTimeMilliseconds();
                        arr.Add((JsonNode)node);
                    }
                    _store.Set(Key(account), arr.ToJsonString());
                }
            }
        }
        return true;
    }

    /// <summary>The default profile first, then the rest, up to <see cref="SweepLimit"/>.</summary>
    public static List<string> SweepOrder(IEnumerable<string> profiles)
    {
        var list = profiles.ToList();
        // "default" moves to the front before the cap, so it survives it. With 40 profiles, the
        // result is default plus the first 29 others.
        if (list.Remove("default")) list.Insert(0, "default");
        return list.Take(SweepLimit).ToList();
    }
}
