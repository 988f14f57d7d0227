/*
 * Immutable call-control app summary in which every field except Id defaults to null, including
 * the nullable Active.
 */
namespace Taltedex.Core.PhoneCalls;

public sealed record samplehostCallControlAppSummary(
    string Id,
    string? ApplicationName = null,
    bool? Active = null,
    string? WebhookEventUrl = null,
    string? OutboundVoiceProfileId = null);
