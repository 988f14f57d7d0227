// Stand-in for the gateway server's questions to the app: a prompt that names "approve", "clarify", "sudo",
// "secret" or "vault" (with "code" or "login": a one-time code or a login for the site it names) makes the
// bot ask that question (a request with a string id) before it replies, and the reply reports the answer the
// app sent. Open questions ride in resume and activate snapshots.
using System.Text.Json.Nodes;

namespace Taltedex.Stubs.Gateway;

public sealed partial class GatewayStandIn
{
    /// <summary>The question a prompt makes the bot ask, if any.</summary>
    static (string Method, JsonObject Params)? QuestionFor(string text, string session)
    {
        var t = text.ToLowerInvariant();
        JsonObject p = new() { ["session_id"] = session };
        if (t.Contains("approve"))
        {
            p["command"] = "echo " + text.Trim();
            p["description"] = "Run a shell command";
            p["request_id"] = "appr-" + NewId(4);
            p["choices"] = new JsonArray("once", "session", "always", "deny");
            return ("approval", p);
        }
        if (t.Contains("clarify"))
        {
            p["question"] = "Which one do you mean?";
            p["choices"] = new JsonArray("the first", "the second");
            p["questions"] = new JsonArray(new JsonObject
                { ["qid"] = "q1", ["question"] = "Which one do you mean?", ["choices"] = new JsonArray("the first", "the second") });
            return ("clarify", p);
        }
        if (t.Contains("sudo")) { p["prompt"] = "Password for sudo"; return ("sudo", p); }
        if (t.Contains("secret")) { p["prompt"] = "Value for API_KEY"; p["env_var"] = "API_KEY"; return ("secret", p); }
        if (t.Contains("vault"))
        {
            // The site is the first host name in the prompt.
            if (System.Text.RegularExpressions.Regex.Match(text, @"\b[a-z0-9-]+(\.[a-z0-9-]+)+\b", System.Text.RegularExpressions.RegexOptions.IgnoreCase) is { Success: true } host)
                p["site"] = host.Value.ToLowerInvariant();
            if (t.Contains("code")) return ("vault.code", p);
            if (t.Contains("login")) { p["origin"] = "https://" + Str(p, "site"); return ("vault.save_login", p); }
            p["display_name"] = "Stand-in Vault";
            return ("vault.unlock_prompt", p);
        }
        return null;
    }

    /// <summary>What the reply says about the app's answer frame.</summary>
    static string AnswerLine(string method, JsonObject answer)
    {
        if (answer["error"] is JsonObject error) return $"The {method} question was refused: {Str(error, "message")}.";
        var result = answer["result"];
        if (method == "approval")
            return Str(result, "choice") is { } choice && choice != "deny" ? $"Approved ({choice}); the command ran." : "Denied; the command did not run.";
        if (method == "clarify")
        {
            var said = Leaves(result).ToList();
            return said.Count > 0 ? "You chose: " + string.Join(", ", said) + "." : "You skipped the question.";
        }
        return Str(result, "value") is { } value ? $"Got the {method} ({value.Length} characters)." : $"No {method} was given.";
    }

    static IEnumerable<string> Leaves(JsonNode? n) => n switch
    {
        JsonObject o => o.SelectMany(kv => Leaves(kv.Value)),
        JsonArray a => a.SelectMany(Leaves),
        JsonValue v when v.TryGetValue<string>(out var s) && s.Length > 0 => [s],
        _ => [],
    };

    /// <summary>Asks the app (every open socket, and every later snapshot) and waits for its answer.</summary>
    async Task<JsonObject> AskAsync(Runtime rt, string method, JsonObject p, CancellationToken ct)
    {
        var id = "gw-" + Interlocked.Increment(ref _askSeq);
        var waiter = new TaskCompletionSource<JsonObject>(TaskCreationOptions.RunContinuationsAsynchronously);
        var frame = new JsonObject { ["jsonrpc"] = "2.0", ["id"] = id, ["method"] = method, ["params"] = p };
        lock (_gate)
        {
            _asked[id] = waiter;
            rt.Open.Add(frame);
            foreach (var c in _conns.Keys) c.Post(frame);
        }
        try
        {
            using (ct.Register(() => waiter.TrySetCanceled()))
                return await waiter.Task;
        }
        finally
        {
            lock (_gate) rt.Open.Remove(frame);
            // Every other window showing the question drops it: answered here, or no longer asked.
            Emit(rt, "request.cancel", new JsonObject { ["id"] = id, ["reason"] = _asked.TryRemove(id, out _) ? "interrupted" : "answered" });
        }
    }
}
