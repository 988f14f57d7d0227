/*
 * Navigation targets are records a view can switch on. A base record exposes a tab identity that
 * is null by default, with three sealed cases: a plain workspace surface, a bot chat and a session
 * chat.
 */
namespace Taltedex.Core.Shell;

/// A typed navigation target: replaces an ad-hoc key like "normal:kanban" or
/// "bot:<id>" with a value a view can switch on. Pure value-only: nothing
/// here touches UI, storage, or the process.
///
/// <see cref="WorkspacePlaceNav"/>: a non-chat workspace surface (files,
/// kanban, usage, …). Its <c>Argument</c> carries the small per-navigation
/// value some surfaces need and is null when a surface needs none.
/// <see cref="WorkspaceBotNav"/>: the chat surface bound to a bot.
/// <see cref="WorkspaceSessionNav"/>: the chat surface bound to a specific
/// session.
public abstract record WorkspaceNavDestination
{
    /// The Chat top tab strip's tab identity for this destination, or null
    /// when the destination isn't a tab-strip tab (a plain workspace surface
    /// that shares the content pane but isn't a chat tab).
    public virtual string? TabId => null;
}

/// A non-chat workspace surface (files, kanban, usage, …).
public sealed record WorkspacePlaceNav(string PlaceId, string? Argument = null) : WorkspaceNavDestination;

/// The chat surface bound to a bot.
public sealed record WorkspaceBotNav(string BotId) : WorkspaceNavDestination
{
    /// <summary>
    /// Uses the same format as WorkspaceTabRecord.TabId for a bot tab, so this string can find the
    /// matching open tab.
    /// </summary>
    public override string TabId => $"bot:{BotId}";
}

/// The chat surface bound to a specific session. `Profile` carries the
/// session's owning profile id.
public sealed record WorkspaceSessionNav(string Profile, string SessionId) : WorkspaceNavDestination
{
    /// <summary>
    /// Matches WorkspaceTabRecord.TabId for a session tab, with the profile before the session id;
    /// profile "p" and session "s" give "session:p:s".
    /// </summary>
    public override string TabId => $"session:{Profile}:{SessionId}";
}
