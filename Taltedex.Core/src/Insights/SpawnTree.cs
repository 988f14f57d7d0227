/*
 * Builds a display tree of subagent records grouped by bot profile and then by chat, and formats
 * the text shown in panels, tiles and speech. Build merges per-profile delegation answers into
 * records deduplicated by id and assigns each to the profile owning its session, or else to the
 * profile that reported it. It then groups each profile's records by owner session into chats and
 * orders each chat's records with Flatten. The filled Bots list is the state that Total, Active,
 * Records, Signature, Headline and Tiles all read. The static helpers format single records and
 * durations.
 */
using Taltedex.Core.Composer;

namespace Taltedex.Core.Insights;

/// <summary>
/// Subagent panel tree projection — port contract for all platforms. Pure domain.
/// </summary>
public sealed class SpawnTree
{
    /// <summary>
    /// Caps Row.Indent only; Level keeps the true depth, which Spoken uses.
    /// </summary>
    public const int MaxIndent = 4;
    public const double IndentWidth = 16;
    /// <summary>
    /// Width threshold used by IsWide.
    /// </summary>
    public const double WideAt = 742;
    public bool Paused { get; set; }
    public int Total => Bots.Sum(b => b.Count);
    public int Active => Bots.Sum(b => b.Running);
    public bool IsEmpty => Total == 0;
    /// <summary>
    /// Yields records in bot, chat and row order as Build produced them.
    /// </summary>
    public IEnumerable<SpawnRecord> Records => Bots.SelectMany(b => b.Chats.SelectMany(c => c.Rows.Select(r => r.Record)));
    /// <summary>
    /// For example, Total 1 and Active 0 gives "1 subagent · 0 active".
    /// </summary>
    public string Header => $"{Total} {(Total == 1 ? "subagent" : "subagents")} · {Active} active";

    /// <summary>Diffable signature, paused flag first.</summary>
    public string Signature => (Paused ? "P|" : "")
        + string.Join(";", Bots.Select(b => b.Id + ":" + string.Join(",", b.Chats.Select(c =>
            c.Id + "=" + c.Title + "[" + string.Join(",", c.Rows.Select(r => $"{r.Id}/{r.Level}/{r.Record}")) + "]"))));

    /// <summary>
    /// Build sets Id to the profile, "|", then the record id, so a record appears under only one
    /// profile.
    /// </summary>
    public sealed record Row(string Id, SpawnRecord Record, int Level)
    {
        /// <summary>
        /// A row at Level 6 indents as 4.
        /// </summary>
        public int Indent => Math.Min(Level, MaxIndent);
    }

    /// <summary>A conversation chat: its own leaf title over its subagent rows.</summary>
    public sealed record Chat(string Id, string? SessionId, string Title, IReadOnlyList<Row> Rows);

    /// <summary>A bot: chats in first-seen order. Its rows sum to Count.</summary>
    public sealed record BotGroup(string Id, IReadOnlyList<Chat> Chats)
    {
        public int Count => Chats.Sum(c => c.Rows.Count);
        /// <summary>
        /// Counts only rows whose status is Running; Queued rows are not included.
        /// </summary>
        public int Running => Chats.Sum(c => c.Rows.Count(r => r.Record.Status == SpawnStatus.Running));
    }

    /// <summary>A known session: the profile that owns it and its title.</summary>
    public sealed record Session(string Profile, string Title);

    /// <summary>
    /// Answers are taken in order, and that order decides record ownership ties and bot order;
    /// sessions maps a session id to its owning profile and title.
    /// </summary>
    public static SpawnTree Build(IReadOnlyList<(string Profile, DelegationStatus Status)> answers,
        IReadOnlyDictionary<string, Session> sessions)
    {
        var owner = new Dictionary<string, string>();
        var order = new List<string>();
        var records = new Dictionary<string, SpawnRecord>();
        // A record reported by several answers keeps the first answer's copy and position.
        foreach (var (key, status) in answers)
            foreach (var r in status.Active)
                if (!records.ContainsKey(r.Id))
                {
                    records[r.Id] = r;
                    order.Add(r.Id);
                    // A record whose owner session is known goes to that session's profile; an
                    // unknown or null session falls back to the answering profile.
                    owner[r.Id] = r.OwnerSession != null && sessions.TryGetValue(r.OwnerSession, out var o) ? o.Profile : key;
                }

        // Bot order is the answering profiles first, then any owner profiles that did not answer,
        // in record order.
        var profiles = answers.Select(a => a.Profile).ToList();
        foreach (var id in order)
            if (!profiles.Contains(owner[id])) profiles.Add(owner[id]);

        // The whole tree is paused if any single answer reports paused.
        var tree = new SpawnTree { Paused = answers.Any(a => a.Status.Paused) };
        var builtGroups = new HashSet<string>();
        foreach (var profile in profiles)
        {
            if (!builtGroups.Add(profile)) continue; // one bot card per profile, whoever answered first
            var mine = order.Where(id => owner[id] == profile).Select(id => records[id]).ToList();
            // Profiles that answered but own no records get no bot group.
            if (mine.Count == 0) continue;
            var byChat = new Dictionary<string, List<SpawnRecord>>();
            var chatOrder = new List<string>();
            foreach (var r in mine)
            {
                // Records without an owner session share one chat under the empty key, whose
                // SessionId becomes null.
                var key = r.OwnerSession ?? "";
                if (!byChat.TryGetValue(key, out var list)) { chatOrder.Add(key); byChat[key] = list = []; }
                list.Add(r);
            }
            var chats = chatOrder.Select(key =>
            {
                // The title falls back to "Chat" when the session is unknown or its title is blank
                // after trimming.
                var title = sessions.TryGetValue(key, out var s) ? s.Title.Trim() : "";
                var rows = Flatten(byChat[key]).Select(x => new Row(profile + "|" + x.Record.Id, x.Record, x.Level)).ToList();
                return new Chat(profile + "|" + key, key.Length == 0 ? null : key, title.Length == 0 ? "Chat" : title, rows);
            }).ToList();
            tree.Bots.Add(new BotGroup(profile, chats));
        }
        return tree;
    }

