using System.Text.Json.Nodes;
using Taltedex.Core.Auth;
using Taltedex.Core.Model;
using Taltedex.Core.Net;

namespace Taltedex.Core.Gateways;

/// <summary>
/// The saved gateways as the switcher shows them: which one is in use, which one is being
/// switched to or removed, and for the others whether they can be reached and how much moved on
/// them since they were left (their parked roster against their recent chats).
/// </summary>
public sealed class GatewayHub(ITokenStore store, IParkedRosters parked, Func<HttpMessageHandler?>? handlerFactory = null)
{
    /// <summary>How long after launch the first check of the other gateways runs.</summary>
    public static readonly TimeSpan FirstCheck = TimeSpan.FromSeconds(20);
    /// <summary>How often the other gateways are checked after that.</summary>
    public static readonly TimeSpan Every = TimeSpan.FromMinutes(5);
    /// <summary>A check asked for soon after another one waits for this long since it.</summary>
    private static readonly TimeSpan Soon = TimeSpan.FromMinutes(1);

    private readonly object _gate = new();
    private readonly Dictionary<string, int> _news = new();
    private readonly HashSet<string> _unreachable = new();
    private readonly HashSet<string> _removing = new();
    private readonly CancellationTokenSource _life = new();
    private Task _check = Task.CompletedTask;
    private DateTimeOffset _lastCheck = DateTimeOffset.MinValue;

    public event Action? Changed;

    /// <summary>The account in use; null when none is.</summary>
    public string? CurrentKey { get; set; }

    /// <summary>The account a switch is under way to; null when none is.</summary>
    public string? SwitchingTo { get; private set; }

    /// <summary>Whether there is another gateway to check at all.</summary>
    public bool IsShown => Saved().Accounts.Count > 1;

    /// <summary>The store as it stands; an unreadable store reads as no accounts.</summary>
    public SavedAccounts Saved()
    {
        try { return SavedAccounts.FromJson(store.Read()); }
        catch (TokenStoreUnavailableException) { return new SavedAccounts(); }
    }

    public IReadOnlyList<GatewayRow> Rows
    {
        get
        {
            var saved = Saved();
            lock (_gate)
                return saved.Accounts.Select(a =>
                {
                    var url = new Uri(a.Url.TrimEnd('/') + "/");
                    var account = GatewayNaming.AccountName(a.Username);
                    var current = a.Key == CurrentKey;
                    return new GatewayRow(a.Key, url, GatewayNaming.Title(url, a.Label),
                        a.IsSignedIn ? account : "Signed Out", a.Label ?? "", GatewayNaming.Host(url, true),
                        account, current, a.IsSignedIn, current ? 0 : _news.GetValueOrDefault(a.Key),
                        !current && _unreachable.Contains(a.Key));
                }).ToList();
        }
    }

    /// <summary>The title of the gateway in use; empty when none is.</summary>
    public string CurrentTitle => Rows.FirstOrDefault(r => r.IsCurrent)?.Title ?? "";

    /// <summary>The alerts waiting on the gateways not in use.</summary>
    public int OtherNews => Rows.Where(r => !r.IsCurrent).Sum(r => r.News);

    /// <summary>The saved accounts or the one in use changed.</summary>
    public void AccountsChanged() => Changed?.Invoke();

    /// <summary>Keeps the roster of an account, so what moves there while it is left can be told.</summary>
    public void Park(string accountKey, IReadOnlyList<Bot> bots) =>
        parked.Write(accountKey, bots.Select(b => new ParkedChat(b.Name, b.DisplayName, b.LastActive)).ToList());

    /// <summary>Starts a switch; every call is followed by exactly one <see cref="EndSwitch"/>.</summary>
    public StoredAccount BeginSwitch(string key)
    {
        var account = Saved().Find(key) ?? throw new GatewayException("invalid-url", "This gateway is no longer saved on this PC.");
        lock (_gate)
        {
            if (SwitchingTo != null) throw new InvalidOperationException("A switch is already under way.");
            SwitchingTo = key;
        }
        Changed?.Invoke();
        return account;
    }

    public void EndSwitch(bool switched)
    {
        lock (_gate)
        {
            // The gateway switched to is in use now: what waited there is seen.
            if (switched && SwitchingTo is { } key) { _news.Remove(key); _unreachable.Remove(key); }
            SwitchingTo = null;
        }
        Changed?.Invoke();
    }

