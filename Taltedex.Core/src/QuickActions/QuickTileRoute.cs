namespace Taltedex.Core.QuickActions;

/// <summary>Everything a quick tile can do, as a type instead of a string. What an action will do is
/// decided once here, so its label, the colour of its button and what happens when it is pressed
/// cannot be three different opinions. Pressing one either returns to the page, because the action
/// happened in the background, or leaves it, because there is somewhere to go; <c>StaysOnPage</c> is
/// what the page asks.</summary>
public abstract record QuickTileRoute
{
    /// <summary>False when the route takes the person away from the page, which is what the rail is
    /// open to do. Sending a message is not one of those: it happens beside the chat the person is
    /// already in, and leaving the page to confirm it landed would be a worse answer than staying.</summary>
    public bool StaysOnPage => this is SendInBackground or RunJob or Unavailable or ToggleSection or Link or Routine;

    /// <summary>The route for a tile that carries a name IxdaZo does not know yet, a message with
    /// no one to address it to, or a backend too old for what the tile asks. Already worked out
    /// rather than left for every wall to test, because the branch is the same on all of them.</summary>
    public static QuickTileRoute Make(QuickTile tile, QuickTileWorld world, IReadOnlySet<QuickTileKind>? runs = null)
    {
        // Checked before the unknown-kind test, so a tile that both lacks something and names an
        // unknown kind reports what is missing.
        var missing = QuickTileRules.Missing(tile, world, runs);
        if (missing != null) return new Unavailable(missing);
        // Known is null for a kind name this build cannot read.
        if (tile.Known is not { } button) return new Unavailable("This action needs a newer version of IxdaZo.");
        // A missing profile becomes an empty string in every route but NewTask, which reads Bot
        // itself and keeps null so the form opens with no profile chosen.
        var who = tile.Bot ?? "";
        // Whitespace-only text counts as no message, so a Send tile holding only spaces becomes
        // Unavailable and NewChat opens with an empty box.
        var words = string.IsNullOrWhiteSpace(tile.Message) ? null : tile.Message;
        // Flag means two things here: a missing Flag on NewChat sends the opening words, while
        // Send types into the chat only when Flag is exactly true and otherwise sends in the
        // background. Any kind not listed falls through to Search.
        return button switch
        {
            QuickTileKind.NewChat => new NewChat(who, string.IsNullOrEmpty(tile.Project) ? null : tile.Project, words, tile.Flag ?? true),
            QuickTileKind.Memo => new Memo(who),
            QuickTileKind.Talk => new Talk(who),
            QuickTileKind.OpenChat => new OpenChat(who),
            QuickTileKind.Send or QuickTileKind.SavedPrompt => words is not null
                ? tile.Flag == true ? new SendInChat(who, words) : new SendInBackground(who, words)
                : new Unavailable("Add the words to send in Edit."),
            QuickTileKind.AddTask => new NewTask(string.IsNullOrEmpty(tile.Bot) ? null : tile.Bot),
            QuickTileKind.RunJob => new RunJob(tile.Job ?? "", tile.JobName ?? tile.Name),
            QuickTileKind.Page => new Page(tile.Page ?? ""),
            QuickTileKind.QuickAsk => new QuickAsk(who, tile.Flag == true),
            QuickTileKind.Section => new ToggleSection(tile.Id),
            QuickTileKind.NeedsYou => new NeedsYou(),
            QuickTileKind.Tasks => new TasksView(tile.TaskView ?? "today"),
            QuickTileKind.BotCard => new OpenChat(who),
            QuickTileKind.GatewayStatus => new GatewayStatus(),
            QuickTileKind.UsageWindow => new Usage(),
            QuickTileKind.Goal => new Goal(tile.GoalId ?? ""),
            QuickTileKind.Jobs => new Page("jobs"),
            QuickTileKind.JobCard => new JobDetail(tile.Job ?? ""),
            QuickTileKind.KanbanQuick => new Kanban(tile.BoardSlug, tile.ColumnStatus),
            QuickTileKind.GroupChat => new GroupChat(tile.RoomKey ?? ""),
            QuickTileKind.ChatSession => new ChatSession(who, tile.SessionId ?? ""),
            QuickTileKind.DashboardTile => new DashboardTile(tile.Pin ?? ""),
            QuickTileKind.SlashCommand => QuickActionSetupDraft.NormalizeCommand(tile.Command ?? "") is { } command
                ? new SlashCommand(who, command) : new Unavailable("Add the command to send in Edit."),
            QuickTileKind.ActionRoutine => tile.Steps is { Count: > 0 } steps
                ? new Routine(tile.Name, steps) : new Unavailable("Add the routine's steps in Edit."),
            QuickTileKind.OpenFolder => string.IsNullOrWhiteSpace(tile.FolderPath)
                ? new Unavailable("Choose a folder for this action in Edit.")
                : new FilesFolder(tile.FolderPath.Trim(), string.IsNullOrEmpty(tile.Bot) ? null : tile.Bot),
            QuickTileKind.OpenWebAddress => NormalizedUrl(tile.Url) is { } url
                ? new Link(url) : new Unavailable("Add a web address for this action in Edit."),
            QuickTileKind.DashboardWidget => new DashboardPage(tile.DashboardPageId ?? "main"),
            _ => new Search(),
        };
    }

