using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Taltedex.Core.QuickActions;

/// <summary>
/// What a quick tile does on a tap.
///
/// The RAW strings are a contract, not an enum name: tiles live in the user's
/// preferences, so a name must keep its spelling forever. New kind, new raw
/// value - and a kind this build has never heard of decodes into an
/// Unreadable tile rather than failing.
/// </summary>
public static class QuickTileKinds
{
    /// <summary>
    /// Every kind without its own arm writes as "search", so a new kind needs an arm here before
    /// its tiles are saved.
    /// </summary>
    public static string Raw(this QuickTileKind kind) => kind switch
    {
        QuickTileKind.NewChat => "new-chat",
        QuickTileKind.Memo => "memo",
        QuickTileKind.Talk => "talk",
        QuickTileKind.Send => "send",
        QuickTileKind.OpenChat => "open-chat",
        QuickTileKind.AddTask => "add-task",
        QuickTileKind.RunJob => "run-job",
        QuickTileKind.Page => "page",
        QuickTileKind.Section => "section",
        QuickTileKind.NeedsYou => "needs-you",
        QuickTileKind.Tasks => "tasks",
        QuickTileKind.BotCard => "bot-card",
        QuickTileKind.GatewayStatus => "gateway-status",
        QuickTileKind.UsageWindow => "usage-window",
        QuickTileKind.Goal => "goal",
        QuickTileKind.Jobs => "jobs",
        QuickTileKind.KanbanQuick => "kanban",
        QuickTileKind.GroupChat => "group-chat",
        QuickTileKind.ChatSession => "chat-session",
        QuickTileKind.DashboardTile => "dashboard-tile",
        QuickTileKind.JobCard => "job-card",
        QuickTileKind.QuickAsk => "quick-ask",
        QuickTileKind.SlashCommand => "slash-command",
        QuickTileKind.ActionRoutine => "routine",
        QuickTileKind.OpenFolder => "open-folder",
        QuickTileKind.OpenWebAddress => "open-url",
        QuickTileKind.SavedPrompt => "saved-prompt",
        QuickTileKind.DashboardWidget => "dashboard-page",
        _ => "search",
    };

    /// <summary>
    /// The cast to nullable makes an unmatched string give null rather than the first enum value.
    /// The match is exact, so "New-Chat" does not parse.
    /// </summary>
    public static QuickTileKind? Parse(string raw) =>
        System.Enum.GetValues<QuickTileKind>().Cast<QuickTileKind?>()
            .FirstOrDefault(k => k.Value.Raw() == raw);

    /// <summary>A section header: a full-width label, not an action.</summary>
    public static bool IsSection(QuickTileKind kind) => kind == QuickTileKind.Section;

    /// <summary>A dashboard tile drawn as its picture, with its name as a caption.</summary>
    public static bool IsPicture(QuickTileKind kind) => kind == QuickTileKind.DashboardTile;

    /// <summary>A card that shows live state rather than firing one action.</summary>
    public static bool IsLiveCard(this QuickTileKind kind) => kind is
        QuickTileKind.NeedsYou or QuickTileKind.Tasks or QuickTileKind.BotCard or QuickTileKind.GatewayStatus or
        QuickTileKind.UsageWindow or QuickTileKind.Goal or QuickTileKind.Jobs or QuickTileKind.KanbanQuick or
        QuickTileKind.GroupChat or QuickTileKind.ChatSession or QuickTileKind.JobCard;

    /// <summary>The tiles that take the two-row sizes: live cards and pictures.</summary>
    public static bool IsWidget(QuickTileKind kind) => IsLiveCard(kind) || IsPicture(kind);

    /// <summary>The kinds with a short form: the action tiles, not sections or live cards.</summary>
    public static bool SupportsShort(QuickTileKind kind) => !IsSection(kind) && !IsLiveCard(kind);

    /// <summary>The kinds that talk to one bot, whose face can stand in for the tile's glyph.</summary>
    public static bool SupportsAvatarOption(QuickTileKind kind) => NeedsBot(kind);

