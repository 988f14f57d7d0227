using System.Net.Http;
using System.Text.Json.Nodes;
using Taltedex.Core.Kanban;
using Taltedex.Core.Net;

namespace Taltedex.Core.Coding;

/// <summary>
/// The Gateway's coding-chat PR routes.
/// </summary>
public sealed class CodingApi
{
    public const string Base = "/api/plugins/ixdazo-push/sessions";
    public CodingApi(IPagesRest rest) => Rest = rest;
    public IPagesRest Rest { get; }

    /// <summary>
    /// Batch lookup. If the Gateway returns <c>statuses</c> keyed by
    /// <c>{profile}:{id}</c> use that; otherwise fall back to a flat
    /// <c>items</c> array.
    /// </summary>
    public async Task<Dictionary<string, SessionPRStatus>> FetchPRStatusAsync(
        IReadOnlyList<(string Profile, string SessionId)> sessions,
        bool fresh = false, bool detail = false, CancellationToken ct = default)
    {
        // Keys are "{profile}:{id}" and compare case-sensitively.
        var result = new Dictionary<string, SessionPRStatus>(StringComparer.Ordinal);
        // An empty batch returns at once and makes no request.
        if (sessions.Count == 0) return result;

        var body = new JsonObject
        {
            ["sessions"] = new JsonArray(sessions
                .Select(s => (JsonNode)new JsonObject { ["profile"] = s.Profile, ["id"] = s.SessionId })
                .ToArray()),
        };
        if (fresh) body["fresh"] = true;
        // Detail is only requested for batches of four or fewer. Larger batches ask without it,
        // and no error is raised.
        if (detail && sessions.Count <= 4) body["detail"] = true;

        var response = await Rest.JsonAsync(HttpMethod.Post, $"{Base}/pr-status", body: body, ct: ct);
        // The keyed "statuses" map wins. "items" is read only when that map is absent, and its
        // keys are used exactly as sent.
        if (J.Obj(response, "statuses") is { } statusMap)
        {
            foreach (var (key, node) in statusMap)
                result[key] = PRFacts.ParseStatus(node);
        }
        else if (J.Arr(response, "items") is { } items)
        {
            foreach (var item in items)
            {
                var profile = J.Text(item, "profile");
                var id = J.Text(item, "id");
                // Items missing either part of the key are skipped. For a repeated key, the later
                // item overwrites the earlier one.
                if (profile is null || id is null) continue;
                // The status may be nested under "status" or be the item itself.
                result[$"{profile}:{id}"] = PRFacts.ParseStatus(J.Get(item, "status") ?? item);
            }
        }
        return result;
    }

    /// <summary>
    /// List saved host repositories. If the Gateway returns <c>repos</c>,
    /// use that; otherwise accept a bare JSON array.
    /// </summary>
    public async Task<IReadOnlyList<SessionPRRepo>> ListReposAsync(CancellationToken ct = default)
    {
        var response = await Rest.JsonAsync(HttpMethod.Get, $"{Base}/pr-repos", ct: ct);
        // This accepts a "repos" wrapper or a bare array. Any other shape gives an empty list.
        var arr = J.Arr(response, "repos") ?? response as JsonArray ?? new JsonArray();
        var list = new List<SessionPRRepo>();
        // Entries that From cannot parse are dropped rather than failing the whole list.
        list.AddRange(arr.Select(SessionPRRepo.From).OfType<SessionPRRepo>());
        return list.AsReadOnly();
    }

    /// <summary>
    /// Create/overwrite one saved repository. Tolerates a <c>{repo:…}</c>
    /// envelope or a bare object in the response; falls back to the input.
    /// Throws <see cref="SessionPRRepoException"/> mapping Gateway errors to
    /// friendly strings.
    /// </summary>
    public async Task<SessionPRRepo> SaveRepoAsync(SessionPRRepo repo, CancellationToken ct = default)
    {
        // Every failure is rethrown as SessionPRRepoException, so callers handle one type.
        try
        {
            var response = await Rest.JsonAsync(HttpMethod.Put, $"{Base}/pr-repos", body: repo.Wire(), ct: ct);
            // If the reply holds no parsable repository, the repository that was sent is returned.
            return SessionPRRepo.From(J.Get(response, "repo") ?? response) ?? repo;
        }
        catch (Exception e) { throw ClassifyRepoError(e); }
    }

    public async Task DeleteRepoAsync(string project, CancellationToken ct = default)
    {
        try
        {
            await Rest.JsonAsync(HttpMethod.Delete, $"{Base}/pr-repos",
                query: new[] { new KeyValuePair<string, string>("project", project) }, ct: ct);
        }
        catch (Exception e) { throw ClassifyRepoError(e); }
    }

    /// <summary>
    /// Mark one session's PR as closed (<c>closed = true</c>) or reopen it
    /// (<c>closed = false</c>); returns the resolved status.
    /// Throws on failure so the caller can revert its optimistic override.
    /// </summary>
    public async Task<SessionPRStatus?> MarkClosedAsync(
        string profile, string sessionId, bool closed, CancellationToken ct = default)
    {
        var body = new JsonObject { ["profile"] = profile, ["id"] = sessionId, ["closed"] = closed };
        // Unlike the repo routes, errors here propagate unwrapped.
        var response = await Rest.JsonAsync(HttpMethod.Put, $"{Base}/pr-mark", body: body, ct: ct);
        return response is null ? null : PRFacts.ParseStatus(J.Get(response, "status") ?? response);
    }

    private static SessionPRRepoException ClassifyRepoError(Exception e)
    {
        // This is checked first, so an unknown route reports the add-on message rather than a
        // generic HTTP one.
        if (KanbanRest.IsUnknownRoute(e))
            return new SessionPRRepoException(SessionPRRepoErrorKind.OlderAddOn,
                "Not available on this Taltedex. Updating Taltedex may add it.");

        if (e is GatewayException { Code: "http" } ge)
        {
            // "error" is preferred over "code". A missing body yields "" and falls to the default
            // case.
            var body = J.Str(J.Parse(ge.Body ?? ""), "error")
                       ?? J.Str(J.Parse(ge.Body ?? ""), "code") ?? "";
            switch (body)
            {
                case "not_a_repository":
                    return new SessionPRRepoException(SessionPRRepoErrorKind.NotARepository,
                        "That folder isn’t a Git repository.");
                case "invalid_public_repo":
                    return new SessionPRRepoException(SessionPRRepoErrorKind.InvalidPublicRepo,
                        "Enter the repository as owner/repo (for example, acme/widget).");
                default:
                    return new SessionPRRepoException(SessionPRRepoErrorKind.Other,
                        KanbanRest.Reason(e));
            }
        }

        // Gateway offline or timeout codes and raw HttpRequestException all map to the same
        // reachability message.
        if (e is GatewayException { Code: "offline" or "timeout" } or HttpRequestException)
            return new SessionPRRepoException(SessionPRRepoErrorKind.Offline,
                "Couldn’t reach your gateway. Check that it’s running, then try again.");

        return new SessionPRRepoException(SessionPRRepoErrorKind.Other, KanbanRest.Reason(e));
    }
}
