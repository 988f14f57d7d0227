/*
 * Who speaks in a call transcript, and the voicemail choice, with HangUp as default.
 */
using System.Collections.Concurrent;
using Taltedex.Core.Offline;
using Taltedex.Core.Rpc;

namespace Taltedex.Core.PhoneCalls;

public enum PhoneSpeaker
{
    Assistant,
    Them,
    You,
    System
}

public enum PhoneVoicemailChoice
{
    HangUp,
    LeaveMessage
}