    /// <summary>The kinds drawn as a tinted glyph, whose icon and colour can be chosen.</summary>
    public static bool SupportsCustomLook(QuickTileKind kind) => !IsSection(kind) && !IsWidget(kind);

    /// <summary>run-job fires without leaving the ribbon.</summary>
    public static bool StaysOnPage(this QuickTileKind kind) => kind == QuickTileKind.RunJob;

    /// <summary>These kinds talk to a chat, so they are the ones that fail when
    /// there is no reachable agent.</summary>
    public static bool NeedsBot(this QuickTileKind kind) => kind is
        QuickTileKind.NewChat or QuickTileKind.Memo or QuickTileKind.Talk or QuickTileKind.Send or
        QuickTileKind.OpenChat or QuickTileKind.QuickAsk or QuickTileKind.SlashCommand or QuickTileKind.SavedPrompt;

    /// <summary>
    /// Null and empty both fall back to the generic label. Create passes nulls, so a new tile
    /// always gets the generic name.
    /// </summary>
    public static string DefaultName(this QuickTileKind kind, string? bot, string? job, string? page) => kind switch
    {
        QuickTileKind.NewChat => "New Chat",
        QuickTileKind.Memo => "Memo",
        QuickTileKind.Talk => "Talk",
        QuickTileKind.Send => "Message",
        QuickTileKind.OpenChat => string.IsNullOrEmpty(bot) ? "Open Chat" : bot!,
        QuickTileKind.AddTask => "Add Task",
        QuickTileKind.RunJob => string.IsNullOrEmpty(job) ? "Run Job" : job!,
        QuickTileKind.Page => string.IsNullOrEmpty(page) ? "Page" : page!,
        QuickTileKind.Section => "Section",
        QuickTileKind.NeedsYou => "Needs You",
        QuickTileKind.Tasks => "Today",
        QuickTileKind.BotCard => string.IsNullOrEmpty(bot) ? "Bot" : bot!,
        QuickTileKind.GatewayStatus => "Gateway",
        QuickTileKind.UsageWindow => "Usage",
        QuickTileKind.Goal => "Goal",
        QuickTileKind.Jobs => "Upcoming Jobs",
        QuickTileKind.KanbanQuick => "Kanban",
        QuickTileKind.GroupChat => "Group Chat",
        QuickTileKind.ChatSession => "Chat",
        QuickTileKind.DashboardTile => "Dashboard Tile",
        QuickTileKind.JobCard => string.IsNullOrEmpty(job) ? "Job" : job!,
        QuickTileKind.QuickAsk => "Quick Ask",
        QuickTileKind.SlashCommand => "Command",
        QuickTileKind.ActionRoutine => "Routine",
        QuickTileKind.OpenFolder => "Folder",
        QuickTileKind.OpenWebAddress => "Web Address",
        QuickTileKind.SavedPrompt => "Saved Prompt",
        QuickTileKind.DashboardWidget => "Dashboard Page",
        _ => "Search Chats",
    };

