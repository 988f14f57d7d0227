using System.Text.Json;
using System.Text.Json.Nodes;

namespace Taltedex.Core.Jobs;

/// <summary>
/// Parsed view of a job's <c>schedule</c> object.
/// </summary>
public sealed record CronSchedule
{
    /// <summary>
    /// Non-string JSON here, such as a number, parses to null and ToJson then writes null, so such
    /// values are lost on a round trip.
    /// </summary>
    public string? Kind { get; set; }

    public string? Expr { get; set; }

    public string? Display { get; set; }

    /// <summary>
    /// Accepts a number or a numeric string ("15" gives 15) and is not range-checked, so zero or
    /// negative values pass through.
    /// </summary>
    public double? Minutes { get; set; }

    public string? RunAt { get; set; }

    /// <summary>
    /// Parses a <c>schedule</c> node; a non-object node yields <c>null</c>.
    /// Text fields are read only when they are JSON strings.
    /// </summary>
    public static CronSchedule? Parse(JsonNode? json) =>
        json is JsonObject
            ? new CronSchedule
            {
                Kind = JobJson.StrictString(J.Get(json, "kind")),
                Expr = JobJson.StrictString(J.Get(json, "expr")),
                Display = JobJson.StrictString(J.Get(json, "display")),
                Minutes = JobJson.Number(J.Get(json, "minutes")),
                RunAt = JobJson.StrictString(J.Get(json, "run_at"))
            }
            : null;

    /// <summary>Serializes to a JSON object node; null members are written as null.</summary>
    public JsonObject ToJson() => new()
    {
        ["kind"] = Kind,
        ["expr"] = Expr,
        ["display"] = Display,
        ["minutes"] = Minutes,
        ["run_at"] = RunAt
    };
}

/// <summary>
/// Parsed view of a job's <c>origin</c> object.
/// </summary>
public sealed record CronOrigin
{
    public string? Platform { get; set; }

    /// <summary>
    /// Numeric ids render as text (12345 gives "12345"), and ToJson writes them back as JSON
    /// strings, not numbers.
    /// </summary>
    public string? ChatId { get; set; }

    public string? ChatName { get; set; }

    public string? ThreadId { get; set; }

    /// <summary>
    /// Parses an <c>origin</c> node; a non-object node yields <c>null</c>. Values
    /// render through <see cref="JobJson.PgString"/>.
    /// </summary>
    public static CronOrigin? Parse(JsonNode? json) =>
        json is JsonObject
            ? new CronOrigin
            {
                Platform = JobJson.PgString(J.Get(json, "platform")),
                ChatId = JobJson.PgString(J.Get(json, "chat_id")),
                ChatName = JobJson.PgString(J.Get(json, "chat_name")),
                ThreadId = JobJson.PgString(J.Get(json, "thread_id"))
            }
            : null;

    /// <summary>Serializes to a JSON object node.</summary>
    public JsonObject ToJson() => new()
    {
        ["platform"] = Platform,
        ["chat_id"] = ChatId,
        ["chat_name"] = ChatName,
        ["thread_id"] = ThreadId
    };
}
