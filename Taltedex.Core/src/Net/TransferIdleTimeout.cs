namespace Taltedex.Core.Net;

using Taltedex.Core;

using System;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

/// <summary>
/// The bounded upload and download under the STALL bound: the caller's
/// HttpClient.Timeout is disabled and replaced by a timer that fires an
/// idle interval after the last byte moved -- reset on every
/// transferred buffer -- while timeoutMs stays the TOTAL bound.
/// Observable progress is a succeeded write/read. A half-open peer
/// therefore (re)appears as cancellation when no buffer moves for the
/// interval, and a slow-but-live transfer is no false expiry. The
/// caller's token still applies: the linked CTS carries both.
/// </summary>
internal sealed class TransferIdleTimeout : IDisposable
{
  /// <summary>Copy granularity: progress is per transferred buffer, so
  /// the granularity bounds how stale "idle" can read.</summary>
  const int Chunk = 16384;
  readonly TimeProvider _clock;
  readonly TimeSpan _interval;
  readonly CancellationTokenSource _timer;
  readonly CancellationTokenSource _linked;
  readonly object _gate = new();
  long _last;

  public TransferIdleTimeout(
      TimeSpan interval, TimeProvider clock, CancellationToken caller)
  {
    _clock = clock;
    _interval = interval;
    _last = clock.GetTimestamp();
    // The countdown starts at construction, so the first interval also covers connecting and
    // receiving headers until the first Progress call.
    _timer = new CancellationTokenSource(interval, clock);
    // The linked token fires on either source. TimedOut inspects the timer alone to tell the two
    // apart.
    _linked = CancellationTokenSource.CreateLinkedTokenSource(
        caller, _timer.Token);
  }

  /// <summary>The token the send/read run under: caller cancellation
  /// OR the idle timeout.</summary>
  CancellationToken Token => _linked.Token;

  /// <summary>True iff the idle timer is what ended the transfer -- the
  /// caller distinguishes a timeout from caller cancellation.</summary>
  public bool TimedOut => _timer.IsCancellationRequested;

  /// <summary>Progress is per buffer MOVED. Under the same gate as
  /// Dispose, and refuses progress after cancellation or once a full
  /// interval has passed: natural completion disposes the timer before
  /// its callback, and a progress observation already collected by a
  /// copy call must never write the disposed timer after its caller
  /// returned.</summary>
  private void Progress()
  {
    lock (_gate)
    {
      Token.ThrowIfCancellationRequested();
      long now = _clock.GetTimestamp();
      // This rejects progress that arrives at or after the interval even if the timer callback has
      // not fired yet. With a 30 s interval and the last progress at 0, a buffer landing at 30 s
      // throws instead of re-arming.
      if (_clock.GetElapsedTime(_last, now) >= _interval)
        throw new OperationCanceledException(Token);
      _last = now;
      // This restarts the countdown from now, so the deadline is always one interval after the
      // latest moved buffer.
      _timer.CancelAfter(_interval);
    }
  }

  /// <summary>
  /// The request body for the transfer. Non-empty bodies are COPIED in
  /// <see cref="Chunk"/> buffers with a Progress call per buffer —
  /// ByteArrayContent only knows its total and hands the socket the
  /// whole array in one copy, so no per-buffer signal exists to consume
  /// (an upload cat like log.pull.upload). Dispatch awaits the sending
  /// task, so this method's locals stay live for the whole copy. An
  /// EMPTY body stays a plain ByteArrayContent: there are no buffers to
  /// copy and the common empty bodies (POST config paths) stay
  /// byte-identical on the wire (no chunked encoding).
  /// </summary>
  public HttpContent Content(byte[] bytes) => bytes.Length == 0 ?
      new ByteArrayContent(bytes) : new Upload(bytes, this);

  private sealed class Upload : HttpContent
  {
    byte[] _bytes;
    TransferIdleTimeout _owner;

    public Upload(byte[] bytes, TransferIdleTimeout owner)
    {
      _bytes = bytes;
      _owner = owner;
    }

    protected override bool TryComputeLength(out long length)
    {
      length = _bytes.Length;
      return true;
    }

    /// <summary>
    /// The token-less overload falls back to the owner's linked token, so the upload stays under
    /// the idle bound either way.
    /// </summary>
    protected override Task SerializeToStreamAsync(
        Stream stream, TransportContext context) =>
        WriteTo(stream, _owner.Token);

    protected override Task SerializeToStreamAsync(
        Stream stream, TransportContext context, CancellationToken ct) =>
        WriteTo(stream, ct);

    private async Task WriteTo(Stream stream, CancellationToken ct)
    {
      int at = 0;
      while (at < _bytes.Length)
      {
        // The last chunk may be short. For example, 40000 bytes are written as 16384, 16384 and
        // 7232.
        int count = Math.Min(Chunk, _bytes.Length - at);
        await stream.WriteAsync(_bytes.AsMemory(at, count), ct)
            .ConfigureAwait(false);
        // Progress is recorded only after the write completes, so a write blocked on a stalled
        // peer never resets the clock.
        _owner.Progress();
        at += count;
      }
    }
  }

  /// <summary>
  /// Headers first (HttpCompletionOption.ResponseHeadersRead) and then
  /// bounded buffered reads, ending at the content end. Every buffer
  /// moved is progress; completion-after-timeout races are resolved
  /// under the shared gate in Progress(), so no observed transfer can
  /// outlive its caller or write a disposed timer.
  /// </summary>
  public async Task<ByteAnswer> ReadAsync(
      HttpClient http, HttpRequestMessage request)
  {
    using HttpResponseMessage response = await http.SendAsync(
        request, HttpCompletionOption.ResponseHeadersRead, Token)
        .ConfigureAwait(false);
    // The arrival of headers counts as progress.
    Progress();
    long limit = http.MaxResponseContentBufferSize;
    // A missing Content-Length compares false here, so unknown lengths fall through to the
    // per-buffer check below.
    if (response.Content.Headers.ContentLength > limit)
      throw TooLarge();
    using Stream input = await response.Content
        .ReadAsStreamAsync(Token).ConfigureAwait(false);
    using MemoryStream body = new();
    var buffer = new byte[Chunk];
    while (true)
    {
      int count = await input.ReadAsync(buffer, Token).ConfigureAwait(false);
      // The end-of-stream read (count 0) also counts, so an end reached after the interval still
      // throws.
      Progress();
      if (count == 0)
        break;
      // With a 100000-byte limit and 98304 bytes already buffered, a 16384-byte read makes 114688
      // and throws before anything is written.
      if (body.Length + count > limit)
        throw TooLarge();
      body.Write(buffer, 0, count);
    }
    return new ByteAnswer(
        (int)response.StatusCode, body.ToArray(), response.Headers);
  }

  /// <summary>
  /// The same exception class the replaced HttpClient.Timeout path
  /// threw for an oversized response, so Hermesd's mapping is
  /// unchanged.
  /// </summary>
  private static HttpRequestException TooLarge() =>
      new(HttpRequestError.ConfigurationLimitExceeded,
          "The response exceeds the buffer limit.");

  public void Dispose()
  {
    // The linked source is disposed first, while the timer token it registered on is still live.
    _linked.Dispose();
    _timer.Dispose();
  }
}
