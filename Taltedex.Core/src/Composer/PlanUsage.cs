using System.Text.Json.Nodes;

namespace Taltedex.Core.Composer;

/// <summary>
/// A plan's <c>/usage</c>: which plan and the gauges it reports, each with how full
/// it is and when it resets.
/// </summary>
public sealed record PlanUsage(
    string Plan, IReadOnlyList<PlanUsage.Gauge> Gauges, string? PausedReason)
{
    public static PlanUsage? Parse(JsonNode? json)
    {
        // Anything but a JSON object yields no usage at all.
        if (json is not JsonObject)
            return null;

        string? plan = J.Str(json, "plan");

        // A missing gauges array gives an empty list.
        return new PlanUsage(plan!, [.. (J.Arr(json, "gauges") ?? []).Select(g =>
        {
            string? label = J.Str(g, "label");
            double fraction = J.Num(g, "left_fraction") ?? double.NaN;
            // A gauge lacking a label or a finite fraction becomes null and OfType drops it; a
            // missing fraction counts as NaN.
            if (label is null || !double.IsFinite(fraction)) return null;
            double? resets = J.Num(g, "resets_at_ms");
            return new Gauge(label, J.Str(g, "title") ?? "", fraction,
                resets is { } t ? DateTimeOffset.FromUnixTimeMilliseconds((long)t) : null);
        }).OfType<Gauge>()], J.Str(json, "paused_reason"))
        {
            Kind = J.Str(json, "kind"),
            SubscriptionModelIds = [.. (J.Arr(json, "subscription_model_ids") ?? []).Select(J.AsString).OfType<string>()],
        };
    }

    /// <summary>The plan's kind, e.g. <c>usage_window</c> for plans metered by multipliers.</summary>
    public string? Kind { get; init; }
    /// <summary>Models the subscription includes outright.</summary>
    public IReadOnlyList<string> SubscriptionModelIds { get; init; } = [];

    /// <summary>
    /// One usage gauge: how much of that limit is left and when it resets.
    /// <see cref="LeftFraction"/> is what remains, <see cref="Title"/> names what it
    /// measures, <see cref="ResetsAt"/> is absent when none is reported.
    /// </summary>
    public sealed record Gauge(
        string Label, string Title, double LeftFraction, DateTimeOffset? ResetsAt);
}
