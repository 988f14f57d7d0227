namespace Taltedex.Core.Capabilities;

/// <summary>Why a connector step failed, as the gateway names it (<see cref="ConnectorErrorReasons"/> maps the wire words).</summary>
public enum ConnectorErrorReason
{
    InvalidParams,
    NotOwner,
    UnsupportedRuntime,
    ConnectorRequestFailed,
    InvalidConnectorResponse,
    UnknownTarget,
    LinkStillValid,
    ReissueRefused,
    UnknownOperation,
    InvalidAnswer,
    NeedsQuavavanAuth,
    ConnectorNotFound,
    ToolsUnavailable,
    ConnectorsUnavailable,
    CatalogUnavailable,
    AccountsUnavailable,
    ConnectionNotFound,
    PolicyUnavailable,
    PolicyConflict,
    ForbiddenScope,
    OrgRequired,
    OrgAccessDenied,
    InvalidPolicy,
    AliasTaken,
    ConnectionPending,
    RevocationFailed,
}
