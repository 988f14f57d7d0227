using System.Collections.Concurrent;
using System.Net.Http;
using System.Text.Json;
using System.Text.Json.Nodes;
using Taltedex.Core.Bots;
using Taltedex.Core.Net;

namespace Taltedex.Core.Sessions;

/// <summary>
/// Session renames and deletes, fenced on the session's runtime revision and
/// generation, with one retry on a revision or generation conflict.
/// </summary>
public static class SessionWrite
{
    /// <summary>
    /// Concurrency identity for one mutation intent. Revision is the session's
    /// `runtime_revision`; Generation is its `runtime_generation`, when the gateway
    /// reports one.
    /// An identity whose answer never arrived is kept, so sending the same mutation
    /// again reuses its request_id.
    /// </summary>
    public sealed record Identity(string RequestId, long Revision, long? Generation);

    /// <summary>One pending operation per account, profile, session, method, and payload.</summary>
    static readonly ConcurrentDictionary<string, Identity> Pending = new();

    /// <summary>
    /// Snapshot-then-send, retried once on a revision or generation conflict.
    /// </summary>
    public static Task<RestAnswer> PatchAsync(
        IListsGateway gw,
        string id,
        string? profile,
        JsonObject fields,
        CancellationToken ct = default)
    {
        // Cloned so adding the profile never alters the caller's fields. The profile goes into the
        // body, so the payload key below differs for each profile.
        var body = (JsonObject)fields.DeepClone();
        if (profile is not null) body["profile"] = profile;
        return FencedAsync(
            gw, id, profile, "PATCH", body.ToJsonString(),
            identity =>
            {
                // Each attempt starts from a fresh copy, so `body` never carries fence fields. A
                // later unfenced send, with a null identity, therefore sends no stale request_id
                // or expected_revision.
                var withFence = (JsonObject)body.DeepClone();
                if (identity is not null)
                {
                    withFence["request_id"] = identity.RequestId;
                    withFence["expected_revision"] = identity.Revision;
                    if (identity.Generation is long g)
                        withFence["expected_generation"] = g;
                }
                return gw.RestAsync(HttpMethod.Patch, PathOf(id), Query(profile), withFence, ct);
            }, ct);
    }

    public static Task<RestAnswer> DeleteAsync(
        IListsGateway gw, string id, string? profile, CancellationToken ct = default) =>
        FencedAsync(
            gw, id, profile, "DELETE", "",
            identity =>
            {
                // Query returns a new list on each call, so the fence parameters never pile up
                // across attempts.
                var query = Query(profile);
                if (identity is not null)
                {
                    query.Add(new("request_id", identity.RequestId));
                    query.Add(new("expected_revision", identity.Revision.ToString()));
                    if (identity.Generation is long g)
                        query.Add(new("expected_generation", g.ToString()));
                }
                return gw.RestAsync(HttpMethod.Delete, PathOf(id), query, null, ct);
            }, ct);

