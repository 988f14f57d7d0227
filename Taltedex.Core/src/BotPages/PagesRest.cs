using System.Globalization;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using Taltedex.Core.Net;

namespace Taltedex.Core.BotPages;

public static partial class PagesRest
{
    /// <summary>"The person asked for something this Taltedex doesn't have."</summary>
    public const string OlderTaltedex = "Not available on this Taltedex. Updating Taltedex may add it.";

    public const string NotAvailableTitle = "Not Available on This Taltedex";
    public const string Unreadable = "The gateway’s answer couldn’t be read.";
    public const string CouldNotDo = "The gateway couldn’t do that.";

    public const string OfflineFooter = "You can change this once your gateway is back.";

    public static string CantReach { get; } =
        "Can’t reach the computer running Taltedex. " +
        "Check that it’s on, and that Tailscale is on here too if you use it.";

    /// <summary>
    /// Some methods come before others, so an older build can run
    /// part of a surface and refuse the rest. The page's own heading
    /// names the one in question.
    /// </summary>
    public static string NotAvailableBody(string page) =>
        string.IsNullOrEmpty(page) ? OlderTaltedex : $"This Taltedex doesn’t have {page}. {OlderTaltedex}";

    /// <summary>The page named by an unavailable state's title.</summary>
    public static string? PageName(string title)
    {
        foreach (var caption in new[]
        {
            "Couldn’t Load the ", "Couldn’t Load ",
            "Couldn't Load the ", "Couldn't Load ",
        })
        {
            // The longer "the " caption is tried before its shorter twin, so "Couldn’t Load the
            // Skills" yields "Skills" rather than "the Skills". Both apostrophe styles are listed
            // because the match is ordinal. A title that is only the caption gives null.
            if (title.StartsWith(caption, StringComparison.Ordinal))
                return title.Length > caption.Length ? title[caption.Length..] : null;
        }
        return null;
    }

    /// <summary>One path part, with the unreserved ! * ' ( ) that
    /// old servers decode wrongly left as they are.</summary>
    public static string Segment(string raw) =>
        Uri.EscapeDataString(raw)
            .Replace("%21", "!").Replace("%2A", "*").Replace("%27", "'")
            .Replace("%28", "(").Replace("%29", ")");

    /// <summary>Any bot but the default one owns its own data; the
    /// default's is the server's.</summary>
    public static IEnumerable<KeyValuePair<string, string>> ProfileQuery(string? profile)
    {
        // An empty name and "default" both send no profile, so the server uses its own data.
        if (!string.IsNullOrEmpty(profile) && profile != "default")
            yield return new KeyValuePair<string, string>("profile", profile);
    }

    public static JsonObject ProfileParams(string? profile, JsonObject? more = null)
    {
        var @params = more ?? new JsonObject();
        // When more is given, that same object gets the profile added and is returned.
        if (!string.IsNullOrEmpty(profile) && profile != "default")
            @params["profile"] = profile;
        return @params;
    }

    /// <summary>The shared plumbing under every bot operation.</summary>
    public static async Task<JsonNode?> JsonAsync(
        IPagesGateway gw, string method, string path,
        IEnumerable<KeyValuePair<string, string>>? query = null,
        JsonNode? body = null, TimeSpan? timeout = null,
        CancellationToken ct = default)
    {
        var text = await gw.RestAsync(method, path, query, body, timeout, ct);
        // A blank answer comes back as null, not an error. Callers decide through IsEmptyAnswer
        // whether that means an older Taltedex.
        if (string.IsNullOrWhiteSpace(text)) return null;
        // An answer that isn't JSON is broken too — the worker's
        // block answer is HTML, and it must not pass for the
        // contract (T02530).
        return J.Parse(text) ?? throw new PagesMessageException(Unreadable);
    }

    public static int? Status(Exception e)
    {
        return e is GatewayException { Code: "http" } ge ? ge.Status : null;
    }

    /// <summary>Unimplemented by any build: the 404/405 is the answer
    /// to a route it doesn't have, and the -32601 is the same
    /// method-not-implemented from a build that tunnels rest (T02518).</summary>
    public static bool IsMissingRoute(Exception e)
    {
        // -32601 is JSON-RPC's method-not-found code.
        return e is GatewayException { Code: "http", Status: 404 or 405 }
            or GatewayException { Code: "rpc", RpcCode: -32601L };
    }

    /// <summary>A route an older Taltedex may lack: its 404/405 or the
    /// tunnelling build's -32601, or an answer that held nothing at
    /// all.</summary>
    public static bool IsNotAvailable(Exception e)
    {
        // This matches on exact message text, so it holds only while UnreadableAnswer and other
        // callers throw OlderTaltedex itself.
        return IsMissingRoute(e) || (e is PagesMessageException &&
            e.Message == OlderTaltedex);
    }

