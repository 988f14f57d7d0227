using System.Text.Json.Nodes;

namespace Taltedex.Core.Composer;

/// <summary>What may be enabled; a switching or offline chat takes nothing.</summary>
public sealed record FootEnablement(
    bool Bar, bool Fast, bool Yolo, bool Approvals, bool Facts);

/// <summary>What's true about the model settings foot.</summary>
public static class ModelSettingsFoot
{
    /// <summary>
    /// These titles and notes are shown to the user; the ids below name the controls they sit on.
    /// </summary>
    public const string ThinkingTitle = "Thinking";
    public const string FastName = "Fast";
    public const string YoloName = "YOLO";
    public const string ApprovalTitle = "Approval Mode";
    public const string YoloNote = "No prompts in this chat";
    public const string OfflineNote = "Offline · changes wait for the gateway";
    public const string FastId = "model.panel.fast";
    public const string YoloId = "model.panel.skip";
    /// <summary>
    /// ApprovalItemId repeats this id as its prefix, so changing one means changing the other.
    /// </summary>
    public const string ApprovalsId = "model.panel.approvals";
    public const string OfflineId = "model.panel.offline";
    public const string ApprovalFailureTitle = "Couldn’t Change Approvals";
    public const string SetMethod = "config.set";
    public const string GetMethod = "config.get";
    /// <summary>
    /// The same key serves both the get and the set, so the loaded mode and the chosen mode name
    /// one setting.
    /// </summary>
    const string ApprovalKey = "approvals.mode";
    const string YoloKey = "yolo";

    /// <summary>The title an approval mode shows.</summary>
    public static string? ApprovalValue(string mode) =>
        ApprovalModes.FirstOrDefault(m => m.Mode == mode)?.Name;

    /// <summary>
    /// One id per mode, for example "model.panel.approvals.smart".
    /// </summary>
    public static string ApprovalItemId(string mode) => $"model.panel.approvals.{mode}";

    /// <summary>The span YOLO and this menu govern together.</summary>
    public static string ApprovalsReach(string bot) => !string.IsNullOrWhiteSpace(bot)
        ? $"Every chat with {bot}" : "Every chat with this bot";

    /// <summary>
    /// For example, a bot named Taltedex gives "all Taltedex chats".
    /// </summary>
    public static string ReachNote(string bot) => bot is null
        ? "all this bot’s chats" : $"all {bot} chats";

    /// <summary>The bold line in the menu's tip.</summary>
    public static string ApprovalTip(string bot) => $"Approval Mode: {ApprovalsReach(bot)}";

    /// <summary>What a screen reader reads: the title, then the reach.</summary>
    public static string ApprovalAccessibleValue(string mode, string bot) =>
        string.Join(", ", new[] { ApprovalValue(mode), ApprovalsReach(bot) }.OfType<string>());

    /// <summary>The name shown for a profile: the default one is Taltedex, others are capitalised.</summary>
    public static string? BotName(string profile) =>
        profile.Length == 0 ? null : profile == "default" ? "Taltedex"
            : char.ToUpperInvariant(profile[0]) + profile[1..];

    /// <summary>The tip of the Fast switch.</summary>
    public static string FastTip(bool supported) => supported
        ? "Fast: the model's quicker tier, in this chat" : "Not on this model";

    public static string YoloFailureTitle(bool on) => on
        ? "Couldn’t Turn On YOLO" : "Couldn’t Turn Off YOLO";

    /// <summary>Only Off makes the assistant run actions unasked.</summary>
    public static bool ApprovalWarns(string mode) => mode == "off";

    /// <summary>Nothing in an offline or switching chat may change.</summary>
    public static FootEnablement Enabled(bool offline, bool switching, bool fastSupported)
    {
        // Facts depends only on being online, so it stays enabled while a chat is switching.
        var ready = !offline && !switching;
        // Fast also needs the model to support it; the other switches need only a ready chat.
        return new FootEnablement(ready, ready && fastSupported, ready, ready, !offline);
    }

    /// <summary>Everything that can take the keyboard reads left-to-right.</summary>
    public static IReadOnlyList<FootStop> TabStops(
        int efforts, bool fastSupported, bool offline, bool switching)
    {
        // An offline or switching chat enables nothing, so it also offers no keyboard stops.
        if (offline || switching) return [];
        List<FootStop> stops = [];
        // A single effort level leaves the bar nothing to switch, so it takes no stop.
        if (efforts > 1) stops.Add(FootStop.Bar);
        if (fastSupported) stops.Add(FootStop.Fast);
        // YOLO and Approval Mode are present in every ready chat.
        stops.Add(FootStop.Yolo);
        stops.Add(FootStop.Approvals);
        return stops;
    }

    /// <summary>Setting what a chat already allows would only warn again.</summary>
    public static bool ShouldSetApprovalMode(string current, string chosen) => chosen != current;

    /// <summary>The mode is loaded while it is still unknown and the gateway is reachable.</summary>
    public static bool ShouldLoadApprovals(string mode, bool offline) =>
        mode.Length == 0 && !offline;

    /// <summary>
    /// The menu repaints only if it is still open and the load produced a mode; an empty answer
    /// leaves it unchanged.
    /// </summary>
    public static bool RepaintAfterLoad(bool closed, string mode) =>
        !closed && mode.Length > 0;

    public static JsonObject ApprovalModeSet(string mode) => new()
        { ["key"] = ApprovalKey, ["value"] = mode };

    public static JsonObject ApprovalModeGet() => new() { ["key"] = ApprovalKey };

    /// <summary>
    /// YOLO travels as the text "1" or "0", not as a JSON boolean.
    /// </summary>
    public static JsonObject YoloSet(bool on) => new() { ["key"] = YoloKey, ["value"] = on ? "1" : "0" };

    /// <summary>The gateway echoes both under a "value" field.</summary>
    public static string? KeptApprovalMode(JsonNode? result) =>
        J.Text(result, "value")?.ToLowerInvariant();

    /// <summary>
    /// Any answer other than "1", including a missing value, reads as off.
    /// </summary>
    public static bool KeptYolo(JsonNode? result) => J.Str(result, "value") == "1";

    /// <summary>The gateway's modes, most cautious first; all are offered.</summary>
    public static IReadOnlyList<ApprovalModeRow> ApprovalModes { get; } =
    [
        new("manual", "Manual", "Ask before actions that require approval"),
        new("smart", "Smart", "Automatically assess actions and ask when needed"),
        new("off", "Off", "Run without approval prompts"),
    ];
}
