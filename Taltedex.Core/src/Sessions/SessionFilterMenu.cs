using System;
using System.Collections.Generic;
using System.Linq;
namespace Taltedex.Core.Sessions;
/// <summary>One hover-menu entry: a checkable item with an optional action, or a group that
/// holds a submenu. <see cref="Single"/> marks a single-select group; <see cref="Inline"/>
/// renders the children in place rather than as a submenu.</summary>
public sealed record SessionFilterNode(string Id, string Title)
{
  public string? Subtitle { get; init; }
  public bool Checked { get; init; }
  public bool Disabled { get; init; }
  public SessionFilterAction? Action { get; init; }
  /// <summary>
  /// No initializer, so leaf items leave Children null.
  /// </summary>
  public List<SessionFilterNode> Children { get; init; }
  public bool Single { get; init; }
  public bool Inline { get; init; }
}
/// <summary>The list menu as data. Sort By, Group By and Row Detail form the first inline group;
/// Status, Project, All Bots (with more than one bot) and Show form the Filter group; the last
/// group holds "Clear Filters" while filters are on, "Mark All as Read" otherwise.</summary>
public static class SessionFilterMenu
{
  public static List<SessionFilterNode> Nodes(SessionFilterState state)
  {
    var p = state.Prefs;
    var sort = new SessionFilterNode("sessions.filter.sort", "Sort By")
    {
      Subtitle = SessionFilterWords.Name(p.SortBy),
      Single = true,
      Children = [.. SessionFilterWords.SortOptions(state).Select(o => new SessionFilterNode(
        $"sessions.filter.sort.{o}", SessionFilterWords.Name(o))
      { Checked = o == p.SortBy, Action = new SessionFilterAction(SessionFilterActionKind.Sort, o) })],
    };
    // Group choices stay listed but are disabled while the list is flat.
    var group = new SessionFilterNode("sessions.filter.group", "Group By")
    {
      Subtitle = SessionFilterWords.GroupSubtitle(state),
      Single = true,
      Children = [.. SessionFilterWords.GroupOptions(state).Select(o => new SessionFilterNode(
        $"sessions.filter.group.{o}", SessionFilterWords.Name(o))
      { Checked = o == p.GroupBy, Disabled = SessionListPipeline.IsFlat(p), Action = new SessionFilterAction(SessionFilterActionKind.Group, o) })],
    };
    var detail = new SessionFilterNode("sessions.filter.detail", "Row Detail")
    {
      Subtitle = SessionFilterWords.DetailSubtitle(state),
      Children = [.. SessionFilterWords.DetailOptions(state).Select(o => Toggle(
        $"sessions.filter.detail.{o}", SessionFilterWords.Name(o), p.ShownDetail.Contains(o),
        new SessionFilterAction(SessionFilterActionKind.Detail, o)))],
    };
    // One item per SessionStatus value, so a new enum member adds a status item.
    var status = new SessionFilterNode("sessions.filter.status", "Status")
    {
      Subtitle = SessionFilterWords.StatusSubtitle(state),
      Children = [.. Enum.GetValues<SessionStatus>().Select(o => Toggle(
        $"sessions.filter.status.{o}", SessionFilterWords.Name(o), p.StatusFilter.Contains(o),
        new SessionFilterAction(SessionFilterActionKind.Status, o)))],
    };
    var newProject = new SessionFilterNode("sessions.filter.project.new", "New Project…")
    { Action = new SessionFilterAction(SessionFilterActionKind.NewProject) };
    // Item ids use the position, so they shift when the project order changes; the action carries
    // the project key instead.
    var projectKids = state.Projects.Select((e, i) => Toggle(
      $"sessions.filter.project.{i}", e.Label, p.ProjectFilter.Contains(e.Key), new SessionFilterAction(SessionFilterActionKind.Project, e.Key))).ToList();
    // With no projects, New Project is the only child and is not wrapped in the inline group.
    if (projectKids.Count == 0)
      projectKids = [newProject];
    else
    {
      // The create row sits inline below the listed projects.
      projectKids.Add(new SessionFilterNode("sessions.filter.project.create", "")
      { Children = [newProject], Inline = true });
    }
    var project = new SessionFilterNode("sessions.filter.project", "Project")
    {
      Subtitle = SessionFilterWords.ProjectSubtitle(state),
      Children = projectKids,
    };
    var filters = new List<SessionFilterNode> { status, project };
    // Checked while no bot filter is set.
    if (state.BotCount > 1)
      filters.Add(Toggle("sessions.filter.allbots", "All Bots", state.BotFilter == null,
        new SessionFilterAction(SessionFilterActionKind.AllBots)));
    var show = new List<SessionFilterNode>();
    // Bot Faces is offered only with recent rows.
    if (p.RecentRows)
      show.Add(Toggle("sessions.filter.faces", "Bot Faces", p.BotFaces,
        new SessionFilterAction(SessionFilterActionKind.BotFaces)));
    // The Projects toggles are offered only when IsFresh holds.
    if (SessionListPipeline.IsFresh(p))
    {
      show.Add(Toggle("sessions.filter.projects", "Projects", p.ShowProjects,
        new SessionFilterAction(SessionFilterActionKind.ShowProjects)));
      if (p.ShowProjects) // The child toggle appears only when its parent is checked.
        show.Add(Toggle("sessions.filter.projectchats", "Project Chats in Recent", p.ProjectChatsInRecent,
          new SessionFilterAction(SessionFilterActionKind.ProjectChatsInRecent)));
    }
    show.Add(Toggle("sessions.filter.runs", "Background Runs", state.ShowBackgroundRuns,
      new SessionFilterAction(SessionFilterActionKind.Runs)));
    show.Add(Toggle("sessions.filter.archived", "Archived", p.ShowArchived,
      new SessionFilterAction(SessionFilterActionKind.Archived)));
    filters.Add(new SessionFilterNode("sessions.filter.show", "Show")
    { Subtitle = SessionFilterWords.ShowSubtitle(state), Children = show });
    // The clear row: "Clear Filters" while filters are on, "Mark All as Read"
    // when they are off and there is something to read.
    SessionFilterNode clear = SessionFilterWords.FiltersActive(state)
      ? new SessionFilterNode("sessions.filter.clear", "Clear Filters")
      { Action = new SessionFilterAction(SessionFilterActionKind.Clear) }
      : new SessionFilterNode("sessions.filter.readall", "Mark All as Read")
      { Disabled = !state.HasUnread, Action = new SessionFilterAction(SessionFilterActionKind.ReadAll) };
    // Each top group renders as one inline segment.
    return
    [
      new SessionFilterNode("sessions.filter.view", "") { Inline = true, Children = [sort, group, detail] },
      new SessionFilterNode("sessions.filter.filters", "Filter") { Inline = true, Children = filters },
      new SessionFilterNode("sessions.filter.end", "") { Inline = true, Children = [clear] },
    ];
  }
  /// <summary>Apply one item's action to the state; <see langword="false"/> when the
  /// host owns it instead. A single-select repeat applies again rather than toggling off.</summary>
  public static bool Apply(SessionFilterAction a, SessionFilterState s, string homeBot)
  {
    var p = s.Prefs;
    switch (a.Kind)
    {
      case SessionFilterActionKind.Sort:
        // Value must hold a boxed SessionSortBy for this kind; a null or another type throws on
        // unboxing, and the same holds for every cast below.
        p.SortBy = (SessionSortBy)a.Value!;
        return true;
      case SessionFilterActionKind.Group:
        var before = p.Pills; // Switching to Projects restores All Bots; leaving it clears the project filter.
        p.GroupBy = (SessionGroupBy)a.Value!;
        // Pills follows GroupBy, so the filters change only when a regroup moves Pills; switching
        // between two groupings with the same Pills keeps the bot and project filters as they
        // were.
        if (p.Pills != before)
        {
          if (p.Pills == SessionPills.Projects) s.BotFilter = null;
          else p.ProjectFilter.Clear();
        }
        return true;
      case SessionFilterActionKind.Detail:
        // With recent rows, Preview flips RecentPreview and leaves the RowDetail set untouched.
        if ((SessionRowDetail)a.Value! == SessionRowDetail.Preview && p.RecentRows)
        {
          p.RecentPreview = !p.RecentPreview;
          return true;
        }
        Toggle(p.RowDetail, (SessionRowDetail)a.Value!);
        return true;
      case SessionFilterActionKind.Status:
        Toggle(p.StatusFilter, (SessionStatus)a.Value!);
        return true;
      case SessionFilterActionKind.Project:
        Toggle(p.ProjectFilter, (string)a.Value!);
        return true;
      case SessionFilterActionKind.AllBots:
        // Null means all bots, which is also what checks the All Bots item; unchecking it narrows
        // the list to homeBot.
        s.BotFilter = s.BotFilter == null ? homeBot : null;
        return true;
      case SessionFilterActionKind.Runs:
        s.ShowBackgroundRuns = !s.ShowBackgroundRuns;
        return true;
      case SessionFilterActionKind.Archived:
        p.ShowArchived = !p.ShowArchived;
        return true;
      case SessionFilterActionKind.BotFaces:
        p.BotFaces = !p.BotFaces;
        return true;
      case SessionFilterActionKind.ProjectChatsInRecent:
        p.ProjectChatsInRecent = !p.ProjectChatsInRecent;
        return true;
      case SessionFilterActionKind.ShowProjects:
        p.ShowProjects = !p.ShowProjects;
        return true;
      // Clear also drops the bot narrowing, which ClearStrip alone does not; view choices and Show
      // toggles stay as set.
      case SessionFilterActionKind.Clear:
        ClearStrip(s);
        s.BotFilter = null;
        return true;
      // NewProject and ReadAll have no case here, so they return false for the host to handle.
      default:
        return false;
    }
  }
  /// <summary>Clear the status and project filters together.</summary>
  public static void ClearStrip(SessionFilterState s)
  {
    s.Prefs.StatusFilter.Clear();
    s.Prefs.ProjectFilter.Clear();
  }
  static void Toggle<T>(HashSet<T> set, T value)
  {
    // Remove reports whether the value was present, so this one call decides between removing and
    // adding.
    if (!set.Remove(value))
      set.Add(value);
  }
  internal static SessionFilterNode Toggle(string id, string title, bool on, SessionFilterAction a) => new(id, title)
  { Checked = on, Action = a };
}
