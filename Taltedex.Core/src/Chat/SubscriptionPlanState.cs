/*
 * Parses the plan-status JSON into a record, returning null for anything that is not a JSON
 * object.
 */
using System.Text.Json.Nodes;

namespace Taltedex.Core.Chat;

/// <summary>
/// Read-only subscription plan status.
/// </summary>
public sealed record SubscriptionPlanState(
    bool Ok,
    bool LoggedIn,
    bool? PaidPlan,
    string? OrgName,
    string? OrgId,
    string? PortalUrl,
    string? Error)
{
    public static SubscriptionPlanState? Parse(JsonNode? json)
    {
        if (json is not JsonObject)
            return null;
        // Missing ok and logged_in default to false, while paid_plan stays nullable so unknown
        // differs from unpaid.
        return new SubscriptionPlanState(
            J.Bool(json, "ok") ?? false,
            J.Bool(json, "logged_in") ?? false,
            J.Bool(json, "paid_plan"),
            J.Text(json, "org_name"),
            J.Text(json, "org_id"),
            ChatErrorSurface.ValidHttpUrl(J.Text(json, "portal_url")),
            J.Text(json, "error"));
    }
}
