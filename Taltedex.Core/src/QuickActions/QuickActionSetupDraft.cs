using Taltedex.Core.Bots;

namespace Taltedex.Core.QuickActions;

/// What is being edited. The saved result. HasChanges. CanSave. Close vs
/// prompt to discard. Nothing UI-shaped; the realisation owns the modal.
public sealed class QuickActionSetupDraft
{
    public const string DiscardTitle = "Discard Changes?";
    public const string DiscardConfirm = "Discard Changes";
    public const string DiscardKeep = "Keep Editing";

    public QuickActionSetupDraft(QuickTile shown, bool isNew)
    {
        Original = shown;
        Tile = shown;
        IsNew = isNew;
    }

    public QuickTile Original { get; }
    public QuickTile Tile { get; set; }
    public bool IsNew { get; }

    public bool Saved { get; private set; }

    /// Null when the text is empty.
    public static string? Words(string text)
        => text.Length != 0 ? text : null;

    /// A slash command as it is stored: trimmed, with its leading slash. Null when nothing but
    /// slashes and spaces is left.
    public static string? NormalizeCommand(string? text)
    {
        var command = (text ?? "").Trim().TrimStart('/').Trim();
        return command.Length == 0 ? null : "/" + command;
    }

    /// The tile at a picked size; a size spanning more than one column also marks it wide, so the
    /// layouts that read only the flag agree.
    public static QuickTile ApplySize(QuickTile tile, QuickTileSize size)
        => tile with { Size = size, Wide = size.IsWideSpan() };

    /// You changed it. Not just that a draft exists — a NEW tile is a draft
    /// from the moment it opens. Dismissing the thing you opened on purpose
    /// is not something you took back.
    public bool Changed => Tile != Original;
    /// <summary>
    /// A new tile counts as changed once edited, so closing it asks before discarding.
    /// </summary>
    public bool HasChanges => Changed;

    public bool CanSave => !Saved && QuickTileDraft.CanSave(Tile);

    /// One question, answered in one place, and asked before anything is
    /// thrown away.
    public CloseDecision Close() => Saved || !HasChanges ? CloseDecision.Close : CloseDecision.AskToDiscard;

    /// An entry you filled in and walked away from is a discard.
    public static bool Leaves(bool discardChosen) => discardChosen;

    public QuickTile? Result { get; private set; }

    public QuickTile? Save()
    {
        if (!CanSave)
            return null;

        // From here CanSave is false, so a repeated Save returns null.
        Saved = true;
        return Result = QuickTileDraft.Finished(Tile);
    }

    public async Task<QuickTile?> RunAsync(Func<Task<bool>> show, Func<Task<bool>> askToDiscard)
    {
        while (true)
        {
            bool shown = await show();

            // Checked before the shown flag, so a save made while the editor was open returns its
            // result however the editor was closed.
            if (Saved)
                return Result;

            if (!shown)
                return null;

            // Declining the discard shows the editor again with the same draft. Accepting, or
            // having nothing to lose, ends with null.
            if (Close() == CloseDecision.AskToDiscard && !Leaves(await askToDiscard()))
                continue;

            return null;
        }
    }

    public enum CloseDecision
    {
        Close,
        AskToDiscard
    }
}
