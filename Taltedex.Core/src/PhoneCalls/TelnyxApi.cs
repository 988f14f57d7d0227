namespace Taltedex.Core.PhoneCalls;

using System.Net;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json.Nodes;

/// <summary>
/// The single place Taltedex talks to Telnyx's REST API.
///
/// Every endpoint, body, header and error-shape lives here so the rest of the
/// app never inlines wire strings.
///
/// The client can be constructed from a caller-supplied HttpMessageHandler so
/// tests can swap in a fake transport without ever touching the live API.
/// Failures surface as <see cref="TelnyxException"/>, and the API key is
/// redacted from every error text.
///
/// The host is checked against <see cref="TelnyxEndpoint.IsAllowed"/> when the
/// client is constructed so a tampered base URL can never aim credentialled
/// traffic away from *.telnyx.com.
/// </summary>
public sealed class TelnyxApi : ITelnyxApi, IDisposable
{
    private readonly HttpClient _http;
    private readonly Uri _baseUri;
    private readonly bool _ownsClient;

    public TelnyxApi(
        Uri? baseUri = null,
        bool allowLoopback = false,
        HttpMessageHandler? handler = null)
    {
        var resolved = baseUri ?? TelnyxEndpoint.Production;
        if (!TelnyxEndpoint.IsAllowed(resolved, allowLoopback))
        {
            // Echoes nothing returned by the server.
            throw new TelnyxException(
                TelnyxErrorKind.RejectedHost, "Refused to connect Telnyx client to a non-Telnyx host.");
        }

        _baseUri = new Uri(resolved.AbsoluteUri.TrimEnd('/') + "/");
        if (handler is not null)
        {
            // Test path: a fake transport supplied by the suite.
            _http = new HttpClient(handler) { Timeout = TimeSpan.FromSeconds(25) };
            // HttpClient(handler) disposes the handler with the client by default, so a supplied
            // handler does not outlive this instance.
            _ownsClient = true;
        }
        else
        {
            _http = new HttpClient(new SocketsHttpHandler
            {
                // A cross-host redirect would carry credentials off the domain,
                // so it is forbidden outright.
                AllowAutoRedirect = false,
                ConnectTimeout = TimeSpan.FromSeconds(15),
            })
            {
                // This is the overall budget per request, covering the 15 s connect limit, sending
                // and reading the body.
                Timeout = TimeSpan.FromSeconds(25),
            };
            _ownsClient = true;
        }
    }

    public void Dispose()
    {
        if (_ownsClient)
        {
            _http.Dispose();
        }
    }

    // MARK: Numbers & assistants

    public async Task<IReadOnlyList<TelnyxNumber>> PhoneNumbersAsync(string apiKey, CancellationToken ct = default)
    {
        // Only the first page, up to 50 numbers, is read. The connection filter runs after paging,
        // so fewer than 50 may come back.
        var node = await SendJsonAsync(apiKey, HttpMethod.Get, "phone_numbers?page[size]=50", null, null, ct);
        var rows = ParseNumbers(J.Arr(node, "data"));

        // Only numbers attached to a connection.
        return rows.Where(n => !string.IsNullOrEmpty(n.ConnectionId)).ToList();
    }

    public async Task<IReadOnlyList<TelnyxNumber>> AllPhoneNumbersAsync(string apiKey, CancellationToken ct = default)
    {
        var node = await SendJsonAsync(apiKey, HttpMethod.Get, "phone_numbers?page[size]=50", null, null, ct);
        return ParseNumbers(J.Arr(node, "data"));
    }

    public async Task<IReadOnlyList<TelnyxAssistant>> AssistantsAsync(string apiKey, CancellationToken ct = default)
    {
        var node = await SendJsonAsync(apiKey, HttpMethod.Get, "ai/assistants", null, null, ct);
        var list = new List<TelnyxAssistant>();
        foreach (var eached in J.Arr(node, "data") ?? [])
        {
            if (eached is null)
            {
                continue;
            }

            if (J.Text(eached, "id") is not { } oid)
            {
                continue;
            }

            list.Add(new TelnyxAssistant(
                oid,
                J.Text(eached, "name") ?? "Phone Assistant",
                J.Text(eached, "model"),
                J.Text(J.Obj(eached, "voice_settings"), "voice")));
        }

        return list;
    }

