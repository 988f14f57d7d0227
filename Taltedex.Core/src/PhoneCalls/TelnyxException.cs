namespace Taltedex.Core.PhoneCalls;

/// <summary>
/// Strongly typed failure from <see cref="HttpTelnyxClient"/>. Carries only a
/// safe discriminator and HTTP status; never request bodies, auth headers, or
/// the originating (potentially key-bearing) URL.
/// </summary>
public sealed class TelnyxException : Exception
{
    public TelnyxException(
        TelnyxErrorKind kind,
        string message,
        int? statusCode = null,
        Exception? inner = null)
        : base(message, inner)
    {
        Kind = kind;
        StatusCode = statusCode;
    }

    /// <summary>
    /// Format maps each known kind to fixed copy; any other kind falls back to Message.
    /// </summary>
    public TelnyxErrorKind Kind { get; }

    /// <summary>Only the numeric HTTP status, never headers or bodies.</summary>
    public int? StatusCode { get; }
}
