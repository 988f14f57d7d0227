namespace Taltedex.Core.Composio;

/// <summary>What a Composio API key looks like before it is sent anywhere, and what a key store says
/// about the key it holds without giving it out.</summary>
public static class ComposioKeyRules
{
    /// <summary>A pasted key worth trying: one token of 16 to 256 visible ASCII characters, no spaces.</summary>
    public static bool Plausible(string? key)
    {
        var k = key?.Trim() ?? "";
        return k.Length is >= 16 and <= 256 && k.All(c => c is > ' ' and <= '~');
    }

    /// <summary>Whether a key is saved for the account, and its last four characters to name it by (null
    /// without a key, or when the key is too short to show any of it).</summary>
    public static (bool Saved, string? Last) Status(this IComposioKeyStore keys, string accountId)
    {
        var key = keys.ReadKey(accountId);
        if (string.IsNullOrEmpty(key)) return (false, null);
        return (true, key.Length >= 12 ? key[^4..] : null);
    }
}
