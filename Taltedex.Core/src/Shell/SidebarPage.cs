namespace Taltedex.Core.Shell;

/// <summary>
/// The strings the shell shows when it draws Settings > Sidebar.
/// </summary>
public static class SidebarPage
{
    /// <summary>The title of the Settings page. The search finds it by this text.</summary>
    public const string Title = "Sidebar";

    /// <summary>The page tag a row targets.</summary>
    public const string Target = "sidebar";

    /// <summary>The one row that lays the whole sidebar out.</summary>
    public const string RowId = "settings.tab-order";

    /// <summary>The section the page sits in.</summary>
    public const string AppSection = "App";

    /// <summary>What the shown half is titled.</summary>
    public const string ShownHeader = "Sidebar";

    /// <summary>What the Add half is titled.</summary>
    public const string AddHeader = "Add to Sidebar";

    /// <summary>Row 0's title: the row that restores the default order.</summary>
    public const string UseDefault = "Use Default Tabs";

    /// <summary>
    /// Row 0's automation id, fixed rather than built from the title.
    /// </summary>
    public const string UseDefaultId = "tab-order.default";

    /// <summary>
    /// The note under the Add half. It names Tools and Move to Places, so it reads right only while
    /// the shell keeps those names.
    /// </summary>
    public const string AddFooter =
        "These pages already show in the sidebar under Tools, or open from Settings. "
        + "Turn one on to move it up to the places above. "
        + "You can also right-click a row under Tools and choose Move to Places.";

    /// <summary>The note under the shown half.</summary>
    /// <param name="shown">The place ids the sidebar offers right now.</param>
    public static string ShownFooter(IReadOnlyCollection<string> shown)
    {
        // The base sentence always shows. The Sessions sentence is added only when "sessions"
        // isn't among the shown ids, since a chat then opens on Bots.
        var text = "Bots or Sessions always stays: chats open there.";
        if (!shown.Contains("sessions"))
            text += " With Sessions hidden, a chat opens on Bots.";
        return text;
    }

    /// <summary>
    /// The automation id for a place's first row.
    /// </summary>
    /// <remarks>
    /// Sessions and Jobs read <c>tab-order.sessions</c> and <c>tab-order.jobs</c>,
    /// and Artifacts reads <c>tab-order.workspace</c>; the other places all say
    /// <c>tab-order.page.</c> followed by their id.
    /// </remarks>
    public static string RowAutomationId(string placeId) => "tab-order." + placeId switch
    {
        "sessions" => "sessions",
        "jobs" => "jobs",
        "artifacts" => "workspace",
        _ => "page." + placeId,
    };
}
