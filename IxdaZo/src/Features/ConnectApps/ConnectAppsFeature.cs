/*
 * Adds the Connect Apps page to the shell's places and ties the shared reconciler to the app's
 * client, restarting it whenever the client changes. Register runs only once, and Open registers
 * before it navigates.
 */
using System.Linq;
using Taltedex.Core.Composio;
using IxdaZo.Services;
using IxdaZo.Shell;

namespace IxdaZo.Features.ConnectApps
{
    public static class ConnectAppsFeature
    {
        public const string PlaceId = "connect-apps";
        private static bool _registered;

        /// <summary>
        /// Automation runs get an in-memory key store, so keys saved there do not persist.
        /// </summary>
        internal static IComposioKeyStore KeyStore { get; } =
            Automation.AppOnly || Automation.Enabled ? (IComposioKeyStore)new MemoryComposioKeyStore() : new ComposioKeyStore(null);

        public static void Register()
        {
            // This guard keeps the ClientChanged handler from being subscribed more than once.
            if (_registered) return;
            _registered = true;

            if (Places.All.All(p => p.Id != PlaceId))
                Places.All.Add(new Place(PlaceId, "Connect Apps", "\uE703", "tools", typeof(ConnectAppsPage),
                    new[] { "composio", "connect", "apps", "gmail", "calendar", "slack", "github", "notion", "oauth" }));
            Places.Register(PlaceId, typeof(ConnectAppsPage));

            AppState.ClientChanged += ComposioReconciler.Shared.Start;
            // Starts at once for a client that already exists, since the event fires only on later
            // changes.
            if (AppState.Client is { } client) ComposioReconciler.Shared.Start(client);
        }

        public static void Open()
        {
            Register();
            Navigator.Open(PlaceId, null);
        }
    }
}
