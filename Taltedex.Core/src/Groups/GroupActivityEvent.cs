namespace Taltedex.Core.Groups;

using System.Text.Json;
using System.Text.Json.Nodes;

/// <summary>One cross-gateway group activity event: what happened, to which member, when,
/// at which epoch, and optionally in which thread.</summary>
public sealed record GroupActivityEvent(
    GroupActivityKind Kind, string Member, string Detail,
    double At, int Epoch, string? Thread = null);
