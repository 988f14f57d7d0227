using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;

namespace Taltedex.Core.Capabilities;

/// <summary>The gateway's JSON answer to a plugin action, read field by field.</summary>
public sealed record PluginResult(
    bool Ok,
    string? Name,
    bool RestartRequired,
    bool GatewayReloaded,
    IReadOnlyList<string> MissingEnv,
    IReadOnlyList<string> Warnings,
    bool ConsentRequired,
    IReadOnlyList<string> DeltaLines,
    bool ScanBlocked,
    bool Unchanged,
    string? ScanVerdict,
    IReadOnlyList<string> ScanFindings)
{
    /// <summary>True only while the runtime still holds the OLD plugin code, so a card must offer a restart on its
    /// own rather than claim the change is already in effect.</summary>
    public bool NeedsRestart => RestartRequired && !GatewayReloaded;

    /// <summary>
    /// A missing array reads as empty, and any entry that J.AsString does not turn into a string is
    /// dropped.
    /// </summary>
    private static List<string> Strings(JsonNode v, string key) =>
        (J.Arr(v, key) ?? new JsonArray()).Select(J.AsString).OfType<string>().ToList();

    public static PluginResult Read(JsonNode v)
    {
        // Absent booleans read as false, so an empty reply counts as a failure with no restart,
        // consent or block.
        var ok = J.Bool(v, "ok") ?? false;
        // plugin_name is preferred and name is the fallback.
        var name = J.Text(v, "plugin_name") ?? J.Text(v, "name");
        var restart = J.Bool(v, "restart_required") ?? false;
        var reloaded = J.Bool(v, "gateway_reloaded") ?? false;
        var env = Strings(v, "missing_env");
        var warnings = Strings(v, "warnings");
        var consent = J.Bool(v, "consent_required") ?? false;
        var delta = Strings(v, "delta_lines");
        var blocked = J.Bool(v, "scan_blocked") ?? false;
        var unchanged = J.Bool(v, "unchanged") ?? false;
        var verdict = J.Text(v, "scan_verdict");
        var findings = new List<string>();
        // Each finding becomes its description, or its category if that is absent, with the file
        // in brackets. For example "shell call" in "setup.py" gives "shell call (setup.py)". A
        // finding with neither field is dropped.
        findings.AddRange((J.Arr(v, "scan_findings") ?? new JsonArray()).Select(f =>
            (J.Text(f, "description") ?? J.Text(f, "category")) is not { } d ? null
            : J.Text(f, "file") is { } file ? $"{d} ({file})" : d).OfType<string>());
        return new PluginResult(ok, name, restart, reloaded, env, warnings, consent, delta, blocked, unchanged,
            verdict, findings);
    }
}