    public static (string symbol, QuickTileColor color) DefaultLook(this QuickTileKind kind) => kind switch
    {
        QuickTileKind.NewChat => ("square.and.pencil", QuickTileColor.Accent),
        QuickTileKind.Memo => ("mic.fill", QuickTileColor.Red),
        QuickTileKind.Talk => ("waveform", QuickTileColor.Green),
        QuickTileKind.Send => ("paperplane.fill", QuickTileColor.Indigo),
        QuickTileKind.OpenChat => ("bubble.left.fill", QuickTileColor.Green),
        QuickTileKind.AddTask => ("checklist", QuickTileColor.Teal),
        QuickTileKind.RunJob => ("bolt.fill", QuickTileColor.Orange),
        QuickTileKind.Page => ("square.grid.2x2.fill", QuickTileColor.Gray),
        QuickTileKind.Section => ("textformat", QuickTileColor.Gray),
        QuickTileKind.NeedsYou => ("exclamationmark.bubble.fill", QuickTileColor.Orange),
        QuickTileKind.Tasks => ("checklist", QuickTileColor.Teal),
        QuickTileKind.BotCard => ("person.crop.circle.fill", QuickTileColor.Accent),
        QuickTileKind.GatewayStatus => ("server.rack", QuickTileColor.Green),
        QuickTileKind.UsageWindow => ("chart.bar.fill", QuickTileColor.Indigo),
        QuickTileKind.Goal => ("flag.fill", QuickTileColor.Yellow),
        QuickTileKind.Jobs => ("clock.fill", QuickTileColor.Orange),
        QuickTileKind.KanbanQuick => ("rectangle.split.3x1.fill", QuickTileColor.Teal),
        QuickTileKind.GroupChat => ("person.3.fill", QuickTileColor.Green),
        QuickTileKind.ChatSession => ("bubble.left.and.bubble.right.fill", QuickTileColor.Green),
        QuickTileKind.DashboardTile => ("chart.xyaxis.line", QuickTileColor.Gray),
        QuickTileKind.JobCard => ("bolt.fill", QuickTileColor.Orange),
        QuickTileKind.QuickAsk => ("questionmark.bubble.fill", QuickTileColor.Indigo),
        QuickTileKind.SlashCommand => ("command", QuickTileColor.Indigo),
        QuickTileKind.ActionRoutine => ("list.bullet.rectangle.fill", QuickTileColor.Orange),
        QuickTileKind.OpenFolder => ("folder.fill", QuickTileColor.Teal),
        QuickTileKind.OpenWebAddress => ("globe", QuickTileColor.Accent),
        QuickTileKind.SavedPrompt => ("text.quote", QuickTileColor.Indigo),
        QuickTileKind.DashboardWidget => ("rectangle.3.group.fill", QuickTileColor.Gray),
        _ => ("magnifyingglass", QuickTileColor.Gray),
    };

    /// <summary>
    /// The persisted colour is the lower-cased member name. Renaming a member changes what is
    /// written, and older rows stop matching it.
    /// </summary>
    public static string Raw(this QuickTileColor color) => color.ToString().ToLowerInvariant();

    public static QuickTileColor? ParseColor(string raw) =>
        System.Enum.GetValues<QuickTileColor>().Cast<QuickTileColor?>()
            .FirstOrDefault(c => c.Value.Raw() == raw);
}

/// <summary>
/// One user-made control: a persisted description of a ready-to-fire action
/// that one tap performs anywhere.
///
/// EVERY PROPERTY MUST COMPARE. The value store deduplicates on equality, so
/// a property that equality ignores would change in memory but never reach
/// disk. Therefore <see cref="Unreadable"/> compares, and
/// <see cref="Subtitle"/> recomputes from the compared fields instead of
/// backing one.
///
/// <see cref="Name"/>, <see cref="Symbol"/> and <see cref="Color"/> carry
/// property-level defaults, so a row lacking those keys still decodes.
/// </summary>
public sealed record QuickTile
{
    public required string Id { get; init; }
    public required string Kind { get; init; }
    public string Name { get; init; } = "";
    public string Symbol { get; init; } = "square.grid.2x2.fill";
    public string Color { get; init; } = "gray";
    public bool Wide { get; init; }
    public bool Short { get; init; }
    public string? Bot { get; init; }
    public string? BotName { get; init; }
    public string? Project { get; init; }
    public string? ProjectName { get; init; }
    public string? Message { get; init; }

    /// <summary>
    /// A kind-specific option; null when the stored row has no such key.
    /// </summary>
    public bool? Flag { get; init; }
    public string? Job { get; init; }
    public string? JobName { get; init; }
    public string? Page { get; init; }
    public string? PageName { get; init; }
    public string? Pin { get; init; }
    public string? PinName { get; init; }

