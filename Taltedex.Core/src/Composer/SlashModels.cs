using System.Collections.Concurrent;
using System.Text.Json.Nodes;
using Taltedex.Core.Model;
using Taltedex.Core.Net;

namespace Taltedex.Core.Composer;

/// <summary>The response to a local command you ran: <c>/status</c>, <c>/tools</c>, <c>/compress</c>,
/// <c>/usage</c>. The command you typed stays your command; its output is what the gateway answered with, shown as a system
/// note distinct from the agent's reply.</summary>
public sealed record SlashOutputPart(string Command, string Output) : ChatPart;

/// <summary>The result of a side chat: entered with <c>/btw</c>, which asks a question without interrupting the one in
/// progress (kind <c>btw</c>), or with <c>/bg</c>, which runs a message as its own separate background task (kind <c>bg</c>).
/// <c>Title</c> is the question or message that started it; <c>Result</c> is what came back, shown distinct from your
/// conversation.</summary>
public sealed record SideResultPart(string Kind, string Title, string Result) : ChatPart;

/// <summary>The app-side actions slash commands need that aren't gateway RPCs. Prefill the composer, open a settings
/// surface, surface notices, rename the chat. The surface wires the ones its flavor can do and leaves the rest null,
/// which just means those commands aren't available.</summary>
public sealed class SlashHooks
{
    /// <summary>Put text in the composer instead of running a command (<c>/agents</c> and <c>/prefill</c>).</summary>
    public System.Action<string>? Prefill { get; set; }

    /// <summary>Open the app's settings (<c>/model</c>, <c>/profile</c>, <c>/reasoning</c>, <c>/personality</c>,
    /// <c>/theme</c>). The argument is an optional focus: a model name, or <c>show</c>, <c>global</c>, or <c>session</c>.</summary>
    public System.Action<string>? OpenModels { get; set; }

    /// <summary>Open the slash command menu (<c>/help</c> and bare <c>/</c>).</summary>
    public System.Action? OpenCommands { get; set; }

    /// <summary>Surface a notice: a title and a message.</summary>
    public System.Action<string, string>? Alert { get; set; }

    /// <summary>An auto-applied title for the surface to show.</summary>
    public System.Action<string>? TitleApplied { get; set; }

    /// <summary>Cut a new chat beside this one under a title, when the surface can.</summary>
    public System.Func<string, bool>? NewChat { get; set; }
}

/// <summary>A model write on a session, for /model and the app's own picker both.</summary>
public static class ModelMutation
{
    /// <summary>The refusal that says the write must go through session mutation.</summary>
    public const string Refusal = "use_session_mutation_model";

    /// <summary>
    /// Confirmation tokens are process-wide and shared by every chat, keyed by the joined account,
    /// session, provider and model. A token is kept until a send that carried it succeeds or fails.
    /// </summary>
    private static readonly ConcurrentDictionary<string, string> Tokens = new();

    /// <summary>Whether a thrown RPC error is that refusal, by its message or by its <c>reason</c>.</summary>
    public static bool IsRefusal(GatewayException e) =>
        e.Message == Refusal || J.Str(J.Parse(e.Body ?? ""), "reason") == Refusal;

    /// <summary>A fence refusal means the turn moved under you, so fetching again and trying once is the right answer.</summary>
    private static bool IsFenceRefusal(GatewayException e)
    {
        // When the body has no reason, the message is used instead, so either source can signal a
        // fence refusal.
        var reason = J.Str(J.Parse(e.Body ?? ""), "reason") ?? e.Message;
        return reason is "revision_conflict" or "stale_generation";
    }

