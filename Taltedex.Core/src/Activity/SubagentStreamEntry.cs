namespace Taltedex.Core.Activity;

/// <summary>What one line of a helper's stream is.</summary>
public enum SubagentStreamKind
{
    Text,
    Tool,
    Progress,
    Thinking,
    Summary
}

/// <summary>One line of a helper's stream. At is in the same unit as
/// <see cref="SubagentProgress.StartedAt"/>.</summary>
public sealed record SubagentStreamEntry(double At, bool IsError, SubagentStreamKind Kind, string Text);
