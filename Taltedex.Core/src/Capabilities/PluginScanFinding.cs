using System.Text.Json.Nodes;

namespace Taltedex.Core.Capabilities;

/// <summary>
/// One thing the scan of a plugin's new version flagged: the rule that matched and what it said.
/// The consent sends back the findings it showed, so the add-on can tell they were seen.
/// </summary>
public sealed record PluginScanFinding(string Rule, string Text)
{
    public JsonObject ToJson() => new() { ["rule"] = Rule, ["text"] = Text };
}
