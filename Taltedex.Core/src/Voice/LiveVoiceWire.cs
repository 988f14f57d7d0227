using System.Text.Json.Nodes;

namespace Taltedex.Core.Voice;

/// <summary>
/// Provider-agnostic helpers for Taltedex live voice transports.  Realtime providers
/// expose PCM16 24 kHz input/output over WebSockets, so the same frames and event
/// parsing serve each of them.
/// </summary>
public static class LiveVoiceWire
{
    /// <summary>24 kHz signed 16-bit little-endian mono PCM, both directions.</summary>
    public const int PcmSampleRate = 24_000;

    /// <summary>Bytes in 100 ms of PCM at 24 kHz — the default append chunk.</summary>
    public const int DefaultChunkBytes = 4_800;

    /// <summary>Function-call name the live model sees when Taltedex delegates real work.</summary>
    public const string AskAgentToolName = "ask_agent";

    /// <summary>Function-call name for ending the live session from the model's side.</summary>
    public const string EndVoiceToolName = "end_voice_conversation";

    /// <summary>
    /// A <c>session.update</c> frame: commits the bot's voice and instructions and wires PCM16 both
    /// directions, Whisper input transcription, server-side VAD (barge-in via
    /// <c>speech_started</c>), and the delegation tools.  Pass <c>offerTools: false</c> to leave
    /// the tools out of the frame.
    /// </summary>
    public static string SessionUpdate(string voice, string instructions, bool offerTools = true)
    {
        // A blank or whitespace voice falls back to "alloy".
        JsonObject session = new()
        {
            ["modalities"] = new JsonArray("text", "audio"),
            ["voice"] = string.IsNullOrWhiteSpace(voice) ? "alloy" : voice,
            ["instructions"] = instructions,
            ["input_audio_format"] = "pcm16",
            ["output_audio_format"] = "pcm16",
            ["input_audio_transcription"] = new JsonObject { ["model"] = "whisper-1" },
            ["turn_detection"] = new JsonObject
            {
                ["type"] = "server_vad",
                ["threshold"] = 0.5,
                ["prefix_padding_ms"] = 300,
                ["silence_duration_ms"] = 700,
            },
        };
        // With offerTools false, both tools and tool_choice are left out of the session.
        if (offerTools)
        {
            session["tools"] = new JsonArray(
                new JsonObject
                {
                    ["type"] = "function",
                    ["name"] = AskAgentToolName,
                    ["description"] = "Delegate a task, tool call, code question, or file lookup to the full Taltedex agent.",
                    ["parameters"] = new JsonObject
                    {
                        ["type"] = "object",
                        ["properties"] = new JsonObject
                        {
                            ["request"] = new JsonObject
                            {
                                ["type"] = "string",
                                ["description"] = "What to ask the agent to do.",
                            },
                        },
                        ["required"] = new JsonArray("request"),
                    },
                },
                new JsonObject
                {
                    ["type"] = "function",
                    ["name"] = EndVoiceToolName,
                    ["description"] = "End the active voice conversation when the user asks to stop or hang up.",
                    ["parameters"] = new JsonObject
                    {
                        ["type"] = "object",
                        ["properties"] = new JsonObject { },
                    },
                });
            // "auto" lets the model decide when to call a tool instead of forcing a call.
            session["tool_choice"] = "auto";
        }

        return new JsonObject
        {
            ["type"] = "session.update",
            ["session"] = session,
        }.ToJsonString();
    }

    /// <summary>A base64 PCM16 append frame (<paramref name="pcm24kBytes"/> = 24 kHz s16le mono, an even byte count).</summary>
    public static string AudioAppend(ReadOnlySpan<byte> pcm24kBytes) => new JsonObject
    {
        ["type"] = "input_audio_buffer.append",
        ["audio"] = Convert.ToBase64String(pcm24kBytes),
    }.ToJsonString();

    /// <summary>Commits the appended audio as one user turn.</summary>
    public static string AudioCommit() => new JsonObject { ["type"] = "input_audio_buffer.commit" }.ToJsonString();

    /// <summary>
    /// Discards appended audio that has not been committed yet.
    /// </summary>
    public static string AudioClear() => new JsonObject { ["type"] = "input_audio_buffer.clear" }.ToJsonString();

