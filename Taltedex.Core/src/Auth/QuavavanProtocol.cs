/*
 * Builds the parts of the gateway's native PKCE sign-in and reads its replies. NewPkce makes a
 * random verifier, its S256 challenge and a random state, and AuthorizeUrl places the challenge,
 * the state and the loopback redirect into the gateway's authorize URL. SameState compares a
 * returned state with the generated one. Offered reads the gateway status JSON to decide whether
 * this flow can be used at all. ParseTokens and ExchangeError turn an exchange answer into either
 * tokens or a coded, user-facing GatewayException.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;
using Taltedex.Core.Net;

namespace Taltedex.Core.Auth;

/// <summary>
/// Quavavan native sign-in (PKCE) against the gateway, used when the gateway advertises
/// the native_pkce flow.
/// </summary>
public static class QuavavanProtocol
{
    // ------------------------------------------------------------------- PKCE

    public sealed record Pkce(string Verifier, string Challenge, string State);

    public static Pkce NewPkce()
    {
        // 64 random bytes encode to 86 base64url characters, inside the 43–128 length RFC 7636
        // allows for a verifier.
        var verifier = Base64Url(RandomNumberGenerator.GetBytes(64));
        // The S256 challenge is the SHA-256 of the verifier's ASCII text: 32 bytes that encode to
        // 43 characters.
        var challenge = Base64Url(SHA256.HashData(Encoding.ASCII.GetBytes(verifier)));
        var state = Base64Url(RandomNumberGenerator.GetBytes(32));
        return new Pkce(verifier, challenge, state);
    }

    /// <summary>RFC 7636 base64url: no padding, - and _ for +, /. </summary>
    public static string Base64Url(byte[] bytes) =>
        Convert.ToBase64String(bytes).TrimEnd('=').Replace('+', '-').Replace('/', '_');

    /// <summary>Exact state equality, compared in constant time.</summary>
    public static bool SameState(string? a, string b) =>
        a is not null && CryptographicOperations.FixedTimeEquals(
            Encoding.UTF8.GetBytes(a), Encoding.UTF8.GetBytes(b));

    // -------------------------------------------------------------- authorize

    /// <summary>/auth/native/authorize?provider=quavavan&amp;code_challenge=&amp;code_challenge_method=S256&amp;redirect_uri=&amp;state=</summary>
    public static Uri AuthorizeUrl(GatewayAddress gw, Pkce p, Uri redirect) =>
        gw.Endpoint("/auth/native/authorize",
            KeyValuePair.Create("provider", "quavavan"),
            KeyValuePair.Create("code_challenge", p.Challenge),
            KeyValuePair.Create("code_challenge_method", "S256"),
            KeyValuePair.Create("redirect_uri", redirect.ToString()),
            KeyValuePair.Create("state", p.State));

    /// <summary>Is the native_pkce flow offered? </summary>
    public static bool Offered(JsonNode? status) =>
        J.Arr(status, "auth_providers") is { } p &&
        p.Any(s => J.AsString(s) == "quavavan") &&
        J.Arr(status, "auth_flows") is { } f &&
        f.Any(s => J.AsString(s) == "native_pkce");

    // ------------------------------------------------------------- exchange

    /// <summary>
    /// Tokens from a native exchange answer; null unless it is a 200 with access_token,
    /// refresh_token, user_id and provider "quavavan".
    /// </summary>
    internal static QuavavanTokens? ParseTokens(HttpAnswer a, DateTimeOffset now)
    {
        var j = a.Json;
        // A non-200 status or a body without JSON both mean no tokens. ExchangeError turns such an
        // answer into an error instead.
        if (a.Status != 200 || j is null) return null;
        var access = J.Text(j, "access_token");
        var refresh = J.Text(j, "refresh_token");
        var user = J.Text(j, "user_id");
        if (access is null || refresh is null || user is null || J.Str(j, "provider") != "quavavan")
            return null;
        // A missing expires_at becomes 0, which NeedsRenewal and RenewsAlongside treat as never
        // due. ObtainedAt is the current time in fractional Unix seconds, so 1,500 ms gives 1.5.
        return new QuavavanTokens(access, refresh, J.Num(j, "expires_at") ?? 0, user,
            now.ToUnixTimeMilliseconds() / 1000d);
    }

    internal static GatewayException ExchangeError(HttpAnswer a)
    {
        // The error field only matters for 403. There, "not_authorized" or no error at all means
        // the account is not allowed, and any other value is a plain refusal. 400 and 401 mean a
        // failed sign-in and 429 a rate limit. Every other status, even 200, is reported as
        // unavailable, and the status is kept.
        var err = J.Text(a.Json, "error");
        return a.Status switch
        {
            400 or 401 => new("quavavan-failed", "Quavavan sign-in didn't finish. Try again.", a.Status),
            403 => err switch
            {
                "not_authorized" or null => new("not-owner", "This Quavavan account isn't allowed on this gateway.", 403),
                _ => new("quavavan-failed", "Quavavan sign-in was refused.", 403),
            },
            429 => new("rate-limited", "Too many tries. Wait a minute, then try again.", 429),
            _ => new("quavavan-unavailable", "Quavavan sign-in isn't available right now.", a.Status),
        };
    }
}
