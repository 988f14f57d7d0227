namespace Taltedex.Core.Model;

using System.Text.Json.Nodes;

// One taltedex session as the desk lists it.
public sealed record SessionRow(
    string Id, string Title, string Preview, string Profile, string? Source,
    DateTimeOffset? LastActive, long? MessageCount, bool Pinned, bool Unread,
    bool Archived, string? Model, string? Cwd = null, string? Branch = null)
{
    /// <summary>
    /// Returns null for a row with no id. The title falls back to the preview and then to a fixed
    /// label. The last-active time falls back to the start time.
    /// </summary>
    public static SessionRow? From(JsonNode? n)
    {
        var id = n is null ? null : J.Text(n, "id");
        if (id is null) return null;
        return new SessionRow(
            id,
            J.Text(n, "title") ?? J.Text(n, "preview") ?? "Untitled session",
            J.Text(n, "preview"),
            J.Text(n, "profile") ?? J.Text(n, "profile_name") ?? "default",
            J.Text(n, "source"),
            J.UnixTime(n, "last_active") ?? J.UnixTime(n, "started_at"),
            J.Int(n, "message_count"),
            J.Bool(n, "pinned") ?? false,
            J.Bool(n, "unread") ?? false,
            J.Bool(n, "archived") ?? false,
            J.Text(n, "model"),
            J.Text(n, "cwd"),
            J.Text(n, "git_branch") ?? J.Text(n, "branch"));
    }
}

// One recents bucket. Failed marks a bucket that never arrived, so "no
// sessions" can be told apart from "couldn't load".
public sealed record SessionSlice(IReadOnlyList<SessionRow> Rows, bool Failed)
{
    public static SessionSlice From(JsonNode? slice)
    {
        var rows = J.Arr(slice, "sessions");
        // A bucket with no sessions array is marked failed. An empty array is a loaded bucket with
        // no rows.
        if (rows is null) return new SessionSlice(Array.Empty<SessionRow>(), true);
        var list = new List<SessionRow>();
        // Rows that give no SessionRow are dropped without failing the whole bucket.
        list.AddRange(rows.Select(SessionRow.From).OfType<SessionRow>());
        return new SessionSlice(list, false);
    }
}

// All three sidebar buckets from the one sidebar payload.
public sealed record Sidebar(SessionSlice Recents, SessionSlice Cron, SessionSlice Messaging)
{
    // Recents from every profile; each bucket lists the sources it leaves out.
    public static readonly KeyValuePair<string, string>[] Query =
    [
        new("recents_profile", "all"), new("recents_limit", "50"), new("cron_limit", "50"), new("messaging_limit", "100"),
        new("recents_exclude", "acp,cron,kanban,oneshot,subagent,telegram,discord,slack,mattermost,matrix,signal,whatsapp,bluebubbles,photon,homeassistant,email,sms,webhook,api_server,weixin,wecom,qqbot,yuanbao,dingtalk,feishu"),
        new("messaging_exclude", "cron,acp,cli,codex,desktop,gateway,kanban,local,tui"),
        new("profile", "default"),
    ];

    /// <summary>
    /// Each bucket is read on its own, so one bad bucket leaves the other two usable.
    /// </summary>
    public static Sidebar Parse(JsonNode? j) => new(
        SessionSlice.From(J.Get(j, "recents")),
        SessionSlice.From(J.Get(j, "cron")),
        SessionSlice.From(J.Get(j, "messaging")));
}
