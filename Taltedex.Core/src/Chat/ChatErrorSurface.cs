/*
 * Turns the JSON of a failed chat turn into a typed error record and derives display flags and a
 * one-line recovery hint from its code. FromErrorPayload passes the nested error_surface object,
 * plus the payload's own code and message as fallbacks, to Parse, which needs a code from one of
 * them or yields null. Billing links go through ValidHttpUrl, which SubscriptionPlanState also
 * uses for its portal link.
 */
using System.Text.Json.Nodes;

namespace Taltedex.Core.Chat;

/// <summary>
/// Structured error surface reported for a failed chat turn. Carries enough
/// context for the UI to pick the right kind of recovery affordance.
/// </summary>
public sealed record ChatErrorSurface(
    string Layer,        // defaults to "provider"
    string Code,         // "free_plan_limit" | "data_policy_denied" | …
    bool Retryable,
    string? Provider = null,
    string? ProviderLabel = null,
    string? Model = null,
    double? ResetsAt = null,
    string? BillingUrl = null,
    string? OrgId = null,
    string? Message = null)
{
    /// <summary>
    /// subscription.free_plan_limit — the upgrade link, when present, is in
    /// <see cref="BillingUrl"/>.
    /// </summary>
    public bool IsFreePlanLimit => Code == "free_plan_limit";

    public bool IsDataPolicyDenied => Code == "data_policy_denied";

    /// <summary>
    /// Compose a short recovery hint line for chat display. <see langword="null"/> when
    /// no extra context is relevant.
    /// </summary>
    public string? RecoveryNote => Code switch
    {
        "free_plan_limit" => BillingUrl is null
            ? "You reached the free plan limit."
            : "You reached the free plan limit. Upgrade or add credits on Quavavan Portal to continue.",
        "data_policy_denied" => "Blocked by your provider’s data policy settings.",
        _ => null,
    };

    public static ChatErrorSurface? Parse(JsonNode? surface, string? fallbackCode = null,
        string? fallbackMessage = null)
    {
        // The surface's code wins over the fallback, and a blank fallback counts as absent rather
        // than being stored as an empty code.
        var code = J.Text(surface, "code") ?? (string.IsNullOrWhiteSpace(fallbackCode) ? null : fallbackCode!.Trim());
        if (code is null)
            return null;
        var layer = J.Text(surface, "layer") ?? "provider";
        var retryable = J.Bool(surface, "retryable") ?? false;
        // An unusable billing link becomes null, which also switches RecoveryNote to its shorter
        // free-plan text.
        var bill = ValidHttpUrl(J.Text(surface, "billing_url"));
        return new ChatErrorSurface(
            layer, code, retryable,
            J.Text(surface, "provider"),
            J.Text(surface, "provider_label"),
            J.Text(surface, "model"),
            J.Num(surface, "resets_at"),
            bill,
            J.Text(surface, "org_id"),
            J.Text(surface, "message") ?? fallbackMessage);
    }

    /// <summary>
    /// The payload's code, and its message or else its error text, only fill in what the surface
    /// itself lacks.
    /// </summary>
    public static ChatErrorSurface? FromErrorPayload(JsonNode? payload) =>
        Parse(J.Get(payload, "error_surface"),
            J.Text(payload, "code"),
            J.Text(payload, "message") ?? J.Text(payload, "error"));

    /// <summary>Accept only absolute http(s) URLs for billing links.</summary>
    internal static string? ValidHttpUrl(string? raw)
    {
        if (string.IsNullOrWhiteSpace(raw))
            return null;
        if (!Uri.TryCreate(raw.Trim(), UriKind.Absolute, out var uri))
            return null;
        return uri.Scheme is "https" or "http" ? uri.AbsoluteUri : null;
    }
}