    public static bool IsEmptyAnswer(JsonNode? value)
    {
        return value switch
        {
            null => true,
            JsonObject o => o.Count == 0,
            JsonArray a => a.Count == 0,
            _ => false
        };
    }

    /// <summary>An answer that couldn't be read: a build that
    /// answered with nothing at all is an older Taltedex, not a
    /// broken one.</summary>
    public static PagesMessageException UnreadableAnswer(JsonNode? answer)
    {
        return new PagesMessageException(IsEmptyAnswer(answer) ? OlderTaltedex : Unreadable);
    }

    /// <summary>The <c>detail</c> a rejection carries (T02532/T02618).</summary>
    public static string? Detail(string? body)
    {
        var node = J.Parse(body ?? "");
        // A status error must never announce <c>&lt;html&gt;</c>, but a body
        // that can't be read still has words worth saying — a lone field the
        // bridge emits that way is what hid the real reason (T02618).
        if (node == null)
        {
            var trimmed = (body ?? "").Trim();
            // Raw text is shown only when it is short prose. Empty text, markup starting with '<',
            // or more than 300 characters gives null, and Reason then falls back to CouldNotDo.
            return trimmed.Length == 0 || trimmed.StartsWith('<') || trimmed.Length > 300 ? null : trimmed;
        }

        // Some builds answer a refused record call with a bare detail, and no
        // error field until the one after it (T02541).
        if (J.Get(node, "detail") is { } detail)
        {
            // A detail may be a plain string or an object with a message. A detail that is neither
            // gives null without looking at the error field.
            if (detail is JsonValue dv && dv.TryGetValue<string>(out var text) && text.Length > 0)
                return text;
            var inner = J.Str(detail, "message");
            return inner is { Length: > 0 } ? inner : null;
        }
        var error = J.Str(node, "error");
        return error is { Length: > 0 } ? error : null;
    }

    /// <summary>Only the answer that means Taltedex has no such page — an
    /// almost-empty 404/405 and not one of the refusals it also uses.</summary>
    public static bool IsUnknownRoute(int status, string? body)
    {
        if (status != 404 && status != 405) return false;
        // A 404/405 whose detail says anything else is a real refusal, and Reason shows that
        // detail instead.
        var note = Detail(body)?.Trim().ToLowerInvariant();
        // A bare 404 from a build with no such route has only the words "not found".
        return note == null || note is "not found" or "method not allowed";
    }

    public static string Reason(Exception e)
    {
        // Arm order matters. An http error is judged before the connection and code checks, and a
        // lost connection keeps its own reason even when its code is timeout or offline.
        return e switch
        {
            GatewayException { Code: "http" } ge =>
                IsUnknownRoute(ge.Status, ge.Body) ? OlderTaltedex : (Detail(ge.Body) ?? CouldNotDo),
            GatewayException { IsConnectionLost: true } ge => ge.PlainReason,
            GatewayException { Code: "timeout" or "offline" } => CantReach,
            GatewayException { Code: "rpc" } ge => ge.RpcCode == -32601 ? OlderTaltedex : ge.PlainReason,
            GatewayException ge => ge.Message,
            OperationCanceledException => "Cancelled.",
            PagesMessageException pm => pm.Message,
            _ => string.IsNullOrEmpty(e.Message) ? CouldNotDo : e.Message
        };
    }

    public static bool IsSlowAnswer(Exception e)
    {
        if (e is GatewayException { Code: "timeout" }) return true;
        // Proxy and gateway timeout statuses count as slow, not as refusals.
        return Status(e) is 502 or 504 or 524;
    }

    public static string? PgString(JsonNode? v)
    {
        // 9.007e15 is about 2^53, the limit for exact whole numbers in a double. Below it, a whole
        // value prints with no decimal point, so 42.0 gives "42" and 1.5 gives "1.5".
        return v is JsonValue jv
            ? jv.TryGetValue<string>(out var s) ? s
            : jv.TryGetValue<double>(out var d)
                ? Math.Round(d) == d && Math.Abs(d) < 9.007e15
                    ? ((long)d).ToString(CultureInfo.InvariantCulture)
                    : d.ToString(CultureInfo.InvariantCulture)
            : jv.TryGetValue<bool>(out var b) ? (b ? "true" : "false")
            : null
            : null;
    }

