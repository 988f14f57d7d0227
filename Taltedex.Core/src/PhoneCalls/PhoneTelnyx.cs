/*
 * The client surface for the telephony service used to place calls, plus the kinds its errors map
 * to. Every method takes the API key first, so the key travels with each call instead of being
 * fixed on the interface, and most end with an optional cancellation token. Numbers, assistants,
 * dialing, call control, conversation messages and account checks all go through this one
 * interface.
 */
using System.Buffers;
using System.Collections.Generic;
using System.Net.Http;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;

namespace Taltedex.Core.PhoneCalls;

/// <summary>
/// NoKey is zero, so an unset error kind reads as a missing key rather than a generic HTTP error.
/// </summary>
public enum TelnyxErrorKind
{
    NoKey,
    RejectedHost,
    Unauthorized,
    Forbidden,
    NotFound,
    PaymentRequired,
    RateLimited,
    ServerError,
    Network,
    InvalidResponse,
    HttpError
}

public interface ITelnyxApi
{
    Task<IReadOnlyList<TelnyxNumber>> PhoneNumbersAsync(string apiKey, CancellationToken ct = default);
    Task<IReadOnlyList<TelnyxNumber>> AllPhoneNumbersAsync(string apiKey, CancellationToken ct = default);
    Task<IReadOnlyList<TelnyxAssistant>> AssistantsAsync(string apiKey, CancellationToken ct = default);
    /// <summary>
    /// The voice defaults to null, so an assistant can be created without choosing one.
    /// </summary>
    Task<TelnyxAssistant> CreateAssistantAsync(string apiKey, string name, string ownerName, string voice = null, CancellationToken ct = default);
    Task<TelnyxAssistantDetail> AssistantAsync(string apiKey, string assistantId, CancellationToken ct = default);
    Task UpdateTelephonyAsync(string apiKey, string assistantId, bool enabled, CancellationToken ct = default);
    Task MatchRecordingAsync(string apiKey, string assistantId, bool recordCalls, CancellationToken ct = default);
    /// <summary>
    /// Dialing returns a result object; mute, hold, hang-up and status then take a call control id.
    /// </summary>
    Task<TelnyxDialed> DialAsync(string apiKey, PhoneDialRequest request, CancellationToken ct = default);
    /// <summary>
    /// Maps a call control id to a conversation id, which the message, summary, answer and
    /// owner-message methods below require.
    /// </summary>
    Task<string> ConversationIdAsync(string apiKey, string callControlId, CancellationToken ct = default);
    Task<IReadOnlyList<TelnyxMessage>> MessagesAsync(string apiKey, string conversationId, CancellationToken ct = default);
    Task<TelnyxConversationInsight> ConversationSummaryAsync(string apiKey, string conversationId, CancellationToken ct = default);
    Task DeliverAnswerAsync(string apiKey, string conversationId, string toolCallId, string answer, CancellationToken ct = default);
    Task SendOwnerMessageAsync(string apiKey, string conversationId, string text, CancellationToken ct = default);
    Task SetMuteAsync(string apiKey, string callControlId, bool muted, CancellationToken ct = default);
    Task SetHoldAsync(string apiKey, string callControlId, bool onHold, CancellationToken ct = default);
    Task HangupAsync(string apiKey, string callControlId, CancellationToken ct = default);
    Task<TelnyxCallStatus> CallStatusAsync(string apiKey, string callControlId, CancellationToken ct = default);
    /// <summary>
    /// Keyed by a call leg id, a different key from the call control id used above.
    /// </summary>
    Task<IReadOnlyList<PhoneCallEvent>> CallEventsAsync(string apiKey, string callLegId, CancellationToken ct = default);
    Task<TelnyxBalance> BalanceAsync(string apiKey, CancellationToken ct = default);
    Task<TelnyxCallControlApp> CallControlAppAsync(string apiKey, string connectionId, CancellationToken ct = default);
    Task<TelnyxVoiceProfile> VoiceProfileAsync(string apiKey, string profileId, CancellationToken ct = default);
}