    /// <summary>
    /// Stops the response currently in progress, for example when the user barges in.
    /// </summary>
    public static string ResponseCancel() => new JsonObject { ["type"] = "response.cancel" }.ToJsonString();

    /// <summary>
    /// Asks the model to respond, for example after a function call output has been posted.
    /// </summary>
    public static string ResponseCreate() => new JsonObject { ["type"] = "response.create" }.ToJsonString();

    /// <summary>Answers a model function call by posting its result.</summary>
    public static string FunctionCallOutput(string callId, string output) => new JsonObject
    {
        ["type"] = "conversation.item.create",
        ["item"] = new JsonObject
        {
            ["type"] = "function_call_output",
            ["call_id"] = callId,
            ["output"] = output,
        },
    }.ToJsonString();

    /// <summary>
    /// Splits a PCM blob into append-sized chunks.  Empty input and non-positive sizes yield
    /// nothing; the chunk size is rounded down to an even byte count (whole 16-bit samples).
    /// </summary>
    public static IReadOnlyList<byte[]> ChunkPcm(ReadOnlySpan<byte> pcm, int chunkBytes = DefaultChunkBytes)
    {
        if (pcm.IsEmpty || chunkBytes <= 0) return [];

        // Clearing the low bit keeps every full chunk to whole 16-bit samples, and the floor of 2
        // stops a size of 1 from becoming 0 and looping forever. For example, 4,801 becomes 4,800
        // and 1 becomes 2.
        int size = Math.Max(2, chunkBytes - (chunkBytes & 1));
        // Ceiling division sizes the list exactly: (10,000 + 4,799) / 4,800 = 3.
        List<byte[]> chunks = new((pcm.Length + size - 1) / size);
        for (int offset = 0; offset < pcm.Length; offset += size)
        {
            // The last chunk holds the remainder. For example, 10,000 bytes at 4,800 gives chunks
            // of 4,800, 4,800 and 400.
            int take = Math.Min(size, pcm.Length - offset);
            // ToArray copies each slice, so chunks outlive the caller's span.
            chunks.Add(pcm.Slice(offset, take).ToArray());
        }
        return chunks;
    }

    /// <summary>
    /// Parses one server frame; <c>null</c> for unknown or malformed events.  Error text is
    /// scrubbed for secrets before it reaches callers, and error events carry a fatal flag.
    /// </summary>
    public static LiveServerEvent? ParseEvent(string json)
    {
        JsonNode? root = J.Parse(json);
        if (root is null) return null;

        // A frame with no type falls through to the default arm and yields null.
        string type = J.Str(root, "type") ?? "";
        return type switch
        {
            "session.created" or "session.updated" => new LiveServerEvent.SessionReady(),
            "input_audio_buffer.speech_started" => new LiveServerEvent.SpeechStarted(),
            "input_audio_buffer.speech_stopped" => new LiveServerEvent.SpeechStopped(),
            "conversation.item.input_audio_transcription.delta" =>
                new LiveServerEvent.UserTranscriptDelta(J.Str(root, "delta") ?? ""),
            "conversation.item.input_audio_transcription.completed" =>
                new LiveServerEvent.UserTranscriptFinal((J.Str(root, "transcript") ?? "").Trim()),
            "response.audio.delta" or "response.output_audio.delta" =>
                J.Str(root, "delta") is { Length: > 0 } b64
                && TryBase64(b64) is { } pcm
                    ? new LiveServerEvent.AssistantAudioDelta(pcm)
                    : null,
            "response.audio_transcript.delta" or "response.output_audio_transcript.delta" or "response.text.delta" =>
                new LiveServerEvent.AssistantTextDelta(J.Str(root, "delta") ?? ""),
            "response.audio_transcript.done" or "response.output_audio_transcript.done" =>
                new LiveServerEvent.AssistantDone(J.Str(root, "transcript")),
            "response.done" =>
                new LiveServerEvent.AssistantDone(null),
            "response.function_call_arguments.done" =>
                new LiveServerEvent.FunctionCall(
                    J.Str(root, "call_id") ?? "",
                    J.Str(root, "name") ?? "",
                    J.Str(root, "arguments") ?? "{}"),
            "error" => ParseError(root),
            _ => null,
        };
    }