    /// <summary>Fetch the snapshot this session's revision and generation come from, then send the mutation with those
    /// fences. Confirmation tokens are remembered by account, session, provider and model. A fence refusal on the first
    /// attempt takes the fences from the refusal and tries once more; any other refusal is rethrown.</summary>
    internal static async Task<JsonNode?> SendAsync(ChatComposer chat, string session, string model, string provider, bool confirmed, TimeSpan timeout)
    {
        // The unit separator keeps ("a","bc") and ("ab","c") as different keys, as long as no part
        // contains that character.
        var key = string.Join('\x1f', chat.Client.AccountId, session, provider, model);
        var payload = new JsonObject { ["model"] = model };
        if (provider.Length > 0) payload["provider"] = provider;
        // A confirmation is THIS model's.
        if (confirmed && Tokens.TryGetValue(key, out var token)) payload["confirm"] = token;
        JsonNode? snapshot;
        try { snapshot = await chat.Client.Session.GetJsonAsync("/api/sessions/"
                + Uri.EscapeDataString(session) + "/mutation-snapshot",
            [new("profile", chat.Session.Profile)]); }
        catch (GatewayException ex) when (ex.Status is 404 or 405) { snapshot = new JsonObject(); }
        // A 404 or 405 leaves an empty snapshot, which falls into this error along with a missing
        // revision, a missing generation, or exists not being true.
        if (J.Bool(snapshot, "exists") != true || J.Int(snapshot, "runtime_revision") is not long revision
                || J.Int(snapshot, "runtime_generation") is not long generation)
            throw new GatewayException("rpc", "This chat isn’t ready for a model change yet. Try again in a moment.", 0);
        // A fresh lowercase id for each attempt.
        var requestId = Guid.NewGuid().ToString().ToLowerInvariant();
        // There are at most two sends. A fence refusal on the second send goes to the general
        // catch, which drops any token and rethrows.
        for (var attempt = 0; attempt < 2; attempt++)
        {
            var parameters = new JsonObject
            {
                ["session_id"] = session,
                ["request_id"] = requestId,
                ["expected_revision"] = revision,
                ["expected_generation"] = generation,
                ["operation"] = "model",
                ["payload"] = payload.DeepClone(),
                ["profile"] = chat.Session.Profile,
            };
            try
            {
                var answer = await chat.Client.Rpc.RequestAsync("session.mutate", parameters, timeout);
                // The used token is removed before Reshaped runs, so a fresh confirmation_required
                // answer can store its new token without it being wiped.
                if (payload.ContainsKey("confirm")) Tokens.TryRemove(key, out _);
                return Reshaped(answer, key);
            }
            catch (GatewayException ex) when (attempt == 0 && IsFenceRefusal(ex))
            {
                // The current fences ride the refusal's body, so the switch retries itself rather than asking again.
                var body = J.Parse(ex.Body ?? "");
                // If the refusal has no revision, the original refusal is rethrown. A missing
                // execution_generation keeps the old generation.
                if (J.Int(body, "revision") is not long freshRevision) throw;
                // The payload, including any confirm token, is reused unchanged. The token is not
                // dropped on a fence refusal, so the retry still carries it.
                revision = freshRevision;
                generation = J.Int(body, "execution_generation") ?? generation;
                requestId = Guid.NewGuid().ToString().ToLowerInvariant();
            }
            catch (GatewayException) { if (payload.ContainsKey("confirm")) Tokens.TryRemove(key, out _); throw; }
        }
        throw new GatewayException("rpc", "revision_conflict", 0, null, null, 4001);
    }

    /// <summary>The answer reshaped for the caller: a confirmation request is flagged with <c>confirm_required</c> and its
    /// token kept, a deferral with <c>deferred</c>, and every answer gets <c>ok</c>.</summary>
    private static JsonNode? Reshaped(JsonNode? answer, string key)
    {
        if (answer is not JsonObject o) return answer;
        o = (JsonObject)o.DeepClone();   // reshaping mutates `o`, so work on a copy
        switch (J.Str(o, "status"))
        {
            case "confirmation_required":
                // A token is stored only when the answer carries a confirm string. The caller
                // still sees confirm_required either way.
                if (J.Str(o, "confirm") is { } t) Tokens[key] = t;
                o["confirm_required"] = true;
                break;
            case "deferred": o["deferred"] = true; break;
        }
        // ok is set on every object answer, confirmation requests and deferrals included.
        // Non-object answers are returned unchanged, without ok.
        o["ok"] = true;
        return o;
    }
}

/// <summary>
/// Wording for slash-command answers, compression progress and errors, and side-chat notes.
/// </summary>
public static class SlashResults
{
    /// <summary>What a plain message or a <c>/queue</c> is answered with while the session is busy.</summary>
    public const string QueuedLine = "session busy — message queued to send when the current turn finishes";

    /// <summary>Naming the session under a bot profile is a rename, and a bot's own chat keeps its name.</summary>
    public const string BotChatTitle = "A bot's own chat keeps its name. Rename the bot instead.";

    /// <summary>The wording when a <c>/new</c> comes back without an id.</summary>
    public const string NewChatFailed = "Couldn’t start a new chat with this bot.";

