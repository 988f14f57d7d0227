/*
 * Answers each transcript URL with a title-and-icon preview, remembering success, permanent
 * refusal or a timed cooling period per URL string. PreviewAsync checks those states under one
 * lock, and otherwise starts a single flight that later askers for the same URL join. The caller
 * that started the flight records its outcome once it finishes. LoadAsync fetches the page through
 * the injected fetcher, at most three network loads at a time, and then IconAsync tries icon
 * candidates. Icons are cached per host, separately from pages, so pages on one host share one
 * icon slot.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Taltedex.Core.Transcripts;

/// The one answer for a URL in the transcript: fetched, failed, or
/// cooling. Every surface asks the same cache, so concurrent asks for one
/// link share a single fetch.
public sealed class LinkPreviews
{
    private static readonly Lazy<LinkPreviews> SharedLazy = new(FromEnvironment);
    /// <summary>
    /// When set, this takes precedence over the lazily built instance.
    /// </summary>
    private static LinkPreviews? _replaced;

    /// Bounded both by entry count and by the icon bytes held.
    public const int MaxPages = 64;
    public const int MaxIcons = 128;
    public const int MaxIconBytes = 1_500_000;

    /// Fetches allowed to run at once; the rest wait their turn.
    public const int MaxInFlight = 3;
    public const int MaxCooling = 128;

    /// <summary>
    /// Page entries are evicted least-recently-used through _pageOrder, and icons
    /// first-in-first-out through _iconOrder. _failed and _cooling are not touched by either
    /// eviction.
    /// </summary>
    private readonly ILinkFetching _fetcher;
    private readonly TimeSpan _retryAfter;
    private readonly Func<TimeSpan> _now;
    private readonly Lock _gate = new();
    private readonly Dictionary<string, LinkPreview> _pages = new();
    private readonly List<string> _pageOrder = [];
    private readonly HashSet<string> _failed = [];
    private readonly Dictionary<string, TimeSpan> _cooling = new();
    private readonly Dictionary<string, Task<Outcome>> _flights = new();
    private readonly Dictionary<string, byte[]?> _icons = new();
    private readonly List<string> _iconOrder = [];
    private readonly SemaphoreSlim _inFlight = new(MaxInFlight, MaxInFlight);
    private readonly List<string> _started = [];
    /// <summary>
    /// Running total of the icon bytes in _icons; a host cached with no icon counts as zero.
    /// </summary>
    private int _iconBytes;
    private Dictionary<string, LinkPreview?>? _stub;

    /// <summary>
    /// The volatile read makes a replacement from another thread visible here.
    /// </summary>
    public static LinkPreviews Shared => Volatile.Read(in _replaced) ?? SharedLazy.Value;

    public static void ReplaceShared(LinkPreviews previews) => Volatile.Write(ref _replaced, previews);

    /// <summary>
    /// With no clock given, times are elapsed time on a Stopwatch started here, so cooling
    /// deadlines never move with wall-clock changes.
    /// </summary>
    public LinkPreviews(ILinkFetching fetcher, TimeSpan? retryAfter = null, Func<TimeSpan>? now = null)
    {
        _fetcher = fetcher;
        _retryAfter = retryAfter ?? TimeSpan.FromSeconds(60);
        var clock = Stopwatch.StartNew();
        _now = now ?? (() => clock.Elapsed);
    }

    private static LinkPreviews FromEnvironment()
    {
        var previews = new LinkPreviews(new LinkPreviewFetcher());
        // A non-empty value makes every load answer from the parsed table and skip the network.
        string? stub = System.Environment.GetEnvironmentVariable("HQNLinkPreviewStub");
        if (!string.IsNullOrEmpty(stub))
        {
            previews.SetStub(ParseStub(stub));
        }
        return previews;
    }

    /// `url=>title` entries separated by `;`, `-` for a url that has no
    /// preview.
    public static Dictionary<string, LinkPreview?> ParseStub(string text)
    {
        // "a=>Home;b=>-" maps a to a preview titled Home and b to null. An entry without exactly
        // one "=>", including a title that contains "=>", is skipped. A repeated URL keeps its
        // last entry.
        var entries = new Dictionary<string, LinkPreview?>();
        foreach (string entry in text.Split(';'))
        {
            string[] parts = entry.Split("=>");
            if (parts.Length != 2) continue;
            // Every stub page gets the same tiny 16x16 icon.
            entries[parts[0]] = parts[1] == "-" ? null : new LinkPreview(parts[1], StubIcon);
        }
        return entries;
    }

    public void SetStub(Dictionary<string, LinkPreview?> entries)
    {
        lock (_gate) _stub = entries;
    }

    internal static readonly byte[] StubIcon = Convert.FromBase64String(
        "iVBORw0KGgoAAAANSUhEUgAAABAAAAAQCAIAAACQkWg2AAAAFUlEQVR42mNgqPpPGhrVMKph+GoAAG3QeRDihKnIAAAAAElFTkSuQmCC");

    /// <summary>
    /// Returns a copy of every URL a flight was started for, in start order; a URL retried after
    /// cooling appears again.
    /// </summary>
    public IReadOnlyList<string> Started { get { lock (_gate) return [.. _started]; } }

    public LinkPreview? Known(string url) { lock (_gate) return _pages.GetValueOrDefault(url); }
    /// <summary>
    /// A URL whose fetch is still in flight is not settled.
    /// </summary>
    public bool Settled(string url) { lock (_gate) return _pages.ContainsKey(url) || _failed.Contains(url) || _cooling.ContainsKey(url); }

    public async Task<LinkPreview?> PreviewAsync(string raw)
    {
        bool owner = false;
        Task<Outcome> flight;
        lock (_gate)
        {
            if (_pages.TryGetValue(raw, out LinkPreview? known))
            {
                Touch(raw);
                return known;
            }
            if (_failed.Contains(raw)) return null;
            // An existing flight is joined as is, without checking cooling.
            if (!_flights.TryGetValue(raw, out flight!))
            {
                if (_cooling.TryGetValue(raw, out TimeSpan until))
                {
                    if (_now() < until) return null;
                    _cooling.Remove(raw); // the cooling passed: try again now
                }
                // With a stub set, any absolute URI is accepted, because the stub decides the
                // answer.
                if (!Uri.TryCreate(raw, UriKind.Absolute, out Uri? url) || (_stub is null && !PublicHostPolicy.PublicHttps(url)))
                {
                    _failed.Add(raw);
                    return null;
                }
                _started.Add(raw);
                // The stub is captured under the lock so a later SetStub cannot change a flight
                // already running.
                Dictionary<string, LinkPreview?>? stub = _stub;
                // The flight is registered before the lock is released, so any concurrent ask for
                // the same URL finds it and awaits the same task.
                flight = Task.Run(() => LoadAsync(raw, url, stub));
                _flights[raw] = flight;
                owner = true;
            }
        }
        Outcome outcome;
        try
        {
            outcome = await flight;
        }
        catch
        {
            // If the flight throws, nothing is recorded, so the next ask starts a fresh fetch.
            // Only the starter removes the entry, which keeps one removal per flight.
            if (owner)
            {
                lock (_gate) _flights.Remove(raw);
            }
            throw;
        }
        // Joiners only read the outcome, so each result is stored exactly once.
        if (owner)
        {
            lock (_gate)
            {
                _flights.Remove(raw);
                switch (outcome.Kind)
                {
                    case Kind.Ok: Store(raw, outcome.Preview!); break;
                    case Kind.Refused: _failed.Add(raw); break;
                    case Kind.Transient: Cool(raw); break;
                }
            }
        }
        return outcome.Preview;
    }

    private void Cool(string key)
    {
        // With the default 60 seconds, a failure at elapsed 10s cools until 70s, and an ask at 70s
        // or later retries.
        _cooling[key] = _now() + _retryAfter;
        while (_cooling.Count > MaxCooling)
        {
            // The soonest to expire is the first to retry anyway.
            _cooling.Remove(_cooling.MinBy(kv => kv.Value).Key);
        }
    }

    private void Touch(string key)
    {
        // Fast path: the most recently used key is already last, which skips the linear Remove.
        if (_pageOrder.Count > 0 && _pageOrder[^1] == key) return;
        _pageOrder.Remove(key);
        _pageOrder.Add(key);
    }

    private void Store(string key, LinkPreview value)
    {
        if (!_pages.ContainsKey(key)) _pageOrder.Add(key);
        _pages[key] = value;
        // The front of _pageOrder is the least recently used key, because Touch moves each hit to
        // the end.
        while (_pageOrder.Count > MaxPages)
        {
            _pages.Remove(_pageOrder[0]);
            _pageOrder.RemoveAt(0);
        }
    }

    private async Task<Outcome> LoadAsync(string raw, Uri url, Dictionary<string, LinkPreview?>? stub)
    {
        if (stub is not null)
        {
            // A stub entry that is missing or null becomes Refused, so the URL is never retried.
            return stub.TryGetValue(raw, out LinkPreview? fixture) && fixture is not null
                ? new Outcome(Kind.Ok, fixture)
                : new Outcome(Kind.Refused);
        }
        // Stub answers return before this point and do not take a slot; only real fetches are
        // limited to MaxInFlight.
        await _inFlight.WaitAsync();
        try
        {
            LinkFetchResult page;
            try
            {
                page = await _fetcher.PageAsync(url);
            }
            catch (LinkFetchTransientException)
            {
                return new Outcome(Kind.Transient);
            }
            catch (Exception)
            {
                return new Outcome(Kind.Refused);
            }
            string type = page.Type.ToLowerInvariant();
            string title = "";
            // Candidates are built from the URL alone first, so a non-HTML answer can still yield
            // an icon.
            List<string> candidates = LinkPreviewParsing.IconCandidates("", page.Url.AbsoluteUri);
            if (type.Contains("html") || type.Contains("xml"))
            {
                string html = LinkPreviewParsing.Decode(page.Data, page.Type);
                // A page that landed on a sign-in screen gives no title.
                title = LinkPreviewParsing.IsSignInArrival(page.Url) ? "" : LinkPreviewParsing.TitleFromHtml(html);
                candidates = LinkPreviewParsing.IconCandidates(html, page.Url.AbsoluteUri);
            }
            (byte[]? icon, bool transient) = await IconAsync(page.Url.Host.Length > 0 ? page.Url.Host : url.Host, candidates);
            if (title.Length == 0 && icon is null)
            {
                // Suppose there is no title and every icon try failed. If any icon fetch was
                // transient, the URL cools and is retried; otherwise it is refused for good.
                return new Outcome(transient ? Kind.Transient : Kind.Refused);
            }
            return new Outcome(Kind.Ok, new LinkPreview(title, icon));
        }
        finally
        {
            _inFlight.Release();
        }
    }

    /// The first candidate that decodes as a raster image wins; an unknown
    /// or SVG answer moves on to the next. One cache slot per host
    /// (renderable bytes or none). A transient failure remembers nothing:
    /// the host did not answer, the icon is still there to be had.
    private async Task<(byte[]? bytes, bool transient)> IconAsync(string host, IReadOnlyList<string> candidates)
    {
        string key = host.ToLowerInvariant();
        lock (_gate)
        {
            // A cached null means the host is known to have no usable icon; it is returned without
            // fetching.
            if (_icons.TryGetValue(key, out byte[]? known)) return (known, false);
        }
        byte[]? found = null;
        bool transient = false;
        foreach (string candidate in candidates)
        {
            // Candidates that are not absolute public https URLs are skipped without a fetch.
            if (!Uri.TryCreate(candidate, UriKind.Absolute, out Uri? url) || !PublicHostPolicy.PublicHttps(url)) continue;
            LinkFetchResult icon;
            try
            {
                icon = await _fetcher.ImageAsync(url);
            }
            catch (LinkFetchTransientException)
            {
                transient = true;
                continue;
            }
            catch (Exception)
            {
                continue;
            }
            string mime = LinkPreviewParsing.ImageMime(icon.Data, icon.Type);
            // An empty MIME means the bytes were not recognised as an image.
            if (mime.Length == 0 || mime == "image/svg+xml") continue;
            found = icon.Data;
            break;
        }
        // Nothing is cached here, so a later load tries the host's icons again.
        if (found is null && transient) return (null, true);
        lock (_gate)
        {
            // A concurrent load may have cached this host already; its old bytes are subtracted
            // before replacing.
            if (_icons.ContainsKey(key)) _iconBytes -= _icons[key]?.Length ?? 0; else _iconOrder.Add(key);
            _icons[key] = found;
            _iconBytes += found?.Length ?? 0;
            // Eviction stops while one entry remains, so even a single icon above the byte cap
            // stays cached.
            while ((_iconOrder.Count > MaxIcons || _iconBytes > MaxIconBytes) && _iconOrder.Count > 1)
            {
                string evicted = _iconOrder[0];
                _iconOrder.RemoveAt(0);
                if (_icons.Remove(evicted, out byte[]? dropped)) _iconBytes -= dropped?.Length ?? 0;
            }
        }
        return (found, false);
    }

    private enum Kind { Ok, Refused, Transient }
    private sealed record Outcome(Kind Kind, LinkPreview? Preview = null);
}