    public static DateTimeOffset? ParseDate(JsonNode? value)
    {
        if (value is JsonValue jv && jv.TryGetValue<double>(out var seconds))
        {
            if (!double.IsFinite(seconds) || seconds <= 0 || seconds * 1000 > DateTimeOffset.MaxValue.ToUnixTimeMilliseconds()) return null;
            // Numbers are Unix seconds: 1.5 becomes 1500 ms. Zero, negative and non-finite values
            // give null.
            return DateTimeOffset.FromUnixTimeMilliseconds((long)(seconds * 1000));
        }
        var raw = J.AsString(value)?.Trim();
        if (string.IsNullOrEmpty(raw)) return null;
        // A numeric string is read as seconds too.
        if (double.TryParse(raw, NumberStyles.Float, CultureInfo.InvariantCulture, out var ns) && ns > 0
            && ns * 1000 <= DateTimeOffset.MaxValue.ToUnixTimeMilliseconds())
            return DateTimeOffset.FromUnixTimeMilliseconds((long)(ns * 1000));
        // A time with no Z and no ±hh:mm or ±hhmm suffix gets Z, so it is read as UTC rather than
        // local time.
        if (!raw.EndsWith('Z') && !ZoneSuffix().IsMatch(raw)) raw += "Z";
        var date = DateTimeOffset.TryParse(raw, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal, out var parsed)
            ? parsed : (DateTimeOffset?)null;
        return date;
    }

    [GeneratedRegex(@"[+-]\d{2}:?\d{2}$")]
    private static partial Regex ZoneSuffix();
}

/// <summary>Remembers each page's chosen bot across restarts.</summary>
public sealed class BotChoiceStore
{
    private readonly string _path;
    private readonly object _gate = new();

    public BotChoiceStore(string path)
    {
        _path = path;
    }

    public static string Key(string page, string account) => $"pages.more.bot.{page}.{account}";

    /// <summary>The kept choice while it still exists, else the
    /// first choice, else "default".</summary>
    public string Read(string page, string account, IReadOnlyList<string> choices)
    {
        lock (_gate)
        {
            var saved = J.Str(Load(), Key(page, account));
            // A kept bot that no longer exists is ignored. With no choices at all the answer is
            // "default".
            if (saved is not null && choices.Contains(saved)) return saved;
        }
        return choices.FirstOrDefault() ?? "default";
    }

    public void Save(string page, string account, string profile)
    {
        lock (_gate)
        {
            // A missing, unreadable or non-object file starts a fresh object, which drops every
            // earlier key.
            var root = Load() as JsonObject ?? new JsonObject();
            root[Key(page, account)] = profile;
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
                File.WriteAllText(_path, root.ToJsonString());
            }
            catch (IOException) { }
        }
    }

    private JsonNode? Load()
    {
        try
        {
            // An unreadable file reads as nothing, so Read falls back to the first choice.
            return File.Exists(_path) ? J.Parse(File.ReadAllText(_path)) : null;
        }
        catch (IOException) { return null; }
    }

    /// <summary>The default bot first, then authored order.</summary>
    public static IReadOnlyList<Model.Bot> Choices(IEnumerable<Model.Bot> bots)
    {
        var list = bots.ToList();
        // Both filters keep input order, so only the default moves.
        return list.Where(b => b.IsDefault).Concat(list.Where(b => !b.IsDefault)).ToList();
    }
}

/// <summary>One bot's profile row.</summary>
public sealed record ProfileRow(
    string Name,
    string? Path = null,
    bool IsDefault = false,
    string? Model = null,
    string? Provider = null,
    int SkillCount = 0,
    string? DisplayName = null)
{
    public static ProfileRow? From(JsonNode? json)
    {
        // The name must be a JSON string; a number or any other type drops the row.
        if (json is not JsonObject || J.Get(json, "name") is not JsonValue nv || !nv.TryGetValue<string>(out var raw))
            return null;
        var name = raw.Trim();
        return name.Length == 0 ? null : new ProfileRow(
            name,
            J.Text(json, "path"),
            name == "default" || (J.Bool(json, "is_default") ?? false),
            J.Text(json, "model"),
            J.Text(json, "provider"),
            (int)Math.Max(0, J.Int(json, "skill_count") ?? 0),
            J.Text(json, "display_name") ?? J.Text(json, "bot_title"));
    }

    /// <summary>The default first, then the server's profile order —
    /// named books walk acct-1, acct-10, acct-2 on purpose.</summary>
    public static IReadOnlyList<ProfileRow> Rows(JsonNode? json)
    {
        // This accepts either {"profiles": [...]} or a bare array.
        var arr = J.Arr(json, "profiles") ?? (json as JsonArray) ?? new JsonArray();
        var seen = new HashSet<string>();
        var rows = arr.Select(From)
            .OfType<ProfileRow>()
            .Where(r => seen.Add(r.Name))
            .ToList();
        return rows.Where(r => r.IsDefault).Concat(rows.Where(r => !r.IsDefault)).ToList();
    }
}

/// <summary>A bot's SOUL.md: its voice and rules.</summary>
public sealed record SoulDocument(string Content, bool Exists)
{
    public static SoulDocument From(JsonNode? json)
    {
        var content = J.Str(json, "content") ?? "";
        // When exists is absent, non-empty content counts as existing.
        return new SoulDocument(content, J.Bool(json, "exists") ?? content.Length > 0);
    }
}

/// <summary>The accepted answer to a profile rename.</summary>
public sealed record ProfileRenamed(string Name, string Path);
