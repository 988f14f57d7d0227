/*
 * Holds the editable fields of a connector being drafted, which is either a web connector (URL,
 * auth, headers) or a command connector (command, args, environment, working directory).
 * IsComplete checks the name rules and then only the fields of the chosen kind. Config turns that
 * kind's fields into the JSON object to send, while Bearer carries the token apart from it. Reason
 * turns a failed request into a message to show, or null.
 */
using System.Linq;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using Taltedex.Core.Net;

namespace Taltedex.Core.Capabilities;

public sealed class ConnectorDraft
{
    public enum Kinds { Web, Command }
    public enum Auths { None, OAuth, Bearer }

    public static string AuthTitle(Auths a) => a switch
    {
        Auths.None => "None",
        Auths.OAuth => "OAuth",
        _ => "Bearer Token",
    };

    public sealed class Pair { public string Key { get; set; } = ""; public string Value { get; set; } = ""; }

    public Kinds Kind { get; set; }
    public Auths Auth { get; set; }

    public string Name { get; set; } = "";
    public string Url { get; set; } = "";
    public string Token { get; set; } = "";
    public List<Pair> Headers { get; } = new();
    public string Command { get; set; } = "";
    public List<Pair> Args { get; } = new();
    public List<Pair> Env { get; } = new();
    public string Cwd { get; set; } = "";

    public string TrimmedName => Name.Trim();
    public bool NameValid => NameRule.IsMatch(TrimmedName);
    /// <summary>
    /// Compares against the trimmed name ignoring case, so "Foo " is taken when "foo" exists.
    /// </summary>
    public bool NameTaken(IEnumerable<string> existing) =>
        existing.Any(e => string.Equals(e, TrimmedName, StringComparison.OrdinalIgnoreCase));

    public bool UrlValid =>
        Uri.TryCreate(Url.Trim(), UriKind.Absolute, out var uri) && (uri.Scheme == "http" || uri.Scheme == "https") && uri.Host.Length > 0;

    /// <summary>
    /// A row passes when its trimmed key is non-empty or its value is empty: key "  " with value
    /// "x" fails, while an all-blank row passes and is later dropped by Map.
    /// </summary>
    static bool PairsComplete(IEnumerable<Pair> pairs) => pairs.All(p => p.Key.Trim().Length > 0 || p.Value.Length == 0);

    public bool IsComplete(IEnumerable<string> existing)
    {
        if (!NameValid || NameTaken(existing)) return false;
        // Headers and the bearer token matter only for web drafts, and Env only for command
        // drafts; Args are never checked.
        return Kind == Kinds.Web
            ? UrlValid && PairsComplete(Headers) && !(Auth == Auths.Bearer && Token.Trim().Length == 0)
            : Command.Trim().Length > 0 && PairsComplete(Env);
    }

    /// <summary>
    /// Kind counts only when it is not Web, because Web is the enum's zero value and so is what a
    /// fresh draft starts with.
    /// </summary>
    public bool HasContent => Name.Length > 0 || Kind != Kinds.Web || Url.Length > 0 || Auth != Auths.None || Token.Length > 0 ||
        Headers.Count > 0 || Command.Length > 0 || Args.Count > 0 || Env.Count > 0 || Cwd.Length > 0;

    static JsonObject Map(IEnumerable<Pair> pairs)
    {
        var o = new JsonObject();
        foreach (var pair in pairs)
        {
            var k = pair.Key.Trim();
            if (k.Length > 0) o[k] = pair.Value;
        }
        return o;
    }

    public JsonObject Config
    {
        get
        {
            var c = new JsonObject();
            if (Kind == Kinds.Web)
            {
                c["url"] = Url.Trim();
                // Bearer tokens never enter this object; they are read through Bearer instead.
                if (Auth == Auths.OAuth) c["auth"] = "oauth";
                var headers = Map(Headers);
                if (headers.Count > 0) c["headers"] = headers;
                return c;
            }
            c["command"] = Command.Trim();
            // Only argument values are used, in list order; keys are ignored and empty values
            // dropped.
            var args = Args.Select(a => a.Value).Where(v => v.Length > 0).ToList();
            if (args.Count > 0) c["args"] = new JsonArray(args.Select(a => (JsonNode?)a).ToArray());
            var env = Map(Env);
            if (env.Count > 0) c["env"] = env;
            if (Cwd.Trim() is { Length: > 0 } cwd) c["cwd"] = cwd;
            return c;
        }
    }

    public string? Bearer => Kind == Kinds.Web && Auth == Auths.Bearer ? Token.Trim() : null;

    /// <summary>
    /// Tested against the trimmed name: 1 to 64 letters, digits, dots, underscores or hyphens.
    /// </summary>
    static readonly Regex NameRule = new("^[A-Za-z0-9._-]{1,64}$");

    /// Why `error` must be shown on its own, or `null` when the step's own words are enough.
    public static string? Reason(Exception error)
    {
        if (error is not GatewayException g || g.Code != "rpc") return CapabilitiesWords.Detail(error);
        var lower = g.Message.ToLowerInvariant();
        // A message mentioning "already exists" yields null so the step's own words stand;
        // otherwise the clash is put down to a plugin.
        if (g.RpcCode == 4090)
            return lower.Contains("already exists") ? null : "A plugin already provides a connector with this name.";
        if (g.RpcCode == 4063) return "Enter a web address or a command.";
        if (g.RpcCode == 4001 && lower.Contains("suspicious"))
            return "Your gateway refused this command because it looks unsafe. Check the command and its arguments.";
        return McpEntryMask.Phone.Text(g.Message);
    }
}
