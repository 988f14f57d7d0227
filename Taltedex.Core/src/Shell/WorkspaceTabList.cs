/*
 * Keeps the ordered set of open chat and bot tabs and round-trips it through preferences as a JSON
 * array. WorkspaceTabRecord derives each tab's identity string and converts to and from a JSON
 * object. WorkspaceTabList holds records unique by that identity, applies open, rename and close
 * operations in place and reports whether each changed anything. Static helpers pick cycling
 * targets and close guards. Load parses the stored array, dropping malformed entries and
 * duplicates, and Save writes it back or clears the key when no tabs remain.
 */
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Taltedex.Core.Shell;

/// The portable, surface-agnostic shape of one open workspace tab, stored as
/// a JSON object with "kind", "profile", "id" and "title" fields.
public sealed record WorkspaceTabRecord(
    WorkspaceTabKind Kind,
    string Profile,
    string Id,
    string Title)
{
    /// <summary>
    /// Session tabs include the profile, so one session id under two profiles stays two tabs; bot
    /// tabs use only the id, so a bot record with profile "p" and id "x" gives "bot:x".
    /// </summary>
    public string TabId => Kind == WorkspaceTabKind.Session ? $"session:{Profile}:{Id}" : $"bot:{Id}";

    internal JsonObject ToJson() => new()
    {
        ["kind"] = Kind == WorkspaceTabKind.Bot ? "bot" : "session",
        ["profile"] = Profile,
        ["id"] = Id,
        ["title"] = Title,
    };

    internal static WorkspaceTabRecord? FromJson(JsonNode? node)
    {
        if (node is not JsonObject dict)
        {
            return null;
        }
        // A missing field and a non-string value both leave kindString null, which matches neither
        // kind and rejects the entry; matching ignores case, so "Bot" is accepted.
        var kindString = (dict["kind"] as JsonValue)?.TryGetValue<string>(out var k) == true ? k : null;
        WorkspaceTabKind kind;
        if (string.Equals(kindString, "session", StringComparison.OrdinalIgnoreCase))
        {
            kind = WorkspaceTabKind.Session;
        }
        else if (string.Equals(kindString, "bot", StringComparison.OrdinalIgnoreCase))
        {
            kind = WorkspaceTabKind.Bot;
        }
        else
        {
            return null;
        }
        // Profile and title fall back to empty strings, but an empty or missing id rejects the
        // whole entry because the id is part of the tab identity.
        var profile = (dict["profile"] as JsonValue)?.TryGetValue<string>(out var pr) == true ? pr : "";
        var id = (dict["id"] as JsonValue)?.TryGetValue<string>(out var idVal) == true ? idVal : "";
        var title = (dict["title"] as JsonValue)?.TryGetValue<string>(out var t) == true ? t : "";
        if (string.IsNullOrEmpty(id))
        {
            return null;
        }
        return new WorkspaceTabRecord(kind, profile, id, title);
    }
}

/// The Chat top tab strip's open set, in the portable shell. Tabs are unique
/// by <see cref="WorkspaceTabRecord.TabId"/>; the mutators change this
/// instance in place and report whether anything changed, leaving observation
/// and notification to the surrounding controller.
///
/// Persistence: <see cref="Load"/>/<see cref="Save"/> round the list through
/// <see cref="Taltedex.Core.Transcripts.IPreferences"/> under a key namespaced
/// by gateway id (`HQMacWorkspaceTabs.<gateway-id>`).
public sealed class WorkspaceTabList
{
    public const string StoragePrefix = "HQMacWorkspaceTabs.";

    private readonly List<WorkspaceTabRecord> _tabs = new();

    /// <summary>
    /// Duplicates by TabId keep their first occurrence and position, so a stored list with repeated
    /// entries loads with each tab once.
    /// </summary>
    public WorkspaceTabList(IEnumerable<WorkspaceTabRecord>? tabs = null)
    {
        if (tabs is null)
        {
            return;
        }
        var seen = new HashSet<string>(StringComparer.Ordinal);
        foreach (var tab in tabs)
        {
            if (seen.Add(tab.TabId))
            {
                _tabs.Add(tab);
            }
        }
    }

    public IReadOnlyList<WorkspaceTabRecord> Tabs => _tabs;

    // MARK: - Mutation

    /// Adds `record` if its <see cref="WorkspaceTabRecord.TabId"/> isn't
    /// already open; otherwise refreshes the existing tab's title (when the
    /// given title is non-empty and different) in place. Returns whether this
    /// instance mutated.
    public bool Open(WorkspaceTabRecord record)
    {
        var existing = _tabs.FindIndex(t => t.TabId == record.TabId);
        if (existing >= 0)
        {
            // An empty incoming title never overwrites the current one, so reopening a tab without
            // a title keeps its name and reports no change.
            if (!string.IsNullOrEmpty(record.Title) && _tabs[existing].Title != record.Title)
            {
                _tabs[existing] = _tabs[existing] with { Title = record.Title };
                return true;
            }
            return false;
        }
        _tabs.Add(record);
        return true;
    }

    /// <summary>
    /// Returns false for an empty title, an unknown tab or an unchanged title, so true always means
    /// a real rename happened.
    /// </summary>
    public bool UpdateTitle(string tabId, string title)
    {
        if (string.IsNullOrEmpty(title))
        {
            return false;
        }
        var index = _tabs.FindIndex(t => t.TabId == tabId);
        if (index < 0 || _tabs[index].Title == title)
        {
            return false;
        }
        _tabs[index] = _tabs[index] with { Title = title };
        return true;
    }

