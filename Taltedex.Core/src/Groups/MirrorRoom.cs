using System.Text.Json.Nodes;

namespace Taltedex.Core.Groups;

/// <summary>
/// A device's MIRROR of one room — members, stamped messages, the held flag, the image, and any extra keys kept as they came.
/// PROVIDES: MirrorRoom + Same/Clone (comparisons are by value, never identity).
/// DEPENDS ON: GroupKeys, GroupMember, GroupMessage; System.Text.Json.Nodes for the extras.
/// </summary>
public sealed class MirrorRoom
{
    public string Name { get; set; }
    public string? RoomId { get; set; }
    public bool HoldDetection { get; set; } = true;
    public int Revision { get; set; }
    public List<GroupMember> Members { get; set; } = new();
    /// <summary>
    /// LastAt takes the final entry as the newest, so entries are kept in stamp order.
    /// </summary>
    public List<GroupMessage> Log { get; set; } = new();
    public int Omitted { get; set; }
    public string? Image { get; set; }
    public JsonObject Extra { get; set; } = new();            // keys unknown to this client, kept intact

    public MirrorRoom(string name, string? roomId = null)
    {
        Name = name;
        RoomId = roomId;
    }

    public string? Key => GroupKeys.RoomKey(RoomId, Name);

    /// <summary>The newest line's stamp (0 when empty).</summary>
    public double LastAt => Log.Count > 0 ? Log[^1].At : 0;

    /// <summary>
    /// Members are cloned one by one and Extra deep-cloned, so edits to the copy's roster or extras
    /// don't reach this room; the log gets a new list holding the same entries.
    /// </summary>
    public MirrorRoom Clone() => new(Name, RoomId)
    {
        HoldDetection = HoldDetection,
        Revision = Revision,
        Omitted = Omitted,
        Members = Members.Select(m => m.Clone()).ToList(),
        Image = Image,
        Log = [.. Log],
        Extra = (JsonObject)Extra.DeepClone(),
    };

    /// <summary>Value comparison: every field, the roster member by member, the log, and the extras.</summary>
    public bool Same(MirrorRoom o)
        => Name == o.Name
        && RoomId == o.RoomId
        && HoldDetection == o.HoldDetection
        && Revision == o.Revision
        && Omitted == o.Omitted
        && Members.Count == o.Members.Count
        && Members.Zip(o.Members).All(p => p.First.Same(p.Second))
        && Image == o.Image
        && Log.SequenceEqual(o.Log)
        && JsonNode.DeepEquals(Extra, o.Extra);
}
