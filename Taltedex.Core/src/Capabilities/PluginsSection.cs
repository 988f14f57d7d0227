using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;

namespace Taltedex.Core.Capabilities;

/// <summary>One field a plugin asks you to fill in. A field without a type reads as "string",
/// one without a label uses its key.</summary>
public sealed record PluginField(
    string Key,
    string Type,
    string Label,
    string Description,
    bool Required,
    JsonNode? Value,
    JsonNode? Fallback,
    IReadOnlyList<string> Choices,
    string? Env,
    bool HasValue)
{
    /// <summary>The field types known here.</summary>
    public static readonly IReadOnlySet<string> Known = new HashSet<string>
        { "string", "number", "boolean", "enum", "secret", "json" };
}

/// <summary>One installed plugin: where it came from, whether it is enabled, its servers and
/// settings, its update state, and whether it comes with its own desktop half.</summary>
public sealed record PluginInfo(
    string Name,
    string? Key,
    string Version,
    string Description,
    string Source,
    bool Enabled,
    bool HasDesktopHalf,
    IReadOnlyList<PluginServerState> Servers,
    bool UpdateAvailable,
    string? CatalogVersion,
    string? CatalogSha,
    IReadOnlyList<PluginField> Schema)
{
    public string? CatalogName { get; init; }

    /// <summary>
    /// Fallback for NewVersion when CatalogSha is missing; CatalogVersion still wins over both.
    /// </summary>
    public string? UpdateTarget { get; init; }

    /// <summary>The newer version to show, if there's one; a full commit hash is cut to its
    /// first seven characters.</summary>
    public string? NewVersion => CatalogVersion
        ?? ((CatalogSha ?? UpdateTarget) is { } sha && sha.Length >= 12 && sha.All(Uri.IsHexDigit) ? sha[..7] : CatalogSha ?? UpdateTarget);

    public bool IsKanban => Name == "kanban";

    /// <summary>Only user or git installs can be uninstalled.</summary>
    public bool CanUninstall => Source is "user" or "git";

    /// <summary>The display form of the raw name.</summary>
    public string Title => DisplayName.Title(Name);

    /// <summary>Where the plugin came from, in words; null when the source is not a known one,
    /// so the UI leaves that part out.</summary>
    public string? SourceWords => Source switch
    {
        "bundled" => "Comes with Taltedex",
        "catalog" => "From the Taltedex catalog",
        "git" => "Installed from Git",
        "user" => "Installed by hand",
        _ => null,
    };

    /// <summary>Parses one plugin row, or null when it has no name. Settings fields without a key
    /// and servers without a name are skipped.</summary>
    public static PluginInfo? Read(JsonNode row)
    {
        if (J.Text(row, "name") is not { } name)
        {
            return null;
        }
        var schema = new List<PluginField>();
        // A missing settings_schema gives an empty schema, not an error.
        foreach (var f in J.Arr(row, "settings_schema") ?? [])
        {
            if (J.Text(f, "key") is not { } key)
            {
                continue;
            }
            // DeepClone gives the field its own copies of value and default, so they are not tied
            // to the row. Missing required or has_value flags read as false. Choices that don't
            // read as strings are dropped.
            schema.Add(new PluginField(
                key,
                J.Text(f, "type") ?? "string",
                J.Text(f, "label") ?? key,
                J.Str(f, "description") ?? "",
                J.Bool(f, "required") == true,
                J.Get(f, "value")?.DeepClone(),
                J.Get(f, "default")?.DeepClone(),
                [.. (J.Arr(f, "choices") ?? []).Select(J.AsString).OfType<string>()],
                J.Text(f, "env"),
                J.Bool(f, "has_value") == true));
        }
        // A server without a name is mapped to null and then filtered out. A missing state reads
        // as "unknown".
        var servers = (J.Arr(row, "servers") ?? [])
            .Select(s => J.Text(s, "name") is { } n
                ? new PluginServerState(n, J.Text(s, "state") ?? "unknown", J.Str(s, "sentence") ?? "")
                : null)
            .OfType<PluginServerState>().ToList();
        // Only the exact status "enabled" counts as enabled. A missing source becomes empty, so
        // CanUninstall is false and SourceWords is null. NewVersion example: a 40-character hex
        // hash shows as its first seven characters; a value shorter than 12 or with a non-hex
        // character shows whole.
        return new PluginInfo(
            name,
            J.Text(row, "key"),
            J.Str(row, "version") ?? "",
            J.Str(row, "description") ?? "",
            J.Text(row, "source") ?? "",
            J.Text(row, "status") == "enabled",
            J.Bool(row, "has_desktop_half") == true,
            servers,
            J.Bool(row, "update_available") == true,
            J.Text(row, "catalog_version"),
            J.Text(row, "catalog_sha"),
            schema)
        { CatalogName = J.Text(row, "catalog_name"), UpdateTarget = J.Text(row, "update_target") };
    }
}
