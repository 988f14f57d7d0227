using System.Net.Http;
using System.Text.Json.Nodes;

namespace Taltedex.Core.Capabilities;

/// <summary>A list fetched from the web and kept in a file, so the next launch shows the kept copy at once and
/// fetches again once it is older than FreshFor.</summary>
public sealed class WebCatalog<T>(string file, Func<HttpClient, Task<(List<T> Items, string Text)>> fetch, Func<string, List<T>> readKept, string failureWords)
{
    public static readonly TimeSpan FreshFor = TimeSpan.FromHours(6);
    /// <summary>
    /// One client for every catalog; a read slower than 30 seconds fails and is handled like any
    /// other failure.
    /// </summary>
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(30) };
    private DateTimeOffset? _readAt;
    private Task? _running;

    public IReadOnlyList<T>? Entries { get; private set; }
    public string? Error { get; private set; }
    public bool Loading { get; private set; }

    /// <summary>Joins a read already under way, skips a list that is still fresh, and otherwise reads again;
    /// force always reads again.</summary>
    public Task LoadAsync(bool force = false)
    {
        // A forced call starts a new read even while another is running.
        if (_running is { IsCompleted: false } running && !force) return running;
        // The freshness skip needs a list in memory, so the first call always reads.
        if (!force && _readAt is { } readAt && DateTimeOffset.UtcNow - readAt < FreshFor && Entries is not null) return Task.CompletedTask;
        return _running = ReadAsync(force);
    }

    /// <summary>Reads the kept file first when nothing is loaded yet, then the web. Anything short of a full
    /// list is dropped and the kept one stays.</summary>
    private async Task ReadAsync(bool force)
    {
        if (Entries is null && File.Exists(file))
        {
            try
            {
                // A kept file that gives no items is ignored.
                if (readKept(await File.ReadAllTextAsync(file)) is [_, ..] kept)
                {
                    Entries = kept;
                    // The kept copy's age comes from the file's write time.
                    _readAt = File.GetLastWriteTimeUtc(file);
                    // With force, the kept list is shown and the web is read anyway.
                    if (!force && DateTimeOffset.UtcNow - _readAt is { } age && age < FreshFor) return;
                }
            }
            catch { /* the remote list is worth the wait */ }
        }

        Loading = true;
        try
        {
            var (items, text) = await fetch(Http);
            // An empty list counts as a failure, so the earlier entries and the file stay.
            if (items.Count == 0) throw new FormatException("empty");
            Entries = items;
            _readAt = DateTimeOffset.UtcNow;
            Error = null;
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(file)!);
                // The fetched text is written as it came, so the next launch reads it with
                // readKept.
                await File.WriteAllTextAsync(file, text);
            }
            catch { /* never written down: another open reads it afresh */ }
        }
        catch
        {
            // The error shows only when there is nothing to show; a failed refresh leaves the
            // current entries.
            if (Entries is null) Error = failureWords;
        }
        finally
        {
            Loading = false;
        }
    }
}

/// <summary>The Marketplace's two lists: the Taltedex plugin list and the skills the marketplace page lists.</summary>
public static class MarketCatalogs
{
    public const string PluginsUrl = "https://taltedex-agent.nousresearch.com/docs/api/plugins.json";

    /// <summary>The skills in the marketplace page's one-line form; the full skills file is the fallback when
    /// the page carries fewer than twenty.</summary>
    public const string SkillsPageUrl = "https://taltedex-agent.nousresearch.com/marketplace?kind=skills";

    public const string SkillsFullUrl = "https://taltedex-agent.nousresearch.com/docs/api/skills.json";

    public static WebCatalog<PluginCatalogEntry> Plugins(string folder, string? url = null) => new(
        Path.Combine(folder, "plugin-catalog.json"),
        async http => { var text = await http.GetStringAsync(url ?? PluginsUrl); return (PluginCatalogEntry.Decode(text), text); },
        PluginCatalogEntry.Decode,
        "Couldn’t load the Taltedex plugin list. Check your internet connection and try again.");

    public static WebCatalog<MarketSkill> Skills(string folder, string? url = null) => new(
        Path.Combine(folder, "skill-catalog.json"),
        async http =>
        {
            var items = MarketSkill.ParsePage(await http.GetStringAsync(url ?? SkillsPageUrl));
            // The full-file fallback applies only to the default address; a passed address is used
            // as it is.
            if (items.Count < 20 && url is null) items = MarketSkill.DecodeFull(await http.GetStringAsync(SkillsFullUrl));
            // Skills are kept as a JSON array of each skill's ToJson form, whichever source they
            // came from.
            return (items, new JsonArray([.. items.Select(s => (JsonNode)s.ToJson())]).ToJsonString());
        },
        text => (J.Parse(text) as JsonArray ?? new JsonArray()).Select(MarketSkill.Read).OfType<MarketSkill>().ToList(),
        "Couldn’t load the Marketplace’s skills. Check your internet connection and try again.");
}
