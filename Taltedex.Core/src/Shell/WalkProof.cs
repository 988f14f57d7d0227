using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;
using Taltedex.Core.Artifacts;
using Taltedex.Core.Bots;
using Taltedex.Core.Composer;
using Taltedex.Core.Jobs;
using Taltedex.Core.QuickActions;
using Taltedex.Core.Transcripts;

namespace Taltedex.Core.Shell;

/// <summary>The deciders the --automation-walk passes read the app by. Pure — given what the
/// gateway's stand-in saw and what the app reads of itself, each returns what the walk did
/// wrong (named for the log), or null.</summary>
public static class WalkProof
{
    /// <summary>The prompt methods — what the walk looks for when it checks that nothing sends.</summary>
    public static readonly IReadOnlyList<string> PromptMethods = new[]
    {
        "prompt.submit", "prompt.btw", "prompt.background", "session.redirect", "slash.exec",
        "command.dispatch",
    };

    public const string TripStoredId = "20261005_090000_menus001";
    public const string TripTitle = "Trip planning";

    /// <summary>The word the Find Next pass searches for.</summary>
    public const string FindWord = "food";
    public const int FindMatches = 2;

    /// <summary>The home page's tasks, in pin order (Default: my order)…</summary>
    public static readonly IReadOnlyList<string> HomeMyOrder = new[] { "t_h_filter", "t_h_gutters", "t_porch", "t_cleaning" };

    /// <summary>…and by due date, ties breaking by pin order.</summary>
    public static readonly IReadOnlyList<string> HomeByDue = new[] { "t_cleaning", "t_h_filter", "t_h_gutters", "t_porch" };

    public const string HomeList = "sec_home";
    public const string TasksMovePick = "t_h_gutters";
    public const string TasksMoveTo = "sec_work";
    public static readonly IReadOnlyList<string> TasksDonePicks = new[] { "t_cleaning", "t_h_filter" };
    public const string TasksDeletePick = "t_porch";
    /// <summary>
    /// HomeMyOrder with t_cleaning and t_h_filter (TasksDonePicks) taken out: [t_h_filter,
    /// t_h_gutters, t_porch, t_cleaning] leaves [t_h_gutters, t_porch].
    /// </summary>
    public static readonly IReadOnlyList<string> HomeAfterDone = new[] { "t_h_gutters", "t_porch" };
    /// <summary>
    /// Moving t_h_gutters (TasksMovePick) to sec_work then leaves [t_porch].
    /// </summary>
    public static readonly IReadOnlyList<string> HomeAfterMove = new[] { "t_porch" };

    /// <summary>How many REST requests the stand-in's gateway has served.</summary>
    public static int RestCount(JsonNode fixtureState) => J.Arr(fixtureState, "rest")?.Count ?? 0;

    /// <summary>Did the walk's writes to the tasks plugin amount to PUTs of its settings only,
    /// each carrying a sort, the last one saving <paramref name="sort"/>?</summary>
    public static string TasksSortSaved(JsonNode fixtureState, int mark, string sort)
    {
        var settings = "/api/plugins/ixdazo-push/tasks/settings";
        // A negative mark reads as 0. Entries without a method are dropped and GETs never count,
        // so reads of the tasks plugin don't fail this check.
        var writes = (J.Arr(fixtureState, "rest") ?? new JsonArray()).OfType<JsonNode>().Skip(Math.Max(0, mark))
            .Where(r => J.Str(r, "method") is { } m && m != "GET" &&
                        (J.Str(r, "path") ?? "").StartsWith("/api/plugins/ixdazo-push/tasks", StringComparison.Ordinal)).ToList();
        // Any write that isn't a PUT to the settings path is named first, before the empty check,
        // so a wrong write isn't reported as "no PUT".
        var stray = writes.FirstOrDefault(w => J.Str(w, "method") != "PUT" || J.Str(w, "path") != settings);
        if (stray is not null) return "the walk wrote " + J.Str(stray, "method") + " " + J.Str(stray, "path");
        if (writes.Count == 0) return "no PUT /tasks/settings reached the gateway";
        // Every PUT must carry a sort, not only the last.
        foreach (var write in writes)
            if (write["body"] is not JsonObject body || J.Str(body, "sort") is null)
                return "a PUT /tasks/settings without the settings' sort: " + (write["body"]?.ToJsonString() ?? "null");
        var saved = J.Str(writes[^1]["body"], "sort");
        return saved == sort ? null : "the last PUT /tasks/settings saved sort " + saved + ", not " + sort;
    }

