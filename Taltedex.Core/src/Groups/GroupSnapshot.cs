using System.Globalization;
using System.Text.Json.Nodes;

namespace Taltedex.Core.Groups;

/// Local group snapshots and their wire format: parsing untrusted mirror documents,
/// compacting local rooms, packing them under a byte limit, and merging and applying
/// mirrors. Unknown keys are carried verbatim at room level.
public static class GroupSnapshot
{
    /// Key under which the group mirror is stored.
    public const string MetaKey = "taltedex-bots-groups";

    // ---- history identity and sanitation (a checked-out value is hostile) ----

    /// The key two hosts agree names an entry, whether the other side is local,
    /// remote or a mirror.
    public static string EntryKey(GroupMessage entry)
    {
        // An entry with an id is matched by id alone, even if its text, time or author differ
        // between copies.
        if (!string.IsNullOrEmpty(entry.Id)) return "id:" + entry.Id;
        var thread = entry.ThreadKey;
        // All threads starting with "legacy-" share one key part, so entries that differ only in
        // their legacy thread still match.
        if (thread.StartsWith("legacy-", StringComparison.Ordinal)) thread = "legacy";
        // At goes through Number, so 42 and 42.0 give the same key on every host.
        return "[" + Number(entry.At) + ",\"" + GroupAuthor.Wire(entry.From.Kind) + "\",\"" + entry.From.Name
            + "\",\"" + (entry.From.Source ?? "") + "\",\"" + thread + "\",\"" + entry.Text + "\"]";
    }

    /// Integral values below 9.007e15 in magnitude are written without a fraction;
    /// everything else is written in round-trip form.
    internal static string Number(double n) =>
        Math.Round(n) == n && Math.Abs(n) < 9.007e15
            ? ((long)n).ToString(CultureInfo.InvariantCulture)
            : n.ToString("R", CultureInfo.InvariantCulture);

    private static string? Str(JsonNode? n, string key) => GroupMember.Str(n, key);

    private static int? IntOf(JsonNode? n)
    {
        var d = GroupPrompt.Number(n);
        // Clamping before the cast keeps huge values from overflowing: 3.9 gives 3, -3.9 gives -3
        // and 1e12 gives int.MaxValue. NaN and infinities give null.
        return d is { } v && double.IsFinite(v)
            ? (int)Math.Truncate(Math.Clamp(v, int.MinValue, int.MaxValue))
            : null;
    }

    /// <summary>
    /// Only a JSON boolean counts; the string "true" reads as null.
    /// </summary>
    private static bool? BoolOf(JsonNode? n) =>
        n is JsonValue v && v.TryGetValue(out bool b) ? b : null;

    private static GroupMessage? Entry(JsonNode? raw)
    {
        // An entry needs a string text, a from object with a known kind, and a finite time.
        // Anything else is dropped.
        if (raw is not JsonObject entry || Str(entry, "text") is not { } text
            || J.Get(entry, "from") is not JsonObject from
            || GroupAuthor.Read(Str(from, "kind")) is not { } kind
            || GroupPrompt.Number(J.Get(entry, "at")) is not { } at || !double.IsFinite(at)) return null;
        // A user entry without a name reads as "You"; a person entry without one is dropped.
        var own = kind == GroupAuthorKind.User ? "You" : "";
        var name = Str(from, "name") ?? own;
        if (kind == GroupAuthorKind.Person && name.Length == 0) return null;
        var id = Str(entry, "id");
        var thread = Str(entry, "thread");
        return new GroupMessage(
            Id: id is { Length: > 0 } ? GroupKeys.Prefix(id, 160) : null,
            At: at,
            From: new GroupAuthor(kind, GroupKeys.Prefix(name, 128), Str(from, "source"), Str(from, "gateway")),
            Text: text,
            Thread: thread is { Length: > 0 } ? thread : null,
            Truncated: BoolOf(J.Get(entry, "truncated")) is true ? true : null);
    }

    // Room mirror fields; everything else is carried verbatim.
    private static readonly HashSet<string> KnownRoomKeys =
        ["name", "roomId", "holdDetection", "revision", "omitted", "members", "image", "log"];

