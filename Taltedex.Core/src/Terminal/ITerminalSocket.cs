/*
 * Frame-level terminal socket: receiving is awaited and cancellable, while sending and closing are
 * plain void calls.
 */
namespace Taltedex.Core.Terminal;

public interface ITerminalSocket
{
	Task<TerminalFrame> ReceiveAsync(CancellationToken ct);
	void Send(TerminalFrame frame);
	void Close();
	int? CloseCode { get; }
	string CloseReason { get; }
	int? RefusedStatus { get; }
}
