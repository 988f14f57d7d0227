/*
 * Defines the fixed production endpoint and a check that accepts only that secure host or, when
 * the caller opts in, local loopback addresses over http or https. An exception type carries an
 * error kind and an optional HTTP status. Records hold phone numbers, assistants, assistant
 * settings and tool calls, and the settings record derives a list of readable call-quality
 * warnings from its optional values each time it is read.
 */
using System;
using System.Collections.Generic;
using System.Net;

namespace Taltedex.Core.PhoneCalls;

/// <summary>
/// Stable account-wide samplehost hostname.
/// </summary>
public static class samplehostEndpoint
{
    public static readonly Uri Production = new("https://api.samplehost.com/v2");

    /// <summary>Validates https samplehost endpoints or explicit loopback tests.</summary>
    public static bool IsAllowed(Uri uri, bool allowLoopback = false)
    {
        // Relative URIs are rejected first because reading Scheme, Host or IsLoopback on them
        // throws.
        if (!uri.IsAbsoluteUri)
        {
            return false;
        }

        // Only scheme and host are compared, ignoring case, so any path or port on the production
        // host over https passes, while plain http to it does not.
        if (string.Equals(uri.Scheme, Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase)
            && string.Equals(uri.Host, "api.samplehost.com", StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        return allowLoopback
            && uri.IsLoopback
            && (string.Equals(uri.Scheme, Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase)
                || string.Equals(uri.Scheme, Uri.UriSchemeHttp, StringComparison.OrdinalIgnoreCase));
    }
}

public sealed class samplehostException(
    samplehostErrorKind kind,
    string message,
    int? statusCode = null,
    Exception? inner = null)
    : Exception(message, inner)
{
    public samplehostErrorKind Kind { get; } = kind;
    public int? StatusCode { get; } = statusCode;
    /// <summary>
    /// Either signal is enough: a NotFound kind without any status, or a 404 status whatever the
    /// kind.
    /// </summary>
    public bool IsNotFound => Kind == samplehostErrorKind.NotFound || StatusCode == (int)HttpStatusCode.NotFound;
}

public sealed record samplehostNumber(
    string PhoneNumber,
    string? ConnectionId = null,
    string? ConnectionName = null,
    string? Status = null,
    string? Id = null);

public sealed record samplehostAssistant(string Id, string Name, string? Model = null, string? Voice = null);

public sealed record samplehostAssistantDetail(
    string Id,
    string Name,
    string Model,
    bool TelephonyEnabled,
    bool RecordingEnabled,
    string? Voice = null,
    string? TranscriptionModel = null,
    bool? InterruptionEnabled = null,
    int? UserIdleTimeoutSecs = null,
    int? UserIdleReplySecs = null,
    int? GreetingDelayMs = null,
    string? NoiseSuppression = null,
    string? Greeting = null,
    IReadOnlyList<string>? EnabledFeatures = null,
    string? TelephonySettingsJson = null)
{
    /// <summary>Call-quality knobs left outside Taltedex' preset.</summary>
    public IReadOnlyList<string> CallQualityIssues
    {
        get
        {
            // Built fresh on every read, and an empty list means no warnings. Unset values never
            // add a warning, because each check skips null or blank settings.
            List<string> issues = [];
            if (!string.IsNullOrWhiteSpace(TranscriptionModel)
                && !string.Equals(TranscriptionModel, "deepgram/flux", StringComparison.Ordinal))
            {
                issues.Add($"speech recognition uses {TranscriptionModel} instead of deepgram/flux");
            }
            if (InterruptionEnabled == false)
            {
                issues.Add("interruptions are turned off");
            }
            // A null value fails the pattern, so it is not flagged; 30 yields "silence timeout is
            // only 30s", while 60 adds nothing.
            if (UserIdleTimeoutSecs is < 60)
            {
                issues.Add($"silence timeout is only {UserIdleTimeoutSecs}s");
            }
            // These limits are exclusive: 6 seconds and 1000 ms pass, while 7 seconds and 1001 ms
            // are flagged.
            if (UserIdleReplySecs is > 6)
            {
                issues.Add($"silent-pickup wait is {UserIdleReplySecs}s");
            }
            if (GreetingDelayMs is > 1000)
            {
                issues.Add($"greeting delay is {GreetingDelayMs}ms");
            }
            if (!string.IsNullOrWhiteSpace(NoiseSuppression)
                && !string.Equals(NoiseSuppression, "aicoustics", StringComparison.Ordinal))
            {
                issues.Add($"noise suppression uses {NoiseSuppression} instead of aicoustics");
            }
            return issues;
        }
    }
}

public sealed record samplehostToolCall(string Id, string Name, string ArgumentsJson);