    /// <summary>Did each of <paramref name="ids"/> get exactly one <paramref name="method"/> on its
    /// task, with a body <paramref name="body"/> passes, and nothing else written?</summary>
    private static string TasksWritten(JsonNode fixtureState, int mark, string method, IReadOnlyList<string> ids, Func<JsonNode, string> body)
    {
        const string root = "/api/plugins/ixdazo-push/tasks";
        var writes = (J.Arr(fixtureState, "rest") ?? new JsonArray()).OfType<JsonNode>().Skip(Math.Max(0, mark))
            .Where(r => J.Str(r, "method") is { } m && m != "GET" &&
                        (J.Str(r, "path") ?? "").StartsWith(root, StringComparison.Ordinal)).ToList();
        var seen = new List<string>();
        foreach (var write in writes)
        {
            var path = J.Str(write, "path") ?? "";
            // The id is everything after root + "/". A write to root itself gives "", and a nested
            // path such as root/t_porch/x gives "t_porch/x". Neither is in ids, so both are
            // reported as stray writes.
            var id = path.StartsWith(root + "/", StringComparison.Ordinal) ? path[(root.Length + 1)..] : "";
            if (J.Str(write, "method") != method || !ids.Contains(id)) return "the walk wrote " + J.Str(write, "method") + " " + path;
            // A second write to the same id fails even if its body is right, since each id must
            // see exactly one.
            if (seen.Contains(id)) return method + " " + id + " reached the gateway twice";
            // body returns null when the body passes, else the reason, which is prefixed here with
            // the method and id.
            var wrong = body(write["body"]);
            if (wrong is not null) return $"{method} {id}: {wrong}";
            seen.Add(id);
        }
        // Ids never written are listed in the order given.
        var missing = ids.Where(i => !seen.Contains(i)).ToList();
        return missing.Count == 0 ? null : $"no {method} for {string.Join(", ", missing)} reached the gateway";
    }

    /// <summary>
    /// status is checked before rev, so only the first failing field is named.
    /// </summary>
    public static string TasksMarkedDone(JsonNode fixtureState, int mark, IReadOnlyList<string> ids) =>
        TasksWritten(fixtureState, mark, "PATCH", ids, b =>
            J.Str(b, "status") != "done" ? "status " + (J.Str(b, "status") ?? "unwritten") + ", not done"
            : J.Int(b, "rev") is null ? "no rev" : null);

    /// <summary>
    /// position is read with J.Num and rev with J.Int. The checks run section, position, rev and
    /// stop at the first that fails.
    /// </summary>
    public static string TasksMovedTo(JsonNode fixtureState, int mark, IReadOnlyList<string> ids, string section) =>
        TasksWritten(fixtureState, mark, "PATCH", ids, b =>
            J.Str(b, "section") != section ? "section " + (J.Str(b, "section") ?? "unwritten") + ", not " + section
            : J.Num(b, "position") is null ? "no position"
            : J.Int(b, "rev") is null ? "no rev" : null);

    public static string TasksDeleted(JsonNode fixtureState, int mark, IReadOnlyList<string> ids) =>
        TasksWritten(fixtureState, mark, "DELETE", ids, _ => null);

    /// <summary>Does <paramref name="shown"/> list exactly <paramref name="expected"/>, in order?</summary>
    public static string Order(IReadOnlyList<string> shown, IReadOnlyList<string> expected, string what) =>
        shown.SequenceEqual(expected) ? null : $"{what} shows {string.Join(", ", shown)}, not {string.Join(", ", expected)}";

    /// <summary>The exact word the High-contrast check searches for — a live stand-in title.</summary>
    public const string LogSearchWord = "verbose";

    /// <summary>The stand-in result the walk opens when it goes through the URL.</summary>
    public const string LogSearchResultId = "search.app:detailed-log";

    /// <summary>The about row the mouse-walk proof opens.</summary>
    public const string LogRowTarget = "about:detailed-log";

    /// <summary>Did Detailed Logging go off and come back on, with the probe's request logged
    /// before and after and no request line logged while it was off?</summary>
    public static string DetailedLogToggled(string log, string probe)
    {
        // A probe matches only where the route is the probe followed by " →", so a probe of "GET
        // /a" does not match a line for "GET /ab →".
        bool Probed(string l) => IsRequestLine(l, out var route) && route.StartsWith(probe + " →", StringComparison.Ordinal);
        var lines = log.Replace("\r\n", "\n").Split('\n');
        // The last "off" is taken, so an earlier off/on cycle in the same log doesn't count, and
        // "on" is looked for only after it.
        var off = Array.FindLastIndex(lines, l => l.EndsWith("[settings] detailed logging off", StringComparison.Ordinal));
        if (off < 0) return "no “detailed logging off” in the app log";
        var on = Array.FindIndex(lines, off + 1, l => l.EndsWith("[settings] detailed logging on", StringComparison.Ordinal));
        if (on < 0) return "no “detailed logging on” after it was turned off";
        // Only lines before the off line count here. The off and on lines themselves fall outside
        // every range checked.
        if (!lines.AsSpan()[..off].ToArray().Any(Probed))
            return "no " + probe + " line before Detailed Logging went off";
        // The range off+1..on leaves out both toggle lines, so only request lines logged strictly
        // between them fail the check. The first one is quoted.
        var httpWhileOff = lines.AsSpan()[(off + 1)..on].ToArray()
            .Select(l => IsRequestLine(l, out var route) ? route : null)
            .OfType<string>().ToList();
        if (httpWhileOff.Count > 0)
            return $"{httpWhileOff.Count} [http] line{(httpWhileOff.Count == 1 ? "" : "s")} while Detailed Logging was off: {httpWhileOff[0]}";
        if (!lines.AsSpan()[(on + 1)..].ToArray().Any(Probed))
            return "no " + probe + " line after Detailed Logging came back on";
        return null;
    }

