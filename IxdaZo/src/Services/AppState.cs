/*
 * Holds the process-wide services and the one current client, and moves that client through its
 * lifetimes. Adopt installs a client for a session, and SwitchToAsync resumes another saved
 * account and adopts it. SignOutAsync purges and signs out the current account, EndedAsync drops a
 * client that stopped on its own, and CloseGatewayForQuitAsync tears it down at quit. Each path
 * unhooks ParkRoster from the client it lets go. Apart from the quit path, each then raises
 * ClientChanged with the new Client, which is null after sign-out or an ended session.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Runtime.ExceptionServices;
using System.Threading;
using System.Threading.Tasks;
using IxdaZo.Features.Attachments;
using IxdaZo.Features.Briefs;
using IxdaZo.Features.Browser;
using IxdaZo.Features.Composer;
using IxdaZo.Features.Jobs;
using IxdaZo.Features.PhoneCalls;
using IxdaZo.Features.Tasks;
using IxdaZo.Features.Voice;
using Taltedex.Core;
using Taltedex.Core.Auth;
using Taltedex.Core.Chat;
using Taltedex.Core.Gateways;
using Taltedex.Core.Net;
using Taltedex.Core.Sessions;

namespace IxdaZo.Services;

// Process-wide state shared by pages: the token store and the single client. The client is rebuilt on each sign-in.
public static class AppState
{
    public static ITokenStore Store { get; } = Automation.AppOnly ? new MemoryTokenStore() : new CredentialLockerStore();
    public static FileTranscriptCache Cache { get; } = new(AppPaths.Transcripts);

    /// <summary>
    /// Set only by Adopt and cleared only by SignOutAsync and EndedAsync; CloseGatewayForQuitAsync
    /// disposes the client but leaves the field set.
    /// </summary>
    public static TaltedexClient? Client { get; private set; }
    public static event Action<TaltedexClient?>? ClientChanged;

    // One sign-in service for the whole process.
    public static SignIn SignIn { get; } = new(Store);

    // The accounts that may be signed in at once.
    public static GatewayHub Gateways { get; } = new(Store, new FileParkedRosters(AppPaths.Lists));

    // The last chat opened per gateway, kept in a plain file.
    public static LaunchChatMemory LaunchChat { get; } = new(Path.Combine(AppPaths.Root, "launch-chat.json"));

    // Sends that did not land, kept per account.
    public static LostSends LostSends { get; } = new(AppPaths.Root);

    /// <summary>The account chat and jobs run against: the current client's account, or null when no client is set.</summary>
    public static StoredAccount? Account => Client is { } client ? Gateways.Saved().Find(client.AccountId) ?? client.Session.Account : null;

    /// <summary>
    /// The new client is wired to the shared cache, lost sends and sent titles, then made the
    /// current gateway and announced. The previous client is unhooked and disposed without waiting.
    /// </summary>
    public static TaltedexClient Adopt(GatewaySession session)
    {
        // Captured before it is replaced, so the outgoing client can be let go below.
        var outgoing = Client;
        VoiceMemosFeature.SignedIn(session.Account.Key);

        SentTitles.Shared.NoteFixedPairs();
        Client = new TaltedexClient(session, Cache) { LostSends = LostSends, SentTitles = SentTitles.Shared };
        ComposerServices.Activated(Client);

        // The word for "your gateway" is this account's title while it is the account in force,
        // unless it still carries the default title.
        Gateways.CurrentKey = session.Account.Key;
        var title = Gateways.CurrentTitle;
        // A title of "Home" becomes the gateway name, while an empty title or the default "Your
        // Gateway" sets it to null.
        Taltedex.Core.Gateways.HostWord.GatewayName = title.Length > 0 && title != "Your Gateway" ? title : null;

        Client.BotsChanged += ParkRoster;
        // The HResult is printed as eight uppercase hex digits, next to the exception type and the
        // declaring type and name of the throwing method.
        Client.Rpc.ListenerFailed += (name, e) => AppLog.Note("rpc", $"a {name} listener threw {e.GetType().Name} (0x{e.HResult:X8}) in {e.TargetSite?.DeclaringType?.Name}.{e.TargetSite?.Name}");
        Client.Rpc.Dropped += why => AppLog.Note("rpc", "link dropped: " + why);

        // The client just replaced drops its roster subscription and is disposed in the background.
        if (outgoing is not null)
        {
            outgoing.BotsChanged -= ParkRoster;
            // The discard lets Adopt return before the old client finishes disposing, and any
            // exception from that dispose is not observed here.
            _ = outgoing.DisposeAsync().AsTask();
        }

        Gateways.AccountsChanged();
        AppLog.Note("account", $"using a gateway ({(session.IsQuavavan ? "quavavan" : "password")})");
        // Raised last, so subscribers already see the new Client, CurrentKey and gateway name.
        ClientChanged?.Invoke(Client);
        return Client;
    }

    /// <summary>
    /// Closes the browser and phone call windows, flushes the composer, then disposes the client.
    /// </summary>
    internal static async Task CloseGatewayForQuitAsync()
    {
        BrowserFeature.CloseForQuit();
        PhoneCallsFeature.CloseForQuit();
        // The composer is flushed while the client is still alive, before it is disposed below.
        await ComposerServices.FlushForQuitAsync();
        if (Client is { } client)
        {
            client.BotsChanged -= ParkRoster;
            await client.DisposeAsync();
        }
    }

    // Named so the subscribe and the unsubscribes are recognisable as a pair.
    static void ParkRoster()
    {
        // With no client or no roster yet, nothing is parked; otherwise the roster is stored under
        // the client's account id.
        if (Client is { } client && client.Bots is { } bots)
        {
            Gateways.Park(client.AccountId, bots);
        }
    }

    // Signing out of one gateway keeps any other saved one: this account's data is purged, and the next
    // saved account (null when none is left) is returned so the caller can decide whether to switch to it.
    public static async Task<StoredAccount?> SignOutAsync()
    {
        if (Client is not { } client)
        {
            return null;
        }

        // The client goes first, so nothing reaches it while it is torn down.
        Client = null;
        client.BotsChanged -= ParkRoster;
        var key = client.AccountId;

        VoiceMemosFeature.SignedOut(key);

        // Local data is purged before the session's own sign-out is awaited, so the purge has
        // already happened if that call throws.
        Purge(key);
        ExceptionDispatchInfo? failed = null;
        try
        {
            await client.Session.SignOutAsync();
        }
        catch (Exception e)
        {
            failed = ExceptionDispatchInfo.Capture(e);
        }
        await client.DisposeAsync();

        var rest = Gateways.Saved();
        StoredAccount? next = null;
        // With saved accounts A, B and C, signing out B leaves A and C, writes them back and
        // returns A. If B is the only saved account, next stays null and nothing is written here.
        if (rest.Accounts.Count > 1)
        {
            rest.Remove(key);
            next = rest.Accounts.FirstOrDefault();
            Store.Write(rest.ToJson());
        }

        // CurrentKey is cleared in both cases, so no account is marked current even when a next
        // one is returned.
        Gateways.CurrentKey = null;
        Gateways.AccountsChanged();

        Taltedex.Core.Gateways.HostWord.GatewayName = null;
        AppLog.Note("account", "signed out");
        ClientChanged?.Invoke(Client);
        failed?.Throw();
        return next;
    }

    /// <summary>
    /// The client stopped answering on its own. Unlike sign-out, the token, lists, files and memos are
    /// untouched, so the sign-in screen can still resume this gateway.
    /// </summary>
    public static async Task EndedAsync()
    {
        if (Client is not { } client)
        {
            return;
        }

        // Nothing may see the dead client.
        Client = null;
        client.BotsChanged -= ParkRoster;

        VoiceMemosFeature.Ended();
        ComposerServices.Ended();

        await client.DisposeAsync();
        Gateways.AccountsChanged();
        ClientChanged?.Invoke(Client);
    }

    /// <summary>
    /// Fans one account key out to the transcript cache, the launch-chat memory, each feature's
    /// sign-out hook and the lost sends, in this fixed order.
    /// </summary>
    public static void Purge(string key)
    {
        Cache.Purge(key);
        LaunchChat.Forget(key);
        AttachmentsFeature.SignedOut(key);
        JobsFeature.SignedOut(key);
        VoiceMemosFeature.Forget(key);
        ComposerServices.SignedOut(key);
        BrowserFeature.SignedOut(key);
        BriefsFeature.SignedOut(key);
        TasksFeature.SignedOut(key);
        LostSends.Purge(key);
    }

    /// <summary>
    /// Makes a signed-in gateway the one this client talks to - nothing is signed out and nothing is
    /// purged, so switching back is as quick as switching away.
    /// </summary>
    /// <exception cref="GatewayNeedsSignInException">The saved session could not be restored - nothing has switched yet.</exception>
    public static async Task<TaltedexClient> SwitchToAsync(string key, CancellationToken stop = default)
    {
        // Once BeginSwitch returns, EndSwitch runs exactly once. It is called with true just
        // before Adopt, or with false from the finally block on cancel, shutdown or a failed
        // resume.
        var account = Gateways.BeginSwitch(key);
        var switched = false;

        try
        {
            // A short, cancellable settle before the saved session is resumed.
            await Task.Delay(60, stop);

            // Catches a cancel that arrives after the delay completes; a cancel during the delay
            // already throws from Task.Delay.
            stop.ThrowIfCancellationRequested();
            if (AppShutdown.Stopping)
            {
                throw new OperationCanceledException(stop);
            }

            var session = SignIn.Resume(account);
            if (session is null)
            {
                throw new GatewayNeedsSignInException(account);
            }

            // The outgoing client's roster is parked before the client is replaced.
            ParkRoster();
            // Set before EndSwitch(true) so the finally block does not end the switch a second
            // time, even if Adopt throws.
            switched = true;
            Gateways.EndSwitch(switched: true);
            var replacement = Adopt(session);
            AppLog.Note("gateways", "switched gateway");
            return replacement;
        }
        finally
        {
            if (!switched)
            {
                Gateways.EndSwitch(switched: false);
            }
        }
    }
}