    public async Task<TelnyxAssistant> CreateAssistantAsync(
        string apiKey, string name, string ownerName, string? voice = null, CancellationToken ct = default)
    {
        var body = new JsonObject
        {
            ["name"] = string.IsNullOrWhiteSpace(name) ? "Taltedex Phone Assistant" : name.Trim(),
            ["model"] = "meta-llama/Meta-Llama-3.1-70B-Instruct",
            ["instructions"] = PhoneAskOwner.Instructions(ownerName),
            ["enabled_features"] = new JsonArray("telephony"),
            ["tools"] = new JsonArray(PhoneAskOwner.ToolDefinition()),
        };
        if (!string.IsNullOrWhiteSpace(voice))
        {
            body["voice_settings"] = new JsonObject { ["voice"] = voice.Trim() };
        }

        var node = await SendJsonAsync(apiKey, HttpMethod.Post, "ai/assistants", body, null, ct);
        // The payload may come wrapped in "data" or as the bare object. The non-envelope form is
        // used only when no "data" object exists.
        var d = J.Obj(node, "data") ?? node as JsonObject;
        if (J.Text(d, "id") is not { } oid)
        {
            // Success-shaped but no id — InvalidResponse, never a crash.
            throw new TelnyxException(TelnyxErrorKind.InvalidResponse, "Telnyx did not return an assistant id.");
        }

        return new TelnyxAssistant(
            oid,
            J.Text(d, "name") ?? name,
            J.Text(d, "model"),
            J.Text(J.Obj(d, "voice_settings"), "voice"));
    }

    public async Task<TelnyxAssistantDetail?> AssistantAsync(string apiKey, string assistantId, CancellationToken ct = default)
    {
        // Escaping keeps an id containing "/" or "?" from changing the path or adding a query.
        var node = await SendJsonAsync(apiKey, HttpMethod.Get, "ai/assistants/" + Uri.EscapeDataString(assistantId), null, null, ct);
        var d = J.Obj(node, "data") ?? node as JsonObject;
        if (J.Text(d, "id") is not { } foundId)
        {
            return null;
        }

        // Telephony can live in enabled_features or in telephony_settings.
        var features = J.Arr(d, "enabled_features") ?? [];
        var featureSet = features
            .Select(J.AsString)
            .OfType<string>()
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        // The feature flag decides when enabled_features is present; only without that array does
        // the presence of a telephony_settings object count.
        var telephonyOn = featureSet.Contains("telephony")
                          || (J.Arr(d, "enabled_features") is null && J.Obj(d, "telephony_settings") is not null);

        // Recording is spelled two ways — accept either.
        var telephony = J.Obj(d, "telephony_settings");
        // The flat field wins over the nested one. When neither is present, recording reads as
        // off.
        var recordingOn = J.Bool(telephony, "recording_enabled")
                          ?? J.Bool(J.Obj(telephony, "recording"), "enabled")
                          ?? false;

        return new TelnyxAssistantDetail(
            foundId,
            J.Text(d, "name") ?? "Phone Assistant",
            J.Text(d, "model"),
            TelephonyEnabled: telephonyOn,
            RecordingEnabled: recordingOn,
            J.Text(J.Obj(d, "voice_settings"), "voice"));
    }

    public async Task UpdateTelephonyAsync(string apiKey, string assistantId, bool enabled, CancellationToken ct = default)
    {
        // enabled_features is the whole list, so the assistant's other features are carried over.
        var node = await SendJsonAsync(apiKey, HttpMethod.Get, "ai/assistants/" + Uri.EscapeDataString(assistantId), null, null, ct);
        var features = new JsonArray();
        foreach (var f in (J.Arr(J.Obj(node, "data") ?? node as JsonObject, "enabled_features") ?? []).Select(J.AsString).OfType<string>())
            if (!string.Equals(f, "telephony", StringComparison.OrdinalIgnoreCase))
                features.Add(f);
        if (enabled) features.Add("telephony");
        var body = new JsonObject
        {
            ["enabled_features"] = features,
        };
        await SendJsonAsync(apiKey, HttpMethod.Post,
            "ai/assistants/" + Uri.EscapeDataString(assistantId), body, null, ct);
    }