    /// <summary>
    /// The web address a link tile opens: an http or https address as typed, or one typed without
    /// its scheme (<c>example.com/docs</c>) read as https. Null for blank text or any other scheme.
    /// </summary>
    public static Uri? NormalizedUrl(string? text)
    {
        var trimmed = text?.Trim();
        if (string.IsNullOrEmpty(trimmed)) return null;
        var withScheme = trimmed.Contains("://", StringComparison.Ordinal) ? trimmed : "https://" + trimmed;
        return Uri.TryCreate(withScheme, UriKind.Absolute, out var url) && url.Scheme is "http" or "https" && url.Host.Length > 0
            ? url : null;
    }

    /// <summary>
    /// StaysOnPage counts any subtype it does not name as leaving the page, so a new route added
    /// outside these records is treated as navigation.
    /// </summary>
    protected QuickTileRoute() { }

    /// <summary>Start a chat, with the loadout the profile keeps, inside the profile's folder when it
    /// has one, and with the opening words sent when the person asked for them rather than left typed
    /// in the box.</summary>
    public sealed record NewChat(string Bot, string? Project, string? Message, bool Send) : QuickTileRoute;

    /// <summary>Talk into the profile's own chat.</summary>
    public sealed record Talk(string Profile) : QuickTileRoute;

    /// <summary>Start a voice memo. The only tile whose route is a recorder rather than a message
    /// box.</summary>
    public sealed record Memo(string Profile) : QuickTileRoute;

    /// <summary>Open the profile's chat without speaking into it.</summary>
    public sealed record OpenChat(string Profile) : QuickTileRoute;

    /// <summary>Types the words into the profile's chat without sending them, so the person can read
    /// or change them before they go.</summary>
    public sealed record SendInChat(string Profile, string Words) : QuickTileRoute;

    /// <summary>Sends the words into the profile's chat and stays on the grid, where the only sign
    /// that something happened is that it happened.</summary>
    public sealed record SendInBackground(string Profile, string Words) : QuickTileRoute;

    /// <summary>Opens the task form, with the profile the tile names already chosen. Leaves the page,
    /// because the form has to be filled in before anything is saved and backgrounding it would mean
    /// saving a task with no title by accident.</summary>
    public sealed record NewTask(string? Bot) : QuickTileRoute;

    /// <summary>Run a saved background job now, rather than opening it. That it is found by name at
    /// the moment the tile is pressed is the point: a number on a tile goes stale the day a job is
    /// moved or renamed, which is exactly what a job is for.</summary>
    public sealed record RunJob(string Key, string Name) : QuickTileRoute;

    /// <summary>Goes to a place in the app. The name is the string IxdaZo's navigation already
    /// uses, so what a tile can open is what the rest of the UI can open and nobody keeps a second
    /// list of pages.</summary>
    public sealed record Page(string Id) : QuickTileRoute;

    /// <summary>The search box. Every wall answers a search tile the same way by opening it, so it
    /// is spelled out as a route rather than falling out of the others.</summary>
    public sealed record Search : QuickTileRoute;

    /// <summary>Asks the profile something typed on the spot; <c>DefaultOpen</c> sends it into the
    /// chat rather than in the background unless the person says otherwise.</summary>
    public sealed record QuickAsk(string Profile, bool DefaultOpen) : QuickTileRoute;

    /// <summary>Folds or unfolds the tiles under a section header; the page stays as it is.</summary>
    public sealed record ToggleSection(string Id) : QuickTileRoute;

    /// <summary>The first thing waiting on the person: a question or an approval.</summary>
    public sealed record NeedsYou : QuickTileRoute;

    /// <summary>The tasks page at one of its views (<c>today</c> unless the tile names another).</summary>
    public sealed record TasksView(string Key) : QuickTileRoute;

    /// <summary>The tasks page at one goal.</summary>
    public sealed record Goal(string Id) : QuickTileRoute;

    /// <summary>The jobs page, for the job the tile names.</summary>
    public sealed record JobDetail(string Key) : QuickTileRoute;

    /// <summary>The Kanban board, on the board and column the tile names when it names them.</summary>
    public sealed record Kanban(string? Board, string? Status) : QuickTileRoute;

    /// <summary>The gateway's status page.</summary>
    public sealed record GatewayStatus : QuickTileRoute;

    /// <summary>The usage page.</summary>
    public sealed record Usage : QuickTileRoute;

    /// <summary>One group chat, by its room key.</summary>
    public sealed record GroupChat(string Key) : QuickTileRoute;

    /// <summary>One chat of a profile, by its session id.</summary>
    public sealed record ChatSession(string Profile, string SessionId) : QuickTileRoute;

    /// <summary>One pinned dashboard tile, shown on its own.</summary>
    public sealed record DashboardTile(string Id) : QuickTileRoute;

    /// <summary>Sends a slash command into the profile's chat, the same way typing it there would.</summary>
    public sealed record SlashCommand(string Profile, string Command) : QuickTileRoute;

    /// <summary>Runs the routine's steps; the page stays while its background steps run.</summary>
    public sealed record Routine(string Name, IReadOnlyList<QuickRoutineStep> Steps) : QuickTileRoute;

    /// <summary>The files page at one folder, for the profile the tile names when it names one.</summary>
    public sealed record FilesFolder(string Path, string? Profile) : QuickTileRoute;

    /// <summary>A web address, handed to the system's browser.</summary>
    public sealed record Link(Uri Url) : QuickTileRoute;

    /// <summary>The dashboard at one of its pages.</summary>
    public sealed record DashboardPage(string Id) : QuickTileRoute;

    /// <summary>A tile that names something IxdaZo does not know, or a message with no one to
    /// address it to. Kept rather than thrown, so the tile says what is wrong with it and how to fix
    /// it instead of doing nothing.</summary>
    public sealed record Unavailable(string Words) : QuickTileRoute;
}
