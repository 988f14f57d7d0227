namespace Taltedex.Core.Kanban;

/// <summary>What the attachment flow needs to know about the open task: its id, its
/// board, the board's fetch epoch, and whether the board is read-only, the client is
/// online and an upload is already running.</summary>
public sealed record KanbanAttachmentState(
    string TaskId, string Board, int Epoch, bool ReadOnly, bool Online, bool Uploading);

/// <summary>The task an upload was started for, captured before the picker opens. It lives
/// across the native picker, so it is rechecked on arrival: the board may have been
/// refetched while the picker was up, or the user may have left entirely.</summary>
public sealed record KanbanAttachmentTarget(string TaskId, string Board, int Epoch);

/// <summary>A picked file: where it is on disk and the name it is uploaded under. The name
/// is the picker's local one and is never shown, logged, or put on an error.</summary>
public sealed record KanbanAttachmentPick(string Path, string Name);

/// <summary>
/// The user-facing flow of a task attachment, with no native pickers and no network:
/// availability, the menu, the picker each source opens, the gates, the picker lock, the
/// progress line, the failure reason and the order of it all as one method. The platform
/// clients keep only the dialogs and the request.
/// </summary>
public sealed class KanbanAttachmentFlow
{
    /// <summary>
    /// The delegate is called anew at each read, so the state seen before the picker and the state
    /// seen after it can differ.
    /// </summary>
    public KanbanAttachmentFlow(Func<KanbanAttachmentState> state) => current = state;

    // --- The picker rule ---

    // Which picker a source opens: the Photo Library for pictures and videos, Choose File
    // for everything else.
    public static KanbanAttachmentChoice For(KanbanAttachmentSource source)
        => source == KanbanAttachmentSource.PhotoLibrary ? PhotoLibrary : ChooseFile;

    // --- The gates ---

    // Whether an attachment can be offered at all: a board that is not read-only, while
    // online.
    public static bool CanOffer(KanbanAttachmentState s) => !s.ReadOnly && s.Online;

    // Only a large file earns bytes on the progress line: a small one flickers past before
    // it could say anything worth reading.
    public static double? StartProgress(long size)
        => size > KanbanAttachmentUpload.ProgressFloor ? 0.0 : null;

    // The fraction shown, or null when the size is not known: bytes over length, clamped
    // to one.
    public static double? Fraction(long sent, long total)
        => total <= 0 ? null : Math.Min(1.0, (double)sent / total);

    // --- The outcome ---

    // The reason a failed attempt gives, and whether the task is gone. A file that could
    // not be opened or read gives the unreadable reason; anything else is passed on.
    public static (string Reason, bool Deleted) Reason(Exception error)
    {
        // These file-level errors, such as one thrown while opening a picked path, all get the
        // unreadable reason. A BuildException is none of them, so it keeps its own failure.
        var file = error is ArgumentException or IOException or UnauthorizedAccessException;
        // Everything that is not file-level is handed on unchanged, including a gateway error,
        // which can still mark the task deleted.
        return KanbanAttachmentUpload.Reason(file
            ? new Attachments.MultipartBody.BuildException(Attachments.MultipartBody.Failure.Unreadable)
            : error);
    }

    // --- The lock ---

    // True while <see cref="RunAsync"/> waits for the picker to come back. A second attempt
    // in that time is refused as busy.
    public bool Picking { get; private set; }

    // The reason an attempt is refused: an upload already running, no task, a read-only
    // board, or no connection.
    static KanbanAttachmentOutcome? Refusal(KanbanAttachmentState s)
    {
        // The order sets which reason is shown. A running upload reports Busy even on a read-only
        // board or while offline.
        if (s.Uploading) return KanbanAttachmentOutcome.Busy;
        // A null or empty id both count as no task.
        if (s.TaskId is not { Length: > 0 }) return KanbanAttachmentOutcome.NoTask;
        if (s.ReadOnly) return KanbanAttachmentOutcome.ReadOnly;
        return s.Online ? null : KanbanAttachmentOutcome.Offline;
    }

    // The flow's state is read through a delegate, so it is current each time it is asked.
    readonly Func<KanbanAttachmentState> current;

    // One attempt, in order, with the service's pieces swapped in: which picker to open,
    // and how the byte upload is carried. The state is read once before the picker and
    // once after; if the task, board or epoch has changed in between, nothing is sent.
    public async Task<KanbanAttachmentOutcome> RunAsync(
        KanbanAttachmentSource source,
        Func<KanbanAttachmentChoice, Task<KanbanAttachmentPick?>> pick,
        Func<KanbanAttachmentTarget, KanbanAttachmentPick, Task<bool>> upload)
    {
        // Checked before the state is read, so an attempt made while the picker is up is always
        // Busy, whatever the board now says.
        if (Picking) return KanbanAttachmentOutcome.Busy;
        var before = current();
        if (Refusal(before) is { } early) return early;
        // Captured before the await. This is what the upload is sent against, and what the later
        // state must still match.
        var target = new KanbanAttachmentTarget(before.TaskId, before.Board, before.Epoch);
        // The lock covers only the picker. The upload itself is gated by the state's Uploading
        // flag.
        Picking = true;
        KanbanAttachmentPick? chosen;
        // The finally clears the lock even when the picker throws, so a failed picker cannot leave
        // every later attempt stuck at Busy.
        try { chosen = await pick(For(source)); }
        finally { Picking = false; }
        // A null pick means the user dismissed the picker, and the state is not read again.
        if (chosen is null) return KanbanAttachmentOutcome.Cancelled;
        var after = current();
        // An equal task id is not enough. A changed epoch means the board was refetched while the
        // picker was open.
        if (after.TaskId != target.TaskId || after.Board != target.Board || after.Epoch != target.Epoch)
            return KanbanAttachmentOutcome.ContextChanged;
        // The gates run again because the client may have gone offline, or an upload may have
        // started, while the picker was open.
        if (Refusal(after) is { } late) return late;
        // A false result from the upload gives Failed. The reason for the failure is not produced
        // here.
        return await upload(target, chosen) ? KanbanAttachmentOutcome.Uploaded : KanbanAttachmentOutcome.Failed;
    }

    // --- Inputs ---

    /// <summary>The file types the Photo Library offers: still and moving pictures.</summary>
    public static readonly System.Collections.Generic.IReadOnlyList<string> MediaTypes =
        [".jpg", ".jpeg", ".png", ".gif", ".heic", ".heif", ".webp", ".bmp", ".tif", ".tiff",
            ".mov", ".mp4", ".m4v", ".avi", ".wmv", ".3gp", ".mkv", ".webm"];

    /// <summary>The Photo Library entry, starting in the Pictures library.</summary>
    public static readonly KanbanAttachmentChoice PhotoLibrary = new(
        KanbanAttachmentSource.PhotoLibrary, "Photo Library",
        "kanban.task.add-attachment.photo", "\uE91B", KanbanPickerStart.PicturesLibrary, MediaTypes, true);

    /// <summary>The document entry: a wildcard, since the server is the one that decides a
    /// file's type.</summary>
    public static readonly KanbanAttachmentChoice ChooseFile = new(
        KanbanAttachmentSource.File, "Choose File",
        "kanban.task.add-attachment.file", "\uE8B7", KanbanPickerStart.DocumentsLibrary, ["*"], false);

    /// <summary>The menu's entries, in order.</summary>
    public static readonly System.Collections.Generic.IReadOnlyList<KanbanAttachmentChoice> Choices = [PhotoLibrary, ChooseFile];
}
