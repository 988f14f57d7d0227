using System.Text.RegularExpressions;

namespace Taltedex.Core.Composer;
/// <summary>The panel's words, pure so a test checks the wording without building a window.</summary>
public static class QueueWords
{
    public const string CannotSteer = "This can’t be added to the current reply";
    public const string SendNowSubtitle = "Adds it to the current reply";
    public const string StopAndSendSubtitle = "Stops the reply, then sends this";
    /// <summary>The panel title, which says whether the lane is paused and whether the head waits for the
    /// running reply.</summary>
    public static string Header(int count, bool paused, bool running)
    {
        // A count of zero reads as singular: Header(0, false, false) gives "Queued".
        var one = count <= 1;
        if (paused) return one ? "Queue Paused" : $"Queue Paused · {count} Messages";
        // Paused outranks running. Header(3, false, true) gives "3 Queued · Send After This
        // Reply".
        if (running) return one ? "Queued · Sends After This Reply" : $"{count} Queued · Send After This Reply";
        return one ? "Queued" : $"{count} Queued";
    }

    /// <summary>The same facts, spoken, so a user who cannot see the "·" layout gets a sentence instead.</summary>
    public static string SpokenHeader(int count, bool paused, bool running)
    {
        // Unlike Header, zero reads as plural: "0 messages queued".
        var one = count == 1 ? "1 message" : $"{count} messages";
        if (paused) return "Queue paused, " + one;
        if (running) return one + " queued, " + (count == 1 ? "sends" : "send") + " after this reply";
        return one + " queued";
    }

    /// <summary>The panel holds the resume control only while it is paused WITH messages in the lane: a
    /// paused empty lane has nothing to resume, and the title already says "Queue Paused" on its own.</summary>
    public static bool ShowsResume(int count, bool paused) => paused && count > 0;

    /// <summary>What the composer says where the attached-file chip used to sit, while the queue owns it.</summary>
    public static string Caption(bool sending, bool editing, string attached)
        => sending ? "Sending…"
         : editing ? attached is { } files ? "Editing · " + files : "Editing"
         : attached;

    /// <summary>The collapsed row's label: the text on one line, truncated to 40 characters with an ellipsis,
    /// prefixed with "More".</summary>
    public static string MoreLabel(string words)
    {
        // Blank lines are dropped and the rest joined with single spaces: "a\r\n\r\nb" becomes "a
        // b".
        var flat = string.Join(" ", words.Split('\n', '\r').Where(l => l.Length > 0)).Trim();
        if (flat.Length == 0) return "More";
        // The text is cut to 40 characters and then trimmed, so a space at the cut does not sit
        // before the ellipsis. A 50-character line shows its first 40 plus "…".
        var short0 = flat.Length > 40 ? flat[..40].Trim() + "…" : flat;
        return "More, " + short0;
    }

    /// <summary>The edit field after a hold and a new send: the held text first, then the new send on the
    /// next line.</summary>
    public static string EditedField(string current, string queued)
        => current.Trim().Length == 0 ? queued
         : queued.Trim().Length == 0 ? current
         : current.TrimEnd() + "\n" + queued;

    /// <summary>What a queue row shows, never raw carrier text. A hidden carrier is the goal
    /// continuation, so say what it is; a tagged send shows its typed text (<paramref name="item"/>.Display),
    /// never the body it expands to; a row that trims to nothing is always "Empty Message", whatever it
    /// really holds. Pure, so the shape is never read off live UI.</summary>
    public static (string Text, bool Placeholder) RowWords(QueuedMessage item)
    {
        if (item.Hidden)
            return (string.IsNullOrEmpty(item.Display) ? "Continue toward goal" : item.Display.Replace("\n", " "), true);
        var text = (item.Display ?? item.Text).Trim();
        // Only "\n" becomes a space, while "\r" is left as it is.
        return text.Length == 0 ? ("Empty Message", true) : (text.Replace("\n", " "), false);
    }
}

/// <summary>
/// THE rule for steering a running turn with a queued message. The panel's Send-now button and the composer's
/// empty-Enter path both ask this one.
/// </summary>
public static class SteerRule
{
    /// <summary>The exact failure copy: a failed steer always says the message will send after the reply.</summary>
    public const string FailedNotice = "Couldn’t add this to the running reply. It’ll send after this reply.";

    /// <summary>A slash command, which is never handed to the running reply as a steer.</summary>
    public static bool IsSlashCommand(string text) => Slash.IsMatch(text);

    /// <summary>The message-shape half of the steering condition: a real user message (never an automatic
    /// continuation, which is hidden), real text, no attachment, and not a command.</summary>
    public static bool Steerable(QueuedMessage m)
    {
        var text = m.Text.Trim();
        // The text is trimmed first, so " /help" counts as a command.
        return !m.Hidden && text.Length > 0 && m.AttachmentCount == 0 && !IsSlashCommand(text);
    }

    /// <summary>
    /// A slash, a name with no whitespace or further slash, then whitespace or the end. "/help" and
    /// "/model x" match, while "/usr/bin" and "//x" do not.
    /// </summary>
    private static readonly Regex Slash = new(@"^\/[^\s/]*(?:\s|$)", RegexOptions.Compiled);
}
