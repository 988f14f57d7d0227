using System.Text.Json;
using System.Text.Json.Nodes;

namespace Taltedex.Core.Capabilities;

/// <summary>
/// One capability a connector grants once connected — a plain-English summary of a tool, paired with
/// Cinder's <c>cinder_connector_tools</c> output.
/// </summary>
/// <remarks>
/// <paramref name="Slug"/> is the tool's identity — Cinder's name for it. <paramref name="Name"/> is for
/// display. <paramref name="Facet"/> is the provider's own grouping for the tool.
/// <paramref name="Hints"/> and <paramref name="Categories"/> are provider hints and may be empty;
/// <paramref name="Deprecated"/> marks a tool Cinder reports as deprecated.
/// </remarks>
public sealed record ConnectorTool(
    string Slug,
    string Name,
    string Description,
    string Facet,
    IReadOnlyList<string> Hints,
    IReadOnlyList<string> Categories,
    bool Deprecated);

/// <summary>
/// Taltedex's catalogue of one connector's tools — what it can do once connected, from Cinder's
/// <c>cinder_connector_tools</c> output.
/// </summary>
/// <remarks>
/// <see cref="Stale"/> is carried on the result rather than as an exception, so callers branch on a value
/// rather than catching. When <see langword="true"/> the connector's account needs attention while the
/// catalogue is still returned.
/// </remarks>
public sealed record ConnectorToolsResult(
    string Connector,
    bool Stale,
    IReadOnlyList<ConnectorTool> Tools);