    public Task MatchRecordingAsync(string apiKey, string assistantId, bool recordCalls, CancellationToken ct = default)
    {
        var body = new JsonObject
        {
            ["telephony_settings"] = new JsonObject { ["recording_enabled"] = recordCalls },
        };
        return SendJsonAsync(apiKey, HttpMethod.Post,
            "ai/assistants/" + Uri.EscapeDataString(assistantId), body, null, ct);
    }

    // MARK: Dial & attach

    /// <summary>
    /// Places the outbound call with the AI assistant attached.
    ///
    /// Answering-machine detection runs in its plain `detect` mode.
    /// </summary>
    public async Task<TelnyxDialed> DialAsync(string apiKey, PhoneDialRequest request, CancellationToken ct = default)
    {
        // Every choice other than LeaveMessage gets the hang-up instruction.
        var voicemail = request.Voicemail == PhoneVoicemailChoice.LeaveMessage
            ? "If you reach voicemail, leave a concise voicemail explaining the reason for the call and a callback number."
            : "If you reach voicemail, hang up without leaving a message.";
        // For a goal of "  Book a table " this produces "Goal: Book a table\nIf you reach
        // voicemail, hang up without leaving a message."
        var goal = "Goal: " + request.Goal.Trim() + "\n" + voicemail;

        var body = new JsonObject
        {
            ["to"] = request.To,
            ["from"] = request.From,
            ["connection_id"] = request.ConnectionId,
            ["answering_machine_detection"] = "detect",
            ["ai_assistant"] = new JsonObject
            {
                ["id"] = request.AssistantId,
                // The standing instruction rides the dial too.
                ["instructions"] = PhoneAskOwner.Instructions(request.OwnerName) + "\n\n" + goal,
            },
        };
        if (request.Record)
        {
            body["record"] = "record-from-answer";
        }

        // Idempotency-Key rides the request so a resend of the same dial cannot
        // place two calls.
        var extra = new Dictionary<string, string> { ["Idempotency-Key"] = request.IdempotencyKey };

        var node = await SendJsonAsync(apiKey, HttpMethod.Post, "calls", body, extra, ct);
        var d = J.Obj(node, "data") ?? node as JsonObject;
        if (J.Text(d, "call_control_id") is not { } control)
        {
            throw new TelnyxException(TelnyxErrorKind.InvalidResponse, "Telnyx did not return a call_control_id.");
        }

        // When the leg id is absent, the control id stands in. CallEventsAsync filters by whatever
        // is stored here.
        var leg = J.Text(d, "call_leg_id") ?? control;
        return new TelnyxDialed(control, leg, J.Text(d, "call_session_id"));
    }

    // MARK: AI conversations

    /// <summary>
    /// The conversation is the only channel to inject `tool_results` for
    /// ask_owner — it is resolved from the call-control id.
    ///
    /// Returns the first matching conversation's id, or null when none is found.
    /// </summary>
    public async Task<string?> ConversationIdAsync(string apiKey, string callControlId, CancellationToken ct = default)
    {
        var node = await SendJsonAsync(apiKey, HttpMethod.Get,
            "ai/conversations?filter[metadata.telnyx_call_control_id]="
            + Uri.EscapeDataString(callControlId), null, null, ct);

        // Only the first entry is examined. If it has no id, the result is null even if later
        // entries carry one.
        return J.Arr(node, "data")?.FirstOrDefault() is { } first ? J.Text(first, "id") : null;
    }

