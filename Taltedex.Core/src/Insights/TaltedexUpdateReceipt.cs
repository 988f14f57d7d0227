using System.Text.Json.Nodes;

namespace Taltedex.Core.Insights;

/// <summary>
/// What the updater wrote down about the update it ran: whether it succeeded or failed, the commit
/// before and after, the version it installed, and the sentence it owes the person (why it failed,
/// or what finishing it still takes).
/// </summary>
public sealed record TaltedexUpdateReceipt(
    bool? Succeeded,
    bool Failed,
    string? PreSha,
    string? PostSha,
    string? PostVersion,
    string? Owed)
{
    /// <summary>
    /// The receipt in an object, or null for anything else. <c>succeeded</c> (or <c>ok</c>) is
    /// taken only as a boolean; <c>failed</c> is true when it says so or when an <c>error</c> is
    /// given; empty strings read as absent.
    /// </summary>
    public static TaltedexUpdateReceipt? Parse(JsonNode? json)
    {
        if (json is not JsonObject) return null;
        var error = J.Text(json, "error");
        return new TaltedexUpdateReceipt(
            Succeeded: J.Get(json, "succeeded") is JsonValue s && s.TryGetValue<bool>(out var ok) ? ok
                : J.Get(json, "ok") is JsonValue o && o.TryGetValue<bool>(out var ok2) ? ok2 : null,
            Failed: (J.Get(json, "failed") is JsonValue f && f.TryGetValue<bool>(out var failed) && failed) || error is not null,
            PreSha: J.Text(json, "pre_sha"),
            PostSha: J.Text(json, "post_sha"),
            PostVersion: J.Text(json, "post_version"),
            Owed: error ?? J.Text(json, "owed") ?? J.Text(json, "message"));
    }
}
