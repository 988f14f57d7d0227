/*
 * Maps a toolkit slug to a small read-only lookup tool, the arguments to send it, and ordered key
 * paths in its answer where an email and a display name live, then turns one such answer into an
 * identity. The entry found by ForToolkit names the tool and arguments, and the answer is passed
 * back to Read with that same entry. Read takes the email from the first listed path whose text
 * looks like an email, otherwise from a bounded search of the whole data object. It takes the name
 * from the first listed path with 1 to 120 characters.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace Taltedex.Core.Composio;

/// <summary>
/// For the handful of toolkits where it matters, there is a tiny read-only lookup that tells whose account is
/// connected, and this table tells us which tool to call and where each one keeps its answer.
/// </summary>
public static class ComposioWhoAmI
{
    /// <summary>
    /// EmailPaths and NamePaths are lists of key paths tried in order, each walked from the
    /// answer's data object; an empty list means that field is never read by path.
    /// </summary>
    public sealed record Entry(
        string Tool,
        JsonObject Arguments,
        string[][] EmailPaths,
        string[][] NamePaths,
        bool CheckedLive = false
    );

    /// <summary>
    /// Assigns through the indexer, so a repeated key keeps only its last value.
    /// </summary>
    private static JsonObject Obj(
        params (string k, string v)[] pairs
    )
    {
        var o = new JsonObject();
        foreach (var (k, v) in pairs)
            o[k] = v;
        return o;
    }

    /// <summary>
    /// Keys are lowercase and compared ordinally, which is why ForToolkit lowercases the slug
    /// first. Each Arguments object is one shared instance for the life of the process. Path order
    /// matters: with two email paths, the first that yields a valid email wins.
    /// </summary>
    public static readonly IReadOnlyDictionary<string, Entry> Table =
        new Dictionary<string, Entry>(StringComparer.Ordinal)
        {
            ["googledrive"] = new(
                "GOOGLEDRIVE_GET_ABOUT",
                Obj(("fields", "user")),
                [["user", "emailAddress"]],
                [["user", "displayName"]],
                CheckedLive: true
            ),
            ["notion"] = new(
                "NOTION_GET_ABOUT_ME",
                new(),
                [["response_data", "bot", "owner", "user", "person", "email"]],
                [["response_data", "bot", "owner", "user", "name"]],
                CheckedLive: true
            ),
            ["clickup"] = new(
                "CLICKUP_GET_AUTHORIZED_USER",
                new(),
                [["user", "email"]],
                [["user", "username"]],
                CheckedLive: true
            ),
            ["salesforce"] = new(
                "SALESFORCE_GET_USER_INFO",
                new(),
                [["response_data", "email"], ["response_data", "preferred_username"]],
                [["response_data", "name"]],
                CheckedLive: true
            ),
            ["gmail"] = new(
                "GMAIL_GET_PROFILE",
                Obj(("user_id", "me")),
                [["response_data", "emailAddress"], ["emailAddress"]],
                [],
                CheckedLive: false
            ),
            ["googlecalendar"] = new(
                "GOOGLECALENDAR_GET_CALENDAR",
                Obj(("calendar_id", "primary")),
                [["calendar_data", "id"], ["calendar_data", "summary"], ["id"]],
                [],
                CheckedLive: false
            ),
            ["linear"] = new(
                "LINEAR_GET_CURRENT_USER",
                new(),
                [["user", "email"]],
                [["user", "name"]],
                CheckedLive: false
            ),
            ["outlook"] = new(
                "OUTLOOK_OUTLOOK_GET_PROFILE",
                Obj(("user_id", "me")),
                [["response_data", "mail"], ["response_data", "userPrincipalName"]],
                [["response_data", "displayName"]],
                CheckedLive: false
            ),
            ["github"] = new(
                "GITHUB_GET_THE_AUTHENTICATED_USER",
                new(),
                [["email"], ["response_data", "email"]],
                [["name"], ["login"], ["response_data", "name"], ["response_data", "login"]],
                CheckedLive: false
            ),
        };

    /// <summary>
    /// An unknown slug gives null; a null slug throws on the lowercase call.
    /// </summary>
    public static Entry? ForToolkit(string slug) =>
        Table.TryGetValue(slug.ToLowerInvariant(), out var e) ? e : null;

    private static readonly Regex EmailPattern = new(
        @"^[^\s@]+@[^\s@]+\.[^\s@]+$",
        RegexOptions.CultureInvariant
    );

    /// <summary>
    /// The 254-character cap is checked first, so longer text never reaches the regex.
    /// </summary>
    public static bool LooksLikeEmail(string text) => text.Length <= 254 && EmailPattern.IsMatch(text);

    /// <summary>
    /// Compared case-insensitively, so a key "emailAddress" or "EMAIL" matches.
    /// </summary>
    private static readonly IReadOnlySet<string> EmailKeys = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
    {
        "emailaddress",
        "email",
        "mail",
        "userprincipalname",
        "primary_email",
    };

    public static ComposioIdentity? Read(JsonNode? answer, Entry entry)
    {
        // A null answer, or one whose successful flag compares equal to false, gives no identity.
        if (answer is null || J.Bool(answer, "successful") == false)
            return null;
        // All paths in the entry are relative to this data object, not to the whole answer.
        var data = J.Obj(answer, "data");
        if (data is null)
            return null;
        // Walks one path step by step, reads the final node as text and trims it; empty text
        // counts as absent.
        string? value(string[] path)
        {
            JsonNode? cur = data;
            foreach (var part in path)
                cur = J.Get(cur, part);
            var text = J.AsString(cur)?.Trim();
            return text is { Length: > 0 } ? text : null;
        }
        // A path value that is not an email is skipped rather than accepted. For example, a
        // calendar summary that is plain text falls through to the next path, then to Search, and
        // finally to "".
        var email =
            entry.EmailPaths.Select(value).FirstOrDefault(v => v is not null && LooksLikeEmail(v))
            ?? Search(data, 0)
            ?? "";
        // The name needs no email shape, only 1 to 120 characters after trimming.
        var name = entry.NamePaths.Select(value).FirstOrDefault(v => v is { Length: > 0 } && v.Length <= 120) ?? "";
        // An answer with neither field found gives null instead of an empty identity.
        if (email.Length == 0 && name.Length == 0)
            return null;
        // A name identical to the email is dropped, so a display never shows the same text twice.
        return new ComposioIdentity(email, string.Equals(name, email, StringComparison.Ordinal) ? "" : name);
    }

    /// <summary>
    /// Depth-first search for an email under known email keys; depth 0 is the data object, so nodes
    /// deeper than four levels below it are never examined.
    /// </summary>
    private static string? Search(JsonNode? value, int depth)
    {
        if (depth >= 5 || value is null)
            return null;
        if (value is JsonObject o)
        {
            // First checks this object's own email keys in ordinal key order, so the result does
            // not depend on key order in the JSON and a direct key beats a deeper one.
            foreach (var key in o.Select(p => p.Key).OrderBy(k => k, StringComparer.Ordinal))
            {
                if (!EmailKeys.Contains(key))
                    continue;
                var s = J.AsString(o[key])?.Trim();
                if (s is not null && LooksLikeEmail(s))
                    return s;
            }
            // Only then descends into every child, again in ordinal key order, returning the first
            // hit.
            foreach (var key in o.Select(p => p.Key).OrderBy(k => k, StringComparer.Ordinal))
                if (Search(o[key], depth + 1) is { } hit)
                    return hit;
            return null;
        }
        // Arrays are scanned only through their first five items; strings and numbers give null.
        if (value is JsonArray arr)
            for (var i = 0; i < Math.Min(arr.Count, 5); i++)
                if (Search(arr[i], depth + 1) is { } hit)
                    return hit;
        return null;
    }
}
