/*
 * Five gateway connection states; an unset value reads as Ready.
 */
using System.Net.Http;
using System.Net.WebSockets;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Taltedex.Core.Settings;

public enum GatewayConnection { Ready, Connecting, Reconnecting, Offline, SignedOut }
