using System.Text.Json.Nodes;

namespace Taltedex.Core.Composer;

/// <summary>One span of quota — the five-hour session, the week, a month, or one
/// model's allowance within those.</summary>
public sealed record UsageWindow(
    string Label, double UsedPercent, DateTimeOffset? ResetsAt = null, bool ModelScoped = false)
{
    public static UsageWindow? Parse(JsonNode? json)
    {
        if (J.Str(json, "label") is not { } label) return null;
        // A NaN or infinite percentage drops the window. Values are not clamped, so one above 100
        // is kept.
        if (J.Num(json, "used_percent") is not { } used || !double.IsFinite(used)) return null;

        // Only a scope of "model" marks the window as model-scoped.
        return new UsageWindow(label, used,
                               UsageDates.Parse(J.Str(json, "resets_at")),
                               J.Str(json, "scope") == "model");
    }
}
