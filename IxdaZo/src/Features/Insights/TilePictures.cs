using Taltedex.Core.Insights;
using Taltedex.Core.Net;

namespace IxdaZo.Features.Insights;

/// <summary>
/// A read-through cache of the bytes tiles are made of, kept per account for as long as
/// the app runs. <see cref="TileFiles"/>' query, which reads the opening off the pin, is
/// what tells a native tile from an image tile.
/// </summary>
public sealed class TilePictures
{
    /// <summary>
    /// Nothing is ever removed, so each account's cache lasts until the process ends.
    /// </summary>
    private static readonly Dictionary<string, TilePictures> Accounts = [];

    public static TilePictures Of(string account) =>
        Accounts.TryGetValue(account, out TilePictures? found) ? found : Accounts[account] = new();

    private readonly Dictionary<string, Entry> _entries = [];

    public Entry? Get(string id) => _entries.GetValueOrDefault(id);

    public Task ReadAsync(GatewaySession session, TilePin pin, bool fresh)
    {
        if (!_entries.TryGetValue(pin.Id, out Entry? entry))
        {
            _entries[pin.Id] = entry = new();
        }
        if (entry.Reading is { IsCompleted: false } running)
        {
            return running; // onto the request already out, not a second onto it
        }
        // A past failure alone does not count as finished business, so a failed tile is read again
        // on the next ask; a missing one is not, unless fresh is asked for.
        if (!fresh && (entry.Html is not null || entry.Image is not null || entry.Gone))
        {
            return Task.CompletedTask; // the page asking again finds its finished business
        }
        return entry.Reading = Read(session, pin, entry);
    }

    // A native tile's markup is read whole; an image tile's picture only when it is not
    // hosted. Anything else has nothing to read here.
    static async Task Read(GatewaySession session, TilePin pin, Entry e)
    {
        // Only gateway, pages-message and cancellation errors are recorded; any other exception
        // faults the shared Reading task and leaves the entry as it was.
        try
        {
            switch (TileFiles.OpeningOf(pin))
            {
                case TileFiles.Opening.Html:
                    e.Html = await TileFiles.TextAsync(session, pin);
                    e.Head = TileNames.ReadHead(e.Html);
                    break;
                case TileFiles.Opening.Image when !TileFiles.IsHosted(pin):
                    e.Image = await TileFiles.ImageAsync(session, pin);
                    break;
                default:
                    // The entry stays empty and ReadAt unset, so every later ask reaches this
                    // check again.
                    return; // nothing to fetch for this tile
            }
            // Cleared only after a successful read, so earlier content and failure remain visible
            // while a fresh read runs.
            e.Failure = null;
            e.Gone = false;
        }
        catch (Exception ex) when (ex is GatewayException or PagesMessageException or OperationCanceledException)
        {
            e.Failure = TileFiles.FailureText(ex, pin.Kind == TileKind.Image);
            e.Gone = TileFiles.IsMissing(ex);
        }
        e.ReadAt = DateTimeOffset.UtcNow;
    }

    public sealed class Entry
    {
        /// <summary>What a native tile's file holds, read whole.</summary>
        public string? Html;
        public TileNames.Head? Head;

        /// <summary>What an image tile's file holds.</summary>
        public byte[]? Image;

        /// <summary>Why the last read failed, or null when it did not.</summary>
        public string? Failure;
        public bool Gone;
        public DateTimeOffset ReadAt;

        /// <summary>The read under way; what asks again in the meantime is handed it rather than replacing it.</summary>
        public Task? Reading;
    }
}
