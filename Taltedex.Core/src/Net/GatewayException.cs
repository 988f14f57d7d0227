namespace Taltedex.Core.Net;

/// <summary>
/// A failure talking to the gateway. <see cref="Code"/> is the machine word callers branch on
/// ("http", "rpc", "offline", "timeout", ...); <see cref="Status"/> is the HTTP status when there
/// was one, <see cref="RpcCode"/> the JSON-RPC error code when the gateway answered with one.
/// </summary>
public sealed class GatewayException : Exception
{
    public string Code { get; }
    public int Status { get; }
    /// The answer's body (HTTP) or the error's data as JSON (RPC), when there was one.
    public string? Body { get; }
    /// How long the gateway asked to be left alone (a 429's Retry-After).
    public TimeSpan? RetryAfter { get; }
    public long RpcCode { get; }
    /// Why a request never left this device; null when it may have been sent.
    public string? NotSentBecause { get; private init; }
    /// The socket dropped while the request was in flight.
    public bool IsConnectionLost { get; private init; }
    /// There was no open socket to send on.
    public bool IsNotConnected { get; private init; }

    public GatewayException(string code, string message, int status = 0, string? body = null,
        TimeSpan? retryAfter = null, long rpcCode = 0) : base(message)
    {
        Code = code;
        Status = status;
        Body = body;
        RetryAfter = retryAfter;
        RpcCode = rpcCode;
    }

    /// <summary>The sentence shown to a person: the gateway's own words for an RPC refusal, plain
    /// words for a dropped or absent connection.</summary>
    public string PlainReason =>
        IsConnectionLost ? "The connection to your gateway dropped before it answered. Check that it went through, then try again."
        : NotSentBecause == "signed-out" ? "Sign in to Taltedex to continue."
        : IsNotConnected ? "Your gateway isn’t connected right now. Try again when it’s back."
        : Code == "timeout" ? "Your gateway took too long to answer. Try again in a moment."
        : Message;

    /// <summary>Nothing went out: the socket never became ready (timeout, shutdown, signed out).</summary>
    public static GatewayException NotSent(string why) =>
        new("not-sent", "Not connected to the gateway, so nothing was sent.") { NotSentBecause = why, IsNotConnected = true };

    public static GatewayException NotConnected() =>
        new("offline", "Not connected to the gateway.") { IsNotConnected = true };

    /// <summary>The socket closed while <paramref name="method"/> waited for its answer.</summary>
    public static GatewayException ConnectionLost(string method) =>
        new("offline", $"The connection closed before the gateway answered {method}.") { IsConnectionLost = true };

    /// <summary>True when the link is only away for now (dropped, not yet back), so a wait may
    /// ride it out; a signed-out device is not coming back by waiting.</summary>
    public static bool LinkAwayForNow(GatewayException e) =>
        e.NotSentBecause != "signed-out" && (e.Code is "offline" or "not-sent" || e.IsConnectionLost || e.IsNotConnected);
}
