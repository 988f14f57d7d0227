namespace Taltedex.Core.Auth;

public sealed record SavedCookie(string Name, string Value, string Domain, string Path,
    double? Expires, bool Secure, bool? HttpOnly = null, string? SameSite = null);

/// <summary>Tokens from the native PKCE exchange.</summary>
public sealed record QuavavanTokens(string AccessToken, string RefreshToken, double ExpiresAt,
    string UserId, double? ObtainedAt = null)
{
    /// <summary>Due once less than 60 s of the access lifetime (obtained_at -> expires_at)
    /// remains, but never before half the lifetime has passed. Without obtained_at there is
    /// no lifetime, and the 60 s floor alone applies.</summary>
    public bool NeedsRenewal(DateTimeOffset now)
    {
        var nowSec = now.ToUnixTimeMilliseconds() / 1000d;
        // With no known expiry the tokens are never reported as due.
        if (ExpiresAt <= 0) return false;
        if (ObtainedAt is not { } obtained) return ExpiresAt - nowSec < 60;
        var lifetime = ExpiresAt - obtained;
        if (lifetime <= 0) return false;
        // Lifetime 3600 s: due from 3540 s, 60 s before expiry. Lifetime 100 s: max(40, 50) makes
        // it due at 50 s.
        return nowSec >= obtained + Math.Max(lifetime - 60, lifetime / 2);
    }

    /// <summary>True once past the half-lifetime mark (obtained_at + lifetime/2); false
    /// without a saved lifetime.</summary>
    public bool RenewsAlongside(DateTimeOffset now)
    {
        if (ExpiresAt <= 0 || ObtainedAt is not { } obtained) return false;
        var lifetime = ExpiresAt - obtained;
        // Lifetime 3600 s: true from 1800 s after obtained_at onward.
        return lifetime > 0 && now.ToUnixTimeMilliseconds() / 1000d >= obtained + lifetime / 2;
    }
}
