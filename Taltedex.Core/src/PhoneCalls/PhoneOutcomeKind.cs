/*
 * Call outcomes; an unset outcome reads as Finished, not Unknown.
 */
namespace Taltedex.Core.PhoneCalls;

public enum PhoneOutcomeKind
{
    Finished,
    Voicemail,
    NoAnswer,
    Busy,
    Declined,
    NoSuchNumber,
    CouldNotConnect,
    Unknown
}