    private static LiveServerEvent? ParseError(JsonNode root)
    {
        JsonObject? error = J.Obj(root, "error");
        // The message is taken from error.message, then the top-level message, then fixed text,
        // and is scrubbed in every case.
        string message = VoiceReport.Scrub((error is null ? null : J.Str(error, "message")) ?? J.Str(root, "message") ?? "Live voice error.");
        string kind = (error is null ? null : J.Str(error, "type")) ?? "";
        // A routine invalid request, such as a cancel sent when no response is running, leaves
        // the session open, so it is not reported as a drop.
        if (kind is "invalid_request_error") return null;
        // These two kinds are fatal: the session is not reconnected. Any other kind, or a missing
        // type, gives false, and the session reconnects.
        bool fatal = kind is "authentication_error" or "server_error";
        return new LiveServerEvent.Error(message, fatal);
    }

    private static byte[]? TryBase64(string? base64)
    {
        try
        {
            return Convert.FromBase64String(base64 ?? "");
        }
        catch (FormatException)
        {
            // Malformed base64 is reported as null so one bad frame cannot throw out of
            // ParseEvent.
            return null;
        }
    }

    /// <summary>
    /// Builds transcript context from the most recent history, oldest-first within a
    /// <paramref name="maxChars"/> budget so the live session can start warm without overloading
    /// the model.  Entries are sanitized for speech; empty entries are skipped.
    /// </summary>
    public static string BuildHistoryContext(IReadOnlyList<(string Role, string Text)> recent, int maxChars = 4_000)
    {
        // Empty history or a non-positive budget yields no context at all.
        if (recent.Count is 0 || maxChars <= 0) return "";

        List<string> lines = [];
        int total = 0;
        // Walking newest-first spends the budget on the most recent turns.
        for (int i = recent.Count - 1; i >= 0; i--)
        {
            (string role, string text) = recent[i];
            string clean = SpeechText.SanitizeForSpeech(text);
            // Entries that sanitize to nothing are skipped and cost no budget.
            if (clean.Length is 0) continue;

            string line = $"{role}: {clean}";
            // The +1 counts the newline that Join adds between lines. The newest entry is always
            // kept, even if it alone exceeds maxChars. The loop stops at the first entry that
            // would overflow, so older entries are dropped even when they are shorter.
            if (total + line.Length + 1 > maxChars && lines.Count > 0) break;

            lines.Add(line);
            total += line.Length + 1;
        }
        // Restores oldest-first order for the prompt.
        lines.Reverse();
        return string.Join("\n", lines);
    }

    /// <summary>Instructions for the live model's system prompt: how to speak and when to delegate.</summary>
    public static string DelegationPrompt(string botName, string? context = null)
    {
        System.Text.StringBuilder builder = new();
        builder.Append($"You are speaking aloud as {botName} in a live voice conversation. ");
        builder.Append("Keep replies concise, natural, and spoken — avoid markdown, code fences, or bullet lists. ");
        builder.Append("When the user asks you to run tools, read files, search, or take action on their computer, ");
        builder.Append($"call `{AskAgentToolName}` and briefly tell them you are checking. ");
        builder.Append($"If the user asks to end or stop the voice conversation, call `{EndVoiceToolName}`.");
        // Context is added only when it is non-blank, and it is trimmed first.
        if (!string.IsNullOrWhiteSpace(context))
        {
            builder.Append("\n\nRecent conversation context:\n");
            builder.Append(context.Trim());
        }
        return builder.ToString();
    }
}

/// <summary>Availability of the xAI realtime voice backend.</summary>
public sealed record GrokLiveStatus(bool Available, bool Configured, string? DefaultVoice = null, string? Reason = null)
{
    /// <summary>Status used when no status node is present.</summary>
    public static readonly GrokLiveStatus Unavailable = new(false, false);

    public static GrokLiveStatus Parse(JsonNode? node)
    {
        // A missing node reads as not available and not configured.
        if (node is null) return Unavailable;

        // "enabled" is accepted as a fallback for "available". When "configured" is absent, it
        // mirrors availability.
        bool available = J.Bool(node, "available") ?? J.Bool(node, "enabled") ?? false;
        return new GrokLiveStatus(
            available,
            J.Bool(node, "configured") ?? available,
            J.Text(node, "voice") ?? J.Text(node, "default_voice"),
            J.Text(node, "reason") ?? J.Text(node, "detail"));
    }
}

