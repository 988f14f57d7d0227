using System.Text.Json.Nodes;

namespace Taltedex.Core.Model;

/// A clickable card a plugin wants an agent turn (or a tile) to link to — e.g. a kanban
/// task card. Opening it shows the plugin's popout overlay via `plugin_show`.
public sealed record PluginCard(
    string PluginId,
    string CardId,
    string? DisplayText = null,
    JsonNode? Payload = null);

/// Injection/secret classification of a tool's output, severest finding winning. `Clean` is
/// the unflagged state and the ONLY one that shows the output unchanged; every other state is
/// a guarded one — withheld, or redacted — and must raise the safety card.
public sealed record ToolOutputRisk(
    string Risk,
    IReadOnlyList<string> Findings,
    bool Redacted = false);
