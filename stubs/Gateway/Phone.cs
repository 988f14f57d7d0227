// Stand-in for the third-party telephony API the phone calls use (its v2 REST routes, served here under /v2 on
// the same loopback host; tests point the client's base address at it). No call reaches a phone: a dialed call
// is answered at once by its AI assistant, whose conversation opens with the call's goal and answers each
// owner instruction; a hang-up ends it, and its summary is written from what was said.
using System.Globalization;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace Taltedex.Stubs.Gateway;

public sealed partial class GatewayStandIn
{
    /// <summary>
    /// Serves the telephony routes under /v2, each first checked against the bearer key, and keeps
    /// assistants, calls and idempotency keys in dictionaries guarded by _gate. A dial checks the
    /// destination, the from number with its connection and the assistant. It then records the call
    /// with its initiated, answered and human-detected events and the assistant's opening line. A
    /// repeated Idempotency-Key returns the earlier call instead. Later routes find a call by its
    /// id, leg or conversation id, and refuse actions and messages once it has ended.
    /// </summary>
    const string PhoneBase = "/v2";
    readonly Dictionary<string, JsonObject> _assistants = [];
    readonly Dictionary<string, PhoneCall> _calls = [];
    readonly Dictionary<string, string> _dialKeys = [];

    /// <summary>The API key the telephony stand-in accepts as its bearer token.</summary>
    public string PhoneKey { get; set; } = "KEY" + NewId(12);
    /// <summary>The account's numbers and the voice connection each is on.</summary>
    public List<(string Number, string ConnectionId)> PhoneNumbers { get; } = [("+15550100100", "conn-voice-1")];
    /// <summary>The address the telephony client is pointed at in tests and runs.</summary>
    public Uri PhoneAddress => new(BaseAddress, "v2");

    sealed class PhoneCall(string id, string to, string goal)
    {
        public readonly string Id = id, Leg = "leg-" + NewId(6), Conversation = "conv-" + NewId(6), To = to, Goal = goal;
        public readonly DateTimeOffset Started = DateTimeOffset.UtcNow;
        public DateTimeOffset? Ended;
        public bool Muted, Held;
        public readonly List<JsonObject> Messages = [], Events = [];
    }

    static string Iso(DateTimeOffset t) => t.ToString("yyyy-MM-ddTHH:mm:ss.fffZ", CultureInfo.InvariantCulture);

    static IResult PhoneError(int status, string detail) =>
        Json(new JsonObject { ["errors"] = new JsonArray(new JsonObject { ["title"] = "Request failed", ["detail"] = detail }) }, status);

    static JsonObject Data(JsonNode? d) => new() { ["data"] = d };

    void CallEvent(PhoneCall c, string name, JsonObject? meta = null) =>
        c.Events.Add(new JsonObject { ["name"] = name, ["event_timestamp"] = Iso(DateTimeOffset.UtcNow), ["metadata"] = meta ?? [] });

    void Say(PhoneCall c, string role, string text) =>
        c.Messages.Add(new JsonObject { ["id"] = "msg-" + NewId(4), ["role"] = role, ["text"] = text, ["created_at"] = Iso(DateTimeOffset.UtcNow) });

