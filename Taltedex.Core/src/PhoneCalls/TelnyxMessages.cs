namespace Taltedex.Core.PhoneCalls;

/// <summary>
/// Turns phone-call failures into user-facing copy, with the API key
/// redacted from anything that is shown.
/// </summary>
public static class PhoneMessages
{
    /// <summary>
    /// Replaces every occurrence of the (trimmed) API key in <paramref name="text"/>
    /// with <c>[redacted]</c>. Keys shorter than six characters are left alone.
    /// </summary>
    public static string Redact(string? text, string? apiKey)
    {
        if (string.IsNullOrEmpty(text))
            return "";
        if (string.IsNullOrWhiteSpace(apiKey))
            return text;
        // Trimmed so stray whitespace around a pasted key does not stop the match.
        string key = apiKey.Trim();
        // Very short keys are skipped, since replacing them would also blank unrelated text that
        // happens to match.
        if (key.Length < 6)
            return text;
        // Ordinal and case-sensitive: "bad key abc123xyz" becomes "bad key [redacted]", but
        // "ABC123XYZ" stays.
        return text.Replace(key, "[redacted]", StringComparison.Ordinal);
    }

    public static string Format(Exception error, string? apiKey = null)
    {
        // The final arm passes raw exception text through, which is why the result is redacted
        // below.
        string message = error switch
        {
            TelnyxException telnyx => telnyx.Kind switch
            {
                TelnyxErrorKind.NoKey => "Add your Telnyx API key in Phone Settings first.",
                TelnyxErrorKind.Unauthorized => "Telnyx rejected that API key. Check your key in Phone Settings.",
                TelnyxErrorKind.Forbidden => "Your Telnyx API key doesn’t have permission for this action.",
                TelnyxErrorKind.PaymentRequired => "Your Telnyx balance is too low to place a call.",
                TelnyxErrorKind.RateLimited => "Telnyx rate limit reached. Try again in a moment.",
                TelnyxErrorKind.RejectedHost => "Refused to send Telnyx credentials to an untrusted host.",
                TelnyxErrorKind.Network => "Couldn’t reach Telnyx. Check your internet connection.",
                TelnyxErrorKind.ServerError => "Telnyx had a temporary server error. Try again shortly.",
                _ => telnyx.Message,
            },
            HttpRequestException => "Couldn’t reach Telnyx. Check your internet connection.",
            TaskCanceledException => "The request to Telnyx timed out.",
            _ => string.IsNullOrWhiteSpace(error.Message)
                ? "Something went wrong with the phone call."
                : error.Message,
        };
        // Every branch, fixed copy included, is redacted here, and only when a usable key is
        // supplied.
        return Redact(message, apiKey);
    }
}

/// <summary>
/// A phone number owned by the configured Telnyx account.
/// </summary>
public sealed record TelnyxNumber(
    string PhoneNumber,
    string? ConnectionId = null,
    string? ConnectionName = null,
    string? Status = null);

/// <summary>Summary of an AI assistant (<c>id</c>, <c>name</c>).</summary>
public sealed record TelnyxAssistant(
    string Id,
    string Name,
    string? Model = null,
    string? Voice = null);

/// <summary>
/// A normalized view of an assistant definition.
/// </summary>
public sealed record TelnyxAssistantDetail(
    string Id,
    string Name,
    string Model,
    bool TelephonyEnabled,
    bool RecordingEnabled,
    string? Voice = null);
