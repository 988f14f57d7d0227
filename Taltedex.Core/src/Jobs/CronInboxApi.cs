/*
 * The scheduled-run inbox over RPC: cron.inbox.list pages the sessions that scheduled runs opened,
 * newest first, with the account's unread count; cron.inbox.read marks one read or unread and
 * answers the row's state as the gateway now holds it. A gateway without the inbox answers
 * -32601, which reads as an unsupported page rather than an error.
 */
using System.Text.Json.Nodes;
using Taltedex.Core.Net;

namespace Taltedex.Core.Jobs;

/// <summary>One session a scheduled run opened, and whether it is still unread.</summary>
public sealed record CronInboxItem(string SessionId, string? Profile, bool Unread)
{
    /// <summary>Null for a row without a session id.</summary>
    public static CronInboxItem? From(JsonNode? n) =>
        J.Text(n!, "session_id") is { } id
            ? new CronInboxItem(id, J.Text(n!, "profile"), J.Bool(n!, "unread") ?? false)
            : null;
}

/// <summary>One page of the inbox; <see cref="Unsupported"/> when the gateway has no inbox.</summary>
public sealed record CronInboxPage(IReadOnlyList<CronInboxItem> Items, int UnreadCount, bool Unsupported = false)
{
    public static CronInboxPage None { get; } = new([], 0, true);
}

public static class CronInboxApi
{
    private static readonly TimeSpan Timeout = TimeSpan.FromSeconds(15);

    public static async Task<CronInboxPage> ListAsync(Func<string, JsonObject, TimeSpan, CancellationToken, Task<JsonNode>> call,
        string? profile, int limit, CancellationToken ct)
    {
        var p = new JsonObject { ["limit"] = limit };
        if (!string.IsNullOrEmpty(profile)) p["profile"] = profile;
        JsonNode res;
        try { res = await call("cron.inbox.list", p, Timeout, ct).ConfigureAwait(false); }
        catch (GatewayException ex) when (ex.RpcCode == -32601) { return CronInboxPage.None; }
        var items = (J.Arr(res, "items") ?? new JsonArray()).Select(CronInboxItem.From).OfType<CronInboxItem>().ToList();
        // Without a count the page's own unread rows are the count.
        var unread = J.Int(res, "unread_count") is { } n ? (int)n : items.Count(i => i.Unread);
        return new CronInboxPage(items, unread);
    }

    /// <returns>The row as the gateway holds it after the write.</returns>
    public static async Task<CronInboxItem> SetReadAsync(Func<string, JsonObject, TimeSpan, CancellationToken, Task<JsonNode>> call,
        string sessionId, bool read, string? profile, CancellationToken ct)
    {
        var p = new JsonObject { ["session_id"] = sessionId, ["read"] = read };
        if (!string.IsNullOrEmpty(profile)) p["profile"] = profile;
        var res = await call("cron.inbox.read", p, Timeout, ct).ConfigureAwait(false);
        // A bare acknowledgement means the write landed as asked.
        return CronInboxItem.From(res) ?? new CronInboxItem(sessionId, profile, !read);
    }
}
