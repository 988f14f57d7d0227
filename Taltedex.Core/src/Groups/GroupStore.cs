namespace Taltedex.Core.Groups;

/// <summary>
/// The group rooms this device holds: the identity cache and offline mirror every group write
/// commits to. Edits go through <see cref="Update"/> (what the rooms hold, mirrored to other
/// devices) or <see cref="SetRuntime"/> (the turn state of this run only); both raise
/// <see cref="Changed"/>. Unread marks, tombstones and owed roster clean-ups live apart, in
/// <see cref="Marks"/>. Rooms are looked up by key or by their run-local uid, which survives a
/// rename.
/// </summary>
public sealed class GroupStore
{
    /// <summary>How many activity events a room keeps, oldest dropped first.</summary>
    public const int ActivityLimit = 200;

    /// <summary>The device-kept marks beside the rooms.</summary>
    public sealed class Marks
    {
        /// <summary>Keys of the rooms marked unread.</summary>
        public HashSet<string> Unread { get; set; } = new();
        /// <summary>Deleted room keys → the revision of the delete, for the mirror.</summary>
        public Dictionary<string, int> Tombstones { get; set; } = new();
        /// <summary>Names of deleted rooms that some bot's roster still names.</summary>
        public HashSet<string> Owed { get; set; } = new();
    }

    private readonly object gate = new();
    private readonly List<GroupRoom> rooms;
    private readonly Marks marks;
    private readonly Dictionary<Guid, List<GroupActivityEvent>> activity = new();

    public GroupStore(List<GroupRoom>? rooms = null, Marks? marks = null)
    {
        this.rooms = rooms ?? new();
        this.marks = marks ?? new();
        // Turns that were out when the app went away are owed to their members again.
        foreach (var room in this.rooms) room.RecoverInterruptedTurns();
    }

    /// <summary>Raised after any change, outside the store's lock.</summary>
    public event Action? Changed;

    /// <summary>Set by the mirror sync: a room's mirrored content changed under this key.</summary>
    public Action<string>? OnMirrorChange { get; set; }

    /// <summary>The installed bots the members are seated from.</summary>
    public IGroupRoster? Roster { get; init; }

    /// <summary>Whether the gateway is connected now.</summary>
    public Func<bool> IsOnline { get; init; } = () => true;

    /// <summary>Whether a room's notifications are muted, by its mute key.</summary>
    public Func<string, bool> IsMuted { get; set; } = _ => false;

    public bool IsClosed { get; private set; }

    /// <summary>The rooms, in the order held: a copy of the list, the rooms themselves live.</summary>
    public IReadOnlyList<GroupRoom> Rooms
    {
        get { lock (gate) return rooms.ToList(); }
    }

    public int Count
    {
        get { lock (gate) return rooms.Count; }
    }

    public Marks MarksState => marks;

    public IReadOnlyDictionary<string, int> Tombstones
    {
        get { lock (gate) return new Dictionary<string, int>(marks.Tombstones); }
    }

    public IEnumerable<string> RoomNames
    {
        get { lock (gate) return rooms.Select(r => r.Name).ToList(); }
    }

    /// <summary>The store's account went away: no more saves.</summary>
    public void Close() => IsClosed = true;

    public GroupRoom? Room(string key)
    {
        lock (gate) return rooms.FirstOrDefault(r => r.Key == key);
    }

    public GroupRoom? Room(Guid uid)
    {
        lock (gate) return rooms.FirstOrDefault(r => r.Uid == uid);
    }

    /// <summary>The room's key now, or null once it is gone.</summary>
    public string? Key(Guid uid) => Room(uid)?.Key;

    /// <summary>Rooms the bot is a member of.</summary>
    public IReadOnlyList<GroupRoom> RoomsOf(string profile)
    {
        lock (gate) return rooms.Where(r => r.Members.Any(m => m.Name == profile)).ToList();
    }

    // ─── Edits ─────────────────────────────────────────────

