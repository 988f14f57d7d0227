using System.Text.Json.Nodes;
using GroupDict = System.Collections.Generic.Dictionary<string, string>;

namespace Taltedex.Core.Groups;

// ---- The room aggregate -----------------------------------------------------
// A conversation log, the agents (path-cwds) it routes to, and a per-agent read
// cursor: how far into `log` each member has been handed. The turn lifecycle
// (running -> turn/stop -> routing again) lives in GroupHost, which owns the rooms.
public sealed class GroupRoom
{
    public GroupRoom(string name, string? roomId = null) { Name = name; RoomId = roomId; }

    // The host's dictionary key for this room: its shared id when it has one,
    // the local name otherwise. Two devices may rename one room independently — the shared
    // id is what keeps those renames addressing the SAME room graph-wide, so it takes
    // priority as the key. Not persisted: recomputed from roomId on load, and it is
    // deliberately NOT in `same` either — there's nothing new to ride along there.
    public string Key => Hosted == null ? GroupKeys.RoomKey(RoomId, Name)
                                        : GroupKeys.HostedKey(Hosted.Owner, Hosted.RoomId);

    // A room is hosted once it carries a reference to its owner's copy.
    public bool IsHosted => Hosted != null;

    // The newest message's timestamp (0 for an empty room) — the order key the desktop
    // sidebar sorts rooms by, so it has to travel with the catalog.
    public double LastAt => Log.Count == 0 ? 0 : Log[^1].At;

    public string Name { get; set; }
    public string? RoomId { get; set; }
    public HostedRoomRef? Hosted { get; set; }
    public string? Image { get; set; }

    // The shared conversation.
    public List<GroupMessage> Log { get; set; } = new();

    // path-cwd -> index of the next log entry it hasn't seen.
    public Dictionary<string, int> Watermarks { get; set; } = new();

    // The resolved routing table, persisted with the room.
    public List<GroupMember> Members { get; set; } = new();

    // holdDetection — when true, a message choosing to wait becomes a hold.
    public bool HoldDetection { get; set; } = true;

    // path-cwd -> an active hold.
    public Dictionary<string, GroupHold> Holds { get; set; } = new();

    // path-cwd -> message ids that arrived while it was held, replayed on release.
    // Stable ids, not positions: an index would name a different message once the log shifts.
    public Dictionary<string, List<string>> HeldMessages { get; set; } = new();

    // path-cwd -> the agent's conversation id. The session belongs to the member.
    public GroupDict Sessions { get; set; } = new();

    // path-cwd -> a change nobody acted on. `before` is the log index the work
    // started against. Persisted so a change arriving after a restart still reaches members.
    public Dictionary<string, GroupStranded> Stranded { get; set; } = new();

    // path-cwd -> a question this member has open.
    public Dictionary<string, GroupAsking> Asking { get; set; } = new();

    // Fields this build does not know, carried verbatim so they survive a load and save.
    public JsonObject Extra { get; set; } = new();

    // Journal id -> the text a stored post has not yet delivered.
    public GroupDict Undelivered { get; set; } = new();

    // Ids of posts that were removed from the room.
    public List<string> Removed { get; set; } = new();

    /// <summary>
    /// Neither written by ToDeviceJson nor compared by Same, so a loaded room always gets a fresh
    /// value.
    /// </summary>
    public Guid Uid { get; set; } = Guid.NewGuid();

    // Replication revision: the highest patch revision accepted into this room's graph.
    public int SyncRevision { get; set; }

    // Count of the oldest messages no local log supports.
    // A count, not a position, so it survives the bounded-log trim moving every surviving
    // message's index at once.
    public int Omitted { get; set; }

    // The locally-maintained saved flag.
    public bool Pinned { get; set; }

    // What the next turn is doing now: run, then idle.
    public bool Running { get; set; }
    /// <summary>
    /// Running, Turn, Epoch and StoppedEpoch are not written by ToDeviceJson, so a loaded room
    /// starts with their defaults.
    /// </summary>
    public GroupTurnState Turn { get; set; }

    // Which run this is — 0 before the first turn finishes.
    public int Epoch { get; set; }

    // User stop — distinct from `Turn = Stopped`, the *agent's* action.
    public int? StoppedEpoch { get; set; }

    public string? SectionId { get; set; }

    // The create dialog's 1-based roster position.
    public int? RosterOrder { get; set; }

    public double? PinnedAt { get; set; }

    public bool Hidden { get; set; }

