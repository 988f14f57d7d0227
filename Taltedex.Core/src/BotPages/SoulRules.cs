namespace Taltedex.Core.BotPages;

/// <summary>Saving Instructions: the draft offer, the conflict check against the fetch's hash, and the toolbar's states.</summary>
public static class SoulRules
{
    public const string Title = "Instructions";

    public const string DiscardTitle = "Discard Changes?";
    public const string DiscardMessage = "Your Instructions edits have not been saved.";
    public const string DiscardConfirm = "Discard Changes";
    public const string DiscardCancel = "Keep Editing";

    public const string Placeholder = "This bot has no instructions yet. What you write here tells the bot who it is.";
    public const string Loading = "Loading Instructions…";
    public const string LoadFailTitle = "Couldn’t Load Instructions";

    public const string Gone = "This bot isn’t on your gateway any more.";

    public const string SaveFailTitle = "Couldn’t Save Instructions";
    public const string Saved = "Instructions Saved";
    public const string RestoreTitle = "Restore Unsaved Changes?";
    public const string ChangedTitle = "Instructions Changed on Your Gateway";
    public const string ChangedMessage = "Someone else changed this file since you opened it.";
    public const string ReplaceIt = "Replace It";
    public const string UseTheirs = "Use Their Version";

    /// Whether a kept draft is offered for restoring.
    public enum DraftOffer { None, Offer }

    /// A draft is offered when there is one and its text differs from the server's.
    public static DraftOffer OfferFor(SoulDraft? draft, string server)
        => draft is not null && draft.Text != server ? DraftOffer.Offer : DraftOffer.None;

    /// The conflict check - changed iff the file's existence differs from the fetch's, or it exists with a different hash (absent then and now is no conflict).
    public static bool ChangedOnGateway(string baseHash, bool baseExists, SoulDocument now)
    {
        // A file missing at the fetch and still missing is no conflict, whatever its content reads
        // as.
        if (!baseExists && !now.Exists) return false;
        // Existence changing either way counts as a conflict; otherwise the current content's hash
        // is compared with the one the edit started from.
        return baseExists != now.Exists || SoulDraft.Hash(now.Content) != baseHash;
    }

    /// The bar's states - Cancel enabled unless saving, Save enabled when dirty and not saving, titled "Saving…" while saving.
    public static Bar BarFor(bool dirty, bool saving)
        => new(CancelEnabled: !saving, SaveEnabled: dirty && !saving, SaveTitle: saving ? "Saving…" : "Save");

    /// The restore prompt's message.
    public static string RestoreMessage(string botName)
        => "You were editing " + botName + "’s Instructions and your changes were not saved.";

    /// What the toolbar's two buttons do. A value, not a view, so the states
    /// are assertable.
    public sealed record Bar(bool CancelEnabled, bool SaveEnabled, string SaveTitle);
}