    /// <summary>The busy line for a <c>/compress</c>, which is about waiting out the current turn rather than interrupting it.</summary>
    public const string CompressWait = "Wait for this reply to finish, then compress.";

    /// <summary>What a <c>/compress</c> that is still running on the gateway is left saying.</summary>
    public const string CompressPending = "Compression is still running in the background.";

    /// <summary>What a <c>/compress</c> that timed out answers rather than a message the server wrote.</summary>
    public const string CompressTimedOut = "Couldn’t compress: your gateway didn’t answer in time.";

    /// <summary>How long a compress waits for its answer.</summary>
    public static readonly TimeSpan CompressTimeout = TimeSpan.FromSeconds(660);

    /// <summary>"Running…" is never the result of anything a user typed.</summary>
    public const string Running = "Running…";

    public const string AppName = "IxdaZo";

    /// <summary>The text a slash command's answer shows: a summary, a steer result, stopped processes, a saved
    /// transcript, printed output, or a usage count.</summary>
    public static string Render(JsonNode? response)
    {
        // Anything that is not an object renders as an empty string.
        if (response is not JsonObject o) return "";
        // A summary's headline, with `✓` unless it was a no-op, and its token line and note indented below.
        if (J.Obj(o, "summary") is { } summary && J.Str(summary, "headline") is { Length: > 0 } headline)
        {
            // A no-op summary shows its headline without the check mark.
            var stylized = new List<string> { (J.Bool(summary, "noop") == true ? "" : "✓ ") + headline };
            if (J.Text(summary, "token_line") is { } info) stylized.Add("  " + info);
            if (J.Text(summary, "note") is { } note) stylized.Add("  " + note);
            return string.Join('\n', stylized);
        }
        // A steer's answer.
        if (J.Str(o, "status") is "queued" or "rejected")
        {
            var text = J.Str(o, "text") ?? "";
            return J.Str(o, "status") == "queued"
                ? text.Length > 0 ? "Steered · \"" + text + "\" queued for next tool call" : "Steered next tool call"
                : "Steer rejected — agent declined input";
        }
        if (J.Get(o, "killed") is JsonValue killedValue && killedValue.TryGetValue<double>(out var killed))
        {
            // The cast truncates, so 2.7 becomes 2. Zero or a negative count reads as nothing to
            // stop.
            int n = (int)killed;
            return n <= 0 ? "No background processes to stop." : $"Stopped {n} background process{(n == 1 ? "" : "es")}.";
        }
        if (J.Str(o, "file") is { Length: > 0 } saved) return "Saved transcript to " + saved;   // /save
        // /usage carries {input,output,total,calls} rather than a printed string, then any account and credit lines.
        if (J.Str(o, "output") is { Length: > 0 } output) return output;
        // Any one of the four keys is enough. Missing counts print as 0.
        if (o.ContainsKey("total") || o.ContainsKey("input") || o.ContainsKey("output") || o.ContainsKey("calls"))
        {
            // Invariant grouping renders 12345 as "12,345", whatever the machine's culture.
            string N(string k) => J.Num(o, k) is { } v ? v.ToString("N0", System.Globalization.CultureInfo.InvariantCulture) : "0";
            var lines = new List<string> { $"Usage: {N("calls")} calls · {N("input")} in / {N("output")} out · {N("total")} total" };
            foreach (var key in new[] { "account_lines", "credits_lines" })
                foreach (var node in J.Arr(o, key) ?? new JsonArray())
                    if (J.AsString(node)?.Trim() is { Length: > 0 } row) lines.Add(row);
            return string.Join('\n', lines);
        }
        return "";
    }

