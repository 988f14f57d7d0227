/*
 * Defines the step kinds a quick routine is saved and replayed with, and the sizes a quick action
 * tile can take. Step kind names are shared with the Electron save file, so renaming one breaks
 * routines saved there.
 */
namespace Taltedex.Core.QuickActions;

/// <summary>What a routine step does when the routine runs. These names are the save format's
/// vocabulary -- Electron's QuickActions.js writes the same strings into mychat-quick-routines.json.</summary>
public enum QuickRoutineStepKind
{
    /// <summary>Run a named scheduled job via the daemon's run_scheduled_job command.</summary>
    RunJob,
    /// <summary>Send a message into a session (or wherever to is pointed).</summary>
    Send,
    /// <summary>Send a slash command that the session's own command handling will interpret.</summary>
    SlashCommand,
    /// <summary>Open a page route, same as a tile's open_page action.</summary>
    OpenPage,
    /// <summary>Open a session in the cloud UI, same as tapping a chat.</summary>
    OpenChat,
    /// <summary>Run another quick action by its id -- chains a tile into a routine.</summary>
    OpenTile
}

/// <summary>
/// Sizes for a quick action tile; no dimensions are attached to them here.
/// </summary>
public enum QuickTileSize
{
    Mini,
    Small,
    Wide,
    TallCard,
    Large,
    Banner,
    ExtraLarge
}