    /// <summary>
    /// Edits what a room holds. A change to what the mirror carries, or any edit with
    /// <paramref name="notice"/>, is handed to the mirror under the room's key as it stands after
    /// the edit.
    /// </summary>
    public void Update(string key, Action<GroupRoom> edit, bool notice = false)
    {
        string? mirrored = null;
        lock (gate)
        {
            var index = rooms.FindIndex(r => r.Key == key);
            if (index < 0) return;
            var room = rooms[index];
            var before = room.Clone();
            edit(room);
            if (room.Same(before) && !notice) return;
            if (notice || !GroupSnapshot.Compact(room).Same(GroupSnapshot.Compact(before))) mirrored = room.Key;
        }
        if (mirrored != null) OnMirrorChange?.Invoke(mirrored);
        Changed?.Invoke();
    }

    /// <summary>Edits a room's turn state (epoch, running, the member on turn), which only
    /// this run knows and the mirror never carries.</summary>
    public void SetRuntime(string key, Action<GroupRoom> edit)
    {
        lock (gate)
        {
            if (rooms.FirstOrDefault(r => r.Key == key) is not { } room) return;
            edit(room);
        }
        Changed?.Invoke();
    }

    /// <summary>A new room joins the store, unless one already holds its key.</summary>
    public void Add(GroupRoom room)
    {
        lock (gate)
        {
            if (rooms.Any(r => r.Key == room.Key)) return;
            rooms.Add(room);
        }
        OnMirrorChange?.Invoke(room.Key);
        Changed?.Invoke();
    }

    /// <summary>No round runs any more: every room reads idle.</summary>
    public void EndAllRounds()
    {
        lock (gate)
            foreach (var room in rooms) { room.Running = false; room.Turn = null; }
        Changed?.Invoke();
    }

    public void SetImage(string key, string? image) => Update(key, r =>
    {
        if (r.Image == image) return;
        r.Image = image;
        r.SyncRevision++;
    });

    public void SetPinned(string key, bool pinned) => Local(key, r =>
    {
        r.Pinned = pinned;
        r.PinnedAt = pinned ? DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() / 1000.0 : null;
    });

    public void SetHidden(string key, bool hidden) => Local(key, r => r.Hidden = hidden);

    /// <summary>A device-local flag: saved with the room, never mirrored.</summary>
    private void Local(string key, Action<GroupRoom> edit)
    {
        lock (gate)
        {
            if (rooms.FirstOrDefault(r => r.Key == key) is not { } room) return;
            edit(room);
        }
        Changed?.Invoke();
    }

    // ─── Unread ────────────────────────────────────────────

    public bool IsUnread(string key)
    {
        lock (gate) return marks.Unread.Contains(key);
    }

    public void SetUnread(string key, bool unread)
    {
        lock (gate)
        {
            if (unread ? !marks.Unread.Add(key) : !marks.Unread.Remove(key)) return;
        }
        Changed?.Invoke();
    }

    // ─── Activity ──────────────────────────────────────────

    /// <summary>Notes one activity event for the room, stamped now and with the room's epoch.</summary>
    public void Record(GroupActivityKind kind, string key, string member = "", string detail = "", string? thread = null)
    {
        lock (gate)
        {
            if (rooms.FirstOrDefault(r => r.Key == key) is not { } room) return;
            if (!activity.TryGetValue(room.Uid, out var events)) activity[room.Uid] = events = new();
            events.Add(new GroupActivityEvent(kind, member, detail,
                DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(), room.Epoch, thread));
            if (events.Count > ActivityLimit) events.RemoveRange(0, events.Count - ActivityLimit);
        }
        Changed?.Invoke();
    }

    /// <summary>The room's activity this run, oldest first.</summary>
    public IReadOnlyList<GroupActivityEvent> Activity(string key)
    {
        lock (gate)
            return rooms.FirstOrDefault(r => r.Key == key) is { } room && activity.TryGetValue(room.Uid, out var events)
                ? events.ToList()
                : [];
    }

    // ─── Seats ─────────────────────────────────────────────

