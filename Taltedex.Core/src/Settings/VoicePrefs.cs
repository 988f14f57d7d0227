using Taltedex.Core.Transcripts;
using System;

namespace Taltedex.Core.Settings;

/// <summary>
/// What the voice buttons mean, shared by every client.
///
/// ONE place for what Settings stores, so a store's names cannot drift
/// between clients.
/// </summary>
public static class VoicePrefs
{
    /// <summary>Read replies aloud: the key the Voice page writes.</summary>
    public const string ReadRepliesKey = "hq.voice.readRepliesAloud";

    /// <summary>
    /// An older place for Read Replies Aloud, read only when
    /// <see cref="ReadRepliesKey"/> holds no value.
    /// </summary>
    public const string ReadRepliesGatewayKey = "hq.voice.readRepliesAloud.gateway";

    /// <summary>
    /// Raised when Read Replies Aloud changes, WITH the preference store the
    /// new value was written to, so a listener can tell which store changed.
    /// </summary>
    public static event Action<IPreferences, bool> ReadRepliesChanged;

    /// <summary>
    /// Send on Release: what releasing a hold-to-record Memo button does.
    /// </summary>
    public const string SendOnReleaseKey = "hq.voice.sendOnRelease";

    // Send on Release is on by default: a release sends.

    /// <summary>
    /// Store the setting and announce it, but only when the value this
    /// store reports has actually changed.
    /// </summary>
    public static void SetReadsRepliesAloud(IPreferences prefs, bool on)
    {
        // Read before writing, so the comparison uses the effective value, including the older
        // gateway key. For example, gateway "true" with no ReadRepliesKey value, then setting
        // true, raises no event.
        var was = ReadsRepliesAloud(prefs);
        // Always writes ReadRepliesKey. From then on this store never falls back to the gateway
        // key.
        prefs.Set(ReadRepliesKey, on ? "true" : "false");
        if (was != on) ReadRepliesChanged?.Invoke(prefs, on);
    }

    /// <summary>
    /// Does this store read a new reply aloud? <see cref="ReadRepliesKey"/>
    /// first, then <see cref="ReadRepliesGatewayKey"/>, defaulting to OFF.
    /// Only "true" and "false" count as values.
    /// </summary>
    public static bool ReadsRepliesAloud(IPreferences prefs) =>
        Flag(prefs.Get(ReadRepliesKey)) ?? Flag(prefs.Get(ReadRepliesGatewayKey)) ?? false;

    /// <summary>
    /// On unless the stored text is exactly "false". A missing value or any other text gives true.
    /// </summary>
    public static bool SendOnRelease(IPreferences prefs) =>
        Flag(prefs.Get(SendOnReleaseKey)) ?? true;

    public static void SetSendOnRelease(IPreferences prefs, bool on) =>
        prefs.Set(SendOnReleaseKey, on ? "true" : "false");

    /// <summary>
    /// Exact, case-sensitive match: "True" or "1" count as no choice.
    /// </summary>
    private static bool? Flag(string? v) => v switch
    {
        "true" => true,
        "false" => false,
        _ => null, // anything else means none chosen
    };
}
