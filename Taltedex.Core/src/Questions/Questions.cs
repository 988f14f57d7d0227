using System.Text.Json.Nodes;
using Taltedex.Core.Activity;

namespace Taltedex.Core.Questions;

public sealed record ClarifyDraft(int Page, IReadOnlyDictionary<string, ClarifyStage> Stages,
                                  bool Minimized = false)
{
    /// <summary>
    /// Shared starting draft: page zero, no stages, not minimized.
    /// </summary>
    public static readonly ClarifyDraft Empty = new(0, new Dictionary<string, ClarifyStage>());
}

public sealed record SentClarifyRow(string Question, string Answer);

public sealed record SentClarify(string? RequestId, IReadOnlyList<SentClarifyRow> Rows);

public sealed record ValuePrompt(string Id, PromptKind Kind, JsonObject Params, bool Sending);

public sealed record ChatPrompts
{
    public IReadOnlyList<ApprovalPrompt> Approvals { get; init; } = Array.Empty<ApprovalPrompt>();
    public int ApprovalStackTotal { get; init; }
    public ClarifyPrompt? Clarify { get; init; }
    public SentClarify? SentClarify { get; init; }
    public bool ClarifyUndelivered { get; init; }
    public IReadOnlyList<ValuePrompt> Values { get; init; } = Array.Empty<ValuePrompt>();

    /// <summary>
    /// Approvals marked Leaving and sent or undelivered clarify state still count here, so the
    /// prompts are not empty until these are cleared too.
    /// </summary>
    public bool IsEmpty => Approvals.Count == 0 && Clarify == null
                           && SentClarify == null && !ClarifyUndelivered
                           && Values.Count == 0;

    /// <summary>
    /// Approvals not marked Leaving and any value request outrank a clarify question. A sent or
    /// undelivered clarify never asks for input, so a chat can be non-empty yet return null.
    /// </summary>
    public NeedsInput? NeedsInput =>
        Approvals.Any(a => !a.Leaving) || Values.Count > 0 ? Questions.NeedsInput.Approval
        : Clarify != null                                  ? Questions.NeedsInput.Reply
        : null;

    public static readonly ChatPrompts None = new();
}

/// <summary>A prompt answer the service rejected for a reason the user can act on (for example an
/// elicitation's own validation, HTTP 400) — not a transport failure and not a stale or
/// peer-answered id.</summary>
public sealed class PromptAnswerException(string message, bool offline) : Exception(message)
{
    /// <summary>True when the service couldn't be reached at all, so the message should say so rather
    /// than present a configuration/validation detail as fact.</summary>
    public bool Offline { get; } = offline;
}

public sealed record HeldRequest(string Id, PromptKind Kind, string? SessionId, JsonObject Params,
                                 string? Profile, string? StoredId);