    // A NEW reference, sharing nothing mutable: snapshots of a room must not alias members,
    // holds or relay-time markers.
    public GroupRoom Clone()
    {
        // MemberwiseClone copies every scalar plus the Hosted and Uid values as they stand, so the
        // copy carries the same Uid. Every collection is then replaced below, so adding to or
        // removing from the copy never touches the original.
        var c = (GroupRoom)MemberwiseClone();
        c.Log = Log.ToList();
        c.Watermarks = new(Watermarks);
        c.Members = Members.Select(m => m.Clone()).ToList();
        c.Holds = new(Holds);
        // Each held-id list is copied as well; new(HeldMessages) alone would share the inner
        // lists.
        c.HeldMessages = HeldMessages.ToDictionary(kv => kv.Key, kv => kv.Value.ToList());
        c.Sessions = new(Sessions);
        c.Stranded = new(Stranded);
        c.Asking = new(Asking);
        // Deep-cloned because JsonNode trees are mutable and a node can belong to only one parent.
        c.Extra = (JsonObject)Extra.DeepClone();
        c.Undelivered = new(Undelivered);
        c.Removed = Removed.ToList();
        return c;
    }


    // Is this room the same as `o`? Deliberately not Key — rename changes
    // the key but not the graph. Every other field, runtime turn state included, is compared.
    public bool Same(GroupRoom o) =>
        Name == o.Name && RoomId == o.RoomId && Hosted == o.Hosted &&
        Log.SequenceEqual(o.Log) && DictEq(Watermarks, o.Watermarks) &&
        Members.Count == o.Members.Count && Members.Zip(o.Members).All(p => p.First.Same(p.Second)) &&
        Image == o.Image && HoldDetection == o.HoldDetection &&
        DictEq(Holds, o.Holds) && HeldMessages.Count == o.HeldMessages.Count &&
        HeldMessages.All(kv => o.HeldMessages.TryGetValue(kv.Key, out var l) && l.SequenceEqual(kv.Value)) &&
        DictEq(Sessions, o.Sessions) && DictEq(Stranded, o.Stranded) && DictEq(Asking, o.Asking) &&
        SyncRevision == o.SyncRevision && Omitted == o.Omitted &&
        JsonNode.DeepEquals(Extra, o.Extra) &&
        Pinned == o.Pinned && SectionId == o.SectionId && RosterOrder == o.RosterOrder &&
        PinnedAt == o.PinnedAt && Hidden == o.Hidden && DictEq(Undelivered, o.Undelivered) &&
        Removed.SequenceEqual(o.Removed) &&
        Epoch == o.Epoch && Running == o.Running && Turn == o.Turn && StoppedEpoch == o.StoppedEpoch;

    // Content equality, not reference equality.
    private static bool DictEq<T>(Dictionary<string, T> a, Dictionary<string, T> b) =>
        a.Count == b.Count && a.All(kv => b.TryGetValue(kv.Key, out var v) && EqualityComparer<T>.Default.Equals(v, kv.Value));

    // Startup, before the first load: an `Asking` left from a run we did not do owes work to a
    // process that has gone. The anchor message (or, failing that, `AnchorCount`) is an honest
    // bound on what the member had seen, so its watermark advances to it. Promoting an unanswered
    // ask into `Stranded` says unanswered ASKS resume, the same as every other strand does.
    public void RecoverInterruptedTurns()
    {
        foreach (var (mark, a) in Asking)
        {
            // When the id appears more than once, the newest copy is the anchor.
            var index = a.AnchorId is { } id ? Log.FindLastIndex(e => e.Id == id) : -1;
            // Without a usable anchor id, AnchorCount is clipped to the current log length, so a
            // log shorter than the recorded count gives its last entry. AnchorCount 0 gives -1,
            // which leaves the watermark unchanged below.
            var anchor = a.AnchorId != null && index >= 0 ? index : Math.Min(a.AnchorCount, Log.Count) - 1;
            // Max never moves a watermark backwards. The key here is the ask's MarkKey, not the
            // Asking key.
            Watermarks[a.MarkKey] = Math.Max(Watermarks.GetValueOrDefault(a.MarkKey), anchor + 1);
            // A strand already recorded for this member wins over the one promoted from its ask.
            if (!Stranded.ContainsKey(mark))
                Stranded[mark] = new GroupStranded(a.Before, a.Thread, a.At, a.Stored);
        }
        // Replaced after the loop rather than inside it, because changing a dictionary while
        // enumerating it throws.
        Asking = new();
    }