    /// <summary>
    /// Filled only by Build; an instance made any other way stays empty.
    /// </summary>
    public List<BotGroup> Bots { get; } = [];

    /// <summary>Depth-first with parent<->child cycles surfaced as roots.</summary>
    public static List<(SpawnRecord Record, int Level)> Flatten(IReadOnlyList<SpawnRecord> records)
    {
        // Duplicate ids are dropped, keeping the first; position records each id's input index for
        // tie-breaking.
        var byId = new Dictionary<string, SpawnRecord>();
        var ids = new List<string>();
        foreach (var r in records)
            if (byId.TryAdd(r.Id, r)) ids.Add(r.Id);
        var position = ids.Select((id, i) => (id, i)).ToDictionary(x => x.id, x => x.i);
        var children = new Dictionary<string, List<string>>();
        var roots = new List<string>();
        foreach (var id in ids)
        {
            // A record becomes a child only when its parent is a different record in this same
            // list; a self-parent or a missing parent makes it a root.
            if (byId[id].ParentId is { } p && p != id && byId.ContainsKey(p))
            {
                if (!children.TryGetValue(p, out var list)) children[p] = list = [];
                list.Add(id);
            }
            else roots.Add(id);
        }
        var output = new List<(SpawnRecord, int)>();
        var visited = new HashSet<string>();
        // Sorts by StartedAt ascending with unknown start times last, and equal times keep their
        // input order.
        int Order(string a, string b)
        {
            var aa = byId[a].StartedAt ?? double.MaxValue;
            var bb = byId[b].StartedAt ?? double.MaxValue;
            return aa == bb ? position[a].CompareTo(position[b]) : aa.CompareTo(bb);
        }
        // An explicit stack replaces recursion, so deep chains cannot overflow the call stack.
        void Visit(string start)
        {
            var stack = new Stack<(string Id, int Level)>();
            stack.Push((start, 0));
            while (stack.Count > 0)
            {
                var (id, level) = stack.Pop();
                // The visited check stops a cycle from looping and skips ids pushed more than
                // once.
                if (!visited.Add(id)) continue;
                output.Add((byId[id], level));
                if (children.TryGetValue(id, out var kids))
                {
                    var sorted = kids.ToList();
                    sorted.Sort(Order);
                    // Children are pushed in reverse so the earliest-started child pops first and
                    // is output first.
                    for (var i = sorted.Count - 1; i >= 0; i--)
                        if (!visited.Contains(sorted[i])) stack.Push((sorted[i], level + 1));
                }
            }
        }
        roots.Sort(Order);
        foreach (var id in roots) Visit(id);
        // Records caught in a parent cycle, such as A under B and B under A, are reached from no
        // root; each round roots the earliest unvisited one at level 0, so if A started first A is
        // at level 0 and B at level 1.
        while (true)
        {
            var next = ids.Where(id => !visited.Contains(id)).ToList();
            if (next.Count == 0) break;
            next.Sort(Order);
            Visit(next[0]);
        }
        return output;
    }

    public static string? Duration(double? seconds)
    {
        // Returns null for a missing, NaN, infinite or negative value, or one at or above 3.2e9
        // seconds.
        if (seconds is not { } s || !double.IsFinite(s) || s < 0 || s >= 3.2e9) return null;
        // Fractional seconds are truncated.
        var t = (long)s;
        if (t < 60) return $"{t}s";
        if (t < 3600) return $"{t / 60}m {t % 60}s";
        // For example, 3725 seconds gives "1h 2m"; each form shows only two units.
        if (t < 86400) return $"{t / 3600}h {t % 3600 / 60}m";
        return $"{t / 86400}d {t % 86400 / 3600}h";
    }

    public static string Tools(int count) => count == 1 ? "1 tool" : $"{count} tools";

