using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace Taltedex.Core.Browser;

/// <summary>
/// Each bot's last page, per account and profile: the newest one kept in memory while its browser
/// shows, and written sealed to the folder when it is flushed, so it outlives the app for a week.
/// </summary>
public sealed class BrowserLastPages
{
    private readonly string _folder;
    private readonly IBrowserLastPageProtector _protector;
    private readonly object _gate = new();
    private readonly Dictionary<(string Account, string Profile), BrowserLastPage> _kept = new();
    private readonly HashSet<(string Account, string Profile)> _unsaved = new();

    public BrowserLastPages(string folder, IBrowserLastPageProtector protector)
    {
        _folder = folder;
        _protector = protector;
    }

    /// <summary>The bot's last page while it is still fresh at <paramref name="now"/>; a stale one is forgotten.</summary>
    public BrowserLastPage? Page(string account, string profile, DateTimeOffset now)
    {
        BrowserLastPage? page;
        lock (_gate) _kept.TryGetValue((account, profile), out page);
        page ??= Read(account, profile);
        if (page is null) return null;
        if (page.Fresh(now)) return page;
        Forget(account, profile);
        return null;
    }

    /// <summary>Keeps the page in memory as the bot's newest; an empty or oversized picture is not kept.</summary>
    public void Keep(BrowserLastPage page, string account, string profile)
    {
        if (page.Jpeg.Length == 0 || page.Jpeg.Length > BrowserLastPage.MaxImage) return;
        lock (_gate)
        {
            _kept[(account, profile)] = page;
            _unsaved.Add((account, profile));
        }
    }

    /// <summary>Writes the kept page to disk, once per change. A page that cannot be sealed or written stays in memory only.</summary>
    public void Flush(string account, string profile)
    {
        BrowserLastPage? page;
        lock (_gate)
        {
            if (!_unsaved.Remove((account, profile)) || !_kept.TryGetValue((account, profile), out page)) return;
        }
        try
        {
            var file = FileFor(account, profile);
            Directory.CreateDirectory(Path.GetDirectoryName(file)!);
            var sealedBytes = _protector.Protect(JsonSerializer.SerializeToUtf8Bytes(page));
            // Written beside and moved over, so a reader never meets half a page.
            var temp = file + ".tmp";
            File.WriteAllBytes(temp, sealedBytes);
            File.Move(temp, file, overwrite: true);
        }
        catch (Exception) { }
    }

    /// <summary>Forgets every page of an account, in memory and on disk.</summary>
    public void Purge(string account)
    {
        lock (_gate)
        {
            foreach (var key in _kept.Keys.Where(k => k.Account == account).ToList())
            {
                _kept.Remove(key);
                _unsaved.Remove(key);
            }
        }
        try
        {
            var dir = Path.Combine(_folder, Key(account));
            if (Directory.Exists(dir)) Directory.Delete(dir, recursive: true);
        }
        catch (Exception) { }
    }

    private void Forget(string account, string profile)
    {
        lock (_gate)
        {
            _kept.Remove((account, profile));
            _unsaved.Remove((account, profile));
        }
        try { File.Delete(FileFor(account, profile)); } catch (Exception) { }
    }

    private BrowserLastPage? Read(string account, string profile)
    {
        try
        {
            var file = FileFor(account, profile);
            if (!File.Exists(file)) return null;
            var plain = _protector.Unprotect(File.ReadAllBytes(file));
            return plain is null ? null : JsonSerializer.Deserialize<BrowserLastPage>(plain);
        }
        // A page that cannot be opened or read is simply not restored.
        catch (Exception) { return null; }
    }

    private string FileFor(string account, string profile) =>
        Path.Combine(_folder, Key(account), Key(profile) + ".page");

    /// <summary>Names stand on disk as hashes, so no account or profile name can shape a path.</summary>
    private static string Key(string name) =>
        Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(name))).ToLowerInvariant()[..32];
}
