/*
 * Holds one project's settings as an immutable record and converts them to and from a snake_case
 * JSON object. FromJson reads back the keys ToJson writes, and any missing key takes the same
 * default as the matching property initializer.
 */
using System.Text.Json.Nodes;

namespace Taltedex.Core.Coding;

/// <summary>What a project changes.</summary>
public sealed record ProjectSettings(string ProjectKey)
{
    /// <summary>
    /// These defaults are also the values FromJson uses when a key is missing, so keep the two in
    /// step.
    /// </summary>
    public bool       KeepChatsInProject { get; init; } = true;
    public bool       PinsStayInProject  { get; init; } = true;
    public ProjectAutoDone  AutoDone  { get; init; } = new(null, false);
    public bool             CodingProject { get; init; } = false;
    public ProjectNotifyMode  Notify  { get; init; } = ProjectNotifyMode.All;
    public ProjectNewChatDefaults NewChat { get; init; } = new(null, null);
    public ProjectLook       Look     { get; init; } = new(null, null, true);

    /// <summary>
    /// Null members such as AutoDone.Days, NewChat.Model or Look.Emoji are written as JSON nulls,
    /// not left out.
    /// </summary>
    public JsonObject ToJson() => new()
    {
        ["project_key"]      = ProjectKey,
        ["keep_chats"]        = KeepChatsInProject,
        ["pins_stay"]        = PinsStayInProject,
        ["auto_done_days"]   = AutoDone.Days,
        ["auto_done_merge"]  = AutoDone.OnMerge,
        ["coding"] = CodingProject,
        ["notify"]    = Notify.ToString().ToLowerInvariant(),
        ["model"]     = NewChat.Model,
        ["reasoning"] = NewChat.Reasoning,
        ["emoji"]    = Look.Emoji,
        ["color"]    = Look.Color,
        ["show_branch"] = Look.ShowBranchOnRows,
    };

    public static ProjectSettings FromJson(string projectKey, JsonNode? node)
    {
        // Any node that isn't a JSON object, including null, gives a record with every default.
        if (node is not JsonObject) return new ProjectSettings(projectKey);
        // ToJson writes the enum name in lower case (NeedsMe becomes "needsme"), and this reads it
        // back; an unknown or missing value becomes All.
        var notify = J.Str(node, "notify")?.ToLowerInvariant() switch
        {
            "needsme" => ProjectNotifyMode.NeedsMe,
            "mute"    => ProjectNotifyMode.Mute,
            _         => ProjectNotifyMode.All,
        };
        // An auto_done_days of zero or less is stored as null: 7 stays 7, while 0 or -3 becomes
        // null.
        return new ProjectSettings(projectKey)
        {
            KeepChatsInProject = J.Bool(node, "keep_chats") ?? true,
            PinsStayInProject  = J.Bool(node, "pins_stay")  ?? true,
            AutoDone = new ProjectAutoDone(
                J.Int(node, "auto_done_days") is { } d and > 0 ? (int)d : null,
                J.Bool(node, "auto_done_merge") ?? false),
            CodingProject = J.Bool(node, "coding") ?? false,
            Notify       = notify,
            NewChat      = new ProjectNewChatDefaults(J.Text(node, "model"), J.Text(node, "reasoning")),
            Look         = new ProjectLook(
                J.Text(node, "emoji"), J.Text(node, "color"), J.Bool(node, "show_branch") ?? true),
        };
    }
}
