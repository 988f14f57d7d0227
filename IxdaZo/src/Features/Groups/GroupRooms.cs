/*
 * Keeps a single GroupEngine bound to the current ListsHub and rebuilds it when the hub changes.
 * It tracks which room key is focused; the engine consults that key and notifications are told
 * about it. Open reads Engine first, which can replace the hub, then opens a session and wires its
 * observing changes into focus.
 */
using Taltedex.Core.Groups;
using IxdaZo.Features.Bots;
using IxdaZo.Features.Notifications;

namespace IxdaZo.Features.Groups;

/// <summary>The one <see cref="GroupEngine"/> for the connected ListsHub.</summary>
internal static class GroupRooms
{
    private static ListsHub? _hub;
    private static GroupEngine? _engine;
    public static string? Focused { get; private set; }

    public static GroupEngine? Engine
    {
        get
        {
            var hub = ListsHub.Current;
            if (hub is null) return null;
            // Old engine is shut down and focus and room notifications are reset, so state from a
            // previous hub does not carry over.
            if (!ReferenceEquals(hub, _hub) || _engine is null)
            {
                _engine?.Shutdown();
                _hub = hub;
                Focused = null;
                NotificationsFeature.Rooms.Clear();
                _engine = new GroupEngine(hub.Groups, new ClientGroupGateway(hub.Client))
                {
                    IsFocused = key => key == Focused,
                    OnReply = NotificationsFeature.RoomReplied,
                };
            }
            return _engine;
        }
    }

    public static GroupRoomSession? Open(string key)
    {
        // Must come first, since the getter may replace _hub.
        var engine = Engine;
        var hub = _hub;
        if (engine is null || hub is null) return null;

        var session = GroupRoomSession.Open(key, hub.Groups, engine,
            hub.Client.Session.Address.ToString());
        if (session is null) return null;

        // Looked up once at open; if the room is not found, notification focus is never updated.
        var uid = hub.Groups.Room(key)?.Uid;
        session.OnObservingChange = on =>
        {
            if (on) Focused = session.RoomKey;
            else if (Focused == session.RoomKey) Focused = null;
            if (uid is Guid u) NotificationsFeature.Rooms.SetFocused(u, on);
        };
        return session;
    }
}
