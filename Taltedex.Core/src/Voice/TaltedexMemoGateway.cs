/*
 * Sends gateway HTTP requests through a shared session and returns the response body, or throws a
 * GatewayException built from the status and body. REST calls use the JSON content type and a
 * fixed timeout, while transfers take a caller timeout clamped to 1..600 seconds and an injectable
 * clock. Config reads hand maxAge and a GET /api/config REST call to Session.ConfigReads.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Taltedex.Core.Net;

namespace Taltedex.Core.Voice
{
    public sealed class TaltedexMemoGateway : IMemoTransfers, IMemoGateway
    {
        /// <summary>
        /// REST calls clamp this into 1..RestMax, so they wait Min(Max(30, 1), 120) = 30 seconds.
        /// </summary>
        public const double RestTimeout = 30;
        public const double RestMax = 120;
        public const double TransferMax = 600;

        /// <summary>
        /// Caps how many body bytes are decoded into the error text.
        /// </summary>
        public const int BodyLimit = 65536;

        /// <summary>
        /// The delegate is evaluated on each AccountId read, so a changed account shows up without
        /// rebuilding the gateway.
        /// </summary>
        private readonly Func<string?> _accountId;
        private readonly TimeProvider _transferClock;

        public TaltedexMemoGateway(GatewaySession session, Func<string?> accountId)
        {
            Session = session;
            _accountId = accountId;
            _transferClock = TimeProvider.System;
        }

        /// <summary>
        /// Only transfers receive this clock; REST calls pass null.
        /// </summary>
        internal TaltedexMemoGateway(GatewaySession session, Func<string?> accountId, TimeProvider transferClock)
            : this(session, accountId)
        {
            _transferClock = transferClock;
        }

        public TaltedexMemoGateway(TaltedexClient client) : this(client.Session, () => client.AccountId) { }

        public GatewaySession Session { get; }
        public string? AccountId => _accountId();

        public Task<byte[]> RestAsync(string method, string path,
                                      IReadOnlyList<KeyValuePair<string, string>>? query,
                                      byte[]? body, CancellationToken ct) =>
            SendAsync(method, path, query, body, "application/json",
                      Math.Min(Math.Max(RestTimeout, 1), RestMax), ct);

        public Task<byte[]> ConfigDataAsync(IReadOnlyList<KeyValuePair<string, string>>? query,
                                            TimeSpan maxAge, CancellationToken ct) =>
            Session.ConfigReads.DataAsync(query, maxAge, () =>
                RestAsync("GET", "/api/config", query, null, ct));

        /// <summary>
        /// The timeout is clamped into 1..TransferMax: 0 becomes 1, 45 stays 45, and 900 becomes
        /// 600.
        /// </summary>
        public Task<byte[]> TransferAsync(string method, string path,
                                          IReadOnlyList<KeyValuePair<string, string>>? query,
                                          byte[]? body, string contentType, double timeoutSeconds,
                                          CancellationToken ct) =>
            SendAsync(method, path, query, body, contentType,
                      Math.Min(Math.Max(timeoutSeconds, 1), TransferMax), ct, _transferClock);

        private async Task<byte[]> SendAsync(string method, string path,
                                             IReadOnlyList<KeyValuePair<string, string>>? query,
                                             byte[]? body, string? contentType, double seconds,
                                             CancellationToken ct, TimeProvider? transferClock = null)
        {
            var answer = await Session.SendBytesAsync(new HttpMethod(method), path, query, body,
                                                      contentType, TimeSpan.FromSeconds(seconds), ct,
                                                      transferClock);
            // Any answer that is not Ok becomes an exception, so callers only ever receive the
            // bodies of successful responses.
            if (!answer.Ok) throw HttpError(answer.Status, answer.Body);
            return answer.Body;
        }

        public static GatewayException HttpError(int status, byte[] body)
        {
            // A 100000-byte body decodes only its first 65536 bytes, and an empty body gives empty
            // text.
            var text = Encoding.UTF8.GetString(body, 0, Math.Min(body.Length, BodyLimit));
            return new GatewayException("http", $"The gateway answered {status}.", status, text);
        }
    }
}