    private static MirrorRoom? Room(JsonNode? raw, string? fallbackName)
    {
        if (raw is not JsonObject value) return null;
        var name = GroupKeys.CleanName(Str(value, "name") ?? fallbackName ?? "");
        if (name.Length == 0) return null;
        // A log that is not an array refuses the room; an explicit null log reads as
        // no entries.
        if (value.TryGetPropertyValue("log", out var logLit)
            && logLit is not null and not JsonArray) return null;
        var room = new MirrorRoom(name, null)
        {
            RoomId = Str(value, "roomId") is { Length: > 0 } rid ? GroupKeys.Prefix(rid, 128) : null,
            HoldDetection = BoolOf(J.Get(value, "holdDetection")) ?? true,
            Revision = Math.Max(0, IntOf(J.Get(value, "revision")) ?? 0),
            Omitted = Math.Max(0, IntOf(J.Get(value, "omitted")) ?? 0),
            Members = ((J.Get(value, "members") as JsonArray) ?? [])
                .Select(GroupMember.FromJson).OfType<GroupMember>().ToList(),
        };
        // An image longer than 24000 characters is dropped, not shortened.
        if (Str(value, "image") is { Length: > 0 } url && url.Length <= 24000) room.Image = url;
        var seen = new HashSet<string>();
        // Among duplicates by entry key, the first copy in file order is kept, before sorting.
        room.Log = Sorted(((J.Get(value, "log") as JsonArray) ?? []).Select(Entry).OfType<GroupMessage>()
            .Where(e => seen.Add(EntryKey(e))));
        // Values are deep cloned because a JSON node can belong to only one parent.
        foreach (var (k, val) in value)
            if (!KnownRoomKeys.Contains(k)) room.Extra[k] = val?.DeepClone();
        return room;
    }

    /// An untrusted mirror document; the bounds run again on every host that loads it.
    public static GroupMirror Parse(JsonNode? raw)
    {
        var mirror = new GroupMirror();
        if (raw is not JsonObject doc) return mirror;
        // A missing or non-numeric version reads as 1.
        mirror.Version = IntOf(J.Get(doc, "version")) ?? 1;
        mirror.UpdatedAt = GroupPrompt.Number(J.Get(doc, "updatedAt")) ?? 0;
        // Before version 3 rooms are keyed by name, and that key replaces any name inside the
        // room.
        var v1 = mirror.Version < 3;
        foreach (var (key, value) in (J.Get(doc, "rooms") as JsonObject) ?? [])
        {
            var room = Room(value, v1 ? key : null);
            if (room is null) continue;
            if (v1)
            {
                room.Name = GroupKeys.CleanName(key);
                if (room.Name.Length == 0) continue;
            }
            mirror.Rooms[room.Key] = room;
        }
        switch (J.Get(doc, "deleted"))
        {
            case JsonObject tombs:
                foreach (var (key, node) in tombs)
                    mirror.Deleted[v1 ? "name:" + key : key] = mirror.Version == 1 ? 0 : Math.Max(0, IntOf(node) ?? 0);
                break;
            case JsonArray legacy:
                // The list form holds names only; items that are not strings are skipped.
                foreach (var name in legacy.Select(n => n is JsonValue v && v.TryGetValue(out string? s) ? s : null).OfType<string>())
                    mirror.Deleted["name:" + name] = 0;
                break;
        }
        return mirror;
    }

    /// Entries ordered by time with file order breaking ties; Python's sort is stable
    /// and so is this, but List<T>.Sort is not, hence the index key.
    public static List<GroupMessage> Sorted(IEnumerable<GroupMessage> log) =>
        log.Select((e, i) => (e, i)).OrderBy(p => p.e.At).ThenBy(p => p.i).Select(p => p.e).ToList();

