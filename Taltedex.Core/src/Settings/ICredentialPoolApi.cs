/*
 * Describes the credential pools pane's view of the daemon. It covers a health tone for each pool
 * entry, the rule used to pick an entry, and an API seam to list pools, add an API key and remove
 * an entry by index. A second seam reads and patches UI preferences, and its failures are
 * classified apart from the read-side status.
 */
namespace Taltedex.Core.Settings;

/// <summary>
/// Which pool entries count as "ready to serve a request right now" vs needing the user's
/// attention. Mirrors the desktop app's credential-pools pane, which colors health by the
/// entry's own recorded status/last_error_* fields rather than eagerly re-probing the network.
/// </summary>
public enum CredentialPoolAccountTone
{
    Ready,
    Warning,
    Limited,
    Expired
}

/// <summary>Which pick-rule the pool uses -- fieldwise identical to the shell's own.</summary>
public enum CredentialPoolStrategy
{
    FillFirst,
    RoundRobin,
    LeastUsed,
    Random
}

/// <summary>The daemon surface the credential-pools pane speaks to -- kept abstract the same way
/// <see cref="IUiPreferencesChannel"/> is, so tests drive it with a fake instead of a live socket.</summary>
public interface ICredentialPoolApi
{
    Task<IReadOnlyList<CredentialPoolProvider>> ListPoolsAsync(CancellationToken ct = default);
    Task<CredentialPoolAddResult> AddApiKeyAsync(string provider, string apiKey, string? label = null, CancellationToken ct = default);
    /// <summary>
    /// Entries are addressed by their position within a provider, so an index read before another
    /// add or remove may point at a different entry.
    /// </summary>
    Task<CredentialPoolRemoveResult> RemoveEntryAsync(string provider, int index, CancellationToken ct = default);

    /// <summary>Exported for the quota-usage card's provider dropdown.</summary>
    Task<Taltedex.Core.Composer.ModelOptions> LoadUsageCatalogAsync(CancellationToken ct = default);
}

/// <summary>UI-preferences channel seam, so the read/patch plumbing is testable without a
/// live connection. quickStat is synchronous because the only implementation (daemon) answers
/// it from a single small file read, no network at all.</summary>
public interface IUiPreferencesChannel
{
    string ChannelId { get; }
    Task<UiPreferencesSnapshot?> ReadAsync(CancellationToken ct = default);
    /// <summary>
    /// Returns a nullable snapshot just as ReadAsync does, so callers handle a missing result the
    /// same way after a patch as after a read.
    /// </summary>
    Task<UiPreferencesSnapshot?> PatchAsync(IReadOnlyDictionary<string, string> values, bool seed, CancellationToken ct = default);
    UiPreferencesFileStore.FileStat? QuickStat();
}

/// <summary>How core prefs can fail. Kept separate from the read-side
/// <see cref="UiPreferencesFileStore.Status"/> (which deliberately stays parallel to
/// QuickActionsFileStore's own Missing/Invalid/etc.) so a caller can always tell "read failed"
/// apart from "nothing saved yet".</summary>
public enum UiPreferencesChannelFailure { Unsupported, Unauthorized, Busy, Failed }