    // Bound the conversation log so a long-lived room doesn't grow without limit. Two independent
    // constraints, taken together: at most maxMessages entries AND at most maxChars characters of
    // text. The message cap stays as a count bound on top of the text cap so a room of many
    // empty/short messages still gets bounded.
    // The newest message always survives, even if it alone busts the char cap — destroying the
    // last message that triggered the most recent turn would be worse than a transiently-large log.
    public void EnforceBounds()
    {
        const int maxMessages = 400;
        const int maxChars = 256_000;
        // Entries older than the newest maxMessages go regardless of their size.
        int overflow = Math.Max(0, Log.Count - maxMessages);

        // level ends as the lowest index that still fits under the char cap. Example: 500 entries
        // of 1,000 chars each start overflow at 100; walking down from 499, index 243 pushes the
        // total to 257,000, so the loop breaks and level stays 244.
        int budget = 0, level = Log.Count;
        for (int i = Log.Count - 1; i >= overflow; i--)
        {
            budget += Log[i].Text.Length;
            // The i < Log.Count - 1 test keeps the newest entry even when its text alone exceeds
            // maxChars; the next older entry then breaks the loop, leaving only that one.
            if (budget > maxChars && i < Log.Count - 1) break;
            level = i;
        }
        // Min with Count - 1 means the newest entry is never removed. For an empty log both sides
        // are 0 and the method returns. In the example above, overflow becomes 244 and 256 entries
        // remain.
        overflow = Math.Max(overflow, Math.Min(level, Math.Max(0, Log.Count - 1)));
        if (overflow <= 0) return;

        Log.RemoveRange(0, overflow);
        // Watermarks are log indices, so each one shifts down by the removed count. One that
        // pointed into the removed range clamps to 0, the start of what remains.
        foreach (var key in Watermarks.Keys.ToList())
            Watermarks[key] = Math.Max(0, Watermarks[key] - overflow);
    }

    // ---- Persisted shape ------------------------------------------------------
    // The whole room, lossless — this is what survives a host restart, so it carries every
    // field that idles, replays or keeps a question open, not just the conversation.
    private static JsonObject Entry(GroupMessage e)
    {
        var from = new JsonObject { ["kind"] = GroupAuthor.Wire(e.From.Kind), ["name"] = e.From.Name };
        // source and gateway are written only when set, so the reader sees null for them either
        // way.
        if (e.From.Source != null) from["source"] = e.From.Source;
        if (e.From.Gateway != null) from["gateway"] = e.From.Gateway;
        var o = new JsonObject { ["at"] = e.At, ["from"] = from, ["text"] = e.Text };
        if (e.Id != null) o["id"] = e.Id;
        if (e.Thread != null) o["thread"] = e.Thread;
        if (e.Truncated is not null) o["truncated"] = e.Truncated;        // absent on pre-truncation entries
        return o;
    }

    private static GroupMessage? ReadEntry(JsonNode n)
    {
        // Any missing required field (text, from.kind, from.name, at) rejects the entry, and one
        // rejected entry keeps the whole log from loading.
        if (GroupMember.Str(n, "text") is not { } text || J.Obj(n, "from") is not { } f) return null;
        if (GroupAuthor.Read(GroupMember.Str(f, "kind")) is not { } kind) return null;
        if (GroupMember.Str(f, "name") is not { } name) return null;
        if (GroupPrompt.Number(J.Get(n, "at")) is not { } at) return null;
        // truncated stays null unless it is a JSON boolean.
        return new GroupMessage(GroupMember.Str(n, "id"), at,
            new GroupAuthor(kind, name, GroupMember.Str(f, "source"), GroupMember.Str(f, "gateway")),
            text, GroupMember.Str(n, "thread"), J.Get(n, "truncated") is JsonValue v && v.TryGetValue<bool>(out var t) ? t : null);
    }

