namespace Taltedex.Core.Sessions;

/// <summary>
/// Which chats read unread on this device. A chat on screen never does. A chat marked by hand
/// does until opened. Otherwise a messaging chat is unread when it moved since it was last seen,
/// and any other chat when the gateway flags it, unless it was opened here since (writes off).
/// A chat first seen counts as seen.
/// </summary>
public sealed class SessionUnreadState
{
    /// <summary>Row key → the activity time (epoch seconds) seen through.</summary>
    public Dictionary<string, double> Seen { get; set; } = new();
    /// <summary>Row keys marked unread by hand.</summary>
    public HashSet<string> Marked { get; set; } = new();
    /// <summary>Row key → the activity time it was opened at while the gateway could not be told.</summary>
    public Dictionary<string, double> Cleared { get; set; } = new();

    public bool IsUnread(SidebarSessionRow row, bool messaging, bool viewing, bool running, bool open)
    {
        if (viewing || open) return false;
        var key = row.WriteKey;
        if (Marked.Contains(key)) return true;
        if (running) return false;
        if (Cleared.TryGetValue(key, out var cleared) && row.Recency <= cleared) return false;
        if (messaging) return Seen.TryGetValue(key, out var seen) && row.Recency > seen;
        return row.Unread == true;
    }

    /// <summary>Takes a fresh list: rows met for the first time count as seen; rows gone from
    /// the lists are forgotten.</summary>
    public void Observe(IReadOnlyList<SidebarSessionRow> rows)
    {
        var keys = rows.Select(r => r.WriteKey).ToHashSet();
        foreach (var row in rows) Seen.TryAdd(row.WriteKey, row.Recency);
        foreach (var gone in Seen.Keys.Where(k => !keys.Contains(k)).ToList()) Seen.Remove(gone);
        foreach (var gone in Cleared.Keys.Where(k => !keys.Contains(k)).ToList()) Cleared.Remove(gone);
    }

    public void Mark(SidebarSessionRow row) => Marked.Add(row.WriteKey);

    /// <summary>The chat was opened: all it holds counts as seen. With <paramref name="keepCleared"/>
    /// the gateway's unread flag is overruled here until the chat moves again.</summary>
    public void Opened(SidebarSessionRow row, bool keepCleared)
    {
        var key = row.WriteKey;
        Marked.Remove(key);
        Seen[key] = Math.Max(Seen.GetValueOrDefault(key), row.Recency);
        if (keepCleared) Cleared[key] = row.Recency;
        else Cleared.Remove(key);
    }
}
