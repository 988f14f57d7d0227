using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

using IxdaZo.Features.Attachments;
using IxdaZo.Features.Browser;
using IxdaZo.Features.Composer;
using IxdaZo.Features.Jobs;
using IxdaZo.Features.PhoneCalls;

using Taltedex.Core;
using Taltedex.Core.Gateways;
using Taltedex.Core.Auth;
using Taltedex.Core.Chat;
using Taltedex.Core.Net;
using Taltedex.Core.Sessions;

namespace IxdaZo.Services;

/// <summary>Process-wide connection state. The token store is platform storage;
/// the session lives in the one shared core. Switch through
/// <see cref="Adopt"/>; reading <see cref="Client"/> first invites a stale
/// client on the new account.</summary>
public static class AppState
{
    /// <summary>
    /// In app-only automation runs, tokens live in memory and are gone when the process ends.
    /// </summary>
    public static ITokenStore Store { get; } = Automation.AppOnly
        ? new MemoryTokenStore()
        : new CredentialLockerStore();

    /// <summary>The on-disk transcript store, seeded with what earlier
    /// launches showed. Outlives clients; sign-out purges only that
    /// account's part of it.</summary>
    public static Taltedex.Core.Chat.FileTranscriptCache Cache { get; } = new(AppPaths.Transcripts);

    /// <summary>The one sign-in service for this process.</summary>
    public static SignIn SignIn { get; } = new(Store);

    /// <summary>Every gateway on this machine: who's saved, who's signed in
    /// now, and their rosters parked on disk between visits.</summary>
    public static GatewayHub Gateways { get; } =
        new(Store, new FileParkedRosters(AppPaths.Lists));

    /// <summary>The last model chosen per gateway, to prefill the next new
    /// chat; saved under the app's root folder.</summary>
    public static LaunchChatMemory LaunchChat { get; } =
        new(System.IO.Path.Combine(AppPaths.Root, "launch-chat.json"));

    /// <summary>Sends that never reached a proven server home, held until a
    /// later launch or establish can retry them (plus sends seen rejected).</summary>
    public static LostSends LostSends { get; } = new(AppPaths.Root);

    /// <summary>The signed-in client, or null: signed out, never signed in,
    /// or a switch in flight. Pages read this and tolerate a null client.</summary>
    public static TaltedexClient? Client { get; private set; }

    /// <summary>Fires whenever <see cref="Client"/> changes: a switch
    /// completing, a sign-out finishing. The shell listens so the navigation
    /// can rebind and catch up; nothing else needs to.</summary>
    public static event Action<TaltedexClient?>? ClientChanged;

    /// <summary>The account being shown, with the gateway's current name:
    /// the saved one can lag behind an install-wide rename.</summary>
    public static StoredAccount? Account
    {
        get
        {
            var client = Client;
            if (client is null) return null;
            // The saved record wins for its current name. An account missing from the saved list
            // falls back to the one the session holds.
            return Gateways.Saved().Find(client.AccountId) ?? client.Session.Account;
        }
    }

    /// <summary>Makes a session the shown account: builds its client and
    /// retires the rest. Returns the new client; the caller pushes it into
    /// the shell.</summary>
    public static TaltedexClient Adopt(GatewaySession session)
    {
        // Captured before Client is replaced, so the old client can be unhooked and disposed after
        // the new one is wired.
        var previous = Client;

        // The memo interlock's baseline, recorded at this same adopt, before the client is
        // built or its socket opens.
        MemoApp.SignedIn(session.Account.Key);

        // Title pairs noted for the previous gateway don't shape the next one's chats.
        SentTitles.Shared.NoteFixedPairs();

        Client = new TaltedexClient(session, Cache) { LostSends = LostSends, SentTitles = SentTitles.Shared };

        Gateways.CurrentKey = session.Account.Key;
        string label = Gateways.CurrentTitle;
        // An empty title or the default "Your Gateway" counts as no name, so the name is cleared
        // rather than set to either.
        Taltedex.Core.Gateways.HostWord.GatewayName = label.Length > 0 && label != "Your Gateway" ? label : null;

        // The client starts empty. Park a roster once, the instant it is whole
        // (connected live or restored), and that account can open with no
        // connection: reconnect later, then send or queue.
        Client.BotsChanged += ParkRoster;
        Client.Rpc.ListenerFailed += (name, e) => AppLog.Note("rpc",
            $"a {name} listener threw {e.GetType().Name} (0x{e.HResult:X8}) in {e.TargetSite?.DeclaringType?.Name}.{e.TargetSite?.Name}");
        Client.Rpc.Dropped += why => AppLog.Note("rpc", "link dropped: " + why);

        // Unhook before disposing. ParkRoster reads the current Client, so a late roster event
        // from the old client would park the new account's roster.
        if (previous is not null)
        {
            previous.BotsChanged -= ParkRoster;
            // Disposal is not awaited; Adopt returns while the old client is still closing.
            _ = previous.DisposeAsync().AsTask();
        }
        Gateways.AccountsChanged();
        AppLog.Note("account", "using a gateway ("
            + (session.IsQuavavan ? "quavavan" : "password") + ")");
        ClientChanged?.Invoke(Client);
        return Client;
    }

