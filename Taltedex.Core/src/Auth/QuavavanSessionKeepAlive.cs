/*
 * Walks every saved account, picks those whose renewable tokens are due, and asks a gateway
 * session for each one to keep them alive, counting the successes. Due-ness is measured from
 * ObtainedAt when it is known, and otherwise from ExpiresAt. A failure on one account is swallowed
 * so the remaining accounts still run.
 */
using Taltedex.Core.Net;

namespace Taltedex.Core.Auth;

/// <summary>
/// Periodic renewal of the single-sign-on tokens of the saved accounts.
/// </summary>
public static class QuavavanSessionKeepAlive
{
    public static readonly TimeSpan DefaultInterval = TimeSpan.FromHours(4);

    public static bool RefreshDue(QuavavanTokens tokens, TimeSpan? olderThan = null, DateTimeOffset? now = null)
    {
        if (!tokens.CanRenew()) return false;
        var interval = (olderThan ?? DefaultInterval).TotalSeconds;
        var current = (now ?? DateTimeOffset.UtcNow).ToUnixTimeMilliseconds() / 1000.0;
        // With the default 4-hour interval, tokens obtained at 1000 s are due at 15400 s, since
        // 15400 − 1000 = 14400 s.
        if (tokens.ObtainedAt is { } at && double.IsFinite(at))
            return current - at >= interval;
        return double.IsFinite(tokens.ExpiresAt) && tokens.ExpiresAt > 0 && current >= tokens.ExpiresAt;
    }

    public static async Task<int> RefreshDueAsync(
        ITokenStore store,
        TimeSpan? olderThan = null,
        Func<DateTimeOffset>? now = null,
        QuavavanRenewals? renewals = null,
        Func<StoredAccount, GatewaySession?>? makeSession = null,
        CancellationToken ct = default)
    {
        string text;
        // An unreadable store means no account is renewed and zero is returned, rather than
        // throwing.
        try { text = store.Read(); } catch (TokenStoreUnavailableException) { return 0; } catch (Exception) { return 0; }
        var saved = SavedAccounts.FromJson(text);
        var interval = olderThan ?? DefaultInterval;
        var clock = now ?? (() => DateTimeOffset.UtcNow);
        var coordinator = renewals ?? QuavavanRenewals.Shared;
        var refreshed = 0;
        foreach (var account in saved.Accounts)
        {
            if (ct.IsCancellationRequested) break;
            if (!account.IsQuavavan || account.Quavavan is not { } tokens || !tokens.CanRenew()) continue;
            // Due-ness is judged on what coordinator.Latest returns for these tokens, not on the
            // saved copy directly.
            if (!RefreshDue(coordinator.Latest(tokens), interval, clock())) continue;
            GatewaySession? session;
            if (makeSession is not null)
                session = makeSession(account);
            else
            {
                GatewayAddress address;
                // An account whose URL fails validation is skipped.
                try { address = GatewayAddress.Validated(account.Url); } catch (GatewayException) { continue; }
                session = new GatewaySession(address, account, store, null, coordinator, clock);
            }
            // A null from makeSession skips the account.
            if (session is null) continue;
            try
            {
                if (await session.KeepAliveAsync(interval, clock(), ct).ConfigureAwait(false))
                    refreshed++;
            }
            catch (Exception e) when (e is GatewayException or System.Net.Http.HttpRequestException or OperationCanceledException)
            {
                // Move on to the next account.
            }
            finally
            {
                // The session is disposed whether keep-alive succeeded, returned false or threw.
                await session.DisposeAsync();
            }
        }
        return refreshed;
    }
}
