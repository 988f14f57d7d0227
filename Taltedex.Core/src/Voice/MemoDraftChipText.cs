namespace Taltedex.Core.Voice;

/// <summary>
/// The literal text and identifiers of a draft memo chip.
/// </summary>
public static class MemoDraftChipText
{
    /// <summary>
    /// Each part's id extends Id with a dot and the part's name.
    /// </summary>
    public const string Id = "memo.chip";
    public const string PlayId = "memo.chip.play";
    public const string TitleId = "memo.chip.title";
    public const string RemoveId = "memo.chip.remove";

    public const string RemoveLabel = "Remove voice memo";

    /// <summary>The chip's title with the memo's total length.</summary>
    public static string Title(MemoFile memo) => "Voice Memo " + MemoPolicy.Total(memo.Seconds);

    /// <summary>The player's word while loading, or the one for a file that failed to load.</summary>
    public static string Status(MemoPlayState state, bool failed) => state switch
    {
        MemoPlayState.Loading => "Loading…",
        _ => failed ? "Couldn’t load audio" : "",
    };

    /// <summary>The play button's accessible name for each state.</summary>
    public static string PlayLabel(MemoPlayState state, bool failed) => (state, failed) switch
    {
        (_, true) => "Try voice memo again",
        (MemoPlayState.Playing, _) => "Pause Voice Memo",
        _ => "Play Voice Memo",
    };

    /// <summary>
    /// Both look up by the memo's Path. Status shows Loading… even for a failed file, while
    /// PlayLabel puts failure first.
    /// </summary>
    public static string Status(MemoPlayer player, MemoFile memo) => Status(player.StateOf(memo.Path), player.Failed.Contains(memo.Path));
    public static string PlayLabel(MemoPlayer player, MemoFile memo) => PlayLabel(player.StateOf(memo.Path), player.Failed.Contains(memo.Path));
}
