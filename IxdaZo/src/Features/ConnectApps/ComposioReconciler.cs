/*
 * Runs a background loop that polls every two seconds and attaches the Composio server to each bot
 * the verified cache does not yet list. Start cancels any earlier loop and resets the shared retry
 * state before it launches a new one. KeySaved clears the back-off so the next poll can try at
 * once. Each pass prunes the cache to the current roster, waits for a roster change to settle,
 * reads the gateway record and session, and turns the server on where it is absent. Successes are
 * merged into the cache, and failures lengthen the wait until six tries are used.
 */
using System;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Taltedex.Core;
using Taltedex.Core.Composio;
using Taltedex.Core.Rpc;
using IxdaZo.Services;

namespace IxdaZo.Features.ConnectApps
{
    /// <summary>
    /// Keeps the Composio MCP server attached to every bot on the gateway. When the key is saved or the
    /// roster changes, bots that are not yet verified get the server turned on and are recorded in the
    /// verified cache.
    /// </summary>
    internal sealed class ComposioReconciler
    {
        public static ComposioReconciler Shared { get; } = new ComposioReconciler();

        /// <summary>
        /// _account keys both the key store and the verified cache, and Start sets it.
        /// </summary>
        private string _account = "";
        private CancellationTokenSource _loopCts;
        private volatile bool _hasKey;
        /// <summary>
        /// -1 means no roster has been seen yet, so the first non-empty roster always counts as a
        /// change.
        /// </summary>
        private int _rosterCount = -1;

        /// <summary>
        /// Counts failed passes since the last success; at 6 the loop stops trying until KeySaved
        /// or Start resets it.
        /// </summary>
        private int _tries;
        private DateTimeOffset? _retryAt;
        private DateTimeOffset? _changedAt;
        private readonly object _retryLock = new object();

        public void Start(TaltedexClient client)
        {
            // Cancelling first means the previous loop stops reading and writing these shared
            // fields once its delay ends.
            Stop();
            if (client == null) return;
            _account = client.AccountId;
            _hasKey = ConnectAppsFeature.KeyStore.Status(_account).Saved;
            lock (_retryLock) { _tries = 0; _retryAt = null; }
            _rosterCount = -1;
            _changedAt = DateTimeOffset.UtcNow;
            var cts = new CancellationTokenSource();
            _loopCts = cts;
            // Fire-and-forget; the loop ends when Stop or the next Start cancels this token.
            _ = RunLoopAsync(client, cts.Token);
        }

        public void Stop()
        {
            _loopCts?.Cancel();
            _loopCts = null;
        }

        public void KeySaved()
        {
            _hasKey = true;
            lock (_retryLock) { _retryAt = null; _tries = 0; }
        }

        private async Task RunLoopAsync(TaltedexClient client, CancellationToken ct)
        {
            var account = _account;
            while (!ct.IsCancellationRequested)
            {
                try { await Task.Delay(TimeSpan.FromSeconds(2), ct).ConfigureAwait(false); }
                catch (OperationCanceledException) { break; }

                // A skipped pass leaves every counter untouched and simply polls again two seconds
                // later.
                if (AppShutdown.Stopping || ComposioBotsGate.Applying || client.Rpc.State != ConnectionState.Open) continue;
                var api = Capabilities.CapabilitiesServices.Api;
                if (api == null || api.ReadOnly) continue;
                var bots = client.Bots;
                if (bots == null || bots.Count == 0) continue;

                if (bots.Count != _rosterCount)
                {
                    _rosterCount = bots.Count;
                    _changedAt = DateTimeOffset.UtcNow;
                }
                var ids = bots.Select(b => b.Name).ToList();
                var verified = ComposioLocalCache.PrunedVerified(
                    ComposioLocalCache.ReadStringSet(ComposioLocalCache.VerifiedKey(account)), ids);
                // The pruned set is written back on every pass, even when no bot is missing.
                ComposioLocalCache.WriteStringSet(ComposioLocalCache.VerifiedKey(account), verified);
                var missing = ids.Where(id => !verified.Contains(id)).ToList();
                if (missing.Count == 0) continue;

                // Let a roster change settle before deciding anything is missing.
                if (_changedAt is { } changed && DateTimeOffset.UtcNow - changed < TimeSpan.FromSeconds(2)) continue;
                // Honour the back-off after a failed attempt.
                DateTimeOffset? retryAtNow; lock (_retryLock) retryAtNow = _retryAt;
                if (retryAtNow is { } retryAt && DateTimeOffset.UtcNow < retryAt) continue;
                // Five failures wait 30, 60, 120, 240 and 480 seconds; after the sixth, attempts
                // stop.
                if (_tries >= 6 || !_hasKey) continue;

                try
                {
                    var gateway = new ComposioGateway(api);
                    var record = await gateway.RecordAsync(ct).ConfigureAwait(false);
                    // Only a record that covers all bots and carries a session id lets the loop
                    // proceed.
                    if (record == null || !record.AllBots || string.IsNullOrEmpty(record.SessionId))
                    {
                        // Not recorded yet; not a failure, just come back later.
                        _changedAt = null;
                        lock (_retryLock) _retryAt = DateTimeOffset.UtcNow.AddSeconds(60);
                        continue;
                    }

                    string secret = ConnectAppsFeature.KeyStore.ReadKey(account);
                    if (string.IsNullOrEmpty(secret)) { BackOff(); continue; }
                    using (var composio = new ComposioClient(ConnectAppsFeature.KeyStore, account))
                    {
                        var session = await composio.ReadSessionAsync(record.SessionId, ct).ConfigureAwait(false);
                        // done starts with the already verified names, so the merge below keeps
                        // them; Ordinal compares bot names exactly.
                        var done = new System.Collections.Generic.HashSet<string>(verified, System.StringComparer.Ordinal);
                        bool failed = false;
                        for (int i = 0; i < missing.Count && !ct.IsCancellationRequested; i += 2)
                        {
                            // Missing bots are handled in batches of two.
                            foreach (var profile in missing.Skip(i).Take(2))
                            {
                                try
                                {
                                    // A bot that already has the server is counted done without
                                    // calling TurnOnAsync.
                                    var existing = await gateway.ServerAsync(profile, ct).ConfigureAwait(false);
                                    if (existing == null)
                                        await gateway.TurnOnAsync(profile, secret, session.McpUrl, ct).ConfigureAwait(false);
                                    done.Add(profile);
                                }
                                catch (Exception) when (!ct.IsCancellationRequested) { failed = true; }
                            }
                        }
                        // The cache is read again here, so the union uses its current contents
                        // rather than the copy taken at the start of the pass.
                        var merged = ComposioLocalCache.ReadStringSet(ComposioLocalCache.VerifiedKey(account));
                        merged.UnionWith(done);
                        ComposioLocalCache.WriteStringSet(ComposioLocalCache.VerifiedKey(account), merged);
                        // One failed bot backs off the whole pass, but bots that succeeded are
                        // already saved and are skipped next time.
                        if (failed) { BackOff(); continue; }
                        lock (_retryLock) { _tries = 0; _retryAt = null; }
                    }
                }
                catch (OperationCanceledException) { break; }
                catch (Exception) { BackOff(); }
            }
        }

        private void BackOff()
        {
            lock (_retryLock)
            {
                _tries++;
                // The delay doubles with each try: _tries 1 gives 30 s, 2 gives 60 s, and 3 gives
                // 120 s.
                _retryAt = DateTimeOffset.UtcNow.AddSeconds(30 * Math.Pow(2, _tries - 1));
            }
        }
    }
}