    /// <summary>The size picked for the tile; null for a tile saved before sizes, which reads its Wide flag.</summary>
    public QuickTileSize? Size { get; init; }
    /// <summary>The favorites page the tile is on; null for the main page.</summary>
    public string? PageId { get; init; }
    /// <summary>The gateway that was open when the tile was pinned.</summary>
    public string? GatewayId { get; init; }
    public string? TaskView { get; init; }
    public string? TaskViewName { get; init; }
    /// <summary>The window a usage card counts over, in days.</summary>
    public int? Days { get; init; }
    public string? GoalId { get; init; }
    public string? GoalName { get; init; }
    public string? RoomKey { get; init; }
    public string? RoomName { get; init; }
    public string? SessionId { get; init; }
    public string? SessionTitle { get; init; }
    /// <summary>The slash command a command tile sends, with its leading slash.</summary>
    public string? Command { get; init; }
    /// <summary>The saved prompt a prompt tile was filled from.</summary>
    public string? PromptId { get; init; }
    public string? Url { get; init; }
    public string? FolderPath { get; init; }
    public string? FolderName { get; init; }
    /// <summary>A routine's steps, in the order they run.</summary>
    public IReadOnlyList<QuickRoutineStep>? Steps { get; init; }
    /// <summary>The Kanban board a Kanban card opens on; null for the current board.</summary>
    public string? BoardSlug { get; init; }
    public string? BoardName { get; init; }
    /// <summary>The Kanban column a Kanban card lists; null for every active column.</summary>
    public string? ColumnStatus { get; init; }
    public string? DashboardPageId { get; init; }
    public string? DashboardPageName { get; init; }
    /// <summary>True when the tile shows its bot's face instead of its glyph; null for the glyph.</summary>
    public bool? ShowAvatar { get; init; }
    /// <summary>True when a section header folds away the tiles under it; null while it is open.</summary>
    public bool? Collapsed { get; init; }

    /// <summary>The favorites page the tile shows on: its PageId, or the main page.</summary>
    public string ResolvedPageId => PageId ?? FavoritePage.MainId;

    /// <summary>
    /// The name to show for a pinned dashboard tile: the one typed for it, else the pin's current
    /// name, so a pin renamed on the Dashboard is renamed here too while the tile keeps the old one.
    /// </summary>
    public string ShownName(string? liveName) =>
        !string.IsNullOrWhiteSpace(Name) && Name != PinName ? Name : liveName ?? PinName ?? Name;

    /// <summary>The size the tile lays out at: the one picked, else Wide or Small by its Wide flag.</summary>
    public QuickTileSize EffectiveSize => Size ?? (Wide ? QuickTileSize.Wide : QuickTileSize.Small);

    /// <summary>
    /// Flag compares as a nullable, so an absent flag (null) differs from false. Extra keys and
    /// unreadable content compare by value, so a change to either counts as a change.
    /// </summary>
    public bool Equals(QuickTile? other)
    {
        if (ReferenceEquals(this, other)) return true;
        // The plain value comparisons run before the string and JSON ones.
        if (other is null || Wide != other.Wide || Short != other.Short || Flag != other.Flag ||
            Size != other.Size || Days != other.Days || ShowAvatar != other.ShowAvatar ||
            Collapsed != other.Collapsed) return false;
        // Id goes through the same comparer that GetHashCode uses, which keeps equal tiles hashing
        // equal.
        bool Same(string? a, string? b) => QuickTileJson.Text.Equals(a, b);
        return Same(Id, other.Id) && Same(Kind, other.Kind) && Same(Name, other.Name) &&
               Same(Symbol, other.Symbol) && Same(Color, other.Color) && Same(Bot, other.Bot) &&
               Same(BotName, other.BotName) && Same(Project, other.Project) && Same(ProjectName, other.ProjectName) &&
               Same(Message, other.Message) && Same(Job, other.Job) && Same(JobName, other.JobName) &&
               Same(Page, other.Page) && Same(PageName, other.PageName) && Same(Pin, other.Pin) &&
               Same(PinName, other.PinName) && Same(PageId, other.PageId) && Same(GatewayId, other.GatewayId) &&
               Same(TaskView, other.TaskView) && Same(TaskViewName, other.TaskViewName) &&
               Same(GoalId, other.GoalId) && Same(GoalName, other.GoalName) && Same(RoomKey, other.RoomKey) &&
               Same(RoomName, other.RoomName) && Same(SessionId, other.SessionId) &&
               Same(SessionTitle, other.SessionTitle) && Same(Command, other.Command) && Same(PromptId, other.PromptId) &&
               Same(Url, other.Url) && Same(FolderPath, other.FolderPath) && Same(FolderName, other.FolderName) &&
               Same(BoardSlug, other.BoardSlug) && Same(BoardName, other.BoardName) &&
               Same(ColumnStatus, other.ColumnStatus) && Same(DashboardPageId, other.DashboardPageId) &&
               Same(DashboardPageName, other.DashboardPageName) &&
               (Steps ?? []).SequenceEqual(other.Steps ?? []) && (Steps is null) == (other.Steps is null) &&
               QuickTileJson.SameValue(ExtraJson, other.ExtraJson) &&
               QuickTileJson.SameValue(Unreadable, other.Unreadable);
    }

