/*
 * Holds the composer's process-wide stores and runs one pair of preference syncs for the signed-in
 * account. Activated builds a gateway model-preferences sync and a UI-preferences sync for a
 * client. It links them so that an adoption in either marks the other's local state changed, and
 * it subscribes to the client's roster changes so both re-run. Ended tears the pair down.
 * FlushForQuitAsync pushes pending changes before it calls Ended, and SignedOut also forgets every
 * stored trace of the account. The client and sync fields are always swapped together under
 * SyncLock, while the sync work runs outside the lock.
 */
using Taltedex.Core;
using Taltedex.Core.Composer;
using static Taltedex.Core.Insights.TileSync;
using Taltedex.Core.Model;
using Taltedex.Core.Settings;
using Taltedex.Core.Transcripts;
using Taltedex.Core.Voice;
using IxdaZo.Services;
using IxdaZo.Shell;
using Microsoft.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Documents;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Shapes;
using System;
using System.Collections.Concurrent;
using System.IO;
using Path = System.IO.Path;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace IxdaZo.Features.Composer;

public static class ComposerServices
{
    /// <summary>
    /// A single JSON-backed key-value file: the prompt library, every account's ModelPrefs and the
    /// UI preferences sync all read and write through it.
    /// </summary>
    public static IKeyValueStore Store { get; } = new JsonFileStore(Path.Combine(AppPaths.Root, "composer.json"));

    public static PromptLibrary Prompts { get; } = new(Store);

    public static ModelsDevCache ModelsDev { get; } = new(Path.Combine(AppPaths.Root, "models-dev-prices.json"));

    public static ProviderPrefsStore ProviderPrefs { get; } = new(Path.Combine(AppPaths.Root, "provider-prefs"));

    // account-scoped model/reasoning choices - what each bot messages with and at what reasoning
    public static ModelPrefs Prefs(string account) => new(account, Store);

    // One cross-device sync per active account. The gateway lane mirrors the model preferences; the UI preferences sync also
    // mirrors into a local channel unless the app runs in Automation App Only mode.
    private static ModelPrefsGatewaySync _gatewaySync;
    private static UiPreferencesSync _uiPrefsSync;
    // which account the syncs above serve, and that account's client. The syncs belong to the signed-in session, not to the process: a sync
    // left over from the previous session would keep pulling and pushing under credentials that are gone.
    private static TaltedexClient _syncClient;
    static readonly object SyncLock = new();

