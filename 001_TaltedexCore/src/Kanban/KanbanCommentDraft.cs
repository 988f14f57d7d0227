namespace Taltedex.Core.Kanban;

public static class KanbanCommentDraft
{
    public enum ReturnAction
    {
        Post,
        Swallow,
        NewLine
    }

    public static string Normalize(string? fieldText)
    {
        // CRLF and lone CR both become LF, so "a\r\nb" and "a\rb" compare equal.
        return (fieldText ?? "").Replace("\r\n", "\n").Replace('\r', '\n');
    }

    public static bool FieldDiffers(string? fieldText, string draft)
    {
        return Normalize(fieldText) != Normalize(draft);
    }

    public static bool CanSend(string draft, bool sending)
    {
        // A draft of only spaces or line breaks cannot be sent.
        return !sending && Body(draft).Length > 0;
    }

    public static string Body(string draft)
    {
        return Normalize(draft).Trim();
    }

    public static ReturnAction OnReturn(string draft, bool sending, bool shift, bool repeat)
    {
        // Shift always inserts a line, even while sending, and a key repeat never posts, so one
        // press sends at most once.
        if (shift)
        {
            return ReturnAction.NewLine;
        }
        if (repeat)
        {
            return ReturnAction.Swallow;
        }
        return CanSend(draft, sending) ? ReturnAction.Post : ReturnAction.Swallow;
    }
}
