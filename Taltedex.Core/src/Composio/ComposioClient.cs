/*
 * Wraps the hosted service's HTTP API. Every public call builds a path, plus an optional query or
 * JSON body, and passes it through SendAsync. SendAsync reads the API key from the key store or an
 * explicit override, refuses any URL whose host or scheme differs from the base, sends the key as
 * a header, caps and parses the reply, and turns non-2xx statuses into ComposioException through
 * Error. The session, catalogue, account and tool methods then shape that JSON into record types.
 * The static helpers need no instance; they vet strings from outside before those strings become
 * URLs or path segments.
 */
using System.Globalization;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Taltedex.Core.Capabilities;

namespace Taltedex.Core.Composio;

public sealed class ComposioClient : IDisposable
{
    public static readonly Uri ProductionBase = new("https://backend.composio.dev");
    /// <summary>
    /// The reply is read in full and then compared against this 2 MiB (2,097,152-byte) limit. A
    /// larger reply is discarded as Problem instead of being parsed.
    /// </summary>
    private const int MaxResponseBytes = 2 * 1024 * 1024;
    private readonly IComposioKeyStore _keys;
    private readonly string _accountId;
    private readonly HttpClient _http;
    private readonly Uri _base;
    private readonly bool _ownsHttp;
    /// <summary>
    /// This is both the default handler's connect timeout and the HttpClient's whole-request
    /// timeout, and the connect phase counts toward the whole request.
    /// </summary>
    private static readonly TimeSpan RequestTimeout = TimeSpan.FromSeconds(20);
    public static Uri DefaultBase => ProductionBase;

    /// Only a genuinely local http base. Everything else — lookalike hosts, a
    /// hosted cloud origin, credentials in the URL — gives null.
    public static Uri? Loopback(string raw)
    {
        if (!Uri.TryCreate(raw, UriKind.Absolute, out Uri? u)) return null;
        if (u.Scheme != "http" || u.UserInfo.Length > 0) return null;
        string h = u.Host;
        // Both the bare and the bracketed IPv6 loopback spellings are accepted, so the check holds
        // whichever form Uri.Host reports.
        return h is "127.0.0.1" or "localhost" or "::1" or "[::1]" ? u : null;
    }

    /// <summary>
    /// Each call returns a new handler. The constructor uses it only when no handler is passed, and
    /// in that case the HttpClient disposes it.
    /// </summary>
    public static SocketsHttpHandler CreateDefaultHandler() => new()
    {
        AllowAutoRedirect = false, // the host re-checks before following a redirect at all
        UseCookies = false, // no session to carry; keep the key where nothing else can send it
        ConnectTimeout = RequestTimeout,
        PooledConnectionIdleTimeout = TimeSpan.FromSeconds(60),
    };

    /// <summary>
    /// accountId selects which stored key ReadKey returns on each request. baseUri fixes the host
    /// and scheme that every request URL must match. A handler passed in is not disposed with the
    /// HttpClient, because disposeHandler is false for it, so its owner keeps it.
    /// </summary>
    public ComposioClient(IComposioKeyStore keys, string accountId = "default",
        HttpMessageHandler? handler = null, Uri? baseUri = null)
    {
        _keys = keys; _accountId = accountId;
        _base = baseUri ?? DefaultBase;
        _http = new HttpClient(handler ?? CreateDefaultHandler(), disposeHandler: handler is null)
        { Timeout = RequestTimeout };
        _ownsHttp = true;
    }

    /// <summary>
    /// Disposing the HttpClient also disposes the handler, but only when the constructor created
    /// that handler.
    /// </summary>
    public void Dispose() { if (_ownsHttp) _http.Dispose(); }

    // ── HTTP 

    /// One path segment, percent-escaped but never a dot-segment,
    /// which collapses in a URL and would walk the request off the API.
    public static string Segment(string value)
        => value is "." or ".." ? "_" : Uri.EscapeDataString(value);

