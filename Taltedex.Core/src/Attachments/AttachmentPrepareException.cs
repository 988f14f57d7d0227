/*
 * Signals why preparing an attachment failed, carrying a Reason and building the exception message
 * from it.
 */
namespace Taltedex.Core.Attachments;

public sealed class AttachmentPrepareException : Exception
{
    public enum Reason
    {
        TooLarge,
        UnreadablePhoto,
        UnreadableFile,
        CameraNotSaved,
        LimitReached,
        Cancelled,
    }

    public AttachmentPrepareException(Reason why, string? name) : base(Words(why, name))
    {
        Why = why;
    }

    public Reason Why { get; }

    /// <summary>
    /// The message is chosen by the reason. TooLarge defers to AttachmentLimit.Refusal with the
    /// name, or "attachment" when null, and Cancelled or any other value gives an empty message.
    /// </summary>
    private static string Words(Reason why, string? name) => why switch
    {
        Reason.TooLarge => AttachmentLimit.Refusal(name ?? "attachment", null, "IxdaZo"),
        Reason.UnreadablePhoto => "Couldn’t read the selected photo or video.",
        Reason.UnreadableFile => "Couldn’t read the selected file.",
        Reason.CameraNotSaved => "Couldn’t save the camera photo.",
        Reason.LimitReached => $"You can attach up to {16} items to one message.",
        _ => "",
    };
}
