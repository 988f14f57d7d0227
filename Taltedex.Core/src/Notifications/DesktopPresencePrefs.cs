/*
 * Maps the desktop presence mode to and from its stored preference string and to display text, and
 * supplies this computer's persistent device id. Load and Save round-trip the three modes through
 * "all", "off" and "current".
 */
using System.Security.Cryptography;
using Taltedex.Core.Transcripts;

namespace Taltedex.Core.Notifications;

/// <summary>Preference keys for desktop presence: one account-wide mode, and the
/// per-device id presence and subscriptions are keyed by.</summary>
public static class DesktopPresencePrefs
{
    public const string ModeKey = "hqn.notifications.desktopPresence";
    public const string DeviceIdKey = "hqn.notifications.deviceId";

    /// <summary>
    /// Any stored value other than "all" or "off", including one never saved, loads as
    /// current-chat.
    /// </summary>
    public static DesktopPresenceMode Load(IPreferences prefs) => prefs.Get(ModeKey) switch
    {
        "all" => DesktopPresenceMode.AllChats,
        "off" => DesktopPresenceMode.Off,
        _ => DesktopPresenceMode.CurrentChat,
    };

    public static void Save(IPreferences prefs, DesktopPresenceMode mode)
        => prefs.Set(ModeKey, mode switch
        {
            DesktopPresenceMode.AllChats => "all",
            DesktopPresenceMode.Off => "off",
            _ => "current",
        });

    public static string Title(DesktopPresenceMode mode) => mode switch
    {
        DesktopPresenceMode.CurrentChat => "Current Chat",
        DesktopPresenceMode.AllChats => "All Chats",
        _ => "Off",
    };

    public static string Caption(DesktopPresenceMode mode) => mode switch
    {
        DesktopPresenceMode.CurrentChat => "Mute phone reply alerts for the chat open on this PC.",
        DesktopPresenceMode.AllChats => "Mute all phone reply alerts while you are active on this PC (approvals still alert).",
        _ => "Always send phone reply alerts even while using this PC.",
    };

    /// <summary>This computer's push device id, minted once on first use and persisted;
    /// a minted id carries the "win-" prefix.</summary>
    public static string DeviceId(IPreferences prefs)
    {
        var existing = prefs.Get(DeviceIdKey);
        // An existing id is kept only if it is non-blank and at least eight characters long;
        // anything shorter is replaced by a newly minted one.
        if (!string.IsNullOrWhiteSpace(existing) && existing.Length >= 8) return existing;
        // Eight random bytes give sixteen lowercase hex characters, so a minted id is "win-"
        // followed by sixteen hex digits, twenty characters in all.
        var fresh = "win-" + Convert.ToHexString(RandomNumberGenerator.GetBytes(8)).ToLowerInvariant();
        prefs.Set(DeviceIdKey, fresh);
        return fresh;
    }
}
