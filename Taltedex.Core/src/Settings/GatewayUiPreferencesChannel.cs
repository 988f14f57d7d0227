/*
 * Sends preference reads and patches to a remote route and turns each answer into a snapshot or a
 * typed failure. ReadAsync and PatchAsync both go through the one send delegate, with the same
 * fixed path and a 15-second timeout, and both hand the answer to ParseResponse. ParseResponse
 * checks the status before it looks at the body, so a non-2xx answer never reaches JSON parsing.
 */
using System.Text.Json.Nodes;
using Taltedex.Core.Net;

namespace Taltedex.Core.Settings;

/// <summary>
/// Remote channel: the chat Gateway's window-preferences route
/// (<c>/api/ui-preferences</c>) over the active <see cref="GatewaySession"/>.
///
/// Status mapping:
///  - 404 / 405 / 501 → <see cref="UiPreferencesChannelException"/>
///    <c>.Unsupported</c>;
///  - 401 / 403 → Unauthorized;
///  - 409 / 423 / 503 → Busy;
///  - any other non-2xx → Failed.
/// </summary>
public sealed class GatewayUiPreferencesChannel : IUiPreferencesChannel
{
    /// <summary>
    /// Issues one request to the settings route. Injectable so the wire mapping is
    /// unit-testable; the production wiring is the account's single
    /// <see cref="GatewaySession.SendAsync"/>.
    /// </summary>
    public delegate Task<HttpAnswer> SendHttp(
        HttpMethod method, string path, JsonNode? body, TimeSpan timeout, CancellationToken ct);

    /// <summary>
    /// Every request goes through this delegate. The session constructor binds it to SendAsync with
    /// the gateway flag set and a null for the extra argument.
    /// </summary>
    private readonly SendHttp _send;

    public string ChannelId { get; }

    public GatewayUiPreferencesChannel(GatewaySession session)
        : this(session.Account.Key,
               (m, p, b, t, ct) => session.SendAsync(m, p, null, b, t, refreshOn401: true, ct: ct))
    {
    }

    public GatewayUiPreferencesChannel(string accountKey, SendHttp send)
    {
        // The "http:" prefix keeps these ids apart from the local channel's "file:" ids.
        ChannelId = "http:" + accountKey;
        _send = send;
    }

    /// <summary>
    /// The remote store offers no stat, so this always returns null.
    /// </summary>
    public UiPreferencesFileStore.FileStat? QuickStat() => null;

    public async Task<UiPreferencesSnapshot> ReadAsync(CancellationToken ct = default)
        => ParseResponse(await _send(HttpMethod.Get, "/api/ui-preferences", null,
                                     TimeSpan.FromSeconds(15), ct));

    public async Task<UiPreferencesSnapshot> PatchAsync(
        IReadOnlyDictionary<string, string> values, bool seed, CancellationToken ct = default)
    {
        var dict = new JsonObject();
        // A null value is written as an explicit JSON null rather than dropped, so the key still
        // appears in the body.
        foreach (var (k, v) in values) dict[k] = v is null ? null : JsonValue.Create(v);
        // The body has the shape {"values": {key: value, ...}, "seed": seed}.
        var body = new JsonObject { ["values"] = dict, ["seed"] = seed };
        return ParseResponse(await _send(HttpMethod.Patch, "/api/ui-preferences", body,
                                         TimeSpan.FromSeconds(15), ct));
    }

    /// <summary>Maps one route answer onto snapshots / typed failures per the status set.</summary>
    private static UiPreferencesSnapshot ParseResponse(HttpAnswer answer)
    {
        // 404 / 405 / 501: the live chat Gateway predates the route — unsupported.
        if (answer.Status is 404 or 405 or 501)
            throw new UiPreferencesChannelException(UiPreferencesChannelFailure.Unsupported);
        if (answer.Status is 401 or 403)
            throw new UiPreferencesChannelException(UiPreferencesChannelFailure.Unauthorized);
        if (answer.Status is 409 or 423 or 503)
            throw new UiPreferencesChannelException(UiPreferencesChannelFailure.Busy);
        // The three specific status sets are checked first, so only the remaining codes land here.
        // For example, a 500 becomes Failed with the message "HTTP 500".
        if (!answer.Ok)
            throw new UiPreferencesChannelException(UiPreferencesChannelFailure.Failed, "HTTP " + answer.Status);

        // A 2xx answer whose body is not a JSON object is still reported as Failed.
        if (answer.Json is not JsonObject o)
            throw new UiPreferencesChannelException(UiPreferencesChannelFailure.Failed, "non-JSON body");

        // When fields are absent, exists defaults to true, generation to an empty string and
        // revision to 0.
        var exists = J.Bool(o, "exists") ?? true;
        var generation = J.Str(o, "generation") ?? "";
        var revision = (int)(J.Int(o, "revision") ?? 0);
        // Keys are compared ordinally, so "Theme" and "theme" stay separate entries.
        var vals = new Dictionary<string, string>(StringComparer.Ordinal);
        var v = J.Obj(o, "values");
        if (v is not null)
            foreach (var (k, node) in v)
            {
                // An entry that J.AsString cannot turn into a string is skipped, and the rest of
                // the values are still returned.
                var s = J.AsString(node);
                if (s is not null) vals[k] = s;
            }
        return new UiPreferencesSnapshot(exists, generation, revision, vals);
    }
}
