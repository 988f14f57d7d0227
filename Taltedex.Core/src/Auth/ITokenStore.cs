namespace Taltedex.Core.Auth;

/// <summary>Where the saved accounts live, as one JSON text (<see cref="SavedAccounts"/>).</summary>
public interface ITokenStore
{
    /// <summary>The stored text; null when nothing is stored. Throws
    /// <see cref="TokenStoreUnavailableException"/> when the store can't be opened.</summary>
    string? Read();
    void Write(string json);
    void Delete();
}
