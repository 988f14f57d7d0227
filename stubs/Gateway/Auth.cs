// Stand-in for the gateway server's sign-in: the password login with its session cookie, socket tickets,
// and the Quavavan native PKCE flow the gateway brokers. The Quavavan side is a plain stand-in too: the
// authorize step signs the configured Quavavan user straight in.
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;

namespace Taltedex.Stubs.Gateway;

public sealed partial class GatewayStandIn
{
    const string CookieName = "taltedex_session";
    readonly HashSet<string> _cookies = [];
    readonly Dictionary<string, DateTimeOffset> _tickets = [];
    readonly Dictionary<string, (string Challenge, string UserId)> _codes = [];
    readonly Dictionary<string, (string UserId, DateTimeOffset Expires)> _access = [];
    readonly Dictionary<string, string> _refresh = [];

    /// <summary>The Quavavan account the authorize step signs in.</summary>
    public string QuavavanUserId { get; set; } = "qv-owner";
    /// <summary>False: the Quavavan account is not this gateway's owner, and the exchange answers 403.</summary>
    public bool QuavavanOwner { get; set; } = true;
    /// <summary>True: the authorize step comes back cancelled.</summary>
    public bool QuavavanCancels { get; set; }
    public TimeSpan TokenLifetime { get; set; } = TimeSpan.FromHours(1);
    /// <summary>How many refresh exchanges were answered (keep-alive checks).</summary>
    public int Refreshes { get; private set; }

    /// <summary>Who the request is signed in as (cookie or bearer), or null.</summary>
    string? SignedInAs(HttpContext ctx)
    {
        lock (_gate)
        {
            if (ctx.Request.Cookies[CookieName] is { } cookie && _cookies.Contains(cookie)) return User;
            var auth = ctx.Request.Headers.Authorization.ToString();
            if (auth.StartsWith("Bearer ") && _access.TryGetValue(auth[7..], out var a) && a.Expires > DateTimeOffset.UtcNow)
                return "quavavan:" + a.UserId;
            return null;
        }
    }

