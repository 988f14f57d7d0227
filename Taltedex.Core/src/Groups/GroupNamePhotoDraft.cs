namespace Taltedex.Core.Groups;

// The edit and creation pages share a draft: a picked photo waits here until Save commits
// it, and leaving discards it.
public sealed class GroupNamePhotoDraft
{
    /// <summary>
    /// Both editable values start at the originals, so a fresh draft reports no changes.
    /// </summary>
    public GroupNamePhotoDraft(string originalName, string originalImage)
    {
        OriginalName = originalName;
        OriginalImage = originalImage;
        Name = originalName;
        Image = originalImage;
    }

    // What the page commits against (rename, remove photo).
    public string OriginalName { get; }

    public string OriginalImage { get; }

    public string? Name { get; set; }

    public string? Image { get; set; }

    // True while the page commits the draft.
    public bool Saving { get; set; }

    // Why the page refuses to leave the draft on screen, if it does.
    public string? Problem { get; set; }

    // The trimmed name: what button states read.
    public string CleanName => GroupKeys.CleanName(Name);

    // A non-empty trimmed name other than the committed one.
    public bool NameChanged => CleanName.Length > 0 && CleanName != OriginalName;

    /// <summary>
    /// Setting Image to null differs from a non-null original, so removing the photo counts as a
    /// change.
    /// </summary>
    public bool ImageChanged => Image != OriginalImage;

    // What Save commits when it is on.
    public bool HasChanges => NameChanged || ImageChanged;

    /// <summary>
    /// Off while a commit runs, so Save cannot start a second one.
    /// </summary>
    public bool CanSave => HasChanges && !Saving;

    // Removing only exists when there is a photo.
    public bool ShowsRemove => Image != null;

    // The navigation bar's Save wears the busy title while the page commits.
    public string SaveTitle => GroupInfoWords.SaveTitle(Saving);
}
