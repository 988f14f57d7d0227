/*
 * Judges an error reply body by its JSON shape; the byte overload decodes UTF-8 and shares the
 * string checks.
 */
using System.Text.Json.Nodes;

namespace Taltedex.Core.Auth;

public static class GatewayRefusal
{
    public static bool IsTaltedex(string? body)
    {
        if (string.IsNullOrWhiteSpace(body))
            return false;
        if (J.Parse(body) is not JsonObject o)
            return false;
        // A cloudflare_error key rules out the gateway even when error or detail is also present.
        if (o.ContainsKey("cloudflare_error"))
            return false;
        if (o.TryGetPropertyValue("error", out var err) && err is JsonValue v && v.TryGetValue<string>(out _))
            return true;
        return o.TryGetPropertyValue("detail", out var det) && det is not null;
    }

    public static bool IsTaltedex(byte[]? body)
        => body is { Length: > 0 } && IsTaltedex(System.Text.Encoding.UTF8.GetString(body));
}
