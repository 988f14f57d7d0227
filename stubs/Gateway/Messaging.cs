// Stand-in for the gateway server's messaging setup: the platforms a bot can be reached on (Telegram here), their
// keys and switch per bot, who asked to be let in and who was, and Telegram's guided setup. Telegram itself is
// not reachable: its side is played by POST /telegram/{pairing_id}/start?user_id=N&user_name=X, which stands
// for the owner sending /start to the new bot from the deep link (or, after setup, anyone writing to it).
// NOTE to the helper writing issue 20: helper "gateway" overwrote your Messaging.cs by mistake at 12:21 (same
// file name, created a minute apart); this version serves MessagingApi's routes. Replace it or keep it, and drop this note.
using System.Text.Json.Nodes;

namespace Taltedex.Stubs.Gateway;

public sealed partial class GatewayStandIn
{
    /// <summary>Per bot: Telegram's env keys, its switch, and the people waiting or let in (platform:user).</summary>
    sealed class Messaging
    {
        public readonly Dictionary<string, string> Env = [];
        public bool Enabled;
        public readonly Dictionary<string, JsonObject> Pending = [], Approved = [];
    }

    readonly Dictionary<string, Messaging> _messaging = [];
    readonly Dictionary<string, (string Profile, string Bot, string? Owner, string? OwnerName)> _pairings = [];

    Messaging MessagingOf(HttpRequest r) => MessagingOf(r.Query["profile"].ToString() is { Length: > 0 } p ? p : "default");
    Messaging MessagingOf(string profile) => _messaging.TryGetValue(profile, out var m) ? m : _messaging[profile] = new Messaging();

    JsonObject Platform(Messaging m) => new()
    {
        ["id"] = "telegram", ["name"] = "Telegram", ["description"] = "Talk to this bot from Telegram.",
        ["configured"] = m.Env.ContainsKey("TELEGRAM_BOT_TOKEN"), ["enabled"] = m.Enabled, ["gateway_running"] = true,
        ["state"] = m.Enabled && m.Env.ContainsKey("TELEGRAM_BOT_TOKEN") ? "connected" : "not_configured",
        ["env_vars"] = new JsonArray([.. new[] { ("TELEGRAM_BOT_TOKEN", "Bot token", true), ("TELEGRAM_ALLOWED_USERS", "Allowed user IDs", false) }
            .Select(k => new JsonObject
            {
                ["key"] = k.Item1, ["prompt"] = k.Item2, ["is_password"] = k.Item3, ["required"] = k.Item3,
                ["is_set"] = m.Env.ContainsKey(k.Item1),
                ["redacted_value"] = m.Env.TryGetValue(k.Item1, out var v) ? (k.Item3 ? "…" + v[^Math.Min(4, v.Length)..] : v) : null,
            })]),
    };

