/*
 * Connection states; an unset state reads as Connecting.
 */
using System.Collections.Concurrent;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Taltedex.Core.Rpc;

public enum ConnectionState { Connecting, Open, Offline, SignedOut }
