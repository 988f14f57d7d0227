namespace Taltedex.Core.PhoneCalls;

/// <summary>The values of a call request that identify the same call attempt.</summary>
/// <param name="To">The phone number the call dials.</param>
/// <param name="Goal">The task for the call.</param>
/// <param name="TargetName">The name of the person being called, if known.</param>
/// <param name="Voicemail">What to do with a voicemail.</param>
/// <param name="ChatProfile">The chat profile a call continues under.</param>
/// <param name="ChatSessionId">The chat session a call continues.</param>
public sealed record PhoneStartIntent(
    string To,
    string Goal,
    string? TargetName = null,
    PhoneVoicemailChoice Voicemail = PhoneVoicemailChoice.HangUp,
    string? ChatProfile = null,
    string? ChatSessionId = null);

/// <summary>An idempotency key that moves with the call request it names: while the intent is unchanged, a retry reuses the same
/// key. Keys live only in this instance.</summary>
public sealed class PhoneStartRetry
{
    private string? _signature;
    private string? _key;

    /// <summary>The key for a call request, which changes only when the request changes.</summary>
    /// <param name="intent">The start request.</param>
    public string KeyFor(PhoneStartIntent intent)
    {
        // Only the trimmed number and goal plus the voicemail choice form the signature. Changing
        // the target name, chat profile or chat session keeps the same key, and so does
        // surrounding whitespace.
        var signature = $"{intent.To.Trim()}|{intent.Goal.Trim()}|{intent.Voicemail}";
        // _key is null on first use and after Reset. That forces a fresh key even when the
        // signature is unchanged.
        if (_signature != signature || _key is null)
        {
            _signature = signature;
            // The "N" format writes the GUID as 32 hex digits without hyphens.
            _key = "taltedex-call-" + Guid.NewGuid().ToString("N");
        }
        return _key;
    }

    /// <summary>Starts a new key on the next request, after the previous call has ended.</summary>
    public void Reset()
    {
        _signature = null;
        _key = null;
    }
}
