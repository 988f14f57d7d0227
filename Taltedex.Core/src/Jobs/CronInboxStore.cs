/*
 * Keeps the scheduled-run inbox rows and unread count, filled by CronInboxApi through the injected
 * call delegate. RefreshAsync numbers each refresh so that only the newest one writes the list,
 * error or loading state. SetReadAsync changes a row locally at once and records the target in
 * _pendingReads with a unique token. When the server answers, the server's state is applied, or
 * the row is rolled back, only if that token is still the newest for the row. ApplyPage lays
 * pending marks over each fresh page, so a refresh that lands mid-toggle keeps the optimistic
 * value.
 */
using System.Linq;
using System.Text.Json.Nodes;
using Taltedex.Core.Rpc;

namespace Taltedex.Core.Jobs;

/// <summary>Holds the scheduled-run inbox. <see cref="Changed"/> fires whenever the list, the loading state
/// or a row's read state changes, including an optimistic mark and its rollback.</summary>
public sealed class CronInboxStore
{
    private readonly Func<string, JsonObject, TimeSpan, CancellationToken, Task<JsonNode>> _call;
    /// <summary>
    /// Bumped by every refresh; a refresh whose captured value no longer matches has been
    /// superseded and leaves state alone.
    /// </summary>
    private int _listGeneration;
    private int _nextReadToken;
    private readonly List<CronInboxItem> _items = new();
    /// <summary>
    /// Per session id, the Read element holds the target value of Unread, which is the negation of
    /// the requested read flag, and Token is the call that set it.
    /// </summary>
    private readonly Dictionary<string, (bool Read, int Token)> _pendingReads = new(StringComparer.Ordinal);

    public CronInboxStore(Func<string, JsonObject, TimeSpan, CancellationToken, Task<JsonNode>> call) => _call = call;
    public CronInboxStore(RpcConnection rpc)
        : this((m, p, t, c) => rpc.RequestAsync(m, p, t, c)) { }

    public IReadOnlyList<CronInboxItem> Items => _items;
    public int UnreadCount { get; private set; }
    public bool Supported { get; private set; }
    public bool Loading { get; private set; }
    public string? LoadError { get; private set; }

    public event Action? Changed;

    public async Task RefreshAsync(string? profile = null, int limit = 200, CancellationToken ct = default)
    {
        var gen = ++_listGeneration;
        Loading = true;
        Changed?.Invoke();
        try
        {
            var page = await CronInboxApi.ListAsync(_call, profile, limit, ct).ConfigureAwait(false);
            if (gen != _listGeneration) return; // a newer refresh owns the state
            if (page.Unsupported)
            {
                Supported = false;
                _items.Clear();
                UnreadCount = 0;
                LoadError = null;
                return;
            }
            Supported = true;
            LoadError = null;
            ApplyPage(page);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // An older refresh that fails after a newer one started must not set LoadError over
            // the newer outcome.
            if (gen != _listGeneration) return;
            LoadError = ex.Message;
        }
        finally
        {
            // Only the newest refresh clears Loading, so overlapping refreshes keep it true until
            // the last one ends; a cancelled refresh still reaches this step.
            if (gen == _listGeneration) { Loading = false; Changed?.Invoke(); }
        }
    }

    /// <summary>Optimistically toggles one row, then confirms with the server's authoritative
    /// state. An older request that finishes after a newer same-row request never overwrites it.</summary>
    public async Task<bool> SetReadAsync(string sessionId, bool read, string? profile = null, CancellationToken ct = default)
    {
        var target = !read;
        var current = _items.FirstOrDefault(i => i.SessionId == sessionId);
        // Stays null when the row is not in the list; the rollback then has nothing to restore.
        var prior = current?.Unread;
        // A newer call on the same row overwrites the entry. For example, call 1 marks read and
        // call 2 marks unread; when call 1 finishes, the stored token is 2, so call 1 changes
        // nothing.
        var token = ++_nextReadToken;
        _pendingReads[sessionId] = (target, token);
        ApplyLocalUnread(sessionId, target);
        Changed?.Invoke();

        try
        {
            var done = await CronInboxApi.SetReadAsync(_call, sessionId, read,
                profile ?? current?.Profile, ct).ConfigureAwait(false);
            if (_pendingReads.TryGetValue(sessionId, out var pending) && pending.Token == token)
            {
                _pendingReads.Remove(sessionId);
                ApplyLocalUnread(done.SessionId, done.Unread);
                Changed?.Invoke();
            }
            // True means the server accepted the call, even when a newer call on the row decided
            // the displayed state.
            return true;
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            if (_pendingReads.TryGetValue(sessionId, out var pending) && pending.Token == token)
            {
                _pendingReads.Remove(sessionId);
                if (prior is not null)
                    ApplyLocalUnread(sessionId, prior.Value);
                Changed?.Invoke();
            }
            return false;
        }
    }

    private void ApplyPage(CronInboxPage page)
    {
        _items.Clear();
        var overlayDelta = 0;
        foreach (var item in page.Items)
        {
            if (_pendingReads.TryGetValue(item.SessionId, out var pending) && item.Unread != pending.Read)
            {
                // The page's count reflects server state, so each overridden row moves it by one.
                // For example, a count of 5 with one row pending as read that the server still
                // shows unread gives 4.
                overlayDelta += pending.Read ? 1 : -1;
                _items.Add(item with { Unread = pending.Read });
            }
            else _items.Add(item);
        }
        UnreadCount = Math.Max(0, page.UnreadCount + overlayDelta);
    }

    private void ApplyLocalUnread(string sessionId, bool unread)
    {
        var idx = _items.FindIndex(i => i.SessionId == sessionId);
        // Skipping rows that are missing or already at the value keeps UnreadCount from being
        // adjusted twice.
        if (idx < 0 || _items[idx].Unread == unread) return;
        _items[idx] = _items[idx] with { Unread = unread };
        UnreadCount = Math.Max(0, UnreadCount + (unread ? 1 : -1));
    }
}
