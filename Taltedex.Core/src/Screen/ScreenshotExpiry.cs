using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace Taltedex.Core.Screen;

/// Answers whether a screenshot a finished tool call produced is gone from its
/// gateway host, so the viewer can report it rather than spin. The server never
/// pushes that fact, so the client goes looking: each call asks whether the listed
/// path is still present.
///
/// One listing is shared by every screenshot routed to its directory for a minute;
/// asks that fail or find nothing are held for a while before retry, so the host is
/// never hammered from a draw loop. All callers share a single instance; it is
/// thread-safe.
public sealed class ScreenshotExpiry
{
    /// <summary>
    /// Seconds, like every time value in this class.
    /// </summary>
    public const double ListingLife = 60;
    public const double RetryAfter = 30;
    public const int MaxListings = 64;
    public const int MaxNoted = 2000;

    /// Lists the names present in a directory. Null when the host could not be
    /// listed at all, so the absence it would prove means nothing.
    public delegate Task<IReadOnlySet<string>?> Lister(string directory);

    private sealed class Listing
    {
        public Listing(double at, Task<IReadOnlySet<string>?> names)
        {
            At = at;
            Names = names;
        }

        public double At { get; }

        public Task<IReadOnlySet<string>?> Names { get; }
    }

    private readonly Lister _list;
    private readonly object _gate = new();
    private readonly Dictionary<string, Listing> _listings = new(System.StringComparer.Ordinal);
    private readonly List<string> _listingOrder = [];
    private readonly Dictionary<string, bool> _noted = new(System.StringComparer.Ordinal);
    private readonly List<string> _notedOrder = [];
    private readonly Dictionary<string, double> _asked = new(System.StringComparer.Ordinal);
    private readonly List<string> _askedOrder = [];

    /// Uses an explicit directory lister; suits tests.
    public ScreenshotExpiry(Lister list)
    {
        _list = list;
    }

    /// Lists through the gateway's /api/fs/list for the call's profile.
    public ScreenshotExpiry(IScreenshotRest client, string profile)
    {
        _list = async directory =>
        {
            var query = new List<KeyValuePair<string, string>> { new("path", directory) };
            if (!string.IsNullOrEmpty(profile))
            {
                query.Add(new KeyValuePair<string, string>("profile", profile));
            }
            string body;
            try
            {
                body = await client.RestAsync("GET", "/api/fs/list", query);
            }
            catch (System.Exception)
            {
                return null;
            }
            return ToolScreenshots.NamesInListing(body);
        };
    }

    /// Listings still held, answers still remembered and asks still pending - for diagnostics.
    public (int Listings, int Settled, int Searching) Held
    {
        get
        {
            lock (_gate)
            {
                return (_listings.Count, _noted.Count, _asked.Count);
            }
        }
    }

    /// Whether a call was already answered, without asking again.
    public bool? Settled(string toolCallId)
    {
        lock (_gate)
        {
            return _noted.TryGetValue(toolCallId, out var gone) ? gone : null;
        }
    }

