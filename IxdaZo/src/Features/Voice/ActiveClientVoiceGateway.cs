/*
 * Adapts the voice gateway contract to whichever client AppState holds when each call is made.
 * Every method builds a fresh VoiceGateway around that client and forwards its arguments
 * unchanged, so nothing is kept between calls. Every method fails the same way when no one is
 * signed in.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Taltedex.Core;
using Taltedex.Core.Voice;
using IxdaZo.Services;

namespace IxdaZo.Features.Voice
{
/// Resolves the *current* signed-in TaltedexClient per call, so a sign-out/sign-in
/// swap repoints voice without rebuilding the singleton controller.
internal sealed class ActiveClientVoiceGateway : IVoiceGateway
{
    /// <summary>
    /// Builds a new wrapper on every call instead of keeping one. When AppState.Client is null it
    /// throws InvalidOperationException synchronously, before any Task is returned, so callers see
    /// the error at the call site.
    /// </summary>
    private static VoiceGateway Require() => new(
        AppState.Client ?? throw new InvalidOperationException("Not signed in to a Taltedex gateway."));

    public Task<TalkConfig> ConfigAsync(string? profile, CancellationToken ct = default)
        => Require().ConfigAsync(profile, ct);

    public Task<string> TranscribeAsync(byte[] audio, string mime, string? profile, CancellationToken ct = default)
        => Require().TranscribeAsync(audio, mime, profile, ct);

    public Task<SpeechClip> SpeakAsync(string text, string voice, string? profile, CancellationToken ct = default)
        => Require().SpeakAsync(text, voice, profile, ct);

    public Task<LiveVoiceStatus> LiveStatusAsync(string? profile, CancellationToken ct = default)
        => Require().LiveStatusAsync(profile, ct);

    public Task<VoiceLease> LiveSessionAsync(string? profile, string? voice, CancellationToken ct = default)
        => Require().LiveSessionAsync(profile, voice, ct);

    public Task<GrokLiveStatus> GrokStatusAsync(string? profile, CancellationToken ct = default)
        => Require().GrokStatusAsync(profile, ct);

    public Task<GrokLiveSession> GrokSessionAsync(string? profile, string? voice, CancellationToken ct = default)
        => Require().GrokSessionAsync(profile, voice, ct);
}
}
