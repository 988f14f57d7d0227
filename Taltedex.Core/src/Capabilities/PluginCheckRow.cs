/*
 * Turns one JSON row of a plugin update check into a PluginCheckRow, and rejects any row that has
 * no name.
 */
using System.Text.Json.Nodes;

namespace Taltedex.Core.Capabilities;

/// <summary>
/// One plugin's row in <c>plugin check --json</c>.
/// </summary>
public sealed record PluginCheckRow(
    string Name,
    string PluginClass,
    string? Current,
    string? Latest,
    bool? UpdateAvailable,
    string? NeedsFixing,
    string? MinTaltedex,
    string Reason
)
{
    public static PluginCheckRow? Read(JsonNode? node)
    {
        var name = J.Text(node, "name");
        // Name is the only required field. A missing class or reason becomes an empty string,
        // while the version, update and fix fields stay null when absent.
        if (name is null) return null;
        return new PluginCheckRow(
            name,
            J.Text(node, "class") ?? "",
            J.Text(node, "current"),
            J.Text(node, "latest"),
            J.Bool(node, "update_available"),
            J.Text(node, "needs_fixing"),
            J.Text(node, "min_taltedex"),
            J.Str(node, "reason") ?? "");
    }
}
