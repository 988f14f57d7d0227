/*
 * The config API, with reads of current config and defaults and a save of a JSON object patch, all
 * cancellable.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;

namespace Taltedex.Core.Settings;

public interface IGatewayConfigApi
{
    Task<JsonNode> ConfigAsync(CancellationToken ct = default);
    Task<JsonNode> DefaultsAsync(CancellationToken ct = default);
    Task SaveConfigAsync(JsonObject patch, CancellationToken ct = default);
}
