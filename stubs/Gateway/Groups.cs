// Stand-in for the gateway server's hosted group rooms: the shared context (purpose, notes, routing, lead) a
// room's owner bot keeps for every member. The rooms the app runs itself need nothing more than the sessions
// and turns in Sessions.cs and Chat.cs: each seated bot answers in its own hidden session.
using System.Text;
using System.Text.Json.Nodes;

namespace Taltedex.Stubs.Gateway;

public sealed partial class GatewayStandIn
{
    /// <summary>Hosted room contexts by "owner|room id", with the event ids already applied.</summary>
    readonly Dictionary<string, JsonObject> _roomContexts = [];
    readonly HashSet<string> _roomEvents = [];

    void MapGroups()
    {
        On("groups.context", p =>
        {
            lock (_gate)
            {
                var owner = FindProfile(Str(p, "profile"))?.Name ?? throw new RpcError(4004, "No bot named " + Str(p, "profile"));
                var room = Str(p, "room_id") is { Length: > 0 } r ? r : throw new RpcError(4000, "room_id is required.");
                var key = owner + "|" + room;
                var context = _roomContexts.TryGetValue(key, out var known) ? known
                    : _roomContexts[key] = new JsonObject { ["purpose"] = "", ["notes"] = "", ["routing"] = "everyone", ["lead_member_id"] = "" };
                // A repeated event is answered with what it already did.
                if (Str(p, "event_id") is { } ev && !_roomEvents.Add(key + "|" + ev)) return new JsonObject { ["ok"] = true, ["context"] = context.DeepClone() };
                var notes = (Str(p, "notes") ?? "").Trim();
                if (Encoding.UTF8.GetByteCount(notes) > 4096) throw new RpcError(4000, "Shared notes exceed 4096 UTF-8 bytes.");
                if ((Str(p, "purpose") ?? "").Length > 500) throw new RpcError(4000, "The purpose is longer than 500 characters.");
                var routing = Str(p, "routing") ?? Str(context, "routing");
                if (routing is not ("everyone" or "autonomous")) throw new RpcError(4000, "Unknown routing: " + routing);
                context["purpose"] = Str(p, "purpose") ?? "";
                context["notes"] = notes;
                context["routing"] = routing;
                if (Str(p, "lead_member_id") is { } lead) context["lead_member_id"] = lead;
                return new JsonObject { ["ok"] = true, ["context"] = context.DeepClone() };
            }
        });
    }
}
