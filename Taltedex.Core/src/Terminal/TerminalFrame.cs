namespace Taltedex.Core.Terminal;

/// <summary>One terminal websocket message: raw bytes or text.</summary>
public abstract record TerminalFrame
{
    /// <summary>
    /// Binary carries bytes as received. Text is already UTF-8 decoded.
    /// </summary>
    public sealed record Binary(byte[] Data) : TerminalFrame;
    public sealed record Text(string Value) : TerminalFrame;
}
