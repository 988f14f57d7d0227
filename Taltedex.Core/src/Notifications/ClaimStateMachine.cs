/*
 * Tracks which owners currently hold each shown notification, keyed by trimmed claim key. Show
 * creates or merges an entry and adds the caller's owner, either "session:" plus the id or the
 * shared account owner. Clear either unlinks one session owner or drops the whole entry and hands
 * back its delivery ids for dismissal. All reads and writes go through one lock, and every
 * returned record carries copies of the owner and delivery sets, so callers never see or change
 * the live ones.
 */
namespace Taltedex.Core.Notifications;

// NotificationClearScope stands in ChatViewing.cs; the identical repeat that stood here is left out (ClaimStateMachine.2.cs).

public static class NotificationClearScopes
{
    /// <summary>
    /// Case and surrounding spaces are ignored, so " Session " parses; null or any other text
    /// yields null, which Clear treats as a full removal.
    /// </summary>
    public static NotificationClearScope? Parse(string raw) => raw?.Trim().ToLowerInvariant() switch
    {
        "session" => NotificationClearScope.Session,
        "account" => NotificationClearScope.Account,
        _ => null,
    };
}

public sealed record ActiveNotificationRecord(
    string Key,
    string Id,
    string Text,
    string Detail,
    string Level,
    IReadOnlySet<string> Owners,
    IReadOnlySet<string> DeliveredIds);

public sealed record NotificationClearOutcome(
    bool Cleared,
    int RemainingOwners,
    IReadOnlySet<string> DeliveredIds);

/// <summary>Active notifications keyed by claim, each with the set of owners that
/// showed it: a session owner for a session-scoped show, otherwise the account.</summary>
public sealed class NotificationClaimStore
{
    public const string AccountOwner = "account";

    /// <summary>
    /// A null or blank session maps to the account owner; " abc " becomes "session:abc".
    /// </summary>
    public static string OwnerFor(string sessionId)
        => string.IsNullOrWhiteSpace(sessionId) ? AccountOwner : "session:" + sessionId.Trim();

    readonly object _gate = new();
    /// <summary>
    /// Entries are value tuples: the two sets are shared references, but changes to the scalar
    /// fields live only in a local copy until it is written back.
    /// </summary>
    readonly Dictionary<string, (string Id, string Text, string Detail, string Level,
        HashSet<string> Owners, HashSet<string> DeliveredIds)> _active = new(StringComparer.Ordinal);

    /// <summary>Show (or consolidate into) one key: refresh its text, note the
    /// delivery id, and add the calling session as an owner.</summary>
    public ActiveNotificationRecord Show(
        string key,
        string sessionId = null,
        string id = null,
        string text = "",
        string detail = null,
        string level = null,
        string deliveredId = null)
    {
        var normalizedKey = key.Trim();
        var owner = OwnerFor(sessionId);
        lock (_gate)
        {
            if (!_active.TryGetValue(normalizedKey, out var current))
                current = (id, text, detail, level, new HashSet<string>(StringComparer.Ordinal), new HashSet<string>(StringComparer.Ordinal));
            // Id, detail and level are overwritten only when given, so a later show without them
            // keeps the earlier values; text is always replaced, even by the default empty string.
            current.Id = id ?? current.Id;
            current.Text = text;
            if (detail != null) current.Detail = detail;
            if (level != null) current.Level = level;
            current.Owners.Add(owner);
            if (!string.IsNullOrEmpty(deliveredId)) current.DeliveredIds.Add(deliveredId);
            // Writes the tuple back; without this a new entry would never be stored and a changed
            // id or text would be lost.
            _active[normalizedKey] = current;
            return new ActiveNotificationRecord(
                normalizedKey,
                current.Id,
                current.Text,
                current.Detail,
                current.Level,
                new HashSet<string>(current.Owners, StringComparer.Ordinal),
                new HashSet<string>(current.DeliveredIds, StringComparer.Ordinal));
        }
    }

    /// <summary>Clear a key. A session-scoped clear by one of several owners unlinks
    /// that session and leaves the key active; any other clear, or a session-scoped
    /// clear by the sole owner, removes the key outright.</summary>
    public NotificationClearOutcome Clear(
        string key,
        string sessionId = null,
        NotificationClearScope? scope = null)
    {
        var normalizedKey = key.Trim();
        lock (_gate)
        {
            if (!_active.TryGetValue(normalizedKey, out var current))
                return new NotificationClearOutcome(false, 0, new HashSet<string>());
            if (scope == NotificationClearScope.Session)
            {
                // Removing an owner that never showed this key changes nothing, so the key stays
                // active while other owners remain.
                current.Owners.Remove(OwnerFor(sessionId));
                if (current.Owners.Count > 0)
                {
                    _active[normalizedKey] = current;
                    // A partial unlink returns no delivery ids because the notification is still
                    // showing for the remaining owners; for example, owners a and b with a session
                    // clear by a report one owner left.
                    return new NotificationClearOutcome(false, current.Owners.Count, new HashSet<string>());
                }
            }
            _active.Remove(normalizedKey);
            // Reached by account-scoped or unscoped clears and by the last owner's session clear;
            // the copied delivery ids let the caller dismiss every copy that was sent.
            return new NotificationClearOutcome(true, 0, new HashSet<string>(current.DeliveredIds, StringComparer.Ordinal));
        }
    }

    public bool IsActive(string key) { lock (_gate) return _active.ContainsKey(key.Trim()); }

    public ActiveNotificationRecord Get(string key)
    {
        var normalizedKey = key.Trim();
        lock (_gate)
        {
            if (!_active.TryGetValue(normalizedKey, out var current)) return null;
            return new ActiveNotificationRecord(
                normalizedKey,
                current.Id,
                current.Text,
                current.Detail,
                current.Level,
                new HashSet<string>(current.Owners, StringComparer.Ordinal),
                new HashSet<string>(current.DeliveredIds, StringComparer.Ordinal));
        }
    }

    /// <summary>Clear every key. Returns every delivery id that was dismissed.</summary>
    public IReadOnlySet<string> ClearAll()
    {
        lock (_gate)
        {
            var ids = new HashSet<string>(StringComparer.Ordinal);
            // Delivery ids are unioned across keys, so an id recorded under several keys appears
            // once.
            foreach (var value in _active.Values) ids.UnionWith(value.DeliveredIds);
            _active.Clear();
            return ids;
        }
    }
}