    /// <summary>
    /// One mutation is one intent. The identity is minted once and held under a key
    /// of account, profile, session, method, and payload; a mutation whose send threw
    /// keeps it, so sending it again carries the same request_id.
    ///
    /// A 409 that is not a revision or generation conflict, or a conflict on the
    /// second attempt, and every other unsuccessful answer is raised without a retry.
    /// </summary>
    static async Task<RestAnswer> FencedAsync(
        IListsGateway gw,
        string id,
        string? profile,
        string method,
        string payload,
        Func<Identity?, Task<RestAnswer>> send,
        CancellationToken ct)
    {
        // The unit separator keeps the parts apart: profile "a" with id "bc" gives a different
        // owner from profile "ab" with id "c". A null profile and an empty profile share one
        // owner.
        var owner = string.Join("\x1F", gw.AccountId, profile ?? "", id);
        // The owner prefix is what the success path matches to drop every pending entry for this
        // session.
        var key = owner + "\x1F" + method + "\x1F" + payload;

        // There are at most two attempts. The second runs only after a revision or generation
        // conflict on the first.
        for (var attempt = 0; attempt < 2; attempt++)
        {
            // A stored identity means an earlier send of this exact mutation threw before any
            // answer arrived. It is reused without a new snapshot.
            if (!Pending.TryGetValue(key, out var identity))
            {
                // Every fresh identity confirms the current revision first.
                // A gateway that has no snapshot for this session, or does not allow
                // the route, gets the mutation unfenced.
                var snapshot = await gw.RestAsync(
                    HttpMethod.Get,
                    PathOf(id) + "/mutation-snapshot",
                    Query(profile), null, ct);
                switch (snapshot.Status)
                {
                    // The mutation is sent without a fence. Ensure still raises if that send is
                    // unsuccessful.
                    case 404 or 405:
                        return Ensure(await send(null));
                }
                var snap = snapshot.Json;
                bool exists;
                long revision;
                if (snapshot.Ok
                    && RosterText.Bool(snap?["exists"]) is bool e
                    && RosterText.Count(snap?["runtime_revision"]) is long r)
                { exists = e; revision = r; }
                else
                {
                    // Not an answer we can act on. Send the mutation unfenced, as
                    // before, rather than failing a rename to protect a delete.
                    return Ensure(await send(null));
                }
                if (!exists)
                {
                    // Already gone. A delete has nothing left to do; a PATCH fails,
                    // because writing a vanished session is as wrong as deleting one.
                    return method == "DELETE"
                        ? new RestAnswer(200, """{"ok":true,"already_absent":true}""")
                        : throw new GatewayException(
                            "http",
                            "The gateway answered 404.",
                            404, """{"detail":"not_found"}""");
                }
                // The generation is optional. When it is null, no expected_generation is sent.
                var generation = RosterText.Count(snap?["runtime_generation"]);
                identity = new Identity(
                    Guid.NewGuid().ToString("D"), revision, generation);
                // The identity is stored before sending, so a send that throws leaves it here for
                // the next try of the same mutation.
                Pending[key] = identity;
            }

            RestAnswer answer;
            // If send throws, the key stays in Pending and the request_id survives for a repeat.
            try { answer = await send(identity); }
            catch (GatewayException) { throw; }

            // The entry is removed once any answer arrives, successful or not. A conflict retry
            // therefore mints a new identity from a new snapshot.
            Pending.TryRemove(key, out _);
            if (answer.Ok)
            {
                // Any other entry for this session was fenced on a revision that this
                // write has now moved past; it would fence every later write as stale,
                // so drop the owner's entries (all methods and payloads).
                foreach (var k in Pending.Keys.Where(k => k.StartsWith(owner + "\x1F", StringComparison.Ordinal)).ToList())
                    Pending.TryRemove(k, out _);
                return answer;
            }
            var detail = Detail(answer);
            // Only the first attempt retries. A conflict on the second attempt falls through to
            // Ensure and is raised.
            if (attempt == 0 && answer.Status == 409
                && (detail == "revision_conflict" || detail == "stale_generation"))
                continue;
            return Ensure(answer);
        }

        throw new GatewayException(
            "http", "The gateway answered 409.", 409,
            """{"detail":"revision_conflict"}""");
    }

    /// <summary>Raise an unsuccessful answer as a gateway exception.</summary>
    static RestAnswer Ensure(RestAnswer a)
    {
        // The exception message prefers the envelope's detail text. It falls back to the status
        // code only when the detail is missing or empty.
        if (!a.Ok) throw new GatewayException(
            "http",
            Detail(a) is { Length: > 0 } d ? d : $"The gateway answered {a.Status}.",
            a.Status, a.Body);
        return a;
    }

    /// The envelope's "detail" as text -- the value, not its JSON encoding.
    public static string? Detail(RestAnswer a) =>
        a.Json?["detail"] is JsonValue v ? RosterText.Text(v) : null;

    /// <summary>
    /// The id is escaped so a slash or '?' inside it stays part of one path segment.
    /// </summary>
    public static string PathOf(string id) => "/api/sessions/" + Uri.EscapeDataString(id);

    static List<KeyValuePair<string, string>> Query(string? profile)
    {
        var query = new List<KeyValuePair<string, string>>();
        // A null profile leaves the parameter out entirely.
        if (profile is not null) query.Add(new("profile", profile));
        return query;
    }
}
