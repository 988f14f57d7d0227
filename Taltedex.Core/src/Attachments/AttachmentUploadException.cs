/*
 * Represents a failed upload, classed by Kinds and carrying a readable message. Static factories
 * fix each message and its kind: Connection and Status are Retryable; NoFolder, TooBig, BadName,
 * NotStored, Stopped and Refused are Final; Ended is SessionEnded; WaitingForConnection is
 * Waiting.
 */
namespace Taltedex.Core.Attachments;

public sealed class AttachmentUploadException : Exception
{
    /// <summary>
    /// Public constants holding the same text the NoFolder and Ended factories use.
    /// </summary>
    public const string NoFolderReason = "Your gateway has no folder for uploads.";
    public const string SessionEndedReason = "Your session ended. Sign in again to send this.";

    public enum Kinds
    {
        Waiting,
        Retryable,
        Final,
        SessionEnded,
    }

    public AttachmentUploadException(Kinds kind, string reason)
        : base(reason)
    {
        Kind = kind;
    }

    public Kinds Kind { get; }
    /// <summary>
    /// Reason is the base Message under another name, so the two never differ.
    /// </summary>
    public string Reason => Message;

    public static AttachmentUploadException Connection(string name) =>
        new(Kinds.Retryable, "Couldn’t upload “" + name + "”. Check your connection and try again.");

    /// <summary>
    /// For example, name "a.png" and status 502 give "Couldn’t upload “a.png” (gateway error 502)."
    /// </summary>
    public static AttachmentUploadException Status(string name, int status) =>
        new(Kinds.Retryable, $"Couldn’t upload “{name}” (gateway error {status}).");

    public static AttachmentUploadException NoFolder() => new(Kinds.Final, NoFolderReason);
    public static AttachmentUploadException TooBig(string name) => new(Kinds.Final, "“" + name + "” is too big for your gateway.");
    public static AttachmentUploadException BadName() => new(Kinds.Final, "This file’s name has characters your gateway can’t take.");
    public static AttachmentUploadException NotStored(string name) => new(Kinds.Final, "Your gateway didn’t store “" + name + "”.");
    public static AttachmentUploadException Stopped() => new(Kinds.Final, "Stopped before sending");
    public static AttachmentUploadException Ended() => new(Kinds.SessionEnded, SessionEndedReason);
    public static AttachmentUploadException WaitingForConnection() => new(Kinds.Waiting, "Waiting for connection");
    /// <summary>
    /// When body is non-null and J.Text returns a string for "detail", that detail is appended
    /// after the name. Otherwise the message falls back to naming HTTP 400.
    /// </summary>
    public static AttachmentUploadException Refused(string name, string? body) =>
        new(Kinds.Final,
            body != null && J.Text(J.Parse(body), "detail") is string detail
                ? "Your gateway refused “" + name + "”: " + detail
                : "Your gateway refused “" + name + "” (HTTP 400).");
}