    /// <summary>Quit-time close of the gateway connection: the browser and call
    /// features close theirs first, then the client is disposed. Unlike SignOutAsync,
    /// Client is deliberately not detached or nulled here: the process is ending,
    /// not switching.</summary>
    internal static async System.Threading.Tasks.Task CloseGatewayForQuitAsync()
    {
        // Before anything else tied to this client: the browser's and the call
        // feature's connections end while this client's is still open.
        BrowserFeature.CloseForQuit();
        // These close even when there is no client, because the null check comes after them.
        PhoneCallsFeature.CloseForQuit();

        var client = Client;
        if (client is null) return;
        // Unhooked so disposal can't trigger a park. Client stays set because the process is
        // ending.
        client.BotsChanged -= ParkRoster;
        await client.DisposeAsync();
    }

    static void ParkRoster()
    {
        var c = Client;
        // Nothing is parked until the client holds a roster.
        if (c?.Bots is { } b)
            Gateways.Park(c.AccountId, b);
    }

    /// <summary>Signs out: rosters off disk, connection closed, token
    /// forgotten. Other gateways' saved tokens remain; this is the active
    /// one. When another remains its account is returned,
    /// so no launch is needed.</summary>
    public static async Task<StoredAccount?> SignOutAsync()
    {
        var client = Client;
        if (client is null) return null;

        // Cleared before any await, so code running during the sign-out already sees no client.
        Client = null;
        client.BotsChanged -= ParkRoster;
        string key = client.AccountId;
        MemoApp.SignedOut(key);
        // Local data is deleted before the network sign-out, so it is gone even if that call
        // throws.
        Purge(key);

        try
        {
            await client.Session.SignOutAsync();
        }
        catch (Exception e)
        {
            AppLog.Note("account", "network sign-out failed: " + e.GetType().Name);
        }
        await client.DisposeAsync();

        var saved = Gateways.Saved();
        StoredAccount? next = null;
        // Only when another account is saved is the list rewritten and an account returned. With
        // three saved, this one is removed and the first of the remaining two is offered; with one
        // saved, null comes back.
        if (saved.Accounts.Count > 1)
        {
            // Other gateways' tokens stay; the first one left is the one
            // to offer next.
            saved.Remove(key);
            next = saved.Accounts.FirstOrDefault();
            Store.Write(saved.ToJson());
        }

        Gateways.CurrentKey = null;
        Gateways.AccountsChanged();
        Taltedex.Core.Gateways.HostWord.GatewayName = null;
        AppLog.Note("account", "signed out");
        // This passes null, the now-empty Client.
        ClientChanged?.Invoke(Client);
        return next;
    }

    /// <summary>Ends the session after the gateway superseded it.
    /// Closes the client and leaves <see cref="Client"/> null; the shell's
    /// <see cref="ClientChanged"/> handler then shows the sign-in pane,
    /// same as after <see cref="SignOutAsync"/>.</summary>
    public static async Task EndedAsync()
    {
        var client = Client;
        if (client is null) return;

        // Cleared before the dispose is awaited, as in SignOutAsync.
        Client = null;
        client.BotsChanged -= ParkRoster;
        MemoApp.Ended();

        await client.DisposeAsync();
        Gateways.AccountsChanged();
        ClientChanged?.Invoke(Client);
    }

    /// <summary>Deletes one account's local data: saved transcripts, the
    /// record of chats it started, attachment drafts, its jobs' settled
    /// states, memos, browser data, and queued sends.</summary>
    public static void Purge(string key)
    {
        Cache.Purge(key);
        LaunchChat.Forget(key);
        AttachmentsFeature.SignedOut(key);
        JobsFeature.SignedOut(key);
        MemoApp.Forget(key);
        BrowserFeature.SignedOut(key);
        LostSends.Purge(key);
    }

    /// <summary>Makes another remembered gateway current, keeping this one
    /// remembered: parks this one's roster, then builds that one's client
    /// from *its* token. Returns the new client for the caller to push into
    /// the shell. Throws when that gateway needs signing in again; the
    /// user can sign back in to it, or cancel and stay here.</summary>
    public static async Task<TaltedexClient?> SwitchToAsync(string key, CancellationToken stop = default)
    {
        var account = Gateways.BeginSwitch(key);
        // The finally block ends the switch as failed on every exit before success: cancellation,
        // shutdown, or a gateway that needs sign-in.
        bool switched = false;
        try
        {
            // Give a listener's teardown a turn to finish before the old client
            // is disposed beside it.
            await Task.Delay(60, stop);
            // This covers a cancel that arrives after the delay has already completed.
            stop.ThrowIfCancellationRequested();

            // Shutdown started during the wait. Become canceled; never finish
            // behind a closing client.
            if (AppShutdown.Stopping) throw new OperationCanceledException(stop);

            // A null resume means the token can't be used, so this throws and the finally block
            // ends the switch as failed.
            var session = SignIn.Resume(account)
                ?? throw new GatewayNeedsSignInException(account);

            // Park before leaving: the roster we're holding now is still ours,
            // and parking it is what makes first paint instant next time.
            ParkRoster();
            // Set before Adopt, so an exception from Adopt can't lead to a second EndSwitch call.
            switched = true;
            Gateways.EndSwitch(true);

            var client = Adopt(session);
            AppLog.Note("gateways", "switched gateway");
            return client;
        }
        finally
        {
            if (!switched) Gateways.EndSwitch(false);
        }
    }

}
