using System.Text;

using Taltedex.Core.Notifications;

namespace Taltedex.Core.Groups;

/// <summary>
/// Tells a notification plan about one room's replies, skipping them while the
/// room is on screen.
/// </summary>
public sealed class RoomAlerts
{
    private readonly LocalAlerts _alerts;
    private readonly Func<bool> _active;
    private readonly object _gate = new();
    private readonly Dictionary<string, string> _speakers = new();
    private Guid? _focused;

    public RoomAlerts(LocalAlerts alerts, Func<bool> active)
    {
        _alerts = alerts;
        _active = active;
    }

    public Guid? Focused { get { lock (_gate) return _focused; } }

    /// <summary>
    /// Marks the open room, so its own replies are skipped while the window is
    /// active. A room torn down by its window must be cleared again, by the room
    /// that still is, or a stale focus suppresses alerts for somewhere not on screen.
    /// </summary>
    public void SetFocused(Guid uid, bool on)
    {
        lock (_gate)
        {
            // Cleared only when the same room asks. A room closing after another opened leaves the
            // newer focus in place.
            if (on) _focused = uid;
            else if (_focused == uid) _focused = null;
        }
        // Opening a room clears the plan's own focus.
        if (on) _alerts.Focus(null, null);
    }

    /// <summary>Forgets the focused room and every remembered speaker.</summary>
    public void Clear()
    {
        lock (_gate) { _focused = null; _speakers.Clear(); }
    }

    public AlertDecision? Replied(GroupRoom room, GroupMessage entry, GroupSeat? seat)
    {
        var key = GroupKeys.MuteKey(room.Key);
        lock (_gate)
        {
            // Skip only while the room is focused and the app is active.
            if (_focused == room.Uid && _active()) return AlertDecision.Skip("room on screen");
            // The profile the overlay should face, so every persona's talk reads as
            // one group's rather than splintering across agent faces.
            if (seat is not null) _speakers[key] = seat.Name;
        }

        // Prefers the seat's display name and falls back to the sender's name.
        var who = new NotificationWho(seat?.Display ?? entry.From.Name, "", room.Name, true);
        var id = AlertId(room);
        var alert = new LocalAlertEntry(who, id, key);
        return _alerts.ObserveRoomReply(
            id, MessageId(entry), NotificationText.Preview(entry.Text, 180), alert, Face(key));
    }

    public string? AlertSpeaker(string profile)
    {
        lock (_gate) return _speakers.GetValueOrDefault(profile);
    }

    public string Face(string profile) => AlertSpeaker(profile) ?? profile;

    /// <summary>
    /// Without an id, the timestamp is truncated to a whole number in invariant culture. At =
    /// 1712.9 gives "room:1712".
    /// </summary>
    public static string MessageId(GroupMessage entry) => "room:" + (entry.Id ?? ((long)entry.At).ToString(System.Globalization.CultureInfo.InvariantCulture));

    /// <summary>
    /// Still namespaced, so no room can shadow a Talk, unlike a raw session id.
    /// </summary>
    public static string AlertId(GroupRoom room)
    {
        // Anything but letters, marks, numbers, '-' and '_' becomes '-'. The length
        // is capped in text elements, so the cut never splits a character.
        var raw = "room-" + (room.RoomId ?? room.Name);
        var sb = new StringBuilder();
        foreach (var rune in raw.EnumerateRunes())
            sb.Append(Alphanumeric(rune) || rune.Value is '-' or '_' ? rune.ToString() : "-");
        var clean = sb.ToString();
        var info = new System.Globalization.StringInfo(clean);
        // A name "my room" gives "room-my-room". Anything past 120 text elements is cut.
        return info.LengthInTextElements > 120 ? info.SubstringByTextElements(0, 120) : clean;
    }

    // Letters, combining marks and numbers of any script.
    private static bool Alphanumeric(Rune rune) =>
        Rune.GetUnicodeCategory(rune) is System.Globalization.UnicodeCategory.UppercaseLetter
            or System.Globalization.UnicodeCategory.LowercaseLetter
            or System.Globalization.UnicodeCategory.TitlecaseLetter
            or System.Globalization.UnicodeCategory.ModifierLetter
            or System.Globalization.UnicodeCategory.OtherLetter
            or System.Globalization.UnicodeCategory.NonSpacingMark
            or System.Globalization.UnicodeCategory.SpacingCombiningMark
            or System.Globalization.UnicodeCategory.EnclosingMark
            or System.Globalization.UnicodeCategory.DecimalDigitNumber
            or System.Globalization.UnicodeCategory.LetterNumber
            or System.Globalization.UnicodeCategory.OtherNumber;
}
