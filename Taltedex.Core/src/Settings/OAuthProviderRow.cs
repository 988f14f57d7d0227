/*
 * Turns one provider entry from the CLI's list JSON into an immutable row for the settings screen.
 * Parse rejects non-objects and entries without an id. Most fields go through the private Trim, so
 * blank strings become null and later fallbacks apply. Some values can come from the top-level
 * object or a nested "status" object, and the order of preference differs by field. The computed
 * properties give the view case-insensitive flow and completion checks and default button labels.
 */
using System.Text.Json.Nodes;

namespace Taltedex.Core.Settings;

/// <summary>
/// A single OAuth provider row parsed from the CLI's provider list JSON.
/// </summary>
public sealed record OAuthProviderRow
{
    public required string Id { get; init; }
    public required string Name { get; init; }
    public bool Connected { get; init; }
    public string? Detail { get; init; }
    public bool CanSignOut { get; init; }

    public string Flow { get; init; } = "external";
    public string? CliCommand { get; init; }
    public string? DocsUrl { get; init; }
    public string? DisconnectHint { get; init; }
    public string? DisconnectCommand { get; init; }
    public bool Inherited { get; init; }
    public string? Completion { get; init; }
    public bool SplitSignOut { get; init; }
    public string? Subtitle { get; init; }
    public string? PlanNotice { get; init; }
    public string? ConnectionsLabel { get; init; }
    public string? ConnectionsUrl { get; init; }
    public IReadOnlyList<OAuthAccountLink> Links { get; init; } = [];

    public string? SignInLabel { get; init; }
    public string? SignOutLabel { get; init; }
    public string? SignOutConfirm { get; init; }
    public string? DisconnectLabel { get; init; }
    public string? DisconnectConfirm { get; init; }

    /// <summary>
    /// Flow defaults to "external", so only an explicit "pkce" in any casing makes this true.
    /// </summary>
    public bool IsPkce => string.Equals(Flow, "pkce", StringComparison.OrdinalIgnoreCase);
    public bool IsSavedModelCompletion =>
        string.Equals(Completion, "saved_model", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// These fall back to fixed English text when the JSON had no usable label.
    /// </summary>
    public string EffectiveSignInLabel => SignInLabel ?? "Sign In";
    public string EffectiveSignOutLabel => SignOutLabel ?? "Sign Out";
    public string EffectiveDisconnectLabel => DisconnectLabel ?? "Disconnect";

    public static OAuthProviderRow? Parse(JsonNode? json)
    {
        if (json is not JsonObject)
            return null;

        // The ?? only moves on when "id" is absent. An "id" of "  " trims to "", so "provider" is
        // never checked and the row is rejected.
        var id = J.Str(json, "id")?.Trim() ?? J.Str(json, "provider")?.Trim();
        if (string.IsNullOrEmpty(id))
            return null;

        // Blank values fall through, so name "  " with no label shows the id.
        var name = Trim(J.Str(json, "name")) ?? Trim(J.Str(json, "label")) ?? id;

        var status = J.Obj(json, "status");
        // Order of preference is top-level logged_in, then connected, then status.logged_in. An
        // explicit false at an earlier key stops the chain.
        var connected = J.Bool(json, "logged_in")
            ?? J.Bool(json, "connected")
            ?? (status is null ? null : J.Bool(status, "logged_in")) ?? false;

        var detail = Trim(J.Str(json, "account"))
            ?? Trim(status is not null ? J.Str(status, "account_tier") : null)
            ?? Trim(J.Str(json, "description"));

        // Rows that are not connected never offer sign-out, even when marked disconnectable.
        var canSignOut = connected
            && (J.Bool(json, "disconnectable") ?? false);

        var connectionsUrl = Trim(J.Str(json, "connections_url"));
        if (connectionsUrl != null
            && !connectionsUrl.StartsWith("https://", StringComparison.OrdinalIgnoreCase)
            && !connectionsUrl.StartsWith("http://", StringComparison.OrdinalIgnoreCase))
        {
            connectionsUrl = null;
        }

        // Entries for which OAuthAccountLink.Parse returns null are dropped. A missing array gives
        // an empty list.
        var links = J.Arr(json, "links")?
            .Select(OAuthAccountLink.Parse)
            .OfType<OAuthAccountLink>()
            .ToList() ?? [];

        return new OAuthProviderRow
        {
            Id = id,
            Name = name,
            Connected = connected,
            Detail = detail,
            CanSignOut = canSignOut,
            Flow = Trim(J.Str(json, "flow")) ?? "external",
            CliCommand = Trim(J.Str(json, "cli_command")),
            DocsUrl = Trim(J.Str(json, "docs_url")),
            DisconnectHint = Trim(J.Str(json, "disconnect_hint")),
            DisconnectCommand = Trim(J.Str(json, "disconnect_command")),
            Inherited = (status is not null ? J.Bool(status, "inherited") : null)
                        ?? J.Bool(json, "inherited") ?? false,
            Completion = Trim(J.Str(json, "completion")),
            SplitSignOut = J.Bool(json, "split_sign_out") ?? false,
            Subtitle = Trim(J.Str(json, "subtitle")),
            PlanNotice = Trim(J.Str(json, "plan_notice")),
            ConnectionsLabel = Trim(J.Str(json, "connections_label")),
            ConnectionsUrl = connectionsUrl,
            Links = links,
            SignInLabel = Trim(J.Str(json, "sign_in_label")),
            SignOutLabel = Trim(J.Str(json, "sign_out_label")),
            SignOutConfirm = Trim(J.Str(json, "sign_out_confirm")),
            DisconnectLabel = Trim(J.Str(json, "disconnect_label")),
            DisconnectConfirm = Trim(J.Str(json, "disconnect_confirm")),
        };
    }

    /// <summary>
    /// Returns null for null, empty or whitespace-only input, which lets the ?? chains skip blank
    /// values.
    /// </summary>
    private static string? Trim(string? s)
    {
        var t = s?.Trim();
        return t is { Length: > 0 } ? t : null;
    }
}
