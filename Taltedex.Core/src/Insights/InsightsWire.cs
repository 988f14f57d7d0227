using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using Taltedex.Core.Net;

namespace Taltedex.Core.Insights;

/// <summary>Constants and helpers shared by the gateway observability pages — the live spawn tree, logs, and memory.</summary>
/// <remarks>
/// One place owns the same honest handling for all three: which routes and RPC methods a gateway may not
/// have, the one and only "Not available on this Taltedex" wording, and the rule that a server's words are shown
/// plainly instead of turned into "something went wrong".
/// </remarks>
public static partial class InsightsWire
{
    /// <summary>How long the UI waits before saying a page is slow.</summary>
    public static readonly TimeSpan SlowAfter = TimeSpan.FromSeconds(15);

    /// <summary>The one wording for a route or method the gateway does not have.</summary>
    public const string OlderTaltedex = "Not available on this Taltedex. Updating Taltedex may add it.";

    /// <summary>The title for a route the gateway does not have.</summary>
    public const string NotAvailableTitle = "Not Available on This Taltedex";

    /// <summary>The answer when a failure carries nothing the user could act on.</summary>
    public const string CouldntDoThat = "The gateway couldn’t do that.";

    /// <summary>The sign a page is taking longer than usual to load.</summary>
    public const string SlowPage = "Still loading… Your gateway is taking longer than usual.";

    /// <summary>The failure screen's retry button.</summary>
    public const string TryAgain = "Try Again";

    /// <summary>The failure screen's copy button.</summary>
    public const string CopyDetails = "Copy Details";

    /// <summary>The footer of the offline screen.</summary>
    public const string OfflineFooter = "You can change this once your gateway is back.";

    /// <summary>The ?profile=&lt;name&gt; query for a gateway page. The default profile adds no query.</summary>
    public static List<KeyValuePair<string, string>> ProfileQuery(string profile)
    {
        List<KeyValuePair<string, string>> query = [];
        // Null, empty and "default" all leave the query empty, so default-profile pages are
        // requested with no profile at all.
        if (!string.IsNullOrEmpty(profile) && profile != "default")
        {
            query.Add(new KeyValuePair<string, string>("profile", profile));
        }
        return query;
    }

    /// <summary>Adds the profile field to an RPC call's parameters the same way. The default profile adds nothing.</summary>
    public static JsonObject ProfileParams(string profile)
    {
        JsonObject obj = [];
        // Same rule as ProfileQuery, so a page and an RPC call for one profile always agree.
        if (!string.IsNullOrEmpty(profile) && profile != "default")
        {
            obj["profile"] = profile;
        }
        return obj;
    }

    /// <summary>True when a failure means this gateway simply doesn’t have the route: <c>404</c> or <c>405</c>
    /// (<c>501</c> is a real error), or the RPC method doesn’t exist.</summary>
    public static bool IsMissingRoute(Exception e) => e is GatewayException g &&
        (g.Code == "http" ? g.Status is 404 or 405 :
            g.Code == "rpc" && g.RpcCode == -32601);

    /// <summary>Like <see cref="IsMissingRoute"/> but an HTTP failure only counts when the gateway's own answer reads
    /// as an unknown route, and a message already worded as not available counts too.</summary>
    public static bool IsNotAvailable(Exception e) =>
        (e is GatewayException g && g.Code == "http" && IsUnknownRoute(g)) ||
        (e is GatewayException r && r.Code == "rpc" && r.RpcCode == -32601) ||
        (e is PagesMessageException p && p.Message == OlderTaltedex);

    /// <summary>The sentence under the not-available title — it can say which page the Taltedex doesn’t have.</summary>
    public static string NotAvailableBody(string? page) =>
        string.IsNullOrEmpty(page) ? OlderTaltedex : $"This Taltedex doesn’t have {page}. Updating Taltedex may add it.";

    /// <summary>The page name a failure screen’s own title names — <c>Couldn’t Load the Sessions</c>,
    /// <c>Couldn’t Load Memory</c> — so a “not available” screen can say “This Taltedex doesn’t have the Sessions
    /// page”. Null for a title that doesn’t have that shape.</summary>
    public static string? PageName(string failureTitle)
    {
        // The "the " forms come before the shorter ones, so "Couldn’t Load the Sessions" gives
        // "Sessions", not "the Sessions". Curly and straight apostrophes are both accepted.
        foreach (string prefix in new[] { "Couldn’t Load the ", "Couldn’t Load ", "Couldn't Load the ", "Couldn't Load " })
        {
            if (failureTitle.StartsWith(prefix, StringComparison.Ordinal))
            {
                // A title that is only the prefix gives null rather than an empty page name.
                return failureTitle.Length > prefix.Length ? failureTitle[prefix.Length..] : null;
            }
        }
        return null;
    }

    /// <summary>The screen’s title for this failure — the not-available title instead of the usual one for a route
    /// the gateway doesn’t have.</summary>
    public static string FailureTitle(string title, string reason) => reason == OlderTaltedex ? NotAvailableTitle : title;