    /// <summary>
    /// The room's members as seats. A member names an installed bot by its profile name; one from
    /// another gateway is remote, and a local one no installed bot answers is missing. Neither is
    /// ever driven here.
    /// </summary>
    public List<GroupSeat> Seated(GroupRoom room)
    {
        var profiles = Roster is { Loaded: true } roster ? roster.Profiles : [];
        var seats = new List<GroupSeat>();
        foreach (var member in room.Members.ToList())
        {
            var remote = member.SourceScoped && !string.IsNullOrEmpty(member.ConnectionId);
            var profile = remote ? null : profiles.FirstOrDefault(p => p.Name == member.Name);
            var display = profile?.DisplayName ?? profile?.BotName ?? member.Title ?? member.Name;
            seats.Add(new GroupSeat(member.Key, member.Name, display,
                GroupMentions.Handle(member.Name, member.Handle), member)
            {
                Title = member.Title ?? profile?.Title,
                Friendly = new[] { display, profile?.BotName }.OfType<string>().Distinct().ToList(),
                PreviousNames = profile?.PreviousNames ?? [],
                Head = profile?.Head,
                Remote = remote,
                RemoteLabel = remote ? member.ConnectionLabel : null,
                Missing = !remote && profile == null,
            });
        }
        return seats;
    }

    /// <summary>Member name → the label a person reads for it.</summary>
    public Dictionary<string, string> Labels(IReadOnlyList<GroupSeat> seats)
    {
        var labels = new Dictionary<string, string>();
        foreach (var seat in seats) labels.TryAdd(seat.Name, seat.Display);
        return labels;
    }

    /// <summary>
    /// Reads the room's membership again from the installed bots' meta, which is authoritative
    /// for them: an installed bot naming the room joins, one that no longer names it leaves.
    /// Members no installed bot answers stay. With <paramref name="publish"/> the change is
    /// mirrored. Nothing happens before the roster is read.
    /// </summary>
    public void RefreshDescriptors(string key, bool publish = false)
    {
        if (Roster is not { Loaded: true } roster || Room(key) is not { IsHosted: false } room) return;
        var installed = roster.Profiles;
        var naming = installed.Where(p => p.Meta is { } meta && GroupKeys.Groups(meta).Contains(room.Name))
            .Select(p => p.Name).ToHashSet();
        var names = installed.Select(p => p.Name).ToHashSet();
        Update(key, r =>
        {
            var members = r.Members.Where(m => m.SourceScoped || !names.Contains(m.Name) || naming.Contains(m.Name)).ToList();
            foreach (var name in naming)
                if (!members.Any(m => !m.SourceScoped && m.Name == name))
                    members.Add(new GroupMember(name, GroupMentions.Handle(name, null)));
            if (members.Count == r.Members.Count && members.Zip(r.Members).All(p => ReferenceEquals(p.First, p.Second))) return;
            r.Members = members;
            if (publish) r.SyncRevision++;
        });
    }

    // ─── Rows ──────────────────────────────────────────────

    /// <summary>The rooms as the list shows them.</summary>
    public IReadOnlyList<GroupRowModel> Rows()
    {
        List<GroupRoom> held;
        lock (gate) held = rooms.ToList();
        var online = IsOnline();
        return held.Select(room =>
        {
            var seats = Seated(room);
            var labels = Labels(seats);
            var local = seats.Where(s => !s.Remote).ToList();
            var replying = room.Turn is { WaitingOnUser: false } turn
                ? seats.Where(s => s.Key == turn.Name).Select(s => s.Display).ToList()
                : [];
            var line = GroupRowWords.SecondLine(room.Turn?.WaitingOnUser == true, replying,
                local.Count(s => s.CanDrive), local.Count, !online,
                room.Log.Count > 0 ? room.Log[^1] : null, labels, seats.Count);
            return new GroupRowModel(room.Key, room.Name, line.Text, line.Tone)
            {
                Image = room.Image,
                Faces = seats.Take(3).Select(s => new GroupRowModel.Face(s.Name, s.Head)).ToList(),
                Time = room.LastAt > 0 ? DateTimeOffset.FromUnixTimeMilliseconds((long)room.LastAt) : null,
                Unread = IsUnread(room.Key),
                Pinned = room.Pinned,
                Muted = IsMuted(GroupKeys.MuteKey(room.Key)),
                MemberCount = seats.Count,
                Running = room.Running,
                SectionId = room.SectionId,
                Order = room.RosterOrder,
                PinnedAt = room.PinnedAt,
                LastAt = room.LastAt,
                Search = string.Join('\n', new[] { room.Name }.Concat(seats.Select(s => s.Display))),
                Online = online,
                Hidden = room.Hidden,
            };
        }).ToList();
    }

