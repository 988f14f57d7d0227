using System.Text.Json.Nodes;
using Taltedex.Core.Bots;

namespace Taltedex.Core.Sessions;

/// A grouped tile row (a project or one of its spawn trees/modules). DISPLAY data only;
/// the prompt/create targets stay the SessionProject fields.
public sealed record SessionGroup
{
    public required string Id { get; init; }
    public string Title { get; init; } = "";
    public List<SessionSummary> Sessions { get; init; } = new();
    public bool Collapsed { get; init; }
    public bool Expanded { get; init; }
    public int Total { get; init; }
    public int Unread { get; init; }
    public int More { get; init; }
    public DateTimeOffset? Newest { get; init; }
    public string? LatestTitle { get; init; }
    public bool Working { get; init; }
    public List<string> Profiles { get; init; } = new();
    public string? PageKey { get; init; }
    public string? Branch { get; init; }
    public int Needs { get; init; }
    public int Ready { get; init; }
    public int Busy { get; init; }
}