    /// <summary>A call that never got an answer — the one wording for it.</summary>
    public static string CantReach =>
        "Can’t reach the computer running Taltedex. Check that it’s on, and that Tailscale is on here too if you use it.";

    /// <summary>Maps any failure to the one plain sentence a person can act on.</summary>
    public static string Reason(Exception e) => e switch
    {
        PagesMessageException mine => mine.Message,
        OperationCanceledException => "Cancelled.",
        GatewayException { Code: "http" } h =>
            IsUnknownRoute(h) ? OlderTaltedex : Detail(h.Body) ?? CouldntDoThat,
        GatewayException { Code: "offline" or "timeout" } => CantReach,
        // A failed call is the gateway saying no — shown as it came.
        GatewayException { Code: "rpc" } r => PlainRpc(r.Message),
        GatewayException { Message.Length: > 0 } => e.Message,
        _ => CouldntDoThat,
    };

    /// <summary>The RPC reason shown as it arrives — blank only if the server sent a blank reason.</summary>
    private static string PlainRpc(string message)
    {
        // A message of only whitespace falls back to the generic sentence.
        string trimmed = message.Trim();
        return trimmed.Length == 0 ? CouldntDoThat : trimmed;
    }

    /// <summary>The short sentence inside a structured gateway error body (<c>{"error":"…"}</c> /
    /// <c>{"detail":"…"}</c>), or the body itself when it isn’t JSON and reads as one sentence.</summary>
    public static string? Detail(string? body)
    {
        // A body that yields no parsed JSON is treated as plain text below.
        JsonNode? parsed = body is null ? null : J.Parse(body);
        if (parsed is null)
        {
            string trimmed = body?.Trim() ?? "";
            // Plain text is used only at 1–300 characters and not starting with '<', so an HTML
            // error page is never shown as a sentence.
            return trimmed.Length is > 0 and <= 300 && !trimmed.StartsWith('<') ? trimmed : null;
        }
        JsonNode? detail = J.Get(parsed, "detail");
        if (detail is not null)
        {
            string? asString = J.AsString(detail);
            if (asString is { Length: > 0 })
            {
                return asString;
            }
            return J.Text(detail, "message");
        }
        return J.Text(parsed, "error");
    }

    /// <summary>True when a call to this route was the gateway saying it doesn’t have that thing (<c>404</c> or
    /// <c>405</c>, with no detail or only the generic "not found" / "method not allowed"). <c>501</c> is left out:
    /// it means there is such an endpoint but it can’t help.</summary>
    public static bool IsUnknownRoute(GatewayException h)
    {
        // Any other status, 501 included, is a real failure of an existing route.
        if (h.Status is not (404 or 405)) return false;
        string? saying = Detail(h.Body)?.Trim().ToLowerInvariant();
        // A 404 or 405 carrying its own sentence, such as "session not found", is a real error and
        // not a missing route. The generic wordings are matched after trimming and lower-casing.
        return saying is null or "not found" or "method not allowed";
    }

    /// <summary>True when the gateway answered with nothing in it — no value, an empty object or an empty array.
    /// A deliberate number or truth (<c>false</c>, <c>0</c>) is an answer, not emptiness.</summary>
    public static bool IsEmptyAnswer(JsonNode? value) => value switch
    {
        null => true,
        JsonObject obj => obj.Count == 0,
        JsonArray arr => arr.Count == 0,
        _ => false,
    };

    /// <summary>The sentence for an answer that couldn’t be used — "not available" when it was empty,
    /// "couldn’t be read" when there was something there that isn’t what was asked for.</summary>
    public static PagesMessageException Unreadable(JsonNode? answer)
        => new(IsEmptyAnswer(answer) ? OlderTaltedex : "The gateway’s answer couldn’t be read.");

    /// <summary>Strips anything that looks like a credential out of text the gateway sent back, before it’s shown on
    /// screen or put on the clipboard.</summary>
    public static string Scrubbed(string text)
    {
        // Key=value pairs go first, so "token=abc123&x=1" becomes "token=…&x=1". Bare bearer
        // tokens of 8 or more characters go next; shorter ones are left.
        string redacted = PairRx().Replace(text, "$1=…");
        return BearerRx().Replace(redacted, "Bearer …");
    }

    /// <summary>
    /// The value stops at whitespace, '&amp;' or ';', so the rest of a query string or cookie
    /// header is kept.
    /// </summary>
    [GeneratedRegex(@"(?i)\b(token|ticket|cookie|authorization|session_id|sessionid)\s*[=:]\s*(?:bearer\s+)?[^\s&;]+")]
    private static partial Regex PairRx();

    [GeneratedRegex(@"(?i)\bbearer\s+[A-Za-z0-9._~+/=-]{8,}")]
    private static partial Regex BearerRx();
}

/// <summary>One message for the UI to show as itself — wording that is already exactly what should be on screen.</summary>
public sealed class PagesMessageException(string message) : Exception(message);
