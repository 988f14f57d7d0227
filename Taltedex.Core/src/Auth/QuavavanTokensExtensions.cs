/*
 * Token-pair helpers that decide whether a saved sign-on session can or should be renewed; each
 * takes the clock as a parameter so callers control time.
 */
namespace Taltedex.Core.Auth;

public static class QuavavanTokensExtensions
{
    public static bool CanRenew(this QuavavanTokens tokens) => !string.IsNullOrEmpty(tokens.RefreshToken);

    public static bool SamePair(this QuavavanTokens tokens, QuavavanTokens? other)
        => other is not null &&
           tokens.AccessToken == other.AccessToken &&
           tokens.RefreshToken == other.RefreshToken &&
           tokens.UserId == other.UserId;

    /// <summary>
    /// ExpiresAt is compared as Unix seconds; a zero, negative or non-finite value means no known
    /// expiry, so this returns false.
    /// </summary>
    public static bool IsExpired(this QuavavanTokens tokens, DateTimeOffset now)
        => double.IsFinite(tokens.ExpiresAt) && tokens.ExpiresAt > 0 &&
           now.ToUnixTimeMilliseconds() / 1000.0 >= tokens.ExpiresAt;

    public static bool IsDueOrExpired(this QuavavanTokens tokens, DateTimeOffset now)
        => tokens.CanRenew() && (tokens.NeedsRenewal(now) || tokens.IsExpired(now));

    public static bool NeedsKeepAlive(
        this QuavavanTokens tokens,
        TimeSpan? interval = null,
        DateTimeOffset? now = null)
        => QuavavanSessionKeepAlive.RefreshDue(tokens, interval, now);
}
