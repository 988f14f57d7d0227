/*
 * Reports a failed UI preferences channel read or patch. When no message is given, the text is
 * picked by the failure kind, with a general wording for any other kind.
 */
namespace Taltedex.Core.Settings;

/// <summary>A preferences channel's read or patch that failed, with how (<see cref="Kind"/>).</summary>
public sealed class UiPreferencesChannelException(UiPreferencesChannelFailure kind, string? message = null)
    : Exception(message ?? kind switch
    {
        UiPreferencesChannelFailure.Unsupported => "This gateway doesn’t keep UI preferences.",
        UiPreferencesChannelFailure.Unauthorized => "This gateway didn’t accept the sign-in for UI preferences.",
        UiPreferencesChannelFailure.Busy => "The UI preferences are busy. Try again.",
        _ => "The UI preferences couldn’t be read or saved.",
    })
{
    // Kept even when a given message replaces the default wording.
    public UiPreferencesChannelFailure Kind { get; } = kind;
}