    public async Task<IReadOnlyList<TelnyxMessage>> MessagesAsync(string apiKey, string conversationId, CancellationToken ct = default)
    {
        var node = await SendJsonAsync(
            apiKey, HttpMethod.Get,
            "ai/conversations/" + Uri.EscapeDataString(conversationId) + "/messages", null, null, ct);

        var list = new List<TelnyxMessage>();
        // Synthetic ids count only the messages lacking an id. If the 2nd and 4th lack one, they
        // become "msg-0" and "msg-1", so these ids follow response order.
        var fallback = 0;
        foreach (var eached in J.Arr(node, "data") ?? [])
        {
            if (eached is null)
            {
                continue;
            }

            var mid = J.Text(eached, "id") ?? $"msg-{fallback++}";
            // A message without a role is treated as an assistant turn.
            var isRole = J.Text(eached, "role") ?? "assistant";

            // Telnyx names the reply `text`; other messages use `content`.
            // Both carry the turn — without the alias, every AI turn in
            // a live call arrives blank.
            var isContent = J.Str(eached, "text") ?? J.Str(eached, "content") ?? "";
            var created = PhoneCallEvent.ParseTimestamp(J.Str(eached, "created_at"));

            var tools = new List<TelnyxToolCall>();
            foreach (var k in J.Arr(eached, "tool_calls") ?? [])
            {
                var callId = J.Text(k, "id") ?? "";
                var fn = J.Obj(k, "function");
                // The name and arguments are read from the nested "function" object first, then
                // from the entry itself. Arguments default to "{}".
                var nameAtLength = J.Text(fn, "name") ?? J.Text(k, "name") ?? "";
                var argsLength = J.Str(fn, "arguments") ?? J.Str(k, "arguments") ?? "{}";
                // Tool calls without a name are dropped. A call with no id is kept with an empty
                // id.
                if (nameAtLength.Length > 0)
                {
                    tools.Add(new TelnyxToolCall(callId, nameAtLength, argsLength));
                }
            }

            // tool_call_id is carried through so tool turns can be matched to the call they
            // answer.
            list.Add(new TelnyxMessage(mid, isRole, isContent, created, tools, J.Text(eached, "tool_call_id")));
        }

        return list;
    }

    // MARK: Insights

    /// <summary>
    /// The post-call summary.
    ///
    /// The envelope `data` carries `result`; `summary` is accepted as an alias,
    /// on the first entry or on the envelope itself. Returns null when no
    /// summary text is present.
    /// </summary>
    public async Task<TelnyxConversationInsight?> ConversationSummaryAsync(
        string apiKey, string conversationId, CancellationToken ct = default)
    {
        var node = await SendJsonAsync(
            apiKey, HttpMethod.Get,
            "ai/conversations/" + Uri.EscapeDataString(conversationId) + "/conversations-insights",
            null, null, ct);

        var first = J.Arr(node, "data")?.FirstOrDefault();
        // "result" on the first entry wins, then "summary" on it, then "summary" on a "data"
        // object. The timestamp always comes from the first entry.
        var summary = J.Text(first, "result")
                    ?? J.Text(first, "summary")
                    ?? J.Text(J.Obj(node, "data"), "summary");
        // A whitespace-only summary counts as no summary.
        if (string.IsNullOrWhiteSpace(summary))
        {
            return null;
        }

        return new TelnyxConversationInsight(
            summary,
            PhoneCallEvent.ParseTimestamp(J.Str(first, "created_at")));
    }

    // MARK: Injection & takeover

    /// <summary>
    /// Returns a tool result to the AI. A string `content`; the
    /// neutered-markup and length guards live in <see cref="PhoneValidators.SafeReplyText"/>,
    /// applied before this is called.
    /// </summary>
    public Task DeliverAnswerAsync(string apiKey, string conversationId, string toolCallId, string answer, CancellationToken ct = default)
    {
        var body = new JsonObject
        {
            ["role"] = "tool",
            ["tool_call_id"] = toolCallId,
            ["content"] = answer,
        };
        return SendJsonAsync(apiKey, HttpMethod.Post,
            "ai/conversations/" + Uri.EscapeDataString(conversationId) + "/message", body, null, ct);
    }