    /// True when the catalogued screenshot is no longer at its path. Remote paths are
    /// never checked: there is nothing to measure those against.
    public async Task<bool> CheckAsync(string toolCallId, string path, double? completedAt, double? now = null)
    {
        var at = now ??
            System.DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() / 1000.0;
        if (string.IsNullOrEmpty(toolCallId) || path.Length == 0 ||
            ToolScreenshots.IsRemote(path))
        {
            return false;
        }
        Listing? cached;
        string directory;
        string name;
        lock (_gate)
        {
            if (_noted.TryGetValue(toolCallId, out var settled))
            {
                return settled;
            }
            // An ask made less than RetryAfter seconds ago answers false without listing again.
            if (_asked.TryGetValue(toolCallId, out var asked) && (at - asked) < RetryAfter)
            {
                return false;
            }
            var slash = path.LastIndexOf('/');
            // A path with no directory part, or one directly under the root, cannot be listed, so
            // it is settled as present for good.
            if (slash <= 0)
            {
                Settle(toolCallId, false);
                return false;
            }
            _asked[toolCallId] = at;
            _askedOrder.Add(toolCallId);
            TrimAsked();
            directory = path[..slash];
            name = path[(slash + 1)..];
            double start;
            if (completedAt is { } c)
            {
                start = c;
            }
            else
            {
                start = at;
            }
            // completedAt may arrive in seconds or milliseconds: 1.7e12 is read as milliseconds
            // and becomes 1.7e9 seconds, while 1.7e9 is kept as is. A missing or non-positive
            // value falls back to now.
            var anchor = start > 0
                ? (start < 1e12 ? start : start / 1000.0)
                : at;
            // A cached listing counts only if it was taken more than a second after the screenshot
            // was saved. An older listing could lack a file written after it, so it would falsely
            // report the file gone.
            if (_listings.TryGetValue(directory, out var fresh) &&
                fresh.At > anchor + 1 && (at - fresh.At) <= ListingLife)
            {
                cached = fresh;
            }
            else
            {
                var lister = _list;
                var dir = directory;
                // The listing runs off the lock, and every caller for this directory awaits the
                // same task, so the directory is listed once.
                cached = new Listing(at, Task.Run(() => lister(dir)));
                _listings[directory] = cached;
                _listingOrder.Remove(directory);
                _listingOrder.Add(directory);
                // Expired listings for other directories are swept on every new listing, so the
                // cache holds at most MaxListings entries.
                foreach (var stale in _listings.Keys.ToList())
                {
                    if (stale != directory && (at - _listings[stale].At) > ListingLife)
                    {
                        _listings.Remove(stale);
                        _listingOrder.Remove(stale);
                    }
                }
                while (_listings.Count > MaxListings && _listingOrder.Count > 0)
                {
                    var oldest = _listingOrder[0];
                    _listingOrder.RemoveAt(0);
                    _listings.Remove(oldest);
                }
            }
        }

        var names = await cached.Names.ConfigureAwait(false);
        lock (_gate)
        {
            if (names is null || names.Count == 0)
            {
                // A failed or empty listing proves nothing; a failed one is dropped so
                // the next ask lists again once the pending hold has passed.
                if (names is null && _listings.TryGetValue(directory, out var current) &&
                    current.At == cached.At)
                {
                    _listings.Remove(directory);
                    _listingOrder.Remove(directory);
                }
                return false;
            }
            // Another caller may have settled this call while the listing was awaited; the first
            // answer stands.
            if (_noted.TryGetValue(toolCallId, out var settled))
            {
                return settled;
            }
            // The order entry stays behind; TrimAsked compacts it later.
            _asked.Remove(toolCallId);
            var gone = !names.Contains(name);
            Settle(toolCallId, gone);
            return gone;
        }
    }

    private void Settle(string id, bool gone)
    {
        // A re-settled id keeps its first position, so eviction stays oldest-first.
        if (!_noted.ContainsKey(id))
        {
            _notedOrder.Add(id);
        }
        _noted[id] = gone;
        while (_noted.Count > MaxNoted && _notedOrder.Count > 0)
        {
            var oldest = _notedOrder[0];
            _notedOrder.RemoveAt(0);
            _noted.Remove(oldest);
        }
    }

    private void TrimAsked()
    {
        // Each ask appends to the order list, and answers remove from the map without touching it,
        // so stale and repeated ids pile up until compacted here.
        if (_askedOrder.Count > 4000)
        {
            _askedOrder.RemoveAll(id => !_asked.ContainsKey(id));
        }
        while (_asked.Count > MaxNoted && _askedOrder.Count > 0)
        {
            var oldest = _askedOrder[0];
            _askedOrder.RemoveAt(0);
            _asked.Remove(oldest);
        }
    }
}