    /// Keeps the newest sixteen entries, each text shortened to 1200 characters, and
    /// the first six members.
    public static MirrorRoom Compact(GroupRoom room)
    {
        var mirror = new MirrorRoom(room.Name, room.RoomId)
        {
            HoldDetection = room.HoldDetection, Revision = room.SyncRevision,
            Members = room.Members.Take(6).Select(m => m.Clone()).ToList(),
        };
        if (room.Image is { } url && url.Length <= 24000) mirror.Image = url;
        mirror.Log = room.Log.Skip(Math.Max(0, room.Log.Count - 16)).Select(entry =>
        {
            var (text, shortened) = GroupPrompt.Compact(entry.Text, 1200);
            // The gateway is never carried in a mirror. A shortened text marks the entry
            // truncated; otherwise the existing flag stays.
            return entry with { Text = text, Truncated = shortened ? true : entry.Truncated, From = entry.From with { Gateway = null } };
        }).ToList();
        // The stored count plus the entries cut here: 40 entries with 3 already
        // omitted gives 3 + 24 = 27.
        mirror.Omitted = room.Omitted + (room.Log.Count - mirror.Log.Count);
        mirror.Extra = (JsonObject)room.Extra.DeepClone()!;
        return mirror;
    }

    /// What goes back to the service: every local room's compact version.
    public static GroupMirror Local(IEnumerable<GroupRoom> rooms, IReadOnlyDictionary<string, int> tombstones)
    {
        GroupMirror mirror = new();
        // Rooms without entries and hosted rooms are not published.
        foreach (var room in rooms.Where(r => r.Log.Count > 0 && !r.IsHosted))
            mirror.Rooms[room.Key] = Compact(room);
        mirror.Deleted = new Dictionary<string, int>(tombstones);
        return mirror;
    }

    // ---- per-room byte bounds ------------------------------------------------
    // The published value must stay within a byte limit, so rooms are trimmed with
    // their oldest entries going first.

    private static JsonObject Json(GroupMessage entry)
    {
        JsonObject from = new()
        {
            ["kind"] = GroupAuthor.Wire(entry.From.Kind),
            ["name"] = GroupKeys.Prefix(entry.From.Name, 128),
        };
        if (!string.IsNullOrEmpty(entry.From.Source)) from["source"] = entry.From.Source;
        // Optional fields are written only when set, matching what Entry reads back.
        JsonObject node = new() { ["from"] = from, ["text"] = entry.Text, ["at"] = NumberNode(entry.At) };
        if (!string.IsNullOrEmpty(entry.Id)) node["id"] = GroupKeys.Prefix(entry.Id, 160);
        if (!string.IsNullOrEmpty(entry.Thread)) node["thread"] = entry.Thread;
        if (entry.Truncated is true) node["truncated"] = true;
        return node;
    }

    /// <summary>
    /// Matches Number: 42.0 becomes the integer 42 so it serializes and measures as "42", while 2.5
    /// stays a double. Below 9.007e15 every integer is exact in a double and fits a long.
    /// </summary>
    private static JsonNode? NumberNode(double n) =>
        Math.Round(n) == n && Math.Abs(n) < 9.007e15
            ? JsonValue.Create((long)n) : JsonValue.Create(n);

    public static JsonObject Json(MirrorRoom room)
    {
        // Extra keys keep their place ahead of our fields, which win on a collision.
        JsonObject node = (JsonObject)room.Extra.DeepClone()!;
        node["name"] = GroupKeys.Prefix(room.Name, 64);
        if (!string.IsNullOrEmpty(room.RoomId)) node["roomId"] = GroupKeys.Prefix(room.RoomId, 128);
        node["holdDetection"] = room.HoldDetection;
        node["revision"] = room.Revision;
        node["members"] = new JsonArray([.. room.Members.Take(6).Select(m => m.Json)]);
        if (room.Image is { } url && url.Length <= 24000) node["image"] = url;
        node["log"] = new JsonArray([.. room.Log.Select(Json)]);
        node["omitted"] = room.Omitted;
        return node;
    }

    private static int Frame(MirrorRoom room)
    {
        var empty = room.Clone();
        empty.Log = [];
        // The frame is the room with an empty log; entry sizes and their separators are added
        // separately.
        return PythonSize(Json(empty));
    }