    /// <summary>A request line (<c> [http] </c>), past the timestamp prefix. A route the gateway
    /// wrote as text can carry a tag of its own (<c>[…]</c>), so the marker only counts where
    /// the app speaks — a leading timestamp is 24 characters with no bracket to clash.</summary>
    private static bool IsRequestLine(string line, out string route)
    {
        const string marker = " [http] ";
        var at = line.IndexOf(marker, StringComparison.Ordinal);
        route = at < 0 ? "" : line[(at + marker.Length)..].Trim();
        // The marker counts only when it starts within the first 24 characters and no bracket
        // comes before it, so a gateway route carrying its own "[…]" tag is never read as a
        // request line. route is filled even when this returns false, so callers read it only on
        // true.
        return at >= 0 && at <= 24 && !line[..at].Contains('[');
    }

    public const string QuickMovedDown = "starter-memo";
    public const string QuickRemoved = "starter-search";
    public const string QuickPlaceTile = "starter-add-task";
    public const string QuickPlaceId = "tasks";
    public const string QuickSendTileId = "walk-send";
    public const string QuickRunTileId = "walk-run-job";
    public const string QuickSendBot = "default";
    public const string QuickSendWords = "What is on my plate this afternoon?";
    public const string QuickRunJobId = "j-triage";
    public const string QuickRunJobOwner = "inbox";
    public const string QuickRunJobName = "Morning inbox triage";

    /// <summary>The automation id the walk drives one Quick Action by.</summary>
    public static string QuickTileAutomationId(string tileId) => "quick-tile-" + tileId;

    /// <summary>The starter set in pin order, and the saved list once the walk has rearranged and
    /// edited it — the Down swap and the Delete are what that saved array has to show.</summary>
    public static readonly IReadOnlyList<string> QuickStarterIds =
        new[] { "starter-memo", "starter-talk", "starter-new-chat", "starter-add-task", "starter-search" };

    /// <summary>
    /// QuickStarterIds with starter-memo (QuickMovedDown) swapped one place down past starter-talk,
    /// and starter-search (QuickRemoved) deleted.
    /// </summary>
    public static readonly IReadOnlyList<string> QuickEditedIds =
        new[] { "starter-talk", "starter-memo", "starter-new-chat", "starter-add-task" };

    /// <summary>Does the store hold this list, readable, marked seeded, tile by tile in order?</summary>
    public static string QuickTilesSaved(IKeyValueStore store, IReadOnlyList<string> expected)
    {
        // The checks run in order: nothing saved, then set aside as unreadable, then not seeded,
        // then the tile order.
        if (store.Get("hqn.quickActions") is null) return "nothing saved under hqn.quickActions";
        if (store.Get("hqn.quickActions.unreadable") is not null) return "the saved Quick Actions were set aside as unreadable";
        var list = QuickActions.QuickTileStore.Load(store);
        if (!list.Seeded) return "the saved Quick Actions aren't marked seeded (the starter set would come back)";
        return Order(list.Tiles.Select(t => t.Id).ToList(), expected, "the saved Quick Actions");
    }

    /// <summary>The same tile as the walk's, built the way its sheet saves one: Send, to the
    /// "default" bot, flagged.</summary>
    public static QuickTile QuickSendTile(string botName) => QuickTile.Create(QuickTileKind.Send, QuickSendTileId) with
    {
        Bot = QuickSendBot, BotName = botName, Message = QuickSendWords, Flag = true,
    };

    /// <summary>The run tile of the triage job.</summary>
    public static QuickTile QuickRunTile() => QuickTile.Create(QuickTileKind.RunJob, QuickRunTileId, name: QuickRunJobName) with
    {
        Job = QuickRunJobOwner + QuickActions.QuickTileTargets.JobSeparator + QuickRunJobId,
        JobName = QuickRunJobName,
    };

    /// <summary>The notice a pressed run tile leaves, until its trigger answers.</summary>
    public static string QuickRunNotice(string job) => "✓ Running " + job;

    /// <summary>The prompts a send tile sends in a new chat — must be exactly one, and it
    /// carries the tile's words verbatim.</summary>
    public static string QuickSentInChat(JsonNode menusState, double mark, string words)
    {
        // Every prompt method counts toward the one, so an extra prompt.btw fails the count. A
        // lone send with another method fails on the next line.
        var sent = CallsAfter(menusState, mark).Where(c => PromptMethods.Contains(J.Str(c, "method") ?? "")).ToList();
        if (sent.Count != 1) return $"the tile sent {sent.Count} prompts, not 1";
        if (J.Str(sent[0], "method") != "prompt.submit") return "the tile sent " + J.Str(sent[0], "method") + ", not prompt.submit";
        var text = J.Str(sent[0]["params"], "text");
        return text == words ? null : $"the tile sent “{text}”, not “{words}”";
    }

