/*
 * Wraps the gateway's model endpoints: it reads the main model, the provider options and the
 * helper-model assignments, saves model choices, and reads and saves mixture-of-agents settings.
 * Every request carries the same profile query, built from the profile given at construction. Each
 * reply goes through GatewaySession.Require, except a successful empty body on a save. The records
 * below turn OAuth link, login-start and poll JSON into values, returning null or falling back to
 * defaults when fields are missing.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using Taltedex.Core.Net;
namespace Taltedex.Core.Settings;
/// <summary>Model picker settings (<c>GET /api/model/info</c> and related endpoints).</summary>
public sealed class ModelSettingsApi
{
    private readonly GatewaySession _session;
    private readonly string? _profile;

    public ModelSettingsApi(GatewaySession session, string? profile = null)
    {
        _session = session;
        _profile = profile;
    }

    /// <summary>
    /// No query is sent when the profile is blank or exactly "default" (case-sensitive). Any other
    /// value is trimmed, so " work " sends profile=work. The check runs before trimming, so "
    /// default " still sends profile=default.
    /// </summary>
    private IReadOnlyList<KeyValuePair<string, string>> ProfileQuery =>
        string.IsNullOrWhiteSpace(_profile) || string.Equals(_profile, "default", StringComparison.Ordinal)
            ? Array.Empty<KeyValuePair<string, string>>()
            : new[] { new KeyValuePair<string, string>("profile", _profile.Trim()) };

    public async Task<MainModelInfo> GetModelInfoAsync(CancellationToken ct = default) =>
        MainModelInfo.Parse(GatewaySession.Require(
            await _session.SendAsync(HttpMethod.Get, "/api/model/info", ProfileQuery, ct: ct)));

    public async Task<IReadOnlyList<ModelProviderOption>> GetModelOptionsAsync(CancellationToken ct = default)
    {
        // explicit_only always comes first, with the profile pair, if any, after it.
        var query = new List<KeyValuePair<string, string>> { new("explicit_only", "1") };
        query.AddRange(ProfileQuery);
        var root = GatewaySession.Require(
            await _session.SendAsync(HttpMethod.Get, "/api/model/options", query, ct: ct));
        var providers = new List<ModelProviderOption>();
        // A missing providers array counts as empty, and OfType drops the entries that Parse
        // returns as null.
        providers.AddRange((J.Arr(root, "providers") ?? new JsonArray())
            .Select(ModelProviderOption.Parse)
            .OfType<ModelProviderOption>());
        return providers;
    }

    public async Task<IReadOnlyList<AuxiliaryAssignment>> GetAuxiliaryModelsAsync(CancellationToken ct = default)
    {
        var root = GatewaySession.Require(
            await _session.SendAsync(HttpMethod.Get, "/api/model/auxiliary", ProfileQuery, ct: ct));
        var tasks = new List<AuxiliaryAssignment>();
        tasks.AddRange((J.Arr(root, "tasks") ?? new JsonArray())
            .Select(AuxiliaryAssignment.Parse)
            .OfType<AuxiliaryAssignment>());
        return tasks;
    }

    public async Task<JsonNode> SetModelAsync(string scope, string provider, string model,
        string? task = null, string? baseUrl = null, bool confirmExpensive = false, CancellationToken ct = default)
    {
        var body = new JsonObject { ["scope"] = scope, ["provider"] = provider, ["model"] = model };
        // The task, base URL and confirmation flag are added only when present, so they are left
        // out rather than sent as empty or false.
        if (!string.IsNullOrEmpty(task)) body["task"] = task;
        if (!string.IsNullOrEmpty(baseUrl)) body["base_url"] = baseUrl;
        if (confirmExpensive) body["confirm_expensive_model"] = true;
        var ans = await _session.SendAsync(HttpMethod.Post, "/api/model/set", ProfileQuery, body, ct: ct);
        // A successful empty reply becomes an empty object instead of going through Require, so
        // neither check below throws for it.
        var res = ans.Ok && ans.Body.Length == 0
            ? new JsonObject()
            : GatewaySession.Require(ans);
        // This check comes before the ok check. A caller that catches this exception can call
        // again with confirmExpensive set to true.
        if (J.Bool(res, "confirm_required") == true)
        {
            throw new ModelConfirmRequiredException(
                J.Text(res, "confirm_message") ?? "This model costs more than most. Use it anyway?");
        }
        // Only an explicit false is refused. A reply with no ok field is returned as it is.
        if (J.Bool(res, "ok") == false) throw new SettingsSaveRefused();
        return res;
    }

    public async Task<JsonNode> GetMoaAsync(CancellationToken ct = default) =>
        GatewaySession.Require(await _session.SendAsync(HttpMethod.Get, "/api/model/moa", ProfileQuery, ct: ct));

    public async Task<JsonNode> SetMoaAsync(JsonNode body, CancellationToken ct = default)
    {
        // The body is deep-cloned, so the request gets its own copy and the caller's node is not
        // shared with it.
        var ans = await _session.SendAsync(HttpMethod.Put, "/api/model/moa", ProfileQuery, body.DeepClone(), ct: ct);
        var res = ans.Ok && ans.Body.Length == 0
            ? new JsonObject()
            : GatewaySession.Require(ans);
        if (J.Bool(res, "ok") == false) throw new SettingsSaveRefused();
        return res;
    }
}

/// <summary>OAuth account link shown on a provider catalog row.</summary>
public sealed record OAuthAccountLink(string Label, string Url)
{
    public static OAuthAccountLink? Parse(JsonNode? json)
    {
        var label = J.Str(json, "label")?.Trim();
        var url = J.Str(json, "url")?.Trim();
        if (string.IsNullOrEmpty(label) || string.IsNullOrEmpty(url)) return null;
        if (!url.StartsWith("https://", StringComparison.OrdinalIgnoreCase)
            && !url.StartsWith("http://", StringComparison.OrdinalIgnoreCase))
        {
            return null;
        }
        return new OAuthAccountLink(label, url);
    }
}

/// <summary>Start of an OAuth login session on the gateway.</summary>
public sealed record OAuthStartSession(
    string SessionId, string Flow, string? AuthUrl, string? UserCode, int? ExpiresIn)
{
    public static OAuthStartSession? Parse(JsonNode? json)
    {
        var sid = J.Str(json, "session_id")?.Trim();
        // Without a session id there is nothing to poll, so the whole reply is rejected.
        if (string.IsNullOrEmpty(sid)) return null;
        var flow = J.Str(json, "flow")?.Trim();
        if (string.IsNullOrEmpty(flow)) flow = "pkce";
        // ?? moves on only when a field is missing, not when it is empty. So auth_url "" stops the
        // chain, and the empty value is turned into null below.
        var auth = J.Str(json, "auth_url")?.Trim()
            ?? J.Str(json, "verification_uri_complete")?.Trim()
            ?? J.Str(json, "verification_uri")?.Trim();
        var code = J.Str(json, "user_code")?.Trim();
        // expires_in is cast to int, and it stays null when absent.
        int? exp = J.Int(json, "expires_in") is { } e ? (int)e : null;
        return new OAuthStartSession(sid, flow, string.IsNullOrEmpty(auth) ? null : auth,
            string.IsNullOrEmpty(code) ? null : code, exp);
    }
}

/// <summary>Poll result for a gateway OAuth session.</summary>
public sealed record OAuthPollResult(string Status, string? Error, string? Message)
{
    /// <summary>
    /// The comparison is case-sensitive, but Parse lowercases the status first.
    /// </summary>
    public bool IsApproved =>
        Status is "approved" or "ok";

    public bool IsPending => Status == "pending";

    public static OAuthPollResult Parse(JsonNode? json)
    {
        var status = J.Str(json, "status")?.Trim().ToLowerInvariant();
        if (string.IsNullOrEmpty(status))
        {
            // A reply with no status is approved when ok is true, and an error otherwise.
            status = J.Bool(json, "ok") == true ? "approved" : "error";
        }
        var err = J.Str(json, "error")?.Trim();
        var msg = J.Str(json, "message")?.Trim();
        // detail is used only when message is absent. An empty message gives null without falling
        // back to detail.
        if (msg is null) msg = J.Str(json, "detail")?.Trim();
        return new OAuthPollResult(status,
            string.IsNullOrEmpty(err) ? null : err,
            string.IsNullOrEmpty(msg) ? null : msg);
    }
}
