using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Taltedex.Core;
using Taltedex.Core.Jobs;
using IxdaZo.Services;

namespace IxdaZo.Features.Jobs
{
    /// The feature's singletons and the one collaborator it borrows — bot names and avatars.
    public static class JobsServices
    {
        private static readonly object Gate = new();
        private static JobsStore? _store;
        private static TaltedexClient? _client;

        public static string CacheDirectory(string accountKey) => Path.Combine(
            AppPaths.Root, "pages", new string(accountKey.Select(c => char.IsLetterOrDigit(c) ? c : '_').ToArray()));

        /// One store for the connected account. Constructing it subscribes to change
        /// events and starts the backstop cadence, so creation is lazy and deliberate.
        public static JobsStore? Store => For(AppState.Client);

        /// The store for a specific client. The sidebar counts jobs while signed OUT
        /// (the sweeping nudge is account-independent), and those reads must hit the
        /// account's own cache — not touch whatever client happens to be current later.
        public static JobsStore? For(TaltedexClient? client)
        {
            if (client is null) return null;
            lock (Gate)
            {
                // For the same client the store is reused. For another client the old store is
                // torn down first.
                if (_client == client && _store is not null) return _store;
                // This must run before _client is reassigned, because it unsubscribes through the
                // old client's Rpc.
                DropLocked();
                _client = client;
                _store = new JobsStore(new JobsApi(client.Session),
                    new JobsDiskCache(CacheDirectory(client.AccountId)));
                // DropLocked removes these subscriptions, so every handler added here needs a
                // matching removal there.
                client.Rpc.Event += OnEvent;
                client.Rpc.Reconnected += OnReconnected;
                _store.StartBackstop();
                AppLog.Note("jobs", "store ready");
                return _store;
            }
        }

        /// The client changed. "Use" rather than "start": when signed OUT, a store already
        /// bound to a previous client must be DROPPED — its api session and cache directory
        /// belong to the signed-out account, and the unconditional singleton below would
        /// otherwise keep serving them.
        public static void Use(TaltedexClient? client)
        {
            if (client is null) { Drop(); return; }
            For(client);
        }

        public static void Drop()
        {
            lock (Gate) { DropLocked(); }
        }

        private static void DropLocked()
        {
            if (_client is not null)
            {
                _client.Rpc.Event -= OnEvent;
                _client.Rpc.Reconnected -= OnReconnected;
            }
            _store?.Dispose();
            _store = null;
            _client = null;
        }

        private static void OnEvent(Taltedex.Core.Rpc.RpcEvent e)
        {
            if (e.Type == "cron.changed") _store?.CronChanged();
        }

        /// <summary>
        /// If there is no client, or the ready payload gives no value for change_events, the store
        /// is told change events are on.
        /// </summary>
        private static void OnReconnected(bool _) =>
            _store?.GatewayReady(_client?.Rpc.ReadyPayload.Bool("change_events") ?? true);

        // Not persisted: opening the page always lands on All.
        private static readonly Dictionary<string, string> Scopes = new();

        /// <summary>
        /// An account with no scope set reads as "all".
        /// </summary>
        public static string Scope(string account) => Scopes.GetValueOrDefault(account, "all");
        public static void SetScope(string account, string scope) => Scopes[account] = scope;

        // The Profiles page's own definition.
        public static List<Taltedex.Core.Model.Bot> Bots()
        {
            IReadOnlyList<Taltedex.Core.Model.Bot> bots = AppState.Client?.Bots ?? Array.Empty<Taltedex.Core.Model.Bot>();
            var profiles = new List<Taltedex.Core.Model.Bot>();
            // Default bots come first, even when hidden. Other bots are listed only when not
            // hidden.
            profiles.AddRange(bots.Where(b => b.IsDefault));
            profiles.AddRange(bots.Where(b => !b.IsDefault && !b.Hidden));
            return profiles;
        }

        /// <summary>
        /// A name missing from Bots() shows as itself, except "default", which shows as "Taltedex".
        /// </summary>
        public static string BotName(string profile) =>
            Bots().FirstOrDefault(b => b.Name == profile)?.DisplayName
            ?? (profile == "default" ? "Taltedex" : profile);

        public static Taltedex.Core.Model.Bot? Bot(string profile) => Bots().FirstOrDefault(b => b.Name == profile);
    }
}
