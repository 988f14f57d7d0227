/*
 * Maps exceptions from voice work to VoiceFailure records with a title, a sentence naming the
 * attempted action, an optional scrubbed detail and a retry flag. Plain drives the classification:
 * it checks cancellation first, then gateway errors by code and status in a fixed order, then
 * audio-device HResults, and finally falls back to the exception's own scrubbed message. Detail
 * text prefers the gateway's JSON body over the exception message, and every text taken from an
 * error passes through VoiceReport.Scrub.
 */
using System.Text;
using System.Text.Json;
using Taltedex.Core.Net;

namespace Taltedex.Core.Voice;

/// <summary>
/// Plain words for voice failures: never a raw status code or socket error for people to read.
/// </summary>
public static class VoicePlainWords
{
    /// <summary>
    /// Kinds without a case here, such as Cancelled, ServerError and Unknown, all get the generic
    /// title.
    /// </summary>
    public static string Title(VoiceFailureKind kind) => kind switch
    {
        VoiceFailureKind.MicDenied => "Microphone Access Is Off",
        VoiceFailureKind.MicBusy => "Microphone Is Busy",
        VoiceFailureKind.MicFailed => "Couldn’t Use the Microphone",
        VoiceFailureKind.Offline => "Can’t Reach Taltedex",
        VoiceFailureKind.Timeout => "Taltedex Didn’t Answer in Time",
        VoiceFailureKind.SttOff => "Speech-to-Text Is Off",
        VoiceFailureKind.TtsOff => "Voice Replies Are Off",
        VoiceFailureKind.LiveOff => "Live Voice Isn’t Available",
        VoiceFailureKind.SessionEnded => "Sign In Again",
        VoiceFailureKind.BadAudio => "Audio Couldn’t Be Played",
        _ => "Voice Problem",
    };

    /// <summary>Reads the kind/status carried by the gateway error — never its display text.</summary>
    public static bool IsOffline(Exception error)
        => error is GatewayException g && (g.Code == "offline" || g.IsNotConnected || g.IsConnectionLost);

    /// <summary>
    /// 403 counts as an auth failure here, while Plain maps only 401 to an ended session and lets
    /// 403 reach its later branches.
    /// </summary>
    public static bool IsAuth(Exception error)
        => error is GatewayException g && (g.Code == "session-ended" || g.Status is 401 or 403);

    /// <summary>
    /// The most useful words the gateway sent: its own <c>detail</c>/<c>error</c>/<c>message</c> from a body, else its message.
    /// </summary>
    public static string? GatewayErrorDetail(GatewayException g)
    {
        if (!string.IsNullOrWhiteSpace(g.Body))
        {
            var parsed = J.Parse(g.Body);
            // The fallbacks only skip null fields: a whitespace detail stops the chain and fails
            // the check below, so the exception message is used instead of error or message.
            string? detail = (parsed != null ? J.Str(parsed, "detail") : null)
                           ?? (parsed != null ? J.Str(parsed, "error") : null)
                           ?? (parsed != null ? J.Str(parsed, "message") : null);
            if (!string.IsNullOrWhiteSpace(detail)) return VoiceReport.Scrub(detail);
        }
        return string.IsNullOrWhiteSpace(g.Message) ? null : VoiceReport.Scrub(g.Message);
    }