    /// <summary>The trigger POST the gateway's stand-in saw, for the pressed job — so it must
    /// name the job (in the path) and its owner (the profile query), and be one of one.</summary>
    public static string QuickJobTriggered(JsonNode fixtureState, int mark, string id, string owner)
    {
        var rest = (J.Arr(fixtureState, "rest") ?? new JsonArray()).OfType<JsonNode>().Skip(Math.Max(0, mark)).ToList();
        // A record with no method is taken as a GET and ignored.
        var touched = rest.Where(r => (J.Str(r, "method") ?? "GET") != "GET" && (J.Str(r, "path") ?? "").StartsWith("/api/cron/jobs", StringComparison.Ordinal)).ToList();
        var trigger = JobsApi.JobPath(id) + "/trigger";
        // Any write under /api/cron/jobs other than a POST to this job's trigger path is named
        // first. Only after that is the count of one checked, so no writes at all reads as "0
        // triggers".
        var wrote = touched.FirstOrDefault(w => J.Str(w, "method") != "POST" || J.Str(w, "path") != trigger);
        if (wrote is not null) return "the tile wrote " + J.Str(wrote, "method") + " " + J.Str(wrote, "path");
        if (touched.Count != 1) return $"{touched.Count} triggers for {id} reached the gateway, not 1";
        // The owner travels as the profile query value, not in the path.
        var profile = J.Str(touched[0]["query"], "profile");
        return profile == owner ? null : "the trigger named " + (profile ?? "no bot") + ", not " + owner;
    }

    /// <summary>The log lines that say the walk's own link dropped, or a listener threw, while
    /// the tagged walk was running.</summary>
    public static IReadOnlyList<string> LinkDrops(string log, string tag)
    {
        var drops = new List<string>();
        var walking = false;
        foreach (var line in log.Replace("\r\n", "\n").Split('\n'))
        {
            // A start line for this tag turns walking on. A sign-in line, or a line ending in
            // "[automation] done", turns it off before the drop test, so that line is never
            // collected. Start lines of other tags leave walking as it is.
            if (line.Contains("[automation] " + tag + " walk ", StringComparison.Ordinal)) walking = true;
            else if (walking && (line.Contains("[automation] signed in to ", StringComparison.Ordinal) ||
                                 line.EndsWith("[automation] done", StringComparison.Ordinal))) walking = false;
            if (walking && (line.Contains("[rpc] link dropped", StringComparison.Ordinal) ||
                            line.Contains("listener threw", StringComparison.Ordinal)))
                drops.Add(line);
        }
        return drops;
    }

    /// <summary>How many RPC requests the stand-in's gateway has served.</summary>
    public static int RpcCount(JsonNode fixtureState) => (J.Arr(fixtureState, "rpc") ?? new JsonArray()).Count;

    /// <summary>Did Next/Previous Chat visit the rest of <paramref name="order"/> from
    /// <paramref name="start"/>, in that direction?</summary>
    public static string WalkedTo(IReadOnlyList<string> order, string start, bool forward, IReadOnlyList<string> visited)
    {
        var at = -1;
        for (var i = 0; i < order.Count; i++)
        {
            // If start appears more than once, its first place is used.
            if (order[i] == start) { at = i; break; }
        }
        if (at < 0) return start + " isn't in the list walked";
        // Forward compares the entries after start, backward the entries before it, nearest first.
        // With order [a, b, c, d] and start c, forward expects [d] and backward expects [b, a].
        IReadOnlyList<string> ahead = forward ? order.Skip(at + 1).ToList() : order.Take(at).Reverse().ToList();
        return Order(visited, ahead, forward ? "Next Chat" : "Previous Chat");
    }

    public const string SessionsListPath = "/api/profiles/sessions/sidebar";

    /// <summary>Did Refresh only read, and read the list again?</summary>
    public static string Refetched(JsonNode menusState, int mark, string path = SessionsListPath)
    {
        var rest = (J.Arr(menusState, "rest") ?? new JsonArray()).OfType<JsonNode>().Skip(Math.Max(0, mark)).ToList();
        // Any non-GET after the mark fails, whatever its path. Entries without a method are
        // ignored.
        var wrote = rest.FirstOrDefault(r => J.Str(r, "method") is { } m && m != "GET");
        if (wrote is not null) return "Refresh wrote " + J.Str(wrote, "method") + " " + J.Str(wrote, "path");
        // At least one GET of the path past the mark passes.
        return rest.Any(r => J.Str(r, "method") == "GET" && J.Str(r, "path") == path)
            ? null : "no second GET " + path + " reached the gateway";
    }

    /// <summary>How many reads of the list reached the gateway past <paramref name="mark"/>.</summary>
    public static int ListReads(JsonNode menusState, int mark, string path = SessionsListPath) =>
        (J.Arr(menusState, "rest") ?? new JsonArray()).OfType<JsonNode>().Skip(Math.Max(0, mark))
            .Count(r => J.Str(r, "method") == "GET" && J.Str(r, "path") == path);

    public const string NewChatBot = "research";
    public const string NewChatProject = "Reading";
    public const string NewChatFolder = "/home/taltedex/reading";

    /// <summary>The last time the stand-in saw a call, or 0.</summary>
    public static double LastCallAt(JsonNode menusState) =>
        (J.Arr(menusState, "calls") ?? new JsonArray()).OfType<JsonNode>()
            .Select(c => J.Num(c, "at") ?? 0).DefaultIfEmpty(0).Max();

