/*
 * Asks a remote add-on, through a gateway session, whether it offers plugin updates, then starts
 * and follows one update job to its result. GetSupportAsync reads the add-on's status once, and
 * IsAvailableAsync keeps only the offered part of that read. ApplyAsync posts the consent body
 * built by Approved.ToBody to start the job, then polls the job's route. ParseJobResult maps each
 * polled answer to one of the PluginUpdateCopyResult cases, and the first answer that has a result
 * ends the loop. Failures the user should see become Failed messages instead of exceptions, except
 * when the caller cancels.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using Taltedex.Core.Net;

namespace Taltedex.Core.Capabilities
{
    /// <summary>The outcomes a "Plugin updates" surface can show.</summary>
    public abstract record PluginUpdateCopyResult
    {
        /// <summary>The update finished and nothing changed.</summary>
        public sealed record Done : PluginUpdateCopyResult;

        /// <summary>The plugin's files were replaced; the new version takes effect after a restart.</summary>
        public sealed record DoneNeedsRestart : PluginUpdateCopyResult;

        /// <summary>The lines to show when asking for consent.</summary>
        public sealed record Consent(IReadOnlyList<string> Lines) : PluginUpdateCopyResult;

        /// <summary>The consent, plus the findings the scan of the new version reported.</summary>
        public sealed record Caution(IReadOnlyList<string> Findings, IReadOnlyList<PluginScanFinding> Found) : PluginUpdateCopyResult;

        /// <summary>Nothing changed: the person declined the update.</summary>
        public sealed record Declined : PluginUpdateCopyResult;

        /// <summary>The new version needs packages that aren't installed; the earlier version still runs.</summary>
        public sealed record Computer(string Packages) : PluginUpdateCopyResult;

        /// <summary>Refused or broken: nothing changed (what the add-on said, or a plain fallback).</summary>
        public sealed record Failed(string Reason) : PluginUpdateCopyResult;
    }

    /// <summary>The plugin-updates conversation with the add-on over the gateway: whether it is offered, starting an update job, and polling it to its result.</summary>
    public static class PluginUpdateConsent
    {
        /// <summary>What follows the add-on's route prefix.</summary>
        public const string Path = "/plugins/update";

        /// <summary>The full route of the update verb.</summary>
        public static string Route => "/api/plugins/ixdazo-push" + Path;

        /// <summary>Whether the add-on's status says it offers plugin updates. A missing status, or one that doesn't say so, is <c>false</c>.</summary>
        public static bool Offered(JsonObject? status) => status is not null && J.Bool(status, "pluginUpdates") == true;

        /// <summary>Whether the add-on's status says it has checked for updates. A missing status, or one that doesn't say so, is <c>false</c>.</summary>
        public static bool Checked(JsonObject? status) => status is not null && J.Bool(status, "pluginUpdatesChecked") == true;

        /// <summary>What <see cref="GetSupportAsync"/> learns from one status read: whether the add-on offers plugin updates, and whether it has checked.</summary>
        public readonly record struct Support(bool Offered = false, bool Checked = false);

        /// <summary>One read of the add-on's status that answers both questions at once — whether the add-on offers the verb (<see cref="Support.Offered"/>) and whether it has checked (<see cref="Support.Checked"/>). A refused, empty, or non-object answer, or a failed request, is the default (never a throw, except on cancellation).</summary>
        public static async Task<Support> GetSupportAsync(GatewaySession session, CancellationToken ct = default)
        {
            HttpAnswer answer;
            // Only a cancellation caused by ct escapes. Any other exception, including an
            // OperationCanceledException that ct did not cause, ends up as the default Support.
            try { answer = await session.SendAsync(HttpMethod.Get, "/api/plugins/ixdazo-push/status", null, null, TimeSpan.FromSeconds(10), refreshOn401: true, ct).ConfigureAwait(false); }
            catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
            catch (Exception) { return default; }
            // A non-success answer, or a body that isn't a JSON object, gives Support(false,
            // false), the same as an add-on that never mentions the verb.
            if (!answer.Ok || answer.Json is not JsonObject status) return default;
            var offered = Offered(status);
            // Checked is reported only when the verb is offered. For example, a status that says
            // checked but not offered gives Support(false, false).
            return new Support(offered, offered && Checked(status));
        }

        /// <summary>Whether a shell may show "Plugin updates" now. Shells that also need the checked fact call <see cref="GetSupportAsync"/> instead.</summary>
        public static async Task<bool> IsAvailableAsync(GatewaySession session, CancellationToken ct = default)
        {
            // This makes the same single status request as GetSupportAsync and drops the checked
            // fact, so it has the same rules: no throw except on caller cancellation.
            var support = await GetSupportAsync(session, ct).ConfigureAwait(false);
            return support.Offered;
        }

        /// <summary>What an update job's answer says about its result. Only the states <c>done</c> and <c>failed</c> are results; any other state is <c>null</c>.</summary>
        public static PluginUpdateCopyResult? ParseJobResult(JsonObject job) => J.Text(job, "state") switch
        {
            // The files changed: the new version needs a restart.
            "done" when J.Bool(job, "unchanged") != true => new PluginUpdateCopyResult.DoneNeedsRestart(),
            "done" => new PluginUpdateCopyResult.Done(),
            "failed" when J.Obj(job, "held") is { } held =>
                J.Text(held, "kind") is "packages" && J.Bool(held, "changed") == false && J.Text(held, "now") is { } now
                    // The new version needs packages that aren't installed.
                    ? new PluginUpdateCopyResult.Computer(now)
                    : new PluginUpdateCopyResult.Failed("The plugin changed after you approved it, so nothing changed. Try again to see what the new version asks for."),
            "failed" => new PluginUpdateCopyResult.Failed((J.Str(job, "output") is { } o && o.Trim() is { Length: > 0 } output) ? output : "Taltedex didn’t apply the update."),
            _ => null, // still running, or a state with no result to say
        };

        /// <summary>Apply a plugin update: POST starts the job and names it, then the job is polled until it has a result. A request that fails while polling is retried; a 404 means the add-on restarted and lost the job. <paramref name="maxLooks"/> bounds the number of answered polls. <paramref name="approved"/> supplies the body's consent fields.</summary>
        public static async Task<PluginUpdateCopyResult> ApplyAsync(GatewaySession session, string profile, string name, PluginUpdateConsent.Approved approved,
            TimeSpan? pollInterval = null, int maxLooks = 180, CancellationToken ct = default)
        {
            HttpAnswer start;
            // Starting the job is allowed 30 seconds. A thrown request other than caller
            // cancellation gives a fixed Failed message, because no job exists to poll.
            try { start = await session.SendAsync(HttpMethod.Post, Route, null, approved.ToBody(profile, name), TimeSpan.FromSeconds(30), refreshOn401: true, ct).ConfigureAwait(false); }
            catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
            catch (Exception) { return new PluginUpdateCopyResult.Failed("Taltedex’s add-on didn’t answer."); }
            // Only status 200 with a job id in an object body starts polling; any other success
            // code fails too. The add-on's detail text is shown when the reply is an object that
            // has one.
            if (start.Status is not 200 || start.Json is not JsonObject started || J.Text(started, "job") is not { } jobId)
                return new PluginUpdateCopyResult.Failed(start.Json is JsonObject reply && J.Text(reply, "detail") is { } detail ? detail : "Taltedex’s add-on couldn’t start the update.");
            // The default is 2 seconds. With the default maxLooks of 180, the timeout message
            // comes only after at least 180 answered polls, which is 360 seconds of delays alone.
            TimeSpan delay = pollInterval ?? TimeSpan.FromSeconds(2);
            // Only polls answered with 200 increase this count. Thrown requests and statuses other
            // than 200 and 404 loop again without counting toward maxLooks.
            int looks = 0;
            while (looks < maxLooks)
            {
                // The wait comes before each GET, so the first poll happens one interval after the
                // job starts. Cancelling ct during the wait throws out of ApplyAsync.
                await Task.Delay(delay, ct).ConfigureAwait(false);
                HttpAnswer answer;
                // The job id is escaped because it is put into the URL path. Each poll may take up
                // to 15 seconds.
                try { answer = await session.SendAsync(HttpMethod.Get, Route + "/" + Uri.EscapeDataString(jobId), null, null, TimeSpan.FromSeconds(15), refreshOn401: true, ct).ConfigureAwait(false); }
                catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
                catch (Exception) { continue; } // transient while the add-on restarts
                // A 200 answer whose job state has no result yet (null from ParseJobResult) breaks
                // out of the switch and waits for the next poll.
                switch (answer.Status)
                {
                    case 404: return new PluginUpdateCopyResult.Failed("Taltedex restarted before the update finished. Try again."); // add-on restarted mid-job
                    case 200: looks++; if (ParseJobResult((answer.Json as JsonObject)!) is { } result) return result; break;
                }
            }
            // This is reached only after maxLooks answered polls all came back without a result.
            return new PluginUpdateCopyResult.Failed("The update is taking too long. Look at it on Taltedex’s computer.");
        }

        /// <summary>The consent the update's POST carries.</summary>
        public sealed class Approved
        {
            /// <summary>The packages the consent screen showed. <c>null</c> sends no packages field at all.</summary>
            public string? Packages { get; }

            /// <summary>The scan findings the consent screen showed. <c>null</c> sends no findings field at all.</summary>
            public IReadOnlyList<PluginScanFinding>? Findings { get; }

            /// <summary>The capabilities granted to the new version. <c>null</c> sends no capabilities field at all.</summary>
            public IReadOnlyList<string>? Capabilities { get; }

            /// <summary>
            /// This tells the add-on whether to accept the capabilities. If it isn't given, it is
            /// true exactly when a capabilities list was passed.
            /// </summary>
            public bool AcceptCapabilities { get; }

            /// <summary>Whether to force the update; defaults to whether findings were shown.</summary>
            public bool Force { get; }

            /// <summary>
            /// Every argument is optional. A bare new Approved() sends accept_capabilities false
            /// and force false, with no packages, findings or capabilities fields.
            /// </summary>
            public Approved(string? packages = null, IReadOnlyList<PluginScanFinding>? findings = null, IReadOnlyList<string>? capabilities = null,
                bool? acceptCapabilities = null, bool? force = null)
            {
                Packages = packages;
                Findings = findings;
                Capabilities = capabilities;
                // Even an empty capabilities list counts as passed. For example, capabilities set
                // to an empty list with acceptCapabilities left out gives true.
                AcceptCapabilities = acceptCapabilities ?? capabilities is not null;
                // The same rule holds here: passing any findings list, even an empty one, makes
                // Force true unless force is given explicitly.
                Force = force ?? findings is not null;
            }

            /// <summary>The JSON body of the update's POST. <paramref name="profile"/> and <paramref name="name"/> name the plugin being updated.</summary>
            public JsonObject ToBody(string? profile, string name)
            {
                // These four fields are always sent. A null profile is written as a JSON null, not
                // left out.
                var body = new JsonObject
                {
                    ["profile"] = profile,
                    ["name"] = name,
                    ["accept_capabilities"] = AcceptCapabilities,
                    ["force"] = Force,
                };
                if (Packages is not null) body["packages"] = Packages;
                // The cast to JsonNode? is needed to build the JsonArray from the nodes. Each
                // finding contributes its own JSON form, in list order.
                if (Findings is not null) body["findings"] = new JsonArray(Findings.Select(f => (JsonNode?)f.ToJson()).ToArray());
                // Each capability string becomes a JSON string value. An empty list sends an empty
                // array, which is different from sending no field at all.
                if (Capabilities is not null) body["capabilities"] = new JsonArray(Capabilities.Select(c => (JsonNode?)c).ToArray());
                return body;
            }
        }
    }
}
