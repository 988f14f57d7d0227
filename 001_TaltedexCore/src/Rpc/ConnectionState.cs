/*
 * Connection states; an unset state reads as Connecting.
 */
using System.Collections.Concurrent;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Taltedex.Core.Rpc;

public enum ConnectionState
{
    Connecting, Open, Offline, SignedOut,
    // The app's words for the same four states.
    Reconnecting = Connecting,
    Connected = Open, Ready = Open,
    Down = Offline, Disconnected = Offline, Closed = Offline, Failed = Offline,
    Stopped = SignedOut, Ending = SignedOut, Inactive = SignedOut,
}
