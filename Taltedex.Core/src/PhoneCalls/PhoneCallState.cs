/*
 * Six call states in order, with Dialing as the zero default.
 */
using System.Text.Json.Nodes;
using Taltedex.Core.Rpc;

namespace Taltedex.Core.PhoneCalls;

public enum PhoneCallState
{
    Dialing,
    Ringing,
    Connected,
    OnHold,
    Ending,
    Ended
}