    /// Size of the node's value as Python's json.dumps writes it: no whitespace, but ", " and ": " separators; dotnet measures the same value with ',' and ':'.
    public static int PythonSize(JsonNode? value)
    {
        switch (value)
        {
            case null:
                return 4;
            case JsonArray array:
                // Python writes ", " between items, which is two bytes each. Example:
                // {"a":1,"b":[]} measures 2 + (3+2+1) + (3+2+2) + 2 = 17, the length of {"a": 1,
                // "b": []}.
                return 2 + array.Sum(PythonSize) + Math.Max(0, array.Count - 1) * 2;
            case JsonObject obj:
                return 2 + obj.Sum(kv => StringSize(kv.Key) + 2 + PythonSize(kv.Value))
                    + Math.Max(0, obj.Count - 1) * 2;
            case JsonValue scalar:
                if (scalar.TryGetValue(out bool b)) return b ? 4 : 5;
                if (scalar.TryGetValue(out string? s)) return StringSize(s);
                // Numbers are measured as Number writes them.
                return scalar.GetValueKind() == System.Text.Json.JsonValueKind.Number
                    && double.TryParse(scalar.ToJsonString(), NumberStyles.Float,
                        CultureInfo.InvariantCulture, out double n)
                    ? Number(n).Length : scalar.ToJsonString().Length;
        }
        return 4;
    }

    /// Length of one JSON string, quotes included: the short escapes, the quote and the
    /// backslash count two, other controls and every
    /// non-ASCII UTF-16 unit a six-character \u escape.
    private static int StringSize(string s)
    {
        // Example: "é" measures 2 + 6 = 8. A character outside the BMP counts twelve, because each
        // surrogate unit gets its own escape.
        var size = 2;
        foreach (var ch in s)
            size += ch switch
            {
                '"' or '\\' => 2,
                < ' ' when ch is '\b' or '\t' or '\n' or '\f' or '\r' => 2,
                < ' ' => 6,
                < (char)0x80 => 1,
                _ => 6,
            };
        return size;
    }

    /// What this machine publishes: newest rooms first with at most their newest
    /// sixteen messages. A room that does not fit drops its oldest entries (counted as
    /// omitted), then its image, and is left out if it still does not fit. Returns the
    /// document, the mirror it holds and its measured size.
    public static (JsonObject Json, GroupMirror Mirror, int Size) Envelope(GroupMirror mirror, double now, int limit = 48000)
    {
        var tombs = new JsonObject();
        // Tombstones are kept newest revision first, with ties broken by ordinal key, at most 64.
        // The returned mirror holds the same set.
        var kept = mirror.Deleted.OrderByDescending(kv => kv.Value).ThenBy(kv => kv.Key, StringComparer.Ordinal).Take(64).ToList();
        foreach (var (key, rev) in kept) tombs[key] = rev;
        JsonObject doc = new()
        {
            ["version"] = 3, ["updatedAt"] = NumberNode(now), ["rooms"] = new JsonObject(),
        };
        if (tombs.Count > 0) doc["deleted"] = tombs;
        // The empty "rooms" object is already counted here, so each room only adds its key, its
        // value and a separator.
        var size = PythonSize(doc);
        JsonObject rooms = new();
        GroupMirror included = new()
        {
            Deleted = kept.ToDictionary(kv => kv.Key, kv => kv.Value), UpdatedAt = now, Version = 3,
        };

        // Rooms go newest first, so older rooms are the ones left out when space runs out. Rooms
        // with no entries are never published.
        foreach (var source in mirror.Rooms.Values.Where(r => r.Log.Count > 0)
            .OrderByDescending(r => r.LastAt).ThenBy(r => r.Key, StringComparer.Ordinal).ToList())
        {
            // Trimming works on a clone, leaving the caller's mirror unchanged.
            var room = source.Clone();
            if (room.Log.Count > 16)
            {
                // Entries beyond sixteen are counted as omitted before any size check.
                room.Omitted += room.Log.Count - 16;
                room.Log = room.Log.Skip(room.Log.Count - 16).ToList();
            }
            // The key, its ": " and the ", " before it; the first room is charged the
            // comma too.
            var keyOverhead = StringSize(room.Key) + 2 + 2;
            List<int> sizes = [.. room.Log.Select(e => PythonSize(Json(e)))];
            var body = sizes.Sum() + Math.Max(0, sizes.Count - 1) * 2;
            var frame = Frame(room);
            var room_bytes = frame + body + keyOverhead;
            var fits = size + room_bytes <= limit;
            while (!fits)
            {
                // The last entry is never dropped. Once one entry is left the image goes, and a
                // room that still does not fit is skipped.
                if (room.Log.Count > 1)
                {
                    // The omitted count is written in the frame, so its digit count is taken
                    // before and after the drop: going from 9 to 10 omitted adds one byte.
                    // Dropping an entry also removes its size and the ", " before the next one.
                    var marker = Number(room.Omitted).Length;
                    room.Log.RemoveAt(0);
                    ++room.Omitted;
                    body -= sizes[0] + 2;
                    sizes.RemoveAt(0);
                    frame += Number(room.Omitted).Length - marker;
                }
                else if (room.Image is not null)
                {
                    room.Image = null;
                    // Removing the image changes the frame, so it is measured again.
                    frame = Frame(room);
                }
                else break;
                room_bytes = frame + body + keyOverhead;
                fits = size + room_bytes <= limit;
            }
            // Skipping instead of stopping lets a later, smaller room use the remaining space.
            if (!fits) continue;
            rooms[room.Key] = Json(room);
            included.Rooms[room.Key] = room;
            size += room_bytes;
        }
        doc["rooms"] = rooms;
        return (doc, included, size);
    }

