/*
 * Fetches the git worktree rows for one session over the gateway's RPC channel and reads them into
 * SessionWorktree values. Both constructors end in one delegate that takes a method name, a JSON
 * parameter object, a timeout and a cancellation token. FetchAsync builds the parameters and makes
 * a single call, then maps the worktrees array; a method-not-found reply becomes an empty list.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using Taltedex.Core.Net;
using Taltedex.Core.Rpc;

namespace Taltedex.Core.Workspace
{
    /// <summary>
    /// <c>session.worktrees</c> — git worktrees scanned off the session's
    /// checkout roots (Task 26).
    ///
    /// Read-only, like <see cref="WorkspaceHealthApi"/>: the app renders
    /// these rows but never creates, removes, or edits a worktree — that
    /// stays a terminal/agent job. A gateway that does not know this method
    /// resolves to an empty list rather than surfacing, so an older gateway
    /// simply shows nothing.
    /// </summary>
    public sealed class SessionWorktreesApi
    {
        /// <summary>
        /// Every request goes through this delegate, so a caller can substitute the transport. The
        /// RpcConnection constructor only forwards to RequestAsync.
        /// </summary>
        private readonly Func<string, JsonObject, TimeSpan, CancellationToken, Task<JsonNode>> _call;

        public SessionWorktreesApi(
            Func<string, JsonObject, TimeSpan, CancellationToken, Task<JsonNode>> call)
        {
            _call = call;
        }

        public SessionWorktreesApi(RpcConnection rpc)
            : this((m, p, t, c) => rpc.RequestAsync(m, p, t, c))
        {
        }

        /// <summary>
        /// Worktrees for the session's checkout roots, in the gateway's
        /// deterministic order. A gateway without the method yields an
        /// empty list.
        /// </summary>
        public async Task<List<SessionWorktree>> FetchAsync(
            string sessionId,
            string? profile = null,
            CancellationToken ct = default)
        {
            var p = new JsonObject { ["session_id"] = sessionId };
            // A null, empty or whitespace-only profile is left out of the request instead of being
            // sent as an empty string.
            if (!string.IsNullOrWhiteSpace(profile))
                p["profile"] = profile.Trim();

            JsonNode node;
            try
            {
                node = await _call(
                    "session.worktrees", p, TimeSpan.FromSeconds(15), ct)
                    .ConfigureAwait(false);
            }
            // An older gateway without the method resolves to an empty list.
            catch (GatewayException ex) when (ex.Code == "rpc" && ex.RpcCode == -32601)
            {
                // -32601 is the JSON-RPC method-not-found code. Any other failure, including other
                // RPC errors and timeouts, still propagates to the caller.
                return new List<SessionWorktree>();
            }

            // A missing worktrees array yields an empty list, and OfType drops any row that reads
            // back as null.
            return (J.Arr(node, "worktrees") ?? new JsonArray())
                .Select(SessionWorktree.Read)
                .OfType<SessionWorktree>()
                .ToList();
        }
    }
}