    void MapPhone(WebApplication app)
    {
        // Every route needs the account's key.
        app.UseWhen(ctx => ctx.Request.Path.StartsWithSegments(PhoneBase), branch => branch.Use(async (ctx, next) =>
        {
            if (ctx.Request.Headers.Authorization.ToString() != "Bearer " + PhoneKey)
                await PhoneError(401, "The API key is not valid.").ExecuteAsync(ctx);
            else await next(ctx);
        }));
        var v2 = app.MapGroup(PhoneBase);
        v2.MapGet("/phone_numbers", () => Json(Data(new JsonArray([.. PhoneNumbers.Select(n => new JsonObject
            { ["phone_number"] = n.Number, ["connection_id"] = n.ConnectionId, ["connection_name"] = "Voice API", ["status"] = "active" })]))));
        v2.MapGet("/balance", () =>
        {
            // The balance is not an account figure: it starts at 10 and drops 0.05 for every call
            // ever dialed, ended or not, so three calls give 9.85.
            lock (_gate) return Json(Data(new JsonObject { ["balance"] = 10 - 0.05 * _calls.Count, ["currency"] = "USD" }));
        });
        v2.MapGet("/ai/assistants", () => { lock (_gate) return Json(Data(new JsonArray([.. _assistants.Values.Select(a => a.DeepClone())]))); });
        v2.MapPost("/ai/assistants", async (HttpRequest r) =>
        {
            var a = await Body(r);
            if (Str(a, "name") is not { Length: > 0 }) return PhoneError(422, "An assistant needs a name.");
            a["id"] = "assistant-" + NewId(6);
            lock (_gate) _assistants[Str(a, "id")!] = a;
            return Json(Data(a.DeepClone()));
        });
        v2.MapGet("/ai/assistants/{id}", (string id) =>
        {
            lock (_gate) return _assistants.TryGetValue(id, out var a) ? Json(Data(a.DeepClone())) : PhoneError(404, "No assistant " + id + ".");
        });
        v2.MapPost("/ai/assistants/{id}", async (string id, HttpRequest r) =>
        {
            var change = await Body(r);
            lock (_gate)
            {
                if (!_assistants.TryGetValue(id, out var a)) return PhoneError(404, "No assistant " + id + ".");
                foreach (var (key, value) in change) a[key] = value?.DeepClone();
                return Json(Data(a.DeepClone()));
            }
        });
        v2.MapPost("/calls", async (HttpRequest r) =>
        {
            var body = await Body(r);
            var idempotency = r.Headers["Idempotency-Key"].ToString();
            lock (_gate)
            {
                if (idempotency.Length > 0 && _dialKeys.TryGetValue(idempotency, out var earlier)) return Json(Data(Dialed(_calls[earlier])));
                var to = Str(body, "to") ?? "";
                if (!Regex.IsMatch(to, @"^\+[1-9]\d{7,14}$")) return PhoneError(422, "The destination number is not valid.");
                if (!PhoneNumbers.Any(n => n.Number == Str(body, "from") && n.ConnectionId == Str(body, "connection_id")))
                    return PhoneError(422, "The from number is not on that connection.");
                if (!_assistants.ContainsKey(Str(body["ai_assistant"], "id") ?? "")) return PhoneError(422, "The assistant does not exist.");
                var instructions = Str(body["ai_assistant"], "instructions") ?? "";
                // The goal is whatever follows the first "Goal: " up to the end of that line, so
                // "Goal: book a table" gives "book a table"; with no such text it is empty.
                var goal = Regex.Match(instructions, @"Goal: (.*)").Groups[1].Value.Trim();
                var call = new PhoneCall("ctl-" + NewId(8), to, goal);
                _calls[call.Id] = call;
                if (idempotency.Length > 0) _dialKeys[idempotency] = call.Id;
                CallEvent(call, "call.initiated");
                CallEvent(call, "call.answered");
                CallEvent(call, "call.machine.detection.ended", new JsonObject { ["result"] = "human" });
                Say(call, "assistant", $"Hello, I'm calling about this: {goal}");
                return Json(Data(Dialed(call)));
            }
        });
        v2.MapGet("/calls/{id}", (string id) =>
        {
            lock (_gate)
            {
                if (!_calls.TryGetValue(id, out var c)) return PhoneError(404, "No call " + id + ".");
                return Json(Data(new JsonObject
                {
                    ["call_control_id"] = c.Id, ["is_alive"] = c.Ended is null, ["state"] = c.Ended is null ? "active" : "hangup",
                    ["hangup_cause"] = c.Ended is null ? null : "normal_clearing", ["answered_at"] = Iso(c.Started),
                    ["ended_at"] = c.Ended is { } e ? Iso(e) : null,
                }));
            }
        });
        v2.MapPost("/calls/{id}/actions/{action}", (string id, string action) =>
        {
            lock (_gate)
            {
                if (!_calls.TryGetValue(id, out var c)) return PhoneError(404, "No call " + id + ".");
                if (c.Ended != null) return PhoneError(422, "Call has already ended.");
                switch (action)
                {
                    case "hangup":
                        c.Ended = DateTimeOffset.UtcNow;
                        CallEvent(c, "call.hangup", new JsonObject { ["hangup_cause"] = "normal_clearing" });
                        break;
                    case "mute" or "unmute": c.Muted = action == "mute"; break;
                    case "hold" or "unhold": c.Held = action == "hold"; break;
                    default: return PhoneError(404, "No action " + action + ".");
                }
                return Json(Data(new JsonObject { ["result"] = "ok" }));
            }
        });
        v2.MapGet("/call_events", (HttpRequest r) =>
        {
            lock (_gate)
                return Json(Data(new JsonArray([.. _calls.Values.Where(c => c.Leg == r.Query["filter[leg_id]"]).SelectMany(c => c.Events).Select(e => e.DeepClone())])));
        });
        v2.MapGet("/ai/conversations", (HttpRequest r) =>
        {
            lock (_gate)
                return Json(Data(new JsonArray([.. _calls.Values.Where(c => c.Id == r.Query["filter[metadata.telnyx_call_control_id]"])
                    .Select(c => new JsonObject { ["id"] = c.Conversation })])));
        });
        v2.MapGet("/ai/conversations/{id}/messages", (string id) =>
        {
            lock (_gate)
                return Conversation(id) is { } c ? Json(Data(new JsonArray([.. c.Messages.Select(m => m.DeepClone())]))) : PhoneError(404, "No conversation " + id + ".");
        });
        v2.MapPost("/ai/conversations/{id}/message", async (string id, HttpRequest r) =>
        {
            var m = await Body(r);
            lock (_gate)
            {
                if (Conversation(id) is not { } c) return PhoneError(404, "No conversation " + id + ".");
                if (c.Ended != null) return PhoneError(422, "The call has ended.");
                var text = Str(m, "content") ?? "";
                c.Messages.Add(new JsonObject { ["id"] = "msg-" + NewId(4), ["role"] = Str(m, "role") ?? "user", ["content"] = text,
                    ["tool_call_id"] = Str(m, "tool_call_id"), ["created_at"] = Iso(DateTimeOffset.UtcNow) });
                if (text.StartsWith("Owner instruction: ")) Say(c, "assistant", "Understood, I'll " + text["Owner instruction: ".Length..]);
                return Json(Data(new JsonObject { ["result"] = "ok" }));
            }
        });
        v2.MapGet("/ai/conversations/{id}/conversations-insights", (string id) =>
        {
            lock (_gate)
            {
                if (Conversation(id) is not { } c) return PhoneError(404, "No conversation " + id + ".");
                // A summary exists only after hangup; while the call is live the list is empty. A
                // 42-second call with three messages gives one result ending "for 42 s; lines
                // spoken: 3."
                var summary = c.Ended is { } end
                    ? new JsonArray(new JsonObject { ["result"] = $"Called {c.To} about \"{c.Goal}\" for {(end - c.Started).TotalSeconds:0} s; lines spoken: {c.Messages.Count}.", ["created_at"] = Iso(end) })
                    : [];
                return Json(Data(summary));
            }
        });
    }

    PhoneCall? Conversation(string id) => _calls.Values.FirstOrDefault(c => c.Conversation == id);

    static JsonObject Dialed(PhoneCall c) => new() { ["call_control_id"] = c.Id, ["call_leg_id"] = c.Leg, ["call_session_id"] = "session-" + c.Leg };
}