    /// <summary>A friendly, actionable sentence for a voice failure — cancel, session, timeout, offline, 429, 404/405/501, 5xx, plain.</summary>
    public static VoiceFailure Plain(Exception error, string action)
    {
        // A cancellation is the USER cancelling — not a failure worth an alert. Preserve the distinction.
        if (error is OperationCanceledException)
            return new VoiceFailure(VoiceFailureKind.Cancelled, "Stopped", "Cancelled.", null, Retryable: false);

        // Branch order decides overlaps: a 504 that also lost its connection is reported as a
        // timeout, and 501 is caught as an unsupported feature before the 5xx branch could claim
        // it.
        if (error is GatewayException g)
        {
            string? detail = GatewayErrorDetail(g);

            if (g.Code == "session-ended" || g.Status == 401)
                return new VoiceFailure(VoiceFailureKind.SessionEnded, Title(VoiceFailureKind.SessionEnded),
                    "Your session on this gateway ended. Sign in again.", detail, Retryable: false);

            if (g.Code == "timeout" || g.Status is 408 or 504 or 524)
                return new VoiceFailure(VoiceFailureKind.Timeout, Title(VoiceFailureKind.Timeout),
                    $"Timed out trying to {action}. The computer running Taltedex may be busy, asleep, or off.", detail);

            if (g.Code == "offline" || g.IsNotConnected || g.IsConnectionLost)
                return new VoiceFailure(VoiceFailureKind.Offline, Title(VoiceFailureKind.Offline),
                    $"Can’t reach the computer running Taltedex to {action}. Check your connection and try again.", detail);

            // A 429 keeps the ServerError kind but gets its own busy wording and stays retryable.
            if (g.Status == 429)
                return new VoiceFailure(VoiceFailureKind.ServerError, Title(VoiceFailureKind.ServerError),
                    "Your gateway is busy right now. Wait a moment, then try again.", detail);

            // Missing routes reuse the LiveOff kind and title even when the failing feature is
            // transcription or speech, and are marked not retryable.
            if (g.Status is 404 or 405 or 501)
                return new VoiceFailure(VoiceFailureKind.LiveOff, Title(VoiceFailureKind.LiveOff),
                    "The computer running Taltedex doesn’t support that voice feature yet. Updating Taltedex may help.", detail, Retryable: false);

            if (g.Status >= 500)
                return new VoiceFailure(VoiceFailureKind.ServerError, Title(VoiceFailureKind.ServerError),
                    $"Couldn’t {action}. {MemoUploader.PlainWords(g.Status)}", detail);

            // Any other status lands here. For example, TranscribeAsync's 422 carries the raw
            // reply as body, so its detail is reread above, and with action "transcribe" the text
            // becomes "Couldn’t transcribe: <detail>".
            string msg = !string.IsNullOrWhiteSpace(detail) ? $"Couldn’t {action}: {detail}" : $"Couldn’t {action}. Try again.";
            return new VoiceFailure(VoiceFailureKind.ServerError, Title(VoiceFailureKind.ServerError), msg, detail);
        }

        // Audio-device error codes that mean another app holds the microphone.
        int code = error.HResult;
        // These HResults are tested only for non-gateway errors, so a gateway failure never
        // becomes MicBusy.
        if (code == 560557684 || code == -2004287478 || code == 561145187 || code == 561017449)
            return new VoiceFailure(VoiceFailureKind.MicBusy, Title(VoiceFailureKind.MicBusy),
                "A call or another app is using the microphone.", VoiceReport.Scrub(error.Message));

        // When scrubbing leaves an empty string, the message falls back to the generic sentence
        // and the detail is null.
        string plain = VoiceReport.Scrub(error.Message);
        return new VoiceFailure(VoiceFailureKind.Unknown, Title(VoiceFailureKind.Unknown),
            string.IsNullOrEmpty(plain) ? $"Couldn’t {action}. Try again." : $"Couldn’t {action}: {plain}",
            string.IsNullOrEmpty(plain) ? null : plain);
    }

    /// <summary>A short, readable line from audio bytes (UTF-8; first 512 bytes).</summary>
    public static string FormatBytesDetail(byte[]? data)
    {
        // Only the first 512 bytes are decoded, so a multi-byte character cut at that boundary
        // decodes as a replacement character before scrubbing.
        if (data == null || data.Length <= 0) return "";
        return VoiceReport.Scrub(Encoding.UTF8.GetString(data, 0, Math.Min(data.Length, 512)));
    }
}
