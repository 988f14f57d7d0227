/*
 * Turns a JSON status report into one immutable settings record, with a default for every absent
 * field. Parse first picks out the budgets, counts, settings and inbox sections and the last-check
 * object, then works out derived values and key-presence flags, and finally passes everything to
 * the record constructor by name. The string overload only delegates to the node overload, so both
 * give the same result. Several fields fall back to older key names or to related fields.
 */
using System.Text.Json.Nodes;

namespace Taltedex.Core.Settings;

/// <summary>
/// Each Has… parameter records whether a key was present in settings, so a default value can be
/// told apart from one the report actually sent; callers building the record directly get false for
/// these.
/// </summary>
public sealed record ProactivityStatus(
    string Version,
    bool Beta,
    bool Enabled,
    string AutonomyMode,
    bool QuietHoursActive,
    string QuietStart,
    string QuietEnd,
    string Timezone,
    string LocalTime,
    bool HasScheduleSettings,
    bool MorningCheckin,
    string CheckinTime,
    string CheckinDays,
    bool MiddayCheckin,
    string MiddayTime,
    int LiveRadarHours,
    bool ScoutToolsEnabled,
    int MessagesUsed24h,
    int MessagesLimit24h,
    int OffersUsed24h,
    int OffersLimit24h,
    int PendingOffers,
    int WaitingOffers,
    int PendingTasks,
    int OpenLoops,
    int SnoozedLoops,
    int ActiveWatches,
    DateTimeOffset? LastCheckAt,
    string? LastCheckSummary,
    string BriefJob,
    string MiddayJob,
    string RadarJob,
    string InboxGoesTo,
    bool InboxToChat,
    string? InboxNote,
    bool HasNextCheckinField,
    DateTimeOffset? NextCheckinAt,
    string NextCheckinSlot,
    string LastCheckinOutcome,
    bool HasMorningAllClear = false,
    bool MorningAllClear = true,
    bool HasSourcesSettings = false,
    bool ScanRecentChats = true,
    bool HasWatchAllBots = false,
    bool WatchAllBots = true,
    bool HasFindsGoTo = false,
    string FindsGoTo = "chat",
    bool ChatLookup = true,
    bool HasGuidanceNotes = false,
    string FocusNote = "",
    string SkipNote = "",
    bool HasInTurnEnabled = false,
    bool InTurnEnabled = true)
{
    /// <summary>
    /// Sums waiting offers and pending tasks, e.g. 2 waiting offers plus 1 pending task gives 3.
    /// </summary>
    public int Waiting => WaitingOffers + PendingTasks;

    /// <summary>
    /// Compares case-insensitively, so an outcome of "Running" also counts as checking in now.
    /// </summary>
    public bool CheckingInNow =>
        string.Equals(LastCheckinOutcome, "running", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Parse lowercases AutonomyMode, but the comparison here is case-insensitive anyway, so
    /// records built directly still match "observe".
    /// </summary>
    public bool IsObserveOnly =>
        string.Equals(AutonomyMode, "observe", StringComparison.OrdinalIgnoreCase);

    public static ProactivityStatus Parse(string json) => Parse(J.Parse(json));

    public static ProactivityStatus Parse(JsonNode? root)
    {
        var budgets = J.Get(root, "budgets");
        var counts = J.Get(root, "counts");
        var settings = J.Get(root, "settings");
        var inbox = J.Get(root, "inbox");
        // Prefers "last_check" and reads the older "last_sweep" key only when "last_check" yields
        // null.
        var lastCheck = J.Obj(root, "last_check") ?? J.Obj(root, "last_sweep");

        // An explicit "checkin_time" wins, then an older hour number is clamped and formatted,
        // then "08:00" is used, e.g. brief_hour 7 gives "07:00" and brief_hour 25 gives "23:00".
        var brief = J.Text(settings, "checkin_time")
            ?? (J.Int(settings, "brief_hour") is { } bh ? $"{Math.Clamp(bh, 0, 23):00}:00" : null)
            ?? "08:00";
        var pending = (int)(J.Int(counts, "pending_offers") ?? 0);
        // Without its own key, the waiting count copies the pending count, e.g. pending_offers 3
        // gives WaitingOffers 3.
        var waiting = (int)(J.Int(counts, "waiting_offers") ?? pending);
        var used = (int)(J.Int(budgets, "offers_used_24h") ?? 0);
        // Offers used also serves as the fallback for MessagesUsed24h below.
        var lim = (int)(J.Int(budgets, "offers_limit_24h") ?? 6);

        var goesTo = J.Text(inbox, "goes_to");
        // An explicit "to_chat" wins; otherwise chat delivery is on only when "goes_to" is absent
        // or exactly "chat", and that match is case-sensitive.
        var toChat = J.Bool(inbox, "to_chat") ?? goesTo is null or "chat";
        // Checks for the key rather than its value, so a "next_checkin" entry holding null still
        // sets the flag.
        var hasNextField = root is JsonObject rootObj && rootObj.ContainsKey("next_checkin");
        var settingsObj = settings as JsonObject;
        // These flags are only true when settings is a JSON object with the key;
        // HasScheduleSettings depends on "morning_checkin" alone, not on the older
        // "daily_brief_enabled" key.
        var hasMorningField = settingsObj?.ContainsKey("morning_checkin") ?? false;
        var hasClearField = settingsObj?.ContainsKey("morning_all_clear") ?? false;
        // One flag covers both source keys, so either "scan_recent_chats" or "scout_tools_enabled"
        // being present sets it.
        var hasSourcesField = settingsObj is not null &&
            (settingsObj.ContainsKey("scan_recent_chats") || settingsObj.ContainsKey("scout_tools_enabled"));
        var hasWatchAllField = settingsObj?.ContainsKey("watch_all_bots") ?? false;
        var hasFindsField = settingsObj?.ContainsKey("finds_go_to") ?? false;
        var hasGuidanceField = settingsObj is not null &&
            (settingsObj.ContainsKey("focus_note") || settingsObj.ContainsKey("skip_note"));
        var hasInTurnField = settingsObj?.ContainsKey("in_turn_enabled") ?? false;
        // Finds follow the inbox destination when "finds_go_to" is absent, then default to "chat",
        // and the result is always lowercased.
        var findsGoTo = (J.Text(settings, "finds_go_to") ?? goesTo ?? "chat").ToLowerInvariant();

        // MessagesLimit24h tries "messages_limit_24h", then the "daily_message_budget" setting,
        // then the offers limit, then 1; it skips the offers default of 6 because it reads the raw
        // key.
        return new ProactivityStatus(
            Version: J.Text(root, "version") ?? "0.1.0-beta.1",
            Beta: J.Bool(root, "beta") ?? true,
            Enabled: J.Bool(root, "enabled") ?? J.Bool(settings, "enabled") ?? false,
            AutonomyMode: (J.Text(root, "autonomy_mode") ?? J.Text(settings, "autonomy_mode") ?? "prep").ToLowerInvariant(),
            QuietHoursActive: J.Bool(root, "quiet_hours_active") ?? false,
            QuietStart: J.Text(settings, "quiet_start") ?? "22:00",
            QuietEnd: J.Text(settings, "quiet_end") ?? "08:00",
            Timezone: J.Text(root, "timezone"),
            LocalTime: J.Text(root, "local_time"),
            HasScheduleSettings: hasMorningField,
            MorningCheckin: J.Bool(settings, "morning_checkin") ?? J.Bool(settings, "daily_brief_enabled") ?? true,
            CheckinTime: brief,
            CheckinDays: ((J.Text(settings, "checkin_days") ?? "daily")).ToLowerInvariant(),
            MiddayCheckin: J.Bool(settings, "midday_checkin") ?? false,
            MiddayTime: J.Text(settings, "midday_time") ?? "13:00",
            LiveRadarHours: (int)(J.Int(settings, "live_radar_hours") ?? 0),
            ScoutToolsEnabled: J.Bool(settings, "scout_tools_enabled") ?? true,
            MessagesUsed24h: (int)(J.Int(budgets, "messages_used_24h") ?? used),
            MessagesLimit24h: (int)(J.Int(budgets, "messages_limit_24h")
                ?? J.Int(settings, "daily_message_budget")
                ?? J.Int(budgets, "offers_limit_24h")
                ?? 1),
            OffersUsed24h: used,
            OffersLimit24h: lim,
            PendingOffers: pending,
            WaitingOffers: waiting,
            PendingTasks: (int)(J.Int(counts, "pending_tasks") ?? 0),
            OpenLoops: (int)(J.Int(counts, "open_loops") ?? 0),
            SnoozedLoops: (int)(J.Int(counts, "snoozed_loops") ?? 0),
            ActiveWatches: (int)(J.Int(counts, "active_watches") ?? 0),
            LastCheckAt: ProactivityBeta.Date(J.Text(lastCheck, "at")),
            LastCheckSummary: J.Text(lastCheck, "summary"),
            BriefJob: J.Text(root, "brief_job")?.ToLowerInvariant() ?? string.Empty,
            MiddayJob: J.Text(root, "midday_job")?.ToLowerInvariant() ?? string.Empty,
            RadarJob: J.Text(root, "radar_job")?.ToLowerInvariant() ?? string.Empty,
            InboxGoesTo: goesTo,
            InboxToChat: toChat,
            InboxNote: J.Text(inbox, "note"),
            HasNextCheckinField: hasNextField,
            NextCheckinAt: ProactivityBeta.Date(J.Text(J.Get(root, "next_checkin"), "at")),
            NextCheckinSlot: J.Text(J.Get(root, "next_checkin"), "slot"),
            LastCheckinOutcome: J.Text(J.Get(root, "last_checkin"), "outcome"),
            HasMorningAllClear: hasClearField,
            MorningAllClear: J.Bool(settings, "morning_all_clear") ?? true,
            HasSourcesSettings: hasSourcesField,
            ScanRecentChats: J.Bool(settings, "scan_recent_chats") ?? true,
            HasWatchAllBots: hasWatchAllField,
            WatchAllBots: J.Bool(settings, "watch_all_bots") ?? true,
            HasFindsGoTo: hasFindsField,
            FindsGoTo: findsGoTo,
            ChatLookup: J.Bool(settings, "chat_lookup") ?? true,
            HasGuidanceNotes: hasGuidanceField,
            FocusNote: J.Text(settings, "focus_note") ?? string.Empty,
            SkipNote: J.Text(settings, "skip_note") ?? string.Empty,
            HasInTurnEnabled: hasInTurnField,
            InTurnEnabled: J.Bool(settings, "in_turn_enabled") ?? true);
    }
}