    static string SyncStatePath(string accountId)
    {
        // The account id is hashed with SHA-256 and cut to its first 16 lowercase hex characters,
        // so the file name is stable without holding the raw id. The same id always yields the
        // same path, which is how SignedOut finds the file to forget.
        var hash = Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(accountId)))
            .ToLowerInvariant()[..16];
        return Path.Combine(AppPaths.Root, "sync", $"model-prefs-{hash}.json");
    }

    /// Presence flips and account changes rebuild the roster; the defaults must follow within seconds, not on
    /// the next reconnect, or a bot the server has just moved off the account keeps getting chats sent to it.
    static void OnRosterChanged()
    {
        ModelPrefsGatewaySync sync;
        UiPreferencesSync ui;
        // Take a snapshot of the fields under the lock, then do the work outside it so a slow sync
        // never holds SyncLock.
        lock (SyncLock) { sync = _gatewaySync; ui = _uiPrefsSync; }
        // The gateway re-sync runs on the thread pool and its errors are swallowed, so a failed
        // sync never reaches whoever raised the roster event.
        if (sync is not null) _ = Task.Run(async () =>
        { try { await sync.SyncAsync(); } catch (Exception) { } });
        // The UI pull is started without awaiting its task.
        ui?.PullNowAsync(false);
    }

    /// App quit is a promise: this machine's current preferences must reach the account even when the debounce has not
    /// elapsed.
    internal static async Task FlushForQuitAsync()
    {
        UiPreferencesSync ui; ModelPrefsGatewaySync gw;
        lock (SyncLock) { gw = _gatewaySync; ui = _uiPrefsSync; }
        // Both flushes share one three-second budget. If the gateway flush takes 2.5 s, the UI
        // flush gets only the last 0.5 s. A timeout or failure in either is caught, so quitting
        // always goes on to Ended.
        using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(3));
        try { if (gw is not null) await gw.FlushNowAsync(cts.Token); }
        catch (Exception) { }
        try { if (ui is not null) await ui.FlushNowAsync(cts.Token); }
        catch (Exception) { }
        // Once flushed, the syncs are stopped so that nothing keeps running for the quitting
        // session.
        Ended();
    }

    /// Stop every per-account preference sync - its roster subscription and the syncs themselves. The next account's sync is built by
    /// `Activated`.
    internal static void Ended()
    {
        TaltedexClient client;
        ModelPrefsGatewaySync gatewaySync;
        UiPreferencesSync ui;
        // The fields are read and cleared in one locked step, so a concurrent roster change or
        // flush sees either the whole old set or nulls, never a mix.
        lock (SyncLock) { client = _syncClient; gatewaySync = _gatewaySync; ui = _uiPrefsSync; _syncClient = null; _gatewaySync = null; _uiPrefsSync = null; }
        // Unsubscribes from the same client that Activated subscribed to, which was captured
        // before the field was cleared.
        if (client is not null) client.BotsChanged -= OnRosterChanged;
        ui?.Dispose();
        gatewaySync?.Dispose();
    }

    internal static void SignedOut(string accountId)
    {
        // The running syncs are stopped only if they serve the account that is signing out.
        if (_syncClient?.AccountId == accountId) Ended();
        // Every per-account record is then dropped: model prefs, provider prefs, UI sync records,
        // the hashed gateway state file and the account's model catalog cache entry.
        ModelPrefs.Forget(accountId, Store);
        ProviderPrefs.Forget(accountId);
        UiPreferencesSync.Forget(accountId, Store);
        ModelPrefsGatewaySync.ForgetState(SyncStatePath(accountId));
        ModelCatalogCache.Shared.Forget(accountId);
    }

    internal static void Activated(TaltedexClient client)
    {
        Ended(); // one owner at a time; a second client cannot appear without the previous one going
        var accountId = client.AccountId;
        // hydrate ProviderPrefs from the store before anything reads it.
        ProviderPrefs.Load(accountId);
        var prefs = Prefs(accountId);
        // The gateway sync reaches the server through an Rpc adapter that passes all four of its
        // arguments unchanged to client.Rpc.RequestAsync.
        var gatewaySync = new ModelPrefsGatewaySync(
            new Rpc((method, p, t, ct) => client.Rpc.RequestAsync(method, p, t, ct)),
            accountId,
            prefs,
            ProviderPrefs,
            SyncStatePath(accountId));
        var uiChannel = new GatewayUiPreferencesChannel(client.Session);
        IUiPreferencesChannel localChannel = Automation.AppOnly ? null : new LocalUiPreferencesChannel(null);
        var uiSync = new UiPreferencesSync(accountId, prefs, ProviderPrefs, ModelCatalogCache.Shared, Store, uiChannel, localChannel);
        // Adopting a pulled UI record marks the model-lane sync's local state changed; a model adoption tells the UI sync its local
        // state changed.
        uiSync.Adopted += () => gatewaySync.MarkLocalChanged();
        gatewaySync.Adopted += uiSync.LocalChanged;
        // The fields are published only after both syncs and their links exist, so a roster change
        // or a quit never sees a half-built pair.
        lock (SyncLock) { _syncClient = client; _gatewaySync = gatewaySync; _uiPrefsSync = uiSync; }
        // Presence flips and account changes rebuild the roster, so the defaults must re-run on that signal.
        client.BotsChanged += OnRosterChanged;
        // The first gateway sync runs in the background with its errors swallowed, and the UI sync
        // starts straight away, so activation never waits on the network.
        _ = Task.Run(async () => { try { await gatewaySync.SyncAsync(); } catch (Exception) { } });
        uiSync.Start();
    }
}