    /// <summary>Equal tiles share an id, so identity is the id.</summary>
    public override int GetHashCode() => QuickTileJson.Text.GetHashCode(Id);

    /// <summary>
    /// A tile this build does not know how to run - today, a kind added by a
    /// newer app. When it is present it IS the tile: every other property is
    /// ignored and <see cref="ToJson"/> writes the original node back
    /// untouched, so saving settings can never lose an action it could not
    /// even display.
    /// </summary>
    public string? Unreadable { get; init; }
    /// <summary>
    /// Keys this build does not recognise, held as canonical text. Only Read sets it, and ToJson
    /// writes it back.
    /// </summary>
    private string? ExtraJson { get; init; }

    /// Null when the kind is unknown to this build.
    public QuickTileKind? Known => Unreadable is null ? QuickTileKinds.Parse(Kind) : null;

    /// <summary>
    /// A colour string this build does not know shows as gray but stays stored as written.
    /// </summary>
    public QuickTileColor Tint => QuickTileKinds.ParseColor(Color) ?? QuickTileColor.Gray;

    /// <summary>Build a tile of a given kind with its defaults.</summary>
    public static QuickTile Create(
        QuickTileKind kind,
        string? id = null,
        string? name = null,
        string? symbol = null,
        QuickTileColor? color = null,
        bool wide = false,
        QuickTileSize? size = null) =>
        new()
        {
            Id = id ?? System.Guid.NewGuid().ToString("D").ToUpperInvariant(),
            Kind = kind.Raw(),
            Name = name ?? kind.DefaultName(null, null, null),
            Symbol = symbol ?? kind.DefaultLook().symbol,
            Color = (color ?? kind.DefaultLook().color).Raw(),
            Wide = wide,
            Size = size,
        };

    /// <summary>A tile whose persisted form is kept verbatim for writing
    /// back. Its id is the node's own when it has one, and a stable hash of
    /// the content otherwise, because two unreadable tiles must not collide
    /// and a REORDER must not rewrite an id.</summary>
    public static QuickTile FromUnreadable(JsonNode raw)
    {
        // The canonical text is computed first because both the stored content and a fallback id
        // come from it.
        var canonical = QuickTileJson.Canonical(raw);
        // Only a string id is used. A numeric or missing id falls back to the content hash, so
        // identical content always gets the same id.
        var id = StringOf(J.Get(raw, "id")) ?? StableID(canonical);
        return new QuickTile
        {
            Id = id,
            Kind = StringOf(J.Get(raw, "kind")) ?? "unknown",
            Name = StringOf(J.Get(raw, "name")) ?? "Unknown Action",
            Symbol = "questionmark.square.dashed",
            Color = QuickTileKinds.Raw(QuickTileColor.Gray),
            Wide = J.Get(raw, "wide") is JsonValue { } w && w.GetValueKind() == JsonValueKind.True,
            Short = J.Get(raw, "short") is JsonValue { } s && s.GetValueKind() == JsonValueKind.True,
            Unreadable = canonical,
        };
    }

