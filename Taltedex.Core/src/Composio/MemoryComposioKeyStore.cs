using System.Collections.Concurrent;

namespace Taltedex.Core.Composio;

/// <summary>
/// An <see cref="IComposioKeyStore"/> that keeps the keys in memory only, one per account.
/// </summary>
public sealed class MemoryComposioKeyStore : IComposioKeyStore
{
    readonly ConcurrentDictionary<string, string> _keys = new();

    public string? ReadKey(string accountId) => _keys.TryGetValue(accountId, out var key) ? key : null;
    public void SaveKey(string accountId, string apiKey) => _keys[accountId] = apiKey.Trim();
    public void DeleteKey(string accountId) => _keys.TryRemove(accountId, out _);
}
