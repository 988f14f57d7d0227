using Taltedex.Core.Model;

namespace Taltedex.Core.Transcripts;

/// The chat's waiting indicator narrates what the turn is doing right now. It names
/// only a tool that RunSummary does not treat as silent, and yields to the assistant's
/// own words once non-blank text has begun to stream.
public static class ToolNowRows
{
    /// Whether an assistant message's latest content is still work rather than prose:
    /// scanning back from the end, non-blank text ends it, while non-blank reasoning or
    /// a tool that is not silent, or that failed, shows work. Blank parts are skipped.
    public static bool Working(ChatMessage m)
    {
        if (m.Role != Role.Assistant) return false;
        for (var i = m.Parts.Count - 1; i >= 0; i--)
        {
            switch (m.Parts[i])
            {
                case TextPart p:
                    // Blank text is passed over, so streamed whitespace does not end the working
                    // state.
                    if (p.Text.Trim().Length > 0) return false;
                    continue;
                case ReasoningPart p:
                    if (p.Text.Trim().Length > 0) return true;
                    continue;
                case ToolPart p:
                    // A failed silent tool still counts as work. Part types other than these three
                    // are skipped.
                    if (!RunSummary.IsSilent(p.Call.Name) || p.Call.State == ToolState.Failed) return true;
                    continue;
            }
        }
        return false;
    }

    /// The latest tool call that is not silent, or null when the message is not
    /// working or non-blank text follows it. Blank text is skipped.
    public static ToolCall? Latest(ChatMessage? m)
    {
        // Working can be true because of a failed silent tool. That tool is still skipped below,
        // so the result may be an earlier call or null.
        if (m == null || m.Role != Role.Assistant || !Working(m)) return null;
        for (var i = m.Parts.Count - 1; i >= 0; i--)
        {
            switch (m.Parts[i])
            {
                case ToolPart p:
                    if (RunSummary.IsSilent(p.Call.Name)) continue;
                    return p.Call;
                // Reasoning parts are passed over here. Only non-blank text ends the search.
                case TextPart p:
                    if (p.Text.Trim().Length > 0) return null;
                    continue;
            }
        }
        return null;
    }
}

public sealed record WaitingRow(string Label, string LongLabel, bool Doing,
    bool OpensSteps, string Turn);
