/*
 * Downloads a whole profile from the gateway as a gzip archive and pairs the bytes with a filename
 * to offer. DownloadAsync posts a JSON body that may list extra files and turns any non-success
 * status into a GatewayException. It takes the filename from the Content-Disposition header. When
 * that header is missing or unusable, it builds a fallback name from the profile name.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using Taltedex.Core.Net;

namespace Taltedex.Core.Workspace
{
    /// <summary>
    /// One archive the gateway handed back from <c>POST /api/profiles/{name}/export/download</c>.
    /// Gzip bytes + suggested filename.
    /// </summary>
    public sealed record ProfileExportArchive(string Filename, byte[] Data);

    /// <summary>
    /// Typed access to the profile export download that ships on the
    /// configured gateway, yielding a named file to offer.
    ///
    /// Deliberately the download route, never the server-filesystem export: a
    /// remote gateway may live on another machine, and the remote route is the
    /// transport that actually moves bytes.
    /// </summary>
    public static class ProfileExportApi
    {
        /// <summary>
        /// <c>POST /api/profiles/{name}/export/download</c> — the whole profile
        /// as a gzip Taltedex archive, ready for the recipient.
        /// </summary>
        public static async Task<ProfileExportArchive> DownloadAsync(
            GatewaySession session,
            string profileName,
            IReadOnlyList<string>? extraFiles = null,
            CancellationToken ct = default)
        {
            var body = new JsonObject();
            // A null or empty extraFiles list sends no extra_files key at all, so the body stays
            // {}.
            if (extraFiles != null && extraFiles.Count > 0)
                body["extra_files"] = new JsonArray(extraFiles.Select(
                    f => (JsonNode?)System.Text.Json.Nodes.JsonValue.Create(f)).ToArray());

            // The route takes a JSON body; `{}` is a full backup.
            var payload = Encoding.UTF8.GetBytes(body.ToJsonString());
            // Escaping keeps characters such as / or ? in a profile name from changing the route
            // path.
            var encoded = Uri.EscapeDataString(profileName);
            // The response body is kept as raw bytes and becomes the archive data unchanged.
            var answer = await session.SendBytesAsync(
                HttpMethod.Post,
                $"/api/profiles/{encoded}/export/download",
                query: null,
                body: payload,
                contentType: "application/json",
                timeout: TimeSpan.FromMinutes(2),
                ct: ct).ConfigureAwait(false);
            // On failure the body is decoded as UTF-8 text and attached to the exception together
            // with the status, so the gateway's own error text reaches the caller.
            if (!answer.Ok)
                throw new GatewayException(
                    "http",
                    $"The gateway answered {answer.Status}.",
                    answer.Status,
                    Encoding.UTF8.GetString(answer.Body));

            string? filename = null;
            if (answer.Headers.TryGetValues("Content-Disposition", out var values))
            {
                var raw = values.FirstOrDefault();
                // FileNameStar, the RFC 6266 extended form, wins over the plain filename, whose
                // surrounding quotes are stripped. A header that does not parse leaves filename
                // null.
                if (!string.IsNullOrWhiteSpace(raw) &&
                    ContentDispositionHeaderValue.TryParse(raw, out var disposition))
                    filename = disposition.FileNameStar ?? disposition.FileName?.Trim('"');
            }
            // Fallback example: the profile " work " with no usable header gives
            // work-export.tar.gz. A blank profile name gives profile-export.tar.gz.
            var clean = string.IsNullOrWhiteSpace(profileName) ? "profile" : profileName.Trim();
            return new ProfileExportArchive(
                string.IsNullOrWhiteSpace(filename) ? $"{clean}-export.tar.gz" : filename!,
                answer.Body);
        }
    }
}
