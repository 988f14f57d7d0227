using System.Text.Json;

namespace Taltedex.Core.Capabilities;

/// <summary>
/// One row of Taltedex's connector roster, flattened for the screens so shells never parse the JSON shape.
/// </summary>
/// <remarks>
/// <para>
/// <paramref name="Slug"/> is the connector's identity, <em>not</em> a display string.
/// </para>
/// <para>
/// <paramref name="LogoUrl"/> is the catalog's URL for the connector's logo.
/// </para>
/// </remarks>
public sealed record ConnectorCatalogRow(
    string Slug,
    string Name,
    string Description,
    string Category,
    string LogoUrl);