    public bool IsRemoving(string key)
    {
        lock (_gate) return _removing.Contains(key);
    }

    /// <summary>Sets or, with null, drops the name this PC gives a gateway.</summary>
    public void Rename(string key, string? label)
    {
        var saved = Saved();
        if (!saved.Update(key, a => a with { Label = SignIn.AccountLabel(label) }))
            throw new GatewayException("invalid-url", "This gateway is no longer saved on this PC.");
        store.Write(saved.ToJson());
        Changed?.Invoke();
    }

    /// <summary>Signs this PC out of a gateway not in use and forgets it: its session is revoked
    /// where it can be, its local data purged, its row removed.</summary>
    public async Task RemoveAsync(string key, Action<string> purge)
    {
        lock (_gate) _removing.Add(key);
        Changed?.Invoke();
        try
        {
            if (Saved().Find(key) is { } account && Open(account) is { } session)
                using (session) await session.LogoutAsync(TimeSpan.FromSeconds(5));
            purge(key);
            parked.Forget(key);
            var saved = Saved();
            saved.Remove(key);
            store.Write(saved.ToJson());
            lock (_gate) { _news.Remove(key); _unreachable.Remove(key); }
        }
        finally
        {
            lock (_gate) _removing.Remove(key);
            Changed?.Invoke();
        }
    }

    /// <summary>Checks soon: at once when forced or when the last check is a while ago.</summary>
    public void CheckSoon(bool force = false)
    {
        lock (_gate) if (!force && DateTimeOffset.UtcNow - _lastCheck < Soon) return;
        _ = CheckAsync();
    }

    /// <summary>Asks every other signed-in gateway what moved since it was left. One check runs
    /// at a time; a call while one runs joins it.</summary>
    public Task CheckAsync()
    {
        lock (_gate)
        {
            if (!_check.IsCompleted || _life.IsCancellationRequested) return _check;
            _lastCheck = DateTimeOffset.UtcNow;
            return _check = Task.Run(() => CheckAllAsync(_life.Token));
        }
    }

    public async Task StopNewsForQuitAsync()
    {
        await _life.CancelAsync();
        Task running;
        lock (_gate) running = _check;
        try { await running; } catch (Exception) { }
    }

    private async Task CheckAllAsync(CancellationToken ct)
    {
        foreach (var account in Saved().Accounts)
        {
            if (ct.IsCancellationRequested) return;
            if (account.Key == CurrentKey || !account.IsSignedIn) continue;
            if (Open(account) is not { } session) continue;
            int? news = null;
            using (session)
            {
                try { news = await NewsAsync(session, parked.Read(account.Key), ct); }
                catch (GatewayException e) when (e.Code is "offline" or "timeout") { }
                catch (GatewayException) { news = 0; }
                catch (OperationCanceledException) { return; }
            }
            lock (_gate)
            {
                if (news is { } n) { _news[account.Key] = n; _unreachable.Remove(account.Key); }
                else _unreachable.Add(account.Key);
            }
        }
        Changed?.Invoke();
    }

    /// <summary>The chats of parked bots that were active after the roster was parked.</summary>
    private static async Task<int> NewsAsync(GatewaySession session, IReadOnlyList<ParkedChat>? roster, CancellationToken ct)
    {
        var answer = await session.SendAsync(HttpMethod.Get, "/api/profiles/sessions",
            [new("limit", "50"), new("offset", "0"), new("archived", "exclude"), new("order", "recent"), new("profile", "all")],
            timeout: TimeSpan.FromSeconds(15), ct: ct);
        if (roster is null || !answer.Ok) return 0;
        var since = roster.ToDictionary(c => c.Bot, c => c.LastActive ?? DateTimeOffset.MinValue);
        return (J.Arr(answer.Json ?? new JsonObject(), "sessions") ?? new JsonArray()).OfType<JsonNode>()
            .Count(s => since.TryGetValue(J.Text(s, "profile") ?? "default", out var left)
                && J.UnixTime(s, "last_active") is { } active && active > left);
    }

    private GatewaySession? Open(StoredAccount account)
    {
        try { return new GatewaySession(GatewayAddress.Validated(account.Url), account, store, handlerFactory?.Invoke()); }
        catch (GatewayException) { return null; }
    }
}