    /// <summary>
    /// Numbers, booleans, nulls and missing keys all give null.
    /// </summary>
    private static string? StringOf(JsonNode? node) =>
        node is JsonValue { } v && v.GetValueKind() == JsonValueKind.String ? v.GetValue<string>() : null;

    /// <summary>FNV-1a 64 over the canonical content: deterministic across
    /// runs, which the persisted layout cannot do without.</summary>
    private static string StableID(string canonical)
    {
        // This is the FNV-1a 64-bit offset basis. Changing it changes every hashed id already on
        // disk.
        var acc = 0xcbf29ce484222325ul;
        foreach (var b in Encoding.UTF8.GetBytes(canonical))
        {
            // XOR comes before the multiply, which is the 1a order. Swapping them gives different
            // ids.
            acc ^= b;
            // This relies on the multiply wrapping modulo 2^64. In a checked context it would
            // throw.
            acc *= 0x100000001b3ul;
        }

        // The hash is lower-case hex with no padding, so a hash below 2^60 yields fewer than 16
        // digits.
        return "unreadable-" + acc.ToString("x");
    }

    /// <summary>One element of the preferences array. Returns null when a
    /// value is in the wrong shape - the caller drops that tile for this
    /// read.</summary>
    internal static QuickTile? Read(JsonElement row)
    {
        // Non-object rows, such as a bare string or number, are dropped.
        if (row.ValueKind != JsonValueKind.Object)
        {
            return null;
        }

        // Each Take removes its key from this dictionary, so whatever is left afterwards is the
        // set of unknown keys.
        var remaining = QuickTileJson.Fields(row);
        // A wrong-typed key clears this flag, but reading continues so that every known key is
        // still removed.
        var ok = true;
        string? Str(string k) => StrOrNull(Take(k, ref remaining), ref ok);
        bool? Bl(string k) => BoolOrNull(Take(k, ref remaining), ref ok);
        int? Int(string k) => IntOrNull(Take(k, ref remaining), ref ok);

        // Id and kind must both be strings. Without them the tile is dropped immediately.
        if (Str("id") is not { } id || Str("kind") is not { } kind)
        {
            return null;
        }

        // Missing keys get the same defaults as the property initialisers.
        var tile = new QuickTile
        {
            Id = id,
            Kind = kind,
            Name = Str("name") ?? "",
            Symbol = Str("symbol") ?? "square.grid.2x2.fill",
            Color = Str("color") ?? QuickTileKinds.Raw(QuickTileColor.Gray),
            Wide = Bl("wide") ?? false,
            Short = Bl("short") ?? false,
            Bot = Str("bot"),
            BotName = Str("botName"),
            Project = Str("project"),
            ProjectName = Str("projectName"),
            Message = Str("message"),
            Flag = Bl("flag"),
            Job = Str("job"),
            JobName = Str("jobName"),
            Page = Str("page"),
            PageName = Str("pageName"),
            Pin = Str("pin"),
            PinName = Str("pinName"),
            PageId = Str("pageId"),
            GatewayId = Str("gatewayId"),
            TaskView = Str("taskView"),
            TaskViewName = Str("taskViewName"),
            Days = Int("days"),
            GoalId = Str("goalId"),
            GoalName = Str("goalName"),
            RoomKey = Str("roomKey"),
            RoomName = Str("roomName"),
            SessionId = Str("sessionId"),
            SessionTitle = Str("sessionTitle"),
            Command = Str("command"),
            PromptId = Str("promptId"),
            Url = Str("url"),
            FolderPath = Str("folderPath"),
            FolderName = Str("folderName"),
            BoardSlug = Str("boardSlug"),
            BoardName = Str("boardName"),
            ColumnStatus = Str("columnStatus"),
            DashboardPageId = Str("dashboardPageId"),
            DashboardPageName = Str("dashboardPageName"),
            ShowAvatar = Bl("showAvatar"),
            Collapsed = Bl("collapsed"),
        };
        // A routine's steps: a step this build can't read is dropped, and steps that are not an
        // array drop the tile like any other wrong-typed key.
        var steps = Take("steps", ref remaining);
        if (steps.ValueKind == JsonValueKind.Array)
            tile = tile with { Steps = steps.EnumerateArray().Select(QuickRoutineStep.Read).OfType<QuickRoutineStep>().ToList() };
        else if (steps.ValueKind is not (JsonValueKind.Undefined or JsonValueKind.Null))
            ok = false;
        // A size word this build doesn't know reads as no size, like a tile saved before sizes.
        if (Str("size") is { } size) tile = tile with { Size = QuickTileSizes.Parse(size) };

        // One wrong-typed known key, such as "wide": "yes", drops the whole tile.
        if (!ok)
        {
            return null;
        }

        // With no extras, ExtraJson stays null, so the tile equals one built in code with the same
        // fields.
        if (remaining.Count == 0)
        {
            return tile;
        }

        // If the extras cannot be rebuilt, the tile is kept without them.
        try
        {
            return tile with { ExtraJson = QuickTileJson.Canonical(QuickTileJson.Object(remaining)) };
        }
        catch (System.Exception error) when (error is JsonException or System.InvalidOperationException)
        {
            return tile;
        }
    }

