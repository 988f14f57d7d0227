using System.Text.Json;
using System.Text.Json.Nodes;

namespace Taltedex.Core.BotPages;

/// <summary>
/// The <c>.env</c> variables a bot integration — Discord, Telegram, WhatsApp —
/// reads when it starts, with each one's current status. Surfaced on the bot's
/// own settings page so the secret the integration needs is set where the bot
/// itself is configured.
///
/// One record serves all three: each page shows the rows of its own prefix and
/// the gateway's snapshot is shared.
/// </summary>
public sealed record MessagingEnvVar(
    string Key,
    string Prompt = "",
    string Description = "",
    bool IsPassword = false,
    bool IsSet = false,
    string? RedactedValue = null,
    bool Required = false,
    bool Advanced = false,
    string? Url = null)
{
    public static MessagingEnvVar? From(JsonNode? json)
    {
        // The key is trimmed, and a missing or blank key yields null so the row is dropped.
        var key = J.Str(json, "key")?.Trim();
        if (string.IsNullOrEmpty(key))
            return null;
        return new MessagingEnvVar(
            key!,
            J.Str(json, "prompt") ?? "",
            J.Str(json, "description") ?? "",
            J.Bool(json, "is_password") ?? false,
            J.Bool(json, "is_set") ?? false,
            J.Str(json, "redacted_value"),
            J.Bool(json, "required") ?? false,
            J.Bool(json, "advanced") ?? false,
            J.Str(json, "url"));
    }

    /// <summary>
    /// What to call the value: its prompt when Taltedex gave one, else the raw
    /// key.
    /// </summary>
    public string Label
    {
        get
        {
            var prompt = Prompt.Trim();
            // A prompt of only whitespace falls back to the raw key.
            return string.IsNullOrEmpty(prompt) ? Key : prompt;
        }
    }

    /// <summary>The current value as the row shows it.</summary>
    public string Value
        => !IsSet ? (Required ? "Required" : "Not Set")
        : Preview(RedactedValue) is { } preview && preview.Any(char.IsLetterOrDigit) ? $"Set · {preview}"
        : "Set";

    /// <summary>
    /// What the row may show. The endpoints already redact, but Taltedex' own
    /// sentinels are kept in case a value survives them.
    /// </summary>
    public static string? Preview(string? value)
    {
        // With no preview, Value shows plain "Set".
        if (string.IsNullOrEmpty(value))
            return null;
        // Any value that does not start with the sentinel passes through unchanged.
        if (!value.StartsWith("«redacted", StringComparison.Ordinal))
            return value;
        if (value.StartsWith("«redacted:", StringComparison.Ordinal) && value.EndsWith('»'))
        {
            // 10 is the length of "«redacted:". For example, "«redacted:ab12»" becomes "ab12".
            var inner = value[10..^1].Trim();
            if (inner.Length > 0)
                return inner;
        }
        // Covers a bare "«redacted»", an empty inner part or a missing closing mark. The bullets
        // hold no letter or digit, so Value shows just "Set".
        return "••••••••";
    }
}
