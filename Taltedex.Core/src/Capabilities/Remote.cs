/*
 * Turns failures from gateway calls into text a person can act on. ConnectorErrorReasons maps
 * reason strings from the wire to ConnectorErrorReason values and each value to a sentence.
 * ConnectorFailure.From wraps any exception. For an rpc gateway error it reads the reason and
 * numeric code from the error, and for other gateway errors it notes whether the gateway was
 * unreachable. Words then picks one message from the reason, the too-old check, the transport flag
 * or a fallback, in that order.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using Taltedex.Core.Net;

namespace Taltedex.Core.Capabilities;

/// Why a step failed, always in words a person can act on.
public static class ConnectorErrorReasons
{
    /// <summary>
    /// Lookups are exact and case-sensitive; any other string becomes null.
    /// </summary>
    static readonly Dictionary<string, ConnectorErrorReason> Wire = new()
    {
        ["INVALID_PARAMS"] = ConnectorErrorReason.InvalidParams,
        ["NOT_OWNER"] = ConnectorErrorReason.NotOwner,
        ["UNSUPPORTED_RUNTIME"] = ConnectorErrorReason.UnsupportedRuntime,
        ["CONNECTOR_REQUEST_FAILED"] = ConnectorErrorReason.ConnectorRequestFailed,
        ["INVALID_CONNECTOR_RESPONSE"] = ConnectorErrorReason.InvalidConnectorResponse,
        ["UNKNOWN_TARGET"] = ConnectorErrorReason.UnknownTarget,
        ["LINK_STILL_VALID"] = ConnectorErrorReason.LinkStillValid,
        ["REISSUE_REFUSED"] = ConnectorErrorReason.ReissueRefused,
        ["UNKNOWN_OPERATION"] = ConnectorErrorReason.UnknownOperation,
        ["INVALID_ANSWER"] = ConnectorErrorReason.InvalidAnswer,
        ["NEEDS_QUAVAVAN_AUTH"] = ConnectorErrorReason.NeedsQuavavanAuth,
        ["CONNECTOR_NOT_FOUND"] = ConnectorErrorReason.ConnectorNotFound,
        ["TOOLS_UNAVAILABLE"] = ConnectorErrorReason.ToolsUnavailable,
        ["CONNECTORS_UNAVAILABLE"] = ConnectorErrorReason.ConnectorsUnavailable,
        ["CATALOG_UNAVAILABLE"] = ConnectorErrorReason.CatalogUnavailable,
        ["ACCOUNTS_UNAVAILABLE"] = ConnectorErrorReason.AccountsUnavailable,
        ["CONNECTION_NOT_FOUND"] = ConnectorErrorReason.ConnectionNotFound,
        ["POLICY_UNAVAILABLE"] = ConnectorErrorReason.PolicyUnavailable,
        ["POLICY_CONFLICT"] = ConnectorErrorReason.PolicyConflict,
        ["FORBIDDEN_SCOPE"] = ConnectorErrorReason.ForbiddenScope,
        ["ORG_REQUIRED"] = ConnectorErrorReason.OrgRequired,
        ["ORG_ACCESS_DENIED"] = ConnectorErrorReason.OrgAccessDenied,
        ["INVALID_POLICY"] = ConnectorErrorReason.InvalidPolicy,
        ["ALIAS_TAKEN"] = ConnectorErrorReason.AliasTaken,
        ["CONNECTION_PENDING"] = ConnectorErrorReason.ConnectionPending,
        ["REVOCATION_FAILED"] = ConnectorErrorReason.RevocationFailed,
    };

    /// <summary>
    /// A null result lets Words fall through to the TooOld, Transport or fallback text.
    /// </summary>
    public static ConnectorErrorReason? Parse(string? raw) =>
        raw is not null && Wire.TryGetValue(raw, out var reason) ? reason : null;

    /// <summary>
    /// AliasTaken, and any value not listed here, lands in the last arm.
    /// </summary>
    public static string Words(this ConnectorErrorReason reason) => reason switch
    {
        ConnectorErrorReason.InvalidParams => "Taltedex didn’t accept this request. Update Taltedex, then try again.",
        ConnectorErrorReason.NotOwner => "This can only be changed from the place it was started.",
        ConnectorErrorReason.UnsupportedRuntime => "This bot’s apps are managed on the computer it runs on.",
        ConnectorErrorReason.ConnectorRequestFailed => "The connector service didn’t answer. Try again.",
        ConnectorErrorReason.InvalidConnectorResponse => "The connector service sent an answer Taltedex couldn’t read. Try again later.",
        ConnectorErrorReason.UnknownTarget => "That sign-in is no longer open. Connect again.",
        ConnectorErrorReason.LinkStillValid => "The sign-in link is still open. Finish the sign-in in your browser, or open the link again.",
        ConnectorErrorReason.ReissueRefused => "This sign-in can’t be started again. Close it, then connect again.",
        ConnectorErrorReason.UnknownOperation => "That sign-in has already ended.",
        ConnectorErrorReason.InvalidAnswer => "That answer wasn’t accepted. Try again.",
        ConnectorErrorReason.NeedsQuavavanAuth => "Sign in to Quavavan to use managed apps.",
        ConnectorErrorReason.ConnectorNotFound => "This app is no longer in the catalog.",
        ConnectorErrorReason.ToolsUnavailable => "Tool list unavailable.",
        ConnectorErrorReason.ConnectorsUnavailable => "Managed apps are not available for this account yet.",
        ConnectorErrorReason.CatalogUnavailable => "The app catalog is unavailable right now. Try again later.",
        ConnectorErrorReason.AccountsUnavailable => "Quavavan could not reach your connected accounts right now. Try again later.",
        ConnectorErrorReason.ConnectionNotFound => "That sign-in was already removed.",
        ConnectorErrorReason.PolicyUnavailable => "Rules cannot be changed right now.",
        ConnectorErrorReason.PolicyConflict => "Someone changed this rule while you were editing.",
        ConnectorErrorReason.ForbiddenScope => "This account isn’t allowed to change connector rules.",
        ConnectorErrorReason.OrgRequired => "Select an organization in Quavavan to manage connector rules.",
        ConnectorErrorReason.OrgAccessDenied => "This account cannot manage connectors for this organization.",
        ConnectorErrorReason.InvalidPolicy => "That change isn’t allowed by your connector rules.",
        _ => "That name is already used.",
    };
}

/// One step that did not go through.
public sealed class ConnectorFailure : Exception
{
    /// <summary>
    /// Null when the exception was not an rpc gateway error, or when the rpc body held no "reason"
    /// string that Parse recognises. Words then falls back to the TooOld, Transport or fallback
    /// text.
    /// </summary>
    public ConnectorErrorReason? Reason { get; }
    /// <summary>
    /// Holds the RpcCode of an rpc gateway error and is null for every other source. The value
    /// -32601 alone makes TooOld true, whatever the message says.
    /// </summary>
    public long? Code { get; }

    /// <summary>
    /// Transport stays false for any failure built through this constructor, because only From's
    /// object initializer sets it.
    /// </summary>
    public ConnectorFailure(ConnectorErrorReason? reason, long? code, string message) : base(message)
    {
        Reason = reason;
        Code = code;
    }

    /// <summary>
    /// Rpc errors keep their message. The gateway body is parsed as JSON, with an empty string
    /// standing in for a null body, and its "reason" field goes through Parse. Other gateway errors
    /// carry no reason or code. For example, a GatewayException with Code "timeout" gives Reason
    /// null, Code null and Transport true, so Words returns the can't-reach text. A plain exception
    /// keeps only its message, so Words returns the fallback unless that message mentions an
    /// unknown method.
    /// </summary>
    public static ConnectorFailure From(Exception error)
    {
        // An existing failure is returned as is, so wrapping twice keeps the first reason and
        // code.
        return error switch
        {
            ConnectorFailure f => f,
            GatewayException { Code: "rpc" } g => new ConnectorFailure(
                ConnectorErrorReasons.Parse(J.Str(J.Parse(g.Body ?? ""), "reason")), g.RpcCode, g.Message),
            GatewayException g => new ConnectorFailure(null, null, g.Message) { Transport = g.Code is "offline" or "timeout" },
            _ => new ConnectorFailure(null, null, error.Message),
        };
    }

    /// <summary>
    /// Private init limits setting this to initializers inside this class. From sets it only for
    /// non-rpc gateway errors whose code is "offline" or "timeout", because the rpc arm is matched
    /// first.
    /// </summary>
    public bool Transport { get; private init; }

    /// An answer the gateway cannot act on: it predates connectors.
    public bool TooOld => Code == -32601 || Message.Contains("unknown method", StringComparison.OrdinalIgnoreCase) ||
        Message.Contains("method not found", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Static, so callers can show the update advice without holding a failure. Words returns it
    /// only when Reason is null and TooOld is true.
    /// </summary>
    public static string TooOldWords => $"This gateway’s Taltedex doesn’t have managed apps yet. Update Taltedex on {Taltedex.Core.Gateways.HostWord.UpdateTarget} to use them.";

    /// <summary>
    /// A known reason wins over TooOld, which wins over Transport. A failure with reason NOT_OWNER
    /// and code -32601 shows the NotOwner words.
    /// </summary>
    public string Words(string fallback = "Something went wrong. Try again.") =>
        Reason is { } reason ? reason.Words() :
        TooOld ? TooOldWords :
        Transport ? "Can’t reach your gateway right now. Try again when it’s back." : fallback;
}
