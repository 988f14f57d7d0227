using System.Collections.Generic;
using System.Linq;

namespace Taltedex.Core.Chat;

public static class ExternalSurfaces
{
    /// <summary>
    /// Here, unlike Transcript, a waiting owner does not mask the working state.
    /// </summary>
    public static bool RowsWorking(bool running, bool external) => running || external;

    // While the owner is waiting, neither the own nor a foreign turn reads as working.
    public static TranscriptTurn Transcript(bool running, bool external, bool ownerWaiting) =>
        new((running || external) && !ownerWaiting, external && !ownerWaiting);
}

/// <summary>
/// Running covers both the own and a foreign turn; External is the foreign turn alone.
/// </summary>
public readonly record struct TranscriptTurn(bool Running, bool External)
{
    // A foreign turn reads as in-progress only on its newest row: that is the one that is "now",
    // and every earlier foreign turn is by definition finished.
    public bool ExternalTail(int index, int count) => External && count > 0 && index == count - 1;

    // True while the answer is still being written: a streaming row, the newest assistant row after
    // the last user row of a running turn, or the newest row of a foreign turn.
    public bool Working(bool streaming, int index, int count, int lastUser, int lastAssistant)
    {
        // A streaming row counts even when Transcript cleared both flags for a waiting owner.
        if (streaming) return true;
        // Example: with the last user message at 4 and the last assistant message at 6, only row 6
        // is working. If the newest assistant row precedes the last user message, no row matches
        // this rule.
        if (Running && index > lastUser && index == lastAssistant) return true;
        return ExternalTail(index, count);
    }
}

// Which chats have a turn in flight, per profile, irrespective of which chat is currently shown.
public sealed class ChatsWorking
{
    // The new-chat lane as it is stored.
    private const string NoId = "\0new";

    /// <summary>
    /// Every read and write of the map takes this lock.
    /// </summary>
    private readonly object _gate = new();
    private readonly Dictionary<string, HashSet<string>> _byProfile = new();

    // Records a chat's working state. A null or empty id is the new-chat lane. Returns true when the
    // state changed: a chat became newly busy, or a busy chat was cleared.
    public bool Set(string profile, string storedId, bool working)
    {
        // Null and empty ids share the single new-chat lane.
        var id = string.IsNullOrEmpty(storedId) ? NoId : storedId;
        lock (_gate)
        {
            if (working)
            {
                if (!_byProfile.TryGetValue(profile, out var chats))
                    _byProfile[profile] = chats = new HashSet<string>();
                // Adding an already busy chat reports no change.
                return chats.Add(id);
            }

            if (!_byProfile.TryGetValue(profile, out var left) || !left.Remove(id)) return false;
            // Profiles with no busy chats are removed, which lets Busy rely on ContainsKey.
            if (left.Count == 0) _byProfile.Remove(profile);
            return true;
        }
    }

    // Carries a busy entry from one id (or the new-chat lane) onto another. Returns true when an
    // entry moved.
    public bool Move(string profile, string from, string to)
    {
        var oldId = string.IsNullOrEmpty(from) ? NoId : from;
        lock (_gate)
        {
            // The destination id is used as given. Returns true whenever the source entry existed,
            // even if the destination was already recorded.
            if (oldId == to || !_byProfile.TryGetValue(profile, out var chats) || !chats.Remove(oldId))
                return false;
            chats.Add(to);
            return true;
        }
    }

    // Drops every entry and returns the profiles that held any.
    public System.Collections.Generic.List<string> Clear()
    {
        lock (_gate)
        {
            // The keys are copied before the map is cleared.
            var profiles = _byProfile.Keys.ToList();
            _byProfile.Clear();
            return profiles;
        }
    }

    public bool Busy(string profile)
    {
        // The new-chat lane alone is enough to make a profile busy.
        lock (_gate) return _byProfile.ContainsKey(profile);
    }

    // A copy of the working chats of one profile.
    public System.Collections.Generic.IReadOnlySet<string> Chats(string profile)
    {
        // Returns a copy, so the caller can iterate it outside the lock.
        lock (_gate)
            return _byProfile.TryGetValue(profile, out var chats)
                ? new HashSet<string>(chats)
                : new HashSet<string>();
    }

    // Every recorded stored id across all profiles, new-chat lane excluded.
    public IReadOnlySet<string> StoredIds
    {
        get
        {
            lock (_gate)
                return _byProfile.Values.SelectMany(s => s).Where(id => id != NoId).ToHashSet();
        }
    }
}
