namespace Taltedex.Core.Chat;

// Why this gateway profile is busy right now, told to whoever wants a slot.
public enum OwnerWaitKind { BackgroundTask, MessagingTurn, OtherWindow, RunningReply }

// The value behind that one word: the status the wait card's second line carries, the
// shared log word, and the line the card says for its whole wait.
public sealed record OwnerWait(OwnerWaitKind Kind, string App = null)
{
    /// <summary>
    /// The title and cancel label are the same for every kind. A null App reads "another app" in
    /// user text and "?" in the log.
    /// </summary>
    public const string CardTitle = "Your message is waiting";
    public const string CancelTitle = "Cancel Message";

    // A messaging turn is the one kind that names what answered: the app behind it.
    public static OwnerWait MessagingTurn(string app) => new(OwnerWaitKind.MessagingTurn, app);

    // What the disabled send says in the field and the wait card's second line.
    public string Status => Kind switch
    {
        OwnerWaitKind.BackgroundTask => "Waiting for a background task…",
        OwnerWaitKind.MessagingTurn => "Waiting while Taltedex answers " + (App ?? "another app") + "…",
        OwnerWaitKind.OtherWindow => "Waiting for this chat to free up…",
        _ => "Waiting for the current reply…",
    };

    // What the log line counts the busy as.
    public string LogWord =>
        Kind == OwnerWaitKind.BackgroundTask ? "one-shot run"
        : Kind == OwnerWaitKind.OtherWindow ? "elsewhere"
        : Kind == OwnerWaitKind.RunningReply ? "busy"
        : "messaging turn " + (App ?? "?");

    // The wait card's whole body, about the sender's own message rather than the busy loop.
    public string CardBody => Kind switch
    {
        OwnerWaitKind.BackgroundTask =>
            "Taltedex is running a scheduled job or a message from another bot in this chat. "
            + "Yours sends as soon as it’s done. You can keep typing.",
        OwnerWaitKind.OtherWindow =>
            "Taltedex has this chat open somewhere else, like the Taltedex desktop app or an earlier "
            + "connection. Yours sends if it frees up in the next few seconds.",
        OwnerWaitKind.RunningReply =>
            "Taltedex is still running a reply in this chat. Yours sends as soon as it’s done. "
            + "You can keep typing.",
        // the messaging turn, the only kind that carries an app
        _ => "Taltedex is answering a message from " + (App ?? "another app") + " in this chat. "
            + "Yours sends as soon as it’s done. You can keep typing.",
    };

    /// <summary>
    /// Shared instances for the kinds that carry no app. Records compare by value, so new
    /// OwnerWait(kind) equals these, while messaging turns differ by App.
    /// </summary>
    public static readonly OwnerWait BackgroundTask = new(OwnerWaitKind.BackgroundTask);
    public static readonly OwnerWait OtherWindow = new(OwnerWaitKind.OtherWindow);
    public static readonly OwnerWait RunningReply = new(OwnerWaitKind.RunningReply);
}