    /// <summary>
    /// A standing owner instruction into the running conversation.
    ///
    /// It is injected as a *system* turn framed as an owner instruction,
    /// rather than rewriting the assistant's `instructions` mid-call.
    /// </summary>
    public Task SendOwnerMessageAsync(string apiKey, string conversationId, string text, CancellationToken ct = default)
    {
        var body = new JsonObject
        {
            ["role"] = "system",
            ["content"] = "Owner instruction: " + text.Trim(),
        };
        return SendJsonAsync(apiKey, HttpMethod.Post,
            "ai/conversations/" + Uri.EscapeDataString(conversationId) + "/message", body, null, ct);
    }

    public Task SetMuteAsync(string apiKey, string callControlId, bool muted, CancellationToken ct = default)
    {
        var path = "calls/" + Uri.EscapeDataString(callControlId) + "/actions/" + (muted ? "mute" : "unmute");
        // An empty JSON object is sent rather than no body, so the request still carries a JSON
        // content type.
        return SendJsonAsync(apiKey, HttpMethod.Post, path, new JsonObject(), null, ct);
    }

    public Task SetHoldAsync(string apiKey, string callControlId, bool onHold, CancellationToken ct = default)
    {
        var path = "calls/" + Uri.EscapeDataString(callControlId) + "/actions/" + (onHold ? "hold" : "unhold");
        return SendJsonAsync(apiKey, HttpMethod.Post, path, new JsonObject(), null, ct);
    }

    /// <summary>
    /// Hard stop: hangs up the call.
    /// </summary>
    public Task HangupAsync(string apiKey, string callControlId, CancellationToken ct = default)
    {
        return SendJsonAsync(apiKey, HttpMethod.Post,
            "calls/" + Uri.EscapeDataString(callControlId) + "/actions/hangup", new JsonObject(), null, ct);
    }

    // MARK: Status & events

    /// <summary>
    /// The call's current status. Returns null when the response carries no
    /// call object.
    /// </summary>
    public async Task<TelnyxCallStatus?> CallStatusAsync(string apiKey, string callControlId, CancellationToken ct = default)
    {
        var node = await SendJsonAsync(apiKey, HttpMethod.Get,
            "calls/" + Uri.EscapeDataString(callControlId), null, null, ct);
        var d = J.Obj(node, "data") ?? node as JsonObject;
        if (d is null)
        {
            return null;
        }

        // If the response omits the id, the requested one is reported.
        var callControl = J.Text(d, "call_control_id") ?? callControlId;
        var alive = J.Bool(d, "is_alive") ?? false;
        // Without "state", a call reads as "active" only when is_alive is true; a missing is_alive
        // reads as "ended".
        var state = J.Text(d, "state") ?? (J.Bool(d, "is_alive") == true ? "active" : "ended");

        return new TelnyxCallStatus(
            callControl,
            alive,
            state,
            J.Text(d, "hangup_cause"),
            PhoneCallEvent.ParseTimestamp(J.Str(d, "answered_at")),
            PhoneCallEvent.ParseTimestamp(J.Str(d, "ended_at")));
    }

    /// <summary>
    /// The events recorded for one call leg.
    /// </summary>
    public async Task<IReadOnlyList<PhoneCallEvent>> CallEventsAsync(string apiKey, string callLegId, CancellationToken ct = default)
    {
        var node = await SendJsonAsync(apiKey, HttpMethod.Get,
            "call_events?filter[leg_id]=" + Uri.EscapeDataString(callLegId) + "&page[size]=50", null, null, ct);

        var list = new List<PhoneCallEvent>();
        foreach (var j in J.Arr(node, "data") ?? [])
        {
            if (j is null)
            {
                continue;
            }

            // Events are named by "name" or, failing that, "event_type". Events with neither are
            // skipped.
            var name = J.Text(j, "name") ?? J.Text(j, "event_type") ?? "";
            if (name.Length == 0)
            {
                continue;
            }

            // Detail fields are read from "metadata", or from "payload" when there is no metadata.
            var meta = J.Obj(j, "metadata") ?? J.Obj(j, "payload");
            var at = J.Str(j, "event_timestamp") ?? J.Str(j, "occurred_at");
            var cause = J.Text(meta, "hangup_cause") ?? J.Text(j, "hangup_cause");
            var sip = J.Text(meta, "sip_hangup_cause") ?? J.Text(meta, "sip_code");
            var result = J.Text(meta, "result") ?? J.Text(meta, "machine_detection_result");
            var summary = J.Text(meta, "summary");

            list.Add(new PhoneCallEvent(name, PhoneCallEvent.ParseTimestamp(at), cause, sip, result, summary));
        }

        return list;
    }