    /// <summary>Terminal's flags: <c>--global</c>/<c>-g</c>/<c>global</c> and <c>--session</c>/<c>-s</c>/<c>session</c>,
    /// matched lowercase, then whatever is left of the argument is the value. Null when nothing is left.</summary>
    public static (string Value, string? Scope)? ReasoningParams(string arg)
    {
        string? scope = null;
        var rest = new List<string>();
        // A null separator array splits on any whitespace.
        foreach (var word in arg.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries))
            switch (word.ToLowerInvariant())
            {
                // When several scope flags appear, the last one wins.
                case "--global" or "-g" or "global": scope = "global"; break;
                case "--session" or "-s" or "session": scope = "session"; break;
                default: rest.Add(word); break;
            }
        // For example, "high -g" gives ("high", "global"), and "-s" alone gives null.
        return rest.Count == 0 ? null : (string.Join(" ", rest), scope);
    }

    /// <summary>The directive kinds a shell acts on, each with the field it needs; anything else is null.</summary>
    public static JsonNode? Directive(JsonNode? raw) => J.Str(raw, "type") switch
    {
        "alias" when J.Str(raw, "target") is not null => raw,
        "exec" or "plugin" => raw,
        "prefill" or "send" when J.Str(raw, "message") is not null => raw,
        "skill" when J.Str(raw, "name") is not null => raw,
        _ => null,
    };

    /// <summary>Whether a probed RPC's error says this gateway doesn't have the method at all; any other failure is a
    /// real one.</summary>
    public static bool IsMissingMethod(Exception e) => e is GatewayException g && g.RpcCode == -32601;

    /// <summary>The line shown while a <c>/compress</c> runs, with its topic when one was given.</summary>
    public static string Compressing(string topic) =>
        topic.Trim().Length != 0 ? "Compressing context for: " + topic.Trim() + "…" : "Compressing context…";

    /// <summary>What a <c>/compress</c> answer shows: still running, already running, stopped, nothing to do, its
    /// summary, the host's own output, or a count of removed messages.</summary>
    public static string CompressText(JsonNode? r)
    {
        var status = J.Str(r, "status");
        if (status == "pending") return CompressPending;
        // A held lock is reported before any summary is looked at.
        if (J.Bool(r, "lock_held") == true)
            return J.Text(r, "message") ?? "Another compression is already running for this chat.";
        var summary = J.Obj(r, "summary");
        var headline = J.Text(summary, "headline");
        if (status == "aborted" || J.Bool(summary, "aborted") == true) return headline ?? "Compression was stopped.";
        var removed = J.Int(r, "removed");
        // No headline with removed at 0 means nothing to compress. No headline with removed
        // missing falls through to the host acknowledgement.
        if (J.Bool(summary, "noop") == true || (headline is null && removed == 0)) return headline ?? "Nothing to compress.";
        if (headline is not null)
            return string.Join("\n", new[] { headline, J.Text(summary, "token_line"), J.Text(summary, "note") }.OfType<string>());
        var ack = J.Str(J.Obj(r, "host_ack"), "output")?.Trim();
        if (ack is { Length: > 0 }) return ack;
        // A missing removed count reads as 0.
        var count = removed ?? 0;
        return count <= 0 ? "Nothing to compress." : $"Compressed {count} message{(count == 1 ? "" : "s")}.";
    }

    /// <summary>What a failed <c>/compress</c> shows, its message cut to 160 characters.</summary>
    public static string CompressError(Exception e)
    {
        // The busy code is checked before the timeout code, so a busy gateway always gets the wait
        // wording.
        if (e is GatewayException { RpcCode: 4009 }) return CompressWait;
        if (e is GatewayException { Code: "timeout" }) return CompressTimedOut;
        var message = MenusText.Of(e);
        // A 200-character message keeps 159 characters plus the ellipsis, 160 in all.
        return "Couldn’t compress: " + (message.Length > 160 ? message.Substring(0, 159) + "…" : message);
    }

    /// <summary>The hint for a bare <c>/btw</c> or <c>/bg</c>.</summary>
    public static string SideUsage(string kind) => kind == "btw"
        ? "Type a question after /btw. It's answered from this chat so far, without interrupting it."
        : "Type a task after /bg. It runs in a separate session, and the result shows here when it's done.";

    /// <summary>The note shown once a side question or background task has started.</summary>
    public static string SideStarted(string kind) => kind == "btw"
        ? "Asking on the side… the answer will show here."
        : "Started in the background. Keep chatting; the result will show here when it's done.";

    /// <summary>The note shown when a side question or background task couldn't start.</summary>
    public static string SideCouldNotStart(string kind, string reason) => kind == "btw"
        ? "Couldn’t ask: " + reason
        : "Couldn’t start the background task: " + reason;

    /// <summary>The gateway's answer for <c>/</c>-looking text that is not a command it knows.</summary>
    public static readonly System.Text.RegularExpressions.Regex NotACommand =
        new("not a quick/plugin/(?:bundle/)?skill command", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
}