    void MapAuth(WebApplication app)
    {
        app.MapGet("/api/status", () =>
        {
            var status = new JsonObject
            {
                ["auth_required"] = true, ["auth_providers"] = new JsonArray("basic", "quavavan"),
                ["auth_flows"] = new JsonArray("native_pkce"), ["version"] = Version,
            };
            // The status tiles' part (Insights.cs): the gateway runs, its live chats, each bot's Telegram when on.
            lock (_gate)
            {
                status["gateway_running"] = true;
                status["active_sessions"] = _runtimes.Values.Count(rt => rt.Running != null);
                var platforms = new JsonObject();
                if (_telegram.Values.Any(t => t.Enabled)) platforms["telegram"] = new JsonObject { ["state"] = "connected" };
                status["gateway_platforms"] = platforms;
            }
            if (ReleaseDate is { } date) status["release_date"] = date;
            return Json(status);
        });
        app.MapGet("/api/auth/providers", () => Json(new JsonObject
        {
            ["providers"] = new JsonArray(
                new JsonObject { ["name"] = "basic", ["supports_password"] = true },
                new JsonObject { ["name"] = "quavavan", ["supports_password"] = false }),
        }));
        app.MapPost("/auth/password-login", async (HttpContext ctx) =>
        {
            var body = await Body(ctx.Request);
            if (Str(body, "username")?.Trim() != User || Str(body, "password") != Password)
                return Detail(401, "invalid_credentials");
            var cookie = NewId(24);
            lock (_gate) _cookies.Add(cookie);
            ctx.Response.Cookies.Append(CookieName, cookie, new CookieOptions { HttpOnly = true, Path = "/", SameSite = SameSiteMode.Lax });
            return Json(new JsonObject { ["ok"] = true, ["user"] = User });
        });
        app.MapPost("/auth/logout", (HttpContext ctx) =>
        {
            if (ctx.Request.Cookies[CookieName] is { } cookie) lock (_gate) _cookies.Remove(cookie);
            ctx.Response.Cookies.Delete(CookieName);
            return Json(new JsonObject { ["ok"] = true });
        });
        app.MapGet("/api/auth/me", (HttpContext ctx) =>
        {
            var who = SignedInAs(ctx)!;
            return Json(new JsonObject { ["user"] = who, ["provider"] = who.StartsWith("quavavan:") ? "quavavan" : "basic" });
        });
        app.MapPost("/api/auth/ws-ticket", () =>
        {
            var ticket = NewId(16);
            lock (_gate) _tickets[ticket] = DateTimeOffset.UtcNow.AddSeconds(60);
            return Json(new JsonObject { ["ticket"] = ticket, ["expires_in"] = 60 });
        });

        // The browser leg: straight back to the app's loopback listener with a code for this challenge.
        app.MapGet("/auth/native/authorize", (HttpRequest r) =>
        {
            string? redirect = r.Query["redirect_uri"], challenge = r.Query["code_challenge"], state = r.Query["state"];
            if (r.Query["provider"] != "quavavan" || r.Query["code_challenge_method"] != "S256" || string.IsNullOrEmpty(challenge)
                || !Uri.TryCreate(redirect, UriKind.Absolute, out var back) || back.Scheme != "http" || !back.IsLoopback)
                return Detail(400, "invalid_request");
            var query = QuavavanCancels ? "error=cancelled" : "code=" + NewCode(challenge);
            return Results.Redirect($"{back.GetLeftPart(UriPartial.Path)}?{query}&state={Uri.EscapeDataString(state ?? "")}");
        });
        app.MapPost("/auth/native/token", async (HttpRequest r) =>
        {
            var body = await Body(r);
            (string Challenge, string UserId) grant;
            lock (_gate)
                if (Str(body, "code") is not { } code || !_codes.Remove(code, out grant))
                    return Json(new JsonObject { ["error"] = "invalid_grant" }, 400);
            var verifier = Str(body, "code_verifier") ?? "";
            var hashed = Convert.ToBase64String(SHA256.HashData(Encoding.ASCII.GetBytes(verifier)))
                .TrimEnd('=').Replace('+', '-').Replace('/', '_');
            if (hashed != grant.Challenge) return Json(new JsonObject { ["error"] = "invalid_grant" }, 400);
            if (!QuavavanOwner) return Json(new JsonObject { ["error"] = "not_authorized" }, 403);
            return Json(Tokens(grant.UserId));
        });
        app.MapPost("/auth/native/refresh", async (HttpRequest r) =>
        {
            var body = await Body(r);
            string? user = null;
            lock (_gate)
                if (Str(body, "refresh_token") is not { } token || !_refresh.Remove(token, out user))
                    return Json(new JsonObject { ["error"] = "invalid_grant" }, 401);
            Refreshes++;
            return Json(Tokens(user!));
        });
    }

    string NewCode(string challenge)
    {
        var code = NewId(16);
        lock (_gate) _codes[code] = (challenge, QuavavanUserId);
        return code;
    }

    JsonObject Tokens(string userId)
    {
        string access = NewId(24), refresh = NewId(24);
        var expires = DateTimeOffset.UtcNow + TokenLifetime;
        lock (_gate)
        {
            _access[access] = (userId, expires);
            _refresh[refresh] = userId;
        }
        return new JsonObject
        {
            ["access_token"] = access, ["refresh_token"] = refresh, ["user_id"] = userId,
            ["provider"] = "quavavan", ["expires_at"] = expires.ToUnixTimeSeconds(),
        };
    }

    /// <summary>The socket is let in by a fresh one-time ticket or by the session cookie.</summary>
    bool SocketAllowed(HttpContext ctx)
    {
        lock (_gate)
        {
            if (ctx.Request.Query["ticket"].ToString() is { Length: > 0 } t && _tickets.Remove(t, out var until))
                return until > DateTimeOffset.UtcNow;
            return ctx.Request.Cookies[CookieName] is { } c && _cookies.Contains(c);
        }
    }
}
