namespace Taltedex.Core.Sessions;

/// <summary>The unsent text to put back in the composer for this session: a lost send wins over a saved half-written draft.</summary>
public sealed record SessionPending(bool Failed, string Text) {
    /// Why this text is in the composer: a failed send or a saved draft.
    public const string NotDeliveredPrefix = "Not Delivered:";
    public const string DraftPrefix = "Draft:";

    public static SessionPending? Pending(string? lost, string? draft) {
        // A non-null lost send always wins, even if it trims to empty; a draft only counts when it
        // has text left after trimming.
        if (lost != null) return new(true, lost.Trim());
        var text = (draft ?? "").Trim();
        return text.Length > 0 ? new(false, text) : null;
    }

    /// The composer's editable label for the restored text.
    public string Prefix => Failed ? NotDeliveredPrefix : DraftPrefix;
}
