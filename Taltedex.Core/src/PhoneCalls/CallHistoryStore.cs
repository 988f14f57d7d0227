namespace Taltedex.Core.PhoneCalls;

using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

/// <summary>In-process stand-in for tests; no disk.</summary>
public sealed class MemoryPhoneHistoryStore : IPhoneHistoryStore
{
    /// <summary>
    /// Keys compare ordinally, so account ids that differ only in case are kept separately.
    /// </summary>
    private readonly Dictionary<string, List<PhoneCallRecord>> _byAccount = new(StringComparer.Ordinal);

    /// <inheritdoc />
    public IReadOnlyList<PhoneCallRecord> Load(string accountId) =>
        _byAccount.TryGetValue(accountId, out var calls) ? calls.ToArray() : Array.Empty<PhoneCallRecord>();

    /// <inheritdoc />
    public void Save(string accountId, IReadOnlyList<PhoneCallRecord> calls) =>
        _byAccount[accountId] = calls.Take(50).Select(TrimLines).ToList();

    /// <inheritdoc />
    public void Clear(string accountId) => _byAccount.Remove(accountId);

    /// <summary>
    /// Caps match the file store: Save keeps the first 50 calls in the order given, and this keeps
    /// each call's last 300 lines. A call at or under 300 lines is stored as the same instance.
    /// </summary>
    private static PhoneCallRecord TrimLines(PhoneCallRecord call) =>
        call.Lines.Count <= 300 ? call : call with { Lines = [.. call.Lines.TakeLast(300)] };
}

/// <summary>
/// The on-disk store under a given root folder, one small JSON file per account. Saves run
/// synchronously under a lock — a handful of calls a day, never hot — and are best-effort:
/// a failed write never interrupts the UI.
/// </summary>
public sealed class FilePhoneHistoryStore : IPhoneHistoryStore
{
    public FilePhoneHistoryStore(string rootDirectory)
    {
        _root = rootDirectory;
    }

    /// <summary>
    /// The per-account history file's path. The file name embeds a hash of the account id
    /// because the id is an arbitrary string that may not be safe in a file name.
    /// </summary>
    public string FilePathFor(string accountId)
    {
        // 24 hex characters are the first 12 bytes of the SHA-256 hash. The same id always maps to
        // the same file, so Load, Save and Clear agree.
        var hash = Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(accountId)));
        return Path.Combine(_root, "phone-history-" + hash[..24] + ".json");
    }

    /// <inheritdoc />
    public IReadOnlyList<PhoneCallRecord> Load(string accountId)
    {
        // The lock serializes Load, Save and Clear only within this instance.
        lock (_gate)
        {
            var path = FilePathFor(accountId);
            // A missing file means an empty history, not an error.
            if (!File.Exists(path))
            {
                return Array.Empty<PhoneCallRecord>();
            }
            try
            {
                // Top-level JSON that isn't an array also gives an empty history.
                if (JsonNode.Parse(File.ReadAllText(path)) is not JsonArray entries)
                {
                    return Array.Empty<PhoneCallRecord>();
                }
                // Entries for which FromJson gives null are skipped, and at most the first 50
                // readable entries are kept.
                return entries.Select(PhoneCallRecord.FromJson).OfType<PhoneCallRecord>().Take(50).ToList();
            }
            catch (IOException)
            {
                return Array.Empty<PhoneCallRecord>();
            }
            catch (JsonException)
            {
                return Array.Empty<PhoneCallRecord>();
            }
        }
    }

    /// <inheritdoc />
    public void Save(string accountId, IReadOnlyList<PhoneCallRecord> calls)
    {
        lock (_gate)
        {
            try
            {
                Directory.CreateDirectory(_root);
                // Same caps as the in-memory store: the first 50 calls, each holding at most its
                // last 300 transcript lines.
                var array = new JsonArray(calls.Take(50).Select(c => c.Lines.Count <= 300
                    ? c
                    : c with { Lines = [.. c.Lines.TakeLast(300)] })
                    .Select(c => (JsonNode)c.ToJson()).ToArray());
                // Each save rewrites the whole file, replacing any earlier history for the
                // account.
                File.WriteAllText(FilePathFor(accountId), array.ToJsonString());
            }
            catch (IOException)
            {
                // Best-effort: a failed save isn't worth interrupting the UI over.
            }
        }
    }

    /// <inheritdoc />
    public void Clear(string accountId)
    {
        lock (_gate)
        {
            var path = FilePathFor(accountId);
            try
            {
                if (File.Exists(path))
                {
                    File.Delete(path);
                }
            }
            catch (IOException)
            {
                // Best-effort, like saving.
            }
        }
    }

    private readonly string _root;
    private readonly object _gate = new();
}