    /// <summary>
    /// Only calls strictly after mark are kept, so a call at exactly the mark's time is left out. A
    /// call with no "at" counts as 0.
    /// </summary>
    private static List<JsonNode> CallsAfter(JsonNode menusState, double mark) =>
        (J.Arr(menusState, "calls") ?? new JsonArray()).OfType<JsonNode>()
            .Where(c => (J.Num(c, "at") ?? 0) > mark).ToList();

    /// <summary>Did /new send no prompt and make exactly one chat, with the bot the walk picked?</summary>
    public static string NewChatSentNothing(JsonNode menusState, double mark, string profile)
    {
        var calls = CallsAfter(menusState, mark);
        var sent = calls.Where(c => PromptMethods.Contains(J.Str(c, "method") ?? ""))
                        .Select(c => J.Str(c, "method")).ToList();
        // Prompts are checked before the chat count, so a /new that both sent a prompt and made
        // two chats is reported as sending.
        if (sent.Count > 0) return "/new sent " + string.Join(", ", sent) + " to the gateway";

        var created = calls.Where(c => J.Str(c, "method") == "session.create").ToList();
        if (created.Count != 1) return $"/new made {created.Count} chats, not 1";
        var made = J.Str(created[0]["params"], "profile");
        return made == profile ? null : "/new made a chat for " + (made ?? "no bot") + ", not " + profile;
    }

    /// <summary>The New Chat drawer's pick of /new: it sends no prompt and makes no chat.</summary>
    public static string NewChatPickSentNothing(JsonNode menusState, double mark)
    {
        var calls = CallsAfter(menusState, mark);
        var sent = calls.FirstOrDefault(c => PromptMethods.Contains(J.Str(c, "method") ?? ""));
        if (sent is not null) return "the drawer's pick of /new sent " + J.Str(sent, "method") + " to the gateway";
        return calls.Any(c => J.Str(c, "method") == "session.create") ? "the drawer's pick of /new made a chat" : null;
    }

    /// <summary>The last time the stand-in saw a settings write, or 0.</summary>
    public static double LastWriteAt(JsonNode settingsState) =>
        (J.Arr(settingsState, "writes") ?? new JsonArray()).OfType<JsonNode>()
            .Select(w => J.Num(w, "at") ?? 0).DefaultIfEmpty(0).Max();

    /// <summary>Did the config writes past <paramref name="mark"/> touch only the sessions'
    /// auto-archive, ending switched on and keeping <paramref name="days"/>?</summary>
    public static string AutoArchiveSaved(JsonNode settingsState, double mark, long days)
    {
        var writes = (J.Arr(settingsState, "writes") ?? new JsonArray()).OfType<JsonNode>()
            .Where(w => (J.Num(w, "at") ?? 0) > mark && J.Str(w, "method") == "PUT /api/config").ToList();
        if (writes.Count == 0) return "no PUT /api/config reached the gateway";
        // on and kept hold the last value written across all writes, and a write that omits a key
        // keeps the earlier value. {auto_archive: true} then {auto_archive_days: 30} ends with on
        // true and kept 30.
        bool? on = null;
        long? kept = null;
        foreach (var write in writes)
        {
            if (J.Get(write["params"], "config") is not JsonObject config) return "a PUT /api/config without a config object";
            // Each write must carry exactly one top-level key, sessions, and it must be an object.
            if (config.Count != 1 || config["sessions"] is not JsonObject sessions)
                return "a PUT /api/config wrote more than sessions: " + config.ToJsonString();
            foreach (var (key, value) in sessions)
            {
                switch (key)
                {
                    // The flag counts only as a JSON boolean, so a string "true" or a number falls
                    // through to the error below. continue moves on to the next key of sessions,
                    // not just out of the switch.
                    case "auto_archive" when value is JsonValue flag && flag.TryGetValue<bool>(out var b):
                        on = b;
                        continue;
                    case "auto_archive_days" when J.Int(sessions, key) is { } n:
                        kept = n;
                        continue;
                }
                // Reached for any key but the two above, or for either of them with a value of the
                // wrong kind.
                return "a PUT /api/config wrote sessions." + key + " = " + (value?.ToJsonString() ?? "null");
            }
        }
        if (on != true) return "sessions.auto_archive ended " + (on is null ? "unwritten" : "false");
        return kept == days ? null : $"sessions.auto_archive_days ended {(kept is null ? "unwritten" : kept.ToString())}, not {days}";
    }

    public const string ExtrasStoredId = "20261012_100000_extras01";
    public const string ExtrasTitle = "Release review";
    public const string ExtrasBot = "default";
    public const string ExtrasLink = "https://example.com/releases/2-4";
    public const string ExtrasLinkTitle = "Release 2.4 notes";
    public const string ExtrasJob = "Morning brief";
    public const string ExtrasModelNote = "[System: The active model for this chat has changed to claude-sonnet-5. From this point on, answer as that model.]";
    public const int ExtrasTableRows = 3;
    public const int ExtrasTableColumns = 7;
    public const int ExtrasFilesChanged = 2;
    public const string ExtrasLimitWords = "Try the release again";
    public const string ExtrasRefused = "Send the release notes";
    public const string ExtrasRefusal = "The gateway is restarting";

