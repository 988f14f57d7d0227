/*
 * Wraps the provider's REST API for an outbound AI calling app. Every public method builds a
 * relative path and an optional JSON body, passes them to the shared SendJsonAsync pipeline, and
 * maps the parsed JSON back into small records, accepting both records wrapped in "data" and bare
 * ones. The pipeline adds bearer auth from the key passed on each call, refuses redirects, and
 * turns failure statuses into samplehostException through BuildFailure. Higher-level flows chain
 * the simple calls in a fixed order: PrepareAssistantForCallAsync reads an assistant and then
 * writes its settings, and RepairVoiceConnectionAsync reads and writes the connection, the voice
 * profile and the number. The only state shared across calls is the HttpClient and the base URI,
 * both fixed at construction.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;

namespace Taltedex.Core.PhoneCalls;

/// <summary>
/// Production <see cref="IsamplehostApi"/>. A thin HttpClient wrapper: bearer auth + explicit timeouts + a host
/// allowlist + structured errors. It owns its handler (HttpClientHandler / SocketsHttpHandler) and never follows
/// redirects on its own.
/// </summary>
public sealed class samplehostApi : IsamplehostApi, IDisposable
{
    /// <summary>
    /// The single client that carries every request. It is built once in the constructor with a
    /// 25-second overall timeout and is shared by all calls on this instance.
    /// </summary>
    private readonly HttpClient _http;
    /// <summary>
    /// Always ends in a slash, so relative paths are appended to its path instead of replacing its
    /// last segment.
    /// </summary>
    private readonly Uri _baseUri;
    /// <summary>
    /// Set to true on both constructor paths, so Dispose always disposes the client.
    /// </summary>
    private readonly bool _ownsClient;

    /// <param name="baseUri">Endpoint; defaults to <see cref="samplehostEndpoint.Production"/>.</param>
    /// <param name="allowLoopback">Test hook — allow an http loopback base (see <see cref="samplehostEndpoint.IsAllowed"/>).</param>
    /// <param name="handler">Injected message handler (tests).</param>
    public samplehostApi(Uri? baseUri = null, bool allowLoopback = false, HttpMessageHandler? handler = null)
    {
        // A null base falls back to production. The host check runs before any client exists, so a
        // rejected host never produces an HttpClient.
        var target = baseUri ?? samplehostEndpoint.Production;
        if (!samplehostEndpoint.IsAllowed(target, allowLoopback))
            throw new samplehostException(samplehostErrorKind.RejectedHost,
                "Refused to connect samplehost client to a non-samplehost host.");

        // Normalizes the trailing slash. A base whose path is /v2 becomes /v2/, so new Uri(base,
        // "calls") resolves to /v2/calls rather than /calls. A bare host gains just the one slash.
        _baseUri = new Uri(target.AbsoluteUri.TrimEnd('/') + "/");
        if (handler is not null)
        {
            // An injected handler is used as given, so its own redirect and connect settings
            // apply. The single-argument HttpClient constructor makes the client dispose that
            // handler along with itself.
            _http = new HttpClient(handler) { Timeout = TimeSpan.FromSeconds(25) };
            _ownsClient = true;
            return;
        }

        // On the production path, connection setup is bounded at 15 seconds inside the 25-second
        // total. Automatic redirects are off, so a 3xx reaches SendJsonAsync, which rejects it.
        _http = new HttpClient(new SocketsHttpHandler
        {
            AllowAutoRedirect = false, // we decide redirects — a 3xx off the allowlist must not be followed
            ConnectTimeout = TimeSpan.FromSeconds(15),
        })
        {
            Timeout = TimeSpan.FromSeconds(25),
        };
        _ownsClient = true;
    }

    /// <summary>
    /// Nothing recreates _http, so any call made after Dispose fails inside HttpClient.
    /// </summary>
    public void Dispose()
    {
        if (_ownsClient) _http.Dispose();
    }

    // ── Webhook URL validity ─────────────────────────────────────────────────────────────

    /// <summary>
    /// True when <paramref name="raw"/> is a usable outbound-Call-Control webhook URL: an absolute https URL
    /// with a real (dotted) host, and no whitespace.
    /// </summary>
    public static bool HasValidWebhookUrl(string? raw)
    {
        // Null, empty and all-whitespace input is rejected before trimming.
        if (string.IsNullOrWhiteSpace(raw)) return false;
        var trimmed = raw!.Trim();
        // Whitespace anywhere inside the trimmed URL rejects it, not only whitespace at its ends.
        if (trimmed.Any(char.IsWhiteSpace)) return false;
        // The scheme must be https, compared without regard to case, and the host must contain a
        // dot. An http URL fails, and so does an https URL whose host is localhost or any other
        // single label.
        return Uri.TryCreate(trimmed, UriKind.Absolute, out var uri)
            && string.Equals(uri.Scheme, Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase)
            && !string.IsNullOrEmpty(uri.Host) && uri.Host.Contains('.');
    }

    // ── Read-only endpoints (signal index) ───────────────────────────────────────────────

    /// <summary>The account's *usable* numbers — only numbers without a status or with status "active"
    /// ("porting", "released", … are left out). The app's default list; the full one is
    /// <see cref="AllPhoneNumbersAsync"/>.</summary>
    public async Task<IReadOnlyList<samplehostNumber>> PhoneNumbersAsync(string apiKey, CancellationToken ct = default)
    {
        // Fetches one page of up to 250 numbers. ParseNumbers drops rows without a phone_number
        // before the status filter runs. A row with status "Active" is kept because case is
        // ignored, a row with no status is kept, and a "porting" row is dropped.
        var json = await SendJsonAsync(apiKey, HttpMethod.Get, "phone_numbers?page[size]=250", null, null, ct);
        return ParseNumbers(J.Arr(json, "data")).Where(n => n.Status is null || string.Equals(n.Status, "active", StringComparison.OrdinalIgnoreCase)).ToList();
    }

    /// <summary>Every number on the account regardless of status — including "porting" / "released" ones the
    /// usable list hides.</summary>
    public async Task<IReadOnlyList<samplehostNumber>> AllPhoneNumbersAsync(string apiKey, CancellationToken ct = default)
    {
        // Sends the same request as PhoneNumbersAsync without the status filter, so the two lists
        // differ only by the non-active rows.
        var json = await SendJsonAsync(apiKey, HttpMethod.Get, "phone_numbers?page[size]=250", null, null, ct);
        return ParseNumbers(J.Arr(json, "data"));
    }

    /// <summary>
    /// Builds the assistant list from the data array. Entries without an id are skipped, a missing
    /// name becomes "Phone Assistant", and the voice is read from the nested voice_settings object,
    /// so model and voice may be null.
    /// </summary>
    public async Task<IReadOnlyList<samplehostAssistant>> AssistantsAsync(string apiKey, CancellationToken ct = default)
    {
        var json = await SendJsonAsync(apiKey, HttpMethod.Get, "ai/assistants", null, null, ct);
        var list = new List<samplehostAssistant>();
        foreach (var item in J.Arr(json, "data") ?? new JsonArray())
        {
            var id = J.Text(item, "id");
            if (id is null) continue;
            list.Add(new samplehostAssistant(id, J.Text(item, "name") ?? "Phone Assistant", J.Text(item, "model"),
                J.Text(J.Obj(item, "voice_settings"), "voice")));
        }
        return list;
    }

    /// <summary>
    /// Creates a telephony-enabled assistant. Its instructions, greeting, transcription,
    /// interruption and telephony settings all come from PhoneAskOwner, RecommendedTelephony is
    /// called with false, and the ask-owner tool is its only tool.
    /// </summary>
    public async Task<samplehostAssistant> CreateAssistantAsync(
        string apiKey,
        string name,
        string ownerName,
        string? voice = null,
        CancellationToken ct = default)
    {
        var body = new JsonObject
        {
            ["name"] = string.IsNullOrWhiteSpace(name) ? "IxdaZo Caller" : name.Trim(),
            ["model"] = "meta-llama/Meta-Llama-3.1-70B-Instruct",
            ["instructions"] = PhoneAskOwner.Instructions(ownerName),
            ["enabled_features"] = new JsonArray("telephony"),
            ["greeting"] = PhoneAskOwner.BareOutboundGreeting,
            ["transcription"] = PhoneAskOwner.RecommendedTranscription(),
            ["interruption_settings"] = PhoneAskOwner.RecommendedInterruption(),
            ["telephony_settings"] = PhoneAskOwner.RecommendedTelephony(false),
            ["tools"] = new JsonArray(PhoneAskOwner.ToolDefinition()),
        };
        // voice_settings is sent only when a non-blank voice is given; otherwise the key is left
        // out of the body.
        if (!string.IsNullOrWhiteSpace(voice))
            body["voice_settings"] = new JsonObject { ["voice"] = voice.Trim() };
        var json = await SendJsonAsync(apiKey, HttpMethod.Post, "ai/assistants", body, null, ct);
        // Accepts the record either wrapped in data or returned bare. The as operator binds
        // tighter than ??, so this reads J.Obj(...) ?? (json as JsonObject); the same pattern
        // recurs below.
        var data = J.Obj(json, "data") ?? json as JsonObject;
        var id = J.Text(data, "id");
        // An assistant without an id cannot be addressed later, so a missing id throws
        // InvalidResponse instead of returning a partial record.
        if (id is null) throw new samplehostException(samplehostErrorKind.InvalidResponse, "samplehost did not return an assistant id.");
        // Fields missing from the response fall back to the requested name and to a null model and
        // voice.
        return new samplehostAssistant(
            id,
            J.Text(data, "name") ?? name,
            J.Text(data, "model"),
            J.Text(J.Obj(data, "voice_settings"), "voice"));
    }

    /// <summary>
    /// Returns null instead of throwing when the response carries no id. An HTTP 404 still throws
    /// from SendJsonAsync before this point.
    /// </summary>
    public async Task<samplehostAssistantDetail?> AssistantAsync(string apiKey, string assistantId, CancellationToken ct = default)
    {
        var json = await SendJsonAsync(
            apiKey, HttpMethod.Get, "ai/assistants/" + Uri.EscapeDataString(assistantId), null, null, ct);
        var data = J.Obj(json, "data") ?? json as JsonObject;
        var id = data is null ? null : J.Text(data, "id");
        if (id is null) return null;

        // Feature names are kept twice: as an ordered list, which ApplyOptimizationAsync echoes
        // back in its write, and as a case-insensitive set for the telephony test.
        var features = J.Arr(data, "enabled_features") ?? new JsonArray();
        var enabledFeatures = features.Select(J.AsString).OfType<string>().ToList();
        var featureSet = enabledFeatures.ToHashSet(StringComparer.OrdinalIgnoreCase);

        // Primary shape: telephony_settings.recording_settings.enabled. Alternate shapes (a flat
        // telephony_settings.recording_enabled, or telephony_settings.recording.enabled) are kept as a fallback.
        var telephonyObj = J.Obj(data, "telephony_settings");
        // When none of the three flags is present, recording counts as on if a telephony_settings
        // block exists and off otherwise. For example, telephony_settings {} yields true, and no
        // block at all yields false.
        var recordingEnabled = J.Bool(J.Obj(telephonyObj, "recording_settings"), "enabled")
                               ?? J.Bool(telephonyObj, "recording_enabled")
                               ?? J.Bool(J.Obj(telephonyObj, "recording"), "enabled")
                               ?? telephonyObj is not null;

        // TelephonySettingsJson keeps the raw telephony block, so the write methods can re-save it
        // with unrelated fields intact.
        return new samplehostAssistantDetail(
            id,
            J.Text(data, "name") ?? "Phone Assistant",
            J.Text(data, "model"),
            // Telephony is on when the feature is listed; only without an enabled_features array
            // does a telephony_settings block count.
            featureSet.Contains("telephony") || (J.Arr(data, "enabled_features") is null && telephonyObj is not null),
            recordingEnabled,
            J.Text(J.Obj(data, "voice_settings"), "voice"),
            J.Text(J.Obj(data, "transcription"), "model"),
            J.Bool(J.Obj(data, "interruption_settings"), "enable"),
            (int?)J.Int(telephonyObj, "user_idle_timeout_secs"),
            (int?)J.Int(telephonyObj, "user_idle_reply_secs"),
            (int?)J.Int(telephonyObj, "greeting_delay_ms"),
            J.Text(telephonyObj, "noise_suppression"),
            J.Str(data, "greeting"),
            enabledFeatures,
            telephonyObj?.ToJsonString());
    }

    // ── Assistant writes ─────────────────────────────────────────────────────────────────

    public async Task UpdateTelephonyAsync(string apiKey, string assistantId, bool enabled, CancellationToken ct = default)
    {
        // The enabled_features array sent here is the whole list: the assistant's current features
        // are carried over, with telephony added when enabling and removed when disabling.
        var detail = await AssistantAsync(apiKey, assistantId, ct);
        var features = new JsonArray();
        foreach (var f in detail?.EnabledFeatures ?? Array.Empty<string>())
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

    /// <summary>Re-save an assistant's existing telephony_settings with ONLY recording toggled — every other field
    /// (noise suppression, timeouts, compliance options, …) is carried over from what the assistant already has.
    /// One write sets both recording flags: the nested <c>recording_settings.enabled</c> and the flat
    /// <c>recording_enabled</c>.</summary>
    public async Task MatchRecordingAsync(string apiKey, string assistantId, bool recordCalls, CancellationToken ct = default)
    {
        // Starts from the assistant's current telephony block, so the write changes only the
        // recording flags.
        JsonObject? telephony = null;
        try
        {
            // If the read reports the assistant as not found or returns null, telephony stays null,
            // and the write goes ahead with a block that holds only the two recording flags.
            var detail = await AssistantAsync(apiKey, assistantId, ct);
            if (!string.IsNullOrEmpty(detail?.TelephonySettingsJson))
                telephony = J.Parse(detail!.TelephonySettingsJson!) as JsonObject;
        }
        catch (samplehostException ex) when (ex.IsNotFound)
        {
            // Fall through to a minimal settings object below.
        }

        telephony ??= new JsonObject();
        // An existing recording_settings object is updated in place, so its other keys survive. A
        // missing or non-object value is replaced with a fresh object.
        var recording = telephony["recording_settings"] as JsonObject ?? new JsonObject();
        recording["enabled"] = recordCalls;
        telephony["recording_settings"] = recording;
        telephony["recording_enabled"] = recordCalls;

        var body = new JsonObject { ["telephony_settings"] = telephony };
        await SendJsonAsync(apiKey, HttpMethod.Post,
            "ai/assistants/" + Uri.EscapeDataString(assistantId), body, null, ct);
    }

    // ── Call preparation (pre-dial health check) ──────────────────────────────────────────

    public async Task PrepareAssistantForCallAsync(
        string apiKey,
        string assistantId,
        bool recording,
        CancellationToken ct = default)
    {
        // A missing assistant becomes NotFound with status 404, so callers can handle it like an
        // HTTP 404.
        var detail = await AssistantAsync(apiKey, assistantId, ct)
            ?? throw new samplehostException(
                samplehostErrorKind.NotFound,
                "The chosen assistant isn’t on this samplehost account.",
                404);

        // Without a stored telephony block there is nothing to patch, so the check stops here with
        // HttpError.
        if (detail.TelephonySettingsJson is null)
            throw new samplehostException(
                samplehostErrorKind.HttpError,
                "The assistant has no telephony settings. Turn on telephony for it in the samplehost portal.");

        // Trace: if the stored recording is true, false is requested and there are no quality
        // issues, only the recording save runs. With no mismatch and no issues, the method returns
        // without writing anything.
        var needsRecording = detail.RecordingEnabled != recording;
        // CallQualityIssues comes from the detail record, and any entry in it triggers the full
        // recommended save.
        var needsOptimize = detail.CallQualityIssues.Count > 0;
        if (!needsRecording && !needsOptimize) return;

        // An under-configured assistant gets the full recommended defaults (recording included); if that save
        // fails while recording still needs changing, fall back to a recording-only save of its current settings.
        if (needsOptimize)
        {
            // The optimize save also writes the requested recording flag, so when it succeeds it
            // covers both needs and the method returns.
            try
            {
                await ApplyOptimizationAsync(apiKey, detail, assistantId, recording, ct);
                return;
            }
            catch (samplehostException) when (!needsRecording)
            {
                // The recording flag already matched — an optimize-only failure is non-fatal.
                return;
            }
            catch (samplehostException)
            {
                // Fall back to the recording-only save below.
            }
        }

        // This recording-only save re-posts the stored telephony block with
        // recording_settings.enabled changed. It leaves the flat recording_enabled as stored, and
        // any error it raises propagates to the caller.
        var telephony = J.Parse(detail.TelephonySettingsJson) as JsonObject ?? new JsonObject();
        var recordingSettings = telephony["recording_settings"] as JsonObject ?? new JsonObject();
        recordingSettings["enabled"] = recording;
        telephony["recording_settings"] = recordingSettings;
        await SendJsonAsync(apiKey, HttpMethod.Post,
            "ai/assistants/" + Uri.EscapeDataString(assistantId),
            new JsonObject { ["telephony_settings"] = telephony }, null, ct);
    }

    /// <summary>Apply the recommended call defaults (telephony enabled, greeting, transcription, interruption,
    /// noise suppression, pacing and time limits, the requested recording flag) while carrying over every other
    /// telephony setting and feature the assistant already has.</summary>
    public async Task OptimizeAssistantAsync(
        string apiKey,
        string assistantId,
        bool recording,
        CancellationToken ct = default)
    {
        // Unlike the pre-call check, this always writes, even when the assistant already matches
        // every recommended value.
        var detail = await AssistantAsync(apiKey, assistantId, ct)
            ?? throw new samplehostException(
                samplehostErrorKind.NotFound,
                "The chosen assistant isn’t on this samplehost account.",
                404);
        await ApplyOptimizationAsync(apiKey, detail, assistantId, recording, ct);
    }

    /// <summary>The recommended-defaults save shared by Optimize and the pre-call health fix.</summary>
    private Task ApplyOptimizationAsync(
        string apiKey,
        samplehostAssistantDetail detail,
        string assistantId,
        bool recording,
        CancellationToken ct)
    {
        // Existing features keep their order, and telephony is appended only when no entry matches
        // it ignoring case. For example, ["messaging"] becomes ["messaging", "telephony"].
        var features = new List<string>(detail.EnabledFeatures ?? Array.Empty<string>());
        if (!features.Contains("telephony", StringComparer.OrdinalIgnoreCase))
            features.Add("telephony");
        var featureArray = new JsonArray();
        foreach (var f in features)
            featureArray.Add(f);

        // A null or empty stored block, or one that does not parse to an object, starts from an
        // empty object.
        var telephony = detail.TelephonySettingsJson is { Length: > 0 } raw
            ? J.Parse(raw) as JsonObject
            : null;
        telephony ??= new JsonObject();
        // These five keys are overwritten whatever the assistant had: a 400 ms greeting delay, a
        // 1800-second (30-minute) time limit, a 180-second idle timeout and a 5-second idle reply.
        // Every other stored key is carried over.
        telephony["noise_suppression"] = "aicoustics";
        telephony["greeting_delay_ms"] = 400;
        telephony["time_limit_secs"] = 1800;
        telephony["user_idle_timeout_secs"] = 180;
        telephony["user_idle_reply_secs"] = 5;
        // Only the nested recording flag is written here; a stored flat recording_enabled keeps
        // its old value.
        var recordingSettings = telephony["recording_settings"] as JsonObject ?? new JsonObject();
        recordingSettings["enabled"] = recording;
        telephony["recording_settings"] = recordingSettings;

        // The greeting, transcription and interruption settings are replaced wholesale with
        // PhoneAskOwner's values, not merged with the stored ones.
        var body = new JsonObject
        {
            ["enabled_features"] = featureArray,
            ["greeting"] = PhoneAskOwner.BareOutboundGreeting,
            ["transcription"] = PhoneAskOwner.RecommendedTranscription(),
            ["interruption_settings"] = PhoneAskOwner.RecommendedInterruption(),
            ["telephony_settings"] = telephony,
        };
        return SendJsonAsync(apiKey, HttpMethod.Post,
            "ai/assistants/" + Uri.EscapeDataString(assistantId), body, null, ct);
    }

    // ── Establish (simple dial) ──────────────────────────────────────────────────────────

    public async Task<samplehostDialed> DialAsync(string apiKey, PhoneDialRequest request, CancellationToken ct = default)
    {
        // LeaveMessage selects the leave-a-message directive; every other voicemail choice selects
        // hanging up.
        var directive = request.Voicemail == PhoneVoicemailChoice.LeaveMessage
            ? "If you reach voicemail, leave a concise voicemail explaining the reason for the call and a callback number."
            : "If you reach voicemail, hang up without leaving a message.";

        // The dial's `ai_assistant.instructions` hand the phone assistant the real goal: one composed string of
        // the owner-aware behavioral rules + the per-task goal and a voicemail directive.
        var taskLines = "Goal: " + request.Goal.Trim() + "\n" + directive;

        // Example: a goal of "  confirm the order " with any choice other than LeaveMessage
        // produces instructions that end, after the owner rules and a blank line, with "Goal:
        // confirm the order", a newline, and the hang-up directive.
        var body = new JsonObject
        {
            ["to"] = request.To,
            ["from"] = request.From,
            ["connection_id"] = request.ConnectionId,
            ["answering_machine_detection"] = "detect",
            ["ai_assistant"] = new JsonObject
            {
                ["id"] = request.AssistantId,
                ["instructions"] = PhoneAskOwner.Instructions(request.OwnerName) + "\n\n" + taskLines,
            },
        };
        // record-from-answer is sent only when recording is requested; otherwise the key is
        // absent.
        if (request.Record)
            body["record"] = "record-from-answer";

        // Content-Type via the JSON body; Accept set in the pipeline; Idempotency-Key on this mutation.
        var headers = new Dictionary<string, string> { ["Idempotency-Key"] = request.IdempotencyKey };
        // The request's idempotency key travels as a header. A retry built from the same request
        // object sends the same key.
        var json = await SendJsonAsync(apiKey, HttpMethod.Post, "calls", body, headers, ct);
        var data = J.Obj(json, "data") ?? json as JsonObject;
        // call_control_id is required because every later action (mute, hold, hangup, status) is
        // addressed by it.
        var ccId = J.Text(data, "call_control_id")
                   ?? throw new samplehostException(samplehostErrorKind.InvalidResponse, "samplehost did not return a call_control_id.");
        // A missing leg id falls back to the call_control_id, so CallEventsAsync still has a value
        // to filter on. The session id may stay null.
        var legId = J.Text(data, "call_leg_id") ?? ccId;
        var sessionId = J.Text(data, "call_session_id");
        return new samplehostDialed(ccId, legId, sessionId);
    }

    /// <summary>The conversation this call's AI agent runs in, keyed by our call_control_id — the one bridge from
    /// a call to its transcript: GET /ai/conversations?filter[metadata.samplehost_call_control_id]=, first match's
    /// id, or null.</summary>
    public async Task<string?> ConversationIdAsync(string apiKey, string callControlId, CancellationToken ct = default)
    {
        // The id is escaped into the filter value, so characters such as & or = cannot break the
        // query string.
        var filtered = await SendJsonAsync(
            apiKey, HttpMethod.Get,
            "ai/conversations?filter[metadata.samplehost_call_control_id]=" + Uri.EscapeDataString(callControlId),
            null, null, ct);
        // Only the first match is used; an empty or absent data array leads to null.
        var found = (J.Arr(filtered, "data"))?.FirstOrDefault();
        return J.Text(found, "id");
    }

    // ── Observe ──────────────────────────────────────────────────────────────────────────

    /// <summary>The conversation transcript: GET /ai/conversations/{id}/messages → data, chronological — roles
    /// user / assistant / tool. A tool message shows its own tool-call id in data[].tool_call_id; an assistant
    /// message carrying tool_calls[] bears the original tool-call ids, which are recorded so a paused-for-answer
    /// call can be matched back to its pending question.</summary>
    public async Task<IReadOnlyList<samplehostMessage>> MessagesAsync(string apiKey, string conversationId, CancellationToken ct = default)
    {
        var json = await SendJsonAsync(apiKey, HttpMethod.Get,
            "ai/conversations/" + Uri.EscapeDataString(conversationId) + "/messages", null, null, ct);
        var list = new List<samplehostMessage>();
        // The index advances only when a message lacks an id, so synthetic ids are dense. Items
        // [no id, id "a", no id] become "msg-0", "a", "msg-1". Because they depend on position,
        // they can shift if the returned list changes.
        var index = 0;
        foreach (var item in J.Arr(json, "data") ?? new JsonArray())
        {
            var id = J.Text(item, "id") ?? "msg-" + index++;
            // A missing role defaults to assistant. The text prefers text, then content, then an
            // empty string.
            var role = J.Text(item, "role") ?? "assistant";
            var text = J.Str(item, "text") ?? J.Str(item, "content") ?? "";
            var createdAt = PhoneCallEvent.ParseTimestamp(J.Str(item, "created_at"));
            var toolCalls = new List<samplehostToolCall>();
            foreach (var tc in J.Arr(item, "tool_calls") ?? new JsonArray())
            {
                // Tool calls accept both the nested function {name, arguments} shape and flat name
                // and arguments fields. Arguments default to "{}", entries without a name are
                // dropped, and an entry without an id keeps an empty id.
                var tcId = J.Text(tc, "id") ?? "";
                var fn = J.Obj(tc, "function");
                var name = J.Text(fn, "name") ?? J.Text(tc, "name") ?? "";
                var args = J.Str(fn, "arguments") ?? J.Str(tc, "arguments") ?? "{}";
                if (name.Length > 0) toolCalls.Add(new samplehostToolCall(tcId, name, args));
            }
            // tool_call_id links a reply to its question: a tool-role message carries it, and
            // DeliverAnswerAsync posts that same id to answer a paused question.
            list.Add(new samplehostMessage(id, role, text, createdAt, toolCalls, J.Text(item, "tool_call_id")));
        }
        return list;
    }

    /// <summary>The AI agent's own written summary of the call (conversations-insights). Returns null when there
    /// isn't one; callers show a "not ready yet" line until the call ends.</summary>
    public async Task<samplehostConversationInsight?> ConversationSummaryAsync(string apiKey, string conversationId, CancellationToken ct = default)
    {
        var json = await SendJsonAsync(apiKey, HttpMethod.Get,
            "ai/conversations/" + Uri.EscapeDataString(conversationId) + "/conversations-insights", null, null, ct);
        // Two response shapes are accepted. If data is an array, its first element's result or
        // summary is used; if data is an object, its summary is used. The timestamp is only read
        // from the array shape.
        var first = (J.Arr(json, "data"))?.FirstOrDefault();
        var text = J.Text(first, "result") ?? J.Text(first, "summary") ?? J.Text(J.Obj(json, "data"), "summary");
        // A blank or whitespace-only summary counts as absent and yields null.
        if (string.IsNullOrWhiteSpace(text)) return null;
        return new samplehostConversationInsight(text!, PhoneCallEvent.ParseTimestamp(J.Str(first, "created_at")));
    }

    /// <summary>Deliver the owner's answer to a paused assistant: a tool-role envelope onto the conversation,
    /// carrying the ASK TOOL-CALL's own id (the id the assistant's tool_calls[] entry bears — NOT the paused
    /// call's call_control_id).</summary>
    public Task DeliverAnswerAsync(string apiKey, string conversationId, string toolCallId, string answer, CancellationToken ct = default)
    {
        // The body has the shape of a tool-result message, and the answer is sent as given,
        // without trimming. It is posted to the singular /message path.
        var body = new JsonObject
        {
            ["role"] = "tool",
            ["tool_call_id"] = toolCallId,
            ["content"] = answer,
        };
        return SendJsonAsync(apiKey, HttpMethod.Post,
            "ai/conversations/" + Uri.EscapeDataString(conversationId) + "/message", body, null, ct);
    }

    /// <summary>Owner whispers mid-call: a system-role instruction posted onto the conversation.</summary>
    public Task SendOwnerMessageAsync(string apiKey, string conversationId, string text, CancellationToken ct = default)
    {
        // The text is trimmed and prefixed with "Owner instruction: ". A null text throws from
        // Trim before any request is made.
        var body = new JsonObject { ["role"] = "system", ["content"] = "Owner instruction: " + text.Trim() };
        return SendJsonAsync(apiKey, HttpMethod.Post,
            "ai/conversations/" + Uri.EscapeDataString(conversationId) + "/message", body, null, ct);
    }

    // ── Act ──────────────────────────────────────────────────────────────────────────────

    public Task SetMuteAsync(string apiKey, string callControlId, bool muted, CancellationToken ct = default)
        => SendJsonAsync(apiKey, HttpMethod.Post, "calls/" + Uri.EscapeDataString(callControlId) + "/actions/" + (muted ? "mute" : "unmute"),
            new JsonObject(), null, ct);

    /// <summary>
    /// Hold, like mute, posts an empty JSON object, so the request still carries a JSON body. The
    /// boolean picks the action name; for example, onHold false posts to actions/unhold.
    /// </summary>
    public Task SetHoldAsync(string apiKey, string callControlId, bool onHold, CancellationToken ct = default)
        => SendJsonAsync(apiKey, HttpMethod.Post, "calls/" + Uri.EscapeDataString(callControlId) + "/actions/" + (onHold ? "hold" : "unhold"),
            new JsonObject(), null, ct);

    /// <summary>
    /// Hanging up a call that has already ended comes back as CallEnded when the error body carries
    /// code 90018, through BuildFailure.
    /// </summary>
    public Task HangupAsync(string apiKey, string callControlId, CancellationToken ct = default)
        => SendJsonAsync(apiKey, HttpMethod.Post, "calls/" + Uri.EscapeDataString(callControlId) + "/actions/hangup",
            new JsonObject(), null, ct);

    /// <summary>
    /// Returns null for an error whose IsNotFound is true and for a body with no usable object; all
    /// other errors propagate.
    /// </summary>
    public async Task<samplehostCallStatus?> CallStatusAsync(string apiKey, string callControlId, CancellationToken ct = default)
    {
        JsonNode? json;
        try { json = await SendJsonAsync(apiKey, HttpMethod.Get, "calls/" + Uri.EscapeDataString(callControlId), null, null, ct); }
        catch (samplehostException ex) when (ex.IsNotFound) { return null; }
        var data = J.Obj(json, "data") ?? json as JsonObject;
        if (data is null) return null;
        var cc = J.Text(data, "call_control_id");
        // If the response has no call_control_id, the id that was asked for is kept.
        if (cc is null) cc = callControlId;
        // samplehost's own is_alive flag is the liveness truth; without a state, it also decides "active"/"ended".
        var alive = J.Bool(data, "is_alive");
        // Trace: is_alive true with no state gives alive and "active". is_alive absent or false
        // with no state gives not alive and "ended". A state that is given is kept even if it
        // disagrees with is_alive.
        var state = J.Text(data, "state") ?? (alive == true ? "active" : "ended");
        return new samplehostCallStatus(cc, alive == true, state,
            J.Text(data, "hangup_cause"),
            PhoneCallEvent.ParseTimestamp(J.Str(data, "answered_at")),
            PhoneCallEvent.ParseTimestamp(J.Str(data, "ended_at")));
    }

    /// <summary>Call timeline events scoped to ONE call, via the leg-scoped endpoint
    /// `GET /call_events?filter[leg_id]=…` — never the account-wide `GET /events`.</summary>
    public async Task<IReadOnlyList<PhoneCallEvent>> CallEventsAsync(string apiKey, string callLegId, CancellationToken ct = default)
    {
        // Reads one page of up to 50 events for the leg id; the call_leg_id returned by DialAsync
        // is the value to pass.
        var json = await SendJsonAsync(apiKey, HttpMethod.Get,
            "call_events?filter[leg_id]=" + Uri.EscapeDataString(callLegId) + "&page[size]=50", null, null, ct);
        var list = new List<PhoneCallEvent>();
        foreach (var item in J.Arr(json, "data") ?? new JsonArray())
        {
            // Rows without either a name or an event_type are skipped.
            var name = J.Text(item, "name") ?? J.Text(item, "event_type") ?? "";
            if (name.Length == 0) continue;
            // Detail fields are read from metadata, or from payload when metadata is absent.
            // hangup_cause also falls back to the row's top level, and the timestamp takes
            // event_timestamp before occurred_at.
            var payload = J.Obj(item, "metadata") ?? J.Obj(item, "payload");
            list.Add(new PhoneCallEvent(
                name,
                PhoneCallEvent.ParseTimestamp(J.Str(item, "event_timestamp") ?? J.Str(item, "occurred_at")),
                J.Text(payload, "hangup_cause") ?? J.Text(item, "hangup_cause"),
                J.Text(payload, "sip_hangup_cause") ?? J.Text(payload, "sip_code"),
                J.Text(payload, "result") ?? J.Text(payload, "machine_detection_result"),
                J.Text(payload, "summary")));
        }
        return list;
    }

    // ── Balance ──────────────────────────────────────────────────────────────────────────

    /// <summary><c>GET /balance</c> — one row, <c>data</c> is an object <c>{balance, currency}</c>.</summary>
    public async Task<samplehostBalance?> BalanceAsync(string apiKey, CancellationToken ct = default)
    {
        var json = await SendJsonAsync(apiKey, HttpMethod.Get, "balance", null, null, ct);
        var data = J.Obj(json, "data") ?? json as JsonObject;
        // A missing balance returns null rather than zero, so callers can tell an unknown balance
        // from an empty one. The currency defaults to USD.
        if (J.Num(data, "balance") is not { } amount) return null;
        return new samplehostBalance((decimal)amount, J.Text(data, "currency") ?? "USD");
    }

    // ── Connection setup (controlled writes) ─────────────────────────────────────────────

    /// <summary><c>GET /call_control_applications</c> — the account's Voice Connections. A connection reported
    /// with <c>active == false</c> answers nothing and is left out.</summary>
    public async Task<IReadOnlyList<samplehostCallControlAppSummary>> CallControlAppsAsync(string apiKey, CancellationToken ct = default)
    {
        // Fetches up to 250 connections in one request.
        var json = await SendJsonAsync(apiKey, HttpMethod.Get, "call_control_applications?page[size]=250", null, null, ct);
        var list = new List<samplehostCallControlAppSummary>();
        foreach (var item in J.Arr(json, "data") ?? new JsonArray())
        {
            var id = J.Text(item, "id");
            if (id is null) continue;
            var active = J.Bool(item, "active");
            // Only an explicit active false drops a row. A missing active flag keeps the row, and
            // null is passed on as its Active value.
            if (active == false) continue;
            list.Add(new samplehostCallControlAppSummary(
                id,
                J.Text(item, "application_name"),
                active,
                J.Text(item, "webhook_event_url"),
                J.Text(J.Obj(item, "outbound"), "outbound_voice_profile_id")));
        }
        return list;
    }

    /// <summary><c>GET /call_control_applications/{id}</c> — the full record, including
    /// <c>outbound.outbound_voice_profile_id</c>. Null when the response carries no id.</summary>
    public async Task<samplehostCallControlApp?> CallControlAppAsync(string apiKey, string connectionId, CancellationToken ct = default)
    {
        var json = await SendJsonAsync(
            apiKey, HttpMethod.Get,
            "call_control_applications/" + Uri.EscapeDataString(connectionId), null, null, ct);
        var data = J.Obj(json, "data") ?? json as JsonObject;
        var id = data is null ? null : J.Text(data, "id");
        if (id is null) return null;
        var outbound = J.Obj(data, "outbound");
        // Here a missing active flag is read as true, whereas the list call passes it on as null.
        // A missing name becomes "Voice Connection".
        return new samplehostCallControlApp(
            id,
            J.Text(data, "application_name") ?? "Voice Connection",
            J.Text(outbound, "outbound_voice_profile_id"),
            J.Bool(data, "active") ?? true,
            J.Text(data, "webhook_event_url"));
    }

    /// <summary><c>GET /outbound_voice_profiles</c> — the account's outbound voice profiles with their
    /// whitelisted destinations (a profile can be allowed for no destinations at all).</summary>
    public async Task<IReadOnlyList<samplehostVoiceProfile>> VoiceProfilesAsync(string apiKey, CancellationToken ct = default)
    {
        var json = await SendJsonAsync(apiKey, HttpMethod.Get, "outbound_voice_profiles?page[size]=250", null, null, ct);
        var list = new List<samplehostVoiceProfile>();
        foreach (var item in J.Arr(json, "data") ?? new JsonArray())
        {
            var id = J.Text(item, "id");
            if (id is null) continue;
            var destinations = J.Arr(item, "whitelisted_destinations") ?? new JsonArray();
            // OfType<string>() drops null destination entries, so the list holds only strings. An
            // empty list is kept, and EnsureVoiceProfileAsync treats it as matching any country.
            var whitelisted = destinations.Select(J.AsString).OfType<string>().ToList();
            list.Add(new samplehostVoiceProfile(id, J.Text(item, "name") ?? "Voice Profile", whitelisted, J.Bool(item, "enabled") ?? true));
        }
        return list;
    }

    /// <summary><c>GET /outbound_voice_profiles/{id}</c> — one profile's whitelisted destinations. Null when the
    /// response carries no id.</summary>
    public async Task<samplehostVoiceProfile?> VoiceProfileAsync(
        string apiKey,
        string profileId,
        CancellationToken ct = default)
    {
        var json = await SendJsonAsync(apiKey, HttpMethod.Get,
            "outbound_voice_profiles/" + Uri.EscapeDataString(profileId), null, null, ct);
        var data = J.Obj(json, "data") ?? json as JsonObject;
        var id = data is null ? null : J.Text(data, "id");
        if (id is null) return null;
        var destinations = J.Arr(data, "whitelisted_destinations") ?? new JsonArray();
        var whitelisted = destinations.Select(J.AsString).OfType<string>().ToList();
        return new samplehostVoiceProfile(id, J.Text(data, "name") ?? "Voice Profile", whitelisted,
            J.Bool(data, "enabled") ?? true);
    }

    /// <summary>
    /// <c>POST /outbound_voice_profiles</c> with an explicit one-country whitelist. When samplehost refuses that
    /// request, it is retried once without any destinations.
    /// </summary>
    public async Task<samplehostVoiceProfile> CreateVoiceProfileAsync(
        string apiKey,
        string name = "IxdaZo Outbound",
        string country = "US",
        CancellationToken ct = default)
    {
        // A blank country becomes US; any other value is trimmed and upper-cased, so " gb" becomes
        // "GB".
        var target = string.IsNullOrWhiteSpace(country) ? "US" : country.Trim().ToUpperInvariant();
        var body = new JsonObject
        {
            ["name"] = string.IsNullOrWhiteSpace(name) ? "IxdaZo Outbound" : name.Trim(),
            ["traffic_type"] = "conversational",
            ["enabled"] = true,
            ["whitelisted_destinations"] = new JsonArray(target),
        };

        JsonNode? json;
        try
        {
            json = await SendJsonAsync(apiKey, HttpMethod.Post, "outbound_voice_profiles", body, null, ct);
        }
        catch (samplehostException)
        {
            // Any provider error on the first POST triggers this single retry, whatever kind of
            // error it was. Only an error from the retry reaches the caller.
            var fallback = new JsonObject
            {
                ["name"] = string.IsNullOrWhiteSpace(name) ? "IxdaZo Outbound" : name.Trim(),
                ["traffic_type"] = "conversational",
                ["enabled"] = true,
            };
            json = await SendJsonAsync(apiKey, HttpMethod.Post, "outbound_voice_profiles", fallback, null, ct);
        }
        var data = J.Obj(json, "data") ?? json as JsonObject;
        var id = J.Text(data, "id");
        if (id is null)
            throw new samplehostException(
                samplehostErrorKind.InvalidResponse,
                "samplehost did not return an outbound voice profile id.");
        // The returned whitelist reflects what the response reports, not what was requested.
        var destinations = J.Arr(data, "whitelisted_destinations") ?? new JsonArray();
        var whitelisted = destinations.Select(J.AsString).OfType<string>().ToList();
        return new samplehostVoiceProfile(
            id,
            J.Text(data, "name") ?? name,
            whitelisted,
            J.Bool(data, "enabled") ?? true);
    }

    /// <summary>Find an enabled outbound profile covering the country, or create one
    /// for it (create-once-per-country: the profile is an account object reused by every future connection,
    /// including another country's call later). Transient list/read failures never abort: an EMPTY read
    /// proceeds to create, and a create failure falls back to any enabled profile already on the account
    /// before surfacing the error.</summary>
    public async Task<string> EnsureVoiceProfileAsync(string apiKey, string country = "US", CancellationToken ct = default)
    {
        // A null country becomes an empty target, which lets any enabled profile match below.
        var target = (country ?? "").Trim().ToUpperInvariant();

        IReadOnlyList<samplehostVoiceProfile> existing;
        try { existing = await VoiceProfilesAsync(apiKey, ct); }
        catch (samplehostException) { existing = Array.Empty<samplehostVoiceProfile>(); }

        // Reuse an enabled profile that is unrestricted (an empty destination list) or already covers the
        // country.
        var match = existing.FirstOrDefault(p => !string.IsNullOrWhiteSpace(p.Id) && p.Enabled
            && (p.WhitelistedDestinations.Count == 0
                || target.Length == 0
                || p.WhitelistedDestinations.Contains(target, StringComparer.OrdinalIgnoreCase)));
        // Example: with profiles [enabled with ["CA"], disabled with []] and country US, nothing
        // matches, because the empty whitelist belongs to the disabled profile. With an empty
        // target, the first enabled profile wins.
        if (match is not null) return match.Id;

        try
        {
            // An empty target is created as a US profile.
            var created = await CreateVoiceProfileAsync(apiKey, "IxdaZo Outbound",
                target.Length == 0 ? "US" : target, ct);
            // A created profile with a blank id falls through to the final throw.
            if (!string.IsNullOrWhiteSpace(created.Id)) return created.Id;
        }
        catch (samplehostException)
        {
            // This fallback ignores destinations, so the CA-only profile from the example above
            // would be returned for a US request. If the initial list read failed, existing is
            // empty and the create error is rethrown.
            var enabled = existing.FirstOrDefault(p => !string.IsNullOrWhiteSpace(p.Id) && p.Enabled);
            if (enabled is not null) return enabled.Id;
            throw;
        }

        // Reached only when creation succeeded but returned a blank id.
        throw new samplehostException(samplehostErrorKind.HttpError,
            "Couldn’t create an outbound voice profile in samplehost.");
    }

    /// <summary>
    /// <c>POST /call_control_applications</c> — the minimal shape. The Outbound Voice Profile is
    /// REQUIRED; <c>webhook_event_url</c> rides along because a missing event destination and a missing dial
    /// destination are independent setup gaps.
    /// </summary>
    public async Task<samplehostCallControlAppSummary> CreateCallControlAppAsync(
        string apiKey,
        string outboundProfileId,
        string name = "IxdaZo Voice",
        string webhookUrl = "https://voice-events.invalid/ixdazo",
        CancellationToken ct = default)
    {
        // webhook_api_version is sent as the string "2". The default webhook uses the reserved
        // .invalid domain, which never resolves, so no events are delivered until a real URL is
        // written.
        var body = new JsonObject
        {
            ["application_name"] = string.IsNullOrWhiteSpace(name) ? "IxdaZo Voice" : name.Trim(),
            ["active"] = true,
            ["webhook_api_version"] = "2",
            ["webhook_event_url"] = webhookUrl,
            ["outbound"] = new JsonObject { ["outbound_voice_profile_id"] = outboundProfileId },
        };
        var json = await SendJsonAsync(apiKey, HttpMethod.Post, "call_control_applications", body, null, ct);
        var data = J.Obj(json, "data") ?? json as JsonObject;
        var id = J.Text(data, "id");
        if (id is null)
            throw new samplehostException(
                samplehostErrorKind.InvalidResponse,
                "samplehost did not return a Call Control application id.");
        // Fields missing from the response fall back to the values that were sent.
        return new samplehostCallControlAppSummary(
            id,
            J.Text(data, "application_name") ?? name,
            J.Bool(data, "active") ?? true,
            J.Text(data, "webhook_event_url") ?? webhookUrl,
            J.Text(J.Obj(data, "outbound"), "outbound_voice_profile_id") ?? outboundProfileId);
    }

    /// <summary>
    /// <c>PATCH /call_control_applications/{id}</c> — repair an EXISTING Voice Connection rather than creating a
    /// twin: reactivating (<c>active: true</c>), installing the given voice profile, and writing the given
    /// webhook URL. Values missing from the response fall back to the ones sent.
    /// </summary>
    public async Task<samplehostCallControlApp> UpdateCallControlAppAsync(
        string apiKey,
        string id,
        string name,
        string webhookUrl,
        string? outboundProfileId,
        CancellationToken ct = default)
    {
        // Sends the same body as create, but as a PATCH. A null outboundProfileId is sent as a
        // JSON null.
        var body = new JsonObject
        {
            ["application_name"] = string.IsNullOrWhiteSpace(name) ? "IxdaZo Voice" : name.Trim(),
            ["active"] = true,
            ["webhook_api_version"] = "2",
            ["webhook_event_url"] = webhookUrl,
            ["outbound"] = new JsonObject { ["outbound_voice_profile_id"] = outboundProfileId },
        };
        var json = await SendJsonAsync(
            apiKey, HttpMethod.Patch,
            "call_control_applications/" + Uri.EscapeDataString(id), body, null, ct);
        var data = J.Obj(json, "data") ?? json as JsonObject;
        // Fields missing from the response fall back to the id and values that were sent.
        return new samplehostCallControlApp(
            J.Text(data, "id") ?? id,
            J.Text(data, "application_name") ?? name,
            J.Text(J.Obj(data, "outbound"), "outbound_voice_profile_id") ?? outboundProfileId,
            J.Bool(data, "active") ?? true,
            J.Text(data, "webhook_event_url") ?? webhookUrl);
    }

    /// <summary>
    /// <c>PATCH /phone_numbers/{id}</c> with <c>{"connection_id":"…"}</c> — assigns the existing number to an
    /// existing connection (no number, credential, or outbound change).
    /// </summary>
    public async Task<samplehostNumber> AssignNumberConnectionAsync(
        string apiKey,
        string numberId,
        string connectionId,
        CancellationToken ct = default)
    {
        var body = new JsonObject { ["connection_id"] = connectionId };
        var json = await SendJsonAsync(
            apiKey, HttpMethod.Patch,
            "phone_numbers/" + Uri.EscapeDataString(numberId), body, null, ct);
        var data = J.Obj(json, "data") ?? json as JsonObject;
        // phone_number becomes an empty string when the response omits it. The connection and the
        // id fall back to the values that were sent.
        return new samplehostNumber(
            J.Text(data, "phone_number") ?? "",
            J.Text(data, "connection_id") ?? connectionId,
            J.Text(data, "connection_name"),
            J.Text(data, "status"),
            J.Text(data, "id") ?? numberId);
    }

    /// <summary>Create + wire from scratch: ensure an outbound profile for the number's country, create the
    /// Voice Connection with the given webhook URL (or the invalid-domain placeholder), then — only when the
    /// number isn't already on it — one assignment of the number. A failed assignment leaves the number
    /// unassigned and returns no updated number.</summary>
    public async Task<(samplehostCallControlAppSummary App, samplehostNumber? UpdatedNumber)> ProvisionVoiceConnectionAsync(
        string apiKey,
        samplehostNumber? number,
        string webhookUrl = "https://voice-events.invalid/ixdazo",
        CancellationToken ct = default)
    {
        // The country comes from PhoneSetupCheck.CountryOf for the number, or is US when there is
        // no number or no country.
        var country = PhoneSetupCheck.CountryOf(number?.PhoneNumber) ?? "US";
        // Order matters: the connection needs a profile id, and the number can only be assigned
        // once the connection's id exists. A failure in either of the first two steps propagates,
        // and nothing is assigned.
        var profileId = await EnsureVoiceProfileAsync(apiKey, country, ct);
        var app = await CreateCallControlAppAsync(apiKey, profileId, "IxdaZo Voice", webhookUrl, ct);

        samplehostNumber? updated = null;
        // Assignment is skipped for a null number, a blank number id, or a number already on the
        // new connection, compared as exact, case-sensitive ids.
        if (number is not null && !string.IsNullOrWhiteSpace(number.Id)
            && !string.Equals(number.ConnectionId, app.Id, StringComparison.Ordinal))
        {
            try { updated = await AssignNumberConnectionAsync(apiKey, number.Id, app.Id, ct); }
            catch (samplehostException) { /* assignable-but-unassigned honest state; caller re-reads */ }
        }
        return (app, updated);
    }

    /// <summary>Repair a number's Voice Connection, preferring ADOPTION over creation: first the connection the
    /// number already points at (updated in place, keeping a valid webhook), then any ready connection on the
    /// account, and only then a freshly provisioned one.</summary>
    public async Task<(string? ConnectionId, string? ConnectionName, samplehostNumber? UpdatedNumber)> RepairVoiceConnectionAsync(
        string apiKey,
        string? connectionId,
        samplehostNumber? number,
        string webhookUrl = "https://voice-events.invalid/ixdazo",
        CancellationToken ct = default)
    {
        var country = PhoneSetupCheck.CountryOf(number?.PhoneNumber) ?? "US";

        // ADOPT FIRST: if the number already points at a connection, repair that one instead of creating a
        // new connection.
        samplehostCallControlApp? existing = null;
        // Adoption is keyed on the connectionId argument, not on number.ConnectionId. A failed
        // read counts as no connection, and control falls through to the next tier.
        if (!string.IsNullOrWhiteSpace(connectionId))
        {
            try { existing = await CallControlAppAsync(apiKey, connectionId!, ct); }
            catch (samplehostException) { existing = null; }
        }

        if (existing is not null)
        {
            // The existing connection's OWN profile is reusable only when it is enabled AND its whitelist covers the
            // caller's country OR is unrestricted (an empty destination list counts as whitelisting any country).
            var existingProfileId = existing.OutboundVoiceProfileId ?? "";
            string profileId;
            samplehostVoiceProfile? existingProfile = null;
            // A blank profile id or a failed profile read leaves existingProfile null, which
            // routes to EnsureVoiceProfileAsync.
            if (!string.IsNullOrWhiteSpace(existingProfileId))
            {
                try { existingProfile = await VoiceProfileAsync(apiKey, existingProfileId, ct); }
                catch (samplehostException) { existingProfile = null; }
            }

            // Example: if the connection's profile is enabled with ["US", "CA"] and the country is
            // ca, the profile is reused, since case is ignored. If the same profile is disabled,
            // EnsureVoiceProfileAsync picks or creates another.
            if (existingProfile is not null && existingProfile.Enabled
                && (existingProfile.WhitelistedDestinations.Count == 0
                    || existingProfile.WhitelistedDestinations.Contains(country, StringComparer.OrdinalIgnoreCase)))
                profileId = existingProfileId;
            else
            {
                // The connection's own profile is missing/disabled/mismatched — only then find a reusable
                // enabled profile, or create one.
                profileId = await EnsureVoiceProfileAsync(apiKey, country, ct);
            }

            // A valid non-placeholder webhook passed in wins; otherwise a valid existing one stays unchanged.
            string webhook;
            // The placeholder is compared literally because it passes HasValidWebhookUrl itself
            // (https with a dotted host). Trace: placeholder passed with a valid stored URL keeps
            // the stored URL. A real URL passed replaces the stored one. If neither is valid, the
            // passed value is written.
            if (!string.Equals(webhookUrl, "https://voice-events.invalid/ixdazo", StringComparison.Ordinal)
                && HasValidWebhookUrl(webhookUrl))
                webhook = webhookUrl;
            else if (HasValidWebhookUrl(existing.WebhookEventUrl))
                webhook = existing.WebhookEventUrl!;
            else
                webhook = webhookUrl;

            // A blank stored name is replaced with the default, and the same name is returned to
            // the caller.
            var repairedName = string.IsNullOrWhiteSpace(existing.Name) ? "IxdaZo Voice" : existing.Name;
            // The connection is reactivated and rewritten whatever its current active state. An
            // error from this PATCH propagates, and the number assignment never runs.
            await UpdateCallControlAppAsync(
                apiKey, existing.Id, repairedName, webhook, profileId, ct);

            samplehostNumber? adoptUpdated = null;
            if (number is not null && !string.IsNullOrWhiteSpace(number.Id)
                && !string.Equals(number.ConnectionId, existing.Id, StringComparison.Ordinal))
            {
                try { adoptUpdated = await AssignNumberConnectionAsync(apiKey, number.Id, existing.Id, ct); }
                catch (samplehostException) { /* honest state; caller re-reads */ }
            }
            // Returns the adopted connection's own id, not the one from the PATCH response, which
            // is discarded.
            return (existing.Id, repairedName, adoptUpdated);
        }

        // No existing connection on the number. The account may still HOLD a ready Call Control app the number
        // was never assigned to: adopt that too rather than create another twin.
        IReadOnlyList<samplehostCallControlAppSummary> apps;
        // A failed list read counts as an empty list, which leads straight to provisioning.
        try { apps = await CallControlAppsAsync(apiKey, ct); }
        catch (samplehostException) { apps = Array.Empty<samplehostCallControlAppSummary>(); }
        // The first listed app for which PhoneConnectionResolver.NeedsFix is false is adopted. The
        // list already leaves out apps reported as inactive.
        var ready = apps.FirstOrDefault(a => !PhoneConnectionResolver.NeedsFix(a));
        if (ready is not null)
        {
            samplehostNumber? updated = null;
            if (number is not null && !string.IsNullOrWhiteSpace(number.Id)
                && !string.Equals(number.ConnectionId, ready.Id, StringComparison.Ordinal))
            {
                try { updated = await AssignNumberConnectionAsync(apiKey, number.Id, ready.Id, ct); }
                catch (samplehostException) { /* honest state; caller re-reads */ }
            }
            // A blank application name is reported as the connection id.
            return (ready.Id, string.IsNullOrWhiteSpace(ready.ApplicationName) ? ready.Id : ready.ApplicationName, updated);
        }

        // No ready connection exists: create one Voice Connection + profile, then one number assignment.
        var created = await ProvisionVoiceConnectionAsync(apiKey, number, webhookUrl, ct);
        // Last tier: a new connection, plus a new profile if one is needed, with the same
        // assignment rules as ProvisionVoiceConnectionAsync.
        return (created.App.Id, string.IsNullOrWhiteSpace(created.App.ApplicationName) ? created.App.Id : created.App.ApplicationName, created.UpdatedNumber);
    }

    // ── Errors ───────────────────────────────────────────────────────────────────────────

    /// <summary>
    /// Maps an HTTP status to a typed exception. The body is only ever used to extract the service's own JSON
    /// error detail (so a human sees the provider's message) — redacted and capped, never surfaced raw.
    /// </summary>
    public static samplehostException BuildFailure(HttpStatusCode statusCode, string rawBody, string apiKey)
    {
        // The body is parsed before the status is mapped, because an errors[] entry with code
        // 90018 wins over any status and yields CallEnded. The code may arrive as a string or as a
        // number. A blank body leaves only the status-based message.
        var parsed = string.IsNullOrWhiteSpace(rawBody) ? null : J.Parse(rawBody);

        // 90018: there is no conference to mutate — the leg is gone (call already ended).
        if (J.Arr(parsed, "errors") is { } errs && errs.Any(e => string.Equals(J.Text(e, "code")
                ?? J.Int(e, "code")?.ToString(), "90018", StringComparison.Ordinal)))
            return new samplehostException(samplehostErrorKind.CallEnded, "This call has already ended.", (int)statusCode);

        // Prefer the service's own `detail` / `errors[].detail`, falling back to `errors[].title` and `message`,
        // instead of a blind "samplehost answered 400.".
        var detail = ExtractErrorDetail(parsed, apiKey);

        // Example: 401 maps to Unauthorized, 429 to RateLimited, 503 to ServerError and 418 to
        // HttpError. A 3xx never reaches this mapping because SendJsonAsync throws on it first.
        var kind = statusCode switch
        {
            HttpStatusCode.Unauthorized => samplehostErrorKind.Unauthorized,
            HttpStatusCode.Forbidden => samplehostErrorKind.Forbidden,
            HttpStatusCode.NotFound => samplehostErrorKind.NotFound,
            HttpStatusCode.PaymentRequired => samplehostErrorKind.PaymentRequired,
            (HttpStatusCode)429 => samplehostErrorKind.RateLimited,
            var s when (int)s >= 500 => samplehostErrorKind.ServerError,
            _ => samplehostErrorKind.HttpError,
        };

        // Without a usable detail, the message is just the status code, e.g. "… answered 400.". In
        // either case the message passes through PhoneMessages.Redact together with the key.
        var message = detail ?? $"samplehost answered {(int)statusCode}.";
        return new samplehostException(kind, PhoneMessages.Redact(message, apiKey), (int)statusCode);
    }

    // ── Plumbing ─────────────────────────────────────────────────────────────────────────

    /// <summary>The shared request pipeline: bearer auth, JSON accept, optional body and extra headers; a redirect
    /// or a failure status becomes a typed exception.</summary>
    private async Task<JsonNode?> SendJsonAsync(
        string apiKey,
        HttpMethod method,
        string relativePath,
        JsonObject? body,
        IReadOnlyDictionary<string, string>? extraHeaders,
        CancellationToken ct)
    {
        // Checked before any request is built, so a missing key fails at once with NoKey and
        // nothing is sent.
        if (string.IsNullOrWhiteSpace(apiKey))
            throw new samplehostException(samplehostErrorKind.NoKey, "samplehost API key is missing.");

        // Relative paths carry their own query strings and resolve against the slash-terminated
        // base set in the constructor.
        var url = new Uri(_baseUri, relativePath);
        using var req = new HttpRequestMessage(method, url);
        // The key comes with each call rather than being stored, so one instance can serve calls
        // made with different keys.
        req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", apiKey.Trim());
        req.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
        // Extra headers bypass header validation, so a value such as an idempotency key is sent
        // exactly as given.
        if (extraHeaders is not null)
            foreach (var (k, v) in extraHeaders)
                req.Headers.TryAddWithoutValidation(k, v);
        // Only requests with a body get JSON content. Reads send no content at all, while the call
        // actions send an empty object.
        if (body is not null)
            req.Content = new StringContent(body.ToJsonString(), Encoding.UTF8, "application/json");

        HttpResponseMessage resp;
        try
        {
            // Only HttpRequestException is wrapped as a Network error. Cancellation and the
            // HttpClient timeout surface as TaskCanceledException.
            resp = await _http.SendAsync(req, ct);
        }
        catch (HttpRequestException ex)
        {
            throw new samplehostException(samplehostErrorKind.Network, PhoneMessages.Redact(ex.Message, apiKey), null, ex);
        }

        using (resp)
        {
            // The body is read before the status checks, so BuildFailure can extract the
            // provider's error detail from it.
            var raw = await resp.Content.ReadAsStringAsync(ct);
            var code = (int)resp.StatusCode;
            // Checked before IsSuccessStatusCode, which covers only 2xx statuses, so any 3xx
            // becomes RejectedHost rather than a generic HTTP error.
            if (code is >= 300 and < 400)
                throw new samplehostException(samplehostErrorKind.RejectedHost,
                    "samplehost returned an unexpected redirect.", (int)resp.StatusCode);
            if (!resp.IsSuccessStatusCode)
                throw BuildFailure(resp.StatusCode, raw, apiKey);
            // A 2xx with an empty body, such as a bare 204, returns null. Callers then fall back
            // to their defaults or to null, as they would for a response with no fields.
            return string.IsNullOrWhiteSpace(raw) ? null : J.Parse(raw);
        }
    }

    /// <summary>
    /// Best human-readable detail from a parsed error body.
    /// Order: `errors[].detail` (or `.title`), top-level `detail` string, FastAPI `detail[].msg`, top-level
    /// `message` — the first level that yields anything, joined, redacted and capped at 300 characters.
    /// </summary>
    private static string? ExtractErrorDetail(JsonNode? parsed, string apiKey)
    {
        if (parsed is null) return null;

        var parts = new List<string>();

        // Example: errors [{detail: "A"}, {title: "B"}, {}] gives the parts "A" and "B" and the
        // message "A B". Each later source is only consulted while parts is still empty.
        foreach (var err in J.Arr(parsed, "errors") ?? new JsonArray())
        {
            var detail = J.Text(err, "detail") ?? J.Text(err, "title");
            if (!string.IsNullOrWhiteSpace(detail)) parts.Add(detail.Trim());
        }

        // Top-level detail as a plain string, only when errors[] gave nothing.
        if (parts.Count == 0)
        {
            var topDetail = J.Text(parsed, "detail");
            if (!string.IsNullOrEmpty(topDetail)) parts.Add(topDetail.Trim());
        }

        // FastAPI validation errors: detail is an ARRAY of {loc, msg, type}; map each entry's msg.
        if (parts.Count == 0)
            foreach (var err in J.Arr(parsed, "detail") ?? new JsonArray())
            {
                var msg = J.Text(err, "msg");
                if (!string.IsNullOrWhiteSpace(msg)) parts.Add(msg.Trim());
            }

        if (parts.Count == 0)
        {
            var message = J.Text(parsed, "message");
            if (!string.IsNullOrEmpty(message)) parts.Add(message.Trim());
        }

        if (parts.Count == 0) return null;

        // The joined text is redacted first and then cut to its first 300 characters; shorter text
        // is returned whole.
        var joined = PhoneMessages.Redact(string.Join(" ", parts), apiKey);
        return joined.Length > 300 ? joined[..300] : joined;
    }

    /// <summary>
    /// Shared by both number lists. Rows without a phone_number are dropped, and the remaining
    /// fields may be null.
    /// </summary>
    private static IReadOnlyList<samplehostNumber> ParseNumbers(JsonArray? arr)
    {
        var list = new List<samplehostNumber>();
        foreach (var item in arr ?? new JsonArray())
        {
            var phone = J.Text(item, "phone_number");
            if (phone is null) continue;
            list.Add(new samplehostNumber(phone, J.Text(item, "connection_id"), J.Text(item, "connection_name"),
                J.Text(item, "status"), J.Text(item, "id")));
        }
        return list;
    }
}
