/*
 * Maps a call record and the current time to the chip's view-model. Checks run in priority order
 * and the first match returns: inactive, pending question, ending, dialing or ringing, on hold,
 * voicemail, connected. Only the pending-question case sets NeedsAttention.
 */
namespace Taltedex.Core.PhoneCalls;

/// <summary>
/// The call chip's view-model; the native layer renders this.
/// </summary>
public sealed record PhoneChipState(
    bool Visible,
    string Text,
    bool NeedsAttention,
    bool IsLive,
    string? CallId);

/// <summary>
/// Friendly state words for the collapsed call chip.
/// </summary>
public static class PhoneChipWords
{
    public static PhoneChipState From(PhoneCallRecord? call, DateTimeOffset now)
    {
        // A null or inactive call yields a hidden chip with empty text and no id.
        if (call is null || !call.IsActive)
        {
            return new PhoneChipState(false, "", false, false, null);
        }

        var name = call.DisplayTarget;

        // Pending question overrides every stage.
        if (call.PendingQuestion is not null)
        {
            return new PhoneChipState(true, "Call needs you", true, true, call.Id);
        }

        if (call.State == PhoneCallState.Ending)
        {
            return new PhoneChipState(true, "Ending the call", false, false, call.Id);
        }

        if (call.State is PhoneCallState.Dialing or PhoneCallState.Ringing)
        {
            return new PhoneChipState(true, $"Calling {name}…", false, false, call.Id);
        }

        // The timer is computed only after the dialing, ringing and ending cases have returned, so
        // those states never show elapsed time.
        var timer = PhoneFormatting.FormatTimer(call.Elapsed(now));
        if (call.State == PhoneCallState.OnHold)
        {
            return new PhoneChipState(true, $"On hold · {timer}", false, true, call.Id);
        }
        if (call.VoicemailDetected)
        {
            return new PhoneChipState(true, $"Voicemail answered · {timer}", false, true, call.Id);
        }
        return new PhoneChipState(true, $"On a call · {timer}", false, true, call.Id);
    }
}
