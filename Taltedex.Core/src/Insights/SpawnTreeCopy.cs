/*
 * Holds the fixed text of the Spawn Tree panel and two polling intervals, with no state or logic;
 * each member is either a compile-time constant or a read-only field set once.
 */
using System;

namespace Taltedex.Core.Insights;

/// <summary>The copy and polling intervals of the Spawn Tree panel.</summary>
public static class SpawnTreeCopy
{
    public const string Title = "Spawn Tree";
    public const string Loading = "Loading subagents…";
    public const string LoadFailed = "Couldn’t Load Spawn Tree";
    public const string EmptyTitle = "No Subagents Running";
    public const string EmptyText = "When a bot hands work to subagents (helper bots it starts), they show up here while they run.";
    public const string RefreshFailed = "Couldn’t refresh. Showing the last list.";
    public const string Paused = "New subagents are paused on this gateway.";
    public const string NoLive = "No live subagents.";
    public const string OpenChat = "Open Chat";
    public const string CopyTask = "Copy Task";
    public const string OpensChat = "Opens the chat";
    /// <summary>
    /// Five column headings, kept in the order listed.
    /// </summary>
    public static readonly string[] Headings = ["TASK", "MODEL", "TOOLS", "STATUS", "TIME"];
    public const string Subagents = "Subagents";

    /// <summary>
    /// These are static readonly rather than const because C# can't declare a TimeSpan as a
    /// constant.
    /// </summary>
    public static readonly TimeSpan Interval = TimeSpan.FromSeconds(3);
    /// <summary>
    /// 10 seconds, more than three times Interval's 3 seconds.
    /// </summary>
    public static readonly TimeSpan ErrorInterval = TimeSpan.FromSeconds(10);
}
