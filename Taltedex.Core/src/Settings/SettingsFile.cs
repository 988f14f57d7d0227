using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace Taltedex.Core.Settings;

/// <summary>
/// The exported settings file: the gateway config without its keys, tokens and passwords, in a
/// marked JSON envelope (<c>{"taltedex_settings": 1, "exported_at": …, "config": {…}}</c>).
/// </summary>
public static partial class SettingsFile
{
    public const string Marker = "taltedex_settings";
    public const int Version = 1;

    /// <summary>A key whose value is a secret, wherever it sits in the config.</summary>
    [GeneratedRegex(@"(api[_-]?key|token|secret|password|passwd|passphrase|private[_-]?key|credential)", RegexOptions.IgnoreCase)]
    private static partial Regex SecretKey();

    /// <summary>"Taltedex Settings 2026-05-07 1430.json": the name, then the local date and time.</summary>
    public static string ExportFileName(string profileName, DateTime now)
    {
        var name = string.Concat(profileName.Split(Path.GetInvalidFileNameChars())).Trim();
        return $"{(name.Length == 0 ? "Taltedex" : name)} Settings {now:yyyy-MM-dd HHmm}.json";
    }

    /// <summary>The file's bytes for a config: indented UTF-8 JSON with every secret left out.</summary>
    public static byte[] FileData(JsonNode? config)
    {
        var file = new JsonObject
        {
            [Marker] = Version,
            ["exported_at"] = DateTimeOffset.UtcNow.ToString("o"),
            ["config"] = WithoutSecrets(config as JsonObject ?? new JsonObject()),
        };
        return Encoding.UTF8.GetBytes(file.ToJsonString(new JsonSerializerOptions { WriteIndented = true }));
    }

    /// <summary>The config a settings file carries, or null for bytes that aren't one (or none: a file that couldn't be read).</summary>
    public static JsonObject? Parse(byte[] data)
    {
        if (data is null) return null;
        string text;
        try { text = new UTF8Encoding(false, true).GetString(data).TrimStart('\uFEFF'); }
        catch (DecoderFallbackException) { return null; }
        if (J.Parse(text) is not JsonObject file || J.Int(file, Marker) is null) return null;
        return J.Obj(file, "config") is { } config ? (JsonObject)config.DeepClone() : null;
    }

    /// <summary>
    /// The file's config with the secrets that are on the gateway now in place of any the file
    /// brings, so an import never writes a key, token or password.
    /// </summary>
    public static JsonObject? KeepSecrets(JsonObject? file, JsonNode? current)
    {
        if (file is null) return null;
        var desired = WithoutSecrets(file);
        foreach (var (key, value) in Secrets(current as JsonObject, ""))
            ConfigPath.Set(desired, key, value?.DeepClone());
        return desired;
    }

    private static JsonObject WithoutSecrets(JsonObject config)
    {
        var clean = new JsonObject();
        foreach (var (key, value) in config)
        {
            if (SecretKey().IsMatch(key)) continue;
            clean[key] = value is JsonObject inner ? WithoutSecrets(inner) : value?.DeepClone();
        }
        return clean;
    }

    private static IEnumerable<KeyValuePair<string, JsonNode?>> Secrets(JsonObject? config, string prefix)
    {
        if (config is null) yield break;
        foreach (var (key, value) in config)
        {
            var path = prefix.Length == 0 ? key : prefix + "." + key;
            if (SecretKey().IsMatch(key)) yield return new(path, value);
            else if (value is JsonObject inner)
                foreach (var secret in Secrets(inner, path)) yield return secret;
        }
    }
}