    private async Task<JsonNode?> SendAsync(HttpMethod method, string path,
        IEnumerable<KeyValuePair<string, string>>? query = null, JsonNode? body = null,
        string? keyOverride = null, CancellationToken ct = default)
    {
        // The key is fetched on every call rather than cached, so a key changed in the store
        // applies to the next request. An empty key from either source stops the call before any
        // network traffic.
        string key = keyOverride ?? _keys.ReadKey(_accountId) ?? "";
        if (key.Length == 0) throw ComposioException.NoKey;

        // BuildUrl keeps only the base's authority, so paths must begin with a slash. The host and
        // scheme comparison confirms that the assembled string still lands on the base.
        Uri? url = BuildUrl(path, query);
        if (url is null || !string.Equals(url.Host, _base.Host, StringComparison.OrdinalIgnoreCase)
            || !string.Equals(url.Scheme, _base.Scheme, StringComparison.OrdinalIgnoreCase))
        {
            throw ComposioException.Problem;
        }

        using var req = new HttpRequestMessage(method, url);
        // TryAddWithoutValidation puts the key into the header verbatim, without header-format
        // parsing.
        req.Headers.TryAddWithoutValidation("x-api-key", key);
        req.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
        if (body is not null) req.Content = new StringContent(body.ToJsonString(), Encoding.UTF8, "application/json");

        byte[] bytes;
        HttpResponseMessage res;
        // A cancellation is rethrown untouched only when the caller's token fired. Any other
        // TaskCanceledException is HttpClient's own timeout and becomes a Network error. Transport
        // failures, with or without a status code, all surface as the same Network message.
        try
        {
            // ResponseContentRead buffers the whole body before returning, and the response is
            // disposed once its bytes are copied. After that, res is only read for its status
            // code.
            res = await _http.SendAsync(req, HttpCompletionOption.ResponseContentRead, ct).ConfigureAwait(false);
            using (res) bytes = await res.Content.ReadAsByteArrayAsync(ct).ConfigureAwait(false);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
        // HttpClient reports its own request timeouts as cancellations, unlike a
        // caller's token — name them apart before the transport failures.
        catch (TaskCanceledException) { throw new ComposioException(ComposioErrorKind.Network, "Composio took too long to answer"); }
        catch (HttpRequestException ex) when (!ex.StatusCode.HasValue) { throw new ComposioException(ComposioErrorKind.Network, "Couldn’t reach Composio"); }
        catch (HttpRequestException) { throw new ComposioException(ComposioErrorKind.Network, "Couldn’t reach Composio"); }
        if (bytes.Length > MaxResponseBytes) throw ComposioException.Problem;

        string text = bytes.Length == 0 ? "" : Encoding.UTF8.GetString(bytes);
        // An empty body is never parsed and yields null. A success with no content, such as a
        // delete or rename may get, therefore returns null without error.
        JsonNode? value = text.Length > 0 ? J.Parse(text) : null;

        // The body is parsed before the status is checked, so error replies can supply a message.
        // The key is passed on so Error can mask it if the server echoes it back.
        int status = (int)res.StatusCode;
        if (status is >= 200 and < 300) return value;
        throw Error(status, value, key);
    }

    private Uri? BuildUrl(string path, IEnumerable<KeyValuePair<string, string>>? query)
    {
        var b = new StringBuilder(_base.GetLeftPart(UriPartial.Authority)).Append(path);
        if (query is not null)
        {
            bool first = true;
            foreach ((string name, string value) in query)
            {
                b.Append(first ? '?' : '&')
                 .Append(Uri.EscapeDataString(name)).Append('=').Append(Uri.EscapeDataString(value));
                first = false;
            }
        }
        return Uri.TryCreate(b.ToString(), UriKind.Absolute, out Uri? u) ? u : null;
    }

    /// <summary>
    /// error.message is preferred over a top-level message. Every occurrence of the key is replaced
    /// by six dots before the McpEntryMask pass, and that replacement is skipped when no key is
    /// given. The result is then cut to 300 characters.
    /// </summary>
    public static string? Message(JsonNode? body, string key = "")
    {
        string? m = J.Text(J.Obj(body, "error"), "message") ?? J.Text(body, "message");
        if (m is null) return null;
        string masked = string.IsNullOrEmpty(key) ? m : m.Replace(key, "••••••", StringComparison.Ordinal);
        string detail = McpEntryMask.Phone.Text(masked);
        return detail.Length > 300 ? detail[..300] : detail;
    }

    /// <summary>
    /// The switch arms are tried in order. A 401 always gets the fixed text and ignores the
    /// server's detail, and any 3xx becomes Problem. A 403 or 404 uses the server's detail when
    /// there is one. A 408 or 5xx becomes Problem, and any other 4xx becomes Rejected; for example,
    /// a 422 without a message reports the status number.
    /// </summary>
    public static ComposioException Error(int status, JsonNode? body, string key = "")
    {
        string? detail = Message(body, key);
        return status switch
        {
            401 => new ComposioException(ComposioErrorKind.BadKey, "Composio didn’t accept this API key."),
            <= 399 and >= 300 => ComposioException.Problem,
            403 => new ComposioException(ComposioErrorKind.BadKey, detail ?? "This API key can’t use that Composio project."),
            404 => new ComposioException(ComposioErrorKind.NotFound, detail ?? "Composio couldn’t find that."),
            408 => ComposioException.Problem,
            429 => new ComposioException(ComposioErrorKind.RateLimited, "Composio is rate-limiting requests. Try again in a minute."),
            < 500 => new ComposioException(ComposioErrorKind.Rejected, detail ?? $"Composio refused the request ({status})."),
            _ => ComposioException.Problem,
        };
    }

    /// <summary>
    /// Any reply that ComposioSession.Read cannot turn into a session becomes Problem, so callers
    /// never receive null.
    /// </summary>
    private static ComposioSession RequireSession(JsonNode? value) =>
        ComposioSession.Read(value) ?? throw ComposioException.Problem;

    // ── sessions 

    public async Task<ComposioSession> CreateSessionAsync(string userId, CancellationToken ct = default)
    {
        // Connection management and the multi-account config are sent on every create, and
        // CheckAsync builds the identical body.
        var body = new JsonObject
        {
            ["user_id"] = userId,
            ["manage_connections"] = new JsonObject { ["enable"] = true },
            ["multi_account"] = ComposioSession.MultiAccountConfig(),
        };
        return RequireSession(await SendAsync(HttpMethod.Post, "/api/v3.1/tool_router/session", body: body, ct: ct).ConfigureAwait(false));
    }

    public async Task<ComposioSession> ReadSessionAsync(string id, CancellationToken ct = default)
        => RequireSession(await SendAsync(HttpMethod.Get, $"/api/v3.1/tool_router/session/{Segment(id)}", ct: ct).ConfigureAwait(false));

    /// Re-read a session the app already has, minting a new one when there is
    /// none or Composio no longer knows it. The mint's body mirrors create's.
    public async Task<ComposioSession> CheckAsync(string key, string userId, string? sessionId = null, CancellationToken ct = default)
    {
        // A stored session id is tried first, using the caller's key instead of the stored one.
        // Only NotFound falls through to minting a new session; a bad key, a network failure or
        // any other error propagates. A null or empty sessionId goes straight to minting.
        if (!string.IsNullOrEmpty(sessionId))
        {
            try
            {
                return RequireSession(await SendAsync(HttpMethod.Get, $"/api/v3.1/tool_router/session/{Segment(sessionId)}",
                    keyOverride: key, ct: ct).ConfigureAwait(false));
            }
            catch (ComposioException ex) when (ex.Kind == ComposioErrorKind.NotFound) { }
        }
        var body = new JsonObject
        {
            ["user_id"] = userId,
            ["manage_connections"] = new JsonObject { ["enable"] = true },
            ["multi_account"] = ComposioSession.MultiAccountConfig(),
        };
        return RequireSession(await SendAsync(HttpMethod.Post, "/api/v3.1/tool_router/session",
            body: body, keyOverride: key, ct: ct).ConfigureAwait(false));
    }

    // ── catalogue 

    public async Task<ToolkitPage> ToolkitsAsync(string sessionId, string search = "",
        IReadOnlyList<string>? slugs = null, string cursor = "", int limit = 30,
        bool connectedOnly = false, CancellationToken ct = default)
    {
        // limit is always sent first, and the other filters are added only when set, so an empty
        // search or cursor never becomes an empty parameter. Example: search "git" with
        // connectedOnly true gives limit=30&search=git&is_connected=true.
        var query = new List<KeyValuePair<string, string>> { new("limit", limit.ToString(CultureInfo.InvariantCulture)) };
        if (!string.IsNullOrEmpty(search)) query.Add(new("search", search));
        // The slugs are joined with commas into one parameter, and BuildUrl then escapes each
        // comma as %2C.
        if (slugs is { Count: > 0 }) query.Add(new("toolkits", string.Join(",", slugs)));
        if (!string.IsNullOrEmpty(cursor)) query.Add(new("cursor", cursor));
        if (connectedOnly) query.Add(new("is_connected", "true"));

        JsonNode? value = await SendAsync(HttpMethod.Get, $"/api/v3.1/tool_router/session/{Segment(sessionId)}/toolkits",
            query: query, ct: ct).ConfigureAwait(false);
        // Rows that ComposioToolkit.Read rejects are dropped instead of failing the whole page.
        List<ComposioToolkit> items = (J.Arr(value, "items") ?? [])
            .Select(ComposioToolkit.Read).OfType<ComposioToolkit>().ToList();
        // The cursor is tried first as text, then as a number formatted invariantly. When neither
        // is present the page carries an empty cursor, and passing that back omits the parameter,
        // which asks for the first page.
        string next = J.Text(value, "next_cursor")
            ?? J.Int(value, "next_cursor")?.ToString(CultureInfo.InvariantCulture) ?? "";
        return new ToolkitPage(items, next);
    }

    public async Task<ConnectLink> LinkAsync(string sessionId, string toolkit, string? alias = null, string? callback = null, CancellationToken ct = default)
    {
        // A request without an alias goes to the v3 link route, and one with an alias goes to the
        // v3.1 route, which receives the alias field. An empty callback is left out of the body.
        string path = alias is null
            ? $"/api/v3/tool_router/session/{Segment(sessionId)}/link"
            : $"/api/v3.1/tool_router/session/{Segment(sessionId)}/link";
        var body = new JsonObject { ["toolkit"] = toolkit };
        if (alias is not null) body["alias"] = alias;
        if (!string.IsNullOrEmpty(callback)) body["callback_url"] = callback;

        JsonNode? value = await SendAsync(HttpMethod.Post, path, body: body, ct: ct).ConfigureAwait(false);
        // A reply without redirect_url becomes Problem, while a missing connected_account_id
        // becomes an empty string.
        return new ConnectLink(J.Text(value, "redirect_url") ?? throw ComposioException.Problem,
            J.Str(value, "connected_account_id") ?? "");
    }

    /// <summary>
    /// A null result from ComposioAccount.Read becomes Problem.
    /// </summary>
    public async Task<ComposioAccount> AccountAsync(string id, CancellationToken ct = default)
        => ComposioAccount.Read(await SendAsync(HttpMethod.Get, $"/api/v3/connected_accounts/{Segment(id)}", ct: ct).ConfigureAwait(false)) ?? throw ComposioException.Problem;

    /// Remove one. A failure leaves it where it was.
    public async Task DisconnectAsync(string id, CancellationToken ct = default)
        => await SendAsync(HttpMethod.Delete, $"/api/v3/connected_accounts/{Segment(id)}", ct: ct).ConfigureAwait(false);

    /// Every account linked into one toolkit, for the user — oldest first.
    public async Task<List<ComposioAccount>> AccountsAsync(string userId, string toolkit, CancellationToken ct = default)
    {
        // Filters by user and toolkit, asks for oldest first, and takes at most 50 rows from a
        // single page; no cursor is followed.
        var query = new[]
        {
            new KeyValuePair<string, string>("user_ids", userId),
            new KeyValuePair<string, string>("toolkit_slugs", toolkit),
            new KeyValuePair<string, string>("order_by", "created_at"),
            new KeyValuePair<string, string>("order_direction", "asc"),
            new KeyValuePair<string, string>("limit", "50"),
        };
        JsonNode? value = await SendAsync(HttpMethod.Get, "/api/v3.1/connected_accounts", query: query, ct: ct).ConfigureAwait(false);
        // Only accounts that were connected are kept. Each keeps its position in the reply, to
        // break ties, along with its parsed creation time.
        var rows = (J.Arr(value, "items") ?? [])
            .Select(n => ComposioAccount.Read(n))
            .OfType<ComposioAccount>()
            .Where(a => a.WasConnected)
            .Select((a, idx) => (a, idx, ts: ComposioCatalog.ParseDate(a.CreatedAt)))
            .ToList();
        // Rows are ordered by creation time when both have one and the times differ, and otherwise
        // by their original position, because List.Sort is not stable. Example: two rows created
        // at the same minute keep the server's order.
        rows.Sort((a, b) => a.ts is { } x && b.ts is { } y && x != y
            ? x.CompareTo(y) : a.idx.CompareTo(b.idx));
        return rows
            .Select(x => x.a)
            .ToList();
    }

    /// Rename a linked account — the label a second one is told apart by.
    public async Task RenameAsync(string id, string alias, CancellationToken ct = default)
    {
        // Only the alias field is sent, and whatever the server replies is not read.
        var body = new JsonObject { ["alias"] = alias };
        await SendAsync(HttpMethod.Patch, $"/api/v3.1/connected_accounts/{Segment(id)}", body: body, ct: ct)
            .ConfigureAwait(false);
    }

    // ── whose account is this?

    /// The one read per known toolkit, or null where that toolkit has no cheap,
    /// unambiguous one to make — in which case the account keeps its plain name
    /// rather than borrowing somebody else's answer.
    public async Task<ComposioIdentity?> IdentityAsync(string accountId, string toolkit, string userId, CancellationToken ct = default)
    {
        // A toolkit without an entry, or an empty account or user id, gives null without any
        // request.
        ComposioWhoAmI.Entry? entry = ComposioWhoAmI.ForToolkit(toolkit);
        if (entry is null || string.IsNullOrEmpty(accountId) || string.IsNullOrEmpty(userId)) return null;
        // The arguments are deep-cloned because a JsonNode can have only one parent, and the
        // entry's node is reused on every call.
        var body = new JsonObject
        {
            ["connected_account_id"] = accountId,
            ["user_id"] = userId,
            ["arguments"] = entry.Arguments.DeepClone(),
        };
        JsonNode? value = await SendAsync(HttpMethod.Post, $"/api/v3/tools/execute/{Segment(entry.Tool)}", body: body, ct: ct).ConfigureAwait(false);
        // The reply is read with the same entry that chose the tool, so parsing matches that
        // tool's answer.
        return ComposioWhoAmI.Read(value, entry);
    }

    /// The toolkits whose own sign-in is Composio's styled page, across the whole
    /// catalogue rather than whatever page of it this screen happens to be showing.
    ///
    /// Answered from the toolkit itself, not from our own list of them — see
    /// ComposioSignIn.NeedsOwnApp.
    public async Task<HashSet<string>> AppsNeedingOwnSignInAsync(CancellationToken ct = default)
    {
        // Slugs are lowercased before insertion, so this ordinal set is meant to be queried with
        // lowercase slugs.
        var slugs = new HashSet<string>(StringComparer.Ordinal);
        string cursor = "";
        // At most five pages of 1,000 are read, so up to 5,000 toolkits are scanned. The loop
        // stops early when a reply has no next cursor.
        for (int page = 0; page < 5; page++)
        {
            var q = new List<KeyValuePair<string, string>> { new("limit", "1000") };
            if (cursor.Length > 0) q.Add(new("cursor", cursor));
            JsonNode? value = await SendAsync(HttpMethod.Get, "/api/v3/toolkits", query: q, ct: ct).ConfigureAwait(false);
            foreach (JsonNode? row in J.Arr(value, "items") ?? [])
                if (ComposioSignIn.NeedsOwnApp(row) && J.Text(row, "slug") is { } slug) slugs.Add(slug.ToLowerInvariant());
            cursor = J.Text(value, "next_cursor") ?? "";
            if (cursor.Length == 0) break;
        }
        return slugs;
    }

    /// The toolkits that would connect through the key's own OAuth app.
    public async Task<HashSet<string>> AppsWithOwnAuthConfigAsync(CancellationToken ct = default)
    {
        // A single request reads up to 200 auth configs, and no later page is fetched.
        JsonNode? value = await SendAsync(HttpMethod.Get, "/api/v3/auth_configs",
            query: new[] { new KeyValuePair<string, string>("limit", "200") }, ct: ct).ConfigureAwait(false);
        var slugs = new HashSet<string>(StringComparer.Ordinal);
        foreach (JsonNode? row in J.Arr(value, "items") ?? [])
        {
            // Configs whose status is DISABLED, in any case, are skipped, and rows without a
            // toolkit slug add nothing.
            if (string.Equals(J.Text(row, "status"), "DISABLED", StringComparison.OrdinalIgnoreCase)) continue;
            if (J.Text(J.Obj(row, "toolkit"), "slug") is { } slug) slugs.Add(slug.ToLowerInvariant());
        }
        return slugs;
    }

    // ── tools ──

    /// One catalogue page. The two entry points differ in everything but the mapping.
    internal static List<ComposioTool> ReadToolPage(JsonNode? v)
    {
        // Rows without a slug are dropped. A missing name falls back to the slug, and a missing
        // description to an empty string.
        return (J.Arr(v, "items") ?? []).Select(row =>
        {
            string? slug = J.Text(row, "slug");
            return slug is null ? null : new ComposioTool(slug, J.Text(row, "name") ?? slug, J.Str(row, "description") ?? "");
        }).OfType<ComposioTool>().ToList();
    }

    public async Task<List<ComposioTool>> ToolsAsync(string toolkit, CancellationToken ct = default)
    {
        // Ask for the important ones first; fall back to a plain page rather than showing none.
        var pages = ReadToolPage(await SendAsync(HttpMethod.Get, "/api/v3/tools",
            query: [new("toolkit_slug", toolkit), new("limit", "50"), new("important", "true")], ct: ct).ConfigureAwait(false));
        // The second request, without important=true, is sent only when the first yields no usable
        // tools. Its result is returned as is, which may be empty.
        return pages.Count > 0 ? pages
            : ReadToolPage(await SendAsync(HttpMethod.Get, "/api/v3/tools",
                query: [new("toolkit_slug", toolkit), new("limit", "50")], ct: ct).ConfigureAwait(false));
    }

    // ── a value that arrives by URL 

    /// An auth link we are willing to open.
    ///
    /// Composio's own hosts over https, or — when the client points somewhere
    /// other than production — that base's own scheme, host and port. Anything
    /// else gives null.
    public static Uri? ConnectLinkUrl(string raw, Uri? baseUri = null)
    {
        // Links that fail to parse, carry credentials, or have no host are rejected before any
        // host check.
        if (!Uri.TryCreate(raw, UriKind.Absolute, out Uri? u) || u.UserInfo.Length > 0 || u.Host.Length == 0) return null;
        string host = u.Host.ToLowerInvariant();
        // Production links pass only over https, and only for the apex domain or a subdomain. The
        // leading dot in the suffix check means a host that merely ends in the same letters fails.
        if (u.Scheme == "https" && (host == "composio.dev" || host.EndsWith(".composio.dev", StringComparison.Ordinal))) return u;
        Uri b = baseUri ?? DefaultBase;
        // Off production, only an exact match of the base's scheme, host and port is accepted.
        // When the base is production, this branch always gives null.
        return !b.Equals(ProductionBase) && u.Scheme == b.Scheme
            && string.Equals(host, b.Host, StringComparison.OrdinalIgnoreCase) && u.Port == b.Port ? u : null;
    }

    /// A logo URL from a catalogue row — https only, otherwise Composio’s logo
    /// host for the slug. Off production, a local mock path on the base instead.
    public static Uri? LogoUrl(string slug, string? logo, Uri? baseUri = null)
    {
        Uri b = baseUri ?? DefaultBase;
        // The slug is reduced to letters and digits before going into any URL, so separators in it
        // cannot add path segments.
        string clean = new string(slug.Where(char.IsLetterOrDigit).ToArray());
        // Off production, the catalogue's logo is ignored and a path on the base is used instead.
        if (!b.Equals(ProductionBase))
            return Uri.TryCreate(b, "/__mock/logo/" + clean, out Uri? local) ? local : null;
        // On production, the row's own logo is used only when it is an absolute https URL with a
        // host and no credentials. Otherwise a hosted logo URL is built from the cleaned slug, and
        // a null logo fails TryCreate and takes that fallback.
        return Uri.TryCreate(logo, UriKind.Absolute, out Uri? raw) && raw.Scheme == "https"
            && raw.Host.Length > 0 && raw.UserInfo.Length == 0 ? raw
            : Uri.TryCreate("https://logos.composio.dev/api/" + clean, UriKind.Absolute, out Uri? hosted) ? hosted : null;
    }

    /// The one case we can describe as itself. Any other — DNS, TLS, a closed
    /// port, a name on another network — reads the same from C# and teaches the
    /// user nothing.
    public static string OfflineMessage => "This PC is offline";
}