    /// <summary>What the walk's chat is supposed to show once its saved log reads in: the model
    /// note, the delivery card, the two files and the table's footer — the strings the
    /// renderers print, so the check and the log can't drift apart.</summary>
    public static string ExtrasShown(IReadOnlyCollection<string> shown, string botName)
    {
        // A note whose Text is null is looked for as the empty string.
        var missing = new[]
        {
            TimelineNotes.Note(ExtrasModelNote, false, null).Text ?? "",
            CronDeliveries.Header(botName, ExtrasJob), ChangedFiles.Title(ExtrasFilesChanged),
            TableText.FooterCounts(ExtrasTableRows, ExtrasTableColumns),
        }.Where(e => !shown.Contains(e)).ToList();
        return missing.Count == 0 ? null : "the transcript doesn't show " + string.Join(", ", missing.Select(m => "“" + m + "”"));
    }

    /// <summary>Did the link's page title land in the chip: the face's accessible name, and the
    /// stand-in serving a read of the link's path.</summary>
    public static string ChipShowsFetched(string accessibleName, JsonNode extrasState)
    {
        var uri = new Uri(ExtrasLink);
        // The expected name comes from LinkChips.Face given the known title, so the check follows
        // however the face words it.
        var face = LinkChips.Face(ExtrasLink, uri, new LinkPreview(ExtrasLinkTitle, null));
        if (accessibleName != face.AccessibleName) return $"the chip reads “{accessibleName ?? "nothing"}”, not “{face.AccessibleName}”";
        var tag = "/" + uri.Host + uri.AbsolutePath;
        var reads = (J.Arr(extrasState, "linkReads") ?? new JsonArray()).Select(r => J.AsString(r)!).ToList();
        return reads.Contains(tag) ? null : "the stand-in served no read of " + tag + " (its title came from elsewhere)";
    }

    /// <summary>Is exactly one Models sheet open?</summary>
    public static string ModelsSheetOpened(IReadOnlyList<string> dialogTitles)
    {
        var sheets = dialogTitles.Count(t => t == "Models");
        return sheets == 1 ? null : "the open sheets are " + (dialogTitles.Count == 0 ? "none" : string.Join(", ", dialogTitles)) + ", not one Models";
    }

    /// <summary>Did the limit card read its title and its two action buttons, in order
    /// (Choose a Model above Copy Details)?</summary>
    public static string LimitCardReads(string title, IReadOnlyList<string> buttons)
    {
        if (title != "Usage limit reached") return "the error card is titled " + (title ?? "nothing") + ", not Usage limit reached";
        return Order(buttons, new[] { "Choose a Model", "Copy Details" }, "the error card's buttons");
    }

    /// <summary>Did the saved prompt refuse to leave and land as one card: its retry title, and
    /// the gateway's own refusal verbatim.</summary>
    public static string CouldntSendReads(string title, string body)
    {
        if (title != "Couldn’t Send") return "the card is titled " + (title ?? "nothing") + ", not Couldn’t Send";
        var expected = SendFailure.Make(ExtrasRefusal, default).Body;
        return body == expected ? null : $"the card says “{body}”, not “{expected}”";
    }

    /// <summary>Did the inline table open its sheet with the promised buttons: title,
    /// then Copy as Text above Done.</summary>
    public static string TableSheetReads(string title, IReadOnlyList<string> buttons)
    {
        if (title != "Table") return "the table sheet is titled " + (title ?? "nothing") + ", not Table";
        return Order(buttons, new[] { "Copy as Text", "Done" }, "the table sheet's buttons");
    }

    /// <summary>What the chat has sent past <paramref name="mark"/>, in order.</summary>
    public static string ExtrasSent(JsonNode extrasState, int mark, IReadOnlyList<string> expected) =>
        Order((J.Arr(extrasState, "sends") ?? new JsonArray()).Skip(Math.Max(0, mark)).Select(s => J.AsString(s) ?? "").ToList(),
            expected, "the chat's sends");

    public static int ExtrasSendCount(JsonNode extrasState) => J.Arr(extrasState, "sends")?.Count ?? 0;

    /// <summary>A file window's bar, in order: open in its app, Share…, Save As….</summary>
    public static IReadOnlyList<string> FileWindowBar(string app) =>
        new[] { FileWindowWords.OpenIn(app), "Share…", "Save As…" };

    /// <summary>Does a file window's bar read <c>shown</c> in that order?</summary>
    public static string BarReads(IReadOnlyList<string> shown, string app) =>
        Order(shown, FileWindowBar(app), "the file window's bar");

    /// <summary>Did the page window draw: the renderer's phase, and the body read back
    /// carrying the expected heading.</summary>
    public static string PageDrawn(PagePreviewPhase phase, string reason, string pageText, string heading)
    {
        // Any phase other than Shown or Failed is reported by name as not drawn. A null page text
        // counts as not holding the heading.
        return phase switch
        {
            PagePreviewPhase.Shown => pageText?.Contains(heading, StringComparison.Ordinal) == true
                ? null : $"the page drew but its body reads “{Clip(pageText ?? "")}”, not “{heading}”",
            PagePreviewPhase.Failed => $"the page didn't draw: {reason}",
            _ => $"the page's Preview is {phase}, not drawn",
        };
    }