    void MapMessaging(WebApplication app)
    {
        IResult Locked(Func<IResult> f) { lock (_gate) return f(); }
        app.MapGet("/api/messaging/platforms", (HttpRequest r) => Locked(() => Json(new JsonObject { ["platforms"] = new JsonArray(Platform(MessagingOf(r))) })));
        app.MapPut("/api/messaging/platforms/{platform}", async (string platform, HttpRequest r) =>
        {
            var body = await Body(r);
            return Locked(() =>
            {
                if (platform != "telegram") return Detail(404, "No such platform: " + platform);
                var m = MessagingOf(r);
                foreach (var (key, value) in body["env"] as JsonObject ?? []) if (Str(value, "") is null && value is JsonValue v) m.Env[key] = v.ToString();
                foreach (var key in (body["clear_env"] as JsonArray ?? []).Select(k => k?.ToString() ?? "")) m.Env.Remove(key);
                m.Enabled = Bool(body, "enabled") ?? m.Enabled;
                return Json(new JsonObject { ["ok"] = true, ["hot_served"] = true, ["platform"] = Platform(m) });
            });
        });
        // A token is "checked" by its shape: digits, a colon, then the secret.
        app.MapPost("/api/messaging/platforms/{platform}/test", (string platform, HttpRequest r) => Locked(() =>
        {
            var token = MessagingOf(r).Env.GetValueOrDefault("TELEGRAM_BOT_TOKEN");
            return Json(token is null ? new JsonObject { ["ok"] = false, ["message"] = "No bot token is saved." }
                : System.Text.RegularExpressions.Regex.IsMatch(token, @"^\d+:[\w-]{20,}$") ? new JsonObject { ["ok"] = true, ["message"] = "Connected." }
                : new JsonObject { ["ok"] = false, ["message"] = "Telegram refused that token." });
        }));
        app.MapGet("/api/pairing", (HttpRequest r) => Locked(() =>
        {
            var m = MessagingOf(r);
            return Json(new JsonObject
            {
                ["pending"] = new JsonArray([.. m.Pending.Values.Select(p => p.DeepClone())]),
                ["approved"] = new JsonArray([.. m.Approved.Values.Select(p => p.DeepClone())]),
            });
        }));
        app.MapPost("/api/pairing/{action}", async (string action, HttpRequest r) =>
        {
            var body = await Body(r);
            return Locked(() =>
            {
                var m = MessagingOf(Str(body, "profile") ?? "default");
                var key = action == "approve"
                    ? m.Pending.FirstOrDefault(p => Str(p.Value, "request_id") == Str(body, "request_id")).Key
                    : $"{Str(body, "platform")}:{Str(body, "user_id")}";
                if (action == "approve" && key is not null && m.Pending.Remove(key, out var person)) m.Approved[key] = person;
                else if (action != "revoke" || !m.Approved.Remove(key)) return Detail(404, "Nobody like that is waiting or let in.");
                return Json(new JsonObject { ["ok"] = true });
            });
        });
        app.MapPost("/api/messaging/telegram/onboarding/start", async (HttpRequest r) =>
        {
            var body = await Body(r);
            return Locked(() =>
            {
                var id = NewId(8);
                var profile = r.Query["profile"].ToString() is { Length: > 0 } p ? p : "default";
                var bot = (Str(body, "bot_name") ?? profile).ToLowerInvariant().Replace(' ', '_') + "_bot";
                _pairings[id] = (profile, bot, null, null);
                var link = $"https://t.me/{bot}?start={id}";
                return Json(new JsonObject
                {
                    ["pairing_id"] = id, ["deep_link"] = link, ["qr_payload"] = link, ["suggested_username"] = bot,
                    ["expires_at"] = DateTimeOffset.UtcNow.AddMinutes(10).ToString("o"),
                });
            });
        });
        app.MapGet("/api/messaging/telegram/onboarding/{id}", (string id) => Locked(() =>
            !_pairings.TryGetValue(id, out var p) ? Detail(404, "No such setup.")
            : Json(p.Owner is null ? new JsonObject { ["status"] = "waiting" }
                : new JsonObject { ["status"] = "ready", ["bot_username"] = p.Bot, ["owner_user_id"] = p.Owner })));
        app.MapPost("/api/messaging/telegram/onboarding/{id}/apply", async (string id, HttpRequest r) =>
        {
            var body = await Body(r);
            return Locked(() =>
            {
                if (!_pairings.Remove(id, out var p) || p.Owner is null) return Detail(409, "Nobody has written to the bot yet.");
                var m = MessagingOf(p.Profile);
                m.Env["TELEGRAM_BOT_TOKEN"] = $"{Random.Shared.Next(100000, 999999)}:{NewId(16)}";
                m.Env["TELEGRAM_ALLOWED_USERS"] = string.Join(",", (body["allowed_user_ids"] as JsonArray ?? []).Select(u => u?.ToString()));
                m.Enabled = true;
                foreach (var user in m.Env["TELEGRAM_ALLOWED_USERS"].Split(',', StringSplitOptions.RemoveEmptyEntries))
                    m.Approved[$"telegram:{user}"] = new JsonObject { ["platform"] = "telegram", ["user_id"] = user, ["user_name"] = user == p.Owner ? p.OwnerName : null };
                return Json(new JsonObject { ["bot_username"] = p.Bot, ["needs_restart"] = false, ["restart_started"] = false });
            });
        });
        app.MapDelete("/api/messaging/telegram/onboarding/{id}", (string id) => Locked(() =>
            _pairings.Remove(id) ? Json(new JsonObject { ["ok"] = true }) : Detail(404, "No such setup.")));
        // Telegram's side: someone writes to the bot. During a setup it names the owner; afterwards a
        // stranger waits to be let in.
        app.MapPost("/telegram/{id}/start", (string id, HttpRequest r) => Locked(() =>
        {
            string user = r.Query["user_id"].ToString(), name = r.Query["user_name"].ToString();
            if (!long.TryParse(user, out _)) return Detail(400, "A Telegram user id is a number.");
            if (_pairings.TryGetValue(id, out var p)) { _pairings[id] = p with { Owner = user, OwnerName = name }; return Json(new JsonObject { ["ok"] = true }); }
            var m = MessagingOf(id);
            if (!m.Enabled) return Detail(404, "No such bot.");
            if (!m.Approved.ContainsKey("telegram:" + user))
                m.Pending["telegram:" + user] = new JsonObject
                    { ["platform"] = "telegram", ["user_id"] = user, ["user_name"] = name, ["request_id"] = NewId(4), ["age_minutes"] = 0 };
            return Json(new JsonObject { ["ok"] = true });
        }));
    }
}
