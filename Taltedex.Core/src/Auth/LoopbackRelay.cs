using System.Net;
using System.Net.Sockets;

namespace Taltedex.Core.Auth;

/// <summary>
/// Receives the browser callback: a loopback listener on 127.0.0.1 that accepts
/// /callback?code=&amp;state= (or ?error=).
/// </summary>
public sealed class LoopbackRelay : IDisposable
{
    public Uri RedirectUri { get; }

    private readonly TcpListener _listener = new(IPAddress.Loopback, 0);
    /// <summary>
    /// RunContinuationsAsynchronously keeps the WaitAsync caller's continuation from running inline
    /// on the Serve task that calls TrySetResult.
    /// </summary>
    private readonly TaskCompletionSource<Callback> _done = new(TaskCreationOptions.RunContinuationsAsynchronously);
    private readonly CancellationTokenSource _life = new(TimeSpan.FromMinutes(15)); // hard 15-minute cap
    /// <summary>
    /// Only the accept loop touches this count. After four connections the loop stops accepting,
    /// even if no callback has arrived.
    /// </summary>
    private int _connections;

    public LoopbackRelay()
    {
        _listener.Start();
        RedirectUri = new Uri($"http://127.0.0.1:{((IPEndPoint)_listener.LocalEndpoint).Port}/callback");
        AcceptLoop();
    }

    /// <summary>First callback back, or OperationCanceledException on cancel, timeout or dispose.</summary>
    public async Task<Callback> WaitAsync(CancellationToken ct)
    {
        using var t = CancellationTokenSource.CreateLinkedTokenSource(ct);
        // Each wait is capped at ten minutes on top of the caller's token, which is separate from
        // the relay's own fifteen-minute life.
        t.CancelAfter(TimeSpan.FromMinutes(10));
        return await _done.Task.WaitAsync(t.Token);
    }

    private async Task AcceptLoop()
    {
        try
        {
            while (!_life.IsCancellationRequested && _connections < 4 && !_done.Task.IsCompleted)
            {
                var client = await _listener.AcceptTcpClientAsync(_life.Token);
                _connections++;
                _ = Serve(client); // fire-and-forget per-connection
            }
        }
        catch (Exception) when (_life.IsCancellationRequested || _done.Task.IsCompleted) { /* expected */ }
        catch (ObjectDisposedException) { }
    }

    private async Task Serve(TcpClient client)
    {
        using (client)
        {
            try
            {
                using var t = CancellationTokenSource.CreateLinkedTokenSource(_life.Token);
                t.CancelAfter(TimeSpan.FromSeconds(10));
                var stream = client.GetStream();
                var buf = new byte[8192];
                var n = 0;
                // Reads until the blank line that ends the request head, until the peer closes, or
                // until 8192 bytes have arrived. A longer head is cut at that size and parsed as
                // it is.
                while (n < buf.Length)
                {
                    var r = await stream.ReadAsync(buf.AsMemory(n), t.Token);
                    if (r == 0) break;
                    n += r;
                    // request head complete when we see CRLFCRLF
                    if (System.Text.Encoding.ASCII.GetString(buf, 0, n).Contains("\r\n\r\n")) break;
                }
                var head = System.Text.Encoding.ASCII.GetString(buf, 0, n);
                var requestLine = head.Split("\r\n")[0];
                var parts = requestLine.Split(' ');
                if (parts.Length >= 2 && parts[0] == "GET")
                {
                    // Only the /callback path with a query counts. For example, "GET
                    // /callback?code=abc&state=xyz HTTP/1.1" yields code "abc" and state "xyz",
                    // while "/favicon.ico" just gets the page.
                    if (parts[1].StartsWith("/callback?"))
                    {
                        var q = ParseQuery(parts[1][(parts[1].IndexOf('?') + 1)..]);
                        q.TryGetValue("code", out var code);
                        q.TryGetValue("error", out var error);
                        // A callback with neither code nor error, such as "/callback?state=x",
                        // does not end the wait. The first one that passes wins, and later
                        // TrySetResult calls do nothing.
                        if (code is not null || error is not null)
                        {
                            q.TryGetValue("state", out var state);
                            q.TryGetValue("iss", out var iss);
                            _done.TrySetResult(new Callback(code, error, state, iss));
                        }
                    }
                }
                // every request gets the same "done" page
                var page = System.Text.Encoding.UTF8.GetBytes(Page);
                var resp = System.Text.Encoding.ASCII.GetBytes(
                    $"HTTP/1.1 200 OK\r\nContent-Type: text/html; charset=utf-8\r\nCache-Control: no-store\r\n" +
                    $"Connection: close\r\nContent-Length: {page.Length}\r\n\r\n");
                await stream.WriteAsync(resp, t.Token);
                await stream.WriteAsync(page, t.Token);
            }
            catch (Exception) { /* per-connection failures never crash the relay */ }
        }
    }

    /// <summary>
    /// Splits each pair on the first '=' only, so values may contain '='. '+' becomes a space
    /// before percent-decoding, so "a+b%2Bc" gives "a b+c". Empty pairs are skipped, a key without
    /// '=' maps to "", and a repeated key keeps its last value.
    /// </summary>
    internal static Dictionary<string, string> ParseQuery(string q)
    {
        var d = new Dictionary<string, string>();
        foreach (var pair in q.Split('&', StringSplitOptions.RemoveEmptyEntries))
        {
            var kv = pair.Split('=', 2);
            d[Uri.UnescapeDataString(kv[0].Replace('+', ' '))] =
                kv.Length > 1 ? Uri.UnescapeDataString(kv[1].Replace('+', ' ')) : "";
        }
        return d;
    }

    private const string Page =
        "<!doctype html><html><head><meta charset=\"utf-8\"><title>IxdaZo</title>\r\n" +
        "<style>body{font:16px system-ui,\"Segoe UI\",sans-serif;display:grid;place-items:center;height:90vh;color:#222}</style>\r\n" +
        "</head><body><div><h2>Signed in</h2><p>You can close this tab and go back to IxdaZo.</p></div></body></html>";

    public sealed record Callback(string? Code, string? Error, string? State, string? Iss);

    /// <summary>
    /// Cancelling _life first ends the accept wait and any Serve reads, and Stop releases the port.
    /// TrySetCanceled then makes a pending WaitAsync throw OperationCanceledException, and does
    /// nothing if a callback already arrived.
    /// </summary>
    public void Dispose()
    {
        _life.Cancel();
        _listener.Stop();
        _done.TrySetCanceled();
    }
}
