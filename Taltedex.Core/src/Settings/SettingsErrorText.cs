/*
 * Turns an exception from a gateway call into readable text for failed loads and saves, plus a
 * short technical detail. Load and Save both reduce the error to raw text and then test it in a
 * fixed order: cancellation or timeout, then network, then a 404 (loads only), and then whether
 * the text is plain enough to show. If none of these match, a fixed fallback is returned.
 */
using System.Net.Http;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using Taltedex.Core.Net;

namespace Taltedex.Core.Settings;

/// <summary>
/// Turns what a gateway call throws into something the user can read.
/// HTTP failures carry the response body; its detail, error or message field is shown when present.
/// </summary>
public static class SettingsErrorText
{
    static string Raw(Exception error)
    {
        if (error is GatewayException e && e.Code == "http")
        {
            // For an HTTP failure the body's detail field wins over error, and error wins over
            // message.
            if (e.Body is string body && J.Parse(body) is JsonObject o &&
                (J.Str(o, "detail") ?? J.Str(o, "error") ?? J.Str(o, "message")) is { } d)
                return d;
            return $"HTTP {e.Status}";
        }
        return error.Message;
    }

    static bool Network(string text) =>
        Regex.IsMatch(text, @"not connected|not open|offline|can.t reach|could not connect|network connection|internet connection|-100[3459]\b|socket", RegexOptions.IgnoreCase);

    static bool Timeout(string text) =>
        Regex.IsMatch(text, @"timed?\s*out|timeout|took too long|-1001\b", RegexOptions.IgnoreCase);

    /// <summary>A message safe to show as is: short, without braces or angle brackets, and not a bare HTTP status.</summary>
    static bool Plain(string text) =>
        text.Length <= 180 && !Regex.IsMatch(text, "[{}<>]") && !text.StartsWith("HTTP ", StringComparison.Ordinal);

    public static string Load(Exception error)
    {
        string text = Raw(error);
        // Timeout is tested before network, so text mentioning both a socket and a timeout gets
        // the timeout message.
        if (error is OperationCanceledException || Timeout(text))
            return "Your gateway didn’t answer in time. It may be busy; try again in a moment.";
        if (error is HttpRequestException || Network(text))
            return "IxdaZo can’t reach your gateway right now. It tries again when the connection is back.";
        // A 404 whose body carried a plain detail still gets this message, because this check runs
        // before Plain.
        if (error is GatewayException { Code: "http", Status: 404 })
            return "Not available on this Taltedex. Updating Taltedex may add it.";
        if (!Plain(text))
            return "Your gateway couldn’t send this list. Try again in a moment.";
        return text;
    }

    public static string Save(Exception error)
    {
        string text = Raw(error);
        if (error is OperationCanceledException || Timeout(text))
            return "Your gateway didn’t answer in time. Try again in a moment.";
        if (error is HttpRequestException || Network(text))
            return "IxdaZo can’t reach your gateway right now. Try again when it’s back.";
        if (!Plain(text))
            return "Your gateway didn’t accept the change.";
        return text;
    }

    /// <summary>
    /// Shows the bare status for HTTP failures, the exception message for rpc ones, and nothing
    /// otherwise.
    /// </summary>
    public static string Detail(Exception error) => error switch
    {
        GatewayException { Code: "http" } g => $"HTTP {g.Status}",
        GatewayException { Code: "rpc" } g => g.Message,
        _ => null,
    };
}