    // The device shape: `roomId` is the room's identity on the shared graph, and `log`,
    // `members`, `image`, `holdDetection` and `pinned` are what the console renders.
    public JsonObject ToDeviceJson()
    {
        // extra is deep-cloned so the room's own Extra is never attached to this output; a
        // JsonNode already in one tree can't be added to another.
        var o = new JsonObject
        {
            ["name"] = Name,
            ["log"] = new JsonArray(Log.Select(Entry).ToArray()),
            ["watermarks"] = Obj(Watermarks, v => (JsonNode)v),
            // The console's Members settings panel reads these records.
            ["members"] = new JsonArray(Members.Select(m => m.DeviceJson()).ToArray()),
            ["holdDetection"] = HoldDetection,
            ["holds"] = Obj(Holds, h => { var o = new JsonObject { ["at"] = h.At }; if (h.ByMessageId != null) o["byMessageId"] = h.ByMessageId; if (h.Thread != null) o["thread"] = h.Thread; return o; }),
            ["heldMessages"] = Obj(HeldMessages, l => new JsonArray(l.Select(s => (JsonNode)s).ToArray())),
            // Member path-cwd => conversation id — keyed on the member so it dies with its
            // conversation instead of outliving it.
            ["sessions"] = Obj(Sessions, s => (JsonNode)s),
            ["stranded"] = Obj(Stranded, s => { var o = new JsonObject { ["before"] = s.Before, ["thread"] = s.Thread, ["at"] = s.At }; if (s.Stored != null) o["stored"] = s.Stored; return o; }),
            ["asking"] = Obj(Asking, a => { var o = new JsonObject { ["before"] = a.Before, ["thread"] = a.Thread, ["at"] = a.At, ["markKey"] = a.MarkKey, ["anchorCount"] = a.AnchorCount }; if (a.Stored != null) o["stored"] = a.Stored; if (a.AnchorId != null) o["anchorId"] = a.AnchorId; return o; }),
            ["syncRevision"] = SyncRevision,
            ["omitted"] = Omitted,
            ["extra"] = Extra.DeepClone(),
            ["pinned"] = Pinned, ["hidden"] = Hidden,
            ["undelivered"] = Obj(Undelivered, v => (JsonNode)v),
            ["removed"] = new JsonArray(Removed.Select(s => (JsonNode)s).ToArray()),
        };
        // Optional keys are left out rather than written as null, and the loader reads an absent
        // key as null.
        if (RoomId != null) o["roomId"] = RoomId;
        if (Image != null) o["image"] = Image;
        if (SectionId != null) o["sectionId"] = SectionId;
        if (RosterOrder is { } order) o["rosterOrder"] = order;
        if (PinnedAt is { } at) o["pinnedAt"] = at;
        if (Hosted is { } hosted)
        {
            var h = new JsonObject { ["owner"] = hosted.Owner, ["roomId"] = hosted.RoomId, ["cursor"] = hosted.Cursor,
                                     ["latest"] = hosted.Latest, ["revision"] = hosted.Revision };
            // epoch is the only optional hosted field. On load, cursor, latest and revision
            // default to 0 when absent.
            if (hosted.Epoch is { } e) h["epoch"] = e;
            o["hosted"] = h;
        }
        return o;
    }

    private static JsonObject Obj<T>(Dictionary<string, T> d, Func<T, JsonNode> f)
    { var o = new JsonObject(); foreach (var (k, v) in d) o[k] = f(v); return o; }

    /// <summary>
    /// Only whole numbers read as ints: 3.0 gives 3, while 3.5 or a non-number gives null.
    /// </summary>
    private static int? IntOf(JsonNode? n) =>
        GroupPrompt.Number(n) is { } d && d == Math.Floor(d) ? (int)d : null;