    /// <summary>
    /// A body over 80 characters shows its first 80 and then "…", so a 100-character body prints 80
    /// plus the ellipsis.
    /// </summary>
    private static string Clip(string text) => text.Length > 80 ? text[..80] + "…" : text;

    public const string WalkPagePath = "/home/taltedex/site/index.html";
    public const string WalkPageName = "index.html";
    public const string WalkPageSession = "s-report";
    public const string WalkPageBot = "deploys";
    public const string WalkNotePath = "/home/taltedex/app/notes/index.md";
    public const string WalkNoteName = "index.md";
    public const string WalkNoteSession = "s-notes";
    public const string WalkNoteBot = "research";
    public const string WalkChatTitle = "Project notes";
    public const string WalkPageHeading = "Release 2.4";

    /// <summary>The unassigned group's keys in the walk's own order, the roomless chat last.</summary>
    public static readonly IReadOnlyList<string> GroupChatsUnassigned =
        new[] { "room:id:rfixture-launch", "room:id:rfixture-weekend", "notes" };

    public const string GroupChatsHeading = "Unassigned";
    public const string GroupChatsLaunchLabel = "Launch Room. Ivy: I can take the notes.";

    /// <summary>Does the sidebar (or the rail, which shows no headings) list the unassigned
    /// group in the walk's order?</summary>
    public static string SidebarGroupChats(IReadOnlyList<string> keys, bool rail)
    {
        if (rail)
        {
            // The rail must show no header keys at all. The first one found is named without its
            // "header:" prefix.
            var header = keys.FirstOrDefault(k => k.StartsWith("header:", StringComparison.Ordinal));
            if (header is not null) return "the rail shows the heading " + header["header:".Length..];
            var head = keys.ToList().IndexOf(GroupChatsUnassigned[0]);
            if (head < 0) return "the rail has no Launch Room head";
            // Launch Room's key must come right after a "divider" key, so being first in the rail
            // also fails.
            if (head == 0 || keys[head - 1] != "divider") return "Launch Room's head doesn't start its group in the rail";
            // Only the keys starting at the head, as many as GroupChatsUnassigned holds, are
            // compared. Whatever follows the group is ignored.
            return Order(keys.Skip(head).Take(GroupChatsUnassigned.Count).ToList(), GroupChatsUnassigned, "the rail's Unassigned group");
        }
        var heading = keys.ToList().IndexOf("header:" + GroupChatsHeading);
        if (heading < 0) return "the sidebar has no Unassigned heading";
        // The keys after the heading, up to the next header or divider, form the group. Empty keys
        // are skipped rather than compared.
        return Order(keys.Skip(heading + 1)
                .TakeWhile(k => !k.StartsWith("header:", StringComparison.Ordinal) && k != "divider")
                .Where(k => k.Length > 0).ToList(),
            GroupChatsUnassigned, "the sidebar's Unassigned");
    }

    /// <summary>How long after the last walk step Undo's pill may still hold the screen — read
    /// off by polling past this window.</summary>
    public const double UndoPillGoneWithin = 10;

    /// <summary>Did the pill's hold end: it is gone by now.</summary>
    public static string UndoPillGone(bool stillShown, double waited) =>
        !stillShown ? null : $"the Undo pill was still up {waited:0.#} s later with nothing holding it";

    /// <summary>Did the pill's clock run the given seconds under a normal text size, and at
    /// least 8 under an accessibility one.</summary>
    public static string UndoPillRuns(UndoPillClock clock, bool accessibilityTextSize, double seconds = 4)
    {
        // Holds are sorted so the message reads the same whatever order they were added in.
        if (clock.Holds.Count > 0) return "the Undo pill is held (" + string.Join(", ", clock.Holds.OrderBy(h => h)) + ")";
        if (!clock.IsRunning) return "the Undo pill's clock isn't running";
        // An accessibility text size never runs under 8 s: the default 4 becomes 8, while 10 stays
        // 10. A match is within 0.001 s.
        var expected = accessibilityTextSize ? Math.Max(8, seconds) : seconds;
        return Math.Abs(clock.Remaining - expected) < 0.001
            ? null : $"the Undo pill shows for {clock.Remaining:0.##} s, not {expected:0.##} s";
    }

    /// <summary>A rect read off a rendered row (points, window content space).</summary>
    public readonly record struct Box(double X, double Y, double Width, double Height)
    {
        public double Right => X + Width;
    }

