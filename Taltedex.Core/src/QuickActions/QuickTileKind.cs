/*
 * The quick tile kinds, with NewChat first at zero, then the section header and the live cards,
 * then the command, routine, folder, web address, saved prompt and dashboard page actions.
 */
namespace Taltedex.Core.QuickActions;

public enum QuickTileKind
{
    NewChat,
    Memo,
    Talk,
    Send,
    OpenChat,
    AddTask,
    RunJob,
    Page,
    Search,
    /// <summary>A full-width header that names the tiles below it.</summary>
    Section,
    /// <summary>The questions and approvals waiting on the user.</summary>
    NeedsYou,
    /// <summary>One task view (TaskView), today's by default.</summary>
    Tasks,
    /// <summary>A bot with its live state; tapping opens its chat.</summary>
    BotCard,
    /// <summary>Whether the gateway and its messaging apps are up.</summary>
    GatewayStatus,
    /// <summary>Token use over the last Days days.</summary>
    UsageWindow,
    /// <summary>One goal (GoalId) and its progress.</summary>
    Goal,
    /// <summary>The scheduled jobs coming up.</summary>
    Jobs,
    /// <summary>The Kanban board's columns at a glance.</summary>
    KanbanQuick,
    /// <summary>One group chat (RoomKey).</summary>
    GroupChat,
    /// <summary>One chat (SessionId) of a bot.</summary>
    ChatSession,
    /// <summary>A pinned dashboard tile (Pin), shown as its picture.</summary>
    DashboardTile,
    /// <summary>One scheduled job (Job) with its last run.</summary>
    JobCard,
    /// <summary>Asks a bot something typed on the spot; Flag opens its chat with it by default.</summary>
    QuickAsk,
    /// <summary>Sends a slash command (Command) into a bot's chat.</summary>
    SlashCommand,
    /// <summary>Runs its Steps in order: the background ones first, then the last page or chat opens.</summary>
    ActionRoutine,
    /// <summary>Opens the files page at a folder (FolderPath), for a bot when one is named.</summary>
    OpenFolder,
    /// <summary>Opens a web address (Url) in the system's browser.</summary>
    OpenWebAddress,
    /// <summary>Sends a saved prompt's text (Message, from PromptId) to a bot, as Send does.</summary>
    SavedPrompt,
    /// <summary>Opens one dashboard page (DashboardPageId).</summary>
    DashboardWidget,
}
