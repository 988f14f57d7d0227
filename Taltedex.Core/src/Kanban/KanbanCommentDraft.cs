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

    /// <summary>
    /// Dictation can start only on a writable gateway with a client, while no comment is being
    /// sent, and while no dictation runs, here or for another field.
    /// </summary>
    public static bool CanDictate(bool readOnly, bool hasClient, bool sending, bool dictatingElsewhere, bool dictatingHere)
    {
        return !readOnly && hasClient && !sending && !dictatingElsewhere && !dictatingHere;
    }

    /// <summary>
    /// Splices dictated text over the selection, padded with a space where it meets a word, and
    /// gives the new draft and the caret after the insert. Whitespace-only text changes nothing.
    /// </summary>
    public static (string Draft, int Caret) InsertDictation(string draft, int selectionStart, int selectionLength, string dictated)
    {
        var text = dictated.Trim();
        var start = Math.Clamp(selectionStart, 0, draft.Length);
        if (text.Length == 0) return (draft, start);
        var length = Math.Clamp(selectionLength, 0, draft.Length - start);
        var before = draft[..start];
        var after = draft[(start + length)..];
        var inserted = (before.Length > 0 && !char.IsWhiteSpace(before[^1]) ? " " : "") + text
            + (after.Length > 0 && !char.IsWhiteSpace(after[0]) ? " " : "");
        return (before + inserted + after, before.Length + inserted.Length);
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
