using Taltedex.Core.Auth;
using Windows.Security.Credentials;

namespace IxdaZo.Services;

/// <summary>
/// <see cref="ITokenStore"/> backed by the Windows Credential Locker (DPAPI-backed, per user). The tokens
/// never touch a file or leave the protection boundary. Credential blobs can't exceed 2,560 bytes, and the
/// token JSON runs ~2–4 KB with real-world JWT signatures, so a saved session is a chain: a pointer
/// holding the part count and the parts beside it. Short tokens fit whole and keep the
/// one-credential layout.
/// </summary>
public sealed class CredentialLockerStore : ITokenStore
{
    private const string Resource = "ai.taltedex.hqwindows.gateway";
    private const string User = "primary";
    private const string PartsPrefix = "parts:";
    /// <summary>
    /// Length counts UTF-16 chars, so a 1,000-char part is at most 2,000 bytes, under the
    /// 2,560-byte blob limit.
    /// </summary>
    private const int PartSize = 1000;
    private const int ElementNotFound = unchecked((int)0x80070490);

    private readonly PasswordVault _vault = new();

    public string? Read()
    {
        var anchor = ReadOne(User);
        // No prefix means the token was stored whole, and null means nothing is saved.
        if (anchor == null || !anchor.StartsWith(PartsPrefix, StringComparison.Ordinal)) return anchor;
        // The 1–64 bound rejects a corrupt anchor before allocating, and 64 parts cap a token at
        // 64,000 chars.
        if (!int.TryParse(anchor[PartsPrefix.Length..], out var count) || count is < 1 or > 64)
            throw new TokenStoreUnavailableException("The saved sign-in's parts are unreadable.");
        var parts = new string[count];
        for (var i = 0; i < count; i++)
            parts[i] = ReadOne($"{User}.{i + 1}") ?? throw new TokenStoreUnavailableException("A part of the saved sign-in is missing.");
        return string.Concat(parts);
    }

    private string? ReadOne(string user)
    {
        try
        {
            var credential = _vault.Retrieve(Resource, user);
            credential.RetrievePassword();
            return credential.Password;
        }
        catch (Exception e) when (e.HResult == ElementNotFound)
        {
            return null; // absent
        }
        catch (Exception e) { throw new TokenStoreUnavailableException("The Credential Locker couldn't be read.", e); }
    }

    public void Write(string json)
    {
        Delete();   // a rewrite may change part count; never leave stale parts behind
        if (json.Length <= PartSize)
        {
            _vault.Add(new PasswordCredential(Resource, User, json));
            return;
        }
        // Ceiling division, so 2,500 chars gives 3 parts of 1,000, 1,000 and 500.
        var count = (json.Length + PartSize - 1) / PartSize;
        for (var i = 0; i < count; i++)
            _vault.Add(new PasswordCredential(Resource, $"{User}.{i + 1}", json.Substring(i * PartSize, Math.Min(PartSize, json.Length - i * PartSize))));
        // Until the anchor exists, Read finds nothing and reports no session, so an interrupted
        // write never yields a partial token.
        _vault.Add(new PasswordCredential(Resource, User, PartsPrefix + count));   // anchor last
    }

    public void Delete()
    {
        try
        {
            foreach (var credential in _vault.FindAllByResource(Resource)) _vault.Remove(credential);
        }
        catch (Exception) { /* absent already */ }
    }
}
