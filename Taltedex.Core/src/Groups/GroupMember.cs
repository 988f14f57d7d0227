using System.Text.Json.Nodes;

namespace Taltedex.Core.Groups;

/// <summary>
/// A room member. Taltedex requires only a name; everything a peer can also provide — its canonical
/// <i>handle</i>, its connection label, every other attribute a peer invents — rides along in
/// <see cref="Raw"/>.
///
/// <para><see cref="Name"/> is the <i>display handle</i>, the form people use to address a member
/// (space-separated, mixed case). <see cref="Handle"/> is the producing peer's canonical name for
/// the same member (lowercase, hyphen-separated), carried verbatim. Neither is derivable from the
/// other without lossy normalization, so both travel.</para>
/// </summary>
public sealed class GroupMember
{
    public string Name { get; set; }
    public string Handle { get; set; }
    public string Title { get; set; }
    public bool SourceScoped { get; set; }
    public string ConnectionId { get; set; }
    public string ConnectionLabel { get; set; }
    public JsonObject Raw { get; set; } = new();

    public GroupMember(string name, string handle = null, string title = null)
    {
        Name = name;
        Handle = handle;
        Title = title;
        Raw = new JsonObject { ["name"] = name };
        if (handle != null) Raw["handle"] = handle;
    }

    public static GroupMember FromJson(JsonNode json)
    {
        // Anything other than a JSON object, including null, yields no member rather than
        // throwing.
        if (json is not JsonObject o) return null;
        var name = J.AsString(J.Get(o, "name"))?.Trim();
        // The trimmed name becomes Name, and Json writes it back over the raw "name" on echo.
        if (string.IsNullOrEmpty(name)) return null;
        // The name must also be carried as a string value; a member whose `name` is of another kind
        // is not a member.
        if (J.Get(o, "name") is not JsonValue nv || !nv.TryGetValue<string>(out _)) return null;
        // Raw keeps a deep copy of the whole input, so fields Taltedex does not model survive an
        // echo and later edits never reach the caller's node.
        var m = new GroupMember(name, Str(o, "handle"), Str(o, "title"))
        {
            SourceScoped = J.Get(o, "sourceScoped") is JsonValue sv && sv.TryGetValue<bool>(out var s) && s,
            ConnectionId = Str(o, "connectionId"),
            ConnectionLabel = Str(o, "connectionLabel"),
            Raw = (JsonObject)o.DeepClone()
        };
        return m;
    }

    internal static string Str(JsonNode o, string key)
    {
        // A missing key or a value of another JSON kind yields null instead of throwing.
        return J.Get(o, key) is JsonValue v && v.TryGetValue<string>(out var s) ? s : null;
    }

    /// <summary>Peer wire shape for echoes. Taltedex metadata only lives in <see cref="DeviceJson"/>.</summary>
    public JsonObject Json
    {
        get
        {
            // Title and the connection fields are not written here; they reach peers only through
            // what Raw already holds.
            var o = (JsonObject)Raw.DeepClone();
            o["name"] = Name;
            // An empty Handle leaves whatever handle Raw carries in place.
            if (!string.IsNullOrEmpty(Handle)) o["handle"] = Handle;
            if (SourceScoped) o["sourceScoped"] = true;
            return o;
        }
    }

    // Taltedex-local device data kept outside Raw.

    internal JsonObject DeviceJson()
    {
        // Raw is nested whole so a reload restores the peer's fields apart from the Taltedex-local
        // ones.
        var o = new JsonObject { ["name"] = Name, ["sourceScoped"] = SourceScoped, ["raw"] = Raw.DeepClone() };
        if (Handle != null) o["handle"] = Handle;
        if (Title != null) o["title"] = Title;
        if (ConnectionId != null) o["connectionId"] = ConnectionId;
        if (ConnectionLabel != null) o["connectionLabel"] = ConnectionLabel;
        return o;
    }

    internal static GroupMember FromDeviceJson(JsonNode json)
    {
        var name = Str(json, "name");
        // Only a missing name is rejected here; stored names are not trimmed and may be empty.
        if (name == null) return null;
        return new GroupMember(name, Str(json, "handle"), Str(json, "title"))
        {
            SourceScoped = J.Bool(json, "sourceScoped") == true,
            ConnectionId = Str(json, "connectionId"),
            ConnectionLabel = Str(json, "connectionLabel"),
            Raw = J.Obj(json, "raw")?.DeepClone() as JsonObject
                  ?? new JsonObject { ["name"] = name }
        };
    }

    public string Key => GroupKeys.MemberKey(this);

    public GroupMember Clone()
    {
        // The constructor's Raw is replaced below by a deep copy, so the clone shares no nodes.
        return new GroupMember(Name)
        {
            Handle = Handle,
            Title = Title,
            SourceScoped = SourceScoped,
            ConnectionId = ConnectionId,
            ConnectionLabel = ConnectionLabel,
            Raw = (JsonObject)Raw.DeepClone()
        };
    }

    /// <summary>
    /// Other must not be null; Raw is compared structurally, not by reference.
    /// </summary>
    public bool Same(GroupMember other)
    {
        return Name == other.Name && Handle == other.Handle && Title == other.Title &&
               SourceScoped == other.SourceScoped && ConnectionId == other.ConnectionId &&
               ConnectionLabel == other.ConnectionLabel && JsonNode.DeepEquals(Raw, other.Raw);
    }
}