    // MARK: Account

    public async Task<TelnyxBalance?> BalanceAsync(string apiKey, CancellationToken ct = default)
    {
        var node = await SendJsonAsync(apiKey, HttpMethod.Get, "balance", null, null, ct);
        var d = J.Obj(node, "data") ?? node as JsonObject;

        // Null on any shape we don't recognise — never crash.
        if (d is null || J.Num(d, "balance") is not { } value)
        {
            return null;
        }

        // When the currency is absent, it is reported as USD.
        return new TelnyxBalance((decimal)value, J.Text(d, "currency") ?? "USD");
    }

    public async Task<TelnyxCallControlApp?> CallControlAppAsync(string apiKey, string connectionId, CancellationToken ct = default)
    {
        var node = await SendJsonAsync(apiKey, HttpMethod.Get,
            "call_control_applications/" + Uri.EscapeDataString(connectionId), null, null, ct);
        var d = J.Obj(node, "data") ?? node as JsonObject;
        if (J.Text(d, "id") is not { } appId)
        {
            return null;
        }

        var outbound = J.Obj(d, "outbound");
        return new TelnyxCallControlApp(
            appId,
            J.Text(d, "application_name") ?? "Voice Connection",
            J.Text(outbound, "outbound_voice_profile_id"),
            J.Bool(d, "active") ?? true);
    }

    public async Task<TelnyxVoiceProfile?> VoiceProfileAsync(string apiKey, string profileId, CancellationToken ct = default)
    {
        var node = await SendJsonAsync(apiKey, HttpMethod.Get,
            "outbound_voice_profiles/" + Uri.EscapeDataString(profileId), null, null, ct);
        var d = J.Obj(node, "data") ?? node as JsonObject;
        if (J.Text(d, "id") is not { } prof)
        {
            return null;
        }

        var whitelist = J.Arr(d, "whitelisted_destinations") ?? [];
        var list = whitelist.Select(J.AsString).OfType<string>().ToList();
        return new TelnyxVoiceProfile(prof, J.Text(d, "name") ?? "Voice Profile", list, J.Bool(d, "enabled") ?? true);
    }

    // MARK: Transport & error mapping

