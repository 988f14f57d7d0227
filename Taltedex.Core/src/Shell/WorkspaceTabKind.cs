/*
 * Limits a workspace tab to two kinds of durable server state, so no other page can be stored as a
 * tab.
 */
namespace Taltedex.Core.Shell;

/// <summary>
/// What a workspace tab is actually holding.
///
/// <para>Backend sessions and direct chats with started bots are both real server state.
/// Those remain durable and keyed by their real identity. New chat, Updates, Settings, and
/// Profiling are deliberately not tabs, so this enum has no value that could describe a
/// stored disposable tab.</para>
/// </summary>
public enum WorkspaceTabKind
{
    Session,
    Bot
}