    /// <summary>Properties are written in a fixed order, always - and so is
    /// an unreadable tile's recorded content, because the id may be a hash of
    /// it.</summary>
    internal JsonNode ToJson()
    {
        if (Unreadable is { } raw)
        {
            // The node is re-parsed on every call, so callers never share a node with this tile.
            return JsonNode.Parse(raw, null, QuickTileJson.ReadOptions)!;
        }

        // Extras go into the object first, so they precede the known keys in the output, and a
        // known key always overwrites an extra of the same name.
        var o = ExtraJson is { } extra
            ? JsonNode.Parse(extra, null, QuickTileJson.ReadOptions)!.AsObject()
            : new JsonObject();
        o["id"] = Id;
        o["kind"] = Kind;
        o["name"] = Name;
        o["symbol"] = Symbol;
        o["color"] = Color;
        // Wide and short are written only when true. An absent key reads back as false, so a round
        // trip stays equal.
        if (Wide)
        {
            o["wide"] = true;
        }

        if (Short)
        {
            o["short"] = true;
        }

        void Put(string k, string? v)
        {
            if (v is not null) o[k] = v;
        }
        Put("bot", Bot);
        Put("botName", BotName);
        Put("project", Project);
        Put("projectName", ProjectName);
        Put("message", Message);
        // Both true and false are written. Null is omitted, which keeps null distinct from false
        // after a round trip.
        if (Flag is { } flag) o["flag"] = flag;
        Put("job", Job);
        Put("jobName", JobName);
        Put("page", Page);
        Put("pageName", PageName);
        Put("pin", Pin);
        Put("pinName", PinName);
        Put("size", Size?.Raw());
        Put("pageId", PageId);
        Put("gatewayId", GatewayId);
        Put("taskView", TaskView);
        Put("taskViewName", TaskViewName);
        if (Days is { } days) o["days"] = days;
        Put("goalId", GoalId);
        Put("goalName", GoalName);
        Put("roomKey", RoomKey);
        Put("roomName", RoomName);
        Put("sessionId", SessionId);
        Put("sessionTitle", SessionTitle);
        Put("command", Command);
        Put("promptId", PromptId);
        Put("url", Url);
        Put("folderPath", FolderPath);
        Put("folderName", FolderName);
        if (Steps is { } steps) o["steps"] = new JsonArray([.. steps.Select(step => (JsonNode)step.ToJson())]);
        Put("boardSlug", BoardSlug);
        Put("boardName", BoardName);
        Put("columnStatus", ColumnStatus);
        Put("dashboardPageId", DashboardPageId);
        Put("dashboardPageName", DashboardPageName);
        if (ShowAvatar is { } showAvatar) o["showAvatar"] = showAvatar;
        if (Collapsed is { } collapsed) o["collapsed"] = collapsed;
        return o;
    }