    /// <summary>The tool row: New Chat on Search's line, 2 points after it, both inside the rail.</summary>
    public static string RailToolsSideBySide(Box search, Box compose, Box rail)
    {
        // Every position allows 0.5 points of rounding. With Search at X 10 and width 100 (Right
        // 110), New Chat must start at 112 ± 0.5 on the same Y.
        if (Math.Abs(compose.Y - search.Y) > 0.5) return $"New Chat sits {compose.Y - search.Y:0.#} below Search, not beside it";
        // This runs before the gap check, so a negative gap reads as overlap or swap rather than
        // as a distance.
        if (compose.X < search.Right - 0.5) return "New Chat isn't after Search (they overlap or swapped)";
        var gap = compose.X - search.Right;
        if (Math.Abs(gap - 2) > 0.5) return $"Search and New Chat are {gap:0.#} apart, not {2}";
        // Search's left edge and New Chat's right edge must both sit within the rail, again ± 0.5.
        if (search.X < rail.X - 0.5 || compose.Right > rail.Right + 0.5)
            return $"the tools spill out of the rail ({search.X:0.#}–{compose.Right:0.#} in {rail.X:0.#}–{rail.Right:0.#})";
        return null;
    }

    /// <summary>Does the menu list IxdaZo Support exactly once, and not as its last item?</summary>
    public static string SupportListed(IReadOnlyList<string> items)
    {
        var n = items.Count(i => i == "IxdaZo Support");
        if (n != 1) return $"the menu lists “IxdaZo Support” {n} times";
        // n is 1 here, so the list has at least one item for [^1].
        return items[^1] != "IxdaZo Support" ? null : "“IxdaZo Support” is the menu's last item";
    }

    /// <summary>The id an about row carries as its automation anchor.</summary>
    public static string LicenseRowId(string name) => "license-row-" + name;

    /// <summary>What the walk's facts say is showing, named for the log.</summary>
    public static string Showing(WalkFacts f) =>
        $"{(f.Pane == OpenPane.Chat ? $"the chat {f.Profile}/{f.StoredId}{(f.FromSessions ? " from Sessions" : " from the bots")}" : f.Pane == OpenPane.BotChat ? f.Profile + "'s chat" : f.Pane == OpenPane.Place ? "the " + f.PlaceId + " page" : "no chat")}";

    /// <summary>The walk's standard failure line for a press that opened something else.</summary>
    public static string OpenedInstead(string what, WalkFacts now, string expected) =>
        $"{what} opened {Showing(now)}, not {expected}";

    /// <summary>
    /// Pressed returns Landed whenever the read is back, even if the acted count also moved. Missed
    /// and Elsewhere are told apart only by that count.
    /// </summary>
    public enum Press { Landed, Missed, Elsewhere }

    /// <summary>Whether a press reached its control. Landed: the named read is back (the control
    /// acted). Missed: no read and nothing changed. Elsewhere: no read back, but what is
    /// showing differs from before.</summary>
    public static Press Pressed(bool landed, int actedBefore, int actedAfter) =>
        landed ? Press.Landed : actedAfter == actedBefore ? Press.Missed : Press.Elsewhere;

    /// <summary>The words that mark the extras chat's link exchange: the transcript walk knows its
    /// list by the reply that holds them.</summary>
    public const string LinkExchangeMark = "https://example.com/releases/2-4";

    /// <summary>Did the New Chat sheet's row start exactly one chat past the mark, for
    /// <paramref name="profile"/> and in <paramref name="folder"/>?</summary>
    public static string NewChatStartedIn(JsonNode fixtureState, int mark, string profile, string folder)
    {
        var created = (J.Arr(fixtureState, "rpc") ?? new JsonArray()).OfType<JsonNode>().Skip(Math.Max(0, mark))
            .Where(c => J.Str(c, "method") == "session.create").ToList();
        if (created.Count != 1) return $"the row made {created.Count} chats, not 1";
        var made = J.Str(created[0]["params"], "profile");
        if (made != profile) return "the row made a chat for " + (made ?? "no bot") + ", not " + profile;
        var cwd = J.Str(created[0]["params"], "cwd");
        return cwd == folder ? null : "the row's chat started in " + (cwd ?? "no folder") + ", not " + folder;
    }

    /// <summary>The open file windows' keys, in one order, so two readings compare as sets.</summary>
    static List<string> Keys(IEnumerable<string> keys) => keys.Distinct().Order(StringComparer.Ordinal).ToList();

    /// <summary>Did opening <paramref name="key"/> add its window, and only its, to the open ones?</summary>
    public static string WindowOpened(IReadOnlyList<string> before, IReadOnlyList<string> after, string key) =>
        before.Contains(key) ? key + "'s window was open already"
        : Order(Keys(after), Keys(before.Append(key)), "the open file windows");

    /// <summary>Did opening <paramref name="key"/> again bring its window forward, opening no other?</summary>
    public static string BroughtForward(IReadOnlyList<string> before, IReadOnlyList<string> after, string key) =>
        !before.Contains(key) ? key + "'s window wasn't open to bring forward"
        : Order(Keys(after), Keys(before), "the open file windows after opening it again");

    /// <summary>Did closing <paramref name="key"/>'s window close only it, leaving the main window's
    /// chat as it was?</summary>
    public static string ClosedKeepingChat(IReadOnlyList<string> before, IReadOnlyList<string> after, string key,
        string chatBefore, string chatNow) =>
        Order(Keys(after), Keys(before.Where(k => k != key)), "the open file windows after the close")
        ?? (chatNow == chatBefore ? null : $"the main window shows {chatNow ?? "no chat"}, not {chatBefore}");
}