    // ---- merge two mirrors ---------------------------------------------------

    /// Merges a remote and a local mirror. Tombstones keep the higher revision, and
    /// locally deleted keys that were not also changed get the write revision. Logs
    /// of rooms on both sides are joined by entry key, skipping removed entries and
    /// preferring an untruncated copy; the side with the newer revision supplies the
    /// room's other fields.
    public static GroupMirror Merge(GroupMirror remote, GroupMirror local,
        ISet<string>? changed = null, ISet<string>? deleted = null,
        IReadOnlyDictionary<string, HashSet<string>>? removed = null, int writeRevision = 0)
    {
        changed ??= new HashSet<string>();
        deleted ??= new HashSet<string>();
        GroupMirror merged = new();
        foreach (var (name, rev) in remote.Deleted)
            merged.Deleted[name] = Math.Max(merged.Deleted.GetValueOrDefault(name), rev);
        foreach (var (name, rev) in local.Deleted)
            merged.Deleted[name] = Math.Max(merged.Deleted.GetValueOrDefault(name), rev);
        // A locally deleted key that was not also changed gets the write revision, even over a
        // higher merged one.
        foreach (var name in deleted.Where(k => !changed.Contains(k)))
            merged.Deleted[name] = writeRevision;

        foreach (string key in remote.Rooms.Keys.Union(local.Rooms.Keys))
        {
            remote.Rooms.TryGetValue(key, out MirrorRoom? theirs);
            local.Rooms.TryGetValue(key, out MirrorRoom? mine);
            MirrorRoom room = (theirs ?? mine)!.Clone();
            if (theirs is not null && mine is not null)
            {
                Dictionary<string, GroupMessage> byKey = new();
                List<string> order = [];
                HashSet<string> taken = removed?.GetValueOrDefault(key) ?? [];
                foreach (GroupMessage entry in theirs.Log.Concat(mine.Log))
                {
                    var entryKey = EntryKey(entry);
                    if (taken.Contains(entryKey)) continue;
                    // First appearance fixes each key's place, and remote entries are visited
                    // first.
                    if (!byKey.ContainsKey(entryKey)) order.Add(entryKey);
                    // A later copy replaces an earlier one, except that a truncated copy never
                    // replaces an untruncated one. With equal flags the local copy wins.
                    if (byKey.TryGetValue(entryKey, out var previous) && previous.Truncated is not true && entry.Truncated is true)
                        continue;
                    byKey[entryKey] = entry;
                }
                // A room changed here counts at the write revision, and ties go to the local side.
                var revision = changed.Contains(key) ? writeRevision : mine.Revision;
                room = (revision >= theirs.Revision ? mine : theirs).Clone();
                // At equal revision the members are joined, local ones first and remote ones added
                // by key. The local image wins when it is set.
                if (revision == theirs.Revision)
                {
                    var members = mine.Members.Select(m => m.Clone()).ToList();
                    var have = members.Select(m => m.Key).ToHashSet();
                    members.AddRange(theirs.Members.Where(m => !have.Contains(m.Key)).Select(m => m.Clone()));
                    room.Members = members;
                    room.Image = mine.Image ?? theirs.Image;
                }
                // Unknown keys from both sides are kept; on a shared key the local value wins.
                JsonObject extra = (JsonObject)theirs.Extra.DeepClone()!;
                foreach (var (extraKey, value) in mine.Extra)
                    extra[extraKey] = value?.DeepClone();
                room.Extra = extra;
                // Ordering by time and then by entry key gives both hosts the same log whichever
                // side is remote.
                room.Log = Sorted(order.Select(k => byKey[k]).OrderBy(e => e.At).ThenBy(EntryKey, StringComparer.Ordinal));
                room.Revision = Math.Max(revision, theirs.Revision);
                room.Omitted = Math.Max(theirs.Omitted, mine.Omitted);
            }
            else if (mine is not null && changed.Contains(key))
            {
                room.Revision = writeRevision;
            }
            merged.Rooms[key] = room;
        }
        // The loop iterates a copy because tombstones are removed inside it.
        foreach (var (key, rev) in merged.Deleted.ToList())
        {
            // A room keyed by id falls to any tombstone, others only to one at least as
            // new; a tombstone that loses to its room is dropped.
            if (!merged.Rooms.TryGetValue(key, out var room)) continue;
            if (key.StartsWith("id:", StringComparison.Ordinal) || rev >= room.Revision) merged.Rooms.Remove(key);
            else merged.Deleted.Remove(key);
        }
        return merged;
    }

