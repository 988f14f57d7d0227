/*
 * ScreenSetupChat adapts a live composer to IScreenSetupChat and reads profile, runtime id and
 * queued state through its session. ScreenSetupRequester drives one setup request. RequestAsync
 * routes through the ledger keyed by account and profile, while RunAsync calls Run directly. Run
 * closes covers, opens the bot chat if needed and polls for it, and skips the request when the
 * ledger says it is already there. Otherwise it loads and attaches the bundle and sends it only if
 * the same session and runtime are still open. Once an account is known, failures go to the host's
 * Failed instead of being returned.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Taltedex.Core.Composer;

namespace Taltedex.Core.Screen;

/// <summary>Setup chat edge backed by a live composer.</summary>
public sealed class ScreenSetupChat : IScreenSetupChat
{
    public ScreenSetupChat(ChatComposer composer, bool isBotChat)
    {
        Composer = composer;
        IsBotChat = isBotChat;
    }

    public ChatComposer Composer { get; }
    public object Session => Composer.Session;
    public string Profile => Composer.Session.Profile;
    public bool IsBotChat { get; }
    public string RuntimeId => Composer.Session.RuntimeId;
    public bool HasQueuedSetup => Composer.HasQueuedScreenSetup;

    public Task<(string RefText, string RuntimeId)> AttachAsync(string name, string dataUrl) =>
        Composer.Session.AttachScreenSetupAsync(name, dataUrl, CancellationToken.None);

    public void Send(string refText, ScreenSetupBundle bundle) => Composer.SendScreenSetup(refText, bundle);
}

/// <summary>One deep request, Grant Access, or the first turn's one missed retry.</summary>
public sealed class ScreenSetupRequester
{
    private readonly IScreenSetupHost _host;
    private readonly ScreenSetupLedger _ledger;

    public ScreenSetupRequester(IScreenSetupHost host, ScreenSetupLedger? ledger = null)
    {
        _host = host;
        _ledger = ledger ?? ScreenSetupLedger.Shared;
    }

    /// <summary>
    /// With the defaults, Run waits at most 200 × 50 ms, about 10 seconds, for the bot chat to
    /// appear.
    /// </summary>
    public TimeSpan Poll { get; init; } = TimeSpan.FromMilliseconds(50);
    public int Polls { get; init; } = 200;
    /// <summary>
    /// Replaceable delay, so the polling loop can run without real waiting.
    /// </summary>
    public Func<TimeSpan, Task> Sleep { get; init; } = Task.Delay;

    public Task<ScreenSetupError?> RequestAsync(string profile, bool resume)
    {
        var account = _host.AccountId;
        // Without an account, NotConnected is returned directly and the ledger is never touched.
        if (account is null) return Task.FromResult<ScreenSetupError?>(new ScreenSetupError(ScreenSetupFailure.NotConnected));
        var key = ScreenSetupLedger.Key(account, profile);
        // One per agent+session; this is the stable single-flight boundary.
        return _ledger.Request(key, () => Run(profile, key, resume));
    }

    /// <summary>The first turn's recovery attempt; it still shares the account+profile ledger.</summary>
    public Task<ScreenSetupError?> RunAsync(string profile, bool resume)
    {
        var account = _host.AccountId;
        return account is null
            ? Task.FromResult<ScreenSetupError?>(new ScreenSetupError(ScreenSetupFailure.NotConnected))
            : Run(profile, ScreenSetupLedger.Key(account, profile), resume);
    }

    private async Task<ScreenSetupError?> Run(string profile, string key, bool resume)
    {
        // Run checks the account again itself. This is its only path that returns an error; later
        // failures go through Fail, and Run returns null.
        if (_host.AccountId is null) return new ScreenSetupError(ScreenSetupFailure.NotConnected);
        await _host.CloseCoversAsync();
        // The bot chat is opened only when the chat already open is not this profile's bot chat.
        if (ReadyChat(profile) is null) _host.OpenBotChat(profile);
        var chat = ReadyChat(profile);
        // Polling stops early once ReadyChat finds the chat. For example, if it appears on the
        // third poll, the loop waited 150 ms with the defaults.
        for (var i = 0; i < Polls && chat is null; i++)
        {
            await Sleep(Poll);
            chat = ReadyChat(profile);
        }
        if (chat is null)
        {
            // Reported with a null chat because none is open. The caller still receives null.
            Fail(new ScreenSetupError(ScreenSetupFailure.ChatDidNotOpen), null);
            return null;
        }

        // Resume cannot prove whether an empty runtime queue means sent or dropped.
        if (_ledger.AlreadyThere(key, chat.HasQueuedSetup, resume)) return null;

        ScreenSetupError? failure = null;
        // The opening indicator may be null, and it is disposed in the finally block whatever the
        // outcome.
        var hud = _host.ShowOpening(chat);
        try
        {
            var bundle = await _host.LoadBundleAsync();
            var attached = await chat.AttachAsync(bundle.File, bundle.DataUrl);
            // The installer and artifact are the slow part; a replaced session/runtime is
            // not the original bot chat and must neither receive the message nor arm dedup.
            var live = ReadyChat(profile);
            // Session is typed object, so this is a reference comparison. A new session object
            // counts as changed even for the same profile.
            if (live is null || live.Session != chat.Session || chat.RuntimeId != attached.RuntimeId)
                throw new ScreenSetupError(ScreenSetupFailure.ChangedBeforeStart);
            chat.Send(attached.RefText, bundle);
            // Dedup is armed only after Send returns, so attempts that failed earlier can be
            // requested again.
            _ledger.MarkSubmitted(key);
            _host.Note("setup requested");
        }
        catch (ScreenSetupError error) { failure = error; }
        catch (Exception) { failure = new ScreenSetupError(ScreenSetupFailure.Installer); }
        finally { hud?.Dispose(); }

        // Failures are reported together with the chat they happened in.
        if (failure is not null) Fail(failure, chat);
        return null;
    }

    private void Fail(ScreenSetupError failure, IScreenSetupChat? chat)
    {
        _host.Note("setup failed");
        _host.Failed(failure, chat);
    }

    private IScreenSetupChat? ReadyChat(string profile)
    {
        var chat = _host.OpenChat();
        // A chat counts as ready only when it is a bot chat for exactly this profile. Any other
        // open chat, or none, yields null.
        return chat?.IsBotChat == true && chat.Profile == profile ? chat : null;
    }
}
