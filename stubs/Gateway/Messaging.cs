// Stand-in for the gateway server's messaging: each bot's Telegram platform (its keys and on-switch) and the
// guided Telegram setup. Telegram itself is not here: a pairing waits until the owner's first message to the
// new bot arrives, which TelegramOwnerWrites plays (tests, the command line); applying it turns Telegram on
// for the bot with the allowed user IDs.
using System.Text.Json.Nodes;

namespace Taltedex.Stubs.Gateway;

public sealed partial class GatewayStandIn
{
    /// <summary>Open pairings by id: the bot, its Telegram username, when it ends and who wrote to it.</summary>
    readonly Dictionary<string, (string Profile, string Username, DateTimeOffset Expires, string? Owner)> _pairings = [];
    /// <summary>Each bot's Telegram settings: its env values and whether it is on.</summary>
    readonly Dictionary<string, (JsonObject Env, bool Enabled)> _telegram = [];

    static readonly string[] TelegramKeys = ["TELEGRAM_BOT_TOKEN", "TELEGRAM_ALLOWED_USERS"];

    /// <summary>The owner opens <paramref name="deepLink"/> in Telegram and writes to the new bot as
    /// <paramref name="userId"/>; false when no open pairing has that link.</summary>
    public bool TelegramOwnerWrites(string deepLink, string userId)
    {
        lock (_gate)
            foreach (var (id, p) in _pairings)
                if (deepLink.EndsWith("?start=" + id) && p.Expires > DateTimeOffset.UtcNow)
                {
                    _pairings[id] = p with { Owner = userId };
                    return true;
                }
        return false;
    }

    (JsonObject Env, bool Enabled) TelegramOf(string profile) => _telegram.GetValueOrDefault(profile, ([], false));

    /// <summary>The bot a messaging request names (the default one when it names none); null for no such bot.</summary>
    string? MessagingBot(HttpRequest r)
    {
        lock (_gate) return FindProfile(r.Query["profile"])?.Name;
    }

    void MapMessaging(WebApplication app)
    {
        app.MapGet("/api/messaging/platforms", (HttpRequest r) =>
        {
            if (MessagingBot(r) is not { } profile) return Detail(404, "No such bot.");
            lock (_gate)
            {
                var (env, enabled) = TelegramOf(profile);
                return Json(new JsonObject
                {
                    ["platforms"] = new JsonArray(new JsonObject
                    {
                        ["id"] = "telegram", ["name"] = "Telegram", ["configured"] = env.ContainsKey(TelegramKeys[0]), ["enabled"] = enabled,
                        ["gateway_running"] = true, ["state"] = enabled ? "connected" : "off",
                        ["env_vars"] = new JsonArray([.. TelegramKeys.Select(k => new JsonObject
                        {
                            ["key"] = k, ["is_set"] = env.ContainsKey(k), ["is_password"] = k == TelegramKeys[0], ["required"] = k == TelegramKeys[0],
                            ["redacted_value"] = Str(env, k) is { } v ? (k == TelegramKeys[0] ? "…" + v[^Math.Min(4, v.Length)..] : v) : null,
                        })]),
                    }),
                });
            }
        });
        app.MapPut("/api/messaging/platforms/{platform}", async (string platform, HttpRequest r) =>
        {
            var body = await Body(r);
            if (platform != "telegram") return Detail(404, "Unknown platform: " + platform);
            if (MessagingBot(r) is not { } profile) return Detail(404, "No such bot.");
            lock (_gate)
            {
                var (env, enabled) = TelegramOf(profile);
                foreach (var (k, v) in body["env"] as JsonObject ?? []) env[k] = v?.DeepClone();
                foreach (var k in body["clear_env"] as JsonArray ?? []) env.Remove(k?.ToString() ?? "");
                _telegram[profile] = (env, Bool(body, "enabled") ?? enabled);
                return Json(new JsonObject { ["ok"] = true, ["hot_served"] = true });
            }
        });
        app.MapPost("/api/messaging/telegram/onboarding/start", async (HttpRequest r) =>
        {
            var body = await Body(r);
            if (MessagingBot(r) is not { } profile) return Detail(404, "No such bot.");
            var name = new string((Str(body, "bot_name") ?? profile).ToLowerInvariant().Select(c => char.IsAsciiLetterOrDigit(c) ? c : '_').ToArray()).Trim('_') + "_bot";
            var (id, expires) = (NewId(8), DateTimeOffset.UtcNow.AddMinutes(10));
            lock (_gate) _pairings[id] = (profile, name, expires, null);
            var link = $"https://t.me/{name}?start={id}";
            return Json(new JsonObject
            {
                ["pairing_id"] = id, ["deep_link"] = link, ["qr_payload"] = link, ["suggested_username"] = name, ["expires_at"] = expires.ToString("o"),
            });
        });
        app.MapGet("/api/messaging/telegram/onboarding/{id}", (string id) =>
        {
            lock (_gate)
            {
                if (!_pairings.TryGetValue(id, out var p)) return Detail(404, "No such pairing.");
                if (p.Expires <= DateTimeOffset.UtcNow) return Detail(410, "This pairing expired.");
                return Json(p.Owner is null ? new JsonObject { ["status"] = "waiting" }
                    : new JsonObject { ["status"] = "ready", ["bot_username"] = p.Username, ["owner_user_id"] = p.Owner });
            }
        });
        app.MapPost("/api/messaging/telegram/onboarding/{id}/apply", async (string id, HttpRequest r) =>
        {
            var body = await Body(r);
            lock (_gate)
            {
                if (!_pairings.TryGetValue(id, out var p)) return Detail(404, "No such pairing.");
                if (p.Owner is null) return Detail(409, "Nobody has written to the new bot yet.");
                var allowed = (body["allowed_user_ids"] as JsonArray ?? []).Select(n => n?.ToString()).OfType<string>().ToList();
                if (allowed.Count == 0) return Detail(400, "Name at least one Telegram user ID.");
                var (env, _) = TelegramOf(p.Profile);
                env[TelegramKeys[0]] = "stand-in:" + id;
                env[TelegramKeys[1]] = string.Join(",", allowed);
                _telegram[p.Profile] = (env, true);
                _pairings.Remove(id);
                return Json(new JsonObject { ["ok"] = true, ["bot_username"] = p.Username, ["needs_restart"] = false, ["restart_started"] = false });
            }
        });
        app.MapDelete("/api/messaging/telegram/onboarding/{id}", (string id) =>
        {
            lock (_gate) return _pairings.Remove(id) ? Json(new JsonObject { ["ok"] = true }) : Detail(404, "No such pairing.");
        });
    }
}