    // ─── The mirror ────────────────────────────────────────

    public void SetTombstone(string key, int revision)
    {
        lock (gate) marks.Tombstones[key] = Math.Max(marks.Tombstones.GetValueOrDefault(key), revision);
        Changed?.Invoke();
    }

    /// <summary>Takes the mirror's deletes in, keeping the newer revision per key.</summary>
    public void AdoptTombstones(IReadOnlyDictionary<string, int> deleted)
    {
        var changed = false;
        lock (gate)
            foreach (var (key, revision) in deleted)
                if (revision > marks.Tombstones.GetValueOrDefault(key, int.MinValue))
                {
                    marks.Tombstones[key] = revision;
                    changed = true;
                }
        if (changed) Changed?.Invoke();
    }

    /// <summary>
    /// Takes the rooms a mirror was applied to. What only this run knows of a room (its epoch,
    /// whether it runs, who is on turn, its activity) stays with it; a rekeyed room keeps its
    /// unread mark under the new key.
    /// </summary>
    public void Adopt(GroupSnapshot.Applied applied)
    {
        if (!applied.Changed) return;
        lock (gate)
        {
            foreach (var room in applied.Rooms)
                if (rooms.FirstOrDefault(r => r.Uid == room.Uid) is { } live)
                {
                    room.Epoch = live.Epoch;
                    room.Running = live.Running;
                    room.Turn = live.Turn;
                    room.StoppedEpoch = live.StoppedEpoch;
                }
            foreach (var (from, to) in applied.Rekeyed)
                if (marks.Unread.Remove(from)) marks.Unread.Add(to);
            foreach (var gone in applied.Removed)
            {
                activity.Remove(gone.Uid);
                marks.Unread.Remove(gone.Key);
            }
            rooms.Clear();
            rooms.AddRange(applied.Rooms);
        }
        Changed?.Invoke();
    }

    /// <summary>A publish landed at <paramref name="revision"/>: the rooms it carried hold that
    /// revision now.</summary>
    public void Stamp(int revision, IEnumerable<string> keys)
    {
        var set = keys.ToHashSet();
        lock (gate)
            foreach (var room in rooms.Where(r => set.Contains(r.Key)))
                room.SyncRevision = Math.Max(room.SyncRevision, revision);
        Changed?.Invoke();
    }

    /// <summary>
    /// Deletes the room here and leaves a tombstone at <paramref name="revision"/> for the other
    /// devices. When some bot's roster still names it, that clean-up is owed until
    /// <see cref="SettleOwed"/>.
    /// </summary>
    public void RemoveDeleted(string key, int revision, bool owed)
    {
        lock (gate)
        {
            if (rooms.FirstOrDefault(r => r.Key == key) is { } room)
            {
                rooms.Remove(room);
                activity.Remove(room.Uid);
                if (owed) marks.Owed.Add(room.Name);
            }
            marks.Unread.Remove(key);
            marks.Tombstones[key] = Math.Max(marks.Tombstones.GetValueOrDefault(key), revision);
        }
        Changed?.Invoke();
    }

    /// <summary>Every bot's roster is clear of the deleted room's name.</summary>
    public void SettleOwed(string name)
    {
        lock (gate)
            if (!marks.Owed.Remove(name)) return;
        Changed?.Invoke();
    }
}
