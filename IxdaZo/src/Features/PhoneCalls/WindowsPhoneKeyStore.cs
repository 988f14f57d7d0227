/*
 * Saves, reads and deletes one API key per account in the Windows Credential Locker under one
 * resource, and turns vault failures into null or no action.
 */
using System.Security.Cryptography;
using System.Text;
using Windows.Security.Credentials;
using Taltedex.Core.PhoneCalls;

namespace IxdaZo.Features.PhoneCalls;

/// <summary>
/// API key in the Windows Credential Locker via
/// <c>Windows.Security.Credentials.PasswordVault</c>, one resource with a
/// per-account hashed user (never the raw accountId).
/// </summary>
internal sealed class WindowsPhoneKeyStore : IPhoneKeyStore
{
    private const string Resource = "ai.taltedex.hqwindows.phone.telnyx";
    private const int ElementNotFound = unchecked((int)0x80070490);

    /// <summary>
    /// Created on first use and then reused; it stays null while creation throws, so the next call
    /// tries again.
    /// </summary>
    private PasswordVault? _vault;

    private PasswordVault? Vault()
    {
        if (_vault is not null) return _vault;
        try { _vault = new PasswordVault(); return _vault; }
        catch (Exception) { return null; }
    }

    /// <summary>
    /// SHA-256 of the UTF-8 accountId, as lowercase hex, cut to its first 24 characters, so an
    /// accountId always maps to the same user.
    /// </summary>
    private static string UserFor(string accountId) =>
        "telnyx-" + Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(accountId)))[..24];

    public string? ReadKey(string accountId)
    {
        try
        {
            var vault = Vault();
            if (vault is null) return null;
            var cred = vault.Retrieve(Resource, UserFor(accountId));
            cred.RetrievePassword();
            // A stored value that is blank or only whitespace counts as no key.
            return string.IsNullOrWhiteSpace(cred.Password) ? null : cred.Password;
        }
        catch (Exception ex) when (ex.HResult == ElementNotFound) { return null; }
        catch (Exception) { return null; }
    }

    public void SaveKey(string accountId, string apiKey)
    {
        // Deleting first means a blank apiKey clears the old key.
        DeleteKey(accountId);
        var trimmed = apiKey.Trim();
        if (trimmed.Length == 0) return;
        // Exceptions from Add reach the caller.
        Vault()?.Add(new PasswordCredential(Resource, UserFor(accountId), trimmed));
    }

    public void DeleteKey(string accountId)
    {
        try
        {
            var vault = Vault();
            if (vault is null) return;
            // Retrieve throws when no entry exists, and that is ignored.
            var cred = vault.Retrieve(Resource, UserFor(accountId));
            vault.Remove(cred);
        }
        catch (Exception) { }
    }
}
