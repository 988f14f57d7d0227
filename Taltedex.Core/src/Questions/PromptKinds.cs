using System.Text.RegularExpressions;

namespace Taltedex.Core.Questions;

/// The single source of truth for the wire method names (review 004): hello
/// negotiation, replay building, central dispatch, and both renderers read
/// these instead of repeating string literals.
public static class PromptKinds
{
    /// <summary>
    /// Exact, case-sensitive match. An unknown method yields null instead of throwing, so callers
    /// can skip it.
    /// </summary>
    public static PromptKind? FromMethod(string method) => method switch
    {
        "approval" => PromptKind.Approval,
        "clarify" => PromptKind.Clarify,
        "sudo" => PromptKind.Sudo,
        "secret" => PromptKind.Secret,
        "vault.unlock_prompt" => PromptKind.VaultUnlock,
        "vault.save_login" => PromptKind.VaultSaveLogin,
        "vault.code" => PromptKind.VaultCode,
        _ => null,
    };

    /// <summary>
    /// Inverse of FromMethod for all seven kinds. The discard arm serves VaultCode, so any other
    /// value would also go out as "vault.code".
    /// </summary>
    public static string Wire(this PromptKind k) => k switch
    {
        PromptKind.Approval => "approval",
        PromptKind.Clarify => "clarify",
        PromptKind.Sudo => "sudo",
        PromptKind.Secret => "secret",
        PromptKind.VaultUnlock => "vault.unlock_prompt",
        PromptKind.VaultSaveLogin => "vault.save_login",
        _ => "vault.code",
    };

    /// <summary>
    /// True for Sudo, Secret and the three vault kinds. Approval and Clarify have their own answer
    /// shapes.
    /// </summary>
    public static bool IsValuePrompt(this PromptKind k) => k is not (PromptKind.Approval or PromptKind.Clarify);
}

public static class ApprovalChoices
{
    /// <summary>
    /// Anything but Once, Session or Always goes out as "deny", so an unset or unknown choice never
    /// grants approval.
    /// </summary>
    public static string Wire(this ApprovalChoice c) => c switch
    {
        ApprovalChoice.Once => "once",
        ApprovalChoice.Session => "session",
        ApprovalChoice.Always => "always",
        _ => "deny",
    };
}

/// <summary>
/// ShowsDescription example: "&lt;rm&gt; (recursive)" and a blank command both give true, and "rm
/// -rf build" gives false. Command is trimmed before matching.
/// </summary>
public sealed record ApprovalPrompt(
    string Id, string Command, string Description,
    bool AllowSession, bool AllowAlways,
    string ClockKey,           // "appr:{request_id}"
    DateTimeOffset FirstSeen,  // central clock — first seen wins, replay included
    // Central-owned during the put→ack window (review 003): the renderer
    // shows "Approving — …" instead of the ordinary buttons while set.
    ApprovalChoice? Answering,
    // Removal deadline elapsed (§3): the renderer shows "Expired — running
    // again?" and keeps the prompt answerable until the Node's response
    // settles PermissionReplies (auto-deny) or the renderer's own Dismiss.
    bool Leaving)
{
    /// The Node appends "\nDescription: …" to the command for every
    /// dangerous-pattern reason (tools/approval.py). Detected renderer-side
    /// until the Node sends a separate reason field: display only, never
    /// answered and never auto-approved. A reasonless reason
    /// (approval.py:1144-1186) keeps the **language-agnostic** "<label> (subcommand)" → that main command suffix (DANGEROUS_PATTERNS),
    /// whatever the gateway locale. (review 012)
    public bool ShowsDescription =>
        Command.Trim().Length == 0 || Regex.IsMatch(Command.Trim(), @"^<[^>]+> \(");
};

/// One question of a ask_user prompt: required `question`, optional `choices`,
/// optional `multi_select` (renderers/tools/clarify_tool.py). Open text rides
/// alongside as the implicit free-text option — there is no separate flag.
public sealed record ClarifyQuestion(
    string Qid,
    string Question,
    IReadOnlyList<string> Choices,
    bool MultiSelect);

/// Multi-question clarify presentation: all questions asked in one view, each
/// answered independently. LockedAnswers keeps finished answers while the
/// POST is in flight; an empty map while Sending survives after a definite
/// failure — the screen relabels the retry button "Retry" instead of "Sending…".
public sealed record ClarifyPrompt(
    string Id,
    IReadOnlyList<ClarifyQuestion> Questions,
    IReadOnlyDictionary<string, string> LockedAnswers,
    bool Sending);

/// User work in progress on one question. A Draft maintained by app code
/// reconstructs itself from the renderer's current back stack when popping.
public sealed record ClarifyStage(
    IReadOnlyList<string> Choices,
    string Draft = "",
    bool Other = false)
{
    /// <summary>
    /// One shared instance. Record properties are init-only, so edits go through `with` and never
    /// touch it.
    /// </summary>
    public static readonly ClarifyStage Empty = new(Array.Empty<string>());
}