    // ---- apply a mirror to the local rooms -----------------------------------

    /// Result of applying a mirror: the rooms to keep, the rooms removed by
    /// tombstones, placeholder keys that were rekeyed, and whether anything changed.
    public sealed class Applied
    {
        public List<GroupRoom> Rooms { get; set; } = [];
        public List<GroupRoom> Removed { get; } = [];
        public Dictionary<string, string> Rekeyed { get; } = [];
        public bool Changed { get; set; }
    }

    public static Applied Apply(GroupMirror mirror, IEnumerable<GroupRoom> rooms,
        IReadOnlyDictionary<string, int>? tombstones = null, ISet<string>? protect = null)
    {
        // Cloned so the caller's rooms are not modified.
        Applied result = new() { Rooms = rooms.Select(r => r.Clone()).ToList() };
        var deleted = new Dictionary<string, int>(mirror.Deleted);
        // Local tombstones join the mirror's, and the higher revision is kept per key.
        foreach (var (name, rev) in tombstones ?? new Dictionary<string, int>())
            deleted[name] = Math.Max(deleted.GetValueOrDefault(name), rev);

        foreach (var (key, theirs) in mirror.Rooms.OrderBy(kv => kv.Key, StringComparer.Ordinal))
        {
            // A room keyed by id stays out under any tombstone; any other room only under one at
            // least as new as its revision.
            if (deleted.TryGetValue(key, out int dead) && (key.StartsWith("id:", StringComparison.Ordinal) || dead >= theirs.Revision)) continue;
            var index = result.Rooms.FindIndex(r => r.Key == key);
            if (index < 0 && theirs.RoomId is not null)
            {
                // A local room with no room id and the same name counts as the placeholder for the
                // mirror room. Only the first such room is taken, and Rekeyed maps its old key to
                // the mirror key.
                var placeholder = result.Rooms.FindIndex(r => r.RoomId is null && r.Name == theirs.Name);
                if (placeholder >= 0)
                {
                    result.Rekeyed[result.Rooms[placeholder].Key] = key;
                    result.Rooms[placeholder].RoomId = theirs.RoomId;
                    index = placeholder;
                    result.Changed = true;
                }
            }
            if (index < 0)
            {
                result.Rooms.Add(new GroupRoom(theirs.Name, theirs.RoomId)
                {
                    Log = [.. theirs.Log], Members = theirs.Members.Select(m => m.Clone()).ToList(),
                    Image = theirs.Image, HoldDetection = theirs.HoldDetection, SyncRevision = theirs.Revision,
                    Omitted = theirs.Omitted, Extra = (JsonObject)theirs.Extra.DeepClone()!,
                });
                result.Changed = true;
                continue;
            }
            // before stays untouched so that Changed is set only for real differences.
            GroupRoom room = result.Rooms[index].Clone(), before = result.Rooms[index];
            // A newer mirror revision overwrites the local fields unless the key is protected. An
            // empty member list leaves the local members in place.
            if (theirs.Revision > room.SyncRevision && !(protect?.Contains(key) ?? false))
            {
                room.Name = theirs.Name;
                if (theirs.Members.Count > 0) room.Members = theirs.Members.Select(m => m.Clone()).ToList();
                room.Image = theirs.Image;
                room.HoldDetection = theirs.HoldDetection;
                room.SyncRevision = theirs.Revision;
            }
            // Unknown keys from the mirror only fill keys the local room lacks.
            foreach (var (extraKey, value) in theirs.Extra)
                if (!room.Extra.ContainsKey(extraKey)) room.Extra[extraKey] = value?.DeepClone();
            HashSet<string> known = [];
            foreach (var mine in room.Log)
            {
                known.Add(EntryKey(mine));
                // An entry without an id also matches its compacted copy in a mirror.
                if (string.IsNullOrEmpty(mine.Id)) known.Add(EntryKey(mine with { Text = GroupPrompt.Compact(mine.Text, 1200).Item1 }));
            }
            // A peer cannot resurrect an entry this host removed.
            known.UnionWith(room.Removed);
            if (theirs.Log.Where(e => known.Add(EntryKey(e))).ToList() is { Count: > 0 } fresh)
            {
                // When every fresh entry is at or after the last one, appending needs no
                // watermark work.
                if (room.Log.Count > 0 && fresh.All(e => e.At >= room.Log[^1].At)) room.Log.AddRange(Sorted(fresh));
                else
                {
                    // Merged entries can land before a watermark, so each thread's
                    // watermark is recomputed from the entries it covered.
                    List<GroupMessage> log = Sorted(room.Log.Concat(fresh));
                    // A watermark counts leading log entries. Its new value is the position after
                    // the last entry it covered before, so entries merged ahead of that point fall
                    // under it: a mark of 2 over [a, b, c] becomes 3 when x sorts before a.
                    foreach (var (thread, before_mark) in room.Watermarks.ToList())
                    {
                        HashSet<string> prefix = room.Log.Take(before_mark).Select(EntryKey).ToHashSet();
                        var mark = 0;
                        for (var i = 0; i < log.Count; i++)
                            if (prefix.Contains(EntryKey(log[i]))) mark = i + 1;
                        room.Watermarks[thread] = mark;
                    }
                    room.Log = log;
                }
            }
            // A room that had no local entries takes the mirror's omitted count.
            if (before.Log.Count == 0) room.Omitted = theirs.Omitted;
            room.EnforceBounds();
            if (!room.Same(before)) { result.Rooms[index] = room; result.Changed = true; }
        }
        List<GroupRoom> kept = [];
        // Local rooms face the same test against their sync revision, so a tombstone also removes
        // rooms this host already had.
        foreach (var room in result.Rooms)
            if (deleted.TryGetValue(room.Key, out int dead) && (room.Key.StartsWith("id:", StringComparison.Ordinal) || dead >= room.SyncRevision))
            { result.Removed.Add(room); result.Changed = true; }
            else kept.Add(room);
        result.Rooms = kept;
        return result;
    }
}
