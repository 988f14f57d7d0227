/*
 * Immutable call-control app settings where Active defaults to true and the other optional fields
 * to null.
 */
namespace Taltedex.Core.PhoneCalls;

public sealed record samplehostCallControlApp(
    string Id,
    string Name,
    string? OutboundVoiceProfileId = null,
    bool Active = true,
    string? WebhookEventUrl = null);
