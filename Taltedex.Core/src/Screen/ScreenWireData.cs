namespace Taltedex.Core.Screen;

/// <summary>How a session can fail, each one a separate message for the person.</summary>
public enum RfbErrorKind
{
    /// <summary>Server is not speaking the supported version.</summary>
    BadVersion,
    /// <summary>Server refused every way of connecting.</summary>
    NoSecurity,
    /// <summary>Server refused this password.</summary>
    SecurityFailed,
    /// <summary>The screen has no usable size.</summary>
    BadSize,
    /// <summary>Server sent a message this viewer does not know.</summary>
    UnknownMessage,
    /// <summary>Server sent pixels this viewer cannot decode.</summary>
    UnknownEncoding,
    /// <summary>Server sent a rectangle outside the image.</summary>
    RectOutside,
    /// <summary>Server sent a message too long for its own type.</summary>
    TooLong,
    /// <summary>Compressed data did not decode to the expected length.</summary>
    Zlib,
    /// <summary>A filter this viewer does not know.</summary>
    BadFilter,
    /// <summary>Server sent more JPEG data than a rectangle can hold.</summary>
    BadJpegs,
    /// <summary>A length grew without limit.</summary>
    Overflow,
}

/// <summary>What went wrong, and a number or name to go with it.</summary>
public sealed record RfbError(RfbErrorKind Kind, string Reason = "", int Value = 0)
{

    /// <summary>Why the server refused a password.</summary>
    public static RfbError SecurityFailed(string reason) => new(RfbErrorKind.SecurityFailed, reason);

    /// <summary>An unknown message.</summary>
    public static RfbError UnknownMessage(byte type) => new(RfbErrorKind.UnknownMessage, Value: type);

    /// <summary>An encoding this viewer cannot decode.</summary>
    public static RfbError UnknownEncoding(int encoding) => new(RfbErrorKind.UnknownEncoding, Value: encoding);

    /// <summary>Bad version.</summary>
    public static readonly RfbError BadVersion = new(RfbErrorKind.BadVersion);
    /// <summary>No security.</summary>
    public static readonly RfbError NoSecurity = new(RfbErrorKind.NoSecurity);
    /// <summary>Bad size.</summary>
    public static readonly RfbError BadSize = new(RfbErrorKind.BadSize);
    /// <summary>Rect outside.</summary>
    public static readonly RfbError RectOutside = new(RfbErrorKind.RectOutside);
    /// <summary>Too long.</summary>
    public static readonly RfbError TooLong = new(RfbErrorKind.TooLong);
    /// <summary>Zlib.</summary>
    public static readonly RfbError Zlib = new(RfbErrorKind.Zlib);
    /// <summary>Bad filter.</summary>
    public static readonly RfbError BadFilter = new(RfbErrorKind.BadFilter);
    /// <summary>Bad jpegs.</summary>
    public static readonly RfbError BadJpegs = new(RfbErrorKind.BadJpegs);
    /// <summary>Overflow.</summary>
    public static readonly RfbError Overflow = new(RfbErrorKind.Overflow);

    /// <summary>A stable name for the log of what went wrong.</summary>
    public string LogName => Kind switch
    {
        RfbErrorKind.BadVersion => "bad-version",
        RfbErrorKind.NoSecurity => "no-security",
        RfbErrorKind.SecurityFailed => "security-failed",
        RfbErrorKind.BadSize => "bad-size",
        RfbErrorKind.UnknownMessage => "unknown-message",
        RfbErrorKind.UnknownEncoding => "unknown-encoding",
        RfbErrorKind.RectOutside => "rect-outside",
        RfbErrorKind.TooLong => "too-long",
        RfbErrorKind.Zlib => "zlib",
        RfbErrorKind.BadFilter => "bad-filter",
        RfbErrorKind.BadJpegs => "bad-jpegs",
        _ => "overflow",
    };
}

/// <summary>A session error with the detail attached for the log.</summary>
public sealed class RfbException : Exception
{
    /// <summary>The underlying error.</summary>
    public RfbError Error { get; }

    public RfbException(RfbError error)
        : base(error.Reason.Length > 0 ? $"{error.LogName}: {error.Reason}" : error.LogName) => Error = error;
}
