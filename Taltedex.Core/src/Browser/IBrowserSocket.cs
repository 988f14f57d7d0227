namespace Taltedex.Core.Browser;

/// <summary>One open WebSocket to the browser plugin, carrying JSON text messages.</summary>
public interface IBrowserSocket
{
    /// <summary>The close code the peer sent, or 1006 when the link dropped without one.</summary>
    int CloseCode { get; }

    /// <summary>The next text message, or null once the socket has closed.</summary>
    Task<string?> ReceiveTextAsync(CancellationToken ct = default);

    /// <summary>Sends one text message. A socket that is gone drops it; its receive sees the close.</summary>
    Task SendTextAsync(string text);

    /// <summary>Closes with <paramref name="code"/>; only the first close counts.</summary>
    void Close(int code);

    /// <summary>Sends <paramref name="text"/> as the last message, closes normally, then runs <paramref name="closed"/>.</summary>
    void CloseAfter(string text, Action? closed);
}
