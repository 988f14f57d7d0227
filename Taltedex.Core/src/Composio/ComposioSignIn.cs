/*
 * Pure rules for deciding which toolkits to show and how to explain sign-in failures. NeedsOwnApp
 * classifies a raw toolkit row. Hidden combines the set of slugs it flagged and the set already
 * configured with the toolkit's current state. IsOwnAppRefusal recognises the platform's refusal
 * text, and OwnAppMessage builds the user-facing explanation for it.
 */
using System.Text.Json.Nodes;

namespace Taltedex.Core.Composio;

/// <summary>
/// The filter that decides which toolkits are worth showing, and the judgement calls around signing in.
/// It lives here, as pure rules, so it can be tested without a signed-in session.
/// </summary>
public static class ComposioSignIn
{
    public static readonly Uri Dashboard = new("https://platform.composio.dev");

    /// <summary>
    /// NeedsOwnApp uppercases schemes itself before checking this set.
    /// </summary>
    public static readonly IReadOnlySet<string> OAuthSchemes = new HashSet<string>(
        ["OAUTH1", "OAUTH2"],
        StringComparer.OrdinalIgnoreCase
    );

    /// <summary>
    /// A toolkit needs the customer's own developer app when it has auth, Composio manages none of its auth schemes,
    /// and every scheme it lists is OAuth.
    /// </summary>
    public static bool NeedsOwnApp(JsonNode? row)
    {
        // With no row there is nothing to judge, so the toolkit is treated as not needing an own
        // app.
        if (row is null)
            return false;
        // Either no-auth flag, or any string in the managed list, rules the toolkit out.
        if (
            J.Bool(row, "no_auth") == true
            || J.Bool(row, "is_no_auth") == true
            || (J.Arr(row, "composio_managed_auth_schemes") ?? new JsonArray())
            .Select(J.AsString)
            .OfType<string>()
            .ToList()
            .Count > 0
        )
            return false;
        var own = (J.Arr(row, "auth_schemes") ?? new JsonArray()).Select(J.AsString).OfType<string>().Select(s => s.ToUpperInvariant()).ToList();
        // An empty scheme list gives false, as does a mix: ["OAUTH2", "API_KEY"] is not all OAuth.
        return own.Count > 0 && own.All(OAuthSchemes.Contains);
    }

    public static bool Hidden(
        ComposioToolkit toolkit,
        IReadOnlySet<string> needsOwnApp,
        IReadOnlySet<string> configured
    )
    {
        // Lowercased here, so both sets are expected to hold lowercase slugs.
        var slug = toolkit.Slug.ToLowerInvariant();
        // A configured slug is always shown, even when it was flagged as needing an own app.
        if (!needsOwnApp.Contains(slug) || configured.Contains(slug))
            return false;
        // Hidden only when nothing in the current state shows the toolkit is usable: it has auth,
        // is not connected, has no account and has no managed schemes.
        return !toolkit.NoAuth
            && !toolkit.Connected
            && toolkit.Account is null
            && toolkit.ManagedSchemes.Count == 0;
    }

    /// <summary>
    /// Composio refused to start this toolkit's sign-in because it does not manage auth for it, and the fix lies
    /// outside the app.
    /// </summary>
    public static bool IsOwnAppRefusal(ComposioException error) =>
        error.Message.Contains("does not manage auth", StringComparison.OrdinalIgnoreCase);

    /// <param name="name">What this install calls the app.</param>
    public static string OwnAppMessage(string name) =>
        $"Composio doesn’t provide a sign-in for {name}. To connect it, add your own {name} developer app as an auth config in your Composio dashboard, then try again.";
}
