/*
 * Immutable records for one connector's list row and for whether a connector list was available.
 */
namespace Taltedex.Core.Capabilities;

public sealed record ConnectorListRow(
    string Connector,
    bool Enabled,
    bool Connected,
    string ConnectionStatus,
    string StatusReason,
    IReadOnlyList<string> GatewayDisabledTools);

public sealed record ConnectorListResult(bool Available, IReadOnlyList<ConnectorListRow> Connectors);
