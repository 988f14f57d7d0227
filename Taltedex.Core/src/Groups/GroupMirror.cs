/*
 * Holds string-keyed rooms, a string-to-int deletion map, a timestamp and a version, and compares
 * two snapshots field by field, ignoring dictionary order.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Serialization;

namespace Taltedex.Core.Groups;

public sealed class GroupMirror
{
    public Dictionary<string, MirrorRoom> Rooms { get; set; } = new();
    public Dictionary<string, int> Deleted { get; set; } = new();
    public double UpdatedAt { get; set; } = 0;
    public int Version { get; set; } = 3;
    /// <summary>
    /// Equal counts plus every key of this map being found in the other, with a matching room,
    /// means both maps hold exactly the same keys.
    /// </summary>
    public bool SameRooms(GroupMirror o) => Rooms.Count == o.Rooms.Count
        && Rooms.All(kv => o.Rooms.TryGetValue(kv.Key, out var v) && v.Same(kv.Value));
    public bool SameDeleted(GroupMirror o) => Deleted.Count == o.Deleted.Count
        && Deleted.All(kv => o.Deleted.TryGetValue(kv.Key, out var v) && v == kv.Value);
    /// <summary>
    /// The timestamps are compared with exact double equality.
    /// </summary>
    public bool Same(GroupMirror o) => SameRooms(o) && SameDeleted(o) && UpdatedAt == o.UpdatedAt && Version == o.Version;
}
