/*
 * String markers for phone-call proposal links and result messages, plus a four-state delivery
 * enum that defaults to None.
 */
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Taltedex.Core.PhoneCalls;

public static class PhoneMark
{
    public const string ProposalScheme = "taltedex";
    public const string ProposalHost = "phone-call";
    public const string ResultPrefix = "[Phone Call Result]";
    public const string CapabilityNoteMarker = "[Taltedex Phone Calling Note]";
}

public enum PhoneResultDeliveryState
{
    None,
    Pending,
    Delivered,
    Skipped
}
