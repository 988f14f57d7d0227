/*
 * Two display-title string constants, and an interface for JSON requests sent over HTTP.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Text.Json.Nodes;
using Taltedex.Core.Rpc;
using Taltedex.Core.Shell;

namespace Taltedex.Core.Insights;

public static class CommandCenterNames
{
    public const string Page = "Status & Maintenance";
    public const string Usage = "Usage";
}

public interface IGatewayRest
{
    /// <summary>
    /// Implementations receive an HTTP method, path, query pairs, a JSON body and a timeout. Only
    /// the token has a default, so callers must pass everything else.
    /// </summary>
    System.Threading.Tasks.Task<JsonNode> JsonAsync(
        HttpMethod method,
        string path,
        System.Collections.Generic.IEnumerable<System.Collections.Generic.KeyValuePair<string, string>> query,
        JsonNode body,
        TimeSpan timeout,
        System.Threading.CancellationToken ct = default);
}
