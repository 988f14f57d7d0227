/*
 * How a display socket is opened from a path and ticket, the socket's receive, send, ping and
 * close calls, and the error kinds of the RFB protocol parser.
 */
using System;
using System.Collections.Concurrent;
using Taltedex.Core.Offline;

namespace Taltedex.Core.Screen;

public interface IGatewayDisplaySockets
{
    System.Threading.Tasks.Task<IScreenSocket> DisplaySocketAsync(string path, string ticket, System.Threading.CancellationToken ct);
}

public interface IScreenSocket
{
    System.Threading.Tasks.Task<ScreenSocketFrame> ReceiveAsync(System.Threading.CancellationToken ct);
    System.Threading.Tasks.Task SendAsync(byte[] data, System.Threading.CancellationToken ct);
    System.Threading.Tasks.Task<bool> PingAsync(TimeSpan timeout);
    void Close(bool handBack);
    /// <summary>
    /// CloseCode is nullable, so having no code is distinct from any numeric code.
    /// </summary>
    int? CloseCode { get; }
    string CloseReason { get; }
}

// RfbErrorKind stands in ScreenWireData.cs (same members, with notes); the repeat that stood here is left out (ScreenStreaming.2.cs).
