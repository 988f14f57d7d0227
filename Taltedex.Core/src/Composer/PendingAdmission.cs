/*
 * Turns one JSON object from the server into an immutable admission record, rejecting anything
 * that is not an object or has no non-blank admission id. Missing optional fields fall back to
 * defaults, so a parsed record always has a non-null status, input id, text and controls list. The
 * derived flags match display kind and status case-insensitively.
 */
namespace Taltedex.Core.Composer;

using System.Text.Json.Nodes;

/// <summary>Authority-owned pending or terminal admission.</summary>
public sealed record PendingAdmission(
    string AdmissionId,
    long Sequence,
    string Status,
    string? Outcome,
    long AuthorityEpoch,
    long? ExecutionGeneration,
    string InputId,
    string Text,
    IReadOnlyList<string> Controls,
    bool Steering,
    PendingAdmissionClient Client,
    bool Automation,
    string? DisplayKind)
{
    public bool IsHidden => string.Equals(DisplayKind, "hidden", StringComparison.OrdinalIgnoreCase);
    public bool IsQueued => string.Equals(Status, "queued", StringComparison.OrdinalIgnoreCase);
    /// <summary>
    /// The control match is exact and case-sensitive, so a control sent as "Steer" does not enable
    /// steering or replacing.
    /// </summary>
    public bool CanSteer => Controls.Contains("steer");
    public bool CanReplace => Controls.Contains("replace");

    public static PendingAdmission? Parse(JsonNode json)
    {
        if (json is not JsonObject)
        {
            return null;
        }

        // The id is trimmed before the emptiness check, so an id of only spaces is rejected like a
        // missing one, and a kept id has no surrounding whitespace.
        var id = J.Str(json, "admission_id")?.Trim();
        if (string.IsNullOrEmpty(id))
        {
            return null;
        }

        // A missing status becomes "queued", so such an entry counts as IsQueued. Missing sequence
        // and epoch become 0, while execution generation stays null. Controls entries whose
        // conversion yields null are dropped.
        return new PendingAdmission(
            AdmissionId: id,
            Sequence: J.Int(json, "sequence") ?? 0,
            Status: J.Str(json, "status") ?? "queued",
            Outcome: J.Str(json, "outcome"),
            AuthorityEpoch: J.Int(json, "authority_epoch") ?? 0,
            ExecutionGeneration: J.Int(json, "execution_generation"),
            InputId: J.Str(json, "input_id") ?? string.Empty,
            Text: J.Str(json, "text") ?? string.Empty,
            Controls: new List<string>(
                (J.Arr(json, "controls") ?? new JsonArray())
                    .Select(J.AsString)
                    .OfType<string>()).AsReadOnly(),
            Steering: J.Bool(json, "steering") ?? false,
            Client: PendingAdmissionClient.Parse(J.Get(json, "client")),
            Automation: J.Bool(json, "automation") ?? false,
            DisplayKind: J.Str(json, "display_kind"));
    }
}
