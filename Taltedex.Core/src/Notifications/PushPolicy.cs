using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Taltedex.Core.Notifications;

/// <summary>Pure choose-or-fallback for the push setting — no I/O, tested directly.</summary>
public static class PushPolicy
{
    public const string PluginRoute = "/api/plugins/ixdazo-push";

    /// <summary>Stable device-owned key for saying yes once per server/user.</summary>
    public static string Owner(string url, string username)
    {
        // A URL that does not parse as absolute is hashed as its trimmed text.
        var server = url.Trim();
        if (Uri.TryCreate(server, UriKind.Absolute, out var parsed))
        {
            // Credentials, query and fragment are dropped, so two logins that differ only in those
            // share one key.
            var normalized = new UriBuilder(parsed)
            {
                Scheme = parsed.Scheme.ToLowerInvariant(),
                Host = parsed.Host.ToLowerInvariant(),
                UserName = "",
                Password = "",
                Query = "",
                Fragment = "",
            };
            normalized.Path = normalized.Path.TrimEnd('/');
            server = normalized.Uri
                .GetComponents(UriComponents.Scheme | UriComponents.Host | UriComponents.Port | UriComponents.Path, UriFormat.Unescaped)
                .TrimEnd('/');
        }
        // A JSON array keeps the boundary between the two parts: ("a/b","c") and ("a","b/c")
        // serialize differently, while plain concatenation would collide. The username is not
        // normalized, so its case matters.
        var bytes = JsonSerializer.Serialize(new[] { server, username });
        // Always 64 lowercase hex characters.
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(bytes))).ToLowerInvariant();
    }

    public static readonly string[] KnownKinds = ["turnDone", "approval", "input"];

    /// <summary>Absent body or kinds ⇒ {turnDone, approval}; an explicit null delivery ⇒ none.</summary>
    public static IReadOnlySet<string> Kinds(JsonObject? body)
    {
        // "input" is never a default. It is on only when listed.
        var defaulted = new HashSet<string>(["turnDone", "approval"]);
        if (body is null) return defaulted;
        // A delivery that is present but null means none. An absent delivery falls through to
        // kinds.
        if (body.TryGetPropertyValue("delivery", out var delivery) && delivery is null)
            return new HashSet<string>();
        // An absent kinds array gives the defaults, but an empty one gives an empty set. Unknown
        // names are dropped.
        var node = J.Arr(body, "kinds");
        return node is null
            ? defaulted
            : new HashSet<string>(node.Select(n => n?.GetValue<string>()).Where(s => s is not null && KnownKinds.Contains(s))!,
                StringComparer.Ordinal);
    }

    /// <summary>
    /// The device's kinds minus those the local prefs explicitly turn off.
    /// </summary>
    public static IReadOnlySet<string> EnabledKinds(JsonObject? body, IReadOnlyDictionary<string, bool> prefs) =>
        Kinds(body).Where(k => !prefs.TryGetValue(k, out var on) || on).ToHashSet(StringComparer.Ordinal);

    /// <summary>
    /// Mirrors <c>_notifyKindKeyAllowed</c>'s switch: a turn result is
    /// <c>turnDone</c> and an approval prompt is <c>approval</c>, but the
    /// server's kind names don't match the rule's names, so a raw
    /// <c>Set.contains(kind)</c> would drop both.
    /// </summary>
    public static bool Delivers(string eventKind, IReadOnlySet<string> kinds)
    {
        // Other kinds pass through unchanged, so "input" matches itself.
        var kind = eventKind switch
        {
            "message.complete" => "turnDone",
            "approval.request" => "approval",
            _ => eventKind,
        };
        return kinds.Contains(kind);
    }

    public static bool Seals(JsonObject? body) => body is not null && J.Bool(body, "seal") == true;
    public static bool Tasks(JsonObject? body) => body is not null && J.Bool(body, "tasks") == true;
    /// <summary>
    /// The flag is the presence of a goal_pages number, not its value.
    /// </summary>
    public static bool Goals(JsonObject? body) => body is not null && J.Int(body, "goal_pages") is not null;
    public static bool Terminal(JsonObject? body) => body is not null && J.Bool(body, "terminal") == true;
    public static bool TaskFields(JsonObject? body) => body is not null && J.Bool(body, "task_fields") == true;
    public static string? PluginVersion(JsonObject? body) => body is null ? null : J.Str(body, "pluginVersion");

    /// <summary>Blank version ⇒ false: an old addon just lacks the feature.</summary>
    public static bool VersionAtLeast(string version, string minimum)
    {
        // Only each part's leading digits count: "2-beta" reads as 2 and "rc1" as 0. Empty parts
        // are skipped, so "1..2" reads as 1.2.
        static int[] Parse(string s) => s.Split('.', StringSplitOptions.RemoveEmptyEntries)
            .Select(p => int.TryParse(new string(p.TakeWhile(char.IsDigit).ToArray()), out var n) ? n : 0).ToArray();
        if (string.IsNullOrWhiteSpace(version)) return false;
        var a = Parse(version);
        var b = Parse(minimum);
        // Missing parts count as 0, so "1.2" equals "1.2.0". "1.10" beats "1.9" because 10 > 9.
        var count = Math.Max(a.Length, b.Length);
        for (var i = 0; i < count; i++)
        {
            var left = i < a.Length ? a[i] : 0;
            var right = i < b.Length ? b[i] : 0;
            if (left != right) return left > right;
        }
        // An equal version counts as at least the minimum.
        return true;
    }

    /// <summary>
    /// A 404 means no addon (<c>Error</c> null); a failed fetch ⇒
    /// <c>Installed</c> false with <c>Error</c> carrying the message: the
    /// settings pane greys its checkbox and says why, instead of swallowing
    /// and implying "no addon".
    /// </summary>
    public static async Task<PushAddonStatus> ReadStatusAsync(Net.GatewaySession session, CancellationToken ct = default)
    {
        try
        {
            // The status read gives up after 10 seconds.
            var body = await session.GetJsonAsync(PluginRoute + "/status", null, TimeSpan.FromSeconds(10), ct) as JsonObject;
            // A body that is not an object reads as no addon and carries no error, the same as a
            // 404.
            if (body is null) return new(false, null, false, false, false, Array.Empty<string>(), null);
            const bool installed = true;
            var version = PluginVersion(body);
            var seals = Seals(body);
            var tasks = Tasks(body);
            var goals = Goals(body);
            var kinds = new List<string>();
            // Ordinal order keeps Kinds stable across reads.
            kinds.AddRange(Kinds(body).Order(StringComparer.Ordinal));
            return new(installed, version, seals, tasks, goals, kinds, null);
        }
        catch (Net.GatewayException ex) when (ex.Status == 404)
        {
            // This filter must stay ahead of the broader catch below, which also matches
            // GatewayException.
            return new(false, null, false, false, false, Array.Empty<string>(), null); // addon simply not installed
        }
        catch (Exception ex) when (ex is Net.GatewayException or HttpRequestException or OperationCanceledException)
        {
            // Caller cancellation also ends up here as an Error rather than propagating. Other
            // exception types propagate.
            return new(false, null, false, false, false, Array.Empty<string>(), ex.Message);
        }
    }
}

/// <param name="Installed">Route exists and answered.</param>
/// <param name="Version">pluginVersion or null for older servers/errors.</param>
/// <param name="Seals"/> <param name="Tasks"/> <param name="Goals"/> Feature advertisements.
/// <param name="Kinds"/> Kinds the addon advertises, in ordinal order.
/// <param name="Error">Why the status could not be read: gateway status,
/// transport failure, or timeout. Null when the addon genuinely isn't there.</param>
public sealed record PushAddonStatus(
    bool Installed,
    string? Version,
    bool Seals,
    bool Tasks,
    bool Goals,
    IReadOnlyList<string> Kinds,
    string? Error);
