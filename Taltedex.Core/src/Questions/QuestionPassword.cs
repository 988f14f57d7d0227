/*
 * Prompt kinds and field kinds; unset values read as Approval and Secure.
 */
using System.Text.Json.Nodes;

namespace Taltedex.Core.Questions;

public enum PromptKind
{
    Approval,
    Clarify,
    Sudo,
    Secret,
    VaultUnlock,
    VaultSaveLogin,
    VaultCode
}

public enum PromptFieldKind
{
    Secure,
    Username,
    Password,
    Code
}
