using System.Text.Json;
using System.Text.Json.Serialization;

namespace Taltedex.Core.Auth;

/// <summary>
/// One saved account, identified across launches by its url and username.
/// </summary>
/// <param name="Provider">
/// Which auth machinery this account runs on.
/// </param>
/// <param name="Label">
/// A user-assigned name shown in place of the username.
/// </param>
public sealed record StoredAccount(
    string Url,
    string Username,
    List<SavedCookie>? Cookies = null,
    string? Provider = null,
    string? Label = null,
    QuavavanTokens? Quavavan = null)
{
    /// <summary>The session identity, for matching rows across launches.</summary>
    [JsonIgnore] public string Key => Url + "\n" + Username;

    /// <summary>
    /// True when there is saved state to restore: Quavavan tokens, or at least
    /// one saved cookie.
    /// </summary>
    [JsonIgnore]
    public bool IsSignedIn => Quavavan != null || Cookies is { Count: > 0 };

    /// <summary>
    /// True for a Quavavan account: one that carries Quavavan tokens or whose
    /// username has the <b>quavavan:</b> prefix.
    /// </summary>
    [JsonIgnore]
    public bool IsQuavavan => Quavavan != null || Username.StartsWith("quavavan:", StringComparison.Ordinal);

    /// <summary>
    /// This account with its raw credentials stripped — the cookies and the
    /// Quavavan tokens — keeping only who it is.
    /// </summary>
    [JsonIgnore]
    public StoredAccount WithoutSession => this with { Cookies = null, Quavavan = null };
}

/// <summary>Raised when no token store can be opened.</summary>
public sealed class TokenStoreUnavailableException : Exception
{
    public TokenStoreUnavailableException(string message, Exception? inner = null) : base(message, inner) { }
}

/// <summary>
/// The list of accounts the user can switch between, most recently used
/// first. Serialized to the config file's <c>accounts</c> array.
/// </summary>
public sealed class SavedAccounts
{
    /// <summary>
    /// Null members are omitted, so an account stripped of its session is written without cookies
    /// or quavavan fields. Reading uses the same camel-case names.
    /// </summary>
    public static readonly JsonSerializerOptions Options = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
    };

    public List<StoredAccount> Accounts { get; set; } = new();

    /// <summary>
    /// <see cref="StoredAccount.Key"/> of the account in use, or null when
    /// nobody is signed in.
    /// </summary>
    public string? Current { get; set; }

    /// <summary>
    /// When Current is null or matches no row, this falls back to the most recent account, so it is
    /// null only when the list is empty.
    /// </summary>
    [JsonIgnore]
    public StoredAccount? CurrentAccount =>
        Accounts.FirstOrDefault(a => a.Key == Current) ?? Accounts.FirstOrDefault();

    /// <summary>
    /// Store <paramref name="account"/> as the current one, superseding any
    /// row with the same key.
    /// </summary>
    public void Upsert(StoredAccount account)
    {
        // Keep the label already saved under this key.
        if (account.Label == null &&
            Accounts.FirstOrDefault(a => a.Key == account.Key)?.Label is { } existing)
            account = account with { Label = existing };

        // Every row with this key goes, not just the first, so at most one row per key remains.
        // The label was read before this removal, which is why that step comes first.
        Accounts.RemoveAll(a => a.Key == account.Key);
        // Index 0 is the most recently used account.
        Accounts.Insert(0, account);
        Current = account.Key;
    }

    /// <summary>
    /// The saved account for a <see cref="StoredAccount.Key"/>, or null when
    /// none matches it.
    /// </summary>
    public StoredAccount? Find(string key) =>
        Accounts.FirstOrDefault(a => a.Key == key);

    /// <summary>
    /// Replace the account for <paramref name="key"/> with
    /// <paramref name="change"/> applied to it, in place. False when nothing
    /// has that key.
    /// </summary>
    public bool Update(string key, Func<StoredAccount, StoredAccount> change)
    {
        var index = Accounts.FindIndex(a => a.Key == key);
        if (index < 0) return false;
        // The row keeps its position and Current is left alone. A change that alters Url or
        // Username gives the row a new key while Current still holds the old one.
        Accounts[index] = change(Accounts[index]);
        return true;
    }

    /// <summary>
    /// Switch to the account with this key, moving it to the front. False
    /// when no saved account has that key.
    /// </summary>
    public bool Select(string key)
    {
        var index = Accounts.FindIndex(a => a.Key == key);
        if (index < 0) return false;

        var account = Accounts[index];
        // The account is removed before it is reinserted, so one already at index 0 stays there.
        Accounts.RemoveAt(index);
        Accounts.Insert(0, account);
        Current = key;
        return true;
    }

    /// <summary>
    /// Take an account out of the list. The one in use falls back to the
    /// next most recent, or none when the list empties. Null when no saved
    /// account has that key.
    /// </summary>
    public StoredAccount? Remove(string key)
    {
        var index = Accounts.FindIndex(a => a.Key == key);
        if (index < 0) return null;

        var removed = Accounts[index];
        Accounts.RemoveAt(index);
        // The fallback is read after the removal, so it is the next most recent account. Removing
        // any account other than the current one leaves Current unchanged.
        if (Current == key) Current = Accounts.FirstOrDefault()?.Key;
        return removed;
    }

    public string ToJson() => JsonSerializer.Serialize(this, Options);

    /// <summary>
    /// Parse a saved list, returning false on malformed JSON. The strict
    /// reading path — see <see cref="FromJson"/> for the lenient one.
    /// </summary>
    public static bool TryFromJson(string? json, out SavedAccounts saved)
    {
        saved = new();
        // Blank input counts as a valid empty list, not malformed JSON.
        if (string.IsNullOrWhiteSpace(json)) return true;
        try
        {
            // A literal "null" document deserializes to null and becomes an empty list.
            saved = JsonSerializer.Deserialize<SavedAccounts>(json, Options) ?? new();
            return true;
        }
        catch (JsonException) { return false; }
    }

    /// <summary>
    /// Parse a saved list the app should never refuse to start over: an
    /// unreadable one comes back empty.
    /// </summary>
    public static SavedAccounts FromJson(string? json)
    {
        if (string.IsNullOrWhiteSpace(json)) return new();
        try { return JsonSerializer.Deserialize<SavedAccounts>(json, Options) ?? new(); }
        catch (JsonException) { return new(); }
    }
}

/// <summary>
/// An <see cref="ITokenStore"/> that keeps its JSON in memory only.
/// </summary>
public sealed class MemoryTokenStore : ITokenStore
{
    /// <summary>
    /// Null means nothing is stored, and the contents last only as long as this instance.
    /// </summary>
    string? _json;

    public string? Read() => _json;
    public void Write(string json) => _json = json;
    public void Delete() => _json = null;
}