    /// <summary>Model · tools · status — no agent id, no parent.</summary>
    public static string Detail(SpawnRecord r, double now)
    {
        var parts = new List<string>();
        if (r.Model is not null) parts.Add(ModelNames.DisplayModelName(r.Model));
        if (r.ToolCount is { } c) parts.Add(Tools(c));
        // Any status other than Running, Queued or Done reads "failed"; a running record with no
        // usable duration reads plain "running".
        parts.Add(r.Status switch
        {
            SpawnStatus.Running => Duration(r.StartedAt is { } s ? now - s : null) is { } d ? "running " + d : "running",
            SpawnStatus.Queued => "queued",
            SpawnStatus.Done => "done",
            _ => "failed",
        });
        return string.Join(" · ", parts);
    }

    /// <summary>One spoken line for a bot's row: subject, status, details, depth. No numeric id.</summary>
    public static string Spoken(Row row, double now)
    {
        // The goal is the subject, with "Subagent" used when it is null.
        var parts = new List<string> { row.Record.Goal ?? "Subagent", SpawnStatusWords.Word(row.Record.Status) };
        if (row.Record.Model is not null) parts.Add(ModelNames.DisplayModelName(row.Record.Model));
        if (row.Record.ToolCount is { } c) parts.Add(Tools(c));
        // Elapsed time is spoken only for running records whose start is not in the future.
        if (row.Record.Status == SpawnStatus.Running && row.Record.StartedAt is { } s && now >= s)
            parts.Add("for " + FullDuration(now - s));
        // Depth is spoken one-based and roots omit it, so a Level 1 row says "level 2".
        if (row.Level > 0) parts.Add($"level {row.Level + 1}");
        return string.Join(", ", parts);
    }

    public static string FullDuration(double seconds)
    {
        // Negative input clamps to zero and fractions are truncated.
        long t = (long)Math.Max(0, seconds);
        (long Amount, string Word)[] units =
        [
            (604800, "week"),
            (86400, "day"),
            (3600, "hour"),
            (60, "minute"),
            (1, "second"),
        ];
        var chosen = new List<string>();
        // Keeps at most two adjacent units and stops at the first zero after a unit is chosen:
        // 90061 gives "1 day, 1 hour" and 3601 gives just "1 hour".
        foreach (var (each, word) in units)
        {
            if (chosen.Count == 2) break;
            var amount = t / each;
            if (amount == 0 && chosen.Count == 0) continue;
            if (amount == 0) break;
            chosen.Add($"{amount} {word}{(amount == 1 ? "" : "s")}");
            t -= amount * each;
        }
        // Input under one second gives "0 seconds".
        return chosen.Count > 0 ? string.Join(", ", chosen) : $"0 seconds";
    }

    public string Headline => Active switch
    {
        0 => "No Subagents Working",
        1 => "1 Subagent Working",
        _ => $"{Active} Subagents Working",
    };
    /// <summary>
    /// The chat count sums chats across all bots.
    /// </summary>
    public string HeadlineDetail => IsEmpty ? "Helpers a bot starts show up here while they run."
        : $"{Total} listed, for {Bots.Count} {(Bots.Count == 1 ? "bot" : "bots")} in {Bots.Sum(b => b.Chats.Count)} {(Bots.Sum(b => b.Chats.Count) == 1 ? "chat" : "chats")}.";

    public IReadOnlyList<(string Title, string Count, string Detail, bool Alert)> Tiles(double now)
    {
        var records = Records.ToList();
        var starts = records.Where(r => r.Status == SpawnStatus.Running && r.StartedAt is not null)
            .Select(r => r.StartedAt!.Value).ToList();
        // The longest run is measured from the earliest start among running records that have one.
        var longest = starts.Count > 0 ? Duration(now - starts.Min()) : null;
        int A(SpawnStatus s) => records.Count(r => r.Status == s);
        var failed = A(SpawnStatus.Failed);
        // Always four tiles in a fixed order, with counts in invariant culture; only Failed raises
        // an alert, and only when at least one record failed.
        return
        [
            ("Running", A(SpawnStatus.Running).ToString(System.Globalization.CultureInfo.InvariantCulture),
                longest != null ? "longest " + longest : "working now", false),
            ("Queued", A(SpawnStatus.Queued).ToString(System.Globalization.CultureInfo.InvariantCulture),
                "waiting to start", false),
            ("Done", A(SpawnStatus.Done).ToString(System.Globalization.CultureInfo.InvariantCulture),
                "finished, still listed", false),
            ("Failed", failed.ToString(System.Globalization.CultureInfo.InvariantCulture),
                failed > 0 ? "stopped with an error" : "none", failed > 0),
        ];
    }

    /// <summary>A bot's card summary: its helper count and how many are still running.</summary>
    public static string BotSummary(BotGroup bot) =>
        $"{bot.Count} {(bot.Count == 1 ? "subagent" : "subagents")} · {bot.Running} running";

    /// <summary>
    /// NaN and infinite widths are never wide.
    /// </summary>
    public static bool IsWide(double width) => double.IsFinite(width) && width >= WideAt;
}
