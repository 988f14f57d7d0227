using System;
using System.Collections.Generic;
namespace Taltedex.Core.Sessions;
/// <summary>
/// Every member has a default, so unset members read as empty collections, no bot filter, no status
/// chip, the local zone and the current time.
/// </summary>
public sealed class SessionListInput
{
  public List<SessionSummary> Live { get; init; } = [];
  public List<SessionSummary> Archived { get; init; } = [];
  public IReadOnlyDictionary<string, List<SessionProject>> ProjectsByProfile { get; init; } = new Dictionary<string, List<SessionProject>>();
  /// <summary>Known projects, in display order.</summary>
  public List<SessionProjectEntry> Projects { get; init; } = [];
  public IReadOnlySet<string> CollapsedGroups { get; init; } = new HashSet<string>();
  public IReadOnlySet<string> OpenGroups { get; init; } = new HashSet<string>();
  public IReadOnlySet<string> ExpandedGroups { get; init; } = new HashSet<string>();
  public IReadOnlySet<string> KeepNew { get; init; } = new HashSet<string>();
  public IReadOnlyDictionary<string, string> BotNames { get; init; } = new Dictionary<string, string>();
  public SessionsViewPrefs Prefs { get; init; } = new();
  /// <summary>The bot the list is narrowed to, or <see langword="null"/> for all bots.</summary>
  public string? BotFilter { get; init; }
  /// <summary>The panel's active status chip, if any.</summary>
  public SessionStatusChip? StatusChip { get; init; }
  public bool LiveUnderProjects { get; init; }
  /// <summary>
  /// Read once when the input is created unless set; passing one fixed value makes a whole build
  /// judge every date against the same instant.
  /// </summary>
  public DateTimeOffset Now { get; init; } = DateTimeOffset.Now;
  /// <summary>The time zone the date groups and relative times read in.</summary>
  public TimeZoneInfo Zone { get; init; } = TimeZoneInfo.Local;
}