    /// <summary>
    /// Every request funnels here so auth, no-redirect and timeout apply
    /// uniformly.
    ///
    /// Error texts are stripped of the exact key substring; the key is never
    /// surfaced.
    /// </summary>
    private async Task<JsonNode?> SendJsonAsync(
        string apiKey, HttpMethod method, string relativePath,
        JsonObject? body, IReadOnlyDictionary<string, string>? extraHeaders, CancellationToken ct)
    {
        if (string.IsNullOrWhiteSpace(apiKey))
        {
            throw new TelnyxException(TelnyxErrorKind.NoKey, "Telnyx API key is missing.");
        }

        // Relative paths must not start with "/", or the base path such as "/v2/" would be dropped
        // during resolution.
        var uri = new Uri(_baseUri, relativePath);
        using var req = new HttpRequestMessage(method, uri);
        req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", apiKey.Trim());
        req.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
        if (extraHeaders is not null)
        {
            foreach (var (key, rawValue) in extraHeaders)
            {
                // TryAddWithoutValidation returns false instead of throwing for a header it cannot
                // place on the request, and such a header is silently not sent.
                req.Headers.TryAddWithoutValidation(key, rawValue);
            }
        }

        if (body is not null)
        {
            // This sets Content-Type to application/json with charset utf-8.
            req.Content = new StringContent(body.ToJsonString(), Encoding.UTF8, "application/json");
        }

        HttpResponseMessage resp;
        try
        {
            // Only HttpRequestException is wrapped. A timeout or a cancellation from ct propagates
            // as an OperationCanceledException, not as a TelnyxException.
            resp = await _http.SendAsync(req, ct);
        }
        catch (HttpRequestException ex)
        {
            throw new TelnyxException(
                TelnyxErrorKind.Network, PhoneMessages.Redact(ex.Message, apiKey), null, ex);
        }

        using (resp)
        {
            // The body is read before the status check so the error branch can pull a
            // server-supplied detail out of it.
            var raw = await resp.Content.ReadAsStringAsync(ct);

            var status = (int)resp.StatusCode;
            // Auto-redirect is off on the production handler, so a 3xx arrives here as a response.
            // It is reported as RejectedHost rather than falling through to the generic HttpError
            // mapping.
            if (status is >= 300 and < 400)
            {
                // A redirect off-domain would carry the bearer token with it.
                throw new TelnyxException(TelnyxErrorKind.RejectedHost, "Telnyx returned an unexpected redirect.", (int)resp.StatusCode);
            }

            if (!resp.IsSuccessStatusCode)
            {
                // All four Telnyx error shapes — see ExtractErrorDetail.
                var detail = ExtractErrorDetail(raw, apiKey);
                // The specific 4xx codes are matched first. Any other 4xx becomes HttpError, and
                // anything from 500 upward becomes ServerError.
                var kind = resp.StatusCode switch
                {
                    HttpStatusCode.Unauthorized       => TelnyxErrorKind.Unauthorized,
                    HttpStatusCode.Forbidden          => TelnyxErrorKind.Forbidden,
                    HttpStatusCode.NotFound           => TelnyxErrorKind.NotFound,
                    HttpStatusCode.PaymentRequired    => TelnyxErrorKind.PaymentRequired,
                    HttpStatusCode.TooManyRequests    => TelnyxErrorKind.RateLimited,
                    >= HttpStatusCode.InternalServerError    => TelnyxErrorKind.ServerError,
                    _                                        => TelnyxErrorKind.HttpError,
                };
                // When no detail can be extracted, the message carries only the status, for
                // example "Telnyx answered 418."
                throw new TelnyxException(kind, detail ?? $"Telnyx answered {(int)resp.StatusCode}.", (int)resp.StatusCode);
            }

            // A successful empty or whitespace body, such as a 204, yields null, and every caller
            // must handle a null node.
            if (string.IsNullOrWhiteSpace(raw))
            {
                return null;
            }

            return J.Parse(raw);
        }
    }

    private static string? ExtractErrorDetail(string raw, string apiKey)
    {
        var root = J.Parse(raw);

        // JSON:API errors carry the cause under `detail`, with `title` only as
        // a short label, so `detail` is preferred.
        var error = J.Arr(root, "errors")?.FirstOrDefault();
        var detail = J.Text(error, "detail")          // JSON:API (v2)
                  ?? J.Text(error, "title")           // legacy `errors` array
                  ?? J.Text(root, "detail")           // RFC 7807 problem-style
                  ?? J.Text(root, "message");         // bare `{ "message" }`
        // The server text may echo the request, so the key is redacted here as well as in the
        // network path.
        return detail is null ? null : PhoneMessages.Redact(detail, apiKey);
    }

    // MARK: Parsing — explicit mapping layer

    private static IReadOnlyList<TelnyxNumber> ParseNumbers(JsonArray? arr)
    {
        var list = new List<TelnyxNumber>();
        foreach (var j in arr ?? [])
        {
            if (j is null)
            {
                continue;
            }

            if (J.Text(j, "phone_number") is not { } num)
            {
                continue;
            }

            // Entries without a phone_number are skipped. Connection fields may be null, which
            // PhoneNumbersAsync relies on to filter.
            list.Add(new TelnyxNumber(num, J.Text(j, "connection_id"), J.Text(j, "connection_name"), J.Text(j, "status")));
        }

        return list;
    }
}
