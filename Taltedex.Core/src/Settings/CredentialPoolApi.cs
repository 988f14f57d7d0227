/*
 * Wraps the host's credential-pool and model-options endpoints over a shared gateway session.
 * Every request carries an optional profile query parameter from the constructor, left out when
 * the profile is null or empty. The add and remove calls share one way of handling the answer. An
 * empty successful body is read as an empty object, and anything else goes through
 * GatewaySession.Require. An explicit false "ok" flag then raises SettingsSaveRefused before the
 * result is parsed.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using Taltedex.Core.Composer;
using Taltedex.Core.Net;

namespace Taltedex.Core.Settings;

/// <summary>
/// Credential-pool endpoint lanes: GET/POST/DELETE /api/credentials/pool,
/// plus the read-only usage catalog.
/// </summary>
public sealed class CredentialPoolApi : ICredentialPoolApi
{
    private readonly GatewaySession _session;
    private readonly string? _profile;

    public CredentialPoolApi(GatewaySession session, string? profile = null)
    {
        _session = session;
        _profile = profile;
    }

    /// <summary>
    /// Passes null instead of an empty list when no profile is set; the list is rebuilt on each
    /// access.
    /// </summary>
    private IEnumerable<KeyValuePair<string, string>>? Query => string.IsNullOrEmpty(_profile)
        ? null
        : [new KeyValuePair<string, string>("profile", _profile)];

    /// <summary>
    /// GET /api/credentials/pool — every provider row.
    /// </summary>
    public async Task<IReadOnlyList<CredentialPoolProvider>> ListPoolsAsync(CancellationToken ct = default)
    {
        JsonNode? root = await _session.GetJsonAsync("/api/credentials/pool", Query, ct: ct);
        return CredentialPoolProvider.ParseList(root);
    }

    /// <summary>
    /// POST /api/credentials/pool. A failed answer surfaces through
    /// GatewaySession.Require; an explicit "ok": false is refused.
    /// </summary>
    public async Task<CredentialPoolAddResult> AddApiKeyAsync(
        string provider, string apiKey, string? label = null, CancellationToken ct = default)
    {
        var body = new JsonObject { ["provider"] = provider, ["api_key"] = apiKey };
        // The label is trimmed and sent only when non-empty, so a blank label leaves the field out
        // of the body entirely.
        string trimmedLabel = (label ?? "").Trim();
        if (trimmedLabel.Length > 0)
        {
            body["label"] = trimmedLabel;
        }
        HttpAnswer answer = await _session.SendAsync(
            System.Net.Http.HttpMethod.Post, "/api/credentials/pool", Query, body, ct: ct);
        // A successful answer with an empty body skips Require and becomes an empty object, so a
        // bare success still parses. A failed answer, or any answer with a body, goes through
        // Require.
        JsonNode? node = !answer.Ok || answer.Body.Length > 0
            ? GatewaySession.Require(answer)
            : new JsonObject();
        // Only an explicit false is refused; a missing "ok" or any other value falls through to
        // parsing.
        if (node is JsonObject success && J.Bool(success, "ok") == false)
        {
            throw new SettingsSaveRefused();
        }
        return CredentialPoolAddResult.Parse(node);
    }

    /// <summary>
    /// DELETE /api/credentials/pool/{provider}/{index}. A failed answer
    /// surfaces through GatewaySession.Require; an explicit "ok": false is
    /// refused.
    /// </summary>
    public async Task<CredentialPoolRemoveResult> RemoveEntryAsync(
        string provider, int index, CancellationToken ct = default)
    {
        // The provider is percent-escaped, so a slash or space in it stays within one path
        // segment; the index is written as a plain integer.
        string path = $"/api/credentials/pool/{Uri.EscapeDataString(provider)}/{index}";
        HttpAnswer answer = await _session.SendAsync(
            System.Net.Http.HttpMethod.Delete, path, Query, ct: ct);
        JsonNode? node = !answer.Ok || answer.Body.Length > 0
            ? GatewaySession.Require(answer)
            : new JsonObject();
        if (node is JsonObject success && J.Bool(success, "ok") == false)
        {
            throw new SettingsSaveRefused();
        }
        return CredentialPoolRemoveResult.Parse(node);
    }

    /// <summary>
    /// The read-only usage-limit catalog from GET /api/model/options with
    /// explicit_only=1. Fail-soft: any failure yields null.
    /// </summary>
    public async Task<ModelOptions?> LoadUsageCatalogAsync(CancellationToken ct = default)
    {
        // explicit_only is always sent first, and the profile is appended only when set, since the
        // shared Query property cannot carry both.
        var query = new List<KeyValuePair<string, string>> { new("explicit_only", "1") };
        if (!string.IsNullOrEmpty(_profile))
        {
            query.Add(new KeyValuePair<string, string>("profile", _profile));
        }
        try
        {
            JsonNode? root = await _session.GetJsonAsync("/api/model/options", query, ct: ct);
            return ModelOptions.Parse(root);
        }
        catch (Exception)
        {
            return null;
        }
    }
}