/// <summary>Mint response for a live session: a client secret plus the socket URL the client must use.</summary>
public sealed record GrokLiveSession(
    string ClientSecret,
    Uri WebSocketUrl,
    string Voice,
    string? Model = null,
    DateTimeOffset? ExpiresAt = null)
{
    /// <summary>xAI's realtime endpoint, used when a mint response omits an explicit URL.</summary>
    public static readonly Uri DefaultEndpoint = new("wss://api.x.ai/v1/realtime");

    /// <summary>
    /// Reads both mint shapes: flat <c>{"client_secret": "..."}</c> and nested
    /// <c>{"client_secret": {"value": "...", "expires_at": 123}}</c>.  Null without a secret.
    /// </summary>
    public static GrokLiveSession? Parse(JsonNode? node)
    {
        if (node is null) return null;

        // The secret is looked up in this order: a flat client_secret string, then
        // client_secret.value, then a top-level token.
        string? secret = J.Text(node, "client_secret")
                      ?? (J.Get(node, "client_secret") is { } container ? J.Text(container, "value") : null)
                      ?? J.Text(node, "token");
        if (string.IsNullOrWhiteSpace(secret)) return null;

        Uri ws = DefaultEndpoint;
        string? explicitUrl = J.Text(node, "ws_url") ?? J.Text(node, "url");
        // A relative or unparsable URL falls back to DefaultEndpoint without an error.
        if (explicitUrl is not null && Uri.TryCreate(explicitUrl, UriKind.Absolute, out Uri? parsed)) ws = parsed;

        string voice = J.Text(node, "voice") ?? "Ara";
        // A top-level expires_at takes precedence over the nested one.
        DateTimeOffset? expires = J.UnixTime(node, "expires_at")
                               ?? (J.Get(node, "client_secret") is { } c ? J.UnixTime(c, "expires_at") : null);

        return new GrokLiveSession(secret, ws, voice, J.Text(node, "model"), expires);
    }
}

/// <summary>Translates xAI's <c>grok-voice-live</c> function calls into the host's <see cref="GrokAction"/>s.</summary>
public static class GrokLiveCalls
{
    /// <summary>
    /// An end/stop tool name → <see cref="GrokAction.StopConversation"/>; <c>ask_agent</c> or a
    /// delegate alias → <see cref="GrokAction.AskAgent"/> with the request text (empty when the
    /// arguments carry none); anything else → <see cref="GrokAction.None"/>.
    /// </summary>
    public static (GrokAction Action, string Arguments) ParseCall(string name, string argumentsJson)
    {
        // Normalizing case and surrounding whitespace lets variants such as "Hang_Up " match.
        string tool = name.Trim().ToLowerInvariant();
        if (tool is "end_voice_conversation" or "stop_conversation" or "hang_up")
        {
            return (GrokAction.StopConversation, "");
        }

        if (tool is "ask_agent" or "delegate" or "run_agent")
        {
            JsonNode? args = J.Parse(argumentsJson);
            // The request text is read from request, then prompt, then query. Unparsable arguments
            // still yield AskAgent, with an empty request.
            string request = args is null ? "" : J.Text(args, "request") ?? J.Text(args, "prompt") ?? J.Text(args, "query") ?? "";
            return (GrokAction.AskAgent, request);
        }

        return (GrokAction.None, "");
    }
}

/// <summary>
/// Models xAI's "grok-voice-live" provider events.  These intentionally mirror
/// the OpenAI Realtime shape.
/// </summary>
public static class GrokLiveWire
{
    /// <summary>
    /// A blank voice is replaced with "Ara" here, so the generic "alloy" default never applies to
    /// this provider.
    /// </summary>
    public static string SessionUpdate(string voice, string instructions) => LiveVoiceWire.SessionUpdate(
        string.IsNullOrWhiteSpace(voice) ? "Ara" : voice,
        instructions,
        offerTools: true);
    public static string AudioAppend(ReadOnlySpan<byte> pcm24kBytes) => LiveVoiceWire.AudioAppend(pcm24kBytes);
    public static string AudioCommit() => LiveVoiceWire.AudioCommit();
    public static string ToolResult(string callId, string output) => LiveVoiceWire.FunctionCallOutput(callId, output);
    public static LiveServerEvent? ParseEvent(string json) => LiveVoiceWire.ParseEvent(json);
}
