namespace Taltedex.Core.Questions;

/// Renderer-word mapping for the central dot-state enum (§4/005 review):
/// lives beside PromptKind/ApprovalChoice/PromptKinds in Core.Questions —
/// the shared home, so both the TUI and the Telegram renderers phrase
/// "waiting for you" identically instead of drifting apart (Telegram's
/// probe found its local copy never updated). A same-namespace extension
/// can't override QuestionStore.NeedsInput's declared member — C# direct
/// member access outranks extensions — so this names StatusText, the TUI's
/// own word for the phrase (Telegram already used it).
public static class NeedsInputText
{
    /// <summary>
    /// Any other member, including ones added later, falls back to the generic wording instead of
    /// throwing.
    /// </summary>
    public static string StatusText(this NeedsInput n) => n switch
    {
        NeedsInput.Approval => "Waiting for your approval",
        NeedsInput.Reply => "Waiting for your reply",
        _ => "Waiting for you",
    };
}