    public static GroupRoom? FromDeviceJson(JsonNode json)
    {
        if (GroupMember.Str(json, "name") is not { } name) return null;
        var room = new GroupRoom(name, GroupMember.Str(json, "roomId"));
        // `Watermarks` indexes `Log` and arrives separately: each is taken only when every
        // entry in it reads cleanly.
        if (J.Arr(json, "log") is { } log)
            if (log.Select(ReadEntry).ToList() is { } entries && entries.All(e => e != null))
                room.Log = entries!;
        if (J.Obj(json, "watermarks") is { } wm)
            if (wm.All(kv => IntOf(kv.Value) != null))
                room.Watermarks = wm.ToDictionary(kv => kv.Key, kv => IntOf(kv.Value)!.Value);
        if (J.Arr(json, "members") is { } members)
            if (members.Select(FromDeviceJsonMember).ToList() is { } ms && ms.All(m => m != null))
                room.Members = ms!;
        room.Image = GroupMember.Str(json, "image");
        // An absent or non-bool holdDetection falls back to true, matching the property default.
        // pinned and hidden fall back to false.
        room.HoldDetection = J.Get(json, "holdDetection") is JsonValue { } hd && hd.TryGetValue<bool>(out var hdv) ? hdv : true;
        room.Holds = Section("holds", o => Each(o, n => GroupPrompt.Number(J.Get(n!, "at")) is { } at ? new GroupHold(at, GroupMember.Str(n!, "byMessageId"), GroupMember.Str(n!, "thread")) : null)) ?? new();
        room.HeldMessages = Section("heldMessages", o => Each(o, n => n is JsonArray a && a.All(x => x is JsonValue v && v.TryGetValue<string>(out _)) ? a.Select(x => x!.GetValue<string>()).ToList() : null)) ?? new();
        // These single-key loaders are what let one bad value (older write, partial file)
        // lose one fact instead of the room.
        room.Sessions = Section("sessions", o => Each(o, n => n is JsonValue { } v && v.TryGetValue<string>(out var s) ? s : null)) ?? new();
        room.Stranded = Section("stranded", o => Each(o, n => IntOf(J.Get(n!, "before")) is { } b && GroupMember.Str(n!, "thread") is { } th && GroupPrompt.Number(J.Get(n!, "at")) is { } at ? new GroupStranded(b, th, at, GroupMember.Str(n!, "stored")) : null)) ?? new();
        room.Asking = Section("asking", o => Each(o, n => IntOf(J.Get(n!, "before")) is { } b && GroupMember.Str(n!, "thread") is { } th && GroupPrompt.Number(J.Get(n!, "at")) is { } at && GroupMember.Str(n!, "markKey") is { } mk && IntOf(J.Get(n!, "anchorCount")) is { } ac ? new GroupAsking(b, th, at, GroupMember.Str(n!, "stored"), mk, GroupMember.Str(n!, "anchorId"), ac) : null)) ?? new();
        // Missing or non-integer counters read as 0.
        room.SyncRevision = IntOf(J.Get(json, "syncRevision")) ?? 0;
        room.Omitted = IntOf(J.Get(json, "omitted")) ?? 0;
        // Cloned so the room shares no nodes with the input document, which still owns them.
        room.Extra = J.Obj(json, "extra")?.DeepClone() as JsonObject ?? new();
        room.Pinned = J.Get(json, "pinned") is JsonValue pv && pv.TryGetValue<bool>(out var pn) && pn;
        room.SectionId = GroupMember.Str(json, "sectionId");
        room.RosterOrder = IntOf(J.Get(json, "rosterOrder"));
        room.PinnedAt = GroupPrompt.Number(J.Get(json, "pinnedAt"));
        room.Hidden = J.Get(json, "hidden") is JsonValue hv && hv.TryGetValue<bool>(out var hn) && hn;
        room.Undelivered = Section("undelivered", o => Each(o, n => n is JsonValue v && v.TryGetValue<string>(out var s) ? s : null)) ?? new();
        if (J.Arr(json, "removed") is { } removed)
            if (removed.All(x => x is JsonValue v && v.TryGetValue<string>(out _)))
                room.Removed = removed.Select(x => x!.GetValue<string>()).ToList();
        // A non-null `hosted` must be all-or-nothing: a missing `owner` or `roomId` fails the
        // whole object — the per-value guards above are for DICT values, where the rest of the
        // room stays salvageable.
        if (J.Obj(json, "hosted") is { } hs
            && GroupMember.Str(hs, "owner") is { } owner
            && GroupMember.Str(hs, "roomId") is { } hroom)
            room.Hosted = new HostedRoomRef(owner, hroom,
                IntOf(J.Get(hs, "cursor")) ?? 0, IntOf(J.Get(hs, "latest")) ?? 0,
                IntOf(J.Get(hs, "revision")) ?? 0, IntOf(J.Get(hs, "epoch")));
        return room;

        // A keyed section loads only when it is an object; absent or another shape gives null.
        T? Section<T>(string key, Func<JsonObject, T?> f) where T : class
        {
            if (J.Obj(json, key) is not { } o) return null;
            return f(o);
        }

        // A dict loads whole or not at all: one value that doesn't read discards the map.
        static Dictionary<string, TV>? Each<TV>(JsonObject o, Func<JsonNode?, TV?> f)
        {
            var d = new Dictionary<string, TV>();
            // The first value f rejects abandons the map. Section then yields null, and the
            // caller's ?? new() leaves that section empty.
            foreach (var (k, v) in o) { if (f(v) is { } x) d[k] = x; else return null; }
            return d;
        }
    }

    private static GroupMember? FromDeviceJsonMember(JsonNode n) => GroupMember.FromDeviceJson(n);
}
