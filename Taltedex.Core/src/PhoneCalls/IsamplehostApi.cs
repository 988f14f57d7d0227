namespace Taltedex.Core.PhoneCalls;

using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

/// <summary>
/// Speaks samplehost's API for the phone-call surface. Only the API key arrives as an argument
/// alongside the ids each call is keyed on.
/// </summary>
public interface IsamplehostApi
{
    /// The account's phone numbers.
    Task<IReadOnlyList<samplehostNumber>> PhoneNumbersAsync(string apiKey, CancellationToken ct = default);

    /// Every phone number on the account, without a per-page cap.
    Task<IReadOnlyList<samplehostNumber>> AllPhoneNumbersAsync(string apiKey, CancellationToken ct = default);

    /// Every assistant on the account.
    Task<IReadOnlyList<samplehostAssistant>> AssistantsAsync(string apiKey, CancellationToken ct = default);

    /// Creates an assistant for the account.
    Task<samplehostAssistant> CreateAssistantAsync(
        string apiKey, string name, string ownerName, string voice = null,
        CancellationToken ct = default);

    /// One assistant's detail: which phone numbers route to it and its recording setting.
    Task<samplehostAssistantDetail> AssistantAsync(string apiKey, string assistantId, CancellationToken ct = default);

    /// Enables or disables an assistant's telephony routing.
    Task UpdateTelephonyAsync(string apiKey, string assistantId, bool enabled, CancellationToken ct = default);

    /// Sets whether an assistant records its calls.
    Task MatchRecordingAsync(string apiKey, string assistantId, bool recordCalls, CancellationToken ct = default);

    /// Originates an outbound call.
    Task<samplehostDialed> DialAsync(string apiKey, PhoneDialRequest request, CancellationToken ct = default);

    /// The conversation id belonging to a call.
    Task<string> ConversationIdAsync(string apiKey, string callControlId, CancellationToken ct = default);

    /// A conversation's messages.
    Task<IReadOnlyList<samplehostMessage>> MessagesAsync(
        string apiKey, string conversationId, CancellationToken ct = default);

    /// The post-call summary of a conversation.
    Task<samplehostConversationInsight> ConversationSummaryAsync(
        string apiKey, string conversationId, CancellationToken ct = default);

    /// Delivers a human answer back to an assistant awaiting one.
    Task DeliverAnswerAsync(
        string apiKey, string conversationId, string toolCallId, string answer, CancellationToken ct = default);

    /// Sends a message from the owner into a conversation.
    Task SendOwnerMessageAsync(string apiKey, string conversationId, string text, CancellationToken ct = default);

    /// The live call screen's mute/unmute, keyed off the live call leg's own id.
    Task SetMuteAsync(string apiKey, string callControlId, bool muted, CancellationToken ct = default);

    /// The live call screen's Hold button.
    Task SetHoldAsync(string apiKey, string callControlId, bool onHold, CancellationToken ct = default);

    /// "End Call".
    Task HangupAsync(string apiKey, string callControlId, CancellationToken ct = default);

    /// Live state of a call and whether it has ended.
    Task<samplehostCallStatus> CallStatusAsync(string apiKey, string callControlId, CancellationToken ct = default);

    /// The events of a call leg.
    Task<IReadOnlyList<PhoneCallEvent>> CallEventsAsync(
        string apiKey, string callLegId, CancellationToken ct = default);

    /// The account balance.
    Task<samplehostBalance> BalanceAsync(string apiKey, CancellationToken ct = default);

    /// One call control application's detail.
    Task<samplehostCallControlApp> CallControlAppAsync(string apiKey, string connectionId, CancellationToken ct = default);

    /// The call control applications on the account; none unless an implementation supplies them.
    Task<IReadOnlyList<samplehostCallControlAppSummary>> CallControlAppsAsync(string apiKey, CancellationToken ct = default)
        => Task.FromResult<IReadOnlyList<samplehostCallControlAppSummary>>(Array.Empty<samplehostCallControlAppSummary>());

    /// The outbound voice profiles on the account; none unless an implementation supplies them.
    Task<IReadOnlyList<samplehostVoiceProfile>> VoiceProfilesAsync(string apiKey, CancellationToken ct = default)
        => Task.FromResult<IReadOnlyList<samplehostVoiceProfile>>(Array.Empty<samplehostVoiceProfile>());

    /// Creates an outbound voice profile.
    Task<samplehostVoiceProfile> CreateVoiceProfileAsync(
        string apiKey, string name = "IxdaZo Outbound", string country = "US",
        CancellationToken ct = default)
        => throw new NotSupportedException("CreateVoiceProfileAsync is not implemented by this IsamplehostApi.");

    /// One outbound voice profile's detail.
    Task<samplehostVoiceProfile> VoiceProfileAsync(string apiKey, string profileId, CancellationToken ct = default);

    /// Lists the voice profiles and creates one when there is none.
    Task<string> EnsureVoiceProfileAsync(
        string apiKey, string country = "US", CancellationToken ct = default)
        => throw new NotSupportedException("EnsureVoiceProfileAsync is not implemented by this IsamplehostApi.");

    /// Creates a call control application for a given outbound voice profile.
    Task<samplehostCallControlAppSummary> CreateCallControlAppAsync(
        string apiKey, string outboundProfileId, string name = "IxdaZo Voice",
        string webhookUrl = "https://voice-events.invalid/ixdazo",
        CancellationToken ct = default)
        => throw new NotSupportedException("CreateCallControlAppAsync is not implemented by this IsamplehostApi.");

    /// Replaces a call control application's settings.
    Task<samplehostCallControlApp> UpdateCallControlAppAsync(
        string apiKey, string id, string name, string webhookUrl, string outboundProfileId,
        CancellationToken ct = default)
        => throw new NotSupportedException("UpdateCallControlAppAsync is not implemented by this IsamplehostApi.");

    /// Reassigns a phone number to a connection.
    Task<samplehostNumber> AssignNumberConnectionAsync(
        string apiKey, string numberId, string connectionId, CancellationToken ct = default)
        => throw new NotSupportedException("AssignNumberConnectionAsync is not implemented by this IsamplehostApi.");

    /// Creates a voice connection and assigns the number to it.
    Task<(samplehostCallControlAppSummary App, samplehostNumber? UpdatedNumber)> ProvisionVoiceConnectionAsync(
        string apiKey, samplehostNumber? number,
        string webhookUrl = "https://voice-events.invalid/ixdazo",
        CancellationToken ct = default)
        => throw new NotSupportedException("ProvisionVoiceConnectionAsync is not implemented by this IsamplehostApi.");

    /// Repairs the number's voice connection, giving the connection's id and name and the number as updated.
    Task<(string? ConnectionId, string? ConnectionName, samplehostNumber? UpdatedNumber)> RepairVoiceConnectionAsync(
        string apiKey, string? connectionId, samplehostNumber? number,
        string webhookUrl = "https://voice-events.invalid/ixdazo",
        CancellationToken ct = default)
        => throw new NotSupportedException("RepairVoiceConnectionAsync is not implemented by this IsamplehostApi.");

    /// Prepares an assistant for a call by setting its recording.
    Task PrepareAssistantForCallAsync(
        string apiKey, string assistantId, bool recording, CancellationToken ct = default)
        => MatchRecordingAsync(apiKey, assistantId, recording, ct);

    /// Sets an assistant's recording, as PrepareAssistantForCallAsync does.
    Task OptimizeAssistantAsync(string apiKey, string assistantId, bool recording, CancellationToken ct = default)
        => MatchRecordingAsync(apiKey, assistantId, recording, ct);
}
