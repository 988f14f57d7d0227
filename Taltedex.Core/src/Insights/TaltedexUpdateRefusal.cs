using System.Text.Json.Nodes;

namespace Taltedex.Core.Insights;

/// <summary>
/// The gateway turning down an update it was asked to start: its code (often how Taltedex was
/// installed), its own words, and the command to run by hand when it gave one.
/// </summary>
public sealed class TaltedexUpdateRefusal(string? code, string message, string? command) : Exception(message)
{
    public string? Code { get; } = code;
    public string? Command { get; } = command;

    /// <summary>
    /// The refusal in a start answer: one with <c>ok</c> false, or one that names a refusal
    /// (<c>refused</c>, <c>code</c> or <c>error</c>) without having started anything. Null when the
    /// update started.
    /// </summary>
    public static TaltedexUpdateRefusal? Parse(JsonNode? result)
    {
        if (result is not JsonObject) return null;
        bool refused = J.Bool(result, "ok") == false || J.Bool(result, "refused") == true;
        if (!refused) return null;
        var code = J.Text(result, "code") ?? J.Text(result, "install_method");
        var words = J.Text(result, "message") ?? J.Text(result, "error") ?? TaltedexUpdate.NotInPlace;
        return new TaltedexUpdateRefusal(code, words, J.Text(result, "update_command"));
    }
}