    /// <summary>Recomputed on every read, never stored. The inputs are the
    /// compared fields, and the value store deduplicates on that equality: a
    /// stored derivation would freeze on the first comparison it lost.</summary>
    public string Subtitle(string? currentBotName)
    {
        // The name is taken from the live bot name, then the stored name, then the raw bot id,
        // then the empty string.
        var name = currentBotName ?? BotName ?? Bot ?? "";
        // Known is null for unreadable tiles and unknown kinds, and both fall to the last arm.
        return Known switch
        {
            QuickTileKind.Memo => "to " + name,
            QuickTileKind.Talk => "with " + name,
            QuickTileKind.NewChat => (ProjectName ?? Project) is { Length: > 0 } p ? "in " + p : "with " + name,
            QuickTileKind.Send => Flag == true ? "with " + name : "asks " + name,
            QuickTileKind.OpenChat => "chat with " + name,
            QuickTileKind.AddTask => Bot is null ? "for me" : "for " + name,
            QuickTileKind.RunJob => "run job",
            QuickTileKind.Page => "page",
            QuickTileKind.Search => "all chats",
            QuickTileKind.Section => "section",
            QuickTileKind.NeedsYou => "questions and approvals",
            QuickTileKind.Tasks => "tasks · " + (TaskViewName ?? TaskView ?? "Today"),
            QuickTileKind.BotCard => name,
            QuickTileKind.GatewayStatus => "gateway",
            QuickTileKind.UsageWindow => "last " + (Days ?? 7) + " days",
            QuickTileKind.Goal => "goal",
            QuickTileKind.Jobs => "upcoming jobs",
            QuickTileKind.KanbanQuick => "kanban",
            QuickTileKind.GroupChat => "group chat",
            QuickTileKind.ChatSession => "chat with " + name,
            QuickTileKind.DashboardTile => "dashboard",
            QuickTileKind.JobCard => "job",
            QuickTileKind.QuickAsk => "asks " + name,
            QuickTileKind.SlashCommand => (Command ?? "/command") + " to " + name,
            QuickTileKind.ActionRoutine => (Steps?.Count ?? 0) == 1 ? "1 step" : (Steps?.Count ?? 0) + " steps",
            QuickTileKind.OpenFolder => FolderName ?? FolderPath ?? "folder",
            QuickTileKind.OpenWebAddress => Url ?? "web address",
            QuickTileKind.SavedPrompt => Flag == true ? "with " + name : "asks " + name,
            QuickTileKind.DashboardWidget => "dashboard · " + (DashboardPageName ?? DashboardPageId ?? "Main"),
            _ => "needs a newer app",
        };
    }

    /// <summary>
    /// A missing key yields default(JsonElement), whose kind is Undefined, and the readers treat
    /// that as absent.
    /// </summary>
    private static JsonElement Take(string key, ref Dictionary<string, JsonElement> remaining) =>
        remaining.Remove(key, out var v) ? v : default;

    private static string? StrOrNull(JsonElement e, ref bool ok)
    {
        // An explicit JSON null counts the same as a missing key.
        if (e.ValueKind is JsonValueKind.Undefined or JsonValueKind.Null)
        {
            return null;
        }

        if (e.ValueKind == JsonValueKind.String)
        {
            return e.GetString();
        }

        // A wrong type is recorded rather than thrown, so Read decides whether the tile survives.
        ok = false;
        return null;
    }

    private static int? IntOrNull(JsonElement e, ref bool ok)
    {
        if (e.ValueKind is JsonValueKind.Undefined or JsonValueKind.Null)
        {
            return null;
        }

        if (e.ValueKind == JsonValueKind.Number && e.TryGetInt32(out var n))
        {
            return n;
        }

        ok = false;
        return null;
    }

    private static bool? BoolOrNull(JsonElement e, ref bool ok)
    {
        if (e.ValueKind is JsonValueKind.Undefined or JsonValueKind.Null)
        {
            return null;
        }

        if (e.ValueKind is JsonValueKind.True or JsonValueKind.False)
        {
            return e.GetBoolean();
        }

        ok = false;
        return null;
    }

}