    /// Removes `tabId` (a no-op if absent). Returns whether something was
    /// removed AND the surviving tab to route to when the removed tab was the
    /// active one (the tab that moved into its position if any, else the new
    /// last tab) — null when the removed tab wasn't active or the list is
    /// now empty.
    public (bool Removed, WorkspaceTabRecord? NextActive) Close(string tabId, string? activeTabId)
    {
        var index = _tabs.FindIndex(t => t.TabId == tabId);
        if (index < 0)
        {
            return (false, null);
        }
        _tabs.RemoveAt(index);
        if (!string.Equals(activeTabId, tabId, StringComparison.Ordinal))
        {
            return (true, null);
        }
        if (_tabs.Count == 0)
        {
            return (true, null);
        }
        // After RemoveAt the next tab has slid into index, so it is preferred; for example,
        // closing active b in [a, b, c] routes to c, while closing active c routes to b.
        var next = index < _tabs.Count ? index : _tabs.Count - 1;
        return (true, _tabs[next]);
    }

    /// Removes every tab except `keepingTabId` (every tab when `keepingTabId`
    /// is not open). Returns whether anything was removed.
    public bool CloseOthers(string keepingTabId)
    {
        var before = _tabs.Count;
        _tabs.RemoveAll(t => t.TabId != keepingTabId);
        return _tabs.Count != before;
    }

    /// Removes every tab to the right of `tabId` (a no-op if `tabId` is not
    /// open or already last). Returns whether anything was removed.
    public bool CloseToRight(string tabId)
    {
        var index = _tabs.FindIndex(t => t.TabId == tabId);
        // index + 1 >= Count covers both the last tab and a single-tab list, leaving nothing to
        // remove.
        if (index < 0 || index + 1 >= _tabs.Count)
        {
            return false;
        }
        _tabs.RemoveRange(index + 1, _tabs.Count - (index + 1));
        return true;
    }

    /// Removes every tab. Returns whether anything was removed.
    public bool CloseAll()
    {
        if (_tabs.Count == 0)
        {
            return false;
        }
        _tabs.Clear();
        return true;
    }

    /// Picks the tab index ctrl+tab / ctrl+shift+tab steps to: wraparound in
    /// the given direction relative to `active`, or — when there is no
    /// current, surviving active tab — the leftmost (`step > 0`) or
    /// rightmost (`step < 0`) tab. Returns null when no change is needed.
    public static int? CycledIndex(int count, int? active, int step)
    {
        if (count <= 0 || step == 0)
        {
            return null;
        }
        // This runs before the count check so that a single tab with no valid active index still
        // returns 0 instead of null.
        if (active is not { } index || index < 0 || index >= count)
        {
            return step > 0 ? 0 : count - 1;
        }
        if (count <= 1)
        {
            return null;
        }
        // The second + count and modulo keep negative steps in range; for example, count 3, index
        // 0, step -1 gives -1 % 3 = -1, then +3 = 2, then % 3 = 2. A step that is a multiple of
        // count lands on index and returns null.
        var destination = (((index + step) % count) + count) % count;
        return destination == index ? null : destination;
    }

    /// Picks the tab id a pending close-tab request should proceed from when
    /// <paramref name="removedIds"/> is about to be removed from the open set:
    /// the active tab when it's one of the removed ids, else null (a
    /// background close that doesn't disturb the active tab).
    public static string? ClosingGuardId(IReadOnlySet<string> removedIds, string? activeId)
    {
        if (activeId is not null && removedIds.Contains(activeId))
        {
            return activeId;
        }
        return null;
    }

    // MARK: - Persistence

    public static string StorageKey(string? gatewayId)
    {
        // Null, empty and whitespace-only ids all map to "default", and trimming makes " gw " and
        // "gw" share one key.
        var trimmed = (gatewayId ?? "").Trim();
        return StoragePrefix + (trimmed.Length == 0 ? "default" : trimmed);
    }

    /// Loads the saved list for `gatewayId`; a missing, empty, or unreadable
    /// blob all yield an empty list, including a blob that fails to parse at
    /// all — storage is a throwaway cache, never a stop-the-launch point.
    public static WorkspaceTabList Load(string? gatewayId, Taltedex.Core.Transcripts.IPreferences? prefs)
    {
        if (prefs is null)
        {
            return new WorkspaceTabList();
        }
        var raw = prefs.Get(StorageKey(gatewayId));
        if (string.IsNullOrWhiteSpace(raw))
        {
            return new WorkspaceTabList();
        }
        try
        {
            // Valid JSON that is not an array, such as an object or a number, is treated as an
            // empty list, not as an error.
            var node = JsonNode.Parse(raw) as JsonArray;
            if (node is null)
            {
                return new WorkspaceTabList();
            }
            var records = new List<WorkspaceTabRecord>(node.Count);
            foreach (var item in node)
            {
                // Rejected entries are skipped one at a time, so a single bad element doesn't
                // discard the rest; the constructor then drops duplicate tab ids.
                if (WorkspaceTabRecord.FromJson(item) is { } record)
                {
                    records.Add(record);
                }
            }
            return new WorkspaceTabList(records);
        }
        catch (JsonException)
        {
            return new WorkspaceTabList();
        }
    }

    public void Save(string? gatewayId, Taltedex.Core.Transcripts.IPreferences? prefs)
    {
        if (prefs is null)
        {
            return;
        }
        var key = StorageKey(gatewayId);
        if (_tabs.Count == 0)
        {
            // Null is passed instead of an empty array; Load returns an empty list for either a
            // missing or a blank value.
            prefs.Set(key, null);
            return;
        }
        var array = new JsonArray();
        foreach (var tab in _tabs)
        {
            array.Add(tab.ToJson());
        }
        // Tabs are written in strip order, so left-to-right order survives a save and load.
        prefs.Set(key, array.ToJsonString());
    }
}
