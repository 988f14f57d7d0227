/*
 * Reads the gateway's configuration complaints. FetchAsync sends a GET to the issues path through
 * the shared session, and List turns the response's issues array into records through Read,
 * dropping entries that have no message. Severity words are compared ignoring case, and "warn"
 * also counts as a warning.
 */
using System.Text.Json.Nodes;
using Taltedex.Core.Net;

namespace Taltedex.Core.Settings;

/// <param name="Severity">The lane word, <c>"error"</c> or <c>"warning"</c>; an entry without one reads as a warning.</param>
/// <param name="Message">The plain sentence shown to the person.</param>
/// <param name="Hint">One next step, or <c>null</c> when there is nothing the person can do about it.</param>
public sealed record ConfigIssue(string Severity, string Message, string? Hint)
{
    /// <summary>True at the lane the gateway itself sets for a config it could not read at all.</summary>
    public bool IsError => Severity.Equals("error", StringComparison.OrdinalIgnoreCase);

    /// <summary>True for a read that worked but flagged the person's own config (an unknown key, a version note).</summary>
    public bool IsWarning => Severity.Equals("warning", StringComparison.OrdinalIgnoreCase) || Severity.Equals("warn", StringComparison.OrdinalIgnoreCase);

    /// <summary>Read one entry; <c>null</c> when it has no message, which the server never sends and a reader should not invent a banner for.</summary>
    public static ConfigIssue? Read(JsonNode? node)
    {
        // A non-object entry, such as a bare string or a null inside the array, is skipped instead
        // of throwing.
        if (node is not JsonObject o) return null;
        var message = J.Str(o, "message")?.Trim();
        if (string.IsNullOrEmpty(message)) return null;
        var severity = J.Str(o, "severity")?.Trim();
        var hint = J.Str(o, "hint")?.Trim();
        // A missing or whitespace-only severity becomes "warning", so IsWarning is true for it. A
        // whitespace-only hint becomes null, and the message is kept trimmed.
        return new ConfigIssue(string.IsNullOrEmpty(severity) ? "warning" : severity, message, string.IsNullOrEmpty(hint) ? null : hint);
    }

    public static List<ConfigIssue> List(JsonNode? json)
    {
        // When no array comes back, an empty one stands in, so the result is an empty list and
        // never null.
        var arr = J.Arr(json, "issues") ?? new JsonArray();
        // OfType drops the nulls that Read returns and keeps the remaining entries in their
        // received order.
        return arr.Select(Read).OfType<ConfigIssue>().ToList();
    }
}

/// <summary>The agent config's current complaints, for the one screen where telling the person about them is not optional: Settings.</summary>
/// <remarks>
/// The gateway already computes this list, so this reuses that read rather than grading the config on the device, and the surfaces can never disagree about what the config says.
/// </remarks>
public sealed class ConfigIssuesApi
{
    private readonly GatewaySession _session;

    public ConfigIssuesApi(GatewaySession session) => _session = session;

    /// <summary>The complaints for one profile, most of all for the one the person is holding.</summary>
    /// <param name="profile">Empty or omitted means the default profile, matching the gateway's own `--profile` behaviour.</param>
    public async Task<List<ConfigIssue>> FetchAsync(string? profile = null, CancellationToken ct = default)
    {
        // A blank profile sends no query at all, so the gateway falls back to its default.
        // Otherwise the trimmed name is sent as the profile parameter.
        var q = string.IsNullOrWhiteSpace(profile)
            ? Array.Empty<KeyValuePair<string, string>>()
            : new[] { KeyValuePair.Create("profile", profile.Trim()) };
        var a = await _session.SendAsync(HttpMethod.Get, "/api/config/issues", q, ct: ct).ConfigureAwait(false);
        // A 404 returns an empty list instead of throwing, so the caller shows no complaints. Any
        // other failed status is thrown on the next line.
        if (a.Status == 404) return new List<ConfigIssue>();
        if (!a.Ok) throw GatewaySession.HttpError(a);
        return ConfigIssue.List(a.Json);
    }
}
