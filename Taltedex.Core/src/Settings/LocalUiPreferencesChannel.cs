/*
 * Reads and writes the preferences file through UiPreferencesFileStore, running each call as a
 * thread-pool task so the caller is not blocked. The file path is resolved once in the constructor
 * and reused for stat, read and write. Any UiPreferencesFileException is rethrown as a Busy
 * channel failure, which is the same exception type the remote channel raises.
 */
using Taltedex.Core.Net;

namespace Taltedex.Core.Settings;

/// <summary>
/// Local channel: the preferences file handled by <see cref="UiPreferencesFileStore"/>
/// (generation + revision). File I/O runs off the UI thread.
/// </summary>
public sealed class LocalUiPreferencesChannel : IUiPreferencesChannel
{
    /// <summary>The resolved preferences file path.</summary>
    public string FilePath { get; }

    /// <summary>
    /// The id comes from the resolved path, so two channels on the same file report the same id.
    /// </summary>
    public string ChannelId => "file:" + FilePath;

    /// <param name="fileOrRootPath">A path resolved through
    /// <see cref="UiPreferencesFileStore.StoreFile"/>. Null/empty resolves
    /// <see cref="UiPreferencesFileStore.DefaultStoreFile"/>.</param>
    public LocalUiPreferencesChannel(string? fileOrRootPath = null)
        => FilePath = string.IsNullOrEmpty(fileOrRootPath)
            ? UiPreferencesFileStore.DefaultStoreFile()
            : UiPreferencesFileStore.StoreFile(fileOrRootPath);

    public UiPreferencesFileStore.FileStat? QuickStat()
        => UiPreferencesFileStore.Stat(FilePath);

    /// <summary>
    /// The token only stops the task from starting. Once the store call is running, it is not
    /// cancelled.
    /// </summary>
    public Task<UiPreferencesSnapshot> ReadAsync(CancellationToken ct = default)
        => Task.Run(() =>
        {
            try
            {
                return UiPreferencesFileStore.Read(FilePath);
            }
            catch (UiPreferencesFileException e)
            {
                // File errors are reported as Busy, the same category the remote channel uses for
                // 409, 423 and 503.
                throw new UiPreferencesChannelException(UiPreferencesChannelFailure.Busy, e.Message);
            }
        }, ct);

    public Task<UiPreferencesSnapshot> PatchAsync(
        IReadOnlyDictionary<string, string> values, bool seed, CancellationToken ct = default)
        => Task.Run(() =>
        {
            try
            {
                // The snapshot the store returns after writing becomes the task's result.
                return UiPreferencesFileStore.Write(values, seed, FilePath);
            }
            catch (UiPreferencesFileException e)
            {
                throw new UiPreferencesChannelException(UiPreferencesChannelFailure.Busy, e.Message);
            }
        }, ct);
}
