using Taltedex.Core.Composer;

namespace Taltedex.Core.Voice;

/// <summary>
/// What the chat composer does with a recorded memo: sends it, and keeps
/// the composer field from taking focus for a short while after a send
/// made while the keyboard was not up.
/// </summary>
public sealed class ChatMemoSend(
    ChatComposer composer,
    MemoController controller,
    IMemoChatHost host,
    MemoAccountStores stores,
    MemoPlayer? player = null,
    Func<double>? nowSeconds = null)
{
    /// How long, in seconds, a send keeps the field from taking focus.
    public const double FocusHold = 1.5;

    /// <summary>
    /// Stopwatch gives monotonic seconds that are not moved by wall-clock changes. A caller can
    /// pass its own clock instead.
    /// </summary>
    readonly Func<double> _now = nowSeconds
        ?? (() => System.Diagnostics.Stopwatch.GetTimestamp() / (double)System.Diagnostics.Stopwatch.Frequency);

    /// Clock seconds before which nothing may bring the field forward.
    /// Zero means no hold.
    public double FocusSuppressedUntil { get; private set; }

    /// <summary>
    /// With a send at 100.0 and no keyboard, the hold runs to 101.5: false at 101.4, true at 101.5.
    /// </summary>
    public bool MayFocusField => _now() >= FocusSuppressedUntil;

    /// The composer's own scope: the memo scope, else the draft scope.
    public string? Scope => composer.Session.MemoScope ?? composer.Session.DraftScope;

    /// Sends a finished memo; when the keyboard was not up, the field
    /// is kept from taking focus for <see cref="FocusHold"/> seconds.
    public void MemoSend(MemoFile file, bool keyboardWasUp)
    {
        // The hold is set before SendMemo, so it already applies while the send runs.
        if (!keyboardWasUp) FocusSuppressedUntil = _now() + FocusHold;
        composer.SendMemo(file, "");
    }

    /// <summary>
    /// The record field's primary send. While this host's recording is
    /// locked or in review, the controller sends it; otherwise the draft
    /// memo for this scope is taken and sent with the field's text.
    /// </summary>
    public bool PrimarySend(Func<string> field, Action clearField)
    {
        var phase = controller.State.Phase;
        // A locked recording owned by another host is not sent here; it falls through to the draft
        // path.
        if (controller.IsTarget(host) && (phase == MemoPhase.Locked || phase == MemoPhase.Review))
        {
            controller.Input(new MemoInput.Send());
            return true;
        }

        if (stores.Drafts is not { } drafts || drafts.Draft(Scope) is null) return false;
        if (drafts.Take(Scope) is not { } take) return false;
        // The text is read before the field is cleared. Trimming means a whitespace-only field
        // sends an empty caption.
        var writing = field().Trim();
        clearField();
        // A memo that has just been sent must not keep playing.
        if (player?.IsCurrent(take.Path) == true) player.Stop();
        composer.SendMemo(take, writing);
        return true;
    }
}
