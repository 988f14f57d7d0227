/*
 * Turns messaging catalog and install/update replies from JSON nodes into immutable records,
 * turning blank or missing fields into defaults or null. List builds catalog entries one at a time
 * through MessagingCatalogPlatform.From, dropping unnamed and repeated entries, and Matches then
 * filters them by search text. Install replies become MessagingCatalogInstallResult. Update
 * replies combine a hot_served flag with an optional live object into MessagingUpdateResult, whose
 * derived properties choose between applied, awaiting credentials, and needing a restart.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;

namespace Taltedex.Core.BotPages;

/// <summary>
/// One messaging platform available to install from the catalog.
/// Pure value type; constructed from JSON.
/// </summary>
public sealed record MessagingCatalogPlatform(
    string Name,
    string Title = "",
    string Summary = "",
    string Badge = "verified",
    string Disclosure = "",
    string Blocked = "",
    string BlockedReason = "",
    string InstallCommand = "")
{
    /// <summary>True when the API marks the platform as blocked.</summary>
    public bool IsBlocked => !string.IsNullOrWhiteSpace(Blocked);

    /// <summary><c>Official</c> when the badge is <c>official</c>, otherwise <c>Verified</c>.</summary>
    public string BadgeWord =>
        Badge.Equals("official", StringComparison.OrdinalIgnoreCase) ? "Official" : "Verified";

    /// <summary>
    /// Returns null when the name is missing or only whitespace, and List relies on this to drop
    /// such entries; only the name is trimmed. An empty title falls back to the name and an empty
    /// badge to "verified", so an entry holding only "name": "slack" gets Title "slack" and
    /// BadgeWord "Verified".
    /// </summary>
    public static MessagingCatalogPlatform? From(JsonNode json)
    {
        var name = PagesRest.PgString(J.Get(json, "name"))?.Trim();
        if (string.IsNullOrEmpty(name))
            return null;

        var title = J.Str(json, "title") ?? "";
        var badge = J.Str(json, "badge") ?? "";
        return new MessagingCatalogPlatform(
            name,
            title.Length == 0 ? name : title,
            J.Str(json, "summary") ?? "",
            badge.Length == 0 ? "verified" : badge,
            J.Str(json, "disclosure") ?? "",
            J.Str(json, "blocked") ?? "",
            J.Str(json, "blocked_reason") ?? "",
            J.Str(json, "install_command") ?? "");
    }

    /// <summary>
    /// Available platforms from <c>GET /api/messaging/catalog</c>, dropping entries with a blank name
    /// and de-duplicating by name (case-sensitive).
    /// </summary>
    public static IReadOnlyList<MessagingCatalogPlatform> List(JsonNode json)
    {
        // seen.Add returns false for a name already added, so only the first entry with a given
        // name is kept; "Slack" and "slack" are both kept because the default string comparer is
        // case-sensitive.
        var seen = new HashSet<string>();
        var added = new List<MessagingCatalogPlatform>();
        added.AddRange((J.Arr(json, "available") ?? new JsonArray())
            .Select(From)
            .OfType<MessagingCatalogPlatform>()
            .Where(c => seen.Add(c.Name)));
        return new ValueList<MessagingCatalogPlatform>(added);
    }

    /// <summary>Case-insensitive match against the platform name, display title, or blurb.</summary>
    public bool Matches(string query)
    {
        // The trimmed query is matched as one substring and is not split into words, so "tele
        // gram" does not match "telegram"; a blank query matches every platform.
        var words = query.Trim().ToLowerInvariant();
        if (words.Length == 0)
            return true;

        return new[] { Name, Title, Summary }.Any(s => s.ToLowerInvariant().Contains(words));
    }
}

/// <summary><c>POST /api/messaging/platforms/install</c> — <c>error</c> maps to the user-facing install message.</summary>
public sealed record MessagingCatalogInstallResult(
    bool Ok,
    string? PluginName = null,
    IReadOnlyList<string>? Platforms = null,
    string? Error = null,
    string? InstallCommand = null,
    IReadOnlyList<string>? Warnings = null)
{
    /// <summary>
    /// These never return null, even for a record built without Platforms or Warnings.
    /// </summary>
    public IReadOnlyList<string> RegisteredPlatforms => Platforms ?? Array.Empty<string>();
    public IReadOnlyList<string> WarningList => Warnings ?? Array.Empty<string>();

    public static MessagingCatalogInstallResult From(JsonNode json)
    {
        // A blank error or install_command becomes null after trimming, so callers only need a
        // null check; a missing ok counts as false.
        var err = J.Str(json, "error")?.Trim();
        var cmd = J.Str(json, "install_command")?.Trim();
        var ok = J.Bool(json, "ok") ?? false;
        var plugin = PagesRest.PgString(J.Get(json, "plugin_name"));
        var platforms = new List<string>();
        // Platform names go through PagesRest.PgString and warnings through J.AsString, and both
        // drop null or empty items; a missing array gives an empty list rather than null.
        platforms.AddRange((J.Arr(json, "platforms") ?? new JsonArray())
            .Select(PagesRest.PgString)
            .Where(s => !string.IsNullOrEmpty(s))
            .OfType<string>());
        var platformList = new ValueList<string>(platforms);

        var w = new List<string>();
        w.AddRange((J.Arr(json, "warnings") ?? new JsonArray())
            .Select(J.AsString)
            .Where(s => !string.IsNullOrEmpty(s))
            .OfType<string>());

        return new MessagingCatalogInstallResult(
            Ok: ok,
            PluginName: plugin,
            Platforms: platformList,
            Error: string.IsNullOrEmpty(err) ? null : err,
            InstallCommand: string.IsNullOrEmpty(cmd) ? null : cmd,
            Warnings: new ValueList<string>(w));
    }
}

/// <summary>
/// The <c>live</c> object on the install/update envelopes — whether the running agent applied the change,
/// with an optional state and detail.
/// </summary>
public sealed record MessagingLiveApply(bool Applied, string? State = null, string? Detail = null)
{
    public static MessagingLiveApply? From(JsonNode? json)
    {
        // Anything other than a JSON object, including null or a bare string, means no live
        // information, so AppliedLive falls back to HotServed.
        if (json is not JsonObject)
            return null;
        // A missing applied counts as false; state and detail stay null when absent.
        return new MessagingLiveApply(
            J.Bool(json, "applied") ?? false,
            J.Str(json, "state"),
            J.Str(json, "detail"));
    }
}

/// <summary>
/// The normalized outcome of applying a <c>/api/messaging/platforms/install</c> or
/// <c>/update</c> write to an agent that is already running: an existing agent that serves the change,
/// one that still needs credentials, or one that needs a start/restart.
/// </summary>
public sealed record MessagingUpdateResult(bool HotServed = false, MessagingLiveApply? Live = null)
{
    /// <summary>True when the running agent already serves the change (either picked up instantly or after the live apply).</summary>
    public bool AppliedLive => Live?.Applied ?? HotServed;

    /// <summary>
    /// The change did not reach a running agent because the platform needs credentials first — a normal
    /// post-install state, not a failure.
    /// </summary>
    public bool NeedsCredentials =>
        string.Equals(Live?.State?.Trim(), "not_configured", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Needs a (re)start: the change is neither served by the running agent nor waiting on credentials.
    /// </summary>
    public bool RequiresRestart => !NeedsCredentials && !AppliedLive;

    /// <summary>The apply-failure detail to mention; null when the live apply succeeded or gave no detail.</summary>
    public string? RestartDetail
    {
        get
        {
            // For applied false with detail "  port in use ", this returns "port in use"; when
            // Live is null or applied is true, the detail is ignored.
            if (Live is { Applied: false } && Live.Detail?.Trim() is { Length: > 0 } detail)
                return detail;
            return null;
        }
    }

    /// <summary>
    /// For {"hot_served": true, "live": {"applied": false, "state": "not_configured"}}, Live
    /// overrides the flag, so AppliedLive is false, NeedsCredentials is true and RequiresRestart is
    /// false.
    /// </summary>
    public static MessagingUpdateResult From(JsonNode json) => new(
        J.Bool(json, "hot_served") ?? false,
        MessagingLiveApply.From(J.Get(json, "live")));
}
